/*
 * Describes a page that enables a scanner and receives hardware scan results through a handler.
 */
using System;
using System.Threading.Tasks;
using WelveRio.Messages;

namespace WelveRio.Views;

public interface IScanningPage
{
    bool OnlyScanQRCodes { get; }

    Action<HardwareScanningResult> ScanResultHandler { get; }

    Task EnableScannerAsync();
}
