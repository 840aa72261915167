// Request bodies of the ERP routes; property names are the wire names.
namespace Obdero.Client.Infrastructure.Services.Api.LinehaulManifests.DTClasses
{
	using Obdero.Contracts.Frontend.Freight.LinehaulManifests;
	using Obdero.ErpShared.Enums.Freight.Manifest;

	/// <summary>
	/// Body of the POST that LinehaulManifestService.DepartManifestAsync sends. ErpApiService
	/// serializes it with the web JSON defaults, so the keys go out camel-cased, e.g.
	/// departDateTimeOffset.
	/// </summary>
	public class DTManifestDepartRequest
	{
		public DateTimeOffset DepartDateTimeOffset { get; set; }
		public bool DepartedViaMobilityDevice { get; set; }
	}

	/// <summary>
	/// Implements IManifestArriveRequest so it can be handed out as the contract type. A new
	/// instance leaves Source at 0, which is ManifestArriveSource.Erp.
	/// </summary>
	public class DTManifestArriveRequest : IManifestArriveRequest
	{
		public DateTime ArrivedDateTime { get; set; }
		public ManifestArriveSource Source { get; set; }
	}
}

namespace Obdero.Client.Infrastructure.Services.Api.Devices.DTClasses
{
	public class DTUpdateDevicePositionRequest
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public int Speed { get; set; }
		public int Heading { get; set; }
		public bool Fixed { get; set; }
		public DateTimeOffset ReportedAt { get; set; }
	}
}

namespace Obdero.Client.Infrastructure.Services.Api.Consignments.DTClasses
{
	using Obdero.ErpShared.Enums.RepositoryFiles;

	/// <summary>
	/// System.Text.Json writes the Content bytes as a single base64 string.
	/// </summary>
	public class DTCreateConsignmentAttachments
	{
		public string Name { get; set; }
		public string FileExtension { get; set; }
		public LegacyInternalType LegacyInternalType { get; set; }
		public byte[] Content { get; set; }
		public DTPoint Position { get; set; }
		public DateTimeOffset TakenAtDateTime { get; set; }
	}

	public class DTPoint
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}
}

namespace Obdero.Client.Infrastructure.Services.Api.Runsheets.DTClasses
{
	using Obdero.Contracts.Frontend.Freight.CreateDriverCheckListSelections;

	/// <summary>
	/// Pairs one checklist header with its item selections. The interface it implements declares no
	/// members, so it only marks the type.
	/// </summary>
	public class DTCreateDriverChecklistRequest : ICreateDriverChecklistRequest
	{
		public DTDriverChecklistToCreate DriverChecklistToCreate { get; set; }
		public List<DTDriverChecklistSelectionToCreate> DriverChecklistSelections { get; set; }
	}

	public class DTDriverChecklistToCreate
	{
		public int DriverEmployeeId { get; set; }
		public int FleetId { get; set; }
		public int MobilityDeviceId { get; set; }
		/// <summary>
		/// A DateTime carries no offset. System.Text.Json writes a Utc kind with a trailing Z and
		/// an Unspecified kind with no zone, so the Kind decides how this time reads on the wire.
		/// </summary>
		public DateTime AcceptedDateTimeUTC { get; set; }
	}

	public class DTDriverChecklistSelectionToCreate
	{
		public int DriverChecklistItemId { get; set; }
		public string DriverChecklistItemDescription { get; set; }
		public bool Selected { get; set; }
	}
}
