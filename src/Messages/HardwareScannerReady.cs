/*
 * Immutable message naming one hardware scanner type, which is fixed at construction and cannot
 * change afterwards.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using static WelveRio.Database;

namespace WelveRio.Messages;

public class HardwareScannerReady
{
    public HardwareScannerType ScannerType { get; }

    public HardwareScannerReady(HardwareScannerType scannerType)
    {
        ScannerType = scannerType;
    }
}
