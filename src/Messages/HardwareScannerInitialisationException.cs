/*
 * Carries a hardware scanner type together with an exception as one immutable value.
 */
using static WelveRio.Database;

namespace WelveRio.Messages;
public record HardwareScannerInitialisationException(HardwareScannerType ScannerType, Exception Exception);
