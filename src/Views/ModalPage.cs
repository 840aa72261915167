/*
 * A content page that swallows back-button presses, so the back button cannot pop it.
 */
namespace WelveRio.Views;

public class ModalPage : ContentPage
{
	protected override bool OnBackButtonPressed()
	{
		return true;
	}
}
