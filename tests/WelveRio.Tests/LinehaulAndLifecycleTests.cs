/*
 * Exercises the linehaul driver's trip list and trip actions, plus two app lifecycle cases: going
 * to the background and changing the theme. LinehaulDriverAsync can seed server state while
 * holding its Sync lock before driver 2001 logs in, so the app's first trip fetch sees the seeded
 * state. The tests then read manifest 8001's status and the server's request log. Sent counts only
 * requests that returned 200, so a failed call never passes as sent.
 */
using Microsoft.Maui.Graphics;
using Obdero.ErpShared.Enums.Freight.Manifest;
using WelveRio.Device;
using WelveRio.ViewModels;
using Xunit;

namespace WelveRio.Tests;

// Jobs 27-29 (linehaul trips) and 44-45 (app lifecycle, theme).
public class LinehaulAndLifecycleTests
{
	/// <summary>Jo Linehaul (2001) skips the fleet page and lands on My Linehaul.</summary>
	static async Task<Phone> LinehaulDriverAsync(Action<WelveRio.Server.State> seed = null)
	{
		var phone = await Phone.StartAsync();
		if (seed != null)
			lock (phone.Server.State.Sync)
				seed(phone.Server.State);
		phone.LogIn("2001", "3333");
		phone.Tap("button Skip");
		phone.Shows("== My Linehaul ==");
		return phone;
	}

	/// <summary>
	/// Matches a substring anywhere in the path, so a query fragment such as
	/// linehaulManifestId=8001 matches as well.
	/// </summary>
	static bool Sent(Phone phone, string path) => phone.Requests().Any(r => r.Path.Contains(path) && r.Status == 200);

	static ManifestStatusCode Status(Phone phone)
	{
		// Single throws if manifest 8001 is missing or appears twice.
		lock (phone.Server.State.Sync)
			return phone.Server.State.Manifests.Single(m => m.ManifestId == 8001).ManifestStatus;
	}

	[Fact]
	public async Task Job27_TripListAndTripDetail()
	{
		await using var phone = await LinehaulDriverAsync();
		phone.Shows("swipe Commence Trip");
		phone.Tap("row: LH8001");
		phone.Shows("Pickups & Deliveries");
		phone.Shows("Pickup | CN00001008 | Acme Warehouse");
		phone.Shows("Delivery | CN00001009 | Sydney Depot");
		phone.Shows("button Commence Trip");
		Assert.True(Sent(phone, "/erp/linehaul-manifests/for-driver?driverId=2001"));
	}

	[Fact]
	public async Task Job27_RefreshFailureIsReported()
	{
		await using var phone = await LinehaulDriverAsync();
		lock (phone.Server.State.Sync)
			phone.Server.State.ErpTokens.Clear();
		phone.Tap("refresh");
		phone.Shows("An error occurred refreshing Linehaul Jobs");
	}

	[Fact]
	public async Task Job28_CommenceTripDepartsAndMyPudShowsTheTripsJobs()
	{
		await using var phone = await LinehaulDriverAsync();
		phone.Tap("row: LH8001");
		phone.Tap("button Commence Trip");
		phone.Answer("Yes");
		phone.Type("Odometer", "123456");
		phone.Tap("Coupling checked");
		phone.Tap("tap area");
		phone.Tap("button Accept");
		phone.Answer("No");
		phone.Shows("Are you departing now?");
		phone.Answer("Yes");
		phone.Shows("swipe Arrive");
		Assert.Equal(ManifestStatusCode.Departed, Status(phone));
		// Departing goes with three further calls: fleet allocation for device 501, the odometer
		// typed, and the checklist.
		Assert.True(Sent(phone, "/erp/devices/501/fleet-allocation"));
		Assert.True(Sent(phone, "/api/Workshop/VehicleOdometer?odometer=123456"));
		Assert.True(Sent(phone, "/erp/linehaul-manifests/8001/driver-checklist/login"));
		phone.Tap("menu");
		phone.Tap("row: My PUD");
		// My PUD now lists the trip's pickup marked (LH), fetched with the manifest id in the
		// query.
		phone.Shows("CN00001008 | (LH)");
		Assert.True(Sent(phone, "linehaulManifestId=8001"));
	}

