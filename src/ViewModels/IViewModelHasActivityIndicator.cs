namespace WelveRio.ViewModels;

/// <summary>
/// A bool shall be used for signal UI for showing ActivityIndicator
/// </summary>
interface IViewModelHasActivityIndicator
{
    /// <summary>
    /// When true, the bound view shows its busy indicator; the implementer must raise change
    /// notification or the view will not update.
    /// </summary>
    bool ShowActivityIndicator { get; set; }
}
