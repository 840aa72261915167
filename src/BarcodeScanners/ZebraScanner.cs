/*
 * Wraps the EMDK barcode scanner and relays decoded text over StrongReferenceMessenger. The
 * constructor asks EMDK for a manager with this object as the listener, and the returned status
 * backs IsScannerWorking. EMDK later calls OnOpened, which runs InitialiseScanner to obtain the
 * default scanner, attach ScanDataReceived and prime one read. Each successful scan disables the
 * scanner and sends a HardwareScanningResult, so EnableScannerAsync must be called again before
 * the next scan. Initialisation failures go through DeinitScanner, which reports them and tears
 * down the scanner, the barcode manager and the EMDK manager.
 */
using Android.App;
using Android.Content;
using CommunityToolkit.Mvvm.Messaging;
using static WelveRio.Database;
using WelveRio.Messages;
using System;
using System.Linq;
using System.Threading.Tasks;
using Symbol.XamarinEMDK;
using Symbol.XamarinEMDK.Barcode;

namespace WelveRio.BarcodeScanners
{
    public class ZebraScanner : Java.Lang.Object, EMDKManager.IEMDKListener, IHardwareScannerSDK
    {
        EMDKManager _emdkManager;
        BarcodeManager _barcodeManager;
        Scanner _scanner;
        bool _isSuccessfulScan;
        /// <summary>
        /// This is false while InitialiseScanner primes the scanner, so ScanDataReceived ignores
        /// any data from that read; it becomes true afterwards.
        /// </summary>
        bool _processScans;

        private readonly EMDKResults _emdkResult;

        public ZebraScanner()
        {
            _emdkResult = EMDKManager.GetEMDKManager(Android.App.Application.Context, this);
        }

        public void OnClosed()
        {
            _emdkManager?.Release();
        }

        public void OnOpened(EMDKManager emdkManager)
        {
            _emdkManager = emdkManager;
            InitialiseScanner();
        }

        /// <summary>
        /// Reflects only the status of the GetEMDKManager request made in the constructor. It does
        /// not change when OnOpened or DeinitScanner runs.
        /// </summary>
        public bool IsScannerWorking => _emdkResult.StatusCode.Equals(EMDKResults.STATUS_CODE.Success);
        public bool IsScannerReady => _scanner is not null && _processScans;

        public Task EnableScannerAsync(bool onlyScanQRCodes)
        {
            if (_scanner is not null)
            {
                _scanner.Enable();

                // The config is changed and a new read started only when no read is pending. If a
                // read is already pending, the scanner is just enabled and keeps its current
                // symbology settings.
                if (!_scanner.IsReadPending)
                {
                    SetScannerConfig(onlyScanQRCodes);
                    _scanner.Read();
                }
            }
            return Task.CompletedTask;
        }

        public Task DisableScannerAsync()
        {
            if (_scanner is not null)
            {
                _scanner.Disable();
                // The trigger type is reset to Hard whenever scanning is disabled, as
                // OnDataScanned also does after a successful read.
                _scanner.TriggerType = Scanner.TriggerTypes.Hard;
            }
            return Task.CompletedTask;
        }

        public Task<bool> InitialiseScannerAsync(Context context)
        {
            // Does not wait for OnOpened: true only means the EMDK request succeeded, and
            // HardwareScannerReady is sent later from InitialiseScanner.
            return Task.FromResult(IsScannerWorking);
        }

        void InitialiseScanner()
        {
            // The _barcodeManager check stops a repeated OnOpened from initialising again once a
            // barcode manager exists.
            if (_emdkManager is not null && _barcodeManager is null)
            {
                try
                {
                    _barcodeManager = (BarcodeManager)_emdkManager.GetInstance(EMDKManager.FEATURE_TYPE.Barcode);
                    _scanner = _barcodeManager.GetDevice(BarcodeManager.DeviceIdentifier.Default);
                    if (_scanner is not null)
                    {
                        // The enable, configure, read and disable sequence runs with _processScans
                        // false, so any data it produces is not forwarded. The scanner is left
                        // disabled, with all symbologies configured, until EnableScannerAsync
                        // runs.
                        _processScans = false;
                        _scanner.Data += this.ScanDataReceived;
                        _scanner.Enable();
                        SetScannerConfig(false);
                        _scanner.Read();
                        _scanner.Disable();
                        _processScans = true;

                        StrongReferenceMessenger.Default.Send(new HardwareScannerReady(HardwareScannerType.Zebra), "ScannerReady");
                    }
                    else
                    {
                        DeinitScanner(new Exception("Failed to initialise scanner"), HelperFunctions.GetCallerNameWithClass(nameof(ZebraScanner), nameof(InitialiseScanner)));
                    }
                }
                catch (Exception ex)
                {
                    DeinitScanner(ex, HelperFunctions.GetCallerNameWithClass(nameof(ZebraScanner), nameof(InitialiseScanner)));
                }
            }
        }

