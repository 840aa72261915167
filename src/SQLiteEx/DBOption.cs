/*
 * Maps name/value rows of the Options table with an auto-increment key. EntityId is nullable, so
 * an option can be stored with no entity.
 */
#nullable enable
using static WelveRio.Database;
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBOption
{
    public const string TABLE_NAME = "Options";
        
    [PrimaryKey, AutoIncrement]
    public int OptionId { get; set; }
        
    [Indexed]
    public int? EntityId { get; set; }
        
    public string? Name { get; set; }
        
    public string? Value { get; set; }
}
