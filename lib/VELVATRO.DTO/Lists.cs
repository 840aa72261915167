/*
 * Reference lists the device downloads: futile reasons, canned texts, notify reasons, freight
 * products, checklist items, driver acceptance statements and barcode formats. Most list wrappers
 * carry a LastUpdated number next to their items. Several of these pair with a version field in
 * the login reply. Futile reasons can also be requested for given debtors.
 */
namespace VELVATRO.DTO
{
	public class FutileReason
	{
		public string Code { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Nullable, so a reason need not belong to a debtor.
		/// </summary>
		public int? DebtorId { get; set; }
		public int DeliveryCodeId { get; set; }
		public bool IsFutileCode { get; set; }
		/// <summary>
		/// Read from the server's number: 0, 1 or 2 match named members, and any other number is
		/// kept but has no name.
		/// </summary>
		public ReturnOptions ReturnOption { get; set; }

		/// <summary>Where futiled freight goes: 0 = no return leg, 1 = back to the sender, 2 = to the depot.</summary>
		public enum ReturnOptions
		{
			// Declared first so that ToString() gives these names for 1 and 2.
			RTS = 1,
			ReturnToSender = 1,
			Driver = 1,
			Rejected = 1,
			RTD = 2,
			ReturnToDepot = 2,
			Damaged = 2,
			NoReturn = 0,
			None = 0,
			Undefined = 0,
			ReturnTo = 0
		}
	}

	public class FutileReasons
	{
		public long LastUpdated { get; set; }
		public List<FutileReason> Reasons { get; set; }
	}

	public class DebtorFutileReasons
	{
		public int DebtorId { get; set; }
		public List<FutileReason> Reasons { get; set; }
	}

	public class DebtorFutileReasonsRequest
	{
		public List<int> debtorIds { get; set; }
		public PUDMessageInfo msg { get; set; }
	}

	public class CannedTextMessages
	{
		public List<string> CannedMessages { get; set; }
		public long LastUpdated { get; set; }
	}

	public class NotifyReasons
	{
		public long LastUpdated { get; set; }
		public List<NotifyReason> Reasons { get; set; }
	}

	public class NotifyReason
	{
		public bool DeliveryNotify { get; set; }
		public bool PickupNotify { get; set; }
		public string Description { get; set; }
	}

	public class FreightProducts
	{
		public List<FreightProduct> FPS { get; set; }
		public long LastUpdated { get; set; }
	}

	public class FreightProduct
	{
		public int FreightProductID { get; set; }
		/// <summary>Null for a product group.</summary>
		public int? ParentFreightProductID { get; set; }
		public string Name { get; set; }
	}

	public class FleetGroupChecklistItems
	{
		public List<ChecklistItem> Items { get; set; }
	}

	public class ChecklistItem
	{
		public string Description { get; set; }
		public int ItemId { get; set; }
		/// <summary>
		/// Both flags can be true, so one item can appear in both the login and the logout
		/// checklist.
		/// </summary>
		public bool OnLogin { get; set; }
		public bool OnLogout { get; set; }
	}

	public class DriverAcceptanceStatements
	{
		public long LastUpdatedUTC { get; set; }
		public string Login { get; set; }
		public string Logout { get; set; }
	}

	public class DriverRequirement
	{
		public string Description { get; set; }
		public string Status { get; set; }
		/// <summary>
		/// Expired is sent alongside Expiry rather than computed from it here.
		/// </summary>
		public bool Expired { get; set; }
		public DateTime Expiry { get; set; }
	}

	public class FSBarcodeFormats
	{
		public List<FSBarcodeFormat> BarcodeFormats { get; set; }
		public long LastUpdated { get; set; }
	}

	public class FSBarcodeFormat
	{
		public string BarcodeRow { get; set; }
		public string Identifier { get; set; }
	}
}
