/*
 * Maps the FreightProduct table, keyed by a product id that the caller supplies rather than one
 * the database generates, and indexed by entity.
 */
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBFreightProduct
{
    public const string TABLE_NAME = "FreightProduct";
        
    [PrimaryKey]
    public int FreightProductID { get; set; }

    /// <summary>
    /// Nullable, so a product can have no parent.
    /// </summary>
    public int? ParentFreightProductID { get; set; }
    
    [Indexed]
    public int EntityId { get; set; }
        
    public string? Name { get; set; }
}
