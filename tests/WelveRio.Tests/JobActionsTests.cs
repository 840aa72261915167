/*
 * Drives the app through the Phone harness for job actions taken from a job page, a freight line,
 * the Messages page or the Multi-Select tab, then checks both the screen and what the server
 * recorded. Each test starts its own server and install and logs a local driver into My PUD. It
 * taps and answers its way through a flow, then reads server state while holding the Sync lock,
 * usually through Records. Expected values are ordered lists of consignment ids, so the asserts
 * also check the order in which the uploads reached the server.
 */
using System.Text;
using WelveRio.Device;
using Xunit;

namespace WelveRio.Tests;

// Jobs 16-22: futile jobs and lines, notify, ad-hoc photos, driver and despatch messages, several jobs at once.
public class JobActionsTests
{
	/// <summary>
	/// Text of the toolbar element that opens a job's action menu; the rows tapped after it
	/// (Futile, Arrive, Notify, Scan Barcodes, Complete) are entries of that menu.
	/// </summary>
	private const string JobMenu = "toolbar icon F1BF";

	/// <summary>
	/// Copies the matching records while holding the server's Sync lock, so the caller can
	/// enumerate the list after the lock is released even if the server adds more. Records come
	/// back in the order they were recorded, and the list is empty when none of that kind arrived.
	/// </summary>
	private static List<Server.Record> Records(Phone phone, string kind)
	{
		lock (phone.Server.State.Sync)
			return phone.Server.State.Records.Where(r => r.Kind == kind).ToList();
	}

	/// <summary>Ticks a job on the Multi-Select tab: its check box is the element after its row.</summary>
	private static void Tick(Phone phone, string jobNo) => phone.Do($"tap {phone.Find(jobNo) + 1}");

