/*
 * Defines a list cell whose content is built from its paired XAML markup.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio;

public partial class JobNumberViewCell : ViewCell
{
	public JobNumberViewCell()
	{
		InitializeComponent();
	}
}
