/*
 * Builds the page from its XAML and binds it to the view model passed in.
 */
using WelveRio.UIClasses;
using WelveRio.ViewModels;
using Obdero.Client.Infrastructure.Exceptions;

namespace WelveRio;

public partial class LinehaulJobPage : ContentPage
{
	public LinehaulJobPage(LinehaulJobViewModel viewModel)
	{
		InitializeComponent();
		
		// Set after InitializeComponent, so the elements it created inherit this view model.
		BindingContext = viewModel;
	}
}
