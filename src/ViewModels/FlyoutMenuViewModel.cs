/*
 * Builds and maintains the driver app's flyout menu. The constructor creates the menu item list in
 * display order, adding the SmartSCAN and arrive-at-depot items only when the database enables
 * them. Each item's IsEnabled comes from a rule over the logged-in fleet, a commenced linehaul
 * trip and licences. These rules are evaluated only at construction and in
 * RefreshEnabledMenuItems, so that method must be called after the database state changes. The
 * break item is a toggle whose changes push a new break state to the database.
 */
using Obdero.Client.Infrastructure.Services.Api.Runsheets.DTClasses;
using System;
using System.Collections.Generic;
using WelveRio.Interfaces;
using System.ComponentModel;
using System.Linq;
using VELVATRO.DTO;

namespace WelveRio.ViewModels;

internal class FlyoutMenuViewModel : MessageSyncBaseViewModel, INotifyPropertyChanged, IMessageListener
{
    /// <summary>
    /// Picks the landing item: MyPUD only when a fleet is logged in, the allocation type is not
    /// Manifest and no linehaul trip has been commenced; every other case lands on MyLinehaul.
    /// </summary>
    private static MenuItem FirstMenuItem
    {
        get
        {
            if (!string.IsNullOrEmpty(Database.Instance.LoggedInFleetCode))
            {
                if (Database.Instance.DriverJobAllocationType != JobAllocationType.Manifest)
                {
                    if (!Database.Instance.CommenceTripLinehaulFleetId.HasValue)
                    {
                        return MenuItem.MyPUD;
                    }
                }
            }

            return MenuItem.MyLinehaul;
        }
    }

    /// <summary>
    /// Returns a new array on each read, so bindings see a fresh collection after
    /// RefreshEnabledMenuItems raises its change.
    /// </summary>
    public IReadOnlyCollection<MainMenuItem> EnabledMenuItems =>
        _menuItems.Where(item => item.IsEnabled).ToArray();
    /// <summary>
    /// Holds every item, enabled or not, in display order.
    /// </summary>
    private readonly List<MainMenuItem> _menuItems;

    public string DriverName => Database.Instance.LoggedInDriverDescription;

    public string VehicleCode => Database.Instance.LoggedInFleetDescription;

    public FlyoutMenuViewModel()
    {
        var database = Database.Instance;

        _menuItems = new List<MainMenuItem>
        {
            new(MenuItem.MyPUD)
            {
                // Multi-complete switches MyPUD to the tabbed jobs page; this choice is fixed at
                // construction.
                TargetType = database.AllowMultiComplete ? typeof(TabbedAllocatedJobsPage) : typeof(AllocatedJobsPage),
                IconSource = "layers.svg",
                IsEnabled = IsMyPUDEnabled
            },
            new(MenuItem.MyLinehaul)
            {
                TargetType = typeof(MyLinehaulPage),
                IconSource = "map.svg",
                IsEnabled = IsMyLinehaulEnabled
            }
        };

        if (database.EnableSmartSCANFreightForDriver)
        {
            _menuItems.Add(new MainMenuItem(MenuItem.LocalArrived)
            {
                IconSource = "checked.svg",
                TargetType = typeof(LocalArrivedScanPage),
                IsEnabled = LocalFleetOnly
            });

            _menuItems.Add(new MainMenuItem(MenuItem.LoadRunsheet)
            {
                IconSource = "notepad.svg",
                TargetType = typeof(RunsheetScanPage),
                IsEnabled = LocalFleetOnly
            });

            _menuItems.Add(new MainMenuItem(MenuItem.ConnoteSearch)
            {
                IconSource = "file.svg",
                TargetType = typeof(ConnoteSearchPage),
                IsEnabled = LocalFleetOnly
            });
        }

        _menuItems.Add(new MainMenuItem(MenuItem.Messages)
        {
            IconSource = "smartphone9.svg",
            TargetType = typeof(DriverMessagesPage),
            IsEnabled = FleetLoggedInOrLinehaulTripCommenced
        });

        var breakMenuItem = new MainMenuItem(MenuItem.Break)
        {
            IconSource = "hourglass.svg",
            IsToggle = true,
            ToggledOn = database.OnBreak,
            IsEnabled = ShowBreakOption
        };

        breakMenuItem.PropertyChanged += BreakMenuItem_PropertyChanged;

        _menuItems.Add(breakMenuItem);

        _menuItems.Add(new MainMenuItem(MenuItem.ReportIssue)
        {
            IconSource = "settings.svg",
            TargetType = typeof(ReportIssuePage),
            IsEnabled = IsReportIssueEnabled
        });

        // Added with only its id; RefreshEnabledMenuItems has no case for this item, nor for
        // Logout and About.
        if (database.LocalArriveAtDepotButtonEnabled)
            _menuItems.Add(new MainMenuItem(MenuItem.ArrivedAtDepot));

        _menuItems.Add(new MainMenuItem(MenuItem.Location)
        {
            IconSource = "placeholder.svg",
            TargetType = typeof(CurrentLocationMapPage),
            IsEnabled = IsLocationEnabled
        });

        _menuItems.Add(new MainMenuItem(MenuItem.Logout)
        {
            IconSource = "smartphone6.svg"
        });

        _menuItems.Add(new MainMenuItem(MenuItem.About)
        {
            IconSource = "question.svg",
            TargetType = typeof(AboutPage)
        });
    }

