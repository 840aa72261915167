/*
 * Each time the page appears, it notifies the shared job action controller if that controller is
 * in use, then enables the bound view model's Next command.
 */
using WelveRio.Misc;
using WelveRio.ViewModels;

namespace WelveRio;

public partial class SigneeNamePage : ContentPage
{
	public SigneeNamePage()
	{
		InitializeComponent();
	}

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (JobActionController.Instance.InUse)
        {
            JobActionController.Instance.SetSigneeCurrentPage();
        }

        SigneeNameViewModel vm = BindingContext as SigneeNameViewModel;
        if (vm != null)
        {
            // This runs on every appearance, and is skipped when the binding context is null or
            // another type.
            vm.NextButtonClickCommandCanExecute = true;
        }
    }
}
