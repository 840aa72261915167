/*
 * Provides Android device details and services behind the IDevice interface: owner name, make,
 * model, OS, identifier, app version and build. It also reports network, GPS, Play Services and
 * battery optimisation status, and posts and clears local notifications. Several getters catch
 * exceptions and return a fallback value instead of throwing, so callers get a permissive answer
 * when a query fails.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Graphics;
using AndroidX.Core.App;
using Android.Locations;
using Android.Net;
using Android.Telephony;
using Application = Android.App.Application;
using Microsoft.AppCenter.Crashes;
using Environment = System.Environment;
using Microsoft.Maui.Graphics;
using static WelveRio.HelperFunctions;

using VELVATRO.DTO;
using Android.Media;
using System.Linq;
using static WelveRio.Database;
using Android.Gms.Common;

[assembly: Microsoft.Maui.Controls.Dependency(typeof(WelveRio.MauiDevice))]
[assembly: Microsoft.Maui.Controls.Dependency(typeof(WelveRio.HardwareScanner))]
[assembly: Microsoft.Maui.Controls.Dependency(typeof(WelveRio.PlatformService))]
[assembly: Microsoft.Maui.Controls.Dependency(typeof(WelveRio.ImageHandler))]

namespace WelveRio;

public class MauiDevice : IDevice
{
	/// <summary>
	/// DisplayLocalNotification and ClearPushNotifications share this ID, so each new notification
	/// replaces the last one and clearing removes it.
	/// </summary>
	private const int _NOTIFICATION_MANAGER_ID = 232;
	private const string _NOTIFICATION_CHANNEL_ID = "my_channel_id_01";

	#region IDevice Members

	/// <summary>
	/// Reads the global "device_name" setting.
	/// </summary>
	public string OwnerName => Settings.Global.GetString(Application.Context.ContentResolver, "device_name")!;

	public string DeviceMake => Android.OS.Build.Manufacturer;

	public string DeviceModel => Android.OS.Build.Model;

	public string DeviceOS => "Android Release " + Android.OS.Build.VERSION.Release;

	public DriverLoginRequest.OSType OSType => DriverLoginRequest.OSType.Android;

	/// <summary>
	/// On Android M and later this returns the secure Android ID. Earlier versions read the
	/// telephony device ID, and if that throws, the error is tracked and an empty string is
	/// returned.
	/// </summary>
	public string Identifier
	{
		get
		{
			string identifier;

			if (OperatingSystem.IsAndroidVersionAtLeast((int)Android.OS.BuildVersionCodes.M))
			{
				identifier = Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId)!;
			}
			else
			{
				var mTelephonyMgr = (TelephonyManager)Application.Context.GetSystemService(Android.Content.Context.TelephonyService)!;
				try
				{
					identifier = mTelephonyMgr.DeviceId!;
				}
				catch (Exception ex)
				{
					Crashes.TrackError(ex, CrashesExtra("Identifier. mTelephonyMgr.DeviceId"));
					identifier = string.Empty;
				}
			}

			return identifier;
		}
	}

	public PUDMessageInfo.UniqueIdType IdentifierType => PUDMessageInfo.UniqueIdType.Android;

	/// <summary>
	/// The package's VersionName, as opposed to the numeric code returned by Build.
	/// </summary>
	public string VersionNumber => Application.Context.PackageManager!.GetPackageInfo(Application.Context.PackageName!, 0)!.VersionName!;

	/// <summary>
	/// Uses LongVersionCode on Android P and later and the int VersionCode on earlier versions.
	/// </summary>
	[Obsolete]
	public string Build
	{
		get
		{
			if (OperatingSystem.IsAndroidVersionAtLeast((int)Android.OS.BuildVersionCodes.P))
			{
				return Application.Context.PackageManager!.GetPackageInfo(Application.Context.PackageName!, 0)!.LongVersionCode.ToString();
			}
			else
			{
				return Application.Context.PackageManager!.GetPackageInfo(Application.Context.PackageName!, 0)!.VersionCode.ToString();
			}
		}
	}

	public string ApplicationFolderPath => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

	/// <summary>
	/// Returns false when there is no active network, and true if the query throws, so a failed
	/// check counts as connected.
	/// </summary>
	public bool IsNetworkConnected
	{
		get
		{
			try
			{
				using var connectivityManager = (ConnectivityManager)Application.Context.GetSystemService(Android.Content.Context.ConnectivityService)!;
				using var activeConnection = connectivityManager.ActiveNetworkInfo;

				return (activeConnection != null) && connectivityManager.ActiveNetworkInfo.IsConnected;
			}
			catch (Exception ex)
			{
				Crashes.TrackError(ex, CrashesExtra("Droid.IsNetworkConnected"));
				return true;
			}
		}
	}

	/// <summary>
	/// Reports only whether the GPS provider is enabled, not whether location permission was
	/// granted.
	/// </summary>
	public bool IsGpsHardwareEnabled => (Application.Context.GetSystemService(Android.Content.Context.LocationService) as LocationManager)!.IsProviderEnabled(LocationManager.GpsProvider);

	public void ShowGpsSettings()
	{
		var intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
		// Needed because the activity is started from the application context rather than from an
		// activity.
		intent.AddFlags(ActivityFlags.NewTask);
		if ((int)Android.OS.Build.VERSION.SdkInt <= (int)BuildVersionCodes.LollipopMr1)
		{
			intent.AddFlags(ActivityFlags.NewTask);
		}

		Application.Context.StartActivity(intent);
	}

	/// <summary>
	/// The wake lock with AcquireCausesWakeup turns the screen on when acquired and is released
	/// straight away. Failures are logged, not thrown.
	/// </summary>
	public void TurnScreenOn()
	{
		try
		{
			using var powerManager = (PowerManager)Application.Context.GetSystemService(Android.Content.Context.PowerService)!;
			using PowerManager.WakeLock wakeLock = powerManager.NewWakeLock(
				WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup,
				"StackOverflow");

			wakeLock.Acquire();
			wakeLock.Release();
		}
		catch (Exception ex)
		{
			RestService.LogError(ex, GetCallerName());
		}
	}

	/// <summary>
	/// Wakes the screen, then posts a notification whose tap opens MainActivity. On Android O and
	/// later the channel is created on every call; older versions set priority and lights on the
	/// builder instead.
	/// </summary>
	public void DisplayLocalNotification(string title, string message, bool playSound = true)
	{
		TurnScreenOn();

		var intent = new Intent(Application.Context, typeof(MainActivity));
		intent.SetFlags(ActivityFlags.PreviousIsTop);
		intent.PutExtras(new Bundle());

		// Recent Android versions require an explicit mutability flag; UpdateCurrent keeps one
		// pending intent for request code 0 and refreshes its extras.
		var pendingIntentFlags = PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent;

		var pendingIntent = PendingIntent.GetActivity(Application.Context, 0, intent, pendingIntentFlags);

		var notificationManager = (NotificationManager)Application.Context.GetSystemService(Android.Content.Context.NotificationService)!;

		var builder = new NotificationCompat.Builder(Application.Context, _NOTIFICATION_CHANNEL_ID);

		if ((int)Android.OS.Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
		{
			var notificationChannel = new NotificationChannel(_NOTIFICATION_CHANNEL_ID, "My Notifications", NotificationImportance.Max)
			{
				Description = "WelveRio",
			};

			notificationChannel.EnableVibration(true);
			notificationChannel.EnableLights(true);
			notificationChannel.LightColor = Microsoft.Maui.Graphics.Colors.Red.ToInt();
			notificationManager.CreateNotificationChannel(notificationChannel);
		}
		else
		{
			builder.SetPriority(NotificationCompat.PriorityHigh);
			builder.SetLights(Microsoft.Maui.Graphics.Colors.Red.ToInt(), 1000, 1000);
		}

		builder.SetAutoCancel(true);
		// With playSound true the defaults are sound plus vibration; otherwise vibration only.
		builder.SetDefaults(playSound ? (int)(NotificationDefaults.Sound | NotificationDefaults.Vibrate) : (int)NotificationDefaults.Vibrate);
		builder.SetSmallIcon(Resource.Drawable.notification_icon_background);
		builder.SetContentTitle(title);
		builder.SetStyle(new NotificationCompat.BigTextStyle().BigText(message));
		builder.SetContentText(message);
		builder.SetContentIntent(pendingIntent);

		if (playSound)
		{
			builder.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification));
		}

		notificationManager.Notify(_NOTIFICATION_MANAGER_ID, builder.Build());
	}

	public void ClearPushNotifications()
	{
		using var notificationManager = (NotificationManager)Application.Context.GetSystemService(Android.Content.Context.NotificationService)!;
		notificationManager.Cancel(_NOTIFICATION_MANAGER_ID);
	}

	/// <summary>
	/// Returns an empty string when Play Services is available. Otherwise it returns a message
	/// beginning "Google Play Services.", using the service's own error text for resolvable errors.
	/// </summary>
	public string CheckPlayServicesAvailable
	{
		get
		{
			int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Application.Context);

			if (resultCode != ConnectionResult.Success)
			{
				string message = GoogleApiAvailability.Instance.IsUserResolvableError(resultCode)
					   ? GoogleApiAvailability.Instance.GetErrorString(resultCode)
					   : "This device is not supported";

				return $"Google Play Services. {message}";
			}

			return string.Empty;
		}
	}

	/// <summary>
	/// Returns true on versions before M and when the check throws, so only a confirmed false
	/// reports that optimisations apply.
	/// </summary>
	public bool IsIgnoringBatteryOptimizations
	{
		get
		{
			try
			{
				if (OperatingSystem.IsAndroidVersionAtLeast((int)Android.OS.BuildVersionCodes.M))
				{
					using var powerManager = (PowerManager)Application.Context.GetSystemService(Android.Content.Context.PowerService)!;
					return powerManager.IsIgnoringBatteryOptimizations("au.com.obdero.droid.WelveRio");
				}
			}
			catch (Exception ex)
			{
				RestService.LogError(ex, GetCallerName());
			}

			return true;
		}
	}

	#endregion
}
