/*
 * Record whose whole payload is one Boolean flag, Running, compared by value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WelveRio.Messages;
internal record HttpMessagePumpStatusChanged(bool Running);
