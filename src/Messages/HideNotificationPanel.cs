/*
 * Parameterless record used as a pure signal; having no data, all instances compare equal.
 */
namespace WelveRio.Messages;

internal record HideNotificationPanel();
