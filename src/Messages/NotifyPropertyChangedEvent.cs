/*
 * Abstract event record naming a class and one of its changed properties.
 */
namespace WelveRio.Messages;

internal abstract record NotifyPropertyChangedEvent(string ClassName, string PropertyName);
