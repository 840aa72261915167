/*
 * Drives the app on a simulated phone through background work (forced logouts, GPS position and
 * geofence reports, push messages, updates queued while offline, and background notifications with
 * pop-ups) and checks the requests the app sent to the test server, the screens it showed and the
 * device's reports. Every test starts its own phone and logs in locally before its checks. Server
 * data is prepared either through the /_admin hooks (Admin, Allocate) or directly on
 * phone.Server.State while holding its Sync lock. Sent filters the recorded requests by a path
 * fragment, and Reported searches the device reports.
 */
using System.Text;
using Xunit;

namespace WelveRio.Tests;

// Jobs 37-42: forced logout, GPS tracking, geofences, pushes, offline sending, pop-ups and sounds.
public class BackgroundTests
{
	// The server's test hooks (/_admin) prepare what a push then announces.
	static async Task Admin(Phone phone, string route, string json = "")
	{
		// A new client per call; the route is appended to the server's base address, and the body
		// defaults to empty JSON text.
		using var http = new HttpClient();
		var reply = await http.PostAsync(phone.Server.BaseAddress + "_admin/" + route, new StringContent(json, Encoding.UTF8, "application/json"));
		// Throws on any non-success status, so a rejected setup fails the test before the push is
		// sent.
		reply.EnsureSuccessStatusCode();
	}

	/// <summary>
	/// Allocates the consignment to fleet 11 on runsheet 7001 as a pickup with pickup order 9.
	/// </summary>
	static Task Allocate(Phone phone, int consignmentId) =>
		Admin(phone, "allocations", $"{{\"ConsignmentID\":{consignmentId},\"FleetId\":11,\"RunsheetID\":7001,\"PickupOrDelivery\":\"Pickup\",\"PickupOrder\":9}}");

	/// <summary>
	/// Matching is by substring, so fragments such as "?cids=1009" or "/api/" work. Each entry is
	/// the path, a space, then the body; tests split on the space to keep only the path.
	/// </summary>
	static List<string> Sent(Phone phone, string path) =>
		phone.Requests().Where(r => r.Path.Contains(path)).Select(r => r.Path + " " + r.Body).ToList();

	static bool Reported(Phone phone, string text) => phone.Device.Reports.Any(r => r.Contains(text));

