/*
 * Covers scanning: freight labels on jobs, licence plates on freight lines, product edits, depot
 * scans and hardware scanners. The local StartAsync writes server login flags while holding the
 * Sync lock before logging in, so they are in place when the driver logs in. Tests type or scan
 * codes into entries and then check the server's request log through Sent. Sent joins the path and
 * body of each successful request under a path prefix into one string, which substring asserts
 * then search.
 */
using System.Text.RegularExpressions;
using WelveRio.Device;
using Xunit;

namespace WelveRio.Tests;

// Jobs 23-26, 30-32 and 43: freight barcodes, licence plates, depot scans and the scanner hardware.
public class ScanningTests
{
	/// <summary>A fresh phone logged in to My PUD after the server's login flags are changed.</summary>
	static async Task<Phone> StartAsync(DeviceOptions options = null, params (string Flag, object Value)[] flags)
	{
		var phone = await Phone.StartAsync(options: options);
		lock (phone.Server.State.Sync)
			foreach (var (flag, value) in flags)
				phone.Server.State.LoginDefaults[flag] = Newtonsoft.Json.Linq.JToken.FromObject(value);
		phone.LogInLocal();
		return phone;
	}

	/// <summary>
	/// Matches by path prefix and keeps only status 200; when nothing matches it returns an empty
	/// string, so any Contains on it fails.
	/// </summary>
	static string Sent(Phone phone, string path) =>
		string.Join("\n", phone.Requests().Where(r => r.Path.StartsWith(path) && r.Status == 200).Select(r => r.Path + " " + r.Body));

	/// <summary>Job page of CN00001001 (pickup) → its freight line's LPN page.</summary>
	static void OpenPickupLine(Phone phone)
	{
		phone.Tap("CN00001001");
		phone.Tap("Freight Summary");
		phone.Tap("1 - Main Depot");
	}

	static void CompletePickup(Phone phone)
	{
		phone.Tap("button Complete");
		phone.Answer("Yes");
	}

	[Fact]
	public async Task Job23_LabelsScannedAtCompletionAreSentAsPudScanData()
	{
		// With these two flags set before login, completing the pickup leads straight to the
		// Scanned Barcodes page.
		await using var phone = await StartAsync(null, ("PromptForJDBarcodeScanning", true), ("DefaultCustomPhotoRequirements", 0));
		phone.Tap("CN00001001");
		CompletePickup(phone);
		phone.Shows("== Scanned Barcodes ==");
		phone.Type("SCAN CONSIGNMENT LABEL", "CN00001001001002");
		phone.Type("SCAN CONSIGNMENT LABEL", "CN00001001002002");
		// CN00001001002002 is read as item 2 of 2 of CN00001001, the same split that ScanRules
		// checks.
		phone.Shows("CN00001001002002 | Item 2 of 2");
		phone.Tap("button Done");
		phone.Shows("2 of 2 items scanned");
		phone.Answer("Yes");
		var sent = Sent(phone, "/api/Freightscan/PUDScanData");
		// Each scanned label is sent with its item number, 1 and 2.
		Assert.Contains("\"Barcode\":\"CN00001001001002\",\"Item\":1", sent);
		Assert.Contains("\"Barcode\":\"CN00001001002002\",\"Item\":2", sent);
	}

	[Fact]
	public async Task ScanRules_LabelsParseBySeededFormatAndRepeatsOrOtherJobsAreRefused()
	{
		await using var phone = await StartAsync();
		// With the seeded format, a label splits into a 10-character consignment, a 3-digit item
		// and a 3-digit total: CN00001001002003 gives CN00001001, item 2 of 3.
		var label = new FreightLabel("CN00001001002003");
		Assert.Equal(("CN00001001", 2, 3), (label.ConsignmentNumber, label.ItemNumber, label.TotalItems));
		Assert.True(new FreightLabel("LP0001").IsLPN);
		// Text that does not fit the format stays whole as the consignment number, with item -1.
		Assert.Equal(("XY12345", -1), (new FreightLabel("XY12345").ConsignmentNumber, new FreightLabel("XY12345").ItemNumber));

		phone.Tap("CN00001001");
		phone.Tap("toolbar icon");
		phone.Tap("Scan Barcodes");
		phone.Type("SCAN CONSIGNMENT LABEL", "CN00001001001002");
		phone.Type("SCAN CONSIGNMENT LABEL", "CN00001001001002");
		phone.Shows("Already Scanned Barcode");
		phone.Answer("OK");
		// A label of another consignment is refused and must not appear in the screen text before
		// the first "+--".
		phone.Type("SCAN CONSIGNMENT LABEL", "CN00001002001002");
		phone.Shows("Invalid Barcode");
		Assert.DoesNotContain("CN00001002001002", phone.Screen.Split("+--")[0]);
	}

