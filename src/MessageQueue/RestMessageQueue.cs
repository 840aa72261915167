/*
 * Sits between callers and HttpMessagePump. It saves persisted messages to the database, feeds
 * them to the pump in stored order, and starts the pump when messages arrive, when RunQueue is
 * called or when connectivity returns. It keeps a pending count and a sent count, updates or
 * resets them from the pump's status and sent events, and publishes changes as
 * RestMessageQueueUpdated through StrongReferenceMessenger. Instance refers to the most recently
 * constructed queue.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Interfaces;
using WelveRio.Messages;
using WelveRio.Misc;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.MessageQueue
{
    public sealed class RestMessageQueue : IMessageListener
    {
        /// <summary>
        /// Both counters travel together in every RestMessageQueueUpdated message sent by the two
        /// setters.
        /// </summary>
        private int _pendingMessagesSentCount = 0;
        private int _pendingMessageCount = 0;

        private readonly HttpMessagePump _messagePump;

        public static RestMessageQueue Instance { get; private set; }

        /// <summary>
        /// Every assignment publishes an update, even when the value does not change.
        /// </summary>
        public int PendingMessageCount
        {
            get => _pendingMessageCount;
            private set
            {
                _pendingMessageCount = value;
                StrongReferenceMessenger.Default.Send(new Messages.RestMessageQueueUpdated(_pendingMessageCount, _pendingMessagesSentCount));
            }
        }

        public int PendingMessagesSentCount
        {
            get => _pendingMessagesSentCount;
            private set
            {
                _pendingMessagesSentCount = value;
                StrongReferenceMessenger.Default.Send(new Messages.RestMessageQueueUpdated(_pendingMessageCount, _pendingMessagesSentCount));
            }
        }

        public RestMessageQueue(HttpMessagePump messagePump)
        {
            Instance = this; 
            
            _messagePump = messagePump;
            _messagePump.HttpMessagePumpStatusChanged += OnHttpMessagePumpStatusChanged;
            _messagePump.HttpMessageSent += OnHttpMessageSent;

            // Stored messages are queued before the connectivity handler is registered, but the
            // pump is not started here.
            LoadStoredMessagesIntoQueue();
            // Listen to connectivity changes
            StrongReferenceMessenger.Default.Register<ConnectivityChanged>(this, OnConnectivityChanged);
        }

        /// <summary>
        /// Only stops connectivity-triggered runs; the handlers on the pump's events stay attached.
        /// </summary>
        public void StopListeningForMessages()
        {
            StrongReferenceMessenger.Default.Unregister<ConnectivityChanged>(this);
        }

        /// <summary>
        /// Reloads from the store only when the pump's queue is empty, so messages already in
        /// memory are not queued twice; StartProcessing then decides whether a run can begin.
        /// </summary>
        public void RunQueue(bool delayStart = false)
        {
            if (_messagePump.IsQueueEmpty)
            {
                LoadStoredMessagesIntoQueue();
            }
            _messagePump.StartProcessing(delayStart);
        }

        public void Shutdown()
        {
            _messagePump.Shutdown();
        }

        private void OnHttpMessagePumpStatusChanged(bool running, int pendingMessageCount)
        {
            StrongReferenceMessenger.Default.Send(new HttpMessagePumpStatusChanged(running));
            // A pump that is running, or that stopped with messages left, keeps the counters as
            // they are.
            if (!running && pendingMessageCount == 0)
            {
                // Ensure the queue count is reset properly.
                ResetCounts();
            }
        }       
        
        /// <summary>
        /// Called on the pump's background thread. For example, with pending 3, a store still
        /// holding 5 and 2 left in memory, pending becomes 5 with no update of its own, then the
        /// sent count goes up by one and that setter publishes both.
        /// </summary>
        private void OnHttpMessageSent(int remainingCount)
        {
            var stored = Database.Instance.GetStoredRestMessageCount();
            if (remainingCount == 0 && stored == 0)
            {
                ResetCounts();
            }
            else
            {
                _pendingMessageCount = Math.Max(stored, _pendingMessageCount);
                PendingMessagesSentCount++;
            }
        }

        private void ResetCounts()
        {
            // The field assignment runs first without publishing, then the property setter
            // publishes a single update with both counts at zero.
            PendingMessageCount = _pendingMessagesSentCount = 0;
        }

        /// <summary>
        /// Only a change to a connected state restarts the queue.
        /// </summary>
        private void OnConnectivityChanged(object recipient, ConnectivityChanged message)
        {
            if (message.NetworkAccess.IsNetworkConnected())
            {
                RunQueue();
            }
        }

        private void LoadStoredMessagesIntoQueue()
        {
            if (Database.Instance.GetStoredRestMessageCount() == 0) return;

            var messages = Database.Instance.LoadStoredMessages();
            // Counts only messages loaded from the store; EnqueueStoredMessages appends them after
            // any already in memory.
            PendingMessageCount += messages.Count;
            _messagePump.EnqueueStoredMessages(messages);
        }

        // Add a message to the end of the queue
        public void Enqueue(RestMessage message)
        {
            try
            {
                if (message is not null)
                {
                    if (message.Persist)
                    {
                        // The store holds at most 500 messages; past that the message is sent from
                        // memory only, and with Persist cleared its confirmation raises no
                        // HttpMessageSent.
                        if (Database.Instance.GetStoredRestMessageCount() < 500)
                        {
                            Database.Instance.StoreRestMessage(message);
                            PendingMessageCount++;
                        }
                        else
                        {                            
                            message.ResetPersistence(); // Stop Trying to Store If Store is full.
                        }
                    }
                    // More than one stored message means others were saved before this one, so the
                    // store is loaded instead of enqueuing directly, and the new message is not
                    // enqueued separately. For example, with the pump empty and 2 stored, the new
                    // one makes 3, so the queue is filled from the store.
                    if (message.Persist && _messagePump.IsQueueEmpty && Database.Instance.GetStoredRestMessageCount() > 1)
                    {
                        // There are existing messages already in DB. To maintain message order - reload queue from DB.
                        LoadStoredMessagesIntoQueue();
                    }
                    else
                    {
                        _messagePump.Enqueue(message);
                    }

                    // Called after every enqueue; it does nothing when a run is already active or
                    // the pump's start conditions fail.
                    _messagePump.StartProcessing();
                }
            }
            catch (Exception ex)
            {
                var dict = HelperFunctions.CrashesExtra("RestMessageQueue.Enqueue");
                dict.Add("Topic", message?.Topic ?? "Message is null");
                Crashes.TrackError(ex, dict);
            }
        }
    }
}
