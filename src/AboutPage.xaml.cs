/*
 * Code-behind for a QR-only scanning page that gets its view model from the service provider and
 * hands it a launch URL and scanned barcodes. SetLaunchURL must run before the page is built,
 * because the constructor copies the static URL into the view model once. On its first appearance,
 * when neither a base URL nor a launch URL exists, the page asks the user to scan a setup barcode.
 */
using WelveRio.ViewModels;
using WelveRio.Messages;

namespace WelveRio;

public partial class AboutPage : Views.ScanningPage
{
    /// <summary>
    /// Static so it can be set before any page exists; later calls do not reach pages already
    /// built.
    /// </summary>
    private static string _launchURL;
    private readonly AboutPageViewModel _viewModel;
    private bool _firstLoaded;

    public static void SetLaunchURL(string launchURL)
    {
        _launchURL = launchURL;
    }

    public AboutPage(IServiceProvider serviceProvider)
    {
        _firstLoaded = true;
        InitializeComponent();

        BindingContext = _viewModel = serviceProvider.GetRequiredService<AboutPageViewModel>();
        _viewModel.LaunchURL = _launchURL;
        // Scans are handled only when the setup button is visible; otherwise no handler is
        // attached.
        ScanResultHandler = _viewModel.SetupButtonIsVisible ? HardwareScanningResultHandler : null;
        OnlyScanQRCodes = true;
    }

    public Task SetupFromURLAsync(string absoluteURL)
    {
        return _viewModel.SetupFromURLAsync(absoluteURL);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Only do this check when this page first loads and LaunchURL is not set
        if (_firstLoaded && !Database.Instance.IsBaseURLSetup && string.IsNullOrWhiteSpace(_viewModel.LaunchURL))
        {
            // Cleared only when the alert is shown, so a later appearance can still prompt.
            _firstLoaded = false;
            Application.Current.Dispatcher.Dispatch(async () => await Application.Current.MainPage.DisplayAlert(
                "Device Setup", "Destination URL not setup, please scan the appropriate setup barcode", "OK"));
        }
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // The null checks cover size calls made before the constructor assigns the view model.
        _viewModel?.NotifyPropertyChanged(nameof(_viewModel.StackLayoutOrientation));
        _viewModel?.NotifyPropertyChanged(nameof(_viewModel.ShowListViewSeparator));
    }

    private void HardwareScanningResultHandler(HardwareScanningResult result)
    {
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            // If the scanning page sets the code, don't turn the scanner back on, otherwise turn it back on
            if (!await _viewModel.ParseScannedBarcodeAsync(result.ScannedBarcode))
            {
                await HelperFunctions.EnableHardwareScannerAsync(this);
            }
        });
    }
}
