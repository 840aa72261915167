/*
 * Maps rows of the CannedTextMessages table: each row holds message text and an indexed entity id,
 * and the table declares no primary key.
 */
#nullable enable
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBCannedTextMessage
{
    public const string         TABLE_NAME                      = "CannedTextMessages";
        
    [Indexed]
    public int                  EntityId                        { get; set; }

    public string?              Message                         { get; set; }
}
