/*
 * Maps the LinehaulJobPickupDeliveries table, whose rows point to a linehaul job through the
 * indexed ManifestId. There's no primary key, and MaxLength sets the declared sizes of the text
 * columns.
 */
using WelveRio.SQLiteEx;
using SQLite;
using Obdero.ErpShared.Enums.Freight.Manifest;

namespace WelveRio.SQLiteEx;

[Table("LinehaulJobPickupDeliveries")]
public class DBLinehaulJobPickupDelivery
{
    [Indexed]
    public int ManifestId { get; set; }

    public LinehaulPickupOrDelivery PickupOrDelivery { get; set; }

    public int ConsignmentId { get; set; }

    [MaxLength(20)]
    public string? ConsignmentNo { get; set; }

    [MaxLength(50)]
    public string? SenderReceiverName { get; set; }

    [MaxLength(50)]
    public string? Suburb { get; set; }

    public decimal? PalletSpaces { get; set; }
}
