/*
 * A record whose only payload is one MAUI AppTheme value.
 */
using Microsoft.Maui.ApplicationModel;

namespace WelveRio.Messages;

internal record AppThemeChanged(AppTheme RequestedTheme)
{
}
