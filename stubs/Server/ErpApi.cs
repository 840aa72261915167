// Stands in for the carrier's server: the ERP API under /erp/ that the app's Obdero client calls and
// its message queue posts to.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdero.Client.Infrastructure.Services.Api.Consignments.DTClasses;
using Obdero.Client.Infrastructure.Services.Api.Devices.DTClasses;
using Obdero.Client.Infrastructure.Services.Api.LinehaulManifests.DTClasses;
using Obdero.Client.Infrastructure.Services.Api.Runsheets.DTClasses;
using Obdero.ErpShared.Enums.Devices;
using Obdero.ErpShared.Enums.Freight.Manifest;
using Obdero.WebAPI.DTO.WelveRio;

namespace WelveRio.Server;

public static class ErpApi
{
	internal record LoginRequest(string LoginCode, string LoginPin, int ApplicationId);
	internal record FleetAllocationRequest(int FleetId, int BranchId, int EntityId, AllocationActiveStatus AllocationStatus);

	public static void Map(WebApplication app, State s)
	{
		void Erp(string method, string route, Func<Call, object> f, Auth auth = Auth.Erp) => ServerHost.Map(app, s, method, "erp/" + route, auth, f);
		Manifest Find(Call c) => s.Manifests.Find(m => m.ManifestId == c.RI("id"));

		Erp("POST", "authentication/login", c =>
		{
			var q = c.B<LoginRequest>();
			var driver = s.FindDriver(q?.LoginCode, q?.LoginPin);
			if (driver == null) return Errors(400, "Invalid login code or PIN");
			if (q.ApplicationId != s.Server.ErpApplicationId) return Errors(400, $"Application {q.ApplicationId} may not log in");
			var token = Guid.NewGuid().ToString("N");
			s.ErpTokens[token] = driver.DriverId;
			return new { accessToken = token, expiresAtUtc = DateTime.UtcNow.AddHours(12) };
		}, Auth.None);

		Erp("GET", "driver-custom-photo-requirements", c =>
			new { requirements = c.QI("entityId") == s.EntityId ? s.CustomPhotoRequirements.OrderBy(r => r.Order).ToList() : new List<PhotoRequirement>() });

		Erp("PUT", "devices/{id}/position", c =>
		{
			c.Note("DevicePosition", null, c.B<DTUpdateDevicePositionRequest>());
			return null;
		});

		// A fleet licence per device bound to a fleet.
		Erp("PUT", "devices/{id}/fleet-allocation", c =>
		{
			var q = c.B<FleetAllocationRequest>();
			var device = c.RI("id");
			if (q.AllocationStatus == AllocationActiveStatus.Inactive)
			{
				s.DeviceFleets.Remove(device);
				return true;
			}
			if (!s.DeviceFleets.ContainsKey(device) && s.DeviceFleets.Count >= s.Server.FleetLicences) return false;
			s.DeviceFleets[device] = q.FleetId;
			return true;
		});

		Erp("POST", "consignments/{id}/attachments", c =>
		{
			if (s.Con(c.RI("id")) is not { } con) return Errors(404, $"Consignment {c.R("id")} not found");
			foreach (var a in c.B<List<DTCreateConsignmentAttachments>>() ?? new())
			{
				con.Attachments.RemoveAll(x => x.Name == a.Name);
				con.Attachments.Add(new ConsignmentAttachment { Name = a.Name });
				c.Note("Attachment", con.ConsignmentID, a);
			}
			return null;
		});

		Erp("GET", "linehaul-manifests/for-driver", c =>
		{
			int? driverId = Call.Id(c.Q("driverId")), fleetId = Call.Id(c.Q("fleetId"));
			return new
			{
				myLinehaulManifests = s.Manifests.Where(m => (driverId != null && m.DriverIds.Contains(driverId.Value)) || (fleetId != null && m.FleetId == fleetId))
					.OrderBy(m => m.LinehaulTripOrder).Select(m => ForDriver(s, m, driverId ?? c.ErpDriverId)).ToList()
			};
		});

		Erp("POST", "linehaul-manifests/{id}/depart", c =>
		{
			if (Find(c) is not { } m) return Errors(404, $"Manifest {c.R("id")} not found");
			if (!m.DriverIds.Contains(c.ErpDriverId)) return Errors(400, $"You are not a driver on {m.ManifestNumber}");
			if (m.ManifestStatus != ManifestStatusCode.Confirmed) return Errors(409, $"{m.ManifestNumber} is not confirmed, it cannot depart");
			if (s.Manifests.Find(x => x.ManifestStatus == ManifestStatusCode.Departed && x.DriverIds.Contains(c.ErpDriverId)) is { } other)
				return Errors(409, $"{other.ManifestNumber} has already departed");
			m.ManifestStatus = ManifestStatusCode.Departed;
			m.DepartedAt = c.B<DTManifestDepartRequest>()?.DepartDateTimeOffset ?? DateTimeOffset.Now;
			c.Note("ManifestDeparted", null, m.ManifestId);
			return new { warningMessage = (string)null };
		});

		// Queued: a repeat of an arrival is confirmed, an arrival before departure rejected (400 drops it).
		Erp("POST", "linehaul-manifests/{id}/arrive", c =>
		{
			if (Find(c) is not { } m) return Errors(404, $"Manifest {c.R("id")} not found");
			if (m.ManifestStatus is ManifestStatusCode.Arrived or ManifestStatusCode.Completed) return null;
			if (m.ManifestStatus != ManifestStatusCode.Departed) return Errors(400, $"{m.ManifestNumber} has not departed");
			m.ManifestStatus = ManifestStatusCode.Arrived;
			m.ArrivedAt = c.B<DTManifestArriveRequest>()?.ArrivedDateTime ?? DateTime.Now;
			c.Note("ManifestArrived", null, m.ManifestId);
			return null;
		});

		Erp("POST", "linehaul-manifests/{id}/driver-checklist/{kind}", c => Checklist(c, "ManifestChecklist"));
		Erp("POST", "runsheets/{id}/driver-checklist/{kind}", c => Checklist(c, "RunsheetChecklist"));
	}

