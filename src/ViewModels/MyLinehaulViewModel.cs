/*
 * Shows the driver's linehaul manifests that are not yet completed. A refresh pulls them from the
 * API into the local database, then rebuilds a display list sorted by trip order from that cache.
 * Without internet the cached jobs are still shown. After each refresh it records the fleet of the
 * first departed job, starts or stops the GPS updater when no fleet is logged in, and refreshes
 * the app menu. Swipe actions commence or arrive a job only from the matching status, then re-read
 * its status so completed jobs drop out of the list.
 */
using System.Collections.Specialized;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Obdero.Client.Infrastructure.Services.Api.LinehaulManifests;
using WelveRio.Interfaces;
using WelveRio.Misc;
using WelveRio.Messages;
using WelveRio.Resources;
using WelveRio.SQLiteEx;
using WelveRio.UIClasses;
using Microsoft.AppCenter.Crashes;
using MvvmHelpers;
using Obdero.ErpShared.Enums.Freight.Manifest;

namespace WelveRio.ViewModels;

public class MyLinehaulViewModel : BaseViewModel, IMessageListener, IViewModelHasActivityIndicator
{
    #region Private Fields

    private const string _PAGE_TITLE = "My Linehaul";

    private readonly bool                         _isAndroid = DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android;
    private readonly ILinehaulManifestService     _linehaulManifestApiService;
    
    private ICommand _refreshCommand;
    private ICommand _swipeCommand;
    
    private ObservableRangeCollection<UILinehaulJobSummary> _summaryLinehaulJobs;
    private UILinehaulJobSummary _selectedItem;
    
    #endregion

    #region Public Properties

    public ObservableRangeCollection<UILinehaulJobSummary> SummaryLinehaulJobs => _summaryLinehaulJobs;

    public UILinehaulJobSummary SelectedItem
    {
        get => _selectedItem;
        set => SetProperty (ref _selectedItem, value);
    }

    /// <summary>
    /// Created on first read and cached, so bindings always get the same command instance.
    /// </summary>
    public ICommand RefreshCommand =>
        _refreshCommand ?? (_refreshCommand = new Command (async void () =>
        {
            await OnPullToRefeshAsync();
        }));
    
    public ICommand SwipeCommand =>
        _swipeCommand ?? (_swipeCommand = new Command (async o =>
        {
            await OnSwipeAsync(o);
        }));
    
    public bool ShowActivityIndicator { get; set; }

    #endregion

    #region Constructors

    public MyLinehaulViewModel (ILinehaulManifestService linehaulManifestService)
    {
        _linehaulManifestApiService = linehaulManifestService;
        _summaryLinehaulJobs        = new ObservableRangeCollection<UILinehaulJobSummary>();

        // Every change to the collection, including ReplaceRange and Remove, reruns the first-item
        // marking in SummaryLinehaulJobs_CollectionChanged.
        _summaryLinehaulJobs.CollectionChanged += SummaryLinehaulJobs_CollectionChanged;

        // Register for notifications when the app theme changes
        StrongReferenceMessenger.Default.Register <AppThemeChanged>(this, (r, m) =>
                                                                  {
                                                                      OnPropertyChanged (nameof(SummaryLinehaulJobs));
                                                                  });
    }
    
    public void StopListeningForMessages()
    {
        StrongReferenceMessenger.Default.Unregister <AppThemeChanged>(this);
    }

    /// <summary>
    /// Only sets IsBusy; OnPullToRefeshAsync sets it back to false in its finally block.
    /// </summary>
    public void TriggerRefresh()
    {
        IsBusy = true;
    }

    /// <summary>
    /// Jobs not in the displayed list are ignored. A job is removed once the database reports
    /// Completed or a later status.
    /// </summary>
    public void UpdateJobStatus (int manifestID)
    {
        var singleJob = _summaryLinehaulJobs.SingleOrDefault (lhj => lhj.ManifestId == manifestID);

        if (singleJob != null)
        {
            var dbLinehaulJob = Database.Instance.GetLinehaulJob(manifestID);
            // A manifest missing from the database falls back to Completed, so the check below
            // removes it.
            singleJob.ManifestStatus = dbLinehaulJob?.ManifestStatus ?? ManifestStatusCode.Completed;

            if (singleJob.ManifestStatus >= ManifestStatusCode.Completed)
            {
                // This job is completed (or beyond) so don't show it
                _summaryLinehaulJobs.Remove (singleJob);
            }
        }   
    }

    #endregion

    #region Private Methods

    private async Task OnPullToRefeshAsync()
    {
        try
        {
            var db = Database.Instance;
            // Non-positive ids are sent to the API as null; for example, a LoggedInFleetId of 0
            // becomes a null fleetId.
            var driverId = db.LoggedInDriverID <= 0 ? (int?)null : db.LoggedInDriverID;
            var fleetId = db.LoggedInFleetId <= 0 ? (int?)null : db.LoggedInFleetId;

            // When offline the API call is skipped and the list below is rebuilt from whatever is
            // already cached.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                var result = await _linehaulManifestApiService.GetLinehaulManifestsForDriverAsync(driverId,fleetId,
                                                                        CancellationToken.None);
                if (result.HasSucceeded && result.Value != null)
                {
                    // The cache is replaced only on success; on failure the errors are logged and
                    // shown, and the old cache is still displayed.
                    UpdateLinehaulJobsCache (result.Value.MyLinehaulManifests);
                }
                else
                {
                    var msg = $"An error occurred refreshing Linehaul Jobs{Environment.NewLine}"
                              + $"{string.Join (Environment.NewLine, result.Errors)}";
                    RestService.LogDebug ($"{nameof(MyLinehaulViewModel)}.{nameof(OnPullToRefeshAsync)}: {msg}", null);
                    await App.Current.MainPage.DisplayAlert (_PAGE_TITLE, msg, "OK");
                }
            }

