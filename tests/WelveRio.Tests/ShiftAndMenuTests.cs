/*
 * Covers each step after login, from a clean login (step by step or through LogInLocal) through
 * menus and dialogs, checking both the screen and the server. Sent searches the requests the phone
 * made for a path prefix. OpenMenuItem opens the side menu before tapping a row, so each menu move
 * costs two taps. Server collections such as Sessions, Issues, Records and Devices are read under
 * the State.Sync lock, as they are shared with the running server.
 */
using WelveRio.Server;
using Xunit;

namespace WelveRio.Tests;

// Jobs 5-8 and 33-36: start-of-shift steps, workshop issues, post-login sync, the main menu, break, depot
// arrival, the location map and logging out.
public class ShiftAndMenuTests
{
	/// <summary>
	/// Matches on the start of the path, so any further query text is allowed; for example, the
	/// odometer check for "odometer=123456" passes whether the request carried 123456 or 123456789.
	/// </summary>
	static bool Sent(Phone phone, string pathStart) => phone.Requests().Any(r => r.Path.StartsWith(pathStart));

	static void OpenMenuItem(Phone phone, string item)
	{
		phone.Tap("menu");
		phone.Tap("row: " + item);
	}

	[Fact]
	public async Task Job05_LinehaulFleetLoginTakesTheOdometerFirst()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogIn("1001", "1111");
		phone.Type("Fleet Code or Vehicle Rego", "LH01");
		phone.Shows("== Odometer Entry ==");
		phone.Tap("button Ok");
		phone.Shows("Odometer value required");
		phone.Answer("OK");
		// Tapping Ok with no value first raises the required-value message; the typed value then
		// leads on to the requirements page.
		phone.Type("Odometer", "123456789");
		phone.Shows("== Driver Requirements ==");
		phone.Shows("Forklift licence");
		phone.Tap("button Accept");
		phone.Shows("Are there any maintenance issues");
		Assert.True(Sent(phone, "/api/Workshop/VehicleOdometer?odometer=123456"));
	}

	[Fact]
	public async Task Job05_LoginChecklistNeedsEveryItemThenTheStatement()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogIn("1001", "1111");
		phone.Type("Fleet Code or Vehicle Rego", "T101");
		// Accept with nothing ticked fails on the checklist items. After Tyres OK it fails on the
		// statement, and only after the tap area is also selected does it move on.
		phone.Tap("button Accept");
		phone.Shows("all check list items have been selected");
		phone.Answer("OK");
		phone.Tap("Tyres OK");
		phone.Tap("button Accept");
		phone.Shows("acceptance statement has been selected");
		phone.Answer("OK");
		phone.Tap("tap area");
		phone.Tap("button Accept");
		phone.Shows("== Driver Requirements ==");
		// The checklist posted to the server must carry at least one item marked Selected.
		Assert.Contains(phone.Requests(), r => r.Path == "/erp/runsheets/7001/driver-checklist/login" && r.Body.Contains("\"Selected\":true"));
	}

	[Fact]
	public async Task Job06_IssueReportedAtLoginReachesTheWorkshopWithItsPhoto()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogIn("1001", "1111");
		phone.Type("Fleet Code or Vehicle Rego", "T101");
		phone.Tap("Tyres OK");
		phone.Tap("tap area");
		phone.Tap("button Accept");
		phone.Tap("button Accept");
		// Report, instead of No, opens the issue form from the maintenance question.
		phone.Answer("Report");
		phone.Shows("== Report Issue ==");
		phone.Tap("button Search");
		phone.Tap("row: Brakes - Front");
		phone.Type("Enter a description of the issue", "Brake squeal");
		// Ticking this box makes the defect number required, so the first Save is refused until
		// D42 is typed.
		phone.Tap("checkbox_unchecked");
		phone.Tap("button Save");
		phone.Shows("Please enter the defect number");
		phone.Answer("OK");
		phone.Type("Defect Number", "D42");
		// The photo is taken before the final Save, so the stored issue must hold exactly one
		// image with non-empty encoded data.
		phone.Tap("button Photo");
		phone.Tap("button Save");
		Assert.DoesNotContain("== Report Issue ==", phone.Screen);
		lock (phone.Server.State.Sync)
		{
			var issue = Assert.Single(phone.Server.State.Issues.Values);
			Assert.Equal((7001, 11, "D42", "Brake squeal"), (issue.Report.AssetId, issue.Report.SubsectionId, issue.Report.DefectNumber, issue.Report.Description));
			Assert.NotEmpty(Assert.Single(issue.Images).EncodedImage);
		}
	}

	[Fact]
	public async Task Job06_IssueFromTheMenuChecksTheAssetFirst()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		OpenMenuItem(phone, "Report Issue");
		// An empty search and an unknown asset are each refused with their own message before
		// ABC123 finds T101.
		phone.Type("Asset No/Rego", "");
		phone.Shows("Please enter an Asset or Rego number to search");
		phone.Answer("OK");
		phone.Type("Asset No/Rego", "NOPE");
		phone.Shows("Asset 'NOPE' not found");
		phone.Answer("OK");
		phone.Type("Asset No/Rego", "ABC123");
		phone.Shows("link T101 [ABC123]");
		// Once the asset is found, the search box is replaced by the section search.
		Assert.DoesNotContain("Asset No/Rego", phone.Screen);
		phone.Type("Search for sections or sub-sections", "Fro");
		phone.Tap("row: Brakes - Front");
		// Find returns the position of the Medium label; tapping one position earlier hits the
		// control just before it, which must set the Medium flag checked at the end.
		phone.Do($"tap {phone.Find("label Medium") - 1}");
		phone.Tap("button Save");
		phone.Shows("== My PUD ==");
		lock (phone.Server.State.Sync)
			Assert.True(Assert.Single(phone.Server.State.Issues.Values).Report.Medium);
	}

	[Fact]
	public async Task Job07_LoginSyncsListsAndRegistersTheDevice()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		// Each listed path must have been sent at least once by the end of the login sync.
		foreach (var path in new[] { "/api/TextMessages/CannedMessagesList", "/api/DataLists/FutileReasonsList", "/api/DataLists/DeliveryCodesList",
			"/api/DataLists/NotifyReasonsList", "/api/DataLists/FreightProducts", "/api/DataLists/FSBarcodeFormats", "/api/DataLists/DockLocationsList",
			"/api/Geofences/SyncBranchFences", "/erp/driver-custom-photo-requirements", "/api/DriverLogin/UpdateGcmToken",
			"/api/DeviceApplicationLogs/LogInformation?message=Device+Details", "/api/DeviceHeartbeatController/DriverLogin" })
			Assert.True(Sent(phone, path), path + " was not sent");
		// Device 501 must have been registered with a push token starting "fcm-".
		lock (phone.Server.State.Sync)
			Assert.StartsWith("fcm-", phone.Server.State.Devices.Single(d => d.MobilityDeviceId == 501).PushToken);
	}

	[Fact]
	public async Task Job08_MenuShowsTheDriverAndTheNetworkState()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("menu");
		phone.Shows("Alex Local (1001)");
		phone.Shows("T101 (ABC123)");
		phone.Tap("row: Messages");
		phone.Shows("== Messages ==");
		phone.Tap("button image online.png");
		phone.Shows("Device Online since");
		phone.Answer("Ok");
		// Taking the network off must change the banner and the status icon; putting it back on
		// restores the Online banner.
		phone.Do("net off");
		phone.Shows("Network Offline");
		phone.Tap("button image offline.png");
		phone.Shows("Device Offline since");
		phone.Answer("Ok");
		phone.Do("net on");
		phone.Shows("Network Online");
	}

	[Fact]
	public async Task Job33_BreakSwitchTellsTheServer()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("menu");
		// Tapping the switch while it shows off puts the driver on break, and tapping it again
		// takes them off break; both heartbeat calls must have been sent.
		phone.Tap("switch off");
		lock (phone.Server.State.Sync)
			Assert.True(phone.Server.State.Sessions.Last().OnBreak);
		phone.Tap("switch on");
		Assert.True(Sent(phone, "/api/DeviceHeartbeatController/DriverOnBreak"));
		Assert.True(Sent(phone, "/api/DeviceHeartbeatController/DriverOffBreak"));
		lock (phone.Server.State.Sync)
			Assert.False(phone.Server.State.Sessions.Last().OnBreak);
	}

	[Fact]
	public async Task Job34_ArrivedAtDepotNotifiesOperations()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		OpenMenuItem(phone, "Arrived At Depot");
		phone.Shows("Operations has been notified that you have arrived");
		lock (phone.Server.State.Sync)
			Assert.Contains(phone.Server.State.Records, r => r.Kind == "ArrivedAtDepot" && r.DriverId == 1001);
	}

	[Fact]
	public async Task Job35_LocationMapMovesToTheGpsFix()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		OpenMenuItem(phone, "Location");
		// No GPS fix exists yet, so the map page reports that it has none.
		phone.Shows("Current location not found");
		phone.Answer("OK");
		phone.Do("gps -27.45 153.01");
		// Leaving for My PUD and opening Location again reloads the map, now centred on the fix.
		OpenMenuItem(phone, "My PUD");
		OpenMenuItem(phone, "Location");
		phone.Shows("== Current Location ==");
		Assert.Contains("WebView: moveToLocation(map, -27.45, 153.01, 14, true);", phone.Device.Reports);
	}

	[Fact]
	public async Task Job36_LogoutTakesTheChecklistThenEndsTheSession()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		OpenMenuItem(phone, "Logout");
		// No cancels the logout and leaves the driver on My PUD.
		phone.Answer("No");
		phone.Shows("== My PUD ==");
		OpenMenuItem(phone, "Logout");
		phone.Answer("Yes");
		phone.Shows("== Logout Driver Check List ==");
		phone.Tap("button Accept");
		phone.Shows("all check list items have been selected");
		phone.Answer("OK");
		phone.Tap("Cab clean");
		phone.Tap("button Accept");
		phone.Shows("== Driver Login ==");
		Assert.True(Sent(phone, "/erp/runsheets/7001/driver-checklist/logout"));
		// The logout sends the login code and PIN, and the server must then mark the last session
		// inactive.
		Assert.True(Sent(phone, "/api/DriverLogin/Logout?loginCode=1001&loginPin=1111"));
		Assert.True(Sent(phone, "/api/DeviceHeartbeatController/DriverLogout"));
		lock (phone.Server.State.Sync)
			Assert.False(phone.Server.State.Sessions.Last().Active);
	}
}
