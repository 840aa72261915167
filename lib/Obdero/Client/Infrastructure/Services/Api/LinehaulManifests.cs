/*
 * Reads the linehaul manifests for a driver and/or fleet, and marks a manifest as departed, both
 * through ErpApiService.SendAsync. Responses are deserialized into the internal classes below.
 * Their public List properties take the JSON, and explicit interface members expose those lists
 * read-only to callers of the Contracts interfaces. Those getters swap a null list for an empty
 * one for trailers, dollies and stops. MyLinehaulManifests is passed on exactly as received. Both
 * methods return the concrete Result as the interface result through the covariant IResult<out T>.
 */
using Obdero.Client.Infrastructure.Services.Api.LinehaulManifests.DTClasses;
using Obdero.Client.Infrastructure.Wrapper;
using Obdero.Contracts.Frontend.Freight.LinehaulManifests;
using Obdero.Contracts.Frontend.Freight.LinehaulManifests.ForLinehaulDriver;
using Obdero.ErpShared.Enums.Freight.Manifest;
using Obdero.ErpShared.Enums.Freight.Subcontractor;

namespace Obdero.Client.Infrastructure.Services.Api.LinehaulManifests
{
	public interface ILinehaulManifestService
	{
		Task<IResult<ILinehaulManifestsForDriverResult>> GetLinehaulManifestsForDriverAsync(int? driverId, int? fleetId, CancellationToken cancellationToken);

		Task<IResult<IManifestDepartResult>> DepartManifestAsync(int manifestId, DTManifestDepartRequest request, CancellationToken ct = default);
	}

	internal sealed class LinehaulManifestService : ErpApiService, ILinehaulManifestService
	{
		public LinehaulManifestService(IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider, ObderoInfrastructureOptions options)
			: base(httpClientFactory, serviceProvider, options)
		{
		}

		/// <summary>
		/// Either filter may be null, and a null filter is simply left out of the query, so both
		/// null asks for the route with no filter at all.
		/// </summary>
		public async Task<IResult<ILinehaulManifestsForDriverResult>> GetLinehaulManifestsForDriverAsync(int? driverId, int? fleetId, CancellationToken cancellationToken)
		{
			var query = new List<string>();
			if (driverId != null)
				query.Add($"driverId={driverId}");
			if (fleetId != null)
				query.Add($"fleetId={fleetId}");
			// Tracing the inputs: driverId 7 with fleetId null gives
			// linehaul-manifests/for-driver?driverId=7. Both set (7 and 3) gives
			// ?driverId=7&fleetId=3, with the driver first. Both null gives the bare route with no
			// "?".
			string route = "linehaul-manifests/for-driver" + (query.Count > 0 ? "?" + string.Join("&", query) : string.Empty);
			return await SendAsync<LinehaulManifestsForDriverResult>(HttpMethod.Get, route, null, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// With manifestId 12 this POSTs to linehaul-manifests/12/depart. A null request sends no
		/// body, because SendAsync only sets Content for a non-null body. Any WarningMessage in the
		/// reply comes back in Value.
		/// </summary>
		public async Task<IResult<IManifestDepartResult>> DepartManifestAsync(int manifestId, DTManifestDepartRequest request, CancellationToken ct = default)
			=> await SendAsync<ManifestDepartResult>(HttpMethod.Post, $"linehaul-manifests/{manifestId}/depart", request, ct).ConfigureAwait(false);
	}

	internal sealed class ManifestDepartResult : IManifestDepartResult
	{
		public string WarningMessage { get; set; }
	}

	internal sealed class LinehaulManifestsForDriverResult : ILinehaulManifestsForDriverResult
	{
		public List<LinehaulManifestForDriver> MyLinehaulManifests { get; set; }

		/// <summary>
		/// Unlike the list getters on LinehaulManifestForDriver, this one has no null fallback: a
		/// response without the list yields null here.
		/// </summary>
		IReadOnlyList<ILinehaulManifestForDriver> ILinehaulManifestsForDriverResult.MyLinehaulManifests => MyLinehaulManifests;
	}

	internal sealed class LinehaulManifestForDriver : ILinehaulManifestForDriver
	{
		public int ManifestId { get; set; }
		public string ManifestNumber { get; set; }
		/// <summary>
		/// Departed, EnRoute and BlockDepartedDepot all share the value 2. A received 2 therefore
		/// compares equal to each of them.
		/// </summary>
		public ManifestStatusCode ManifestStatus { get; set; }
		public DateTimeOffset ConfirmedDateTime { get; set; }
		public int LinehaulTripOrder { get; set; }
		public int BranchId { get; set; }
		public string FromZoneCode { get; set; }
		public string ToZoneCode { get; set; }
		public string LinehaulCodeDescription { get; set; }
		public DateTime? ManifestDate { get; set; }
		public DateTime? ScheduledDepartureDateTime { get; set; }
		public DateTime? EstimatedArrivalDateTime { get; set; }
		public string Destination { get; set; }
		public int? FleetId { get; set; }
		public string FleetCode { get; set; }
		public int? FleetGroupId { get; set; }
		public bool ExclueFleetFromWorkshop { get; set; }
		public SubcontractorType? SubcontractorType { get; set; }
		public List<string> TrailerCodes { get; set; }
		public List<string> DollyCodes { get; set; }
		public string OtherDriverName { get; set; }
		public string OtherDriverPhoneNumber { get; set; }
		public string ChangeOverDriverName { get; set; }
		public string ChangeoverDriverPhoneNumber { get; set; }
		public string Instructions { get; set; }
		public List<LinehaulPickupOrDeliveryForDriver> LinehaulPickupsAndDeliveries { get; set; }

		/// <summary>
		/// These three getters replace a null list from the JSON with an empty one, so readers of
		/// the interface can iterate without a null check.
		/// </summary>
		IReadOnlyList<string> ILinehaulManifestForDriver.TrailerCodes => TrailerCodes ?? [];
		IReadOnlyList<string> ILinehaulManifestForDriver.DollyCodes => DollyCodes ?? [];
		IReadOnlyList<ILinehaulPickupOrDeliveryForDriver> ILinehaulManifestForDriver.LinehaulPickupsAndDeliveries => LinehaulPickupsAndDeliveries ?? [];
	}

	internal sealed class LinehaulPickupOrDeliveryForDriver : ILinehaulPickupOrDeliveryForDriver
	{
		/// <summary>
		/// Pickup is 1 and Delivery is 2. A missing value deserializes to 0, which matches neither
		/// member.
		/// </summary>
		public LinehaulPickupOrDelivery PickupOrDelivery { get; set; }
		public int ConsignmentId { get; set; }
		public string ConsignmentNo { get; set; }
		public string SenderReceiverName { get; set; }
		public string Suburb { get; set; }
		public decimal? PalletSpaces { get; set; }
	}
}
