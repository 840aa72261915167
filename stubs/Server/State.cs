// Stands in for the carrier's server: its in-memory state, loaded from seed.json, and the rules that
// change it.
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdero.ErpShared.Enums.Freight.Manifest;
using Obdero.ErpShared.Enums.Freight.Subcontractor;
using Obdero.WebAPI.DTO.WelveRio;
using VELVATRO.DTO;
using VELVATRO.DTO.SmartSCAN.Freight;
using VELVATRO.DTO.WelveRio;

namespace WelveRio.Server;

public class ServerSettings
{
	public string ClientSecret;
	public string ApiVersion = "22.21.7000";
	public bool AutoRegisterDevices;
	public int MaxMobilityDevices = 10;
	public int FleetLicences = 10;
	public int ErpApplicationId = 100;
}

public class Branch { public int BranchId; public string Name, DepotName, DepotSuburb; public List<DTODockLocation> Docks = new(); public BranchGeofences Fences; }
public class Device { public int MobilityDeviceId; public string DeviceUniqueId, DeviceCode, PushToken; public int? FleetId; public bool Deregistered; }
public class Driver { public int DriverId; public string Code, Pin, Name; public JobAllocationType AllocationType; public List<DriverRequirement> Requirements = new(); public JObject LoginSettings; }
public class FleetGroup { public int Id; public bool IsLinehaul; public long LastUpdated; public List<ChecklistItem> Items = new(); }
public class Fleet { public int FleetId, FleetGroupId, BranchId; public string Code, Rego; public bool ExcludeFromWorkshop; public DTOAssetSections Asset; }
public class Debtor { public int DebtorId; public string Name; public bool AllowPdaDeliveryCodes, OnlyUseDebtorDeliveryCodes; }
public class PhotoRequirement { public int CustomPhotoRequirementId, Order; public string Code, DriverInstructions; public bool OnPickup, OnDelivery; }
public class Runsheet { public int RunsheetId, FleetId; public string RunsheetNo; public DateTime Date; }
public class StoredMessage { public int FleetId; public List<int> ConsignmentIds = new(); public DespatchMessage Message; }

/// <summary>One consignment leg given to a fleet. Not active and not done = waiting (a direct job's delivery).</summary>
public class Allocation
{
	public int AllocationID, ConsignmentID, FleetId, RunsheetID, PickupOrder, DeliveryOrder;
	public AllocationType PickupOrDelivery;
	public bool Active = true, Done, PendingUnallocation, DataChanged;
	public DateTime? Acknowledged, ReceivedAt;
}

public class ManifestConsignment { public int ConsignmentId; public LinehaulPickupOrDelivery PickupOrDelivery; }

/// <summary>A linehaul manifest: the ERP for-driver fields, plus its drivers and consignments.</summary>
public class Manifest
{
	public int ManifestId, LinehaulTripOrder, BranchId;
	public string ManifestNumber, FromZoneCode, ToZoneCode, LinehaulCodeDescription, Destination, FleetCode, Instructions;
	public ManifestStatusCode ManifestStatus;
	public DateTimeOffset ConfirmedDateTime;
	public DateTime? ManifestDate, ScheduledDepartureDateTime, EstimatedArrivalDateTime;
	public int? FleetId, FleetGroupId;
	public bool ExclueFleetFromWorkshop;
	public SubcontractorType? SubcontractorType;
	public List<string> TrailerCodes = new(), DollyCodes = new();
	public string OtherDriverPhoneNumber, ChangeOverDriverName, ChangeoverDriverPhoneNumber;
	public List<int> DriverIds = new();
	public List<ManifestConsignment> Consignments = new();
	public DateTimeOffset? DepartedAt;
	public DateTime? ArrivedAt;
}

public class Session
{
	public int AccountID, DriverId, MobilityDeviceId;
	public int? FleetId;
	public string Token, DeviceUniqueId;
	public DateTime LoginUtc, LastSeenUtc;
	public DateTime? EndedUtc;
	public bool OnBreak, InBackground;
	public bool Active => EndedUtc == null;
}

public record RequestLog(DateTime At, string Method, string Path, string Body, string MsgId)
{
	public int Status { get; set; }
}

/// <summary>Something the app reported that later answers do not show (logs, notifies, images, positions...).</summary>
public record Record(DateTime At, string Kind, int? ConsignmentId, int DriverId, object Data);

