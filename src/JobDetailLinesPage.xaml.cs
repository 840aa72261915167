/*
 * Code-behind for a page that lists job detail lines, with the view model created once and used as
 * the binding context. When its FutileButtonVisible flag is true, a toolbar button bound to
 * ActionCommand is added. The lines are regenerated on every appearance. A tap toggles a line's
 * selection and may open an LPN page for that line.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AppCenter.Crashes;
using WelveRio.ViewModels;
using WelveRio.ViewModels.CellViewModels;

namespace WelveRio;

public partial class JobDetailLinesPage
{
    readonly JobDetailLinesViewModel _viewModel;
    public JobDetailLinesPage()
    {
        InitializeComponent();
        BindingContext = _viewModel = new JobDetailLinesViewModel();
        
        if (_viewModel.FutileButtonVisible)
        {
            ToolbarItems.Add(new ToolbarItem
            {
                Command = _viewModel.ActionCommand,
                IconImageSource = HelperFunctions.GenerateFontImageByGlyph("\uF131"),
                Order = ToolbarItemOrder.Primary,
            });
        }
    }
    
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.GenerateJobDetailLines();
    }

    void MyListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // Clearing the list's selection leaves the cell's Selected flag as the only selection
        // state.
        DetailLinesListView.SelectedItem = null;
    }
    
    async void MyListView_OnItemTapped(object sender, ItemTappedEventArgs e)
    {
        if (e.Item is DetailLineCellViewModel detailLine)
        {
            try
            {
                // The list is disabled while navigating so a second tap can't push a duplicate
                // page; the finally block re-enables it even after an error.
                DetailLinesListView.IsEnabled = false;
                detailLine.Selected = !detailLine.Selected;
                DetailLinesListView.SelectedItem = null;

                var database = Database.Instance;
                // The LPN page opens only when all four settings hold, including a non-empty
                // prefix list.
                if (database.LinkLPNsToDetailLinesEnabled
                    && !database.FutileMode
                    && database.IsLicensePlateManagementOn
                    && database.FreightLPNPrefixList.Any())
                {
                    await App.NavigationPushAsync(new DetailLineLPNPage(detailLine));
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra(
                    $"{GetType().Name}.{nameof(MyListView_OnItemTapped)}"));
            }
            finally
            {
                DetailLinesListView.IsEnabled = true;
            }
        }
    }
}
