/*
 * Backs the driver check list page shown at login or logout. The constructor loads the check list
 * items and an acceptance statement for the fleet group from the Database singleton, and the page
 * binds to ChecklistItems, the statement and the acceptance toggle. OnAcceptButtonClicked checks
 * that every item is selected, and that the acceptance toggle is selected when a statement exists,
 * then records the acceptance. On newer API versions it sends the per-item selections for a
 * runsheet or manifest, or holds them in the database at linehaul login; on older versions it
 * queues a simple accepted message. Login then continues the login or trip flow, and logout logs
 * the driver out.
 */
using WelveRio.UIClasses;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using System.ComponentModel;
using WelveRio.Resources;
using System.Windows.Input;
using Obdero.Client.Infrastructure.Services.Api.Runsheets.DTClasses;
using System;
using System.Linq;
using System.Threading.Tasks;
using VELVATRO.DTO;

namespace WelveRio.ViewModels
{
    public class DriverCheckListViewModel : BaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Decides how EnqueueDriverChecklistItems routes the selections: PudRunsheet queues them
        /// against a runsheet, and LinehaulManifest queues them against a manifest or, at login,
        /// stores them in the database.
        /// </summary>
        public enum WorkflowType
        {
            PudRunsheet      = 1,
            LinehaulManifest = 2
        }

        /// <summary>
        /// Filled once by SetupLoginPage or SetupLogoutPage during construction; a plain List, so
        /// later additions would not notify the view.
        /// </summary>
        public List<UICheckListItem> ChecklistItems { get; } = new List<UICheckListItem>();
        public string Title { get; private set; } = "";

        /// <summary>
        /// Set by SetPageType; Login selects the login items, statement and post-accept flow, and
        /// every other value is treated as logout.
        /// </summary>
        private ChecklistType _checklistType;
        /// <summary>
        /// Holds a runsheet id when _workflowType is PudRunsheet and a manifest id for
        /// LinehaulManifest.
        /// </summary>
        private readonly int _manifestOrRunsheetId;
        private readonly WorkflowType _workflowType;
        private readonly int _fleetGroupId;
        /// <summary>
        /// The constructor replaces these -1 defaults with the logged-in fleet, device and driver
        /// read from the Database singleton.
        /// </summary>
        private readonly int _fleetId = -1;
        private readonly int _deviceId = -1;
        private readonly int _driverId = -1;

        private string _driverAcceptDescription = "";

        public string DriverAcceptDescription
        {
            get => _driverAcceptDescription;
            private set => SetProperty(ref _driverAcceptDescription, value, nameof(DriverAcceptDescription), nameof(DriverAcceptDescriptionIsVisible));
        }

        /// <summary>
        /// Controls both whether the statement is shown and whether OnAcceptButtonClicked requires
        /// AcceptanceSelected; an empty or whitespace statement skips that check.
        /// </summary>
        public bool DriverAcceptDescriptionIsVisible => !string.IsNullOrWhiteSpace(DriverAcceptDescription);

        private bool _acceptanceSelected;
        public bool AcceptanceSelected
        {
            get => _acceptanceSelected;
            set => SetProperty(ref _acceptanceSelected, value);
        }

        public int ItemCount => ChecklistItems.Count;
        /// <summary>
        /// Recounted on every read; login items raise a change for it whenever their Selected
        /// flips.
        /// </summary>
        public int AcceptedCount => ChecklistItems.Where(a => a.Selected).Count();

        private ICommand _acceptanceLayoutClickedCommand;
        /// <summary>
        /// Tapping anywhere on the acceptance layout flips AcceptanceSelected; the command is
        /// created on first access and then reused.
        /// </summary>
        public ICommand AcceptanceLayoutClickedCommand => _acceptanceLayoutClickedCommand ??= new Microsoft.Maui.Controls.Command(() => AcceptanceSelected = !AcceptanceSelected);

        /// <summary>
        /// Identity fields are read before SetPageType so the items and statement load using the
        /// given fleet group id.
        /// </summary>
        public DriverCheckListViewModel(ChecklistType type, WorkflowType workflowType, int fleetGroupId, int manifestOrRunsheetId)
        {
            var database = Database.Instance;
            _fleetId = database.LoggedInFleetId;
            _deviceId = database.MobilityDeviceId;
            _driverId = database.LoggedInDriverID;

            _manifestOrRunsheetId = manifestOrRunsheetId;
            _fleetGroupId = fleetGroupId;
            _workflowType = workflowType;

            SetPageType(type);
        }

        private void SetPageType(ChecklistType checklistType)
        {
            _checklistType = checklistType;
            if (_checklistType == ChecklistType.Login)
            {
                SetupLoginPage();
            }
            else
            {
                SetupLogoutPage();
            }
        }

