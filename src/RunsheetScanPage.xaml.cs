/*
 * Connects hardware barcode scans to a runsheet view model: the vehicle runsheet loads on first
 * appearance, and each scan is processed on the UI dispatcher before the scanner is re-enabled.
 */
using CommunityToolkit.Maui.Views;
using WelveRio.Messages;
using WelveRio.ViewModels;
using WelveRio.Views;
using Plugin.LocalNotification;
using System.Runtime.CompilerServices;

namespace WelveRio;

public partial class RunsheetScanPage : ScanningPage
{
    private readonly RunsheetScanViewModel _viewModel;
    /// <summary>
    /// Cleared on the first OnAppearing so that returning to this page does not reload the
    /// runsheet.
    /// </summary>
    private bool _firstAppearing = true;

    public RunsheetScanPage()
    {
        InitializeComponent();
        BindingContext = _viewModel = new RunsheetScanViewModel();

        ScanResultHandler = HardwareScanningResultHandler;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (_firstAppearing)
        {
            // load runsheet details
            _firstAppearing = false;
            _viewModel.QueryVehicleRunsheetAsync(false);
        }
    }

    private void HardwareScanningResultHandler(HardwareScanningResult result)
    {
        // Runs on the UI dispatcher, and the scanner is re-enabled only after this scan's
        // processing finishes.
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            await _viewModel.ProcessRunsheetScanAsync(result.ScannedBarcode);
            await HelperFunctions.EnableHardwareScannerAsync(this);
        });
    }
}
