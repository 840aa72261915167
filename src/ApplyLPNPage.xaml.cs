/*
 * Page that passes three inputs to one ApplyLPNViewModel: taps on LPN list items, camera scans
 * started from a button, and hardware scanner results handled on the main thread.
 */
using WelveRio.Messages;
using WelveRio.ViewModels;
using WelveRio.Views;
using Microsoft.Maui.Controls.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace WelveRio;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ApplyLPNPage : ScanningPage
{
    private readonly ApplyLPNViewModel _viewModel;

    [SetsRequiredMembers]
    public ApplyLPNPage()
    {
        InitializeComponent();
        // The same view model instance is the binding context and the target of every handler
        // below.
        BindingContext = _viewModel = new ApplyLPNViewModel();

        // Hardware scan results are routed to the handler below.
        ScanResultHandler = HardwareScanningResultHandler;
    }

    public void OnLPNTapped(object sender, ItemTappedEventArgs e)
    {
        var listView = sender as ListView;

        if (listView != null)
        {
            // A null selection or an item that is not an LPNModel is ignored.
            var lPNModel = listView.SelectedItem as LPNModel;

            if (lPNModel != null)
            {
                _viewModel.OnLPNTapped(lPNModel);
            }
        }       
    }

    public void OnScanPressed(object sender, EventArgs e)
    {
        HelperFunctions.ScanWithCameraAsync(_viewModel.ParseScannedBarcodeAsync);
    }

    void HardwareScanningResultHandler(HardwareScanningResult result)
    {
        // The scanner plugins don't necessarily run on the MainThread.
        // Switch to the main thread to be safe
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            await _viewModel.ParseScannedBarcodeAsync(result.ScannedBarcode);
            // Runs only after the barcode parse has finished.
            await HelperFunctions.EnableHardwareScannerAsync(this);
        });
    }
}