public class Issue { public DTOReportIssue Report; public List<DTOIssueImage> Images = new(); }

public class State
{
	// Seed (seed.json)
	public ServerSettings Server = new();
	public int EntityId = 1;
	public JObject LoginDefaults = new();
	public List<Branch> Branches = new();
	public List<Device> Devices = new();
	public List<Driver> Drivers = new();
	public List<FleetGroup> FleetGroups = new();
	public List<Fleet> Fleets = new();
	public FutileReasons FutileReasons, DeliveryCodes;
	public NotifyReasons NotifyReasons;
	public CannedTextMessages CannedMessages;
	public FreightProducts FreightProducts;
	public FSBarcodeFormats BarcodeFormats;
	public DriverAcceptanceStatements AcceptanceStatements;
	public List<PhotoRequirement> CustomPhotoRequirements = new();
	public List<Debtor> Debtors = new();
	public Dictionary<string, JobSenderReceiver> Sites = new();
	public List<AllocatedJob> Consignments = new();
	public List<Allocation> Allocations = new();
	public List<Runsheet> Runsheets = new();
	public List<Manifest> Manifests = new();
	public List<StoredMessage> Messages = new();

	// Run time
	[JsonIgnore] public readonly object Sync = new();
	public string BaseUrl;
	public List<Session> Sessions = new();
	public Dictionary<string, int> ErpTokens = new();
	public List<RequestLog> Requests = new();
	public List<Record> Records = new();
	public Dictionary<Guid, Issue> Issues = new();
	public HashSet<string> SeenMessageIds = new();
	public Dictionary<string, SortedDictionary<int, string>> ArrivedItems = new(StringComparer.OrdinalIgnoreCase);
	public Dictionary<string, KeyValuePair<string, int>> Labels = new(StringComparer.OrdinalIgnoreCase);
	public Dictionary<string, HashSet<string>> RunsheetLoads = new(StringComparer.OrdinalIgnoreCase);
	public List<RunsheetOrder> PendingRunsheetOrder = new();
	public Dictionary<int, int> DeviceFleets = new();
	public int NextId = 100000;

	private static readonly Regex _relativeDate = new(@"^(yesterday|today|tomorrow)(?:([+-]\d+)d)?(?: (\d{1,2}):(\d\d))?$");

