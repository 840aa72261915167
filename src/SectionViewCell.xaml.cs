/*
 * Table or list cell whose content comes from its compiled XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio;


[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SectionViewCell : ViewCell
{
	public SectionViewCell()
	{
		// Builds that XAML-declared content.
		InitializeComponent();
	}
}
