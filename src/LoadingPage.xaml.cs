/*
 * Defines a content page whose XAML is compiled at build time and loaded when constructed.
 */
namespace WelveRio;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoadingPage : ContentPage
{
    public LoadingPage()
    {
        // Builds the page's controls from its markup; skipping it leaves the page empty.
        InitializeComponent();
    }
}
