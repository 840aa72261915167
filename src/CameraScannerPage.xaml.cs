/*
 * Shows a camera page that scans barcodes, closes itself on the first detection and passes the
 * first result to an async callback from the caller. Callers use ScanBarcodeAsync, which pushes
 * the page; the constructor sets up the reader and subscribes to detections. Appearing and
 * disappearing turn the camera and scanning on and off.
 */
using BarcodeScanning;
using System;
using System.Threading.Tasks;

namespace WelveRio;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CameraScannerPage : ContentPage
{
    private readonly Func<BarcodeResult, Task> _processScannedBarcodeAsync;

    public static async Task ScanBarcodeAsync(string title,
        Func<BarcodeResult, Task> processScannedBarcodeAsync,
        bool scanQRCodesOnly = false)
    {
        await App.NavigationPushAsync(new CameraScannerPage(processScannedBarcodeAsync, scanQRCodesOnly) { Title = title });
    }

    CameraScannerPage(Func<BarcodeResult, Task> processScannedBarcodeAsync, bool scanQRCodesOnly)
    {
        InitializeComponent();

        _processScannedBarcodeAsync = processScannedBarcodeAsync;

        // Only QR codes are accepted when scanQRCodesOnly is true; otherwise the linear formats in
        // _oneDimensional are accepted along with QR.
        BarcodeReader.BarcodeSymbologies = scanQRCodesOnly
            ? BarcodeFormats.QRCode
            : _oneDimensional | BarcodeFormats.QRCode;

        BarcodeReader.AimMode = true;

        BarcodeReader.CaptureQuality = CaptureQuality.Medium;

        BarcodeReader.PoolingInterval = 0;

        BarcodeReader.VibrationOnDetected = true;
        BarcodeReader.OnDetectionFinished += BarcodeReader_OnDetectionFinished;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        this.BarcodeReader.CameraEnabled = true;
        this.BarcodeReader.PauseScanning = false;
    }

    protected override void OnDisappearing()
    {
        // Scanning is paused before the camera is turned off, the reverse of the order in
        // OnAppearing.
        this.BarcodeReader.PauseScanning = true;
        this.BarcodeReader.CameraEnabled = false;
        base.OnDisappearing();
    }

    private void BarcodeReader_OnDetectionFinished(object sender, BarcodeScanning.OnDetectionFinishedEventArg e)
    {
        if (e.BarcodeResults.Length > 0)
        {
            // The reader stops before the dispatched work runs, so it reports no more results
            // while the page closes.
            this.BarcodeReader.PauseScanning = true;
            this.BarcodeReader.CameraEnabled = false;

            Application.Current.Dispatcher.Dispatch(async () =>
            {
                // The page is removed before the callback runs. A null callback still closes the
                // page.
                await App.NavigationPopAsync();

                if (_processScannedBarcodeAsync != null)
                {
                    // Only the first result is used, even when several barcodes are detected
                    // together.
                    var first = e.BarcodeResults[0];
                    await _processScannedBarcodeAsync(first);
                }
            });
        }
    }

    private static readonly BarcodeFormats _oneDimensional =
        BarcodeFormats.UPCA |
        BarcodeFormats.UPCE |
        BarcodeFormats.EAN13 |
        BarcodeFormats.EAN8 |
        BarcodeFormats.Code128 |
        BarcodeFormats.Code39 |
        BarcodeFormats.Code93 |
        BarcodeFormats.Itf |
        BarcodeFormats.Codabar |
        BarcodeFormats.GS1DataBar;


}
