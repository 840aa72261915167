/*
 * Maps checklist items stored per fleet group in the FleetGroupChecklistItems table. The
 * auto-increment Id identifies the row, while ChecklistItemId and FleetGroupId are separate
 * columns that carry ids.
 */
#nullable enable
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBDriverCheckListItem
{
    public const string TABLE_NAME = "FleetGroupChecklistItems";
        
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
        
    public int  FleetGroupId { get; set; }

    public int     ChecklistItemId    { get; set; }
    public string? Description        { get; set; }
    public bool    OnLogin            { get; set; }
    public bool    OnLogout           { get; set; }
    public DateTime LastUpdated       { get; set; }
}
