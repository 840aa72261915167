/*
 * Shows a page bound to the injected view model, passes login details to that view model, and puts
 * keyboard focus on the fleet code entry once the page has loaded.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Messages;
using WelveRio.ViewModels;
using VELVATRO.DTO;

namespace WelveRio;

public partial class FleetSelectionPage : ContentPage
{
    private readonly FleetSelectionPageViewModel _viewModel;
    public FleetSelectionPage(FleetSelectionPageViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;

        Loaded += FleetSelectionPage_Loaded;
    }

    /// <summary>
    /// Must be called with the login results before the user acts, since the view model holds the
    /// state the page's bindings show.
    /// </summary>
    public void Initialise(string loginCode, string loginPin, DriverLoginResponse response)
    {
        _viewModel.Initialise(loginCode, loginPin, response);
    }

    private void FleetSelectionPage_Loaded(object? sender, EventArgs e)
    {
        FleetCodeEntry.Focus();
    }
}
