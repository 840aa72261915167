/*
 * Assigns integer codes to six kinds of list data.
 */
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using WelveRio.Messages;

namespace WelveRio.SQLiteEx;

public enum LastUpdatedDataList
{
    CannedMessages = 1,
    FutileReasons,
    DeliveryCodes,
    NotifyReasons,
    DriverAcceptanceStatements,
    /// <summary>
    /// Explicit 7 leaves value 6 with no member.
    /// </summary>
    FreightProducts = 7,
}
