/*
 * A list cell whose content is built from its paired XAML markup.
 */
using WelveRio.UIClasses;

namespace WelveRio;

public partial class MultiSelectJobViewCell : ViewCell
{
	public MultiSelectJobViewCell()
	{
		// Without this call, the views declared in the XAML are never created.
		InitializeComponent();
	}
}
