/*
 * Code-behind for an issue-reporting page that binds to an injected view model and passes each UI
 * event (search, asset clearing, section filtering and section choice) straight to it.
 */
using WelveRio.ViewModels;
using WelveRio.ViewModels.CellViewModels;

namespace WelveRio;

public partial class ReportIssuePage : ContentPage
{
	private readonly ReportIssuePageViewModel _viewModel;

	public ReportIssuePage(ReportIssuePageViewModel viewModel)
	{
		InitializeComponent();
		TaskMonitor.Default.MonitorTask(() => IssueDescription.Focus(), 10);
		// The same view model serves as the binding context and as the target of every event
		// handler below.
		BindingContext = _viewModel = viewModel;
	}

	/// <summary>
	/// Both fleet arguments are optional, so a caller can pass only the workflow type.
	/// </summary>
	public void Initialise(ReportIssuePageViewModel.WorkflowType workflowType, int? fleetId = null, string fleetCode = null)
		=> _viewModel.Initialise(workflowType, fleetId, fleetCode);

	private async void SearchButton_ClickedAsync(object sender, EventArgs e) => await _viewModel.SearchAsync();

	private void AssetLabel_Tapped(object sender, TappedEventArgs e) => _viewModel.ClearAsset();

	private void SectionSearch_TextChanged(object sender, TextChangedEventArgs e) => _viewModel.FilterSectionsListView(e.NewTextValue);

	// Taps are handled by ItemTapped; the selection is cleared so the same row can be tapped again.
	private void SectionsListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e) => SectionsListView.SelectedItem = null;

	/// <summary>
	/// If the tapped item is not a SectionCellViewModel, the `as` cast passes null to the view
	/// model.
	/// </summary>
	private void SectionsListView_OnItemTapped(object sender, ItemTappedEventArgs e) => _viewModel.SetSelectedSection(e.Item as SectionCellViewModel);

	private void SelectedSectionLabel_Tapped(object sender, TappedEventArgs e) => _viewModel.ClearSelectedSection();
}