	/// <summary>Reads a seed: "today 08:00"-style dates become local times, "@site" strings become copies of Sites[site].</summary>
	public static State Load(string json)
	{
		var root = JObject.Parse(json);
		var sites = root["Sites"] as JObject;
		foreach (var v in root.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
		{
			var text = (string)v.Value;
			var m = _relativeDate.Match(text);
			if (m.Success)
			{
				var day = DateTime.Today.AddDays(Array.IndexOf(new[] { "yesterday", "today", "tomorrow" }, m.Groups[1].Value) - 1
					+ (m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0));
				if (m.Groups[3].Success)
					day = day.AddHours(int.Parse(m.Groups[3].Value)).AddMinutes(int.Parse(m.Groups[4].Value));
				v.Value = day.ToString("yyyy-MM-ddTHH:mm:ss");
			}
			else if (text.StartsWith('@') && sites?[text[1..]] is JObject site)
			{
				v.Replace(site.DeepClone());
			}
		}
		var state = root.ToObject<State>(JsonSerializer.Create(Json.Device));
		state.Prepare();
		return state;
	}

	private void Prepare()
	{
		foreach (var c in Consignments)
		{
			c.Sender ??= new JobSenderReceiver();
			c.Receiver ??= new JobSenderReceiver();
			if (c.Sender.LegNumber == 0) c.Sender.LegNumber = 1;
			if (c.Receiver.LegNumber == 0) c.Receiver.LegNumber = 2;
			c.SenderLegs ??= new();
			c.ReceiverLegs ??= new();
			foreach (var leg in Legs(c)) leg.Suburb ??= "";
			c.JobDetailLines ??= new();
			c.LinkedLPNS ??= new();
			c.RequestedProductReadings ??= new();
			c.SenderFreightProducts ??= new();
			c.Attachments ??= new();
			c.ChildConsignmentNos ??= "";
			c.JobNo ??= c.ConsignmentNo;
			foreach (var l in c.JobDetailLines)
			{
				l.ConsignmentID = c.ConsignmentID;
				l.ConsignmentNo ??= c.ConsignmentNo;
			}
			foreach (var p in c.LinkedLPNS)
			{
				p.ConsignmentID = c.ConsignmentID;
				p.PalletNumber ??= "";
			}
			if (Debtors.Find(d => d.DebtorId == c.DebtorId) is { } debtor)
			{
				c.CustomerName ??= debtor.Name;
				c.AllowPdaDeliveryCodes = debtor.AllowPdaDeliveryCodes;
				c.OnlyUseDebtorDeliveryCodes = debtor.OnlyUseDebtorDeliveryCodes;
			}
		}
	}

	// Look-ups

	public AllocatedJob Con(int id) => Consignments.Find(c => c.ConsignmentID == id);
	public AllocatedJob ConByNo(string no) => Consignments.Find(c => string.Equals(c.ConsignmentNo, no?.Trim(), StringComparison.OrdinalIgnoreCase));
	public Fleet Fleet(int? id) => Fleets.Find(f => f.FleetId == id);
	public Fleet FleetByCodeOrRego(string code) => Fleets.Find(f => string.Equals(f.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(f.Rego, code?.Trim(), StringComparison.OrdinalIgnoreCase));
	public Branch Branch(int? branchId) => Branches.Find(b => b.BranchId == branchId) ?? Branches.FirstOrDefault();
	public Runsheet TodaysRunsheet(int? fleetId) => Runsheets.Where(r => r.FleetId == fleetId && r.Date.Date == DateTime.Today).OrderBy(r => r.RunsheetId).FirstOrDefault();
	public Session SessionByToken(string token) => Sessions.Find(s => $"{s.AccountID}:{s.Token}" == token);
	public IEnumerable<FutileReason> AllReasons() => FutileReasons.Reasons.Concat(DeliveryCodes.Reasons);
	public Allocation ActiveAllocation(int consignmentId, int? fleetId) =>
		Allocations.Where(a => a.ConsignmentID == consignmentId && a.Active).OrderBy(a => a.FleetId == fleetId ? 0 : 1).FirstOrDefault();

	public static IEnumerable<JobSenderReceiver> Legs(AllocatedJob c) =>
		new[] { c.Sender }.Concat(c.SenderLegs ?? new()).Append(c.Receiver).Concat(c.ReceiverLegs ?? new());

	/// <summary>The leg the driver works next, as the app picks it (HelperFunctions.CurrentLegAndType).</summary>
	public static JobSenderReceiver CurrentLeg(AllocatedJob c, bool pickup)
	{
		if (pickup && !c.Sender.IsCompleted) return c.Sender;
		if (pickup && c.SenderLegs.FirstOrDefault(l => !l.IsCompleted) is { } senderLeg) return senderLeg;
		return !c.Receiver.IsCompleted ? c.Receiver : c.ReceiverLegs.FirstOrDefault(l => !l.IsCompleted);
	}

	public void Note(string kind, int? consignmentId, object data, int driverId = 0) =>
		Records.Add(new Record(DateTime.Now, kind, consignmentId, driverId, data));

	// Sessions

	public Device FindDevice(string uniqueId)
	{
		uniqueId ??= "";
		var device = Devices.Find(d => d.DeviceUniqueId == uniqueId) ?? Devices.Find(d => d.DeviceUniqueId == "*");
		if (device?.DeviceUniqueId == "*")
			device.DeviceUniqueId = uniqueId;
		else if (device == null && Server.AutoRegisterDevices)
			Devices.Add(device = new Device { MobilityDeviceId = Devices.Select(d => d.MobilityDeviceId).DefaultIfEmpty(500).Max() + 1, DeviceUniqueId = uniqueId });
		if (device != null) device.DeviceCode ??= "PDA" + device.MobilityDeviceId;
		return device;
	}

	/// <summary>The driver with this code and PIN, as both logins check them.</summary>
	public Driver FindDriver(string code, string pin) => Drivers.Find(d => d.Code == code?.Trim() && d.Pin == pin?.Trim());

	/// <summary>B1 (fleetLogin false) and B2: checks code and PIN, device, licences and fleet lock; opens a session.</summary>
	public DriverLoginResponse Login(DriverLoginRequest request, bool fleetLogin)
	{
		var driver = FindDriver(request?.LoginCode, request?.LoginPin);
		// A driver's own login settings override the defaults.
		var settings = (JObject)LoginDefaults.DeepClone();
		if (driver?.LoginSettings != null) settings.Merge(driver.LoginSettings);
		var r = settings.ToObject<DriverLoginResponse>(JsonSerializer.Create(Json.Device));
		r.APIVersion = Server.ApiVersion;
		r.ErpApiUrl = BaseUrl + "erp/";
		r.EntityID = EntityId;
		r.FutileReasonsLastUpdated = FutileReasons.LastUpdated;
		r.DeliveryCodesLastUpdate = DeliveryCodes.LastUpdated;
		r.NotifyReasonsLastUpdated = NotifyReasons.LastUpdated;
		r.CannedMessagesLastUpdated = CannedMessages.LastUpdated;
		r.FreightProductLastUpdated = FreightProducts.LastUpdated;
		r.DASLastUpdated = AcceptanceStatements.LastUpdatedUTC;

		if (driver == null)
		{
			r.AccountID = -1;
			return r;
		}
		r.DriverRecordID = driver.DriverId;
		r.DriverCode = driver.Code;
		r.DriverName = driver.Name;
		r.DriverJobAllocationType = driver.AllocationType;

		var uniqueId = request.msg?.DeviceUniqueId ?? "";
		var device = FindDevice(uniqueId);
		if (device == null || device.Deregistered)
		{
			r.MobilityDeviceId = -1;
			return r;
		}
		r.MobilityDeviceId = device.MobilityDeviceId;
		r.DeviceCode = device.DeviceCode;
		if (Sessions.Where(s => s.Active && s.MobilityDeviceId != device.MobilityDeviceId).Select(s => s.MobilityDeviceId).Distinct().Count() >= Server.MaxMobilityDevices)
		{
			r.MobilityDeviceId = -2;
			return r;
		}
		if (driver.AllocationType == JobAllocationType.Never)
			return r;

		var fleet = fleetLogin ? FleetByCodeOrRego(request.FleetCode) : Fleet(device.FleetId);
		if ((fleetLogin && fleet == null) || (fleet != null && Sessions.Any(s => s.Active && s.FleetId == fleet.FleetId && s.DeviceUniqueId != uniqueId)))
		{
			r.FleetID = -999;
			return r;
		}

		var now = DateTime.UtcNow;
		foreach (var old in Sessions.Where(s => s.Active && s.DeviceUniqueId == uniqueId)) old.EndedUtc = now;
		var session = new Session
		{
			AccountID = Sessions.Count + 1, Token = Guid.NewGuid().ToString("N"), DriverId = driver.DriverId, FleetId = fleet?.FleetId,
			MobilityDeviceId = device.MobilityDeviceId, DeviceUniqueId = uniqueId, LoginUtc = now, LastSeenUtc = now
		};
		Sessions.Add(session);
		if (!string.IsNullOrWhiteSpace(request.PushToken)) device.PushToken = request.PushToken;
		r.AccountID = session.AccountID;
		r.Token = session.Token;

		if (fleet == null)
		{
			r.FleetID = -99;
			r.FleetCode = "";
		}
		else
		{
			var group = FleetGroups.Find(g => g.Id == fleet.FleetGroupId);
			var branch = Branch(fleet.BranchId);
			r.FleetID = fleet.FleetId;
			r.FleetCode = fleet.Code;
			r.FleetRego = fleet.Rego;
			r.FleetGroupId = fleet.FleetGroupId;
			r.FleetGroupIsLH = group?.IsLinehaul == true;
			r.FleetGroupIsLocal = group?.IsLinehaul == false;
			r.CLILastUpdated = group?.LastUpdated ?? 0;
			r.ExcludeFleetFromWorkshop = fleet.ExcludeFromWorkshop;
			r.VehicleBranchId = fleet.BranchId;
			r.BranchName = branch?.Name;
			r.DepotName = branch?.DepotName;
			r.DepotSuburb = branch?.DepotSuburb;
			r.GeofencesLastUpdatedUTC = branch?.Fences?.LastUpdatedUTC ?? 0;
			r.LoginRunsheetId = TodaysRunsheet(fleet.FleetId)?.RunsheetId ?? 0;
		}
		r.LinehaulFleetId = Manifests.FirstOrDefault(m => m.ManifestStatus == ManifestStatusCode.Departed && m.DriverIds.Contains(driver.DriverId))?.FleetId;
		return r;
	}

	/// <summary>B3/B4: ends the session, which frees its fleet; a replay sent before this session's login is ignored.</summary>
	public void Logout(Session session, PUDMessageInfo msg, string kind)
	{
		if (session == null || (msg != null && msg.SentAtUTC < session.LoginUtc)) return;
		session.EndedUtc ??= DateTime.UtcNow;
		Note(kind, null, msg, session.DriverId);
	}

	// Allocations

	public AllocatedJob BuildJob(Allocation a)
	{
		var job = JsonConvert.DeserializeObject<AllocatedJob>(JsonConvert.SerializeObject(Con(a.ConsignmentID), Json.Device), Json.Device);
		job.AllocationID = a.Active && !a.PendingUnallocation ? a.AllocationID : -1;
		job.PickupOrDelivery = a.PickupOrDelivery;
		job.RunsheetID = a.RunsheetID;
		job.RunsheetTime = Runsheets.Find(r => r.RunsheetId == a.RunsheetID)?.Date;
		job.Acknowledged = a.Acknowledged;
		job.PickupOrder = a.PickupOrder;
		job.DeliveryOrder = a.DeliveryOrder;
		return job;
	}

	/// <summary>C1: the fleet's active allocations; with a manifest, only that manifest's consignments.</summary>
	public List<AllocatedJob> JobsFor(int fleetId, int? manifestId)
	{
		var only = Manifests.Find(m => m.ManifestId == manifestId)?.Consignments.Select(c => c.ConsignmentId).ToHashSet();
		return Allocations.Where(a => a.FleetId == fleetId && a.Active && !a.PendingUnallocation && (only == null || only.Contains(a.ConsignmentID)))
			.Select(BuildJob).ToList();
	}

	/// <summary>C3/C4: the fleet's allocation of a consignment, or AllocationID −1 when it has none.</summary>
	public AllocatedJob JobForPush(int consignmentId, int? fleetId)
	{
		var a = Allocations.Where(x => x.ConsignmentID == consignmentId && x.FleetId == fleetId).OrderByDescending(x => x.Active).FirstOrDefault();
		if (a != null && Con(consignmentId) != null) return BuildJob(a);
		return new AllocatedJob { AllocationID = -1, ConsignmentID = consignmentId, Sender = new() { Suburb = "" }, Receiver = new() { Suburb = "" }, ChildConsignmentNos = "",
			JobDetailLines = new(), LinkedLPNS = new(), RequestedProductReadings = new(), SenderFreightProducts = new(), Attachments = new() };
	}

	private void End(Allocation a)
	{
		if (a == null) return;
		a.Active = false;
		a.Done = true;
	}

	/// <summary>D5: arrive; complete a pickup (LINEHAUL/EXC keep the allocation for their next leg, a direct job's delivery
	/// becomes active) or a delivery (return leg for lines with a return code; delivered when every leg is done).</summary>
	public void LegStatus(AllocatedJob c, LegStatusUpdate u, Session session)
	{
		var a = ActiveAllocation(c.ConsignmentID, u.FleetId);
		var leg = Legs(c).FirstOrDefault(l => l.LegNumber == u.LegNumber) ?? CurrentLeg(c, u.Status < (int)UpdateStatusType.ArrivedAtDelivery);
		if (leg == null) return;
		switch (u.Status)
		{
			case (int)UpdateStatusType.ArrivedAtPickup or (int)UpdateStatusType.ArrivedAtDelivery:
				leg.IsArrived = true;
				c.CompletionStatus = u.Status;
				break;
			case (int)UpdateStatusType.Completed__Pick_Up:
				leg.IsArrived = leg.IsCompleted = true;
				c.CompletionStatus = u.Status;
				StoreCompletion(c, u, pickup: true);
				c.JobDetailLines.RemoveAll(l => l.FutiledAtPickup == true);
				if ((c.AllocationType is AllocationType.LINEHAUL or AllocationType.EXC) && CurrentLeg(c, true) != null) break;
				End(a);
				var delivery = Allocations.Find(x => x.ConsignmentID == c.ConsignmentID && x.PickupOrDelivery == AllocationType.Delivery && !x.Active && !x.Done
					&& x.FleetId == (a?.FleetId ?? u.FleetId));
				if (delivery != null)
				{
					delivery.AllocationID = NextId++;
					delivery.Active = true;
					delivery.Acknowledged = a?.Acknowledged;
				}
				break;
			case (int)UpdateStatusType.Completed__Delivery:
				if (leg.ReturnOption == 0 && c.ReceiverLegs.Count == 0 && c.JobDetailLines.FirstOrDefault(l => l.deliveryCodeId != null && l.ReturnOption != 0) is { } line)
					AddReturnLeg(c, line.ReturnOption, a);
				leg.IsArrived = leg.IsCompleted = true;
				StoreCompletion(c, u, pickup: false);
				if (c.Receiver.IsCompleted && c.ReceiverLegs.All(l => l.IsCompleted))
				{
					c.CompletionStatus = (int)DriverCompletionStatus.Delivered;
					End(a);
				}
				break;
		}
		Note("LegStatusUpdate", c.ConsignmentID, u, session?.DriverId ?? 0);
	}

	private void StoreCompletion(AllocatedJob c, LegStatusUpdate u, bool pickup)
	{
		foreach (var cons in u.LinkedLPNS ?? new())
			foreach (var barcode in cons.LPNs ?? new())
			{
				var p = Lpn(ConByNo(cons.Number) ?? c, barcode, cons.ConsignmentDetailLineID, cons.AddedFromSplitID, cons.PalletNumber);
				if (pickup) p.HasBeenScannedOnPickup = true;
				else p.HasBeenScannedOnDelivery = true;
			}
		foreach (var v in u.ProductReadingValues ?? new())
			if (c.RequestedProductReadings.Find(r => r.ProductReadingId == v.ProductReadingId) is { } reading) reading.Value = v.ReadingValue;
		foreach (var fp in u.DetailLineFreightProducts ?? new())
			if (c.JobDetailLines.Find(l => l.LineId == fp.LineID) is { } line)
			{
				var product = FreightProducts.FPS.Find(p => p.FreightProductID == fp.FreightProductID);
				line.FreightProduct = product?.Name ?? fp.ProductName;
				line.FreightProductGroup = FreightProducts.FPS.Find(p => p.FreightProductID == product?.ParentFreightProductID)?.Name ?? line.FreightProductGroup;
			}
		if (!pickup || !string.IsNullOrEmpty(u.Signature))
			Note(pickup ? "POP" : "POD", c.ConsignmentID, new { u.SignedByName, u.Signature, u.SelectedDelCode, u.SelectedDelCodeID, u.CompletionOptions, u.LineTemps, u.FridgeTemp, u.SenderReceiverPalletBalances });
	}

	/// <summary>A return leg, numbered as the app numbers it (JobActionController.CreateReturnLeg).</summary>
	private void AddReturnLeg(AllocatedJob c, FutileReason.ReturnOptions option, Allocation a)
	{
		var branch = Branch(Fleet(a?.FleetId)?.BranchId);
		var leg = option == FutileReason.ReturnOptions.ReturnToSender ? c.Sender.Copy() : new JobSenderReceiver { Name = branch?.DepotName, Suburb = branch?.DepotSuburb ?? "" };
		leg.IsArrived = leg.IsCompleted = false;
		leg.ReturnOption = option;
		leg.LegNumber = c.Receiver.LegNumber + c.ReceiverLegs.Count + 1;
		c.ReceiverLegs.Add(leg);
	}

	/// <summary>D7: a delivery futile with a return option adds the return leg and keeps the job; any other ends the allocation.</summary>
	public void Futile(AllocatedJob c, string code, int futileId, AllocationType legType, Session session)
	{
		var a = ActiveAllocation(c.ConsignmentID, session?.FleetId);
		var option = AllReasons().FirstOrDefault(r => r.DeliveryCodeId == futileId)?.ReturnOption ?? 0;
		if (legType != AllocationType.Pickup && option != 0 && CurrentLeg(c, false) is { } leg)
		{
			AddReturnLeg(c, option, a);
			leg.IsCompleted = true;
			foreach (var line in c.JobDetailLines)
			{
				line.deliveryCodeId = futileId;
				line.ReturnOption = option;
			}
		}
		else End(a);
		Note("Futile", c.ConsignmentID, new { code, futileId, legType }, session?.DriverId ?? 0);
	}

	/// <summary>D8: pickup lines are dropped at completion; delivery lines carry the code and its return option.</summary>
	public void FutileLines(FutileDetailLinesData d, Session session)
	{
		var c = Con(d.ConsId);
		if (c == null) return;
		var pickup = ActiveAllocation(c.ConsignmentID, session?.FleetId)?.PickupOrDelivery == AllocationType.Pickup;
		var option = AllReasons().FirstOrDefault(r => r.DeliveryCodeId == d.FutileId)?.ReturnOption ?? 0;
		foreach (var line in c.JobDetailLines.Where(l => d.DetailIds?.Contains(l.LineId) == true))
		{
			if (pickup) line.FutiledAtPickup = true;
			else
			{
				line.deliveryCodeId = d.FutileId;
				line.ReturnOption = option;
			}
		}
		Note("FutileLines", c.ConsignmentID, d, session?.DriverId ?? 0);
	}

	public DTConsignmentBarcodedPackages Lpn(AllocatedJob c, string barcode, int? detailId, int? splitId, string palletNumber)
	{
		var p = c.LinkedLPNS.Find(x => string.Equals(x.Barcode, barcode, StringComparison.OrdinalIgnoreCase));
		if (p == null) c.LinkedLPNS.Add(p = new DTConsignmentBarcodedPackages { Barcode = barcode, ConsignmentID = c.ConsignmentID, BarcodedPackageID = NextId++, PalletNumber = "" });
		p.ConsignmentDetailID = detailId ?? p.ConsignmentDetailID;
		p.AddedFromSplitID = splitId ?? p.AddedFromSplitID;
		if (!string.IsNullOrEmpty(palletNumber)) p.PalletNumber = palletNumber;
		return p;
	}

	public AllocatedJob ConOfLpn(string barcode) =>
		Consignments.Find(c => c.LinkedLPNS.Any(p => string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase)));

	// Runsheets and freight

	/// <summary>Items the runsheet's deliveries should have on board: item numbers 1..quantity per consignment.</summary>
	public Dictionary<string, List<int>> ExpectedItems(Runsheet r) =>
		Allocations.Where(a => a.RunsheetID == r.RunsheetId && a.PickupOrDelivery == AllocationType.Delivery && (a.Active || a.Done))
			.Select(a => Con(a.ConsignmentID)).Distinct()
			.ToDictionary(c => c.ConsignmentNo, c => Enumerable.Range(1, c.TotalItemQuantity).ToList(), StringComparer.OrdinalIgnoreCase);

	// Messages and test hooks (also reached through /_admin)

	public DespatchMessage AddMessage(int fleetId, string from, string text, IEnumerable<int> consignmentIds = null, int inReplyToId = 0)
	{
		var ids = consignmentIds?.Where(i => i > 0).Distinct().ToList() ?? new();
		var message = new DespatchMessage
		{
			MessageId = Messages.Select(m => m.Message.MessageId).DefaultIfEmpty().Max() + 1, From = from ?? "", Message = text, SentAt = DateTime.Now,
			InReplyToId = inReplyToId, ConsignmentId = ids.FirstOrDefault(), JobNumber = ids.Count > 1 ? "MULTIPLE" : ids.Count == 1 ? Con(ids[0])?.JobNo : null
		};
		Messages.Add(new StoredMessage { FleetId = fleetId, ConsignmentIds = ids, Message = message });
		return message;
	}

	public Allocation Allocate(Allocation a)
	{
		a.AllocationID = a.AllocationID > 0 ? a.AllocationID : NextId++;
		Allocations.Add(a);
		return a;
	}

	/// <summary>Marks the consignment's allocations to the fleet for unallocation; D4 finalises it.</summary>
	public void Unallocate(int consignmentId, int fleetId)
	{
		foreach (var a in Allocations.Where(a => a.ConsignmentID == consignmentId && a.FleetId == fleetId && a.Active)) a.PendingUnallocation = true;
	}

	public void ChangeRunsheetOrder(List<RunsheetOrder> orders)
	{
		foreach (var o in orders)
			foreach (var a in Allocations.Where(a => a.ConsignmentID == o.ConsignmentID && a.Active))
			{
				a.PickupOrder = o.PickupOrder;
				a.DeliveryOrder = o.DeliveryOrder;
			}
		PendingRunsheetOrder.AddRange(orders);
	}

	public void CompleteManifest(int manifestId)
	{
		if (Manifests.Find(m => m.ManifestId == manifestId) is { } m) m.ManifestStatus = ManifestStatusCode.Completed;
	}
}
