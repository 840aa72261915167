/*
 * Runs a barcode-scanning screen whose state and parsing live in a ScanBarcodeViewModel, set as
 * the binding context in the constructor. Hardware scans and camera scans both pass barcodes to
 * the view model's ParseScannedBarcodeAsync; after a hardware scan the scanner is re-enabled.
 * Initialise sets what the done button does: during a completion process it asks the user to
 * confirm scanned against expected item counts, otherwise it navigates back.
 */
using WelveRio.Misc;
using WelveRio.Messages;
using WelveRio.ViewModels;
using WelveRio.Views;

namespace WelveRio;

public partial class ScanBarcodePage : ScanningPage
{
    readonly ScanBarcodeViewModel _viewModel;
    /// <summary>
    /// Set by Initialise; chooses between the confirm-and-continue path and a plain navigation back
    /// when done is pressed.
    /// </summary>
    private bool _completionProcessActive;

    public ScanBarcodePage()
    {
        InitializeComponent();

        BindingContext = _viewModel = new ScanBarcodeViewModel();

        // Sends hardware scanner results to this page's handler.
        ScanResultHandler = HardwareScanningResultHandler;
    }

    public void Initialise(bool completionProcessActive)
    {
        _completionProcessActive = completionProcessActive;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (JobActionController.Instance.InUse)
        {
            JobActionController.Instance.SetScanBarcodesCurrentPage();
        }
    }

    private void HardwareScanningResultHandler(HardwareScanningResult result)
    {
        // Parsing and re-enabling run on the UI dispatcher, and the scanner is re-enabled only
        // after the parse finishes.
        App.Current.Dispatcher.Dispatch(async () =>
        {
            await _viewModel.ParseScannedBarcodeAsync(result.ScannedBarcode);
            await HelperFunctions.EnableHardwareScannerAsync(this, null, false);
        });
    }

    void CollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.First() is not BarcodeModel barcode) return;

        _viewModel.OnBarcodeTapped(barcode);
    }

    async void OnScanPressed(object sender, EventArgs e)
    {
        await HelperFunctions.ScanWithCameraAsync(_viewModel.ParseScannedBarcodeAsync, "Scan Barcode", false);
    }

    private void OnDoneButtonClicked(object sender, EventArgs args)
    {
        try
        {
            if (sender is Button button)
            {
                // The button stays disabled while the confirmation is pending and is turned back
                // on after the user answers.
                button.IsEnabled = false;

                if (_completionProcessActive)
                {
                    if (BindingContext is ScanBarcodeViewModel vm)
                    {
                        // For example, groups of 3 and 2 barcodes against jobs totalling 6 items
                        // give "5 of 6 items scanned.".
                        int scannedItems = vm.GroupedBarcodes.Sum(g => g.Count);
                        int totalItems = vm.SelectedJobs.Sum(j => j.TotalItemQuantity);

                        var message = $"{scannedItems} of {totalItems} items scanned.\n\nAre you sure you have completed scanning?";

                        if (JobActionController.Instance.InUse)
                        {
                            App.Current.Dispatcher.Dispatch(async () =>
                            {
                                var confirmation = await this.DisplayAlert("Scan Barcodes", message, "Yes", "No");
                                if (confirmation)
                                {
                                    await JobActionController.Instance.ShowNextCompletionPageAsync();
                                    button.IsEnabled = true;
                                }
                                else
                                    button.IsEnabled = true;
                            });
                        }

                    }
                }
                else
                {
                    App.NavigationPopAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged with the caller's name rather than thrown out of the event
            // handler.
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }
}
