/*
 * Drives a page that, each time it appears, registers itself with the shared JobActionController
 * when that is in use and re-enables its view model's next button, while tapping a row flips that
 * completion option's Selected flag.
 */
using WelveRio.Misc;
using WelveRio.UIClasses;
using WelveRio.ViewModels;

namespace WelveRio;

public partial class CompletionOptionsPage : ContentPage
{
    public CompletionOptionsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (JobActionController.Instance.InUse)
        {
            JobActionController.Instance.SetCompletionOptionsCurrentPage();
        }

        // The cast throws if BindingContext is not a CompletionOptionsPageViewModel.
        var context = (CompletionOptionsPageViewModel)BindingContext;
        context.NextButtonClickCommandCanExecute = true;
    }

    void MyListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        DeliveryOptionslistView.SelectedItem = null;
    }

    // Onclick on cell action.
    private void MyListView_OnItemTapped(object? sender, ItemTappedEventArgs e)
    {
        if (e.Item is UICompletionOption item)
            item.Selected = !item.Selected;

        // List selection is cleared so that only the Selected flag records the choice.
        DeliveryOptionslistView.SelectedItem = null;
    }
}
