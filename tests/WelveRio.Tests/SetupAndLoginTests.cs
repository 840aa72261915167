/*
 * Drives a phone through first setup, login and vehicle choice, checking the text on screen after
 * each step and, in some tests, what the server recorded. Each test starts its own phone with
 * await using, so it is disposed when the test ends. With setUp: false the phone starts
 * unconfigured; the default StartAsync already reaches the login page, as Job02 checks.
 */
using Xunit;

namespace WelveRio.Tests;

// Jobs 1-4: setting the server up, logging in, choosing the vehicle.
public class SetupAndLoginTests
{
	[Fact]
	public async Task NewInstallShowsSetupPageWithItsAlert()
	{
		await using var phone = await Phone.StartAsync(setUp: false);
		phone.Shows("== About ==");
		phone.Shows("Destination URL not setup");
	}

	[Fact]
	public async Task Job01_SetupFromClipboardStoresTheServer()
	{
		await using var phone = await Phone.StartAsync(setUp: false);
		// The new-install alert has to be answered before the clipboard link can be used.
		phone.Answer("OK");
		phone.Do("clip " + phone.Server.SetupLink);
		phone.Tap("button Setup");
		phone.Shows(phone.Server.BaseAddress);
		// Confirms the server address that the setup link carried.
		phone.Answer("Yes");
		phone.Shows("== Driver Login ==");
		// A Settings request shows that the phone actually contacted the stored server after
		// setup.
		Assert.Contains(phone.Server.State.Requests, r => r.Path.StartsWith("/api/Settings"));
	}

	[Fact]
	public async Task Job01_GarbledSetupCodeIsRefused()
	{
		await using var phone = await Phone.StartAsync(setUp: false);
		phone.Answer("OK");
		phone.Do("clip welverio://setup/not-a-setup-code");
		phone.Tap("button Setup");
		phone.Shows("Invalid Setup Barcode");
	}

	[Fact]
	public async Task Job02_SetupLinkReachesLoginPage()
	{
		await using var phone = await Phone.StartAsync();
		phone.Shows("== Driver Login ==");
	}

	[Fact]
	public async Task Job03_LoginChecksPinFirstThenTheServerRefusesAWrongOne()
	{
		await using var phone = await Phone.StartAsync();
		// Tapping with no PIN is refused on the phone before any server call; the later wrong PIN
		// 0000 gets past that check, and the server refuses it.
		phone.Tap("button Log in");
		phone.Shows("Pin Required");
		phone.Answer("OK");
		phone.LogIn("1001", "0000");
		phone.Shows("Login Failure");
	}

	[Fact]
	public async Task Job03_LocationRefusedLeadsToThePermissionsPage()
	{
		await using var phone = await Phone.StartAsync(options: new() { DeniedPermissions = ["LocationAlways"] });
		phone.LogIn("1001", "1111");
		phone.Shows("Background GPS Tracking Declaration");
		phone.Answer("Accept");
		phone.Shows("Please ensure you have selected");
		// Cancel ends the page's wait for the permission and goes back, with no forced logout.
		phone.Tap("button Cancel");
		phone.Shows("== Driver Login ==");
		Thread.Sleep(1000); // the page polls the permission every half second
		// The one-second sleep covers two half-second polls, so a logout raised by a late poll
		// would already be on screen.
		Assert.DoesNotContain("Forced Logout", phone.Device.Screen());
	}

	[Fact]
	public async Task Job04_FleetLoginReachesMyPud()
	{
		await using var phone = await Phone.StartAsync();
		phone.LogIn("1001", "1111");
		phone.Shows("== Select Local Fleet ==");
		// An unknown code is tried first, so the not-found message is checked before the real
		// fleet T101.
		phone.Type("Fleet Code or Vehicle Rego", "NOPE");
		phone.Shows("Fleet Code Or Rego Not Found");
		phone.Answer("OK");
		phone.Type("Fleet Code or Vehicle Rego", "T101");
		phone.Tap("Tyres OK");
		phone.Tap("tap area");
		// The first Accept takes the checklist and the second takes the driver requirements; No
		// then declines the maintenance-issue question.
		phone.Tap("button Accept");
		phone.Tap("button Accept");
		phone.Answer("No");
		phone.Tap("button Acknowledge");
		phone.Shows("CN00001001");
		// The server session has to record fleet 11 for the code T101.
		Assert.Contains(phone.Server.State.Sessions, s => s.FleetId == 11);
	}
}