        void SetScannerConfig(bool onlyScanQRCodes)
        {
            var sourceConfig = _scanner.GetConfig();
            // Decoders not listed below keep whatever the current config holds. With
            // onlyScanQRCodes true, Code128 and Ean13, for example, are turned off while QrCode
            // stays on; with false, every listed decoder is on.
            sourceConfig.SkipOnUnsupported = ScannerConfig.SkipOnUnSupported.None;
            sourceConfig.ScanParams.DecodeLEDFeedback = true;
            sourceConfig.DecoderParams.Aztec.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.CodaBar.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.Code128.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.Code39.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.DataMatrix.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.Ean13.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.Ean8.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.Gs1Databar.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.Gs1DatabarExp.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.MailMark.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.MaxiCode.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.Pdf417.Enabled = !onlyScanQRCodes;
            sourceConfig.DecoderParams.QrCode.Enabled = true;
            _scanner.SetConfig(sourceConfig);
        }

        void DeinitScanner(Exception exception, string calledFrom)
        {
            RestService.LogError(exception, calledFrom);
            StrongReferenceMessenger.Default.Send(new HardwareScannerInitialisationException(HardwareScannerType.Zebra, exception), "ScannerException");

            // If scanner teardown fails, the error is logged rather than rethrown, so the barcode
            // manager and the EMDK manager below are still released.
            if (_emdkManager is not null && _scanner is not null)
            {
                try
                {
                    _scanner.Data -= ScanDataReceived;
                    _scanner.Disable();
                    _scanner.Dispose();
                    _scanner = null;
                }
                catch (Exception rsEX)
                {
                    RestService.LogError(rsEX, HelperFunctions.GetCallerNameWithClass(nameof(ZebraScanner), nameof(DeinitScanner)));
                }
            }

            if (_barcodeManager is not null)
            {
                _emdkManager?.Release(EMDKManager.FEATURE_TYPE.Barcode);
                _barcodeManager.Dispose();
                _barcodeManager = null;
            }

            // Both managers are null afterwards, so OnClosed and Dispose skip their release calls,
            // and a later OnOpened would run the full initialisation again.
            _emdkManager?.Dispose();
            _emdkManager = null;
        }

        void ScanDataReceived(object sender, Scanner.DataEventArgs e)
        {
            try
            {
                if (_processScans)
                {
                    // The scanner is disabled before the data is handled, so no further reads
                    // occur until EnableScannerAsync enables it again.
                    _scanner.Disable();
                    var scanData = e.P0;
                    OnDataScanned(scanData);
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerNameWithClass(nameof(ZebraScanner), nameof(ScanDataReceived)));
            }
        }

        void OnDataScanned(ScanDataCollection scanData)
        {
            if ((scanData is not null) && (scanData.Result == ScannerResults.Success))
            {
                _scanner.TriggerType = Scanner.TriggerTypes.Hard;
                _isSuccessfulScan = true;

                // Only the first decoded item's text is sent; any further items in the collection
                // are not forwarded.
                var resultText = scanData.GetScanData().FirstOrDefault().Data;

                StrongReferenceMessenger.Default.Send(new HardwareScanningResult(resultText), "ScannerResult");

                // A read still pending after the result is cancelled, so the next
                // EnableScannerAsync configures the scanner and starts a fresh read.
                if (_scanner.IsReadPending)
                {
                    _scanner.CancelRead();
                }

                scanData.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Managed cleanup runs only when disposing is true; otherwise only base.Dispose runs.
            if (disposing)
            {
                _emdkManager?.Release();
                _emdkResult?.Dispose();
                _barcodeManager?.Dispose();
                _scanner?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
