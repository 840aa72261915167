// ERP contracts the app reads: result interfaces of the ERP services and request markers.
namespace Obdero.Contracts.Frontend.DriverCustomPhotoRequirements.GetDriverCustomPhotoRequirements
{
	/// <summary>
	/// Read-only view of one requirement, implemented by CustomPhotoRequirement, which is filled
	/// from the ERP JSON.
	/// </summary>
	public interface ICustomPhotoRequirement
	{
		int CustomPhotoRequirementId { get; }
		string Code { get; }
		int Order { get; }
		string DriverInstructions { get; }
		bool OnPickup { get; }
		bool OnDelivery { get; }
	}

	/// <summary>
	/// Implemented with a null list mapped to an empty one.
	/// </summary>
	public interface IGetDriverCustomPhotoRequirementsResult
	{
		/// <summary>Never null.</summary>
		IReadOnlyList<ICustomPhotoRequirement> Requirements { get; }
	}
}

namespace Obdero.Contracts.Frontend.Freight.CreateDriverCheckListSelections
{
	/// <summary>
	/// Declares no members. DTCreateDriverChecklistRequest implements it, so it marks the request
	/// type only.
	/// </summary>
	public interface ICreateDriverChecklistRequest
	{
	}
}

namespace Obdero.Contracts.Frontend.Freight.LinehaulManifests
{
	using Obdero.ErpShared.Enums.Freight.Manifest;

	/// <summary>
	/// Implemented by DTManifestArriveRequest. A Source left unset reads as
	/// ManifestArriveSource.Erp (0).
	/// </summary>
	public interface IManifestArriveRequest
	{
		DateTime ArrivedDateTime { get; }
		ManifestArriveSource Source { get; }
	}

	/// <summary>
	/// Filled from the reply to the depart POST. It stays null when the reply carries none.
	/// </summary>
	public interface IManifestDepartResult
	{
		string WarningMessage { get; }
	}
}

namespace Obdero.Contracts.Frontend.Freight.LinehaulManifests.ForLinehaulDriver
{
	using Obdero.ErpShared.Enums.Freight.Manifest;
	using Obdero.ErpShared.Enums.Freight.Subcontractor;

	/// <summary>
	/// Unlike the members documented as never null, the implementation passes this list through as
	/// received, so it can be null.
	/// </summary>
	public interface ILinehaulManifestsForDriverResult
	{
		IReadOnlyList<ILinehaulManifestForDriver> MyLinehaulManifests { get; }
	}

	public interface ILinehaulManifestForDriver
	{
		int ManifestId { get; }
		string ManifestNumber { get; }
		/// <summary>
		/// Departed, EnRoute and BlockDepartedDepot share the value 2. Tests against any one of
		/// them match all three.
		/// </summary>
		ManifestStatusCode ManifestStatus { get; }
		DateTimeOffset ConfirmedDateTime { get; }
		int LinehaulTripOrder { get; }
		int BranchId { get; }
		string FromZoneCode { get; }
		string ToZoneCode { get; }
		string LinehaulCodeDescription { get; }
		DateTime? ManifestDate { get; }
		DateTime? ScheduledDepartureDateTime { get; }
		DateTime? EstimatedArrivalDateTime { get; }
		string Destination { get; }
		int? FleetId { get; }
		string FleetCode { get; }
		int? FleetGroupId { get; }
		bool ExclueFleetFromWorkshop { get; }
		SubcontractorType? SubcontractorType { get; }
		/// <summary>Never null.</summary>
		IReadOnlyList<string> TrailerCodes { get; }
		/// <summary>Never null.</summary>
		IReadOnlyList<string> DollyCodes { get; }
		string OtherDriverName { get; }
		string OtherDriverPhoneNumber { get; }
		string ChangeOverDriverName { get; }
		string ChangeoverDriverPhoneNumber { get; }
		string Instructions { get; }
		/// <summary>Never null.</summary>
		IReadOnlyList<ILinehaulPickupOrDeliveryForDriver> LinehaulPickupsAndDeliveries { get; }
	}

	public interface ILinehaulPickupOrDeliveryForDriver
	{
		/// <summary>
		/// Pickup is 1 and Delivery is 2. An unset value is 0, which is neither.
		/// </summary>
		LinehaulPickupOrDelivery PickupOrDelivery { get; }
		int ConsignmentId { get; }
		string ConsignmentNo { get; }
		string SenderReceiverName { get; }
		string Suburb { get; }
		decimal? PalletSpaces { get; }
	}
}
