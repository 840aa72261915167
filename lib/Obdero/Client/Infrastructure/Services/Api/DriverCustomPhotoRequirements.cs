/*
 * Fetches an entity's custom photo requirements from the ERP API with a GET. The JSON is
 * deserialized into internal classes, and callers see them only through the read-only contract
 * interfaces. A requirements list that is missing from the response is turned into an empty one on
 * the way out.
 */
using Obdero.Client.Infrastructure.Wrapper;
using Obdero.Contracts.Frontend.DriverCustomPhotoRequirements.GetDriverCustomPhotoRequirements;

namespace Obdero.Client.Infrastructure.Services.Api.DriverCustomPhotoRequiements
{
	public interface ICustomPhotoRequirementService
	{
		Task<IResult<IGetDriverCustomPhotoRequirementsResult>> GetCustomPhotoRequirementsAsync(int entityId, CancellationToken ct = default);
	}

	internal sealed class CustomPhotoRequirementService : ErpApiService, ICustomPhotoRequirementService
	{
		public CustomPhotoRequirementService(IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider, ObderoInfrastructureOptions options)
			: base(httpClientFactory, serviceProvider, options)
		{
		}

		/// <summary>
		/// With entityId 42 the route is driver-custom-photo-requirements?entityId=42, and the call
		/// sends no body. The concrete class is needed for deserialization. The covariant
		/// IResult&lt;out T&gt; lets the Result&lt;GetDriverCustomPhotoRequirementsResult&gt; be
		/// returned as an IResult of the interface. On failure Value is null.
		/// </summary>
		public async Task<IResult<IGetDriverCustomPhotoRequirementsResult>> GetCustomPhotoRequirementsAsync(int entityId, CancellationToken ct = default)
			=> await SendAsync<GetDriverCustomPhotoRequirementsResult>(HttpMethod.Get, $"driver-custom-photo-requirements?entityId={entityId}", null, ct).ConfigureAwait(false);
	}

	internal sealed class GetDriverCustomPhotoRequirementsResult : IGetDriverCustomPhotoRequirementsResult
	{
		public List<CustomPhotoRequirement> Requirements { get; set; }

		/// <summary>
		/// A null or absent list becomes an empty one, which keeps the contract's never-null rule.
		/// The List converts to IReadOnlyList&lt;ICustomPhotoRequirement&gt; through interface
		/// covariance.
		/// </summary>
		IReadOnlyList<ICustomPhotoRequirement> IGetDriverCustomPhotoRequirementsResult.Requirements => Requirements ?? [];
	}

	internal sealed class CustomPhotoRequirement : ICustomPhotoRequirement
	{
		public int CustomPhotoRequirementId { get; set; }
		public string Code { get; set; }
		public int Order { get; set; }
		public string DriverInstructions { get; set; }
		public bool OnPickup { get; set; }
		public bool OnDelivery { get; set; }
	}
}
