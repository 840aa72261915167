/*
 * SmartSCAN messages. They include a device performance log and an SSMessageInfo header naming the
 * device, employee, branch and entity. The Freight namespace holds product readings, branch dock
 * locations and connote searches. Some responses report failure through an errMsg string.
 */
namespace VELVATRO.DTO.SmartSCAN
{
	public class DTDevicePerformanceLog
	{
		public string BranchName { get; set; }
		public string EmployeeName { get; set; }
		public string Reference { get; set; }
		public string UniqueID { get; set; }
		/// <summary>
		/// Both timings are doubles in seconds, so fractions such as 0.25 are kept.
		/// </summary>
		public double EndPointProcessingSeconds { get; set; }
		public double RequestResponseSeconds { get; set; }
	}

	public class SSMessageInfo
	{
		public DateTime SentAt { get; set; }
		public DateTime SentAtUTC { get; set; }
		/// <summary>
		/// These names are lower-case, unlike those in PUDMessageInfo, so their serialised names
		/// differ unless a naming policy is applied.
		/// </summary>
		public int branchId { get; set; }
		public int employeeId { get; set; }
		public int entityId { get; set; }
		public int mobilityDeviceId { get; set; }
		public string uniqueId { get; set; }
	}
}

namespace VELVATRO.DTO.SmartSCAN.Freight
{
	public class DTOProductReading
	{
		public int BarcodedPackageID { get; set; }
		public int ConsignmentDetailID { get; set; }
		public int ConsignmentID { get; set; }
		public int ProductReadingID { get; set; }
		/// <summary>15 at pickup, 16 at delivery.</summary>
		public int TakenAt { get; set; }
		public string Captured { get; set; }
		/// <summary>
		/// A range, for example FromTempValue 2 and ToTempValue 8, as in DetialLineTemp.
		/// </summary>
		public decimal FromTempValue { get; set; }
		public decimal ToTempValue { get; set; }
	}

	public class ProductReadingPacket
	{
		public PUDMessageInfo MessageInfo { get; set; }
		public List<DTOProductReading> ProductReadings { get; set; }
	}

	public class DTOBranchDockLocations
	{
		public List<DTODockLocation> Locations { get; set; }
	}

	public class DTODockLocation
	{
		public string code { get; set; }
		public int id { get; set; }
	}

	public class DTORunsheetItemScan
	{
		public SSMessageInfo msg { get; set; }
	}

	public class DTORunsheetItemScanResponse
	{
		public string errMsg { get; set; }
	}

	public class DTOConnoteSearch
	{
		public string errMsg { get; set; }
		public List<DTODockSearchDockLocation> itemLocnList { get; set; }
	}

	public class DTODockSearchDockLocation
	{
		/// <summary>
		/// One dock location and the item numbers found at it.
		/// </summary>
		public string locn { get; set; }
		public List<int> items { get; set; }
	}
}
