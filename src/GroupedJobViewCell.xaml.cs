/*
 * Defines a MAUI list cell whose layout is built from its XAML markup.
 */
using Microsoft.Maui.Controls;

namespace WelveRio;

public partial class GroupedJobViewCell : ViewCell
{
	public GroupedJobViewCell()
	{
		// Builds the XAML-defined content; without this call the cell shows nothing.
		InitializeComponent();
	}
}