	[Fact]
	public async Task Job24_AppliedLpnTravelsInThePickupsCompletion()
	{
		await using var phone = await Phone.StartAsync();
		// Logs in as driver 1003 instead of the default local driver.
		phone.LogInLocal("1003", "4444");
		phone.Tap("CN00001001");
		phone.Tap("toolbar icon");
		phone.Tap("Apply LPN");
		phone.Type("LICENSE PLATE NUMBER", "XX123");
		phone.Shows("XX123 is not recognised as a valid barcode");
		phone.Answer("OK");
		phone.Type("LICENSE PLATE NUMBER", "LP9001");
		// Applying the same plate a second time is refused as already part of this consignment.
		phone.Type("LICENSE PLATE NUMBER", "LP9001");
		phone.Shows("already part of consignment: CN00001001");
		phone.Answer("OK");
		phone.Do("back");
		CompletePickup(phone);
		// The completion carries the plate both as a linked LPN added from the job and in the LPNs
		// list.
		Assert.Contains("\"LinkedLPNS\":[{\"AddedFromJob\":\"CN00001001\"", Sent(phone, "/api/FleetAllocatedJobs/1001/LegStatusUpdate"));
		Assert.Contains("\"LPNs\":[\"LP9001\"]", Sent(phone, "/api/FleetAllocatedJobs/1001/LegStatusUpdate"));
	}

	[Fact]
	public async Task Job25_LpnWithPalletAndTemperatureIsSentAndADeletedOneRemoved()
	{
		await using var phone = await StartAsync();
		OpenPickupLine(phone);
		phone.Type("ENTER LICENSE PLATE NUMBER", "LP7001");
		phone.Type("ENTER PALLET NUMBER", "P7");
		phone.Type("FROM TEMPERATURE", "3.5");
		phone.Type("TO TEMPERATURE", "4");
		phone.Tap("button Add Temp");
		phone.Tap("button Done");
		// The plate and its pallet are shown as 1 of 2, and the temperatures typed as 3.5 and 4
		// are sent as 3.5 and 4.0.
		phone.Shows("°c | LPN | 1 of 2: | LP7001 | Pallet: | P7");
		Assert.Contains("barcode=LP7001&palletNumber=P7", Sent(phone, "/api/FleetAllocatedJobs/ProcessProductReadingPacket"));
		Assert.Contains("\"FromTempValue\":3.5,\"ToTempValue\":4.0", Sent(phone, "/api/FleetAllocatedJobs/ProcessProductReadingPacket"));

		phone.Type("ENTER LICENSE PLATE NUMBER", "LP7002");
		phone.Type("ENTER PALLET NUMBER", "P8");
		phone.Tap("button Done");
		// Tapping the plate's row selects it for Delete; the deletion also calls the server with
		// that barcode.
		phone.Tap("LP7002");
		phone.Tap("button Delete");
		phone.Answer("Yes");
		Assert.DoesNotContain("LP7002", phone.Screen);
		Assert.Contains("barcode=LP7002", Sent(phone, "/api/FleetAllocatedJobs/DeleteLicensePlate"));
	}

	[Fact]
	public async Task LpnRules_PlatesOfOtherJobsOrNotOnADeliveryAreRefused()
	{
		await using var phone = await StartAsync();
		OpenPickupLine(phone);
		phone.Type("ENTER LICENSE PLATE NUMBER", "ZZ1");
		phone.Shows("ZZ1 is not recognised as a valid barcode");
		phone.Answer("OK");
		// LP0001 is refused because it is linked to another consignment.
		phone.Type("ENTER LICENSE PLATE NUMBER", "LP0001");
		phone.Shows("LP0001 is already used and linked to another consignment");
		phone.Answer("OK");
		// Three backs return to My PUD, so the delivery job CN00001002 can be opened.
		phone.Do("back");
		phone.Do("back");
		phone.Do("back");
		phone.Tap("CN00001002");
		phone.Tap("Freight Summary");
		phone.Tap("2 - Corner Store");
		// On a delivery, only plates already attached to the item are accepted, and deleting one
		// is refused.
		phone.Type("ENTER LICENSE PLATE NUMBER", "LP5555");
		phone.Shows("LP5555 does not match any license plates attached to this item");
		phone.Answer("OK");
		phone.Tap("LP0002");
		phone.Tap("button Delete");
		phone.Shows("LPNs cannot be deleted on Delivery jobs");
	}

