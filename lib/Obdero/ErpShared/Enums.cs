// ERP enums; their numbers travel on the wire and are stored in the app's SQLite tables.
namespace Obdero.ErpShared.Enums.Freight.Manifest
{
	public enum ManifestStatusCode
	{
		Unconfirmed = 0,
		Confirmed = 1,
		// Departed, EnRoute and BlockDepartedDepot are one state: a departed trip is en route until it arrives.
		Departed = 2,
		EnRoute = 2,
		BlockDepartedDepot = 2,
		Arrived = 3,
		Completed = 4,
		Cancelled = 5
	}

	public enum LinehaulPickupOrDelivery
	{
		Pickup = 1,
		Delivery = 2
	}

	public enum ManifestArriveSource
	{
		Erp = 0,
		MobilityBasic = 1
	}
}

namespace Obdero.ErpShared.Enums.Freight.Subcontractor
{
	public enum SubcontractorType
	{
		Subbie = 1,
		Towie = 2
	}
}

namespace Obdero.ErpShared.Enums.Devices
{
	public enum AllocationActiveStatus
	{
		Inactive = 0,
		Active = 1
	}
}

namespace Obdero.ErpShared.Enums.RepositoryFiles
{
	public enum LegacyInternalType
	{
		Unspecified = 0,
		ConsignmentImage = 1
	}
}
