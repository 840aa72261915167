/*
 * Wraps a Honeywell barcode reader behind the hardware-scanner interface and reports through the
 * strong-reference messenger: readiness on the "ScannerReady" token, initialisation failures on
 * "ScannerException" and decoded text on "ScannerResult". InitialiseScannerAsync has to run first,
 * because it picks the connected reader, opens it and attaches OnDataScanned. The _reader field it
 * sets is then shared by the enable, disable, readiness and Dispose members.
 * UrovoBroadcastReceiver handles scans that arrive as Android broadcasts: it calls a supplied
 * disable delegate, then forwards the barcode string on the same result token.
 */
using Android.Content;
using CommunityToolkit.Mvvm.Messaging;
using Honeywell.AIDC.CrossPlatform;
using static WelveRio.Database;
using WelveRio.Messages;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.BarcodeScanners;

public class HoneywellScanner : IHardwareScannerSDK
{
    /// <summary>
    /// Stays null unless exactly one connected reader was found, so the null checks here double as
    /// "initialised" checks.
    /// </summary>
    private BarcodeReader? _reader;

    public async Task<bool> InitialiseScannerAsync(Context context)
    {
        var success = false;
        
        try
        {
            var getReaderList = BarcodeReader.GetConnectedBarcodeReaders();
            var delayTask = Task.Delay(1000);

            // Races the reader lookup against a one-second delay. If the delay wins, a timeout
            // exception is sent on the exception token and the method returns false.
            if (await Task.WhenAny(getReaderList, delayTask) == getReaderList)
            {
                var connectedReaders = await getReaderList;
                // With zero readers, or two or more, no message is sent and false is returned.
                if (connectedReaders.Count == 1)
                {
                    _reader = new BarcodeReader(connectedReaders.First().ScannerName);
                    await OpenReaderAsync();
                    StrongReferenceMessenger.Default.Send(new HardwareScannerReady(HardwareScannerType.Honeywell), "ScannerReady");
                    success = true;
                }
            }
            else
            {
                StrongReferenceMessenger.Default.Send(new HardwareScannerInitialisationException(HardwareScannerType.Honeywell, new TimeoutException("Honeywell Scanner Timed out trying to get connected Barcode Readers")), "ScannerException");
            }
        }
        catch (Exception e)
        {
            StrongReferenceMessenger.Default.Send(new HardwareScannerInitialisationException(HardwareScannerType.Honeywell, e), "ScannerException");
        }

        return success;
    }

    public async Task EnableScannerAsync(bool onlyScanQRCodes)
    {
        try
        {
            if (_reader != null)
            {
                // Symbology settings are written before the reader is enabled, and only if the
                // reader is open.
                await SetScannerAndSymbologySettingsAsync(onlyScanQRCodes);
                await _reader.EnableAsync(true);
            }
        }
        catch (Exception e)
        {
            RestService.LogError(e, HelperFunctions.GetCallerNameWithClass(nameof(HoneywellScanner), nameof(EnableScannerAsync)));
        }
    }
    
    private async Task OpenReaderAsync()
    {
        try
        {
            var openResult = await _reader!.OpenAsync();

            // An already-opened reader counts as success, so re-initialising an open reader still
            // attaches the scan handler.
            if (openResult.Code == BarcodeReaderBase.Result.Codes.SUCCESS ||
                openResult.Code == BarcodeReaderBase.Result.Codes.READER_ALREADY_OPENED)
            {
                _reader.BarcodeDataReady += OnDataScanned;
            }
            else
            {
                StrongReferenceMessenger.Default.Send(new HardwareScannerInitialisationException(HardwareScannerType.Honeywell, new Exception($"Error Opening Scanner Reader: {openResult.Message} ({openResult.Code})")), "ScannerException");
            }
        }
        catch (Exception exception)
        {
            StrongReferenceMessenger.Default.Send(new HardwareScannerInitialisationException(HardwareScannerType.Honeywell, exception), "ScannerException");
        }
    }

