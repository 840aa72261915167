using WelveRio.Messages;
using WelveRio.ViewModels;
using WelveRio.Views;

namespace WelveRio;

public partial class LocalArrivedScanPage : ScanningPage
{
    private readonly LocalArrivedScanViewModel _viewModel;

    public LocalArrivedScanPage()
    {
        InitializeComponent();
        BindingContext = _viewModel = new LocalArrivedScanViewModel();

        ScanResultHandler = HardwareScanningResultHandler;
    }

    private void HardwareScanningResultHandler(HardwareScanningResult result)
    {
        // Processed on the UI thread (the view model updates bound properties); the scanner is
        // re-enabled only once the scan has been handled.
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            await _viewModel.ProcessLocalArrivedScanAsync(result.ScannedBarcode);
            await HelperFunctions.EnableHardwareScannerAsync(this);
        });
    }
}
