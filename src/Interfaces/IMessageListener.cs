namespace WelveRio.Interfaces;

/// <summary>
/// An object registered for messages, which stops listening when its page leaves the screen.
/// </summary>
public interface IMessageListener
{
    void StopListeningForMessages();
}
