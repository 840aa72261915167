/*
 * MAUI page code-behind whose constructor only loads its build-time-compiled XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class DriverMessagesPage : ContentPage
{
    public DriverMessagesPage()
    {
        // Builds the XAML-declared elements, so it must run before they are used.
        InitializeComponent();
    }
}
