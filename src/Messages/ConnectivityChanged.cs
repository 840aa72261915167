/*
 * A record whose only payload is one MAUI NetworkAccess value.
 */
using Microsoft.Maui.Networking;

namespace WelveRio.Messages;

internal record ConnectivityChanged(NetworkAccess NetworkAccess)
{
}
