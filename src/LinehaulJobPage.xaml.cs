/*
 * Shows one manifest's linehaul job by binding to a view model that loads that manifest's detail.
 */
using WelveRio.ViewModels;

namespace WelveRio;

public partial class LinehaulJobPage : ContentPage
{
    LinehaulJobViewModel _viewModel;
    public LinehaulJobPage(int manifestId)
    {
        BindingContext = _viewModel = new LinehaulJobViewModel();
        _viewModel.LoadLinehaulJobDetail(manifestId);
        // Runs after BindingContext is set, so the XAML bindings created here attach to this view
        // model.
        InitializeComponent();
    }
}
