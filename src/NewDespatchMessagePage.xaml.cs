/*
 * Modal page that, each time it appears, runs the base handling, starts the app's new-message
 * timer, then hands itself to the shared display queue.
 */
using WelveRio.Misc;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class NewDespatchMessagePage : global::WelveRio.Views.ModalPage
{
    public NewDespatchMessagePage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        App.StartPlayNewMessageTimer();
        DisplayQueue.Instance.PauseIfPageIsQueued(this);
    }
}
