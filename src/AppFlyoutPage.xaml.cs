/*
 * Runs a flyout menu. Choosing an entry either swaps the detail area for a page resolved from the
 * service provider, or runs an in-place action: toggling break, logging out or reporting arrival
 * at the depot. The selection handler disables the menu while it works, then clears the selection,
 * re-enables the list and closes the flyout, so the same entry can be chosen again. _lastSelected
 * records the entry whose page is shown, so choosing it again does nothing until logout clears it.
 */
using WelveRio.ViewModels;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;

namespace WelveRio
{
    public partial class AppFlyoutPage : FlyoutPage
    {
        /// <summary>
        /// Entry whose page is currently in Detail; compared by Id to skip rebuilding the same
        /// page.
        /// </summary>
        private MainMenuItem _lastSelected;
        private readonly IServiceProvider _serviceProvider;

        public AppFlyoutPage(IServiceProvider serviceProvider)
        {
            InitializeComponent();
            _serviceProvider = serviceProvider;
            // Subscribing before SelectFirstMenuItem means that if that call sets the list
            // selection, this handler shows the first page.
            MenuPage.MenuItemsView.SelectionChanged += MenuItemsView_SelectionChanged;
            MenuPage.SelectFirstMenuItem();
        }

        public void RefreshEnabledMenuItems()
        {
            MenuPage.RefreshEnabledMenuItems();
        }

        #region IMenuPageController

        internal void SelectMenuPage(MenuItem menuItem)
        {
            MenuPage.SelectMenuPage(menuItem);
        }

        internal void SelectFirstMenuPage()
        {
            MenuPage.SelectFirstMenuItem();
        }

        #endregion

        private async void MenuItemsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing SelectedItem in the finally block raises SelectionChanged again; this null
            // check makes that second call do nothing.
            if (sender is CollectionView menuItemsView && menuItemsView.SelectedItem != null)
            {
                try
                {
                    // Keeps the user from picking another entry while the awaited work below is
                    // still running.
                    menuItemsView.IsEnabled = false;
                    if (menuItemsView.SelectedItem is MainMenuItem selectedItem && selectedItem.IsEnabled)
                    {
                        // Entries without a target page type are action buttons handled by Id
                        // rather than navigation targets.
                        if (selectedItem.TargetType == null)
                        {
                            await ProcessFunctionButtonAsync(selectedItem);
                        }
                        else
                        {
                            await ShowMenuPageAsync(selectedItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, HelperFunctions.CrashesExtra("MainPageTest.ListView_ItemSelected", null));
                }
                finally
                {
                    menuItemsView.SelectedItem = null;
                    menuItemsView.IsEnabled = true;
                    IsPresented = false;
                }
            }
        }

        private async Task ShowMenuPageAsync(MainMenuItem selectedItem)
        {
            try
            {
                // When nothing was selected before, _lastSelected?.Id is null and never matches,
                // so the first choice always builds a page.
                if (selectedItem.Id != _lastSelected?.Id)
                {
                    if (_lastSelected != null)
                    {
                        _lastSelected.IsSelected = false;
                    }
                    _lastSelected = selectedItem;
                    selectedItem.IsSelected = true;
                    // GetRequiredService throws when the type is not registered, which lands in
                    // the catch below; the alert only covers a registered service that is not a
                    // Page.
                    if (_serviceProvider.GetRequiredService(selectedItem.TargetType) is Page newPage)
                    {
                        Detail = App.NewNavigationPage(newPage);
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Oops!", "No page has been registered for that menu item...", "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }

        private async Task ProcessFunctionButtonAsync(MainMenuItem selectedItem)
        {
            switch (selectedItem.Id)
            {
                case MenuItem.Break:
                    // Break only flips the item's own toggle state; nothing else is sent or
                    // navigated here.
                    selectedItem.ToggledOn = !selectedItem.ToggledOn;
                    break;

                case MenuItem.Logout:
                    await HandlerDriverLogoutClickAsync();
                    break;

                case MenuItem.ArrivedAtDepot:
                    await SendArrivedAtDepotMessageAsync();
                    break;
            }
        }


        private async Task HandlerDriverLogoutClickAsync()
        {
            var count = Database.Instance.GetStoredRestMessageCount();
            // For example, a count of 1 reads "1 Job update is waiting", 3 reads "3 Job updates
            // are waiting", and 0 gives no warning at all.
            var updates = count == 1 ? "update is" : "updates are";
            var warning = count > 0 ? $"{count} Job {updates} waiting to be sent. If you logout now, this data may be lost.{Environment.NewLine}{Environment.NewLine}" : string.Empty;

            var bConfirm = await DisplayAlert("Driver Logout?", warning + "Are you sure you want to logout?", "Yes", "No");
            if (bConfirm)
            {
                // Forgetting the shown page makes the next choice of any entry, even the same one,
                // build a fresh page.
                _lastSelected = null;
                // Check for any logout check list and show it if required
                if (Database.Instance.ShowDriverLogoutCheckList(out int driverId, out int vehicleId, out DriverCheckListViewModel.WorkflowType workFlowType))
                {
                    // Logout is left to the checklist page in this branch instead of logging out
                    // directly.
                    App.ShowCheckListPage(ChecklistType.Logout, workFlowType, driverId, vehicleId, true, false);
                }
                else // Otherwise just logout
                {
                    await App.LogoutDriverAsync(false);
                }
            }
        }

        private async Task SendArrivedAtDepotMessageAsync()
        {
            try
            {
                await RestService.Instance.SendArivedAtLocalDepotAsync();
                // Only shown when the send finishes without throwing; a failure is logged and the
                // user sees no message.
                await Application.Current.MainPage.DisplayAlert("Arrived At Depot", "Operations has been notified that you have arrived", "OK");
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }

    }
}
