namespace WelveRio.Interfaces;

/// <summary>
/// A built-in barcode scanner, whichever maker's SDK the phone has.
/// </summary>
public interface IHardwareScanner : IDisposable
{
    Task InitialiseAsync(object context);
    Task EnableScannerAsync(bool onlyScanQRCodes);
    Task DisableScannerAsync();
    bool IsScannerWorking { get; }
    bool IsScannerReady { get; }
}
