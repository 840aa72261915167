/*
 * MAUI view code-behind; its layout is declared in XAML.
 */
using Microsoft.Maui.Controls;

namespace WelveRio;

public partial class JobViewCell : ContentView
{
    public JobViewCell()
    {
        // Loads the XAML-declared content; without it the view renders empty.
        InitializeComponent();
    }
}
