/*
 * Runs periodic GPS reporting as an Android foreground service. OnCreate takes a partial wake lock
 * and builds the update callback. OnStartCommand promotes the service with an ongoing notification
 * and schedules the first update. Each update reposts itself on the handler after the interval for
 * as long as _isStarted is true. OnDestroy removes pending callbacks, leaves the foreground state
 * and releases the wake lock. PushNotificationService hands Firebase token refreshes and messages
 * to DroidPushNotifications.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.Services;

[Service(ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeLocation | global::Android.Content.PM.ForegroundService.TypeDataSync)]
public class GpsForegroundUpdaterService : Service
{
    private bool _isStarted;
    private Handler? _handler;
    private Action? _runnable;
    private PowerManager.WakeLock? _wakeLock;

    public const int SERVICE_RUNNING_NOTIFICATION_ID = 10000;
    public const string SERVICE_STARTED_KEY = "has_service_been_started";
    public const string GPS_UPDATE_FREQUENCY_MINUTES = "GpsUpdateFrequencyMinutes";
    public const string ACTION_START_SERVICE = "au.com.obdero.droid.WelveRio.action.START_SERVICE";
    public const string ACTION_MAIN_ACTIVITY = "au.com.obdero.droid.WelveRio.action.MAIN_ACTIVITY";
    public const string NOTIFICATION_GPS_CHANNEL = "au.com.obdero.droid.WelveRio.notification.GPS_CHANNEL";
    /// <summary>
    /// Overwritten by OnStartCommand. Because the minutes extra defaults to 1, a start without it
    /// gives 60000 ms.
    /// </summary>
    private int _millisecondsBetweenGpsUpdates = 10000; // 10 seconds by default.

    public override void OnCreate()
    {
        base.OnCreate();
        
        var pm = (PowerManager)GetSystemService(PowerService)!;
        _wakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "WelveRio");
        // With reference counting off, the single Release in OnDestroy frees the lock however many
        // times it was acquired.
        _wakeLock.SetReferenceCounted(false);
        _wakeLock.Acquire();
        
        _handler = new Handler();
        // The handler runs this Action without awaiting it, so each update finishes and
        // reschedules itself on its own.
        _runnable = async () => await SendGpsUpdateAsync();
    }
    
    private async Task SendGpsUpdateAsync()
    {
        if (_isStarted)
        {
            await App.SendGPSUpdateAsync().ConfigureAwait(false);
            // Copied into locals and rechecked because OnDestroy can clear these fields and
            // _isStarted while the update is awaited. A check that fails stops the chain of
            // reposts.
            var handler = _handler;
            var runnable = _runnable;
            if (_isStarted && handler != null && runnable != null)
            {
                handler.PostDelayed(runnable, _millisecondsBetweenGpsUpdates);
            }
        }
    }
    
    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        // Only ACTION_START_SERVICE intents start the cycle, and further starts while it runs are
        // ignored. A null intent, which the system passes when it recreates a sticky service,
        // schedules nothing.
        if (intent != null && intent.Action!.Equals(ACTION_START_SERVICE) && !_isStarted && _runnable != null)
        {
            RegisterForegroundService();
            SetDelayBetweenGPSUpdates(intent.GetIntExtra(GPS_UPDATE_FREQUENCY_MINUTES, 1));
            _handler?.PostDelayed(_runnable, _millisecondsBetweenGpsUpdates);
            _isStarted = true;
        }

        return StartCommandResult.Sticky;
    }
    
    public override IBinder? OnBind(Intent? intent)
    {
        return null;
    }

    public override void OnDestroy()
    {
        _handler!.RemoveCallbacks(_runnable!);
        _handler = null;
        _runnable = null;

        // From API 24 the flags overload is used. Older versions use the boolean form, which also
        // removes the notification.
        if (OperatingSystem.IsAndroidVersionAtLeast(24))
        {
            StopForeground(StopForegroundFlags.Remove);
        }
        else
        {
            StopForeground(true);
        }
        
        StopSelf();
        _isStarted = false;
        _wakeLock!.Release();
        _wakeLock = null;
        
        base.OnDestroy();
    }
    
    private void RegisterForegroundService()
    {
        try
        {
            Notification.Builder builder;

            // Notification channels exist from API 26. Earlier versions build the notification
            // without one.
            if (OperatingSystem.IsAndroidVersionAtLeast(26))
            {
                var notificationChannel = new NotificationChannel(NOTIFICATION_GPS_CHANNEL, "GPS", NotificationImportance.Default); 
                var notificationManager = (NotificationManager?)GetSystemService(NotificationService);
                notificationManager!.CreateNotificationChannel(notificationChannel);
                builder = new Notification.Builder(this, NOTIFICATION_GPS_CHANNEL); 
            }
            else
            {
                builder = new Notification.Builder(this);
            }
    
            var notification = builder
                                .SetContentTitle("GPS Location Tracking")
                                .SetContentText("Your GPS Location is being tracked in the Obdero ERP")
                                .SetSmallIcon(Resource.Drawable.obdero_pin)
                                .SetContentIntent(BuildIntentToShowMainActivity())
                                .SetOngoing(true)
                                .Build();
            
            // Enlist this instance of the service as a foreground service
            StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notification);
        }
        catch (Exception e)
        {
            Crashes.TrackError(e, HelperFunctions.CrashesExtra("GpsForegroundUpdaterService.RegisterForegroundService"));
        }
    }

    private void SetDelayBetweenGPSUpdates(int delayBetweenGPSUpdatesMinutes)
    {
        // Converts minutes to milliseconds: 2 gives 120000 and 5 gives 300000.
        _millisecondsBetweenGpsUpdates = delayBetweenGPSUpdatesMinutes * 60000;
    }
    
    private PendingIntent BuildIntentToShowMainActivity()
    {
        var notificationIntent = new Intent(this, typeof(MainActivity));
        notificationIntent.SetAction(ACTION_MAIN_ACTIVITY);
        notificationIntent.PutExtra(SERVICE_STARTED_KEY, true);

        // Immutable sets the PendingIntent's mutability explicitly. UpdateCurrent replaces the
        // extras of an existing PendingIntent that has the same request code 0 and intent.
        const PendingIntentFlags intentFlags = PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent;
        return PendingIntent.GetActivity(this, 0, notificationIntent, intentFlags);
    }
}

/// <summary>
/// Exported with the Firebase messaging intent filter so that Firebase can deliver token and
/// message events to it.
/// </summary>
[Service(Exported = true)]
[IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
public class PushNotificationService : Firebase.Messaging.FirebaseMessagingService
{
    public override void OnNewToken(string? token)
    {
        base.OnNewToken(token);
        DroidPushNotifications.HandleTokenRefresh(token!);        
    }

    public override async void OnMessageReceived(Firebase.Messaging.RemoteMessage? message)
    {
        base.OnMessageReceived(message!);
        // The base handler runs first, then the message is passed on and awaited inside this async
        // void override.
        await DroidPushNotifications.Instance.HandleMessageReceivedAsync(message!).ConfigureAwait(false);
    }
}