        private void SetupLoginPage()
        {
            var database = Database.Instance;

            Title = "Login Driver Check List";
            // Wraps each database item in a UICheckListItem that carries its description and id.
            ChecklistItems.AddRange(database.GetLoginCheckListItems(_fleetGroupId).Select(dbItem =>
            {
                var item = new UICheckListItem
                {
                    Description = dbItem.Description,
                    ItemId = dbItem.ChecklistItemId
                };
                // Passes Selected changes on as an AcceptedCount change so a bound counter stays
                // current.
                item.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(UICheckListItem.Selected))
                        OnPropertyChanged(nameof(AcceptedCount));
                };

                return item;
            }));

            DriverAcceptDescription = database.DriverLoginAcceptanceStatement;
        }

        private void SetupLogoutPage()
        {
            var database = Database.Instance;

            Title = "Logout Driver Check List";
            ChecklistItems.AddRange(database.GetLogoutCheckListItems(_fleetGroupId).Select(dbItem => new UICheckListItem
            {
                Description = dbItem.Description,
                ItemId = dbItem.ChecklistItemId
            }));

            DriverAcceptDescription = database.DriverLogoutAcceptanceStatement;
        }
        /// <summary>
        /// Returns true only when validation passes, the acceptance is recorded and the next step
        /// completes. A failed check shows an alert and returns false, and any exception is logged
        /// and also returns false.
        /// </summary>
        public async Task<bool> OnAcceptButtonClicked()
        {
            var result = false;

            try
            {
                // Any unselected item blocks acceptance; an empty list passes this check.
                if (ChecklistItems.Any(f => !f.Selected))
                {
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Driver Check List",
                        "Please make sure that all check list items have been selected", "OK");
                    return false;
                }

                if (DriverAcceptDescriptionIsVisible && !AcceptanceSelected)
                {
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Driver Check List",
                        "Please make sure that the driver acceptance statement has been selected", "OK");
                    return false;
                }

                // Servers at APIVersion22_21 or later receive the full per-item selections; older
                // servers only receive a login/logout accepted flag with the fleet, driver and
                // device.
                if (Database.Instance.CurrentAPIVersionIsAtLeast(Database.APIVersion22_21))
                {
                    EnqueueDriverChecklistItems();
                }
                else
                {
                    await RestService.EnqueueCheckListAcceptedMessageAsync(_checklistType == ChecklistType.Login,
                        _fleetId, _driverId, _deviceId);
                }

                // A linehaul login goes straight to the commence-trip page. A PUD runsheet login
                // marks the login check list accepted and, if a login is under way, shows the next
                // login page.
                if (_checklistType == ChecklistType.Login)
                {
                    if (_workflowType == WorkflowType.LinehaulManifest)
                    {
                        await Misc.LinehaulHelperFunctions.ShowNextCommenceTripPageAsync();
                    }
                    else
                    {
                        var database = Database.Instance;
                        database.SetLoginCheckListAccepted();
                        if (HelperFunctions.LoginInProgress)
                            await HelperFunctions.ShowNextLoginProcessPageAsync();
                    }
                }
                else
                {
                    // Logout ends the driver's session; ConfigureAwait(false) means result is set
                    // without returning to the UI context.
                    await App.LogoutDriverAsync(false)
                        .ConfigureAwait(false);
                }

                result = true;
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName("OnAcceptButtonClicked"));
            }

            return result;
        }

        /// <summary>
        /// Builds one request holding the driver, fleet, device and a UTC acceptance time, plus one
        /// selection entry per item, then routes it by workflow and check list type.
        /// </summary>
        private void EnqueueDriverChecklistItems()
        {
            var driverChecklistToCreate = new DTCreateDriverChecklistRequest
            {
                DriverChecklistToCreate = new DTDriverChecklistToCreate
                {
                    DriverEmployeeId = _driverId,
                    FleetId = _fleetId,
                    MobilityDeviceId = _deviceId,
                    AcceptedDateTimeUTC = DateTime.UtcNow
                },
                DriverChecklistSelections =
                    ChecklistItems.Select(cl => new DTDriverChecklistSelectionToCreate
                    {
                        DriverChecklistItemId = cl.ItemId,
                        DriverChecklistItemDescription = cl.Description,
                        Selected = cl.Selected
                    }).ToList()
            };

            if (_workflowType == WorkflowType.PudRunsheet)
            {
                RestService.EnqueueCreateDriverChecklistAndSelectionsForRunsheet(_manifestOrRunsheetId,
                    driverChecklistToCreate, _checklistType);                   
            }
            else
            {
                if (_checklistType == ChecklistType.Login)
                {
                    // At linehaul login the request is kept in the database rather than queued, so
                    // no manifest call is made here.
                    Database.Instance.SavedChecklistSelectionRequest = driverChecklistToCreate;
                }
                else
                {
                    // Logout is passed explicitly because this branch is only reached when
                    // _checklistType is not Login.
                    RestService.EnqueueCreateDriverChecklistAndSelectionsForLinehaulManifest(_manifestOrRunsheetId,
                        driverChecklistToCreate, ChecklistType.Logout);
                }                    
            }
        }
    }
}