    private async Task SetScannerAndSymbologySettingsAsync(bool onlyScanQRCodes)
    {
        try
        {
            if (_reader!.IsReaderOpened)
            {
                // One-shot trigger mode, with QR always on. For example, onlyScanQRCodes = true
                // turns every linear symbology and its check-digit transmit off, leaving QR as the
                // only code read.
                var settingKeyValues = new Dictionary<string, object>
                {
                    { _reader.SettingKeys.TriggerScanMode, _reader.SettingValues.TriggerScanMode_OneShot },
                    { _reader.SettingKeys.Code128Enabled, !onlyScanQRCodes },
                    { _reader.SettingKeys.Code39Enabled, !onlyScanQRCodes },
                    { _reader.SettingKeys.Ean8Enabled, !onlyScanQRCodes },
                    { _reader.SettingKeys.Ean8CheckDigitTransmitEnabled, !onlyScanQRCodes },
                    { _reader.SettingKeys.Ean13Enabled, !onlyScanQRCodes },
                    { _reader.SettingKeys.Ean13CheckDigitTransmitEnabled, !onlyScanQRCodes },
                    { _reader.SettingKeys.Interleaved25Enabled, !onlyScanQRCodes },
                    { _reader.SettingKeys.Interleaved25MaximumLength, 100 },
                    { _reader.SettingKeys.Postal2DMode, _reader.SettingValues.Postal2DMode_Usps},
                    { _reader.SettingKeys.QrCodeEnabled, true}
                };
                
                await _reader!.SetAsync(settingKeyValues);
            }
        }
        catch (Exception e)
        {
            RestService.LogError(e, HelperFunctions.GetCallerNameWithClass(nameof(HoneywellScanner), nameof(SetScannerAndSymbologySettingsAsync)));
        }
    }

    public async Task DisableScannerAsync()
    {
        // Disabling before initialisation, or when the reader isn't open, does nothing.
        if (_reader != null && _reader.IsReaderOpened)
        {
            await _reader.EnableAsync(false);
        }
    }

    /// <summary>
    /// Reports true as soon as a reader object exists, whether or not it opened.
    /// </summary>
    public bool IsScannerReady
    {
        get { return IsScannerWorking; }
    }

    public bool IsScannerWorking
    {
        get { return _reader != null; }
    }

    private void OnDataScanned(object _, BarcodeDataArgs e)
    {
        try
        {
            var cleanedStringData = e.Data;
            // Empty or whitespace scans are dropped without a message.
            if (!string.IsNullOrWhiteSpace(cleanedStringData))
            {
                StrongReferenceMessenger.Default.Send(new HardwareScanningResult(cleanedStringData), "ScannerResult");
            }
        }
        catch (Exception exception)
        {
            // Exceptions raised while sending the result are recorded here rather than passed back
            // into the SDK's event.
            Crashes.TrackError(exception, HelperFunctions.CrashesExtra("HoneywellScanner.OnDataScanned"));
        }
    }

    public void Dispose()
    {
        _reader?.CloseAsync();
        _reader?.Dispose();
    }
}

/// <summary>
/// Receives barcode broadcasts, disables the scanner through the delegate given to Initialise, then
/// publishes any non-blank barcode on the "ScannerResult" token.
/// </summary>
public class UrovoBroadcastReceiver : BroadcastReceiver
{
    private Action? _disableScannerDelegate;

    public void Initialise(Action disableScannerDelegate)
    {
        _disableScannerDelegate = disableScannerDelegate;
    }

    public override void OnReceive(Context? context, Intent? intent)
    {
        // Without Initialise the delegate is null, so the disable is skipped but the barcode is
        // still published.
        _disableScannerDelegate?.Invoke();

        // Reads the "barcode_string" extra. A missing or blank value sends nothing.
        var barcodeData = intent!.GetStringExtra("barcode_string");
        if (!string.IsNullOrWhiteSpace(barcodeData))
        {
            StrongReferenceMessenger.Default.Send(new HardwareScanningResult(barcodeData), "ScannerResult");
        }
    }
}
