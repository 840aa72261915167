/*
 * Creates its own view model, uses it as the binding context, and starts its asynchronous
 * initialisation whenever the binding context changes.
 */
using WelveRio.ViewModels;

namespace WelveRio;

public partial class FutileReasonsPage : ContentPage
{
    private readonly FutileReasonsViewModel _viewModel;

    internal FutileReasonsPage()
    {
        InitializeComponent();

        // The chained assignment sets _viewModel before BindingContext, so the override triggered
        // by this setter finds the field already set.
        BindingContext = _viewModel = new FutileReasonsViewModel();
    }

    protected override async void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        await _viewModel.InitialiseAsync();
    }
}
