/*
 * Captures the device's position through the MAUI geolocation APIs, turns it into a GpsPosition
 * object and queues it for the server. CurrentPositionAsync checks the hardware flag, gets a
 * Location from GetCurrentLocationAsync and converts it with CreateDtoPosition.
 * GetCurrentLocationAsync reuses a recent cached fix or asks for a fresh one. CreateDtoPosition
 * also starts a background geofence check when a driver is logged in. SendUpdate takes a position
 * from the caller, queues it and records when that happened. Failures are reported to Crashes and
 * produce null instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;

namespace WelveRio
{
    using Microsoft.Maui.ApplicationModel;
    using Microsoft.Maui.Devices.Sensors;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles GPS position capture (using the in-built platform APIs) and 
    /// transmission of this data to the server.
    /// </summary>
    public class GpsUpdater
    {
        private readonly IDevice _mauiDevice;

        /// <summary>
        /// Each construction replaces Instance, so it refers to the most recently created
        /// GpsUpdater.
        /// </summary>
        public static GpsUpdater Instance { get; private set; }

        public GpsUpdater(IServiceProvider serviceProvider)
        {
            Instance = this;
            _mauiDevice = serviceProvider.GetRequiredService<IDevice>();
        }

        /// <summary>
        /// Set only by SendUpdate, in UTC, and only after the message is queued; it holds the
        /// default value until then.
        /// </summary>
        public DateTimeOffset LastPositionUpdate { get; private set; }

        /// <summary>
        /// Returns null when GPS hardware is off, location permission is not granted, no fix is
        /// available or any step throws.
        /// </summary>
        public async Task<GpsPosition> CurrentPositionAsync()
        {
            GpsPosition position = null;
            try
            {
                if (_mauiDevice.IsGpsHardwareEnabled)
                {
                    Microsoft.Maui.Devices.Sensors.Location dp = await GetCurrentLocationAsync().ConfigureAwait(false);
                    position = CreateDtoPosition(dp);
                }
            }
            catch (WebException webEx)
            {
                Crashes.TrackError(webEx, HelperFunctions.CrashesExtra("GpsUpdater.CurrentPosition"));
            }
            catch (Exception ex)
            {
                // Adds the hardware flag to the crash data so the report shows whether GPS was
                // enabled at the time.
                var d  = HelperFunctions.CrashesExtra("GpsUpdater.CurrentPosition");
                d.Add("IsGpsHardwareEnabled", _mauiDevice.IsGpsHardwareEnabled ? "True" : "False");
                Crashes.TrackError(ex, d);
            }

            return position;
        }

        private async Task<Microsoft.Maui.Devices.Sensors.Location> GetCurrentLocationAsync()
        {
            Microsoft.Maui.Devices.Sensors.Location position = null;
            try
            {
                // Only the LocationAlways permission is checked and nothing asks for it, so
                // without it the method returns null.
                var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>().ConfigureAwait(false);
                if (status == PermissionStatus.Granted)
                {
                    // first, see if we have a very recent GPS position captured automatically by the device...
                    var recentPos = await Geolocation.GetLastKnownLocationAsync().ConfigureAwait(false);

                    // a cached position can last for some time, so ensure the position timestamp is fairly close to now
                    if (recentPos is not null)
                    {
                        // The cached fix counts as fresh for half the update frequency, but never
                        // less than half a minute. A 10-minute frequency gives 5 minutes; a
                        // 0.5-minute frequency gives 0.25, raised to 0.5.
                        double minutesForUsableFix = Math.Max(0.5, (Database.Instance.GpsUpdateFrequencyMinutes / 2d));
                        if (DateTimeOffset.Now.Subtract(recentPos.Timestamp).TotalMinutes < minutesForUsableFix)
                        {
                            position = recentPos;
                            return position;
                        }
                    }

                    // A fresh fix asks for the best accuracy but waits at most 2 seconds. A
                    // timeout or error is caught below and the method returns null.
                    var request = new GeolocationRequest
                    {
                        DesiredAccuracy = GeolocationAccuracy.Best,
                        Timeout = TimeSpan.FromSeconds(2)
                    };
                    position = await Geolocation.GetLocationAsync(request).ConfigureAwait(false);
                }
                
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra("GpsUpdater.GetCurrentLocation"));
            }
            return position;
        }

        private GpsPosition CreateDtoPosition(Microsoft.Maui.Devices.Sensors.Location p)
        {
            GpsPosition r = null;
            if (p is not null)
            {
                // A missing course or speed becomes 0. Speed is multiplied by 3.6, so 10 m/s gives
                // 36 km/h.
                r = new GpsPosition
                {
                    Accuracy = (float)p.Accuracy.Value,
                    DeviceLocalTime = p.Timestamp.LocalDateTime,
                    GpsTime = p.Timestamp.UtcDateTime,
                    Heading = (float)(p.Course ?? 0.0),
                    Latitude = p.Latitude,
                    Longitude = p.Longitude,
                    Speed = (p.Speed ?? 0.0) * 3.6, // convert native m/s to km/h
                    SatellitesInView = -1, // no support at this stage
                };

                // Runs on every successful conversion, so each CurrentPositionAsync call that
                // returns a position may start a geofence check.
                CheckGeofenceCrossing(r);
            }
            return r;
        }

        private void CheckGeofenceCrossing(GpsPosition devicePosition)
        {
            // The fleet and driver IDs are read inside the task, so they hold their values from
            // when the task runs.
            if (Database.Instance.LoggedInDriverID > 0)
            {
                // run in separate thread (not UI) to avoid blocking UI
                Task.Run(() =>
                {
                    try
                    {
                        // The processor is disposed after Process. Errors are caught inside the
                        // task because nothing awaits it.
                        using (var gfProc = new GeofenceProcessor(devicePosition, Database.Instance.LoggedInFleetId, Database.Instance.LoggedInDriverID))
                        {
                            gfProc.Process();
                        }
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex, HelperFunctions.CrashesExtra("GpsUpdater.CheckGeofenceCrossing"));
                    }
                });
                return;
            }
        }

        /// <summary>
        /// Send GPS data
        /// </summary>
        public void SendUpdate(GpsPosition devicePosition)
        {
            try
            {
                // If building or queuing the message throws, LastPositionUpdate keeps its previous
                // value.
                var putBody = RestService.GeneratePUDMessageBody();
                putBody.GpsPos = devicePosition;
                RestService.EnqueueGpsStatusUpdateMessage(putBody);
                LastPositionUpdate = DateTimeOffset.UtcNow;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra("GpsUpdater.SendUpdate"));
            }
        }
    }
}
