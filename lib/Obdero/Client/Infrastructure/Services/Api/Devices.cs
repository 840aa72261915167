/*
 * Binds a mobility device to a fleet through the ERP API. DeviceService uses
 * ErpApiService.SendAsync to PUT the fleet, branch, entity and allocation status to
 * devices/{mobilityDeviceId}/fleet-allocation, and it reads back a boolean.
 */
using Obdero.Client.Infrastructure.Wrapper;
using Obdero.ErpShared.Enums.Devices;

namespace Obdero.Client.Infrastructure.Services.Api.Devices
{
	public interface IDeviceService
	{
		/// <summary>Value false: the device could not be bound to the fleet (no fleet licence free).</summary>
		Task<IResult<bool>> AssociateDeviceWithFleetAsync(int mobilityDeviceId, int fleetId, int branchId, int entityId, AllocationActiveStatus allocationStatus, CancellationToken ct = default);
	}

	internal sealed class DeviceService : ErpApiService, IDeviceService
	{
		public DeviceService(IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider, ObderoInfrastructureOptions options)
			: base(httpClientFactory, serviceProvider, options)
		{
		}

		/// <summary>
		/// With mobilityDeviceId 5 the route is devices/5/fleet-allocation. The anonymous object's
		/// member names become the JSON keys, and allocationStatus is sent as its number, e.g. 1
		/// for Active. A failed status also leaves Value false, so check HasSucceeded first.
		/// </summary>
		public async Task<IResult<bool>> AssociateDeviceWithFleetAsync(int mobilityDeviceId, int fleetId, int branchId, int entityId, AllocationActiveStatus allocationStatus, CancellationToken ct = default)
			=> await SendAsync<bool>(HttpMethod.Put, $"devices/{mobilityDeviceId}/fleet-allocation",
				new { fleetId, branchId, entityId, allocationStatus }, ct).ConfigureAwait(false);
	}
}
