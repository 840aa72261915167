/*
 * Builds the view model from the workflow type and fleet id, then focuses the odometer entry once
 * the page loads.
 */
using WelveRio.ViewModels;

namespace WelveRio;

public partial class CollectVehicleOdometerPage : ContentPage
{
	public CollectVehicleOdometerPage(CollectVehicleOdometerPageViewModel.WorkflowType workflowType, int fleetId)
	{
		InitializeComponent();
		BindingContext = new CollectVehicleOdometerPageViewModel(workflowType, fleetId);
		// Focus is set in the Loaded handler, after the page is attached, rather than in the
		// constructor.
		Loaded += CollectVehicleOdometerPage_Loaded;
	}

    private void CollectVehicleOdometerPage_Loaded(object sender, EventArgs e)
    {
        OdometerReadingEntry.Focus();
    }
}
