/*
 * Shows a title bar with a connectivity icon that the default strong-reference messenger updates:
 * connectivity changes swap the image, and HTTP message pump status spins it while running.
 * StopListeningForMessages must be called when the view is discarded, because the strong messenger
 * otherwise keeps it referenced. Tapping the icon shows the current status and the count of stored
 * jobs awaiting sending.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Messages;

using WelveRio.Interfaces;

namespace WelveRio.Views.BaseViews;

public partial class TitleView : IMessageListener
{
    public TitleView(string title)
    {
        InitializeComponent();

        TitleLabel.Text = title;
        ConnectivityStatusButton.Source = App.GetConnectivityImageSource();

        StrongReferenceMessenger.Default.Register<ConnectivityChanged>(this, (r, m) => ConnectivityStatusButton.Source = App.GetConnectivityImageSource());
        StrongReferenceMessenger.Default.Register<HttpMessagePumpStatusChanged>(this, OnHttpMessagePumpStatusChanged);
    }

    public void StopListeningForMessages()
    {
        StrongReferenceMessenger.Default.Unregister<ConnectivityChanged>(this);
        StrongReferenceMessenger.Default.Unregister<HttpMessagePumpStatusChanged>(this);
    }

    private bool _repeatAnimation;
    private Animation _continueousRotationAnimation;
    private void OnHttpMessagePumpStatusChanged(object recipient, HttpMessagePumpStatusChanged message)
    {
        if (message.Running)
        {
            _repeatAnimation = true;
            // An animation already committed under this name loops through its repeat callback, so
            // setting the flag is enough.
            if (ConnectivityStatusButton.AnimationIsRunning(nameof(_continueousRotationAnimation))) return;

            _continueousRotationAnimation ??= new Animation(rotation => ConnectivityStatusButton.Rotation = rotation, 0, 360);
            // Each pass turns 0 to 360 degrees over 1000 ms; the repeat callback rereads
            // _repeatAnimation after each pass, and the finished callback resets rotation to 0.
            _continueousRotationAnimation.Commit(ConnectivityStatusButton, nameof(_continueousRotationAnimation), 16, 1000, Easing.CubicInOut, (rotation, cancelled) => ConnectivityStatusButton.Rotation = 0, () => _repeatAnimation);
        }
        else
        {
            // The current turn finishes before the loop stops.
            _repeatAnimation = false;
        }
    }

    private async void OnButtonClicked(object sender, EventArgs e)
    {
        var now = DateTime.Now;
        var lastChanged = App.ConnectivityLastChangedDateTime;

        var networkStatus = App.IsConnected ? "Online" : "Offline";
        string dateString;
        // For example, a change yesterday at 21:05 gives "Device Online since 9:05 PM yesterday";
        // older changes show only the weekday.
        if (lastChanged.Date == now.Date)
        {
            dateString = $"Device {networkStatus} since {lastChanged:h:mm tt} today";
        }
        else if (lastChanged.Date == now.AddDays(-1).Date)
        {
            dateString = $"Device {networkStatus} since {lastChanged:h:mm tt} yesterday";
        }
        else
        {
            dateString = $"Device {networkStatus} since {lastChanged:h:mm tt} on {lastChanged:dddd}";
        }

        var storedMessageCount = Database.Instance.GetStoredRestMessageCount();
        // A count of 1 gives "1 Job update is waiting to be sent", 3 gives "updates are", and 0
        // adds no text.
        string plural = storedMessageCount == 1? "update is" : "updates are";
        string reason = storedMessageCount > 0 ? $"{Environment.NewLine}{Environment.NewLine}{storedMessageCount} Job {plural} waiting to be sent" : string.Empty;

        await Application.Current.MainPage.DisplayAlert("Network Status", dateString + reason, "Ok");
    }
}
