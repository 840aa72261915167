/*
 * Request message with no inputs whose bool answer comes back through the RequestMessage reply.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WelveRio.Messages;

internal class IsJobAcknowledgementScreenShowingRequest : RequestMessage<bool>
{
}