    /// <summary>
    /// SingleOrDefault returns null when the item is disabled or absent, and throws if two enabled
    /// items share the id.
    /// </summary>
    public MainMenuItem GetMainPageMenuItem(MenuItem menuItem)
    {
        return EnabledMenuItems.SingleOrDefault(i => i.Id == menuItem);
    }

    public MainMenuItem GetFirstMenuItem()
    {
        // Returns null if the chosen landing item is currently disabled.
        return EnabledMenuItems.FirstOrDefault(i => i.Id == FirstMenuItem);
    }

    /// <summary>
    /// Re-evaluates each item's rule; ArrivedAtDepot, Logout and About have no case and keep their
    /// current IsEnabled.
    /// </summary>
    public void RefreshEnabledMenuItems()
    {
        foreach (var item in _menuItems)
        {
            switch (item.Id)
            {
                case MenuItem.MyPUD:
                    item.IsEnabled = IsMyPUDEnabled;
                    break;

                case MenuItem.MyLinehaul:
                    item.IsEnabled = IsMyLinehaulEnabled;
                    break;

                case MenuItem.LocalArrived:
                case MenuItem.LoadRunsheet:
                case MenuItem.ConnoteSearch:
                    item.IsEnabled = LocalFleetOnly;
                    break;

                case MenuItem.Messages:
                    item.IsEnabled = FleetLoggedInOrLinehaulTripCommenced;
                    break;

                case MenuItem.Break:
                    item.IsEnabled = ShowBreakOption;
                    break;

                case MenuItem.ReportIssue:
                    item.IsEnabled = IsReportIssueEnabled;
                    break;

                case MenuItem.Location:
                    item.IsEnabled = IsLocationEnabled;
                    break;
            }
        }

        OnPropertyChanged(nameof(EnabledMenuItems));
    }

    /// <summary>
    /// Reacts to a ToggledOn change by writing the opposite of the database's current OnBreak; the
    /// constructor seeds ToggledOn from OnBreak so the two start in step.
    /// </summary>
    private async void BreakMenuItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainMenuItem.ToggledOn))
        {
            var newOnBreak = !Database.Instance.OnBreak;

            await Database.Instance.UpdateDriverOnBreakAsync(newOnBreak);
        }
    }

    /// <summary>
    /// For example, no fleet code but a commenced linehaul fleet id gives true, while no fleet code
    /// and no trip gives false.
    /// </summary>
    private bool FleetLoggedInOrLinehaulTripCommenced
    {
        get
        {
            if (string.IsNullOrEmpty(Database.Instance.LoggedInFleetCode))
                return Database.Instance.CommenceTripLinehaulFleetId.HasValue;

            return true;
        }
    }

    private bool ShowBreakOption => Database.Instance.ShowBreakButton && FleetLoggedInOrLinehaulTripCommenced;

    /// <summary>
    /// True only when a fleet is logged in and no linehaul trip has been commenced.
    /// </summary>
    private bool LocalFleetOnly
    {
        get
        {
            if (!string.IsNullOrEmpty(Database.Instance.LoggedInFleetCode))
            {
                return !Database.Instance.CommenceTripLinehaulFleetId.HasValue;
            }

            return false;
        }
    }

    private bool IsMyPUDEnabled
    {
        get
        {
            // A commenced linehaul trip enables MyPUD on its own; otherwise a fleet must be logged
            // in and the driver allocated PUD jobs.
            return Database.Instance.CommenceTripLinehaulFleetId.HasValue || ((!string.IsNullOrEmpty(Database.Instance.LoggedInFleetCode)) && Database.Instance.DriverAllocatedForMyPUDJobs);
        }
    }

    private bool IsMyLinehaulEnabled => Database.Instance.DriverAllocatedForMyLinehaulJobs;

    private bool IsReportIssueEnabled
    {
        get
        {
            var db = Database.Instance;
            // Requires a workshop licence and a positive driver id. After that, either a logged-in
            // local fleet that is not excluded from the workshop qualifies, or a commenced trip
            // whose departed linehaul job is missing or not excluded.
            if (db.IsWorkshopLicensed && (db.LoggedInDriverID > 0))
            {
                if ((!string.IsNullOrEmpty(db.LoggedInFleetCode)) && !db.ExcludeFleetFromWorkshop &&
                    (!db.CommenceTripLinehaulFleetId.HasValue))
                    return true;

                if (db.CommenceTripLinehaulFleetId.HasValue)
                {
                    var dbLinehaul =
                        db.GetDepartedLinehaulJobByFleetId(db.CommenceTripLinehaulFleetId.Value);
                    // A missing job gives null != true, which is true, so a missing linehaul
                    // record still enables the item.
                    return dbLinehaul?.ExclueFleetFromWorkshop != true;
                }

                return false;
            }

            return false;
        }
    }

    private bool IsLocationEnabled => FleetLoggedInOrLinehaulTripCommenced && HereMapsIsLicenesed;

    /// <summary>
    /// Counts as licensed with an API key alone, or with both an app code and an app id.
    /// </summary>
    private bool HereMapsIsLicenesed
    {
        get
        {
            return !string.IsNullOrWhiteSpace(Database.Instance.HereMapsApiKey) ||
                   (!string.IsNullOrWhiteSpace(Database.Instance.HereMapAppCode) &&
                    !string.IsNullOrWhiteSpace(Database.Instance.HereMapAppID));
        }
    }
}
