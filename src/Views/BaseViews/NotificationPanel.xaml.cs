/*
 * Binds the panel to a view model it creates itself and forwards stop-listening requests to it;
 * the dismiss button does not hide anything directly.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Interfaces;
using WelveRio.Messages;
using WelveRio.ViewModels;

namespace WelveRio.Views.BaseViews;

public partial class NotificationPanel : IMessageListener
{
    private readonly NotificationPanelViewModel _viewModel;

    public NotificationPanel()
	{
		InitializeComponent();
        BindingContext = _viewModel = new NotificationPanelViewModel();
    }

    public void StopListeningForMessages()
    {
        _viewModel.StopListeningForMessages();
    }

    private void DismissButton_Clicked(object sender, EventArgs e)
    {
        // Hiding is left to whichever recipient handles HideNotificationPanel on the shared
        // default messenger.
        StrongReferenceMessenger.Default.Send(new HideNotificationPanel());
    }
}
