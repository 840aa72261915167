/*
 * Turns each hardware barcode scan into a connote lookup on the page's view model, then turns the
 * scanner back on once the lookup has finished.
 */
using WelveRio.ViewModels;
using WelveRio.Views;
using WelveRio.Messages;

namespace WelveRio;

public partial class ConnoteSearchPage : ScanningPage
{
    private readonly ConnoteSearchViewModel _viewModel;

    public ConnoteSearchPage()
    {
        InitializeComponent();
        // The same view model instance serves as binding context and field, so scan lookups update
        // what the page shows.
        BindingContext = _viewModel = new ConnoteSearchViewModel();

        ScanResultHandler = HardwareScanningResultHandler;

    }

    private void HardwareScanningResultHandler(HardwareScanningResult result)
    {
        Application.Current.Dispatcher.Dispatch(async () =>
         {
             await _viewModel.FindConnoteByNumberAsync(result.ScannedBarcode);
             // Awaited after the lookup, so the scanner is enabled again only once the search
             // completes.
             await HelperFunctions.EnableHardwareScannerAsync(this);
         });
    }
}
