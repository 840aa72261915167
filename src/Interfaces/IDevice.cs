/*
 * Declares what the app reads from the phone: read-only identity, version and state values, plus
 * two calls that clear push notifications and show a local notification.
 */
using VELVATRO.DTO;

namespace WelveRio.Interfaces;

/// <summary>
/// The phone the app runs on: identity, state and local notifications.
/// </summary>
public interface IDevice
{
    string OwnerName { get; }
    string DeviceMake { get; }
    string DeviceModel { get; }
    string DeviceOS { get; }
    string VersionNumber { get; }
    string Build { get; }
    string Identifier { get; }
    DriverLoginRequest.OSType OSType { get; }
    PUDMessageInfo.UniqueIdType IdentifierType { get; }
    bool IsNetworkConnected { get; }
    bool IsGpsHardwareEnabled { get; }
    bool IsIgnoringBatteryOptimizations { get; }
    string CheckPlayServicesAvailable { get; }

    void ClearPushNotifications();
    /// <summary>
    /// playSound defaults to true, so callers omit it for an audible notification and pass false
    /// for a silent one.
    /// </summary>
    void DisplayLocalNotification(string title, string message, bool playSound = true);
}
