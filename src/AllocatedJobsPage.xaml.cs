/*
 * A page that lists allocated jobs, with a view model from the service provider as its binding
 * context. Whenever it appears and no job page is on the navigation stack, it resets the shared
 * job selection state on the database singleton. It refreshes the view model only on its first
 * appearance. Tapping a job stores that job's consignment id as the selected job, pushes a job
 * page and then clears the list selection so the same job can be tapped again.
 */
using WelveRio.ViewModels;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;

namespace WelveRio;

public partial class AllocatedJobsPage : ContentPage
{
    private readonly IServiceProvider _serviceProvider;
    private readonly AllocatedJobsViewModel _viewModel;
    /// <summary>
    /// Set in the constructor so the refresh runs only once, and later appearances, such as coming
    /// back from a job page, keep the list already loaded.
    /// </summary>
    private bool _firstAppearance;

    public AllocatedJobsPage(IServiceProvider serviceProvider)
    {
        _firstAppearance = true;
        InitializeComponent();

        _serviceProvider = serviceProvider;
        BindingContext = _viewModel = serviceProvider.GetRequiredService<AllocatedJobsViewModel>();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // If a job page is still on the stack, its selection state is still in use, so it is left
        // as it is.
        if (App.GetPageFromNavigationStack<JobPage>() == null)
        {
            var database = Database.Instance;
            database.SelectedJobId = -1;
            database.SelectedJobDetailLines?.Clear();
            database.MultiSelectMode = false;
            Misc.JobActionController.Instance.ClearSelectedJobs();
        }


        ToolbarItems.Clear();

        if (_firstAppearance)
        {
            _viewModel.TriggerRefresh();
            _firstAppearance = false;

        }

    }


    private async void AllocatedJobsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {

            if (e.CurrentSelection.Count > 0)
            {
                var selectedJob = e.CurrentSelection[0] as UIClasses.SummaryAllocatedJob;
                if (selectedJob != null)
                {
                    Database.Instance.SelectedJobId = selectedJob.ConsignmentId;

                     await App.NavigationPushAsync(_serviceProvider.GetRequiredService<JobPage>());
                }
            }


            // force to nothing selected
            AllocatedJobsView.SelectedItem = null;

        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra(nameof(AllocatedJobsPage) + ".MyListView_OnItemTapped"));
        }
    }



}
