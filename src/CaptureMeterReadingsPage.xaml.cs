/*
 * Code-behind for the meter reading capture page. It keeps the view model it receives through its
 * binding context and registers itself with JobActionController whenever that controller is in
 * use. Done either confirms and moves the job completion flow to its next page, or just pops
 * navigation.
 */
using WelveRio.Misc;
using WelveRio.ViewModels;

namespace WelveRio;

public partial class CaptureMeterReadingsPage : ContentPage
{
    private CaptureMeterReadingsViewModel _viewModel;
    /// <summary>
    /// Stays false when the parameterless constructor is used, so Done then always pops the page.
    /// </summary>
    private readonly bool _completionProcessActive;

    public CaptureMeterReadingsPage()
    {
        this.InitializeComponent();
    }

    public CaptureMeterReadingsPage(bool completionProcessActive)
    {
        this.InitializeComponent();
        _completionProcessActive = completionProcessActive;
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Any other binding context type leaves _viewModel as it was.
        if (BindingContext is CaptureMeterReadingsViewModel viewModel)
        {
            _viewModel = viewModel;
        }
    }

    protected override void OnAppearing()
    {
        if (JobActionController.Instance.InUse)
            JobActionController.Instance.SetCaptureMeterReadingsCurrentPage();

        base.OnAppearing();
    }

    public async void OnDoneButtonClicked(object sender, EventArgs args)
    {
        if (sender is not Button button)
            return;

        // prevent adding multiple pages
        button.IsEnabled = false;

        // Both conditions must hold for the completion path; otherwise Done pops and the button
        // stays disabled.
        if (_completionProcessActive && JobActionController.Instance.InUse)
        {
            Application.Current.Dispatcher.Dispatch(async () =>
            {
                try
                {
                    var close = await DisplayAlert("Meter Readings", "Finish collecting readings?", 
                        "Yes", "No");
                    if (close)
                    {
                        // The reading values are updated before the next completion page is shown.
                        _viewModel.UpdateReadingValues();
                        await JobActionController.Instance.ShowNextCompletionPageAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged here because nothing can catch them from an async void
                    // handler.
                    RestService.LogError(ex, HelperFunctions.GetCallerName(nameof(OnDoneButtonClicked)));
                }
                finally
                {
                    // The button is re-enabled whether the user confirms, declines or an error
                    // occurs.
                    button.IsEnabled = true;
                }
            });
        }
        else
            await App.NavigationPopAsync();
    }
}