            // Runs whether the API call succeeded, failed or was skipped.
            GetSummaryLinehaulJobs();

            // Need to know if there is a trip underway and if so, which fleet? Possibly more than one if there's a fleet driver
            // If there are multiple, the app might have to get the driver to select which one is current.
            db.CommenceTripLinehaulFleetId = _summaryLinehaulJobs.FirstOrDefault (lhj => lhj.HasDeparted)?.FleetId;

            // Driver driver - stop GPS updater if there's no trips underway, else ensure its running
            if (db.LoggedInFleetId == 0)
            {
                // Reads the fleet id set just above, so any departed job keeps GPS updates
                // running.
                if (db.CommenceTripLinehaulFleetId != null)
                {
                    HelperFunctions.StartGpsUpdaterService();
                }
                else
                {
                    App.StopGpsUpdaterServices();
                }
                
            }            
            
            App.RefreshEnabledMenuItems();
        }
        catch (Exception ex)
        {
            RestService.LogError (ex,HelperFunctions.GetCallerName());
            
            Crashes.TrackError (ex,HelperFunctions.CrashesExtra($"{nameof(MyLinehaulViewModel)}.{nameof(OnPullToRefeshAsync)}")); 

            await App.Current.MainPage.DisplayAlert (_PAGE_TITLE, "An error occurred refreshing Linehaul Jobs.", "OK");
        }
        finally
        {
            // Cleared on every path so the busy state ends even after an error.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads the data from the API call and creates a local DB cache
    /// </summary>
    private void UpdateLinehaulJobsCache (IEnumerable<Obdero.Contracts.Frontend.Freight.LinehaulManifests.ForLinehaulDriver.ILinehaulManifestForDriver> linehaulJobs)
    {
        // Clearing before adding means a null list from the API leaves the cache empty rather than
        // stale.
        Database.Instance.ClearLinehaulJobs();
        
        if (linehaulJobs != null)
        {
            Database.Instance.AddLinehaulJobs (LinehaulHelperFunctions.MapLinehaulJobsToDB(linehaulJobs));
        }
    }

    /// <summary>
    /// Reads the data from local DB and creates a sorted display list - SummaryLinehaulJobs
    /// </summary>
    private void GetSummaryLinehaulJobs()
    {
        // Statuses at or above Completed are filtered out, matching the removal rule in
        // UpdateJobStatus.
        var jobs = Database.Instance.GetLinehaulJobs()
                           .Where (lhj => lhj.ManifestStatus < ManifestStatusCode.Completed) // Exclude if the job is completed or has been cancelled
                           .OrderBy (lhj => lhj.LinehaulTripOrder)
                           .Select (LinehaulHelperFunctions.MapDBLinehaulJobToUISummary);
        
        // ReplaceRange raises CollectionChanged, which marks the new first job.
        _summaryLinehaulJobs.ReplaceRange(jobs);
    }
    
    private void SummaryLinehaulJobs_CollectionChanged (object sender,NotifyCollectionChangedEventArgs e)
    {
        // Runs after every change, so the database is told which manifest is first after each
        // replace or removal; an empty list does nothing.
        if (_summaryLinehaulJobs.Any())
        {
            var first = _summaryLinehaulJobs.First();
            first.IsFirst = true;
            Database.Instance.SetLinehaulJobAsFirst (first.ManifestId);
        }
    }

    private async Task OnSwipeAsync (object commandParameter)
    {
        // Parameters of any other type are ignored.
        if (commandParameter is not UILinehaulJobSummary.SwipeCommandParameter swipeParameter)
        {
            return;
        }
        // SingleOrDefault throws if two jobs share the manifest id.
        var thisLinehaulJob =
                _summaryLinehaulJobs.Where (lhj => lhj.ManifestId == swipeParameter.ManifestId)
                                    .SingleOrDefault();
        
        // Action strings must match these literals exactly. Any other action skips both calls but
        // still re-reads the job's status below.
        switch (swipeParameter.Action)
        {
            case "Commence Trip for":
                if (thisLinehaulJob.ManifestStatus == ManifestStatusCode.Confirmed)
                {
                    await LinehaulHelperFunctions.CommenceTripAsync(thisLinehaulJob);
                }                                                        
                break;
            case "Arrive":
                if (thisLinehaulJob.ManifestStatus == ManifestStatusCode.EnRoute)
                {
                    // Not event going GPS stopped, because driver could arrive out of area
                    await LinehaulHelperFunctions.ArriveManifestAsync(thisLinehaulJob,false);
                }
                break;
        }
        
        // Re-reads the status after the action, removing the job if it is now Completed or beyond.
        UpdateJobStatus (thisLinehaulJob.ManifestId);
    }

    #endregion
}
