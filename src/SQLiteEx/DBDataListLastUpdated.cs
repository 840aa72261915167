#nullable enable
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table("DataListLastUpdated")]
public class DBDataListLastUpdated
{
    /// <summary>
    /// The surrogate key is generated. The same ListId and EntityId pair may therefore appear more
    /// than once unless callers update the existing row.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public int              DataListLastUpdatedId       { get; set; }

    [Indexed]
    public LastUpdatedDataList ListId                   { get; set; }
        
    [Indexed]
    public int              EntityId                    { get; set; }
        
    /// <summary>
    /// Stored as a raw long timestamp. Its unit is whatever the writer uses, so keep readers and
    /// writers consistent.
    /// </summary>
    public long             LastUpdated                 { get; set; }
}
