/*
 * Menu page that owns its view model as binding context and forwards refresh and selection
 * requests to it, setting the list's selected item from what the model returns.
 */
using WelveRio.ViewModels;

namespace WelveRio;

public partial class FlyoutMenuPage : ContentPage
{
    private readonly FlyoutMenuViewModel _viewModel;
    public FlyoutMenuPage()
    {
        InitializeComponent();
        // The field and binding context share one instance, so later calls change what the view
        // shows.
        BindingContext = _viewModel = new FlyoutMenuViewModel();
    }
    
    internal void SelectFirstMenuItem()
    {
        MenuItemsView.SelectedItem = _viewModel.GetFirstMenuItem();
    }

    internal void RefreshEnabledMenuItems()
    {
        _viewModel.RefreshEnabledMenuItems();
    }

    internal void SelectMenuPage(MenuItem menuItem)
    {
        var mainMenuItem = _viewModel.GetMainPageMenuItem(menuItem);
        // When no main item matches, the current selection stays unchanged.
        if (mainMenuItem is not null)
        {
            MenuItemsView.SelectedItem = mainMenuItem;
        }
    }
}
