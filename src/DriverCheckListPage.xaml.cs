/*
 * A modal page that builds its own checklist view model from the constructor arguments and binds
 * to it. Tapping a row flips that item's selection. On appearing it asks the display queue to
 * pause if this page is queued, and only a successful accept resumes it.
 */
using WelveRio.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using WelveRio.Views;
using WelveRio.UIClasses;
using WelveRio.Misc;

namespace WelveRio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DriverCheckListPage : ModalPage
    {
        private readonly DriverCheckListViewModel _viewModel;

        public DriverCheckListPage(ChecklistType type, DriverCheckListViewModel.WorkflowType workflowType, int fleetGroupId, int manifestOrRunsheetId)
        {
            _viewModel = new DriverCheckListViewModel(type, workflowType, fleetGroupId, manifestOrRunsheetId);
            // The binding context is set before InitializeComponent, so bindings created by the
            // XAML resolve against the view model straight away.
            BindingContext = _viewModel;
            
            InitializeComponent();
        }

        #region Events
        protected override void OnAppearing()
        {
            base.OnAppearing();
            DisplayQueue.Instance.PauseIfPageIsQueued(this);
        }

        void MyListView_OnItemSelected(System.Object sender, SelectedItemChangedEventArgs e)
        {
            // Clears the list's own selection so no row stays highlighted, since selection state
            // lives on each item instead.
            ChecklistView.SelectedItem = null;
        }

        void MyListView_OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Rows that are not UICheckListItem are ignored.
            if (e.Item is UICheckListItem item)
                item.Selected = !item.Selected;
        }

        /// <summary>
        /// Handler
        /// </summary>
        async void AcceptButton_ClickedAsync(System.Object sender, System.EventArgs e)
        {
            try
            {
                // Disabled so repeat taps can't start a second accept while the first is awaited;
                // the finally block re-enables it even if the call throws.
                AcceptButton.IsEnabled = false;

                // On false the page stays open and the queue remains paused.
                if (await _viewModel.OnAcceptButtonClicked())
                {
                    DisplayQueue.Instance.ResumeQueueIfPageIsQueued(this);
                }
            }
            finally
            {
                AcceptButton.IsEnabled = true;
            }
        }
        #endregion
    }
}
