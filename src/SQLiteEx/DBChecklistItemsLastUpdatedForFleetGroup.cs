/*
 * Maps a last-updated timestamp per fleet group, with rows keyed by an auto-increment id.
 */
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBChecklistItemsLastUpdatedForFleetGroup
{
    public const string TABLE_NAME = "ChecklistItemsLastUpdatedForFleetGroup";

    [PrimaryKey, AutoIncrement]
    public int ChecklistLastUpdatedId { get; set; }

    public int FleetGroupId { get; set; }
    /// <summary>
    /// Defaults to -1 until a timestamp is assigned.
    /// </summary>
    public long LastUpdatedTimestamp { get; set; } = -1;
}
