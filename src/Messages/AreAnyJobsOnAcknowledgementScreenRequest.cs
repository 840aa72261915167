/*
 * A request message whose receivers answer with a single bool reply.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WelveRio.Messages;

internal class AreAnyJobsOnAcknowledgementScreenRequest : RequestMessage<bool>
{
}
