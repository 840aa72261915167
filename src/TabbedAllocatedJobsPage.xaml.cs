/*
 * Builds a three-tab page of job views, giving each tab an icon drawn from an IconFont glyph in
 * the default text colour.
 */
using WelveRio.Resources;

namespace WelveRio;

public partial class TabbedAllocatedJobsPage : TabbedPage
{
	public TabbedAllocatedJobsPage(IServiceProvider serviceProvider)
	{
		InitializeComponent();
		// Only this first tab comes from the service provider; the other two tabs are constructed
		// directly.
		var singleJobInterface = serviceProvider.GetRequiredService<AllocatedJobsPage>();
		singleJobInterface.IconImageSource = HelperFunctions.GenerateFontImageByGlyph("\uf1a3", AppResources.DefaultTextColor, "IconFont");
		Children.Add(singleJobInterface);
		Children.Add(new MultiSelectAllocatedJobsPage()
		{
			Title = "Multi-Select",
			IconImageSource = HelperFunctions.GenerateFontImageByGlyph("\uf10a", AppResources.DefaultTextColor, "IconFont"),
		});
		Children.Add(new JobGroupingPage()
		{
			Title = "Grouped",
			IconImageSource = HelperFunctions.GenerateFontImageByGlyph("\uf272", AppResources.DefaultTextColor, "IconFont"),
		});
	}
}
