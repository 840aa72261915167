// Stands in for the carrier's server: the device API that the app's RestService calls directly and
// its message queue sends (always as PUT).
using System.Diagnostics;
using VELVATRO.DTO;
using VELVATRO.DTO.SmartSCAN;
using VELVATRO.DTO.SmartSCAN.Freight;

namespace WelveRio.Server;

public static class DeviceApi
{
	private const int Lpn = -999;

	public static void Map(WebApplication app, State s)
	{
		void Get(string route, Func<Call, object> f, Auth auth = Auth.Session) => ServerHost.Map(app, s, "GET", route, auth, f);
		void Put(string route, Func<Call, object> f, Auth auth = Auth.Session) => ServerHost.Map(app, s, "PUT", route, auth, f);
		static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
		Device DeviceOf(Call c) => s.Devices.Find(d => d.MobilityDeviceId == c.Session?.MobilityDeviceId);

		// A. Setup
		Get("api/TestFunctions/test", c => "Success", Auth.None);
		Get("api/Settings", c => new HostInformation { APIVersion = s.Server.ApiVersion, ErpApiService = s.BaseUrl + "erp/" }, Auth.Secret);

		// B. Login / session
		Put("api/DriverLogin/Login", c => s.Login(c.B<DriverLoginRequest>(), false), Auth.Secret);
		Put("api/DriverLogin/LoginFleet", c => s.Login(c.B<DriverLoginRequest>(), true), Auth.Secret);
		Put("api/DriverLogin/Logout", c => Done(() => s.Logout(c.Session, c.Pud, "Logout")));
		Put("api/DriverLogin/ForcedLogout", c => Done(() => s.Logout(c.Session, c.Pud, "ForcedLogout")));
		Put("api/DriverLogin/UpdateGcmToken", c => Done(() => DeviceOf(c).PushToken = c.Q("gcm")));
		Put("api/DriverLogin/UpdateApnsToken", c => Done(() => DeviceOf(c).PushToken = c.Q("apns")));

		// C. Allocated jobs
		object JobList(Call c, int fleetId, int? manifestId)
		{
			if (DeviceOf(c)?.Deregistered == true) return new Reply(410);
			var watch = Stopwatch.StartNew();
			var jobs = s.JobsFor(fleetId, manifestId);
			return new RunsheetAllocations { AllocatedJobs = jobs, ProcessingTimeInSeconds = watch.Elapsed.TotalSeconds };
		}
		Get("api/FleetAllocatedJobs/GetJobList", c => JobList(c, c.QI("fleetID"), Call.Id(c.Q("linehaulManifestId"))));
		Get("api/FleetAllocatedJobs/AllocatedToRunsheet", c => JobList(c, c.QI("FleetID"), null));
		Put("api/FleetAllocatedJobs/AllocatedJob", c => s.JobForPush(c.QI("cid"), c.FleetId));
		Put("api/FleetAllocatedJobs/AllocatedJobList", c => c.QIds("cids").Select(id => s.JobForPush(id, c.FleetId)).ToList());
		Get("api/FleetAllocatedJobs/OldestActiveRunsheetIDByFleetID", c => s.Allocations.Where(a => a.FleetId == c.QI("fleetID") && a.Active)
			.Select(a => s.Runsheets.Find(r => r.RunsheetId == a.RunsheetID)).Where(r => r != null).OrderBy(r => r.Date).ThenBy(r => r.RunsheetId).FirstOrDefault()?.RunsheetId ?? 0);
		Put("api/FleetAllocatedJobs/RunsheetOrder", c =>
		{
			var orders = s.PendingRunsheetOrder.ToList();
			s.PendingRunsheetOrder.Clear();
			return orders;
		});
		Get("api/FleetAllocatedJobs/ConfirmXDockPUPUnallocation", c => s.Allocations.Any(a => a.ConsignmentID == c.QI("consignmentID") && a.PendingUnallocation));

		// D. Job actions
		void Acknowledge(int consignmentId, int allocationId, DateTime at)
		{
			foreach (var a in s.Allocations.Where(a => a.AllocationID == allocationId || (allocationId <= 0 && a.ConsignmentID == consignmentId && a.Active)))
				a.Acknowledged = at;
		}
		Put("api/FleetAllocatedJobs/AllocationsReceived", c => Done(() =>
			s.Allocations.Where(a => c.QIds("allocationIds").Contains(a.AllocationID)).ToList().ForEach(a => a.ReceivedAt = Call.Date(c.Q("rcvd")))));
		Put("api/FleetAllocatedJobs/{cid}/Acknowledged", c => Done(() => Acknowledge(c.RI("cid"), c.QI("allocationId"), Call.Date(c.Q("ack")))));
		Put("api/FleetAllocatedJobs/JobsAcknowledged", c => Done(() =>
		{
			var ack = c.B<JobAcknowldgements>();
			foreach (var x in ack?.AckList ?? new()) Acknowledge(x.ConsignmentId, x.AllocationId, ack.AckDate);
		}));
		Put("api/FleetAllocatedJobs/{cid}/UnallocatedAcknowledged", c => Done(() =>
		{
			foreach (var a in s.Allocations.Where(a => a.ConsignmentID == c.RI("cid") && a.PendingUnallocation && (c.QI("allocationId") <= 0 || a.AllocationID == c.QI("allocationId"))))
			{
				a.PendingUnallocation = a.Active = false;
				a.Done = true;
			}
		}));
		Put("api/FleetAllocatedJobs/{cid}/LegStatusUpdate", c =>
		{
			var update = c.B<LegStatusUpdate>();
			var con = s.Con(c.RI("cid")) ?? s.Con(update?.ConsignmentID ?? 0);
			return con == null || update == null ? new Reply(404) : Done(() => s.LegStatus(con, update, c.Session));
		});
		Put("api/FleetAllocatedJobs/JobDataChangeRcvd", c => Done(() => s.Allocations.Where(a => a.ConsignmentID == c.QI("consId")).ToList().ForEach(a => a.DataChanged = false)));
		Put("api/FleetAllocatedJobs/ConsignmentFutile", c => s.Con(c.QI("consId")) is { } con
			? Done(() => s.Futile(con, c.Q("code"), c.QI("futileId"), (AllocationType)c.QI("legType"), c.Session)) : new Reply(404));
		Put("api/FleetAllocatedJobs/DetailLinesFutile", c => Done(() => s.FutileLines(c.B<FutileDetailLinesData>(), c.Session)));
		Put("api/DataLists/ConsignmentNotify", c => Note(c, "Notify", c.Q("reason"), c.QI("consId")));
		Put("api/DataLists/ConsignmentsNotify", c => Done(() =>
		{
			var notify = c.B<ConsignmentNotify>();
			foreach (var id in notify?.ConsignmentIds ?? Array.Empty<int>()) c.Note("Notify", id, notify.Reason);
		}));
		Put("api/FleetAllocatedJobs/LocalArrivedAtDepot", c => Note(c, "ArrivedAtDepot", c.Pud));

		// E. Data lists
		Put("api/DataLists/FutileReasonsList", c => new FutileReasons { LastUpdated = s.FutileReasons.LastUpdated, Reasons = s.FutileReasons.Reasons.Where(r => r.DebtorId == null).ToList() });
		Put("api/DataLists/DebtorFutileReasons", c => (c.B<DebtorFutileReasonsRequest>()?.debtorIds ?? new()).Distinct()
			.Select(id => new DebtorFutileReasons { DebtorId = id, Reasons = s.FutileReasons.Reasons.Where(r => r.DebtorId == id).ToList() })
			.Where(d => d.Reasons.Count > 0).ToList());
		Put("api/DataLists/DeliveryCodesList", c => s.DeliveryCodes);
		Put("api/DataLists/CustomDeliveryCodesList", c => new FutileReasons { LastUpdated = s.DeliveryCodes.LastUpdated, Reasons = s.AllReasons().Where(r => r.DebtorId == c.QI("debtorID")).ToList() });
		Put("api/DataLists/NotifyReasonsList", c => s.NotifyReasons);
		Put("api/DataLists/FreightProducts", c => s.FreightProducts);
		Put("api/DataLists/FSBarcodeFormats", c => s.BarcodeFormats);
		Put("api/DataLists/DockLocationsList", c => new DTOBranchDockLocations { Locations = s.Branch(s.Fleet(c.FleetId)?.BranchId)?.Docks ?? new() });
		Put("api/DataLists/DriverAcceptanceStatements", c => s.AcceptanceStatements);
		Put("api/DataLists/FleetGroupCheckList", c => new FleetGroupChecklistItems { Items = s.FleetGroups.Find(g => g.Id == c.QI("fleetGroupID"))?.Items ?? new() });
		Put("api/DataLists/CheckListAccepted", c => Note(c, c.Q("isLogin") == "1" ? "LoginCheckListAccepted" : "LogoutCheckListAccepted", c.Pud));
		Put("api/DataLists/GetDriverRequirements", c => s.Drivers.Find(d => d.DriverId == c.QI("recordID"))?.Requirements ?? new List<DriverRequirement>());

		// F. Messages (driver messages are stored with From "" and never returned by F1)
		List<DespatchMessage> FleetMessages(Call c, Func<DespatchMessage, bool> which) =>
			s.Messages.Where(m => m.FleetId == c.QI("FleetID") && which(m.Message)).Select(m => m.Message).ToList();
		Get("api/TextMessages/DespatchSentMessages", c => FleetMessages(c, m => !string.IsNullOrEmpty(m.From) && m.RcvdAt == null));
		Get("api/TextMessages/MessagesForTheDay", c => FleetMessages(c, m => m.SentAt.Date == DateTime.Today));
		Put("api/TextMessages/DespatchMessage", c => (object)s.Messages.Find(m => m.Message.MessageId == c.QI("msgId"))?.Message ?? new Reply(404));
		Put("api/TextMessages/UpdateMessagesReceived", c => Done(() =>
			s.Messages.Where(m => c.QIds("messageIds").Contains(m.Message.MessageId)).ToList().ForEach(m => m.Message.RcvdAt ??= DateTime.Now)));
		Put("api/TextMessages/UpdateMessageRead", c => Done(() =>
		{
			if (s.Messages.Find(m => m.Message.MessageId == c.QI("msgId"))?.Message is not { } message) return;
			message.IsRead = true;
			message.RcvdAt ??= DateTime.Now;
		}));
		Put("api/TextMessages/SaveDriverSentMessage", c => Done(() => s.AddMessage(c.FleetId ?? 0, "", c.Q("messageText"), new[] { c.QI("consId") }, c.QI("inReplyToId"))));
		Put("api/TextMessages/JobMessages", c => Done(() =>
		{
			var m = c.B<DriverJobMessages>();
			s.AddMessage(m.msg?.FleetId > 0 ? m.msg.FleetId : c.Session.FleetId ?? 0, "", m.MessageText, m.ConsignmentIds);
		}));
		Get("api/TextMessages/CannedMessagesList", c => s.CannedMessages);

		// G. GPS / geofences
		Put("api/GpsPositions/PUDStatusUpdate", c => Note(c, "Position", c.Pud?.GpsPos));
		Put("api/Geofences/SyncBranchFences", c => s.Branch(s.Fleet(c.FleetId)?.BranchId)?.Fences ?? new BranchGeofences { Geofences = new() });
		Put("api/Geofences/EnteredGeofence", c => Note(c, "EnteredGeofence", c.QI("GeofenceId")));
		Put("api/Geofences/ExitedGeofence", c => Note(c, "ExitedGeofence", c.QI("GeofenceId")));

		// H. Workshop
		Issue IssueFor(Guid id) => s.Issues.TryGetValue(id, out var issue) ? issue : s.Issues[id] = new Issue();
		Put("api/Workshop/VehicleOdometer", c => Note(c, "Odometer", new { c.FleetId, Odometer = c.Q("odometer") }));
		Put("api/Workshop/AssetSections", c => s.FleetByCodeOrRego(c.Q("assetCode"))?.Asset
			?? new DTOAssetSections { ErrMsg = $"Asset '{c.Q("assetCode")}' not found", sections = new() });
		Put("api/Workshop/ReportIssue", c => Done(() => { if (c.B<DTOReportIssue>() is { } issue) IssueFor(issue.Guid).Report = issue; }));
		Put("api/Workshop/ReportIssue/Image", c => Done(() => { if (c.B<DTOIssueImage>() is { } image) IssueFor(image.Guid).Images.Add(image); }));

		// I. Freight scans and licence plates
		Put("api/Freightscan/PUDScanData", c => Done(() =>
		{
			foreach (var cons in c.B<FScanData>()?.Cons ?? new())
			{
				if ((s.Con(cons.ConID) ?? s.ConByNo(cons.ConNumber)) is not { } con) continue;
				foreach (var item in cons.ScannedItems ?? new())
					if (con.LinkedLPNS.Find(p => Same(p.Barcode, item.Barcode)) is { } package)
					{
						if (con.Receiver.IsCompleted) package.HasBeenScannedOnDelivery = true;
						else package.HasBeenScannedOnPickup = true;
					}
				c.Note("Scans", con.ConsignmentID, cons);
			}
		}));
		Put("api/Freightscan/ValidateLPN", c => s.ConOfLpn(c.Q("LPNNo")) != null);
		Put("api/FleetAllocatedJobs/ProcessProductReadingPacket", c =>
		{
			if ((s.Con(c.QI("consignmentID")) ?? s.ConByNo(c.Q("consignmentNo"))) is not { } con) return new Reply(404);
			var barcode = c.Q("barcode");
			s.Lpn(con, barcode, Call.Id(c.Q("consignmentDetailID")), Call.Id(c.Q("addedFromSplitID")), c.Q("palletNumber"));
			foreach (var r in c.B<ProductReadingPacket>()?.ProductReadings ?? new())
			{
				var id = r.ProductReadingID > 0 ? r.ProductReadingID : s.NextId++;
				var reading = con.RequestedProductReadings.Find(x => x.ProductReadingId == id);
				if (reading == null)
					con.RequestedProductReadings.Add(reading = new RequestedProductReading
					{
						ProductReadingId = id, ConsignmentID = con.ConsignmentID, Barcode = barcode, Code = "TEMP",
						Description = r.TakenAt == 16 ? "Delivery temperature" : "Pickup temperature"
					});
				reading.Value = r.FromTempValue;
				reading.SecondValue = r.ToTempValue;
			}
			return null;
		});
		Put("api/FleetAllocatedJobs/DeleteLicensePlate", c => Done(() =>
		{
			foreach (var con in s.Consignments)
			{
				con.LinkedLPNS.RemoveAll(p => Same(p.Barcode, c.Q("barcode")));
				con.RequestedProductReadings.RemoveAll(r => Same(r.Barcode, c.Q("barcode")));
			}
		}));
		Put("api/DataLists/LicensePlates", c => s.Consignments.SelectMany(con => con.LinkedLPNS)
			.Where(p => p.ConsignmentDetailID == c.QI("consignmentDetailID") && (Call.Id(c.Q("addedFromSplitID")) == null || p.AddedFromSplitID == Call.Id(c.Q("addedFromSplitID"))))
			.Select(p => new JobDetailLine.LicensePlate
			{
				Barcode = p.Barcode, ConsignmentDetailLineID = p.ConsignmentDetailID, PalletNumber = p.PalletNumber,
				HasTemps = s.Consignments.Any(con => con.RequestedProductReadings.Any(r => Same(r.Barcode, p.Barcode)))
			}).ToList());
		Put("api/DataLists/LicensePlateProductReadings", c => s.Consignments.SelectMany(con => con.RequestedProductReadings).Where(r => Same(r.Barcode, c.Q("barcode")))
			.Select(r => new DTOProductReading
			{
				ProductReadingID = r.ProductReadingId, ConsignmentID = r.ConsignmentID, FromTempValue = r.Value, ToTempValue = r.SecondValue, Captured = r.Code,
				ConsignmentDetailID = s.Con(r.ConsignmentID)?.LinkedLPNS.Find(p => Same(p.Barcode, r.Barcode))?.ConsignmentDetailID ?? 0
			}).ToList());
		Put("api/Freightscan/LocalArrivedScan", c => Done(() =>
		{
			var scan = c.B<FScanDataEvent>();
			var con = scan.Item == Lpn ? s.ConOfLpn(scan.Barcode) : s.ConByNo(scan.ConNumber);
			var conNo = con?.ConsignmentNo ?? scan.ConNumber;
			s.Labels[scan.Barcode ?? conNo] = new(conNo, scan.Item);
			if (scan.Item != Lpn)
			{
				if (!s.ArrivedItems.TryGetValue(conNo, out var items)) s.ArrivedItems[conNo] = items = new();
				items.TryAdd(scan.Item, null);
			}
			c.Note("LocalArrived", con?.ConsignmentID, scan);
		}));
		Put("api/SmartSCAN/Freight/Local/LocalArrivedIntoLocation", c => Done(() =>
		{
			if (s.Labels.TryGetValue(c.Q("freightBarcode"), out var label) && s.ArrivedItems.TryGetValue(label.Key, out var items) && label.Value != Lpn)
				items[label.Value] = c.Q("locationCode");
			c.Note("ArrivedIntoLocation", s.ConByNo(label.Key)?.ConsignmentID, new { Barcode = c.Q("freightBarcode"), LocationId = c.QI("locationId"), LocationCode = c.Q("locationCode") });
		}));
		Put("api/Freightscan/ConnoteSearch", c =>
		{
			var text = c.Q("connote").Trim();
			var conNo = s.ConByNo(text)?.ConsignmentNo ?? (s.Labels.TryGetValue(text, out var label) ? label.Key : s.ArrivedItems.ContainsKey(text) ? text : null);
			if (conNo == null) return new DTOConnoteSearch { errMsg = $"Consignment '{text}' not found", itemLocnList = new() };
			if (!s.ArrivedItems.TryGetValue(conNo, out var items) || items.Count == 0)
				return new DTOConnoteSearch { errMsg = $"No items of {conNo} have arrived at the depot", itemLocnList = new() };
			return new DTOConnoteSearch
			{
				itemLocnList = items.GroupBy(i => i.Value ?? "ARRIVED (no dock)").Select(g => new DTODockSearchDockLocation { locn = g.Key, items = g.Select(i => i.Key).ToList() }).ToList()
			};
		});

		// K. Runsheets: expected items are the runsheet's deliveries; scans load or unload them
		Put("api/Freightscan/QueryVehicle", c =>
		{
			var fleet = s.Fleet(c.FleetId);
			var sheets = s.Runsheets.Where(r => r.FleetId == fleet?.FleetId && r.Date.Date == DateTime.Today).OrderBy(r => r.RunsheetId).ToList();
			return sheets.Count == 0
				? new VehicleQueryResponse { ErrMsg = $"No runsheet found today for vehicle '{fleet?.Code}'" }
				: new VehicleQueryResponse { RunsheetId = sheets[0].RunsheetId, RunsheetNo = sheets[0].RunsheetNo, RunsheetCount = s.RunsheetLoads.GetValueOrDefault(sheets[0].RunsheetNo)?.Count ?? 0 };
		});
		Put("api/Freightscan/RunsheetScan", c =>
		{
			var scan = c.B<FScanDataEvent>();
			var sheet = s.Runsheets.Find(r => Same(r.RunsheetNo, scan.LoadNo));
			if (sheet == null) return new FScanResponse { ScanErrorText = $"Runsheet '{scan.LoadNo}' not found" };
			var con = scan.Item == Lpn ? s.ConOfLpn(scan.Barcode ?? scan.ConNumber) : s.ConByNo(scan.ConNumber);
			if (con == null || !s.ExpectedItems(sheet).TryGetValue(con.ConsignmentNo, out var items))
				return new FScanResponse { ScanErrorText = $"Consignment '{scan.ConNumber}' is not on runsheet {sheet.RunsheetNo}" };
			if (scan.Item != Lpn && !items.Contains(scan.Item))
				return new FScanResponse { ScanErrorText = $"Item {scan.Item} is not part of consignment {con.ConsignmentNo}" };
			if (!s.RunsheetLoads.TryGetValue(sheet.RunsheetNo, out var loaded)) s.RunsheetLoads[sheet.RunsheetNo] = loaded = new();
			var key = con.ConsignmentNo + "#" + (scan.Item == Lpn ? scan.Barcode ?? scan.ConNumber : scan.Item.ToString());
			if (Same(c.Q("action"), "Unload")) loaded.Remove(key);
			else loaded.Add(key);
			c.Note("RunsheetScan", con.ConsignmentID, new { Action = c.Q("action"), Scan = scan });
			return new FScanResponse();
		});
		Put("api/Freightscan/RunhseetMissingItems", c =>
		{
			if (s.Runsheets.Find(r => Same(r.RunsheetNo, c.Q("runsheetNumber"))) is not { } sheet) return new Reply(404);
			var loaded = s.RunsheetLoads.GetValueOrDefault(sheet.RunsheetNo) ?? new HashSet<string>();
			return s.ExpectedItems(sheet).Select(x => new ConsignmentMissingItems { ConsignmentNo = x.Key, ItemNos = x.Value.Where(i => !loaded.Contains(x.Key + "#" + i)).ToList() })
				.Where(m => m.ItemNos.Count > 0).ToList();
		});
		Put("api/SmartSCAN/Freight/Local/RunsheetScan", c =>
		{
			c.Note("RunsheetItemScan", null, c.B<DTORunsheetItemScan>());
			return new DTORunsheetItemScanResponse { errMsg = s.TodaysRunsheet(c.Session.FleetId) == null ? "No runsheet found today for this vehicle" : null };
		});

		// L. Photos
		object Image(Call c, bool pod)
		{
			if (s.Con(c.RI("cid")) is not { } con) return new Reply(404);
			con.PODImageCaptured |= pod;
			return Note(c, pod ? "PODImage" : "Image", c.B<ConsignmentImage>(), con.ConsignmentID);
		}
		Put("api/FleetAllocatedJobs/{cid}/ConsignmentImage", c => Image(c, false));
		Put("api/FleetAllocatedJobs/{cid}/ConsignmentPODImage", c => Image(c, true));

		// M. Logs and presence
		Put("api/DeviceApplicationLogs/DeviceLog", c => Note(c, "DeviceLog", new { Name = c.Q("name"), Description = c.Q("desc") }));
		Put("api/DeviceApplicationLogs/LogInformation", c => Note(c, "LogInformation", c.Q("message")));
		Put("api/DeviceApplicationLogs/LogDebug", c => Note(c, "LogDebug", c.Q("message")));
		Put("api/DeviceApplicationLogs/LogError", c => Note(c, "LogError", new { Message = c.Q("message"), Packet = c.Body }));
		ServerHost.Map(app, s, "POST", "api/DeviceApplicationLogs/LogPerformance", Auth.Session, c => Note(c, "LogPerformance", c.B<DTDevicePerformanceLog>()));
		Put("api/DeviceApplicationLogs/AppBackgroundChange", c => Done(() => c.Session.InBackground = c.Q("inBackground") == "1"));
		Put("api/DeviceApplicationLogs/Heartbeat", c => DeviceOf(c)?.Deregistered == true ? new Reply(410) : Done(() => c.Session.LastSeenUtc = DateTime.UtcNow));
		Put("api/DeviceApplicationLogs/DriverBreak", c => Done(() => c.Session.OnBreak = Same(c.Q("BreakType"), nameof(BreakType.StartBreak))));
		Put("api/DeviceHeartbeatController/{kind}", c =>
		{
			var kind = c.R("kind");
			c.Session.LastSeenUtc = DateTime.UtcNow;
			if (kind.EndsWith("InBackground", StringComparison.OrdinalIgnoreCase) || kind.EndsWith("InForeground", StringComparison.OrdinalIgnoreCase))
				c.Session.InBackground = kind.EndsWith("InBackground", StringComparison.OrdinalIgnoreCase);
			if (kind.EndsWith("OnBreak", StringComparison.OrdinalIgnoreCase) || kind.EndsWith("OffBreak", StringComparison.OrdinalIgnoreCase))
				c.Session.OnBreak = kind.EndsWith("OnBreak", StringComparison.OrdinalIgnoreCase);
			return Note(c, kind, c.B<DTDeviceInfo>());
		});
	}

	/// <summary>Runs a state change; the answer is 200 with no body.</summary>
	private static object Done(Action change)
	{
		change();
		return null;
	}

	private static object Note(Call c, string kind, object data, int? consignmentId = null)
	{
		c.Note(kind, consignmentId, data);
		return null;
	}
}
