/*
 * A list cell whose layout comes from its XAML, compiled at build time.
 */
namespace WelveRio;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class DetailLineViewCell : ViewCell
{
    public DetailLineViewCell()
    {
        // Named elements from the markup stay null until this runs.
        InitializeComponent();
    }
}
