/*
 * Builds the visual tree of a job list cell in code: suburb and instruction lines, a job header
 * with icon, times and flag images, optional detail rows, sender and receiver rows beside a
 * completion icon, and an orange separator. Almost every text, colour and visibility is bound by
 * path to the cell's binding context. The helper methods build the repeated rows. GetResource
 * supplies sizes, colours and glyphs, and throws if a key is missing, which stops construction.
 */
using WelveRio.UIClasses;
using System.Collections.Generic;

namespace WelveRio;

public partial class JobViewCell : ContentView
{
    /// <summary>
    /// Resources is replaced before the first GetResource call, so the view's own dictionary holds
    /// only the implicit row style and every named key falls through to the application's
    /// resources.
    /// </summary>
    private void InitializeComponent()
    {
        var rowStyle = new Style(typeof(HorizontalStackLayout));
        rowStyle.Setters.Add(new Setter { Property = StackBase.SpacingProperty, Value = 3d });
        Resources = new ResourceDictionary { rowStyle };

        var root = new VerticalStackLayout();

        var body = new VerticalStackLayout
        {
            Spacing = 0,
            Margin = new Thickness(5, 0)
        };

        var suburbsLabel = new Label { FontAttributes = FontAttributes.Bold };
        suburbsLabel.SetBinding(Label.TextProperty, "Suburbs");
        suburbsLabel.SetBinding(Label.TextColorProperty, "DefaultColour");
        suburbsLabel.FontSize = GetResource<double>("SuburbFontSize");
        body.Children.Add(suburbsLabel);

        var instructionsLabel = new Label
        {
            Text = "READ INSTRUCTIONS",
            TextColor = Colors.Red,
            FontAttributes = FontAttributes.Bold,
            FontSize = GetResource<double>("StandardFontSize")
        };
        instructionsLabel.SetBinding(VisualElement.IsVisibleProperty, "HasInstructions");
        body.Children.Add(instructionsLabel);

        var jobGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star))
        };

        var jobIcon = new Image { HeightRequest = 24, WidthRequest = 24 };
        Grid.SetColumn(jobIcon, 0);
        jobIcon.SetBinding(Image.SourceProperty, "IconSource");
        jobGrid.Children.Add(jobIcon);

        var details = new VerticalStackLayout();
        Grid.SetColumn(details, 1);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };

        var jobNoLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
        Grid.SetRow(jobNoLabel, 0);
        Grid.SetColumn(jobNoLabel, 0);
        jobNoLabel.SetBinding(Label.TextProperty, "JobNo");
        jobNoLabel.SetBinding(Label.TextColorProperty, "DefaultColour");
        headerGrid.Children.Add(jobNoLabel);

        var serviceCodeLabel = new Label
        {
            FontSize = GetResource<double>("StandardFontSize"),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End
        };
        Grid.SetRow(serviceCodeLabel, 0);
        Grid.SetColumn(serviceCodeLabel, 1);
        serviceCodeLabel.SetBinding(Label.TextProperty, "ServiceCode");
        serviceCodeLabel.SetBinding(Label.TextColorProperty, "DefaultColour");
        headerGrid.Children.Add(serviceCodeLabel);

        details.Children.Add(headerGrid);

        var pickupLegLabel = new Label
        {
            Text = "Pickup leg not completed",
            TextColor = Colors.Red,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16
        };
        Grid.SetRow(pickupLegLabel, 1);
        Grid.SetColumn(pickupLegLabel, 0);
        pickupLegLabel.SetBinding(VisualElement.IsVisibleProperty, "XDockPUPLegIsNotCompleted");
        details.Children.Add(pickupLegLabel);

        var timesGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };

        var timesRow = new HorizontalStackLayout { Spacing = 10 };
        Grid.SetColumn(timesRow, 0);

        var readyAtRow = new HorizontalStackLayout();
        readyAtRow.Children.Add(CreateCaption("Ready At:"));
        var readyAtLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = GetResource<double>("StandardFontSize")
        };
        readyAtLabel.SetBinding(Label.TextProperty, "ReadyAt");
        readyAtLabel.SetBinding(Label.TextColorProperty, "ReadyAtColour");
        readyAtRow.Children.Add(readyAtLabel);
        timesRow.Children.Add(readyAtRow);

        var closeRow = new HorizontalStackLayout();
        closeRow.Children.Add(CreateCaption("Close:"));
        var closeTimeLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = GetResource<double>("StandardFontSize")
        };
        closeTimeLabel.SetBinding(Label.TextProperty, "CloseTime");
        closeTimeLabel.SetBinding(Label.TextColorProperty, "DefaultColour");
        closeRow.Children.Add(closeTimeLabel);
        timesRow.Children.Add(closeRow);

        var foodIconLabel = new Label
        {
            Text = GetResource<string>("FoodIcon"),
            FontFamily = GetResource<string>("IconFont"),
            FontSize = 16
        };
        foodIconLabel.SetAppThemeColor(Label.TextColorProperty,
            GetResource<Color>("FoodIconTextColorLight"),
            GetResource<Color>("FoodIconTextColorDark"));
        foodIconLabel.SetBinding(VisualElement.IsVisibleProperty, "IsFood");
        timesRow.Children.Add(foodIconLabel);

        timesGrid.Children.Add(timesRow);

        var flagsRow = new HorizontalStackLayout
        {
            Spacing = 0,
            HorizontalOptions = LayoutOptions.End
        };
        Grid.SetColumn(flagsRow, 1);

        var dangerousGoodsImage = new Image
        {
            Source = ImageSource.FromFile("dangerous_goods.png"),
            HeightRequest = 16,
            WidthRequest = 16
        };
        dangerousGoodsImage.SetBinding(VisualElement.IsVisibleProperty, "HasDangerousGoods");
        flagsRow.Children.Add(dangerousGoodsImage);

        var cashImage = new Image
        {
            Source = ImageSource.FromFile("dollar.png"),
            HeightRequest = 16,
            WidthRequest = 16
        };
        cashImage.SetBinding(VisualElement.IsVisibleProperty, "IsCashJob");
        flagsRow.Children.Add(cashImage);

        timesGrid.Children.Add(flagsRow);
        details.Children.Add(timesGrid);

        details.Children.Add(CreateDetailRow("ShowSenderReference", "Sender Ref:", true, -1,
            "SenderReference", null));
        details.Children.Add(CreateDetailRow("ShowReceiverReference", "Receiver Ref:", true, 80,
            "ReceiverReference", null));
        details.Children.Add(CreateDetailRow("ShowContainerNo", "Container No:", true, -1,
            "ContainerInfo.ContainerNumber", null));
        details.Children.Add(CreateDetailRow("ShowDeliveryReq", "Del Req:", false, -1,
            "DeliveryRequiredTime", Colors.Red));
        details.Children.Add(CreateDetailRow("ShowSubbieCommission", "Commission:", true, 80,
            "SubbieCommission", Colors.Green));

        jobGrid.Children.Add(details);
        body.Children.Add(jobGrid);

        var addressGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            RowSpacing = 0
        };

        var pickupRow = CreatePartyRow("PickupDescription", "SenderName", "SenderTextColour");
        Grid.SetRow(pickupRow, 0);
        Grid.SetColumn(pickupRow, 0);
        addressGrid.Children.Add(pickupRow);

        var deliveryRow = CreatePartyRow("DeliveryDescription", "ReceiverName", "ReceiverTextColour");
        Grid.SetRow(deliveryRow, 1);
        Grid.SetColumn(deliveryRow, 0);
        addressGrid.Children.Add(deliveryRow);

        var completionImage = new Image
        {
            HorizontalOptions = LayoutOptions.End,
            HeightRequest = 32,
            WidthRequest = 32
        };
        Grid.SetRow(completionImage, 0);
        Grid.SetRowSpan(completionImage, 2);
        Grid.SetColumn(completionImage, 1);
        completionImage.SetBinding(Image.SourceProperty, "JobCompletionStatusIcon");
        addressGrid.Children.Add(completionImage);

        body.Children.Add(addressGrid);
        root.Children.Add(body);

        var separator = new BoxView
        {
            Color = GetResource<Color>("ObderoOrange"),
            HeightRequest = 1,
            Margin = new Thickness(0, 3)
        };
        root.Children.Add(separator);

        Content = root;
    }

    private Label CreateCaption(string text)
    {
        return new Label
        {
            Text = text,
            TextColor = GetResource<Color>("ObderoOrange"),
            FontSize = GetResource<double>("StandardFontSize")
        };
    }

    /// <summary>
    /// A negative minimumWidth leaves the caption width unset; for example -1 for Sender Ref, while
    /// Receiver Ref and Commission get 80. A null valueColour binds the value to DefaultColour
    /// instead.
    /// </summary>
    private HorizontalStackLayout CreateDetailRow(string visiblePath, string caption, bool noWrap,
        double minimumWidth, string valuePath, Color valueColour)
    {
        var row = new HorizontalStackLayout();
        // Visibility is bound on the whole row so the caption and value hide together.
        row.SetBinding(VisualElement.IsVisibleProperty, visiblePath);

        var captionLabel = CreateCaption(caption);
        if (minimumWidth >= 0)
            captionLabel.MinimumWidthRequest = minimumWidth;
        if (noWrap)
            captionLabel.LineBreakMode = LineBreakMode.NoWrap;
        row.Children.Add(captionLabel);

        var valueLabel = new Label();
        valueLabel.SetBinding(Label.TextProperty, valuePath);
        if (valueColour != null)
            valueLabel.TextColor = valueColour;
        else
            valueLabel.SetBinding(Label.TextColorProperty, "DefaultColour");
        valueLabel.FontSize = GetResource<double>("StandardFontSize");
        valueLabel.FontAttributes = FontAttributes.Bold;
        row.Children.Add(valueLabel);

        return row;
    }

    private HorizontalStackLayout CreatePartyRow(string descriptionPath, string namePath, string nameColourPath)
    {
        var row = new HorizontalStackLayout();

        var descriptionLabel = new Label
        {
            TextColor = Colors.Gray,
            FontSize = GetResource<double>("StandardFontSize")
        };
        descriptionLabel.SetBinding(Label.TextProperty, descriptionPath);
        row.Children.Add(descriptionLabel);

        var nameLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = GetResource<double>("StandardFontSize")
        };
        nameLabel.SetBinding(Label.TextProperty, namePath);
        nameLabel.SetBinding(Label.TextColorProperty, nameColourPath);
        row.Children.Add(nameLabel);

        return row;
    }

    /// <summary>
    /// Looks in this view's own Resources first, then the application's; throws if neither has the
    /// key; an OnPlatform<T> gives its value for the current platform, and the cast throws if the
    /// stored value is not a T.
    /// </summary>
    private T GetResource<T>(string key)
    {
        // An OnPlatform<T> resource is returned through its implicit conversion to T.
        if (Resources.TryGetValue(key, out object value))
            return value is OnPlatform<T> p ? p : (T)value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value is OnPlatform<T> q ? q : (T)value;
        throw new KeyNotFoundException($"Resource '{key}' not found.");
    }
}