	[Fact]
	public async Task Job26_ChangedProductTravelsInThePickupsCompletion()
	{
		await using var phone = await StartAsync(null, ("DefaultCustomPhotoRequirements", 0));
		OpenPickupLine(phone);
		phone.Tap("toolbar EDIT");
		// Each pick command targets the picker found by its option text and chooses index 0.
		phone.Do($"pick {phone.Find("0:Chilled")} 0");
		phone.Do($"pick {phone.Find("0:Dairy")} 0");
		phone.Tap("button Save");
		phone.Shows("of CHILLED (DAIRY)");
		phone.Do("back");
		phone.Do("back");
		CompletePickup(phone);
		// This extra Yes follows the completion confirmation before the update is checked.
		phone.Answer("Yes");
		Assert.Contains("\"DetailLineFreightProducts\":[{", Sent(phone, "/api/FleetAllocatedJobs/1001/LegStatusUpdate"));
		Assert.Contains("\"FreightProductID\":2", Sent(phone, "/api/FleetAllocatedJobs/1001/LegStatusUpdate"));
	}

	[Fact]
	public async Task Job30_LocalArrivedScanBooksTheItemIntoADock()
	{
		await using var phone = await StartAsync();
		phone.Tap("menu");
		phone.Tap("Local Arrived");
		// A dock scan before any freight label is refused.
		phone.Type("SCAN DOCK LOCATION", "DOCK01");
		phone.Shows("Please scan a freight label first");
		phone.Answer("OK");
		phone.Type("SCAN FREIGHT LABEL", "CN00001002001002");
		phone.Type("SCAN DOCK LOCATION", "DOCK01");
		phone.Shows("Item: | 1 | Dock: | DOCK01");
		Assert.Contains("\"Item\":1", Sent(phone, "/api/Freightscan/LocalArrivedScan"));
		// The label is sent once to the arrived scan with item 1 and once to book it into DOCK01.
		Assert.Contains("freightBarcode=CN00001002001002&locationId=1&locationCode=DOCK01", Sent(phone, "/api/SmartSCAN/Freight/Local/LocalArrivedIntoLocation"));
	}

	[Fact]
	public async Task Job31_RunsheetScanUpdatesTheCounterAndMissingItems()
	{
		await using var phone = await StartAsync();
		phone.Tap("menu");
		phone.Tap("Load Runsheet");
		phone.Shows("RS7001");
		// The loaded counter starts at 0 and goes to 1 after item 2 is scanned, leaving items 1
		// and 3 listed as missing.
		Assert.Matches(@"Items loaded:\n\[\d+\] label 0\n", phone.Screen);
		phone.Type("SCAN CONSIGNMENT LABEL", "CN00001002002002");
		Assert.Matches(@"Items loaded:\n\[\d+\] label 1\n", phone.Screen);
		Assert.Matches(@"-- CN00001002 --\n.*Item: \| 1\n.*Item: \| 3\n", phone.Screen);
		phone.Type("SCAN CONSIGNMENT LABEL", "CN00001003001001");
		// A label whose consignment is not on runsheet RS7001 is refused by name.
		phone.Shows("Consignment 'CN00001003' is not on runsheet RS7001");
	}

	[Fact]
	public async Task Job32_ConnoteSearchShowsWhereArrivedItemsAre()
	{
		await using var phone = await StartAsync();
		lock (phone.Server.State.Sync)
			phone.Server.State.ArrivedItems["CN00001002"] = new() { [1] = "DOCK02" };
		phone.Tap("menu");
		phone.Tap("Connote Search");
		// An empty scan is refused.
		phone.Type("SCAN CONSIGNMENT NO.", "");
		phone.Shows("No text found within barcode");
		phone.Answer("OK");
		phone.Type("SCAN CONSIGNMENT NO.", "CN00001002");
		phone.Shows("Location | DOCK02 | Items | 1");
		// After a search the entry is cleared for the next scan.
		phone.Shows("[SCAN CONSIGNMENT NO.] = \"\"");
	}

	[Theory]
	[InlineData("honeywell")]
	[InlineData("zebra")]
	[InlineData("urovo")]
	[InlineData("none")]
	public async Task Job43_HardwareOrCameraScanLandsInTheScanningPage(string scanner)
	{
		await using var phone = await StartAsync(new DeviceOptions { Scanner = scanner });
		phone.Tap("CN00001001");
		phone.Tap("toolbar icon");
		phone.Tap("Scan Barcodes");
		// With no hardware scanner, a home and resume come before the camera Scan button, and no
		// hardware notice may appear.
		if (scanner == "none")
		{
			phone.Do("home");
			phone.Do("resume");
			phone.Tap("button Scan");
			Assert.DoesNotContain("Hardware Detected", phone.Screen);
		}
		// In every case a scan must land on the Scanned Barcodes page as item 1 of 2.
		phone.Do("scan CN00001001001002");
		phone.Shows("== Scanned Barcodes ==");
		phone.Shows("CN00001001001002 | Item 1 of 2");
	}
}
