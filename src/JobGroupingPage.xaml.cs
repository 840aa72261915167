/*
 * Shows grouped jobs, adds a toolbar button when the page appears, and opens an action menu for
 * the selected group's consignment IDs. The action is refused while break mode is on. The
 * selection is cleared when the page disappears.
 */
using WelveRio.ViewModels;

namespace WelveRio;

public partial class JobGroupingPage
{
    private readonly JobGroupingPageViewModel _viewModel;

    public JobGroupingPage()
    {
        InitializeComponent();
        BindingContext = _viewModel = new JobGroupingPageViewModel();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Resets the shared multi-select flag every time this page is shown.
        Database.Instance.MultiSelectMode = false;

        // Add Toolbar Item
        if (ToolbarItems.Count == 0)
        {
            // Reached only while the toolbar is empty, so later OnAppearing calls do not add
            // duplicate buttons.
            ToolbarItem jobActionToolBarItem = new ToolbarItem("", "", async () => { await ActionToolBarItemClick(); })
            {
                IconImageSource = HelperFunctions.GenerateFontImageByGlyph("\uF1BF", null, "IconFont")
            };

            ToolbarItems.Add(jobActionToolBarItem);
        }
    }

    public async Task ActionToolBarItemClick()
    {
        // Break Check
        if (Database.Instance.OnBreak)
        {
            await Application.Current!.MainPage!.DisplayAlert("Break Mode Active", "Cannot apply actions to jobs while on break", "OK");
            return;
        }

        // Action Logic
        if (GroupedJobsView.SelectedItem is WelveRio.UIClasses.SummaryGroupedJob groupedJob)
        {
            // Reached only when the selection is a SummaryGroupedJob; a null selection or any
            // other item falls through to the alert.
            await App.NavigationPushAsync(new WelveRio.JobActionMenuPage(groupedJob.ConsignmentIds));
        }
        else
        {
            await Application.Current!.MainPage!.DisplayAlert("Job Action Menu", "Please select a group of jobs to apply an action on", "OK");
        }
    }

    protected override void OnDisappearing()
    {
        // After returning to the page, a group must be selected again before the action button
        // opens the menu.
        GroupedJobsView.SelectedItem = null;
        base.OnDisappearing();
    }
}
