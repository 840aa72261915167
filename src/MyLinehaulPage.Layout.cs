/*
 * Builds the linehaul page in code: a pull-to-refresh list of jobs bound to the view model, with a
 * centred busy overlay above it.
 */
using WelveRio.Resources;
using WelveRio.ViewModels;
using Microsoft.Maui.Layouts;

namespace WelveRio;

public partial class MyLinehaulPage : ContentPage
{
    private CollectionView LinehaulJobsView;
    private object LoadLinehaulJobTemplate() => new JobSummaryTemplate { root = this }.LoadDataTemplate();

    /// <summary>
    /// The style lookups run before Resources is replaced below, so they resolve against the page
    /// dictionary that exists at that point and then the application resources.
    /// </summary>
    private void InitializeComponent()
    {
        var captionLabelStyle = new Style(typeof(Label));
        captionLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = FindResource("ObderoOrange") });
        captionLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = FindResource("StandardFontSize") });

        var largeFontSize = new OnPlatform<double>();
        largeFontSize.Platforms.Add(new On { Platform = new List<string> { "Android" }, Value = 20d });
        largeFontSize.Platforms.Add(new On { Platform = new List<string> { "iOS" }, Value = 20d });

        var dataLabelStyle = new Style(typeof(Label));
        dataLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = FindResource("StandardFontSize") });
        dataLabelStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        dataLabelStyle.Setters.Add(new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.WordWrap });

        Resources = new ResourceDictionary
        {
            { "CaptionLabelStyle", captionLabelStyle },
            { "LargeFontSize", largeFontSize },
            { "DataLabelStyle", dataLabelStyle },
            { "DepartSwipeBackgroundColor", Colors.LightGreen },
            { "ArriveSwipeBackgroundColor", Colors.ForestGreen }
        };

        Title = "My Linehaul";

        var rootLayout = new AbsoluteLayout { Margin = new Thickness(5) };

        var refreshView = new RefreshView
        {
            RefreshColor = (Color)FindResource("ObderoOrange")
        };
        AbsoluteLayout.SetLayoutBounds(refreshView, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(refreshView, AbsoluteLayoutFlags.All);
        refreshView.SetBinding(RefreshView.IsRefreshingProperty, "IsBusy");
        refreshView.SetBinding(RefreshView.CommandProperty, "RefreshCommand");

        LinehaulJobsView = new CollectionView
        {
            StyleId = "LinehaulJobsView",
            SelectionMode = SelectionMode.None
        };
        LinehaulJobsView.SetBinding(ItemsView.ItemsSourceProperty, "SummaryLinehaulJobs");

        var emptyLabel = new Label
        {
            Text = "No upcoming Linehaul trips found",
            FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            FontAttributes = FontAttributes.Italic,
            TextColor = (Color)FindResource("ObderoOrange"),
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(10)
        };
        LinehaulJobsView.EmptyView = emptyLabel;
        LinehaulJobsView.ItemTemplate = new DataTemplate(LoadLinehaulJobTemplate);

        refreshView.Content = LinehaulJobsView;
        rootLayout.Children.Add(refreshView);

        var activityBackground = new ContentView
        {
            Style = (Style)FindResource("ActivityIndicatorBackground")
        };
        activityBackground.SetBinding(VisualElement.IsVisibleProperty, "ShowActivityIndicator");
        rootLayout.Children.Add(activityBackground);

        var activityIndicator = new ActivityIndicator();
        AbsoluteLayout.SetLayoutBounds(activityIndicator, new Rect(0.5, 0.5, -1, -1));
        AbsoluteLayout.SetLayoutFlags(activityIndicator, AbsoluteLayoutFlags.PositionProportional);
        activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "ShowActivityIndicator");
        activityIndicator.SetBinding(VisualElement.IsVisibleProperty, "ShowActivityIndicator");
        rootLayout.Children.Add(activityIndicator);

        Content = rootLayout;
    }

    /// <summary>
    /// Page resources take priority over application resources, and a missing key returns null.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