	[Fact]
	public async Task Job28_NoAtTheConfirmOrBackFromAStepLeavesTheTrip()
	{
		await using var phone = await LinehaulDriverAsync();
		// No at the swipe leaves the trip alone; Yes opens the odometer step, and going back from
		// that step returns to the list with the status still Confirmed and no depart call.
		phone.Tap("swipe Commence Trip");
		phone.Answer("No");
		phone.Tap("swipe Commence Trip");
		phone.Answer("Yes");
		phone.Shows("== Odometer Entry ==");
		phone.Do("back");
		phone.Shows("swipe Commence Trip");
		Assert.Equal(ManifestStatusCode.Confirmed, Status(phone));
		Assert.False(Sent(phone, "/depart"));
	}

	[Fact]
	public async Task Job29_ArriveFromTheDetailMarksTheManifestArrived()
	{
		// Seeds the manifest as Departed, so the list offers Arrive straight away.
		await using var phone = await LinehaulDriverAsync(s => s.Manifests.Single(m => m.ManifestId == 8001).ManifestStatus = ManifestStatusCode.Departed);
		phone.Tap("swipe Arrive");
		// No at the swipe keeps the manifest Departed.
		phone.Answer("No");
		Assert.Equal(ManifestStatusCode.Departed, Status(phone));
		phone.Tap("row: LH8001");
		phone.Tap("button Arrived");
		phone.Shows("Please ensure you have completed ALL Pickups and Deliveries first.");
		phone.Answer("Yes");
		// After arriving, the screen shows neither a back link nor the Arrive swipe.
		Assert.DoesNotContain("(< back)", phone.Screen);
		Assert.DoesNotContain("swipe Arrive", phone.Screen);
		Assert.Equal(ManifestStatusCode.Arrived, Status(phone));
	}

	[Fact]
	public async Task Job44_HomeAndResumeReportPresenceAndReEnableTheScanner()
	{
		await using var phone = await Phone.StartAsync(options: new DeviceOptions { Scanner = "honeywell" });
		phone.LogInLocal();
		phone.Tap("menu");
		phone.Tap("row: Local Arrived");
		phone.Do("home");
		// While the app is in the background, a hardware scan leaves the field empty; after
		// resume, the same scan fills it.
		phone.Do("scan CN00001001");
		phone.Shows("[SCAN FREIGHT LABEL] = \"\"");
		Assert.True(Sent(phone, "/api/DeviceHeartbeatController/DriverInBackground"));
		phone.Do("resume");
		phone.Do("scan CN00001001");
		phone.Shows("[SCAN FREIGHT LABEL] = \"CN00001001\"");
		Assert.True(Sent(phone, "/api/DeviceHeartbeatController/DriverInForeground"));
	}

	[Fact]
	public async Task Job45_ThemeChangeRecoloursMyPudWithoutLeavingIt()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		// Reads the colour straight from the view model behind the page on show, which Shown finds
		// through its flyout, navigation and tabbed wrappers.
		Color JobColour() => ((AllocatedJobsViewModel)Shown(Application.Current.Windows[0].Page).BindingContext)
			.SummaryAllocatedJobs.Single(j => j.JobNo == "CN00001001").DefaultColour;
		Assert.Equal(Colors.Black, JobColour());
		// The theme switch must keep My PUD showing while it recolours the job, from Black to
		// WhiteSmoke and back.
		phone.Do("theme dark");
		phone.Shows("== My PUD ==");
		phone.Shows("CN00001001");
		Assert.Equal(Colors.WhiteSmoke, JobColour());
		phone.Do("theme light");
		Assert.Equal(Colors.Black, JobColour());
	}

	/// <summary>
	/// Unwraps containers recursively down to the visible page; any other page is returned as it
	/// is.
	/// </summary>
	static Page Shown(Page page) => page switch
	{
		FlyoutPage f => Shown(f.Detail),
		NavigationPage n => Shown(n.CurrentPage),
		TabbedPage t => Shown(t.CurrentPage),
		_ => page,
	};
}
