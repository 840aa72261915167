/*
 * Shows delivery codes through a view model; each time the page appears it clears the chosen code
 * and re-enables the next button, and it clears the list's highlight after every tap.
 */
using WelveRio.Misc;
using WelveRio.ViewModels;

namespace WelveRio;

public partial class DeliveryCodesPage : ContentPage
{
	private DeliveryCodesViewModel _viewModel;

	internal DeliveryCodesPage()
	{
		InitializeComponent();
        _viewModel = new DeliveryCodesViewModel();
        BindingContext = _viewModel;
	}
	
	protected override void OnAppearing()
	{
		base.OnAppearing();
		
		if (JobActionController.Instance.InUse)
			JobActionController.Instance.SetDeliveryCodeCurrentPage();

		_viewModel.ClearSelectedDeliveryCode();
		_viewModel.NextButtonClickCommandCanExecute = true;
	}

	private void DeliveryCodesListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
	{
		// Setting this to null removes the highlight, so the same row can be tapped again.
		DeliveryCodesListView.SelectedItem = null;
    }
}
