/*
 * Wraps a root page in an orange navigation bar with a custom title view, then injects the
 * notification panel into that page or, if it is tabbed, into each content-page tab.
 */
using WelveRio.Resources;
using WelveRio.Views.BaseViews;

namespace WelveRio.Views;

public class ObderoNavigationPage : NavigationPage
{
	public ObderoNavigationPage(Page page) : base(page)
	{
		BarBackgroundColor = AppResources.ObderoOrange;
		BarTextColor = Colors.White;
		SetTitleView(page, new TitleView(page.Title));
		if (page is TabbedPage tabbed)
		{
			foreach (var item in tabbed.Children)
			{
				if (item is ContentPage cp)
				{
					App.InjectNotificationPanel(cp);
				}
			}
		}
		else if (page is ContentPage cp)
		{
			App.InjectNotificationPanel(cp);
		}
	}
}
