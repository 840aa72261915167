/*
 * Record carrying two counts, pending and sent messages, compared by value like any record.
 */
namespace WelveRio.Messages;
internal record RestMessageQueueUpdated(int PendingMessageCount, int SentMessageCount);
