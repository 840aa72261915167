/*
 * Request message asking a bool question about one job, identified by an integer id fixed at
 * construction; the answer returns through the RequestMessage reply.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WelveRio.Messages;

internal class IsJobOnAcknowledgementScreenRequest : RequestMessage<bool>
{
    public int JobId { get; }

    public IsJobOnAcknowledgementScreenRequest(int jobId) 
    {
        JobId = jobId;
    }
}
