/*
 * Internal record message naming one changed property as a string, compared by value.
 */
namespace WelveRio.Messages;

record NotifyDatabasePropertyChangedEvent(string PropertyName);
