/*
 * Loads the page's content from its XAML and adds no behaviour.
 */
using WelveRio.ViewModels;

namespace WelveRio;

public partial class CaptureFridgeTempPage : ContentPage
{
	public CaptureFridgeTempPage()
    {
        InitializeComponent();
    }
}