	[Fact]
	public async Task Job16_FutileWithReturnOptionAddsReturnLegElseRemovesJob()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		// CN00001002 is futiled from its own page, and answering Yes to the return question leads
		// to a Return To Sender screen.
		phone.Tap("CN00001002");
		phone.Tap("button Futile");
		phone.Tap("Receiver refused");
		phone.Answer("Yes");
		phone.Shows("Return To Sender:");
		phone.Do("back");
		// CN00001004 is futiled from the job menu instead and drops off My PUD, so the two Futile
		// records are expected as 1002 then 1004.
		phone.Tap("CN00001004");
		phone.Tap(JobMenu);
		phone.Tap("row: Futile");
		phone.Tap("Business closed");
		phone.Answer("Yes");
		phone.Shows("== My PUD ==");
		Assert.DoesNotContain("CN00001004", phone.Screen);
		Assert.Equal(new int?[] { 1002, 1004 }, Records(phone, "Futile").Select(r => r.ConsignmentId));
	}

	[Fact]
	public async Task Job17_SelectedFreightLineIsMarkedFutile()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("CN00001005");
		phone.Tap("Freight Summary");
		phone.Tap("toolbar icon F131");
		phone.Tap("button Futile");
		// Futile with no detail line ticked is refused first; the reason list appears only after
		// the line's check box is ticked.
		phone.Shows("No detail lines have been selected");
		phone.Answer("OK");
		phone.Tap("checkbox_unchecked");
		phone.Tap("button Futile");
		phone.Tap("Sender has no stock");
		phone.Answer("Yes");
		phone.Shows("CN00001005");
		// Afterwards the single detail line of consignment 1005 must carry delivery code 4; Single
		// fails if the consignment or its line is missing or appears twice.
		lock (phone.Server.State.Sync)
			Assert.Equal(4, phone.Server.State.Consignments.Single(c => c.ConsignmentID == 1005).JobDetailLines.Single().deliveryCodeId);
	}

	[Fact]
	public async Task Job18_NotifyReasonIsSentForTheJob()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("CN00001005");
		phone.Tap("button Notify");
		phone.Tap("Cannot access site");
		// Waiting for the job page's Notify button again confirms that the reason list has closed
		// before the record is read.
		phone.Shows("button Notify");
		var notify = Assert.Single(Records(phone, "Notify"));
		// The record's Data must be the chosen reason as text; "as string" gives null for any
		// other type, so the comparison fails.
		Assert.Equal((1005, "Cannot access site"), (notify.ConsignmentId, notify.Data as string));
	}

	[Fact]
	public async Task Job19_AdHocPhotoIsSentForTheJob()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("CN00001005");
		phone.Tap("button Photo");
		// The photo upload shows nothing to wait for on screen, so a device wait runs before the
		// single Image record is checked.
		phone.Do("wait 1");
		Assert.Equal(1005, Assert.Single(Records(phone, "Image")).ConsignmentId);
	}

	[Fact]
	public async Task Job19_DeniedCameraIsExplained()
	{
		// With camera permission denied, the Photo button shows an explanation and uploads no
		// image.
		await using var phone = await Phone.StartAsync(options: new DeviceOptions { DeniedPermissions = ["Camera"] });
		phone.LogInLocal();
		phone.Tap("CN00001005");
		phone.Tap("button Photo");
		phone.Shows("Camera Denied");
		Assert.Empty(Records(phone, "Image"));
	}

	[Fact]
	public async Task Job20_FreeCannedAndJobMessagesReachDespatch()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("menu");
		phone.Tap("row: Messages");
		phone.Tap("toolbar Create");
		phone.Tap("button Send");
		// Send with an empty message is refused, and nothing is sent.
		phone.Shows("Invalid Driver Message");
		phone.Answer("OK");
		phone.Tap("toolbar icon F175");
		phone.Answer("Running 15 minutes late");
		phone.Tap("button Send");
		phone.Shows("== Messages ==");
		phone.Shows("Running 15 minutes late");
		phone.Tap("menu");
		phone.Tap("row: My PUD");
		phone.Tap("CN00001005");
		phone.Tap("button Message");
		phone.Type("Type or select a Canned Message...", "Gate locked, waiting");
		phone.Tap("button Send");
		lock (phone.Server.State.Sync)
		{
			// Messages with an empty From are the ones the driver sent. Each is paired with its
			// consignment ids joined by commas, so the canned message from the Messages page has
			// "" and the job message has "1005".
			var sent = phone.Server.State.Messages.Where(m => m.Message.From == "").Select(m => (m.Message.Message, string.Join(",", m.ConsignmentIds)));
			Assert.Equal(new[] { ("Running 15 minutes late", ""), ("Gate locked, waiting", "1005") }, sent);
		}
	}

	[Fact]
	public async Task Job21_DespatchMessagesFromLoginAndPushAreAcknowledgedAndAnswered()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("menu");
		phone.Tap("row: Messages");
		phone.Shows("Despatch | @");
		// A message page opened and left pauses the pop-up queue only while it shows.
		phone.Tap("toolbar Create");
		phone.Do("back");
		using (var http = new HttpClient())
			await http.PostAsync(phone.Server.BaseAddress + "_admin/messages", new StringContent("{\"FleetId\":11,\"Message\":\"Collect extra pallet\"}", Encoding.UTF8, "application/json"));
		phone.Do("push AddDespatch 2");
		// The page shows the oldest unread message: the one F1 fetched at login (its own page is not queued during login).
		phone.Shows("== New Despatch Message ==");
		phone.Shows("Please call the depot");
		phone.Tap("button Reply");
		phone.Type("Type or select a Canned Message...", "Will do");
		phone.Tap("button Send");
		lock (phone.Server.State.Sync)
		{
			var messages = phone.Server.State.Messages.Select(m => m.Message).ToList();
			// messages[0], fetched at login, must be read and received, and messages[1], posted
			// above, must be received. messages[2] is the driver's reply, which carries an empty
			// From.
			Assert.True(messages[0].IsRead && messages[0].RcvdAt != null && messages[1].RcvdAt != null);
			Assert.Equal(("", "Will do"), (messages[2].From, messages[2].Message));
		}
	}

	[Fact]
	public async Task Job22_MultiSelectArrivesNotifiesAndScansSeveralJobs()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("tab Multi-Select");
		// Tick relies on each job's check box being the element right after its row.
		Tick(phone, "CN00001001");
		Tick(phone, "CN00001002");
		phone.Tap(JobMenu);
		phone.Tap("row: Arrive");
		phone.Answer("Yes");
		phone.Tap(JobMenu);
		phone.Tap("row: Notify");
		phone.Tap("Cannot access site");
		phone.Tap(JobMenu);
		phone.Tap("row: Scan Barcodes");
		phone.Shows("== Scanned Barcodes ==");
		// Arrive and Notify each upload one record per ticked job, in the order 1001 then 1002.
		Assert.Equal(new int?[] { 1001, 1002 }, Records(phone, "LegStatusUpdate").Select(r => r.ConsignmentId));
		Assert.Equal(new int?[] { 1001, 1002 }, Records(phone, "Notify").Select(r => r.ConsignmentId));
	}

	[Fact]
	public async Task Job22_ActionsNeedASelectionAndOneDebtorsCustomCodes()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogInLocal();
		phone.Tap("tab Multi-Select");
		phone.Tap(JobMenu);
		// The job menu is refused while no job is ticked.
		phone.Shows("Please select at least one job to apply an action on");
		phone.Answer("OK");
		Tick(phone, "CN00001004");
		Tick(phone, "CN00001005");
		phone.Tap(JobMenu);
		phone.Tap("row: Complete");
		// Two confirmations are answered here, and the refusal comes at the first step's Next.
		phone.Answer("Yes");
		phone.Answer("Yes");
		phone.Tap("button Next");
		phone.Shows("Cannot complete multiple deliveries");
	}
}