	[Fact]
	public async Task Job37_DriverLogoffPushLogsTheDriverOut()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Do("push DriverLogoff 1");
		phone.Shows("You have been logged out of the app");
		phone.Answer("OK");
		phone.Shows("== Driver Login ==");
		Assert.Single(Sent(phone, "/api/DriverLogin/ForcedLogout"));
		Assert.True(Reported(phone, "Service stopped: GpsForegroundUpdaterService"));
		// Server state is shared with the server's request handling, so it is read only under its
		// Sync lock.
		lock (phone.Server.State.Sync)
			Assert.All(phone.Server.State.Sessions, s => Assert.NotNull(s.EndedUtc));
	}

	[Fact]
	public async Task Job37_DeregisteredDeviceIsLoggedOutAtTheNextRefresh()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		// Only the server is changed here; the app is expected to notice at its next refresh, not
		// straight away.
		await Admin(phone, "devices/501/deregister");
		phone.Tap("refresh");
		phone.Shows("no longer setup against a vehicle");
		phone.Answer("OK");
		phone.Shows("== Driver Login ==");
		Assert.Single(Sent(phone, "/api/DriverLogin/ForcedLogout"));
	}

	[Fact]
	public async Task Job38_GpsServiceSendsThePositionEveryMinuteOnceThereIsAFix()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		Assert.True(Reported(phone, "Notification shown: GPS Location Tracking"));
		// With no GPS fix yet, a full minute must pass without any position being sent.
		phone.Do("wait 60");
		Assert.Empty(Sent(phone, "/erp/devices/501/position"));
		phone.Do("gps -27.6 153.1");
		phone.Do("wait 60");
		// Exactly one minute after the fix, exactly one position is sent, carrying the fixed
		// coordinates.
		Assert.Contains("\"Latitude\":-27.6,\"Longitude\":153.1", Assert.Single(Sent(phone, "/erp/devices/501/position")));
		phone.Do("wait 60");
		Assert.Equal(2, Sent(phone, "/erp/devices/501/position").Count);
	}

	[Fact]
	public async Task Job39_EachFenceCrossingIsReportedOnce()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Do("gps -27.4 153.0");
		// Two minutes at each point, and the assertion below expects exactly one entered and one
		// exited request, so staying inside the fence must not repeat the entry.
		phone.Do("wait 120");
		phone.Do("gps -27.6 153.1");
		phone.Do("wait 120");
		var crossings = Sent(phone, "Geofence?GeofenceId=").Select(r => r.Split(' ')[0]).ToList();
		Assert.Equal(["/api/Geofences/EnteredGeofence?GeofenceId=9401", "/api/Geofences/ExitedGeofence?GeofenceId=9401"], crossings);
	}

	[Fact]
	public async Task Job40_AllocationPushesChangeMyPud()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		await Allocate(phone, 1008);
		phone.Do("push AddAllocation 1008");
		phone.Shows("== Acknowledge Jobs ==");
		phone.Tap("button Acknowledge");
		phone.Shows("CN00001008");
		await Allocate(phone, 1009);
		phone.Do("push DeltaAllocationData 1009,1002");
		// The push names 1009 and 1002, but only one fetch for 1009 is expected.
		Assert.Single(Sent(phone, "AllocatedJobList?cids=1009"));
		phone.Tap("button Acknowledge");
		await Admin(phone, "unallocate?cid=1005&fleetId=11");
		phone.Do("push DeleteAllocation 1005");
		phone.Shows("== Unallocated Jobs ==");
		phone.Tap("button Acknowledge");
		Assert.DoesNotContain("CN00001005", phone.Screen);
		Assert.Single(Sent(phone, "/1005/UnallocatedAcknowledged"));
		phone.Do("push UpdateAllocationData 1002");
		Assert.True(Reported(phone, "Notification shown: JOB UPDATE - CN00001002"));
		Assert.Single(Sent(phone, "JobDataChangeRcvd?consId=1002"));
		// Giving 1007 pickup order 0 is expected to move it ahead of 1001 on the My PUD list once
		// the ordering push arrives.
		await Admin(phone, "runsheet-order", "[{\"ConsignmentID\":1007,\"PickupOrder\":0}]");
		phone.Do("push RunsheetOrdering 0");
		Assert.True(Reported(phone, "Notification shown: RUNSHEET ORDER"));
		Assert.True(phone.Screen.IndexOf("CN00001007") < phone.Screen.IndexOf("CN00001001"), phone.Screen);
	}

	[Fact]
	public async Task Job40_DespatchAndHeartbeatPushesAreAnswered()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		await Admin(phone, "messages", "{\"FleetId\":11,\"Message\":\"Call the office\"}");
		phone.Do("push AddDespatch 2");
		phone.Shows("== New Despatch Message ==");
		Assert.Single(Sent(phone, "UpdateMessagesReceived?messageIds=2"));
		phone.Do("push DriverHeartbeat 0");
		Assert.Single(Sent(phone, "/api/DeviceHeartbeatController/DriverPingResponse"));
	}

	[Fact]
	public async Task Job40_HeartbeatOfAnOlderServerReleasesItsWakeLock()
	{
		await using var phone = await Phone.StartAsync();
		// The API version is lowered before login so that the app treats the server as an older
		// one from the start.
		lock (phone.Server.State.Sync)
			phone.Server.State.Server.ApiVersion = "20.15.0";
		phone.LogInLocal();
		// Drains the reports made during login, so only the wake-lock reports caused by the
		// heartbeat are compared.
		phone.Device.TakeReports();
		phone.Do("push DriverHeartbeat 0");
		Assert.Equal(["Wake lock acquired: UpdateGpsPositions (Partial)", "Wake lock released: UpdateGpsPositions"],
			phone.Device.TakeReports().Where(r => r.StartsWith("Wake lock")));
	}

	[Fact]
	public async Task Job40_UnknownTypeOrBadPayloadIsOnlyLogged()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		// Counts the existing /api/ requests so that Skip below keeps only those caused by the two
		// bad pushes.
		int requests = Sent(phone, "/api/").Count;
		phone.Do("push NoSuchType 1008");
		phone.Do("push AddAllocation abc");
		phone.Shows("== My PUD ==");
		var logged = Sent(phone, "/api/").Skip(requests).ToList();
		Assert.Equal(2, logged.Count);
		// The unknown type is logged through a request whose query holds the text with spaces
		// encoded as '+'; the payload "abc" is not a consignment id and goes to LogError.
		Assert.Contains("Unknown+FCM+Message", logged[0]);
		Assert.Contains("/LogError", logged[1]);
	}

	[Fact]
	public async Task Job41_UpdatesMadeOfflineAreSentOnceInOrderOnReconnect()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Do("net off");
		foreach (var job in new[] { "CN00001001", "CN00001007" })
		{
			phone.Tap(job);
			phone.Tap("button Arrive");
			phone.Answer("Yes");
			phone.Do("back");
		}
		Assert.Empty(Sent(phone, "/LegStatusUpdate"));
		// With the network off, tapping the offline icon reports how many updates are queued, two
		// here.
		phone.Tap("image offline.png");
		phone.Shows("2 Job updates are waiting to be sent");
		phone.Answer("Ok");
		phone.Do("net on");
		// Both arrivals must go out after reconnecting, in the order they were made and exactly
		// once each.
		Assert.Equal(["/api/FleetAllocatedJobs/1001/LegStatusUpdate", "/api/FleetAllocatedJobs/1007/LegStatusUpdate"],
			Sent(phone, "/LegStatusUpdate").Select(r => r.Split(' ')[0]));
		lock (phone.Server.State.Sync)
			Assert.True(phone.Server.State.Con(1001).Sender.IsArrived && phone.Server.State.Con(1007).Sender.IsArrived);
	}

	[Fact]
	public async Task Job42_PushInTheBackgroundNotifiesAndPopUpsShowOneAtATimeOnResume()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		await Allocate(phone, 1008);
		await Admin(phone, "messages", "{\"FleetId\":11,\"Message\":\"Call the office\"}");
		// The app goes to the background, so the pushes below must raise notifications instead of
		// showing pop-ups.
		phone.Do("home");
		phone.Do("push AddAllocation 1008");
		phone.Do("push AddDespatch 2");
		Assert.True(Reported(phone, "Notification shown: ALLOCATED JOB: Job 'CN00001008' has been allocated"));
		Assert.True(Reported(phone, "Notification shown: DESPATCH MESSAGE: Call the office"));
		phone.Do("resume");
		phone.Shows("== Acknowledge Jobs ==");
		phone.Device.TakeReports();
		// While the allocation pop-up stays unanswered, its sound is expected to repeat within 30
		// seconds.
		phone.Do("wait 30");
		Assert.Contains(phone.Device.TakeReports(), r => r.StartsWith("Sound played: allocated.wav"));
		// Back must not dismiss the pop-up; only Acknowledge moves on, to the despatch pop-up that
		// was queued behind it.
		phone.Do("back");
		phone.Shows("== Acknowledge Jobs ==");
		phone.Tap("button Acknowledge");
		phone.Shows("== New Despatch Message ==");
		phone.Tap("button Acknowledge");
		phone.Shows("== My PUD ==");
		phone.Device.TakeReports();
		// Once every pop-up is acknowledged, no sound may play for a further minute.
		phone.Do("wait 60");
		Assert.DoesNotContain(phone.Device.TakeReports(), r => r.StartsWith("Sound played"));
	}
}
