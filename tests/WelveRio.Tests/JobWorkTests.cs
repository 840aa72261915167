/*
 * Covers the My PUD list and the work on a single job: listing and refreshing, acknowledging
 * allocations, freight and site details, arriving, and completing through each completion step.
 * Each test logs a local driver in, taps through the screens and then reads the server's records,
 * allocations or consignments while holding its Sync lock. ArriveAndComplete confirms Arrive and
 * then Complete on the open job page, which is where every completion flow here begins. Updates
 * gathers the LegStatusUpdate uploads for one consignment in arrival order, so Last gives the most
 * recent status sent.
 */
using System.Globalization;
using VELVATRO.DTO;
using Xunit;

namespace WelveRio.Tests;

// Jobs 9-15: the job list, acknowledging, opening a job, arriving, completing with its steps, photos and readings.
public class JobWorkTests
{
	[Fact]
	public async Task Job09_MyPudListsTodaysJobsBeforeLaterDayOnesAndRefreshes()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		// Find returns the element number on screen, so a smaller number means a row higher in the
		// list: CN00001007 must be listed above CN00001006.
		Assert.True(phone.Find("CN00001007") < phone.Find("CN00001006"), phone.Screen);
		phone.Tap("refresh");
		phone.Shows("CN00001001");
		lock (phone.Server.State.Sync)
		{
			// The refresh adds the second GetJobList request, and every active allocation of fleet
			// 11 must by now have a received time.
			Assert.Equal(2, phone.Server.State.Requests.Count(r => r.Path.StartsWith("/api/FleetAllocatedJobs/GetJobList")));
			Assert.All(phone.Server.State.Allocations.Where(a => a.FleetId == 11 && a.Active), a => Assert.NotNull(a.ReceivedAt));
		}
	}

	[Fact]
	public async Task Job09_RefreshOfADeregisteredDeviceForcesLogout()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		using (var http = new HttpClient())
			(await http.PostAsync(phone.Server.BaseAddress + "_admin/devices/501/deregister", null)).EnsureSuccessStatusCode();
		phone.Tap("refresh");
		phone.Shows("Forced Logout");
		phone.Answer("OK");
		phone.Shows("== Driver Login ==");
		lock (phone.Server.State.Sync)
			Assert.Contains(phone.Server.State.Requests, r => r.Path.StartsWith("/api/DriverLogin/ForcedLogout"));
	}

	[Fact]
	public async Task Job10_AcknowledgeAllocatedThenUnallocatedJobs()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		// Acknowledging during login plays this sound, and every active allocation of fleet 11
		// must then carry an acknowledged time.
		Assert.Contains(phone.Device.Reports, r => r.StartsWith("Sound played: allocated.wav"));
		lock (phone.Server.State.Sync)
			Assert.All(phone.Server.State.Allocations.Where(a => a.FleetId == 11 && a.Active), a => Assert.NotNull(a.Acknowledged));

		using (var http = new HttpClient())
			(await http.PostAsync(phone.Server.BaseAddress + "_admin/unallocate?cid=1004&fleetId=11", null)).EnsureSuccessStatusCode();
		phone.Do("push DeleteAllocation 1004");
		phone.Shows("== Unallocated Jobs ==");
		Assert.Contains(phone.Device.Reports, r => r.StartsWith("Sound played: job_unallocated.mp3"));
		phone.Tap("button Acknowledge");
		phone.Shows("== My PUD ==");
		Assert.DoesNotContain("CN00001004", phone.Screen);
		lock (phone.Server.State.Sync)
			Assert.True(phone.Server.State.Allocations.Single(a => a.AllocationID == 5).Done);
	}

	[Fact]
	public async Task Job11_JobShowsFreightAndSitePalletBalancesGoWithTheCompletion()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("CN00001001");
		phone.Tap("Freight Summary");
		phone.Shows("== Freight Information ==");
		phone.Shows("20kgs");
		phone.Do("back");
		phone.Tap("Pickup From:");
		phone.Shows("Dock 3 at the rear");
		// Types 5 into the entry with an empty placeholder on the site page; that 5 comes back as
		// the single pallet balance's Chep balance in the last update.
		phone.Type("", "5");
		phone.Tap("button Done");
		ArriveAndComplete(phone);
		var update = Updates(phone, 1001).Last();
		Assert.Equal(5, Assert.Single(update.SenderReceiverPalletBalances).ChepBalance);
	}

	[Fact]
	public async Task Job12_ArriveMarksLegArrived()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		// Sets the device position before arriving, so the upload's latitude can be checked
		// against -27.40.
		phone.Do("gps -27.40 153.00");
		phone.Tap("CN00001001");
		phone.Tap("button Arrive");
		// Answering No to the first confirmation sends nothing; Single below proves that only the
		// Yes produced an update.
		phone.Answer("No");
		phone.Tap("button Arrive");
		phone.Answer("Yes");
		Assert.DoesNotContain("button Arrive", phone.Screen);
		phone.Shows("button Complete");
		var update = Assert.Single(Updates(phone, 1001));
		Assert.Equal((int)UpdateStatusType.ArrivedAtPickup, update.Status);
		Assert.Equal(-27.40, update.Position.Latitude);
		lock (phone.Server.State.Sync)
			Assert.True(phone.Server.State.Con(1001).Sender.IsArrived);
	}

	[Fact]
	public async Task Job13_DeliveryCompletesThroughEveryStep()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("CN00001004");
		ArriveAndComplete(phone);
		// Answering the $55.00 collection question is the first step of this delivery.
		phone.Shows("Have you collected $55.00");
		phone.Answer("Yes");
		phone.Tap("Hand Unloaded");
		phone.Tap("button Next");
		phone.Tap("button Next");
		// Next without a delivery code raises a warning, and No stays on the page so that a code
		// can be chosen.
		phone.Shows("You have not selected a Delivery Code");
		phone.Answer("No");
		phone.Tap("Delivered in good order");
		phone.Answer("Yes");
		phone.Tap("button Next");
		phone.Shows("Please enter the name of the signee");
		phone.Answer("OK");
		phone.Type("ENTER NAME OF SIGNEE", "Jane Smith");
		phone.Tap("button Next");
		phone.Tap("button Accept");
		// Accept without a signature is refused; the device's sign command supplies one.
		phone.Shows("No Signature");
		phone.Answer("OK");
		phone.Do("sign");
		phone.Tap("button Accept");
		phone.Answer("Yes");
		// The element just before the Done button must be tapped first; in Job14 the same move
		// enables a disabled Next.
		phone.Do("tap " + (phone.Find("button Done") - 1));
		phone.Tap("button Done");
		phone.Shows("== My PUD ==");
		Assert.DoesNotContain("CN00001004", phone.Screen);
		var update = Updates(phone, 1004).Last();
		Assert.Equal((int)UpdateStatusType.Completed__Delivery, update.Status);
		Assert.Equal("Jane Smith", update.SignedByName);
		Assert.False(string.IsNullOrEmpty(update.Signature));
		Assert.Equal(11, update.SelectedDelCodeID);
		Assert.True(update.CompletionOptions.HandUnloaded);
		lock (phone.Server.State.Sync)
		{
			Assert.True(phone.Server.State.Allocations.Single(a => a.AllocationID == 5).Done);
			// A PODImage upload for 1004 is expected alongside the completion update.
			Assert.Contains(phone.Server.State.Records, r => r.Kind == "PODImage" && r.ConsignmentId == 1004);
		}
	}

	[Fact]
	public async Task Job13_PickupCompletesAndADirectJobsDeliveryFollows()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("CN00001001");
		ArriveAndComplete(phone);
		phone.Shows("== My PUD ==");
		Assert.DoesNotContain("CN00001001", phone.Screen);
		phone.Tap("CN00001003");
		// CN00001003 completes its pickup and leaves the list; after a refresh it returns, and
		// Arrive now asks about the delivery.
		ArriveAndComplete(phone);
		Assert.DoesNotContain("CN00001003", phone.Screen);
		phone.Tap("refresh");
		phone.Tap("CN00001003");
		phone.Tap("button Arrive");
		phone.Shows("mark the Delivery at");
		Assert.Equal((int)UpdateStatusType.Completed__Pick_Up, Updates(phone, 1001).Last().Status);
	}

	[Fact]
	public async Task Job14_CustomPhotosUploadOneSetPerItemWithOrWithoutAFix()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("CN00001007");
		ArriveAndComplete(phone);
		phone.Shows("CN00001007 - 1 of 2");
		// Next stays disabled until the element before it is tapped for each item.
		phone.Shows("button Next (disabled)");
		phone.Do("tap " + (phone.Find("button Next") - 1));
		phone.Tap("button Next");
		phone.Shows("CN00001007 - 2 of 2");
		// The first item's photo is taken with no GPS fix and the second after one is set, so the
		// two uploads differ in Position.
		phone.Do("gps -27.40 153.00");
		phone.Do("tap " + (phone.Find("button Next") - 1));
		phone.Tap("button Done");
		phone.Shows("== My PUD ==");
		lock (phone.Server.State.Sync)
			Assert.Equal(new[] { "CN00001007_PUP_Load_Secured_1of2", "CN00001007_PUP_Load_Secured_2of2" },
				phone.Server.State.Con(1007).Attachments.Select(a => a.Name));
		// Uploads are read in request order: the first carries a null Position and the second a
		// latitude of -27.4.
		var uploads = phone.Requests().Where(r => r.Path == "/erp/consignments/1007/attachments").Select(r => r.Body).ToList();
		Assert.Contains("\"Position\":null", uploads[0]);
		Assert.Contains("\"Latitude\":-27.4", uploads[1]);
	}

	[Fact]
	public async Task Job15_MeterReadingAndFridgeTempGoWithTheCompletion()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("CN00001002");
		phone.Tap("toolbar icon F1BF");
		phone.Tap("Fridge Temp");
		// "4,5" with a comma is rejected with a validation error.
		phone.Type("0.0", "4,5");
		phone.Tap("toolbar OK");
		phone.Shows("Validation Error");
		phone.Answer("OK");
		// A phone with a comma for its decimal mark takes the same dotted text.
		var culture = CultureInfo.DefaultThreadCurrentCulture;
		// The default thread culture reaches threads that have no culture of their own. The
		// finally block restores it, so the next test (tests run one at a time) does not start in
		// German culture.
		CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
		try
		{
			phone.Type("0.0", "3.5");
			// Tapping the plus image switches the sign: the completion carries -3.5 for the 3.5
			// typed.
			phone.Tap("image plus_unchecked.png");
			phone.Tap("toolbar OK");
		}
		finally
		{
			CultureInfo.DefaultThreadCurrentCulture = culture;
		}
		ArriveAndComplete(phone);
		phone.Shows("== Meter Readings ==");
		// The meter reading page opens showing 3.5; the 5.2 typed over it is the single reading
		// value that is sent.
		phone.Shows("[Reading] = \"3.5\"");
		phone.Type("Reading", "5.2");
		phone.Tap("button Done");
		phone.Answer("Yes");
		phone.Tap("button Next");
		phone.Tap("Delivered in good order");
		phone.Answer("Yes");
		phone.Type("ENTER NAME OF SIGNEE", "Jane Smith");
		phone.Tap("button Next");
		phone.Do("sign");
		phone.Tap("button Accept");
		// Answering No to the final question still ends the job back on My PUD.
		phone.Answer("No");
		phone.Shows("== My PUD ==");
		var update = Updates(phone, 1002).Last();
		Assert.Equal(-3.5m, update.FridgeTemp);
		Assert.Equal(5.2m, Assert.Single(update.ProductReadingValues).ReadingValue);
	}

	static void ArriveAndComplete(Phone phone)
	{
		phone.Tap("button Arrive");
		phone.Answer("Yes");
		phone.Tap("button Complete");
		phone.Answer("Yes");
	}

	static List<LegStatusUpdate> Updates(Phone phone, int consignmentId)
	{
		// The cast throws if a LegStatusUpdate record holds data of another type, so a wrong
		// payload fails the test loudly.
		lock (phone.Server.State.Sync)
			return phone.Server.State.Records.Where(r => r.Kind == "LegStatusUpdate" && r.ConsignmentId == consignmentId).Select(r => (LegStatusUpdate)r.Data).ToList();
	}
}
