/*
 * Change event whose class name is always fixed to "RestMessageQueue".
 */
namespace WelveRio.Messages;

/// <summary>
/// Callers pass only the property name; the base constructor receives the constant class name.
/// </summary>
internal record NotifyRestMessageQueuePropertyChangedEvent(string PropertyName)
    : NotifyPropertyChangedEvent("RestMessageQueue", PropertyName);