	private static object Checklist(Call c, string kind)
	{
		c.Note(kind, null, new { Id = c.RI("id"), Type = c.R("kind"), Request = c.B<DTCreateDriverChecklistRequest>() });
		return null;
	}

	private static Reply Errors(int status, string error) => new(status, new { errors = new[] { error } });

	/// <summary>A manifest as the for-driver route returns it; the other driver is whoever else drives it.</summary>
	private static JObject ForDriver(State s, Manifest m, int driverId)
	{
		var serializer = JsonSerializer.Create(Json.Erp);
		var o = JObject.FromObject(m, serializer);
		o.Remove("driverIds");
		o.Remove("consignments");
		o["otherDriverName"] = string.Join(", ", m.DriverIds.Where(d => d != driverId).Select(d => s.Drivers.Find(x => x.DriverId == d)?.Name).Where(n => n != null));
		o["linehaulPickupsAndDeliveries"] = JArray.FromObject(m.Consignments.Where(x => s.Con(x.ConsignmentId) != null).Select(x =>
		{
			var con = s.Con(x.ConsignmentId);
			var site = x.PickupOrDelivery == LinehaulPickupOrDelivery.Pickup ? con.Sender : con.Receiver;
			return new
			{
				pickupOrDelivery = x.PickupOrDelivery, consignmentId = con.ConsignmentID, consignmentNo = con.ConsignmentNo,
				senderReceiverName = site.Name, suburb = site.Suburb, palletSpaces = (decimal?)con.JobDetailLines.Sum(l => l.PltSpaces)
			};
		}), serializer);
		return o;
	}
}
