/*
 * Builds its own view model as binding context, initialising it asynchronously once that context
 * is set, and on each appearance marks itself current with the job action controller while that
 * controller is in use.
 */
using WelveRio.Misc;
using WelveRio.ViewModels;

namespace WelveRio.Views;

public partial class CustomPhotoRequirementsPage : ContentPage
{
    private readonly CustomPhotoRequirementsViewModel _viewModel;

    public CustomPhotoRequirementsPage()
    {
        InitializeComponent();

        // Subscribed before the assignment below so that setting the binding context raises the
        // event and starts initialisation.
        BindingContextChanged += CustomPhotoRequirementsPage_BindingContextChanged;
        BindingContext = _viewModel = new CustomPhotoRequirementsViewModel();
    }

    private async void CustomPhotoRequirementsPage_BindingContextChanged(object sender, EventArgs e)
    {
        await _viewModel.InitialiseAsync();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (JobActionController.Instance.InUse)
            JobActionController.Instance.SetCustomPhotoRequirementsCurrentPage();
    }
}
