/*
 * Code-behind for a page that lists jobs for multi-selection and sends the chosen ones to the job
 * action menu. The view model supplies the list and the selected consignment ids. Each time the
 * page appears it sets the shared multi-select flag and adds its one toolbar button. Tapping a row
 * flips that job's Selected flag. The toolbar handler checks break mode, an empty selection and
 * agent-held mixing before it navigates.
 */
using WelveRio.UIClasses;
using WelveRio.ViewModels;
using Microsoft.Maui.Controls;

namespace WelveRio;

/// <summary>
/// Multi-Select Allocated Jobs Page for executing multiple job actions in one operation.
/// Displays jobs in a selectable list.
/// </summary>
public partial class MultiSelectAllocatedJobsPage : ContentPage
{
    private readonly MultiSelectAllocatedJobsViewModel _viewModel;

    public MultiSelectAllocatedJobsPage()
    {
        InitializeComponent();
        BindingContext = _viewModel = new MultiSelectAllocatedJobsViewModel();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        // Enable multi-select mode when this page appears
        Database.Instance.MultiSelectMode = true;
        
        // OnAppearing runs every time the page is shown, such as on return from the action menu,
        // so this guard keeps a second button from being added.
        if (ToolbarItems.Count == 0)
        {
            var actionMenu = new ToolbarItem("", "", async () => { await ActionToolBarItemClick(); }, ToolbarItemOrder.Default, 0);
            actionMenu.IconImageSource = HelperFunctions.GenerateFontImageByGlyph("\uF1BF", null, "IconFont");
            ToolbarItems.Add(actionMenu);
        }
    }

    public async Task ActionToolBarItemClick()
    {
        if (Database.Instance.OnBreak)
        {
            await Application.Current.MainPage.DisplayAlert("Break Mode Active", "Cannot apply actions to jobs while on break", "OK");
            return;
        }

        var selectedIds = _viewModel.SelectedConsignmentIds;

        List<UIMultiSelectJob> hasAgentHeld = _viewModel.CurrentList.Where(f => f.IsAgentHeld == true && f.Selected).ToList();
        List<UIMultiSelectJob> noAgentHeld = _viewModel.CurrentList.Where(f => f.IsAgentHeld == false && f.Selected).ToList();

        if (selectedIds.Count == 0)
        {
            await Application.Current.MainPage.DisplayAlert("Job Action Menu", "Please select at least one job to apply an action on", "OK");
            return;
        }

        // Mixed selections are rejected; for example, two agent-held jobs plus one other shows the
        // alert, while three agent-held jobs go through.
        if (hasAgentHeld != null && hasAgentHeld.Count() > 0 && noAgentHeld != null && noAgentHeld.Count() > 0)
        {
            await Application.Current.MainPage.DisplayAlert("Job Action Menu", "Jobs that are Agent Held must be selected individually", "OK");
            return;
        }
        await App.NavigationPushAsync(new JobActionMenuPage(selectedIds));
    }

    private void MyListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // The list's own highlight is cleared so that only the job's Selected flag shows what is
        // chosen.
        MultiSelectJobsView.SelectedItem = null;
    }

    private void MyListView_OnItemTapped(object sender, ItemTappedEventArgs e)
    {
        if (e.Item is UIMultiSelectJob job)
        {
            // Toggle selection
            job.Selected = !job.Selected;
        }
        MultiSelectJobsView.SelectedItem = null;
    }
}
