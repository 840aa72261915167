/*
 * Fetches despatch messages for a fleet from RestService and stores them in the local Database. It
 * reports receipt back through a queued 'RCVD' message, and queues a NewDespatchMessagePage on
 * DisplayQueue for each message that newly needs acknowledgement, unless a login is in progress.
 * QueryDespatchMessagesAsync handles polled fetches: either all of today's messages after clearing
 * the store, or just new ones. It lets only one fetch run at a time. QueryPushNotifiedMessageAsync
 * handles a single message named by a push notification, and also raises a local notification when
 * the app is in the background.
 */
using WelveRio.ViewModels;
using VELVATRO.DTO;


namespace WelveRio.Misc;

public class DespatchMessagesUpdater
{
    /// <summary>
    /// Set by the constructor to the most recently created updater; null until one is constructed.
    /// </summary>
    public static DespatchMessagesUpdater? Instance { get; private set; }

    private readonly Database _db = Database.Instance;
    private readonly IDevice _mauiDevice;

    private readonly object _runningLock = new();
    private bool _currentlyRunning;

    public DespatchMessagesUpdater(IServiceProvider serviceProvider)
    {
        Instance = this;
        _mauiDevice = serviceProvider.GetRequiredService<IDevice>();
    }

    public async Task QueryDespatchMessagesAsync(int fleetId, bool refresh = false)
    {
        try
        {
            lock (_runningLock)
            {
                // A fetch already in flight makes this call return at once rather than wait, so
                // overlapping polls are dropped, not queued.
                if (_currentlyRunning) return;
                _currentlyRunning = true;
            }

            DespatchMessagesList? messages = null;
            var rest = RestService.Instance;
            if (refresh)
            {
                // Let's get all of today's messages.
                messages = await rest.GetTodaysDespatchMessagesAsync(fleetId).ConfigureAwait(false);
            }
            else
            {
                // Let's just get the latest messages.
                messages = await rest.GetNewDespatchMessagesAsync(fleetId, DateTime.Now).ConfigureAwait(false);
            }
            if (messages == null)
            {
                // A null result means the request failed; the alert is posted through the
                // dispatcher because the awaits above use ConfigureAwait(false) and may resume off
                // the UI thread.
                Application.Current.Dispatcher.Dispatch(async () =>
                    await Application.Current.MainPage.DisplayAlert(
                        "Despatch Messages Refresh Failed",
                        $"Reason: {rest.LastReasonPhrase} ({rest.LastResponseStatus})",
                        "OK"));
            }
            else
            {
                // If we get back messages then let's either insert them or exclude the dupes.
                if (refresh) _db.ClearDespatchMessages();
                if (messages.Count > 0) UpdateReceivedMessages(messages);
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
        // Runs after the catch as well, so the flag is cleared even when the fetch throws; the
        // early return inside the lock skips this, leaving the flag owned by the running call
        // untouched.
        lock (_runningLock) _currentlyRunning = false;
    }

    private void UpdateReceivedMessages(DespatchMessagesList newMessages)
    {
        // The count is taken before inserting so the difference afterwards gives how many messages
        // newly need acknowledgement, e.g. 2 before and 5 after queues 3 pages.
        int msgsAlreadyRequiringAcknowledgement = _db.MessagesRequiringAcknowledgementCount;
        _db.AddDriverMessages(newMessages);
        // Send an 'RCVD' message for any new messages.
        var list = newMessages.Where(m => !string.IsNullOrWhiteSpace(m.From) && !m.RcvdAt.HasValue).ToList();
        if (list.Count > 0) RestService.EnqueueDespatchMessagesReceivedMessage(list);

        int msgsRequiringAcknowledgement = _db.MessagesRequiringAcknowledgementCount - msgsAlreadyRequiringAcknowledgement;
        if (msgsRequiringAcknowledgement > 0)
        {
            try
            {
                for (int i = 1; i <= msgsRequiringAcknowledgement; i++)
                {
                    if (!HelperFunctions.LoginInProgress)
                    {
                        // Pages are skipped, not deferred, while a login is in progress.
                        DisplayQueue.Instance.EnqueuePage(new NewDespatchMessagePage());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }

    public async Task QueryPushNotifiedMessageAsync(int messageId)
    {
        try
        {
            var rest = RestService.Instance;
            var msg = await rest.GetPushDespatchedMessageAsync(messageId).ConfigureAwait(false);
            if (msg != null)
            {
                // An already-read message is logged and dropped without storing or reporting it.
                if (msg.IsRead)
                {
                    RestService.LogInformation($"DESPATCH MSG UPDATER - {HelperFunctions.GetCallerName()} received an outdated (already read) message from '{msg.From}' saying '{msg.Message}' ({msg.MessageId}).");
                    return;
                }

                // Insert in database
                _db.AddDriverMessage(msg);
                // Send an 'RCVD' message.
                RestService.EnqueueDespatchMessagesReceivedMessage(new() { msg });
                if (!HelperFunctions.LoginInProgress)
                {
                    DisplayQueue.Instance.EnqueuePage(new NewDespatchMessagePage());
                }

                if (App.AppInBackground)
                {
                    _mauiDevice.DisplayLocalNotification("DESPATCH MESSAGE", msg.Message, true);
                    if (!App.AnyRepeatingSoundPlaying)
                    {
                        App.StartPlayNewMessageTimer();
                    }
                }
            }
            else
            {
                // Received a message from push intended for no one. So let's just log it.
                RestService.LogError(new NullReferenceException("QueryPushNotifiedMessage is null"), 
                    $"DESPATCH MSG UPDATER - {HelperFunctions.GetCallerName()} returned nothing. Reason: {rest.LastResponseStatus}");
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} MID: {messageId}");
        }
    }
}
