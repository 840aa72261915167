/*
 * Shows site contact details for one sender or receiver through a view model built from it,
 * selects an entry's whole text when it gains focus, and navigates back when done is tapped.
 */
using WelveRio.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace WelveRio;

public partial class SiteContactDetailsPage : ContentPage
{
	public SiteContactDetailsPage(VELVATRO.DTO.JobSenderReceiver senderReceiver)
	{
		InitializeComponent();
        BindingContext = new SiteContactDetailsViewModel(senderReceiver);
	}

    private void Entry_Focused(object? sender, FocusEventArgs e)
    {
        // Null text is skipped because the deferred selection reads its length.
        if (sender is not Entry entry || entry.Text == null)
            return;

        // The selection is queued on the dispatcher, so it runs after this focus handler returns.
        Dispatcher.Dispatch(() =>
        {
            entry.CursorPosition = 0;
            entry.SelectionLength = entry.Text.Length;
        });
    }

    private async void PalletBalancesDone_Clicked(object sender, EventArgs e)
    {
        await App.NavigationPopAsync();
    }
}
