/*
 * Loads the map HTML through the view model when the binding context is set, then, after the web
 * view navigates, reads the current GPS position and either shows an alert or calls a page script
 * to move the map there.
 */
using WelveRio.ViewModels;

namespace WelveRio;

public partial class CurrentLocationMapPage : ContentPage {

  private readonly CurrentLocationMapViewModel _viewModel;

  public CurrentLocationMapPage(IServiceProvider serviceProvider) {
    InitializeComponent();
    // Setting the binding context triggers OnBindingContextChanged, which starts the HTML load.
    BindingContext = _viewModel = new CurrentLocationMapViewModel();
  }

  protected override async void OnBindingContextChanged() {
    base.OnBindingContextChanged();
    await _viewModel.LoadHTMLSourceAsync();
  }

  private async void WebView_Navigated(object sender, WebNavigatedEventArgs e) {
    var currentLocation = await GpsUpdater.Instance.CurrentPositionAsync();
    if (currentLocation is null) {
      await DisplayAlert(Title, "Current location not found", "OK");
    } else {
      // Invariant formatting keeps a period as the decimal separator in the script on any culture.
      await webView.EvaluateJavaScriptAsync(FormattableString.Invariant($"moveToLocation(map, {currentLocation.Latitude}, {currentLocation.Longitude}, 14, true);"));
    }
  }

}
