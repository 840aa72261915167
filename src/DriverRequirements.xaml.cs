namespace WelveRio;

/// <summary>
/// Start-of-shift list of the driver's requirements (expired ones in red), accepted with Accept.
/// The view model is created in XAML.
/// </summary>
public partial class DriverRequirements : ContentPage
{
    public DriverRequirements()
    {
        InitializeComponent();
    }
}
