/*
 * Page that creates a view model from its constructor arguments and binds itself to it.
 */
using WelveRio.ViewModels;

namespace WelveRio.Views;

public partial class MultiplePhotoPage : ContentPage
{
	private readonly MultiplePhotoViewModel _viewModel;

	public MultiplePhotoPage(string title, string relativePath, int minimumCount = 0)
	{
		InitializeComponent();
		// One instance serves as both the binding context and the private field.
		BindingContext = _viewModel = new MultiplePhotoViewModel(title, relativePath, minimumCount);
	}
}
