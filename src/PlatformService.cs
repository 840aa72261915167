/*
 * Handles location permission and the background GPS service on Android.
 * RequestLocationPermissionsAsync shows a declaration alert, then either opens the app settings
 * screen (Android 11 and later) or requests always-on location repeatedly. StartGpsUpdater builds
 * the start and stop intents on its first call and reuses them afterwards; StopGpsUpdater does
 * nothing until they exist. Exceptions from the service calls are logged rather than thrown.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using AndroidApplication = Android.App.Application;
using WelveRio.Messages;
using WelveRio.Services;
using static WelveRio.HelperFunctions;

[assembly: Microsoft.Maui.Controls.Dependency(typeof(WelveRio.PlatformService))]

namespace WelveRio;

public class PlatformService : IServices
{
	private Intent? _startGPSForegroundService, _stopGPSForegroundService;

	public async Task<CheckPermissionsStatusResult> RequestLocationPermissionsAsync()
	{
		var permissionStatus = CheckPermissionsStatusResult.Unknown;
		var lineFeed = Environment.NewLine;
		var androidNoteExtra = "";
		// Compares the MAUI device version with 11.0, so 11 and every later version take the
		// settings screen path.
		var isAndroid11OrNewer = DeviceInfo.Version.CompareTo(new Version("11.0")) >= 0;
		if (isAndroid11OrNewer)
		{
			androidNoteExtra = $"{lineFeed}{lineFeed}For this version of Android, you need to select 'Allow all the time' under Location Permissions in the App Settings.";
		}
		// Choosing "Exit" skips all permission requests and returns Denied.
		if (await Microsoft.Maui.Controls.Application.Current!.MainPage!.DisplayAlert("Background GPS Tracking Declaration",
			$"This app collects location data to enable your chosen Transport Carrier to do the following even when the app is closed or not in use: {lineFeed}{lineFeed}" +
			$"- Display your current location within system mapping functions. {lineFeed}" +
			$"- View and track routes and locations historically. {lineFeed}" +
			$"- Reverse Geo-code locations when arriving and completing allocated work.{androidNoteExtra}",
			"Accept", "Exit"))
		{
			if (isAndroid11OrNewer)
			{
				// it's not possible to request the new optional 'allways' permission so just send the user straight to the app settings screen
				AppInfo.ShowSettingsUI();
				permissionStatus = CheckPermissionsStatusResult.ShowPermissionsPage;
			}
			else
			{
				var permissionGranted = false;

				// Keeps asking until the permission is granted or the user cancels. The result is
				// Granted or Denied accordingly. On Android 11 and later only the settings screen is
				// opened and the result is ShowPermissionsPage.
				while (!permissionGranted)
				{
					// After a refusal, "OK" on the follow-up alert asks again and "Cancel" leaves
					// the loop with Denied.
					var status = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationAlways>();
					permissionGranted = status == PermissionStatus.Granted;

					if (!permissionGranted)
					{
						permissionStatus = CheckPermissionsStatusResult.Denied;

						if (await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Location Settings", "You must select 'allow location always' to use the app", "OK", "Cancel"))
						{
							continue;
						}
						else
						{
							break;
						}
					}
					else
					{
						permissionStatus = CheckPermissionsStatusResult.Granted;
					}
				}
			}
		}
		else
		{
			permissionStatus = CheckPermissionsStatusResult.Denied;
		}

		return permissionStatus;
	}

	public void StartGpsUpdater()
	{
		try
		{
			// Nothing starts when the update frequency is zero or negative.
			if (Database.Instance.GpsUpdateFrequencyMinutes > 0)
			{
				// The frequency extra is read only when the intents are built, so later starts
				// reuse the first value.
				if (_startGPSForegroundService == null)
				{
					InitialiseLocationService();
				}

				// On O and later a service started in the background must be started as a
				// foreground service.
				if (OperatingSystem.IsAndroidVersionAtLeast((int)Android.OS.BuildVersionCodes.O))
				{
					AndroidApplication.Context.StartForegroundService(_startGPSForegroundService);
				}
				else
				{
					AndroidApplication.Context.StartService(_startGPSForegroundService);
				}
			}
		}
		catch (Exception ex)
		{
			RestService.LogError(ex, GetCallerName());
		}
	}

	public void StopGpsUpdater()
	{
		try
		{
			// The stop intent exists only after a start attempt has built it.
			if (_stopGPSForegroundService != null)
			{
				AndroidApplication.Context.StopService(_stopGPSForegroundService);
			}
		}
		catch (Exception ex)
		{
			RestService.LogError(ex, GetCallerName());
		}
	}

	private void InitialiseLocationService()
	{
		try
		{
			_startGPSForegroundService = new Intent(AndroidApplication.Context, typeof(GpsForegroundUpdaterService))
				.SetAction(GpsForegroundUpdaterService.ACTION_START_SERVICE)
				.PutExtra(GpsForegroundUpdaterService.GPS_UPDATE_FREQUENCY_MINUTES, Database.Instance.GpsUpdateFrequencyMinutes);

			// No action or extras are needed, since the intent only names the service to stop.
			_stopGPSForegroundService = new Intent(AndroidApplication.Context, typeof(GpsForegroundUpdaterService));
		}
		catch (Exception ex)
		{
			RestService.LogError(ex, GetCallerName());
		}
	}
}
