/*
 * Exposes colours and styles from the app's merged Colors.xaml and Styles.xaml dictionaries as
 * static properties, along with a theme-dependent text colour, icon colour and icon suffix. Both
 * dictionaries are located on first use of the class, so Application.Current and its merged
 * dictionaries must be loaded by then. Single throws if a file name matches no dictionary or more
 * than one. The theme-dependent values stay unset until SetAppColors runs.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Messages;

namespace WelveRio.Resources;

internal static class AppResources
{
    /// <summary>
    /// Matches by a case-insensitive substring of each dictionary's Source.
    /// </summary>
    private static readonly ResourceDictionary _availableColors = Application.Current!.Resources.MergedDictionaries
                                                                              .Single(d => d.Source.ToString().Contains("Colors.xaml", StringComparison.InvariantCultureIgnoreCase));
        
    private static readonly ResourceDictionary _availableStyles = Application.Current!.Resources.MergedDictionaries
                                                                              .Single(d => d.Source.ToString().Contains("Styles.xaml", StringComparison.InvariantCultureIgnoreCase));

    /// <summary>
    /// Keys come from property names via nameof, so a renamed property must match a resource key. A
    /// missing key, or a resource of another type, fails during static initialisation.
    /// </summary>
    private static Color AvailableColors(string colorName)
    {
        return (Color)_availableColors[colorName];
    }
        
    private static Style AvailableStyles(string styleName)
    {
        return (Style)_availableStyles[styleName];
    }

    /// <summary>
    /// These initialisers run after the two dictionary fields above, because static initialisers
    /// run in textual order.
    /// </summary>
    public static Color DefaultTextColorDark { get; } = AvailableColors(nameof(DefaultTextColorDark));
    
    public static Color DefaultTextColorLight { get; } = AvailableColors(nameof(DefaultTextColorLight));

    public static Color DefaultTextColor { get; private set; }

    public static Color ObderoOrange { get; } = AvailableColors(nameof(ObderoOrange));
        
    public static Color DisabledTextColor { get; } = AvailableColors(nameof(DisabledTextColor));

    public static Color TomorrowTextColor { get; } = AvailableColors(nameof(TomorrowTextColor));

    public static Color OnlineNotificationPanelBackgroundColorLight { get; } = AvailableColors(nameof(OnlineNotificationPanelBackgroundColorLight));

    public static Color OnlineNotificationPanelBackgroundColorDark { get; } = AvailableColors(nameof(OnlineNotificationPanelBackgroundColorDark));

    public static Color OfflineNotificationPanelBackgroundColorLight { get; } = AvailableColors(nameof(OfflineNotificationPanelBackgroundColorLight));

    public static Color OfflineNotificationPanelBackgroundColorDark { get; } = AvailableColors(nameof(OfflineNotificationPanelBackgroundColorDark));

    public static string IconHexColor { get; private set; }
        
    public static string IconThemeSuffix { get; private set; }
        
    public static Style GreenTickIcon { get; } = AvailableStyles(nameof(GreenTickIcon));
    public static Style EmptyTickBox { get; } = AvailableStyles(nameof(EmptyTickBox));
    public static Style MinusSquare { get; } = AvailableStyles(nameof(MinusSquare));


    /// <summary>
    /// Any theme other than Dark, including an unspecified one, gets the light values.
    /// </summary>
    public static void SetAppColors()
    {
        switch (Application.Current!.RequestedTheme)
        {
            case AppTheme.Dark:
                DefaultTextColor = Colors.WhiteSmoke;
                IconHexColor = Colors.White.ToHex();
                IconThemeSuffix = "dark";
                break;
            default:
                DefaultTextColor = Colors.Black;
                IconHexColor = Colors.Black.ToHex();
                IconThemeSuffix = "light";
                break;
        }

        // Runs after the values are assigned, so menu items and message recipients read the new
        // theme values.
        App.RefreshEnabledMenuItems();
        StrongReferenceMessenger.Default.Send(new AppThemeChanged(Application.Current.RequestedTheme));
    }
}
