/*
 * Builds in code the visual tree of a disabled list cell for a job. It shows a header with the job
 * number and service code, then rows whose text, some colours and visibility bind to properties of
 * the cell's binding context. InitializeComponent resolves the platform font size and the shared
 * resources once. It then composes the rows through static helpers that take that size and accent
 * colour as arguments, and ends the cell with a one-unit rule.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace WelveRio;

public partial class JobNumberViewCell : ViewCell
{
	public JobNumberViewCell()
	{
		InitializeComponent();
	}

	private void InitializeComponent()
	{
		var fontSize = new OnPlatform<double>();
		fontSize.Platforms.Add(new On { Platform = new List<string> { "iOS" }, Value = 14d });
		fontSize.Platforms.Add(new On { Platform = new List<string> { "Android" }, Value = 16d });
		double size = fontSize;

		var orange = GetResource<Color>("ObderoOrange");

		IsEnabled = false;

		var root = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			Spacing = 0,
			Margin = new Thickness(0, 5, 0, 0),
			Resources = new ResourceDictionary { { "fontSize", fontSize } }
		};

		// Job number and service code
		var header = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			Spacing = 0,
			Padding = new Thickness(0),
			Margin = new Thickness(0)
		};
		var jobNumber = new Label { Style = GetResource<Style>("JobNumberStyle") };
		jobNumber.SetBinding(Label.TextProperty, "JobNumber");
		header.Children.Add(jobNumber);

		var serviceStack = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.EndAndExpand,
			Spacing = 0,
			Padding = new Thickness(0),
			Margin = new Thickness(0)
		};
		var serviceCode = new Label { FontSize = size, FontAttributes = FontAttributes.Bold };
		serviceCode.SetBinding(Label.TextProperty, "ServiceCode");
		serviceStack.Children.Add(serviceCode);
		header.Children.Add(serviceStack);
		root.Children.Add(header);

		// Charge to
		var chargeRow = CreateRow(StackOrientation.Horizontal, 0, "IsChargeToVisible");
		chargeRow.Children.Add(new Label { FontSize = size, Text = "Charge To: " });
		chargeRow.Children.Add(CreateValue("ChargeTo", size));
		root.Children.Add(chargeRow);

		// Ready and close times
		var timesRow = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			Spacing = 5,
			Padding = new Thickness(0, 2, 0, 0),
			Margin = new Thickness(0)
		};
		timesRow.Children.Add(CreateCaption("Ready:", orange, size));
		var readyAt = CreateValue("ReadyAt", size);
		readyAt.SetBinding(Label.TextColorProperty, "ReadyAtColour");
		timesRow.Children.Add(readyAt);
		var closeCaption = CreateCaption("Close:", orange, size);
		closeCaption.Margin = new Thickness(10, 0, 0, 0);
		timesRow.Children.Add(closeCaption);
		timesRow.Children.Add(CreateValue("CloseTime", size));

		var iconStack = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.EndAndExpand,
			Spacing = 0,
			Padding = new Thickness(0),
			Margin = new Thickness(0)
		};
		var foodIcon = new Label
		{
			FontSize = 16,
			FontFamily = GetResource<string>("IconFont"),
			Text = GetResource<string>("FoodIcon"),
			Margin = new Thickness(0, 0, 3, 0)
		};
		foodIcon.SetAppThemeColor(Label.TextColorProperty, GetResource<Color>("FoodIconTextColorLight"), GetResource<Color>("FoodIconTextColorDark"));
		foodIcon.SetBinding(VisualElement.IsVisibleProperty, "IsFood");
		iconStack.Children.Add(foodIcon);
		timesRow.Children.Add(iconStack);
		root.Children.Add(timesRow);

		// Sender and receiver references
		root.Children.Add(CreateReferenceRow("IsSenderReferenceVisible", "Sender Ref:", "SenderReference", orange, size));
		root.Children.Add(CreateReferenceRow("IsReceiverReferenceVisible", "Receiver Ref:", "ReceiverReference", orange, size));

		// Scheduled time
		var runsheetRow = CreateRow(StackOrientation.Horizontal, 5, "IsRunsheetTimeVisible");
		runsheetRow.Children.Add(CreateCaption("Scheduled: ", orange, size));
		var runsheetTime = new Label { FontSize = size, TextColor = Colors.Red, FontAttributes = FontAttributes.Bold };
		runsheetTime.SetBinding(Label.TextProperty, "RunsheetTime");
		runsheetRow.Children.Add(runsheetTime);
		root.Children.Add(runsheetRow);

		// Delivery requested
		var deliveryRow = CreateRow(StackOrientation.Horizontal, 5, "IsDeliveryRequestedVisible");
		deliveryRow.Children.Add(CreateCaption("Del Req:", orange, size));
		var deliveryRequested = CreateValue("DeliveryRequested", size);
		deliveryRequested.TextColor = Colors.Red;
		deliveryRow.Children.Add(deliveryRequested);
		root.Children.Add(deliveryRow);

		// Window or timeslot
		var windowRow = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			Margin = new Thickness(0, 2, 0, 0),
			VerticalOptions = LayoutOptions.StartAndExpand,
			HorizontalOptions = LayoutOptions.FillAndExpand
		};
		windowRow.SetBinding(VisualElement.IsVisibleProperty, "HasWindowOrTimeslot");
		var windowStack = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			Spacing = 5,
			Margin = new Thickness(0, 0, 10, 0)
		};
		windowStack.SetBinding(VisualElement.IsVisibleProperty, "HasWindow");
		windowStack.Children.Add(CreateCaption("Window:", orange, size));
		windowStack.Children.Add(CreateValue("WindowHours", size));
		windowRow.Children.Add(windowStack);
		var timeslot = new Label
		{
			FontSize = size,
			Text = "TIMESLOT",
			FontAttributes = FontAttributes.Bold,
			TextColor = Colors.Red
		};
		timeslot.SetBinding(VisualElement.IsVisibleProperty, "HasTimeslot");
		windowRow.Children.Add(timeslot);
		root.Children.Add(windowRow);

		// Booking references
		root.Children.Add(CreateBookingRow("HasBookingReference1", "Booking Ref 1:", "TimeslotBookingReference1", orange, size));
		root.Children.Add(CreateBookingRow("HasBookingReference2", "Booking Ref 2:", "TimeslotBookingReference2", orange, size));

		// General instructions
		var instructionsRow = CreateRow(StackOrientation.Vertical, 0, "IsGeneralInstructionsVisible");
		instructionsRow.Children.Add(CreateCaption("General Instructions:", orange, size));
		var instructions = new Label { FontSize = size, FontAttributes = FontAttributes.Italic };
		instructions.SetBinding(Label.TextProperty, "GeneralInstructions");
		instructionsRow.Children.Add(instructions);
		root.Children.Add(instructionsRow);

		// Cash to collect
		var cashRow = CreateRow(StackOrientation.Horizontal, 5, "IsCashJob");
		var cashDescription = new Label { FontSize = size, TextColor = orange };
		cashDescription.SetBinding(Label.TextProperty, "CashDescription");
		cashRow.Children.Add(cashDescription);
		var cashToCollect = CreateValue("CashToCollect", size);
		cashToCollect.TextColor = Colors.Green;
		cashRow.Children.Add(cashToCollect);
		root.Children.Add(cashRow);

		// Commission
		var commissionRow = CreateRow(StackOrientation.Horizontal, 5, "ShowSubbieCommission");
		commissionRow.Children.Add(CreateCaption("Commission:", orange, size));
		var commission = CreateValue("SubbieCommission", size);
		commission.TextColor = Colors.Green;
		commissionRow.Children.Add(commission);
		root.Children.Add(commissionRow);

		// Dangerous goods
		var dgRow = CreateRow(StackOrientation.Horizontal, 0, "HasDG");
		dgRow.Children.Add(CreateCaption("DG:", orange, size));
		dgRow.Children.Add(CreateValue("DGList", size));
		root.Children.Add(dgRow);

		root.Children.Add(new BoxView
		{
			BackgroundColor = orange,
			HeightRequest = 1,
			Margin = new Thickness(0, 5, 0, 10)
		});

		View = root;
	}

	private static StackLayout CreateRow(StackOrientation orientation, double spacing, string visibilityPath)
	{
		var row = new StackLayout
		{
			Orientation = orientation,
			Spacing = spacing,
			Margin = new Thickness(0, 2, 0, 0)
		};
		// The path resolves against the binding context inherited from the cell, so the same
		// helper serves any boolean visibility property.
		row.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
		return row;
	}

	private static Label CreateCaption(string text, Color color, double size)
	{
		return new Label { Text = text, TextColor = color, FontSize = size };
	}

	private static Label CreateValue(string path, double size)
	{
		var label = new Label { FontSize = size, FontAttributes = FontAttributes.Bold };
		label.SetBinding(Label.TextProperty, path);
		return label;
	}

	private static StackLayout CreateReferenceRow(string visibilityPath, string caption, string valuePath, Color color, double size)
	{
		var row = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			Margin = new Thickness(0, 2, 0, 0),
			VerticalOptions = LayoutOptions.StartAndExpand,
			HorizontalOptions = LayoutOptions.FillAndExpand
		};
		row.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);

		var captionLabel = CreateCaption(caption, color, size);
		// The minimum width and no-wrap setting stop the caption from shrinking, so a long
		// reference wraps in the value column instead.
		captionLabel.MinimumWidthRequest = 100;
		captionLabel.LineBreakMode = LineBreakMode.NoWrap;
		row.Children.Add(captionLabel);

		var valueStack = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			Spacing = 0,
			Margin = new Thickness(0, 0, 0, 2),
			VerticalOptions = LayoutOptions.StartAndExpand
		};
		var value = CreateValue(valuePath, size);
		value.LineBreakMode = LineBreakMode.WordWrap;
		value.VerticalOptions = LayoutOptions.Start;
		valueStack.Children.Add(value);
		row.Children.Add(valueStack);
		return row;
	}

	private static StackLayout CreateBookingRow(string visibilityPath, string caption, string valuePath, Color color, double size)
	{
		var row = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			Margin = new Thickness(0, 2, 0, 0),
			VerticalOptions = LayoutOptions.StartAndExpand,
			HorizontalOptions = LayoutOptions.FillAndExpand
		};
		row.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
		row.Children.Add(CreateCaption(caption, color, size));

		var value = new Label { FontSize = size };
		// The booking value takes its colour from ReadyAtColour, matching the ready time above.
		value.SetBinding(Label.TextColorProperty, "ReadyAtColour");
		value.SetBinding(Label.TextProperty, valuePath);
		row.Children.Add(value);
		return row;
	}

	/// <summary>
	/// Returns default when there is no current Application or the key is absent, so a missing
	/// colour or font yields null or an empty colour instead of throwing; an OnPlatform<T> gives its
	/// value for the current platform; a value of another type still throws on the cast.
	/// </summary>
	private static T GetResource<T>(string key)
	{
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
			return value is OnPlatform<T> p ? p : (T)value;
		return default;
	}
}
