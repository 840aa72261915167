/*
 * Builds, in code, the list cell that shows one LPN row: a horizontal row of single-line labels
 * whose bindings name members of DetailLineLPNModel. The font size and temperature colors come
 * from resources that FindResource looks up, checking the page's own dictionary before the
 * application's.
 */
namespace WelveRio;

using WelveRio.ViewModels;
using WelveRio.Resources;
using WelveRio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class DetailLineLPNPage : ScanningPage
{
    /// <summary>
    /// When both dictionaries hold the key, the page's value wins; when neither does, the result is
    /// null.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var pageValue))
            return pageValue;
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
            return appValue;
        return null;
    }

    private ViewCell CreateLpnCell()
    {
        // "fontSize" is an OnPlatform<double> resource: take its value for the current platform.
        var r = FindResource("fontSize"); var fontSize = r is OnPlatform<double> p ? (double)p : (double)r;

        var layout = new HorizontalStackLayout { Spacing = 5d };

        var tempsLabel = new Label
        {
            MaxLines = 1,
            FontSize = fontSize,
            VerticalOptions = LayoutOptions.Center
        };
        // No binding context is set here, so these paths resolve against whatever context the cell
        // receives.
        tempsLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNModel.HasTemps));
        // The color switches between the two resources with the app's light or dark theme; both
        // casts assume the resources exist and are Color values.
        tempsLabel.SetAppThemeColor(Label.TextColorProperty,
            (Color)FindResource("TemperatureTextColorLight"),
            (Color)FindResource("TemperatureTextColorDark"));
        layout.Children.Add(tempsLabel);

        var lpnCaption = new Label
        {
            Text = "LPN",
            MaxLines = 1,
            FontSize = fontSize,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0d, 0d, 0d, 0d)
        };
        layout.Children.Add(lpnCaption);

        var numberingLabel = new Label
        {
            MaxLines = 1,
            FontSize = fontSize,
            VerticalOptions = LayoutOptions.Center
        };
        numberingLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNModel.LPNumbering));
        layout.Children.Add(numberingLabel);

        // A long LPN is cut at the end rather than wrapped, and its color comes from the bound
        // LPTextColor instead of a fixed value.
        var lpnLabel = new Label
        {
            MaxLines = 1,
            FontSize = fontSize,
            VerticalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        lpnLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNModel.LPNNo));
        lpnLabel.SetBinding(Label.TextColorProperty, nameof(DetailLineLPNModel.LPTextColor));
        layout.Children.Add(lpnLabel);

        // Like the "LPN" caption, this is fixed text with no binding.
        var palletCaption = new Label
        {
            Text = "Pallet: ",
            MaxLines = 1,
            FontSize = fontSize,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0d, 0d, 0d, 0d)
        };
        layout.Children.Add(palletCaption);

        var palletLabel = new Label
        {
            MaxLines = 1,
            FontSize = fontSize,
            VerticalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        palletLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNModel.PalletNumber));
        layout.Children.Add(palletLabel);

        // Labels appear left to right in the order they were added.
        return new ViewCell { View = layout };
    }
}
