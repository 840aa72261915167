namespace WelveRio.Controls;

/// <summary>
/// A label that opens its Url in the browser when tapped.
/// </summary>
public class HyperlinkLabel : Label
{
    public static readonly BindableProperty UrlProperty = BindableProperty.Create(nameof(Url), typeof(string), typeof(HyperlinkLabel));

    public string Url
    {
        get => (string)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public HyperlinkLabel()
    {
        TextDecorations = TextDecorations.Underline;
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await OpenUrlAsync()) });
    }

    private async Task OpenUrlAsync()
    {
        if (string.IsNullOrWhiteSpace(Url))
            return;
        try
        {
            await Launcher.OpenAsync(Url);
        }
        catch (Exception ex)
        {
            // No browser can be opened (e.g. no launcher on this platform).
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }
}
