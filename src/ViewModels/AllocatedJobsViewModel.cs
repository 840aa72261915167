/*
 * Backs the allocated jobs list by loading job summaries from the database singleton, keeping them
 * current through messenger subscriptions and opening the job page for a tapped row. An
 * AllocatedJobsUpdated message or a manual refresh asks the allocated job updater to query jobs.
 * Database-change and theme messages only re-read the list locally. The messenger holds strong
 * references, so StopListeningForMessages must be called to release this instance.
 */
using VELVATRO.DTO;
using WelveRio.UIClasses;

namespace WelveRio.ViewModels
{
    public class AllocatedJobsViewModel : BaseViewModel, WelveRio.Interfaces.IMessageListener
    {
        private readonly IServiceProvider _serviceProvider;

        // OnJobRowTappedCommand
        private RelayCommand<SummaryAllocatedJob> _onJobRowTappedCommand;
        public RelayCommand<SummaryAllocatedJob> OnJobRowTappedCommand => _onJobRowTappedCommand ??= new RelayCommand<SummaryAllocatedJob>(OnJobRowTapped);
        public SummaryAllocatedJob SelectedJob { get; set; }

        /// <summary>
        /// Only sets IsBusy and runs no query itself.
        /// </summary>
        public void TriggerRefresh()
        {
            IsBusy = true;
        }

        /// <summary>
        /// The list is replaced as a whole rather than changed in place, and this auto-property
        /// does not notify, so RefreshListLocally raises the change notification itself.
        /// </summary>
        public List<SummaryAllocatedJob> SummaryAllocatedJobs { get; private set; }



        public AllocatedJobsViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            SummaryAllocatedJobs = Database.Instance.GetSummaryJobs();

            // Each registration ties this instance to the default strong messenger, which keeps it
            // alive until the matching Unregister calls run.
            StrongReferenceMessenger.Default.Register<WelveRio.Messages.AllocatedJobsUpdated>(this, async (r, m) =>
            {
                await OnPullToRefreshAsync();
            });
            // Only a change to the database's '_allocatedJobsList' triggers a re-read; other
            // property names are ignored.
            StrongReferenceMessenger.Default.Register<WelveRio.Messages.NotifyDatabasePropertyChangedEvent>(this, (r, m) =>
            {
                // Refresh the list in response to status update 
                if (m.PropertyName == "_allocatedJobsList")
                {
                    RefreshListLocally();
                }
            });

            StrongReferenceMessenger.Default.Register<WelveRio.Messages.AppThemeChanged>(this, (r, m) =>
            {
                RefreshListLocally();
            });
        }

        // Stop listening to a message.
        public void StopListeningForMessages()
        {
            StrongReferenceMessenger.Default.Unregister<WelveRio.Messages.AllocatedJobsUpdated>(this);
            StrongReferenceMessenger.Default.Unregister<WelveRio.Messages.NotifyDatabasePropertyChangedEvent>(this);
            StrongReferenceMessenger.Default.Unregister<WelveRio.Messages.AppThemeChanged>(this);
        }

        private void RefreshListLocally()
        {
            SummaryAllocatedJobs = Database.Instance.GetSummaryJobs();
            OnPropertyChanged(nameof(SummaryAllocatedJobs));
        }
      
        /// <summary>
        /// A job with a ConsignmentId above zero is stored as the selected job before the job page,
        /// resolved from the service provider, is pushed. A null job or a non-positive id is
        /// reported to crash tracking with whatever details exist, and an alert is shown.
        /// </summary>
        public async void OnJobRowTapped(SummaryAllocatedJob job)
        {
            try
            {
                if (job != null && job.ConsignmentId > 0)
                {
                    // Maintain the selected (tapped) job
                    Database.Instance.SelectedJobId = job.ConsignmentId;

                    // Work-out and Navigate to JobPage
                    await App.NavigationPushAsync(_serviceProvider.GetRequiredService<JobPage>());
                }
                else
                {
                    var crashesExtra = HelperFunctions.CrashesExtra($"{nameof(AllocatedJobsViewModel)}.{nameof(OnJobRowTapped)}");
                    if (job != null)
                    {
                        crashesExtra.Add("ConsignmentId", job.ConsignmentId.ToString());
                        // A blank JobNo is recorded as 'NULL', so the extra value is never empty.
                        crashesExtra.Add("JobNo", (!string.IsNullOrWhiteSpace(job.JobNo)) ? job.JobNo : "NULL");
                    }
                    else
                    {
                        crashesExtra.Add("SelectedJob", "IS NULL");
                    }
                    Crashes.TrackError(new ArgumentNullException(nameof(job), $"{nameof(AllocatedJobsViewModel)}.{nameof(OnJobRowTapped)}"), crashesExtra);
                    await Application.Current.MainPage.DisplayAlert("App Exception", "An error has occurred opening the selected job", "OK");
                }

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(AllocatedJobsViewModel)}.{nameof(OnJobRowTapped)}"));
            }
        }

        // ActionCommand
        private ICommand _actionCommand;
        public ICommand ActionCommand => _actionCommand ??= new Command(async () =>
        {
            await Application.Current.MainPage.DisplayActionSheet(
                "Options",
                "Cancel",
                null,
                "Job Locations",
                "Multi-Select");

        });

        // 'Manual Refresh' Command
        private ICommand _refreshCommand;
        public ICommand RefreshCommand => _refreshCommand ??= new Command(async () => await OnPullToRefreshAsync());
        /// <summary>
        /// IsBusy is cleared through the application dispatcher in finally. The reset therefore
        /// runs on the UI thread even if the query throws or finishes on another thread.
        /// </summary>
        public async Task OnPullToRefreshAsync()
        {
            IsBusy = true;
            try
            {
                await WelveRio.Misc.AllocatedJobUpdater.Instance.QueryAllocatedJobsAsync(true);
            }
            finally
            {
                Application.Current.Dispatcher.Dispatch(() =>
                {
                    IsBusy = false;
                });
            }
        }

    }
}
