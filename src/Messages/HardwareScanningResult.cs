/*
 * Immutable message carrying one scanned barcode string, which may be null.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WelveRio.Messages;

public class HardwareScanningResult
{
    public string? ScannedBarcode { get;}

    public HardwareScanningResult(string? scannedBarcode)
    {
        ScannedBarcode = scannedBarcode;
    }
}
