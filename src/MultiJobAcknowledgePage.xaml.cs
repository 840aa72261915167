/*
 * Acts as a modal page whose view model is built from a page type; appearing starts an app timer
 * for the Allocate or Unallocate type and tells the display queue, and disappearing unregisters
 * the view model's messenger.
 */
using WelveRio.ViewModels;
using WelveRio.Views;
using WelveRio.Misc;

namespace WelveRio;

public partial class MultiJobAcknowledgePage
    : ModalPage
{
    private MultiJobAcknowledgeViewModel _viewModel;

    /// <summary>
    /// With None, neither timer starts in OnAppearing.
    /// </summary>
    public MultiJobAcknowledgePage()
        : this(PageType.None)
    {
    }

	public MultiJobAcknowledgePage(PageType pageType)
	{
        // The binding context is set before InitializeComponent, so XAML bindings resolve against
        // this view model.
        BindingContext = _viewModel = new MultiJobAcknowledgeViewModel(pageType);
		InitializeComponent();
	}

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_viewModel.PageType == PageType.Allocate)
        {
            App.StartPlayAckTimer();
        }
        else if (_viewModel.PageType == PageType.Unallocate)
        {
            App.StartPlayUnallocatedTimer();
        }
        DisplayQueue.Instance.PauseIfPageIsQueued(this);
    }

    protected override void OnDisappearing()
    {
        _viewModel?.UnregisterMessenger();
        base.OnDisappearing();
    }

	public enum PageType
	{
		None,
		Allocate,
		Unallocate
	}
}
