/*
 * Maps linehaul manifests from the server contract into local database rows, and maps those rows
 * into summary and detail UI models. It also runs the commence-trip workflow as a static step
 * machine over odometer entry, driver checklist, vehicle issues and a final departure
 * confirmation. CommenceTripAsync must run first: it stores the job, resets the step and records
 * the navigation depth. Each later call of ShowNextCommenceTripPageAsync moves forward until a
 * step shows a page, so the workflow resumes when that method is called again. Arriving queues an
 * arrive request and updates the local status straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Obdero.Client.Infrastructure.Services.Api.LinehaulManifests;
using Obdero.Client.Infrastructure.Services.Api.LinehaulManifests.DTClasses;
using Obdero.ErpShared.Enums.Devices;
using Obdero.ErpShared.Enums.Freight.Manifest;
using WelveRio.Messages;
using WelveRio.SQLiteEx;
using WelveRio.UIClasses;
using WelveRio.ViewModels;

namespace WelveRio.Misc;

internal static class LinehaulHelperFunctions
{
    /// <summary>
    /// Lists are stored comma-joined and shown with a space after each comma, so "T1,T2" is
    /// displayed as "T1, T2". Any comma inside a code is replaced as well.
    /// </summary>
    private const string _DB_LIST_SEPARATOR = ",";
    private const string _UI_LIST_SEPARATOR = ", ";

    #region Private Enums
    /// <summary>
    /// The declaration order is the workflow order, because ShowNextCommenceTripPageAsync moves
    /// forward with ++. MyLinehaulPage (0) is the resting point before the first real step.
    /// </summary>
    private enum CommenceTripSteps
    {
        MyLinehaulPage,
        VehicleOdometer,
        DriverChecklist,
        VehicleIssues,
        ConfirmTrip
    }
    #endregion

    #region Private Static Fields
    /// <summary>
    /// This static state is shared app-wide, so only one commence-trip workflow can be tracked at a
    /// time.
    /// </summary>
    private static CommenceTripSteps _currentCommenceTripStep;
    /// <summary>
    /// Non-null from the confirmed start of a trip until the ConfirmTrip step finishes, whatever
    /// the driver answers there.
    /// </summary>
    private static UILinehaulJobBase _linehaulJob;
    /// <summary>
    /// The navigation stack depth when the trip started, used after ConfirmTrip to work out how
    /// many pages to pop.
    /// </summary>
    private static int _originalNavigationStackCount;
    #endregion

    #region Public static properties
    public static bool CommenceTripInProgress => _linehaulJob != null;
    /// <summary>
    /// Cleared when a trip starts, then set after a successful depart (detail jobs only) or after
    /// an arrive.
    /// </summary>
    public static int? LastActionedManifestId { get; set; }
    #endregion

    #region Method 
    /// <summary>
    /// Fills the fields shared by the summary and detail models. A null source returns at once and
    /// leaves the target's defaults in place.
    /// </summary>
    private static void MapDBLinehaulJobToUIBase(DBLinehaulJob dbLinehaulJob, UILinehaulJobBase uiLinehaulJob)
    {
        if (dbLinehaulJob == null)
            return;

        uiLinehaulJob.ManifestId = dbLinehaulJob.ManifestId;
        uiLinehaulJob.ManifestNumber = dbLinehaulJob.ManifestNumber;
        uiLinehaulJob.BranchId = dbLinehaulJob.BranchId;
        uiLinehaulJob.FromZoneCode = dbLinehaulJob.FromZoneCode;
        uiLinehaulJob.ToZoneCode = dbLinehaulJob.ToZoneCode;
        uiLinehaulJob.LinehaulCodeDescription = dbLinehaulJob.LinehaulCodeDescription;
        // For example, manifest 100 from AAA to BBB with description X gives "100: AAA - BBB (X)".
        uiLinehaulJob.Title = $"{dbLinehaulJob.ManifestNumber}: {dbLinehaulJob.FromZoneCode} - {dbLinehaulJob.ToZoneCode} ({dbLinehaulJob.LinehaulCodeDescription})";
        // Uses the scheduled departure with a time if one exists, falls back to the manifest date
        // alone, and is null when both are missing.
        uiLinehaulJob.DepartureDateTimeFormatted = dbLinehaulJob.ScheduledDepartureDateTime?.ToString("dd/MM/yyyy HH:mm") ?? dbLinehaulJob.ManifestDate?.ToString("dd/MM/yyyy");
        uiLinehaulJob.IsFirst = dbLinehaulJob.IsFirst;
        uiLinehaulJob.EstimatedArrivalDateTimeFormatted = dbLinehaulJob.EstimatedArrivalDateTime?.ToString("dd/MM/yyyy HH:mm");
        uiLinehaulJob.Destination = dbLinehaulJob.Destination;
        uiLinehaulJob.FleetId = dbLinehaulJob.FleetId;
        uiLinehaulJob.FleetGroupId = dbLinehaulJob.FleetGroupId;
        uiLinehaulJob.PrimeMover = dbLinehaulJob.FleetCode;
        uiLinehaulJob.ExclueFleetFromWorkshop = dbLinehaulJob.ExclueFleetFromWorkshop;
        // IsSubbie and IsTowie cannot both be true; any other subcontractor type leaves both
        // false.
        uiLinehaulJob.IsSubbie = dbLinehaulJob.SubcontractorType == Obdero.ErpShared.Enums.Freight.Subcontractor.SubcontractorType.Subbie;
        uiLinehaulJob.IsTowie = dbLinehaulJob.SubcontractorType == Obdero.ErpShared.Enums.Freight.Subcontractor.SubcontractorType.Towie;
        // A blank or null stored list becomes null rather than an empty string.
        uiLinehaulJob.Trailers = !string.IsNullOrWhiteSpace(dbLinehaulJob.TrailerCodeList) ? dbLinehaulJob.TrailerCodeList.Replace(_DB_LIST_SEPARATOR, _UI_LIST_SEPARATOR) : null;
        uiLinehaulJob.Dollies = !string.IsNullOrWhiteSpace(dbLinehaulJob.DollyCodeList) ? dbLinehaulJob.DollyCodeList.Replace(_DB_LIST_SEPARATOR, _UI_LIST_SEPARATOR) : null;
        uiLinehaulJob.HasInstructions = !string.IsNullOrWhiteSpace(dbLinehaulJob.Instructions);
        uiLinehaulJob.ManifestStatus = dbLinehaulJob.ManifestStatus;
    }

    /// <summary>
    /// Creates a new summary model, fills the shared fields, then sets pickup and delivery flags
    /// and the second driver's name.
    /// </summary>
    public static UILinehaulJobSummary MapDBLinehaulJobToUISummary(DBLinehaulJob dbLinehaulJob)
    {
        UILinehaulJobSummary uiLinehaulJob = new UILinehaulJobSummary();

        MapDBLinehaulJobToUIBase(dbLinehaulJob, uiLinehaulJob);

        //Determine isPickup/isDelivery 
        uiLinehaulJob.IsPickUp = dbLinehaulJob.PickupDeliveries.Any(pud => pud.PickupOrDelivery == Obdero.ErpShared.Enums.Freight.Manifest.LinehaulPickupOrDelivery.Pickup);
        uiLinehaulJob.IsDelivery = dbLinehaulJob.PickupDeliveries.Any(pud => pud.PickupOrDelivery == Obdero.ErpShared.Enums.Freight.Manifest.LinehaulPickupOrDelivery.Delivery);

        //Extra summary stuff
        uiLinehaulJob.SecondDriver = dbLinehaulJob.OtherDriverName;

        return uiLinehaulJob;
    }

    /// <summary>
    /// Creates a new detail model with the shared fields plus contact details, instructions and one
    /// row per pickup or delivery.
    /// </summary>
    public static UILinehaulJobDetail MapDBLinehaulJobToUIDetail(DBLinehaulJob dbLinehaulJob)
    {
        UILinehaulJobDetail uiLinehaulJob = new UILinehaulJobDetail();

        MapDBLinehaulJobToUIBase(dbLinehaulJob, uiLinehaulJob);

        //Detail stuff
        uiLinehaulJob.SecondDriverDetails = dbLinehaulJob.OtherDriverName + (!string.IsNullOrWhiteSpace(dbLinehaulJob.OtherDriverPhoneNumber) ? ": " + dbLinehaulJob.OtherDriverPhoneNumber : string.Empty);
        uiLinehaulJob.ChangeOverDriverDetails = dbLinehaulJob.ChangeOverDriverName + (!string.IsNullOrWhiteSpace(dbLinehaulJob.ChangeoverDriverPhoneNumber) ? ": " + dbLinehaulJob.ChangeoverDriverPhoneNumber : string.Empty);
        uiLinehaulJob.Instructions = dbLinehaulJob.Instructions;
        // Select is deferred, so this projection runs again each time the collection is
        // enumerated. A null pallet count is shown as an empty string.
        uiLinehaulJob.PickupsAndDeliveries = dbLinehaulJob.PickupDeliveries.Select(pud => new UILinehaulPickupOrDelivery
        {
            PickupOrDelivery = pud.PickupOrDelivery.ToString(),
            ConsignmentNo = pud.ConsignmentNo,
            SenderReceiverName = pud.SenderReceiverName,
            Suburb = pud.Suburb,
            PalletSpaces = pud.PalletSpaces?.ToString() ?? string.Empty
        });

        return uiLinehaulJob;
    }

    /// <summary>
    /// Projects each server manifest into a DB row. Both the outer and inner Select are deferred,
    /// so nothing is read until the result is enumerated.
    /// </summary>
    public static IEnumerable<DBLinehaulJob> MapLinehaulJobsToDB(IEnumerable<Obdero.Contracts.Frontend.Freight.LinehaulManifests.ForLinehaulDriver.ILinehaulManifestForDriver> linehaulJobs)
    {
        return linehaulJobs.Select(lhj => new DBLinehaulJob
        {
            ManifestId = lhj.ManifestId,
            ManifestNumber = lhj.ManifestNumber,
            ManifestStatus = lhj.ManifestStatus,
            ConfirmedDateTime = lhj.ConfirmedDateTime,
            LinehaulTripOrder = lhj.LinehaulTripOrder,
            BranchId = lhj.BranchId,
            FromZoneCode = lhj.FromZoneCode,
            ToZoneCode = lhj.ToZoneCode,
            LinehaulCodeDescription = lhj.LinehaulCodeDescription,
            ManifestDate = lhj.ManifestDate,
            ScheduledDepartureDateTime = lhj.ScheduledDepartureDateTime,
            EstimatedArrivalDateTime = lhj.EstimatedArrivalDateTime,
            Destination = lhj.Destination,
            FleetId = lhj.FleetId,
            FleetCode = lhj.FleetCode,
            FleetGroupId = lhj.FleetGroupId,
            ExclueFleetFromWorkshop = lhj.ExclueFleetFromWorkshop,
            SubcontractorType = lhj.SubcontractorType,
            TrailerCodeList = string.Join(_DB_LIST_SEPARATOR, lhj.TrailerCodes),
            DollyCodeList = string.Join(_DB_LIST_SEPARATOR, lhj.DollyCodes),
            OtherDriverName = lhj.OtherDriverName,
            OtherDriverPhoneNumber = lhj.OtherDriverPhoneNumber,
            ChangeOverDriverName = lhj.ChangeOverDriverName,
            ChangeoverDriverPhoneNumber = lhj.ChangeoverDriverPhoneNumber,
            Instructions = lhj.Instructions,
            PickupDeliveries = lhj.LinehaulPickupsAndDeliveries.Select(pud => new DBLinehaulJobPickupDelivery
            {
                ManifestId = lhj.ManifestId,
                PickupOrDelivery = pud.PickupOrDelivery,
                ConsignmentId = pud.ConsignmentId,
                ConsignmentNo = pud.ConsignmentNo,
                SenderReceiverName = pud.SenderReceiverName,
                Suburb = pud.Suburb,
                PalletSpaces = pud.PalletSpaces,
            })
        });
    }
    #endregion

    #region Private Static Methods
    /// <summary>
    /// The checklist is needed if the fleet group has at least one login checklist item, or if a
    /// login acceptance statement exists.
    /// </summary>
    private static bool ShowDriverLoginCheckList(int fleetGroupId)
    {
        Database database = Database.Instance;

        return database.DriverCheckListLoginItemsCount(fleetGroupId) > 0 ||
            !string.IsNullOrWhiteSpace(database.DriverLoginAcceptanceStatement);
    }
    #endregion

    #region Public Static Methods
    /// <summary>
    /// Steps back one step but never below MyLinehaulPage. If the odometer page is left this way,
    /// the step drops to MyLinehaulPage, and the next ShowNextCommenceTripPageAsync call increments
    /// back to VehicleOdometer and shows it again.
    /// </summary>
    public static void BackTrackCommenceTrip()
    {
        if (_currentCommenceTripStep > 0)
            _currentCommenceTripStep--;
    }

    /// <summary>
    /// Answering "No" leaves all workflow state unchanged.
    /// </summary>
    public static async Task CommenceTripAsync(UILinehaulJobBase linehaulJob)
    {
        if (await App.Current.MainPage.DisplayAlert("Commence Trip", $"Are you sure you want to commence {linehaulJob.ManifestNumber}?", "Yes", "No"))
        {
            // Starts at step 0, so the first increment in ShowNextCommenceTripPageAsync lands on
            // VehicleOdometer.
            _currentCommenceTripStep = CommenceTripSteps.MyLinehaulPage;
            LastActionedManifestId = null;
            _linehaulJob = linehaulJob;

            //Note the current nav stack count, so if validations stop the process, we can come back to this exact point if required
            _originalNavigationStackCount = App.GetNavigationStackCount();

            // Runs the steps until one shows a page or the workflow ends.
            await ShowNextCommenceTripPageAsync();
        }
    }

    /// <summary>
    /// Each loop pass moves to the next step. A step either shows a page and stops the loop, so the
    /// next call resumes after it, or is skipped and the loop continues. With no job set, the call
    /// does nothing.
    /// </summary>
    public static async Task ShowNextCommenceTripPageAsync()
    {
        Database database = Database.Instance;
        bool exitWhile = _linehaulJob == null;
        while (!exitWhile)
        {
            // The step is incremented before the switch, so a call made after a page finishes
            // moves past that page's step.
            _currentCommenceTripStep++;
            switch (_currentCommenceTripStep)
            {
                case CommenceTripSteps.VehicleOdometer:
                    // Odometer entry requires a logged-in driver, a fleet on the job, and either a
                    // workshop licence or the linehaul odometer prompt setting.
                    if (database.LoggedInDriverID > 0 && _linehaulJob.FleetId.HasValue && (database.IsWorkshopLicensed || database.PromptForOdometerLinehaulFleet))
                    {
                        App.ShowOdometerEntryPage(CollectVehicleOdometerPageViewModel.WorkflowType.LinehaulManifest, _linehaulJob.FleetId.Value);
                        exitWhile = true;
                    }
                    break;
                case CommenceTripSteps.DriverChecklist:
                    if (_linehaulJob.FleetId.HasValue && _linehaulJob.FleetGroupId.HasValue)
                    {
                        //Make sure we have latest checklist items/acceptance statements
                        await HelperFunctions.GetUpdatedDriverChecklistItemsAsync(DriverCheckListViewModel.WorkflowType.LinehaulManifest, _linehaulJob.FleetId.Value, _linehaulJob.FleetGroupId.Value);
                        if (database.DriverAcceptanceStatementsNeedUpdating)
                            await HelperFunctions.UpdateDriverAcceptanceStatementsAsync();

                        if (ShowDriverLoginCheckList(_linehaulJob.FleetGroupId.Value))
                        {
                            // The loop stops only if the checklist page reports that it was shown;
                            // otherwise it goes straight on to VehicleIssues.
                            exitWhile = HelperFunctions.ShowDriverLoginChecklistPage(DriverCheckListViewModel.WorkflowType.LinehaulManifest, _linehaulJob.FleetGroupId.Value, _linehaulJob.ManifestId, setAsMainPage: false, addToQueue: false);
                        }
                    }
                    break;
                case CommenceTripSteps.VehicleIssues:
                    // Issue reporting needs a workshop licence, a logged-in driver, a fleet with a
                    // prime mover code, and a fleet that is not excluded from the workshop.
                    if (database.IsWorkshopLicensed && database.LoggedInDriverID > 0 &&
                        _linehaulJob.FleetId.HasValue &&
                        !string.IsNullOrEmpty(_linehaulJob.PrimeMover) && !_linehaulJob.ExclueFleetFromWorkshop)
                    {
                        // Choosing "No" carries on to ConfirmTrip in the same loop.
                        if (await App.Current.MainPage.DisplayAlert("Workshop Issues",
                            "Are there any maintenance issues that you would like to report?", "Report", "No"))
                        {
                            App.ShowIssueReportingPage(ReportIssuePageViewModel.WorkflowType.CommenceLinehaulTrip, _linehaulJob.FleetId.Value, _linehaulJob.PrimeMover);
                            exitWhile = true;
                        }
                    }
                    break;
                case CommenceTripSteps.ConfirmTrip:
                    // Set only after a successful depart, and it decides below whether navigation
                    // returns to the root page.
                    bool popToRoot = false;
                    if (await App.Current.MainPage.DisplayAlert($"Commence {_linehaulJob.ManifestNumber}", "Are you departing now?", "Yes", "No")) //if user has clicked departed
                    {
                        using IServiceScope serviceScope = App.CreateScope();
                        try
                        {
                            HelperFunctions.DisplayActivityIndicator();

                            Obdero.Client.Infrastructure.Services.Api.Devices.IDeviceService deviceService = serviceScope.ServiceProvider.GetRequiredService<Obdero.Client.Infrastructure.Services.Api.Devices.IDeviceService>();

                            Obdero.Client.Infrastructure.Wrapper.IResult<bool> assocResult = await deviceService
                            .AssociateDeviceWithFleetAsync(
                                mobilityDeviceId: database.MobilityDeviceId,
                                fleetId: _linehaulJob.FleetId!.Value,
                                branchId: _linehaulJob.BranchId,
                                entityId: database.EntityID!.Value,
                                allocationStatus: AllocationActiveStatus.Active
                            );

                            // The call must succeed and also return true; a successful call
                            // returning false is reported as having no free fleet licences.
                            if (assocResult.HasSucceeded && assocResult.Value)
                            {
                                // The fleet is recorded before departing and cleared again if the
                                // depart call fails.
                                database.CommenceTripLinehaulFleetId = _linehaulJob.FleetId;
                                ILinehaulManifestService linehaulManifestService = serviceScope.ServiceProvider.GetRequiredService<ILinehaulManifestService>();
                                Obdero.Client.Infrastructure.Wrapper.IResult<Obdero.Contracts.Frontend.Freight.LinehaulManifests.IManifestDepartResult> departResult = await linehaulManifestService.DepartManifestAsync(_linehaulJob.ManifestId, new DTManifestDepartRequest
                                {
                                    DepartDateTimeOffset = DateTimeOffset.Now,
                                    DepartedViaMobilityDevice = true
                                });

                                if (departResult.HasSucceeded)
                                {
                                    //If there is a odometer values saved, trigger the create odometer api call
                                    if (database.SavedOdometerReadingRequest != null)
                                    {
                                        RestService.EnqueueVehicleOdomoterValue(database.SavedOdometerReadingRequest.Value, database.SavedOdometerReadingRequest.FleetId);
                                        database.SavedOdometerReadingRequest = null;
                                    }

                                    //If a checklist has been saved, trigger the checklist save api request
                                    if (database.SavedChecklistSelectionRequest != null)
                                    {
                                        RestService.EnqueueCreateDriverChecklistAndSelectionsForLinehaulManifest(_linehaulJob.ManifestId, database.SavedChecklistSelectionRequest, ChecklistType.Login);
                                        database.SavedChecklistSelectionRequest = null;
                                    }

                                    //Set departed manifest status in db, also to force an API sync. if the main sync timer is switched off
                                    _linehaulJob.ManifestStatus = ManifestStatusCode.Departed;
                                    database.UpdateLinehaulJobStatus(_linehaulJob.ManifestId, ManifestStatusCode.Departed);

                                    // Only detail models record the manifest id; summary jobs
                                    // leave the value null, as reset at the start of the trip.
                                    if (_linehaulJob is UILinehaulJobDetail uiLinehaulDetail)
                                        LastActionedManifestId = uiLinehaulDetail.ManifestId;

                                    App.RefreshEnabledMenuItems();
                                    // GPS updates start only when no fleet is logged in.
                                    if (database.LoggedInFleetId <= 0)
                                        HelperFunctions.StartGpsUpdaterService();

                                    // A successful depart can still return a warning, which is
                                    // shown before navigation.
                                    if (!string.IsNullOrWhiteSpace(departResult.Value?.WarningMessage))
                                        await App.Current.MainPage.DisplayAlert("Commence Trip", departResult.Value.WarningMessage, "OK");

                                    popToRoot = true;
                                }
                                else
                                {
                                    database.CommenceTripLinehaulFleetId = null;
                                    // The API errors are listed one per line beneath the failure
                                    // message.
                                    await App.Current.MainPage.DisplayAlert("Commence Trip", $"Unable to commence {_linehaulJob.ManifestNumber}.{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine, departResult.Errors)}", "OK");
                                }
                            }
                            else
                            {
                                // A call that succeeded but returned false gets a fixed licence
                                // message; a failed call shows its errors.
                                string message = $"Unable to commence {_linehaulJob.ManifestNumber}.{Environment.NewLine}{Environment.NewLine}" + (assocResult.HasSucceeded ? "There are no available Fleet licences. Please advise operations." : string.Join(Environment.NewLine, assocResult.Errors));
                                await App.Current.MainPage.DisplayAlert("Commence Trip", message, "OK");
                            }
                        }
                        catch (Exception ex)
                        {
                            RestService.LogError(ex, HelperFunctions.GetCallerName(nameof(ShowNextCommenceTripPageAsync)));
                            await App.Current.MainPage.DisplayAlert("Commence Trip Failed", ex.Message, "OK");
                        }
                        finally
                        {
                            HelperFunctions.HideActivityIndicator();
                        }
                    }

                    //Do we need to pop back (more than a couple of entry pages were shown)?
                    int popPagesCount = App.GetNavigationStackCount() - _originalNavigationStackCount;
                    // Goes to the root after a departure, or when the pages added would cover the
                    // whole stack.
                    if (popToRoot || popPagesCount >= App.GetNavigationStackCount())
                    {
                        await App.NavigationPopToRootAsync();
                    }
                    else
                    {
                        //Usually it will just be a one page pop
                        for (int i = 1; i < popPagesCount; i++)
                            App.RemovePageFromNavigationStack(App.GetNavigationStackCount() - 2);

                        await App.NavigationPopAsync();
                    }

                    //Clean up
                    _linehaulJob = null;
                    _originalNavigationStackCount = 0;
                    exitWhile = true;
                    break;
                // Ends the loop for any step value without its own case.
                default:
                    exitWhile = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Arrival is queued rather than sent directly, and the local status changes at once without
    /// waiting for a server reply.
    /// </summary>
    public static async Task ArriveManifestAsync(UILinehaulJobBase linehaulJob, bool popWhenDone = false)
    {
        if (await App.Current.MainPage.DisplayAlert("Arrive", $"Are you sure you want to arrive {linehaulJob.ManifestNumber} now?{Environment.NewLine}{Environment.NewLine}{"Please ensure you have completed ALL Pickups and Deliveries first."}", "Yes", "No"))
        {
            try
            {
                HelperFunctions.DisplayActivityIndicator();

                //Queue the API call (if app trys and connects, it will attempt to sync queue and it will be submitted)
                RestService.EnqueueManifestArrivedRequest(
                    linehaulJob.ManifestId,
                    new DTManifestArriveRequest()
                    {
                        ArrivedDateTime = DateTime.Now,
                        Source = ManifestArriveSource.MobilityBasic
                    });

                // Both the in-memory model and the database row are set to Arrived, so the UI and
                // stored state match.
                linehaulJob.ManifestStatus = ManifestStatusCode.Arrived;
                Database.Instance.UpdateLinehaulJobStatus(
                    linehaulJob.ManifestId,
                    ManifestStatusCode.Arrived);

                LastActionedManifestId = linehaulJob.ManifestId;

                // Pops the current page only when the caller asks, and only after the status has
                // been saved.
                if (popWhenDone)
                    await App.NavigationPopAsync();
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName(nameof(ArriveManifestAsync)));
                await App.Current.MainPage.DisplayAlert("Arrive Manifest Failed", ex.Message, "OK");
            }
            finally
            {
                HelperFunctions.HideActivityIndicator();
            }
        }
    }
    #endregion
}
