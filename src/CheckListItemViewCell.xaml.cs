namespace WelveRio;

public partial class CheckListItemViewCell : ViewCell
{
	public CheckListItemViewCell()
	{
		// Rows are UICompletionOption or UICheckListItem, so the bindings are not compiled
		// against one type: both have Description and Selected.
		InitializeComponent();
	}
}
