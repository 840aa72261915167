/*
 * Defines a disposable hardware scanner contract: initialise with an Android context, then enable
 * or disable scanning and query its state.
 */
using System;
using Android.Content;
using System.Threading.Tasks;

namespace WelveRio.BarcodeScanners;

public interface IHardwareScannerSDK : IDisposable
{
    bool IsScannerWorking { get; }
    bool IsScannerReady { get; }
    Task EnableScannerAsync(bool onlyScanQRCodes);
    Task DisableScannerAsync();
    Task<bool> InitialiseScannerAsync(Context context);
}
