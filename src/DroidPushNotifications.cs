/*
 * Handles Firebase Cloud Messaging events on Android. A refreshed registration token is stored in
 * the database unless it equals the stored one. Each incoming message is routed by its "MsgType"
 * entry to the job, despatch-message, app or REST handler, which acts on the number or text in
 * "MsgPayload". Heartbeat pings get a queued ping response on servers at API 20.16 or later; older
 * servers get a direct heartbeat request sent under a partial wake lock. Each handler catches and
 * logs its own exceptions, so a malformed message is logged rather than thrown to the caller.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Firebase.Messaging;
using WelveRio.Misc;
using VELVATRO.DTO.PushPayload;

namespace WelveRio
{
    public class DroidPushNotifications
    {
        /// <summary>
        /// Holds the lock from the latest AcquireWakeLock call. Each heartbeat overwrites it, so
        /// SendHeartBeatResponseAsync works from its own local copy.
        /// </summary>
        private PowerManager.WakeLock _wl;

        public DroidPushNotifications()
        {
            // The most recently constructed object becomes Instance. It stays null until something
            // constructs one, for example by resolving the singleton registered in Startup.
            Instance = this;
        }

        public static DroidPushNotifications Instance { get; private set; }

        public static void HandleTokenRefresh(string refreshedToken)
        {
            try
            {
                var prevToken = Database.Instance.PushToken;
                // A matching token returns without writing or logging. An empty or null stored
                // token always falls through, so the first token received is always saved and
                // logged.
                if (!string.IsNullOrEmpty(prevToken) && prevToken.Equals(refreshedToken))  // this can happen after the app back from back - don't need to log it
                    return;

                // If we get to here then the push token needs to be updated
                Database.Instance.PushToken = refreshedToken;
                RestService.LogInformation("Android push token refreshed (" + refreshedToken + ")");
            }
            catch (Exception exception)
            {
                RestService.LogError(exception, HelperFunctions.GetCallerName());
            }
        }

        public async Task HandleMessageReceivedAsync(RemoteMessage message)
        {
            try
            {
                var pushMessageData = message.Data;

                // If parsing fails, msgType is left at default(PushMessageType). It reaches the
                // default branch only if no member has the value zero. A missing "MsgType" key
                // throws, and the catch below logs it.
                Enum.TryParse(pushMessageData["MsgType"], true, out PushMessageType msgType);
                switch (msgType)
                {
                    case PushMessageType.DriverHeartbeat:
                        // Servers at API 20.16 or later get a queued ping response. Older servers
                        // get the direct heartbeat request sent under a wake lock.
                        if (Database.Instance.CurrentAPIVersionIsAtLeast(Database.APIVersion20_16))
                            await RestService.EnqueueDriverPingResponseAsync().ConfigureAwait(false);
                        else
                            await SendHeartBeatResponseAsync().ConfigureAwait(false);   // keep old pings going until all servers have been upgraded
                        break;

                    case PushMessageType.AddAllocation:
                        // int.Parse throws on a non-numeric or missing payload. The catch logs
                        // that, and the information line below is then skipped.
                        await AllocatedJobUpdater.Instance.QueryPushNotifiedAllocationAsync(int.Parse(pushMessageData["MsgPayload"])).ConfigureAwait(false);
                        RestService.LogInformation("DROID Push - Job Allocation Recvd. CID: " + pushMessageData["MsgPayload"]);
                        break;

                    case PushMessageType.DeleteAllocation:
                    case PushMessageType.DisableAllocation:
                        // Delete and disable share one handler. The flag is true only for
                        // DisableAllocation, which tells the handler which of the two it is.
                        await AllocatedJobUpdater.Instance.HandleJobUnallocatedAsync(int.Parse(pushMessageData["MsgPayload"]), msgType == PushMessageType.DisableAllocation).ConfigureAwait(false);
                        RestService.LogInformation("DROID Push - Job Unallocation Recvd." + "CID: " + pushMessageData["MsgPayload"]);
                        break;

                    case PushMessageType.AddDespatch:
                        await DespatchMessagesUpdater.Instance.QueryPushNotifiedMessageAsync(int.Parse(pushMessageData["MsgPayload"])).ConfigureAwait(false);
                        RestService.LogInformation("DROID Push - Despatch Msg Recvd. MsgID: " + pushMessageData["MsgPayload"]);
                        break;

                    case PushMessageType.UpdateAllocationData:
                        await AllocatedJobUpdater.Instance.QueryJobUpdatedDataAsync(int.Parse(pushMessageData["MsgPayload"])).ConfigureAwait(false);
                        RestService.LogInformation("DROID Push - Job Update Recvd. CID: " + pushMessageData["MsgPayload"]);
                        break;

                    case PushMessageType.ShowTomorrowsJobs:
                        App.ShowTomorrowsJobs();
                        RestService.LogInformation("DROID Push - Show Tomorrow's Jobs");
                        break;

                    case PushMessageType.DriverLogoff:
                        await App.ForcedLogoutAsync(App.ForcedLogoutReason.PushNotification).ConfigureAwait(false);
                        RestService.LogInformation("DROID Push - Forced Logout");
                        break;

                    case PushMessageType.RunsheetOrdering:
                        await AllocatedJobUpdater.Instance.QueryRunsheetOrderChangesAsync().ConfigureAwait(false);
                        RestService.LogInformation("DROID Push - Runsheet Order Changed");
                        break;

                    case PushMessageType.LocalTypeChange:
                        // The payload goes through as raw text, without parsing.
                        await AllocatedJobUpdater.Instance.HandleLocalTypeChangedAsync(pushMessageData["MsgPayload"]).ConfigureAwait(false);
                        RestService.LogInformation("DROID Push - Local Type Changed");
                        break;

                    case PushMessageType.DeltaAllocationData:
                        // The payload is passed as one string for the updater to interpret as a
                        // list.
                        await AllocatedJobUpdater.Instance.QueryPushNotifiedAllocationListAsync(pushMessageData["MsgPayload"]).ConfigureAwait(false);
                        RestService.LogInformation("DROID Push - Job Allocation List Recvd: [" + pushMessageData["MsgPayload"]);
                        break;

                    default:
                        RestService.LogInformation("DROID Push - Unknown FCM Message Recvd: " + pushMessageData["MsgPayload"]);
                        break;
                }
            }
            catch (Exception exception)
            {
                RestService.LogError(exception, HelperFunctions.GetCallerName());
            }
        }

        private async Task SendHeartBeatResponseAsync()
        {
            // The lock is taken before the AppStarted check, so it is held and then released even
            // when nothing is sent.
            AcquireWakeLock();
            // The local copy makes the finally block release the lock this call acquired, even if
            // another heartbeat replaces _wl during the await. If acquiring failed, the copy may
            // be null or an older lock, which the IsHeld check covers.
            var wl = _wl;
            try
            {
                if (Database.Instance.AppStarted)
                {
                    var rest = RestService.Instance;
                    await rest.SendHeartbeatResponseAsync("Android HeartBeat").ConfigureAwait(false);
                    // HTTP 410 Gone after a heartbeat forces a logout with reason DeviceNotSetup.
                    if (rest.LastResponseStatus == System.Net.HttpStatusCode.Gone)
                        await App.ForcedLogoutAsync(App.ForcedLogoutReason.DeviceNotSetup).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                RestService.LogError(exception, HelperFunctions.GetCallerName());
            }
            finally
            {
                // Releasing a lock that isn't held would throw, so both null and IsHeld are
                // checked first.
                if (wl != null && wl.IsHeld)
                    wl.Release();
            }
        }

        /// <summary>
        /// Takes a partial wake lock so the CPU keeps running while the heartbeat is sent. Each
        /// call replaces _wl with a new lock, which is released once the heartbeat has been sent.
        /// </summary>
        private void AcquireWakeLock()
        {
            try
            {
                // Only the PowerManager wrapper is disposed here. The wake lock it creates lives
                // on in _wl until the heartbeat releases it.
                using (var pm = (PowerManager) Android.App.Application.Context.GetSystemService(Android.Content.Context.PowerService))
                {
                    _wl = pm.NewWakeLock(WakeLockFlags.Partial, "UpdateGpsPositions");
                    _wl.Acquire();
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }
    }
}
