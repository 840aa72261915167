using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using AndroidX.Core.App;
using WelveRio.Misc;
using static WelveRio.Database;

namespace WelveRio;

[Activity(Label = "WelveRio", Icon = "@mipmap/appicon", Theme = "@style/Maui.SplashTheme", MainLauncher = true,
	LaunchMode = LaunchMode.SingleTop, AlwaysRetainTaskState = true, Exported = true,
	ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]

[IntentFilter(new[] { Android.Content.Intent.ActionView },
	Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
	DataScheme = "welverio")]

public class MainActivity : MauiAppCompatActivity
{
	private Task? _checkForHardwareScanner;

	protected override void OnCreate(Bundle? bundle)
	{
		// Window features must be requested before base.OnCreate sets the content.
		Window!.RequestFeature(WindowFeatures.ActionBar);
		base.OnCreate(bundle);
		StoreScreenSize();

		string? launchURL = null;

		var url = Intent?.Data;
		if (url != null)
		{
			launchURL = url.ToString();
		}

		// Requests notification permission, which Android 13 and later need before notifications
		// can be shown.
		ActivityCompat.RequestPermissions(this, new[] { "android.permission.POST_NOTIFICATIONS" }, 0);

		App.SetLaunchURL(launchURL);

		//This sets the status bar color, title bar is not used anymore setting title bar colors to black.
		Window.SetStatusBarColor(Android.Graphics.Color.Black);

		// Stored so OnStart does not begin a second detection while this one is still running.
		_checkForHardwareScanner = CheckForHardwareScannerAsync();
	}

	protected override void OnStart()
	{
		base.OnStart();

		if ((_checkForHardwareScanner == null) || _checkForHardwareScanner.IsCompleted)
		{
			_checkForHardwareScanner = CheckForHardwareScannerAsync();
		}
	}

	protected override void OnStop()
	{
		// OnStop releases the scanner, so OnStart detects it again once the earlier check has
		// completed.
		HelperFunctions.DisposeHardwareScanner(false);
		base.OnStop();
	}

	private async Task CheckForHardwareScannerAsync()
	{
		// Detection runs only while no scanner type is recorded. Once a type is set, including
		// ZXing, it is not run again.
		if (Database.Instance.ScannerType == HardwareScannerType.None)
		{
			// if we don't have a hardware scanner then default to ZXing scanner
			if (!await HelperFunctions.GetHardwareScannerAsync(this))
			{
				Database.Instance.ScannerType = HardwareScannerType.ZXing;
			}
		}
	}

	private void StoreScreenSize()
	{
		// Stores the screen size in device-independent units. For example, 1080 pixels at density
		// 2.625 gives 411.4.
		App.DisplayScreenWidth = (double)Resources!.DisplayMetrics!.WidthPixels / (double)Resources.DisplayMetrics.Density;
		App.DisplayScreenHeight = (double)Resources.DisplayMetrics.HeightPixels / (double)Resources.DisplayMetrics.Density;
		App.DisplayScaleFactor = Resources.DisplayMetrics.Density;
	}

	//prevent app from closing after logging in by pressing the back button
	public override void OnBackPressed()
	{
	}

	protected override void OnDestroy()
	{
		//final chance to remove the service even though unlikely to ever be called 
		App.StopGpsUpdaterServices();

		base.OnDestroy();
	}
}
