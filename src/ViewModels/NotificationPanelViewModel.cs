/*
 * Drives a network status banner whose visibility, text and colours are computed from App-level
 * state each time they are read. A connectivity change forces the banner visible and raises change
 * notifications for every bound property. A hide message turns it off and refreshes only
 * visibility and height. Theme changes refresh just the two colours. The visibility flag lives in
 * App.DisplayNotificationPanel, so every instance shares it.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Interfaces;
using WelveRio.Messages;
using WelveRio.Resources;

namespace WelveRio.ViewModels;

public class NotificationPanelViewModel : BaseViewModel, IMessageListener
{
    #region Public Properties

    public bool IsNotificationPanelVisible => App.DisplayNotificationPanel;
    
    /// <summary>
    /// Height collapses to 0 when hidden so the banner takes no space, and is 40 when shown.
    /// </summary>
    public double NotificationPanelHeightRequest => App.DisplayNotificationPanel ? 40 : 0;

    public string NotificationPanelLabel => App.IsConnected ? "Network Online" : "Network Offline";

    /// <summary>
    /// Picks one of four resources by theme, then by connectivity; for example, dark theme while
    /// offline gives OfflineNotificationPanelBackgroundColorDark.
    /// </summary>
    public Color NotificationPanelBackgroundColor => Application.Current.RequestedTheme == AppTheme.Light
                                                             ? App.IsConnected
                                                                       ? AppResources.OnlineNotificationPanelBackgroundColorLight
                                                                       : AppResources.OfflineNotificationPanelBackgroundColorLight
                                                             : App.IsConnected
                                                                     ? AppResources.OnlineNotificationPanelBackgroundColorDark
                                                                     : AppResources.OfflineNotificationPanelBackgroundColorDark;

    /// <summary>
    /// Light theme uses black text; in dark theme only the online state uses white.
    /// </summary>
    public Color NotificationPanelTextColor => Application.Current.RequestedTheme == AppTheme.Light
                                                       ? Colors.Black
                                                       : App.IsConnected
                                                               ? Colors.White
                                                               : Colors.Black;
    
    #endregion
    
    #region Constructors

    public NotificationPanelViewModel()
    {
        // Register for notifications when connectivity status has changed
        StrongReferenceMessenger.Default.Register<ConnectivityChanged>(this, (r, m) =>
                                                                           {
                                                                               // Any connectivity change, online or offline, shows
                                                                               // the banner again even if it had been hidden.
                                                                               App.DisplayNotificationPanel = true;

                                                                               // These properties are computed, so each one must be
                                                                               // raised here for bindings to re-read it.
                                                                               OnPropertyChanged (nameof(NotificationPanelLabel));
                                                                               OnPropertyChanged (nameof(NotificationPanelBackgroundColor));
                                                                               OnPropertyChanged (nameof(NotificationPanelTextColor));
                                                                               OnPropertyChanged (nameof(IsNotificationPanelVisible));
                                                                               OnPropertyChanged (nameof(NotificationPanelHeightRequest));
                                                                           });
        
        // Register for notifications when the notification panel must be hidden
        StrongReferenceMessenger.Default.Register<HideNotificationPanel>(this, (r, m) =>
                                                                           {
                                                                               // Label and colours are not raised because they
                                                                               // don't depend on the visibility flag.
                                                                               App.DisplayNotificationPanel = false;
       
                                                                               OnPropertyChanged (nameof(IsNotificationPanelVisible));
                                                                               OnPropertyChanged (nameof(NotificationPanelHeightRequest));
                                                                           });
        
        // Register for notifications when the app theme changes
        StrongReferenceMessenger.Default.Register<AppThemeChanged>(this, (r, m) =>
                                                                           {
                                                                               // The theme affects only the two colours, so only
                                                                               // they are raised.
                                                                               OnPropertyChanged (nameof(NotificationPanelBackgroundColor));
                                                                               OnPropertyChanged (nameof(NotificationPanelTextColor));

                                                                           });
    }
    
    public void StopListeningForMessages()
    {
        // Removes all three registrations made in the constructor; the strong messenger holds this
        // instance until then.
        StrongReferenceMessenger.Default.Unregister <ConnectivityChanged>(this);
        StrongReferenceMessenger.Default.Unregister <HideNotificationPanel>(this);
        StrongReferenceMessenger.Default.Unregister <AppThemeChanged>(this);
    }
    
    #endregion
}
