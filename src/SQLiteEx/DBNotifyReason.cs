/*
 * Maps the NotifyReasons table: a description with flags for pickup and delivery use, indexed by
 * entity and with no primary key.
 */
#nullable enable
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBNotifyReason
{
    public const string     TABLE_NAME                  = "NotifyReasons";

    [Indexed]
    public int              EntityId                    { get; set; }

    public string?          Description                 { get; set; }
    public bool             PickupNotify                { get; set; }
    public bool             DeliveryNotify              { get; set; }
}
