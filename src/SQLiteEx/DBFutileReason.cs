/*
 * Maps the FutileReasons table, keyed by delivery code id and indexed by entity. ReturnOption is
 * stored as a plain int, and only the computed ReturnDescription, which isn't persisted, converts
 * it to FutileReason.ReturnOptions.
 */
#nullable enable
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using SQLite;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBFutileReason
{
    public const string     TABLE_NAME                  = "FutileReasons";

    [PrimaryKey]
    public int              DeliveryCodeId              { get; set; }

    [Indexed]
    public int              EntityId                    { get; set; }
        
    public string?          Code                        { get; set; }
    public string?          Description                 { get; set; }
    public int?             DebtorId                    { get; set; }
    public bool             IsDeliveryCode              { get; set; }
    public int              ReturnOption                { get; set; }

    /// <summary>
    /// Gives the enum name in brackets: a ReturnOption equal to RTS gives "(RTS)". Any other value,
    /// including one outside the enum, gives an empty string.
    /// </summary>
    [Ignore]
    public string?          ReturnDescription           => (FutileReason.ReturnOptions)ReturnOption switch
                                                           {
                                                               FutileReason.ReturnOptions.RTS => $"({FutileReason.ReturnOptions.RTS})",
                                                               FutileReason.ReturnOptions.RTD => $"({FutileReason.ReturnOptions.RTD})",
                                                               _ => ""
                                                           };
}
