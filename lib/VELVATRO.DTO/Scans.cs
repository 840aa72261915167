/*
 * Freight scan messages. FScanData collects one FSCons per consignment through AddFSConsData. Each
 * FSCons holds the FSItem barcodes scanned against it and its expected TotalItems, and the packet
 * travels with a PUDMessageInfo. FScanDataEvent is a single scan on its own.
 */
namespace VELVATRO.DTO
{
	/// <summary>The scans of one consignment.</summary>
	public class FSCons
	{
		public string AddedFromJob { get; set; }
		public int ConID { get; set; }
		public string ConNumber { get; set; }
		/// <summary>
		/// Starts as an empty list, so Add works on a new instance; a null in deserialised data
		/// still replaces it.
		/// </summary>
		public List<FSItem> ScannedItems { get; set; } = new();
		public int TotalItems { get; set; }
		public AllocationType Type { get; set; }
	}

	public class FSItem
	{
		public string Barcode { get; set; }
		/// <summary>-999 for an LPN.</summary>
		public int Item { get; set; }
		public DateTime ScanDate { get; set; }
	}

	public class FScanDataEvent
	{
		public string Barcode { get; set; }
		public string ConNumber { get; set; }
		public string DeviceUniqueId { get; set; }
		public string LoadNo { get; set; }
		public int DeviceId { get; set; }
		public int DriverId { get; set; }
		public int FleetId { get; set; }
		public int Item { get; set; }
		public DateTime SentAt { get; set; }
		public DateTime SentAtUTC { get; set; }
	}

	/// <summary>A packet of completed consignment scans.</summary>
	public class FScanData : IDisposable
	{
		public PUDMessageInfo Message { get; set; }
		public List<FSCons> Cons { get; set; } = new List<FSCons>();

		/// <summary>
		/// Recreates the list if it was set to null, then appends. Duplicates are not checked, so
		/// the same consignment can be added twice.
		/// </summary>
		public void AddFSConsData(FSCons cons) => (Cons ??= new List<FSCons>()).Add(cons);

		/// <summary>
		/// Clears the list in place, so any other holder of the same Cons reference also sees it
		/// emptied.
		/// </summary>
		public void Dispose() => Cons?.Clear();
	}

	public class FScanResponse
	{
		public string ScanErrorText { get; set; }
	}

	public class VehicleQueryResponse
	{
		public int RunsheetId { get; set; }
		public string RunsheetNo { get; set; }
		public int RunsheetCount { get; set; }
		public string ErrMsg { get; set; }
	}

	public class ConsignmentMissingItems
	{
		public string ConsignmentNo { get; set; }
		public List<int> ItemNos { get; set; }
	}
}
