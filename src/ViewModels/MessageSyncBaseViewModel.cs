/*
 * Tracks the outgoing message queue for a sync progress display. The constructor subscribes to
 * queue-count and message-pump status messages. StopListeningForMessages must be called to release
 * the view model, because the strong-reference messenger keeps registered recipients alive until
 * they unregister.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Interfaces;
using WelveRio.Messages;
using Microsoft.Maui.Controls;
using System.ComponentModel;

namespace WelveRio.ViewModels;

public class MessageSyncBaseViewModel : BaseViewModel, INotifyPropertyChanged, IMessageListener
{
    private int _pendingMessageCount = 0;
    private int _pendingMessagesSentCount = 0;

    private bool _syncVisible;
    public bool SyncVisible { get => _syncVisible; private set => SetProperty(ref _syncVisible, value); }
    private string _syncText;
    public string SyncText { get => _syncText; private set => SetProperty(ref _syncText, value); }
    private double _syncProgress;
    public double SyncProgress { get => _syncProgress; private set => SetProperty(ref _syncProgress, value); }
    private string _processedCount;
    public string ProcessedCount { get => _processedCount; private set => SetProperty(ref _processedCount, value); }

    public MessageSyncBaseViewModel()
    {
        StrongReferenceMessenger.Default.Register<RestMessageQueueUpdated>(this, OnRestMessageQueueUpdated);
        // The text only switches between sending and pending. Counts and visibility come from
        // queue updates.
        StrongReferenceMessenger.Default.Register<HttpMessagePumpStatusChanged>(this,  (_, m) => SyncText = m.Running ? "Sending updates" : "Pending updates");
    }

    public void StopListeningForMessages()
    {
        StrongReferenceMessenger.Default.Unregister<RestMessageQueueUpdated>(this);
        StrongReferenceMessenger.Default.Unregister<HttpMessagePumpStatusChanged>(this);
    }

    void OnRestMessageQueueUpdated(object recipient, RestMessageQueueUpdated message)
    {
        _pendingMessageCount = message.PendingMessageCount;
        _pendingMessagesSentCount = message.SentMessageCount;
        // Fraction of the queue sent: 3 sent of 4 pending gives 0.75 and "3 of 4". With nothing
        // pending it is 1 if anything was sent, else 0, and the bar is hidden.
        SyncProgress = _pendingMessageCount != 0 ? (double)_pendingMessagesSentCount / _pendingMessageCount : _pendingMessagesSentCount > 0 ? 1 : 0;
        ProcessedCount = $"{_pendingMessagesSentCount} of {_pendingMessageCount}";
        SyncVisible = _pendingMessageCount > 0;
    }
}
