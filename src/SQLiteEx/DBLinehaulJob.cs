/*
 * Maps the LinehaulJobs table, with one row per manifest keyed by a caller-supplied ManifestId.
 * Trip, route, fleet, driver-contact and schedule details are stored as flat columns. Trailer and
 * dolly codes are each kept as a single string. PickupDeliveries is marked Ignore, so it isn't
 * written with the row and isn't filled when the row is loaded.
 */
using WelveRio.SQLiteEx;
using SQLite;
using Obdero.ErpShared.Enums.Freight.Manifest;
using Obdero.ErpShared.Enums.Freight.Subcontractor;

namespace WelveRio.SQLiteEx;

[Table(TABLE_NAME)]
public class DBLinehaulJob
{
    public const string TABLE_NAME = "LinehaulJobs";

    [PrimaryKey]
    public int ManifestId { get; set; }
    public string? ManifestNumber { get; set; }
    public ManifestStatusCode ManifestStatus { get; set; }
    public DateTimeOffset ConfirmedDateTime { get; set; }
    public int LinehaulTripOrder { get; set; }
    public int BranchId { get; set; }
    public string FromZoneCode { get; set; }
    public string ToZoneCode { get; set; }
    public string LinehaulCodeDescription { get; set; }
    public bool IsFirst { get; set; }
    public DateTime? ManifestDate { get; set; }
    public DateTime? ScheduledDepartureDateTime { get; set; }
    public DateTime? EstimatedArrivalDateTime { get; set; }
    public string? Destination { get; set; }
    public int? FleetId { get; set; }
    public string? FleetCode { get; set; }
    public int? FleetGroupId { get; set; }
    public bool ExclueFleetFromWorkshop { get; set; }
    public SubcontractorType? SubcontractorType { get; set; }
    public string? TrailerCodeList { get; set; }
    public string? DollyCodeList { get; set; }
    public string? OtherDriverName { get; set; }
    public string? OtherDriverPhoneNumber { get; set; }
    public string? ChangeOverDriverName { get; set; }
    public string? ChangeoverDriverPhoneNumber { get; set; }
    public string? Instructions { get; set; }

    /// <summary>
    /// Not a column. Rows of this kind are stored in LinehaulJobPickupDeliveries and share this
    /// ManifestId.
    /// </summary>
    [Ignore]
    public IEnumerable<DBLinehaulJobPickupDelivery>? PickupDeliveries { get; set; }
}
