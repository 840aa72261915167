/*
 * Shows one linehaul job by building its labels, list and buttons in code and binding each one to
 * the LinehaulJobViewModel passed into the constructor. The constructor sets that view model as
 * BindingContext and then replaces the page content with the tree from BuildJobView. The new
 * controls inherit that context, so every string path resolves against the view model. Most paths
 * go through its LinehaulJob property, but the pickup grid's columns and both button commands bind
 * to members of the view model itself. Optional rows are hidden by boolean flags on the job rather
 * than being added or removed.
 */
using WelveRio.ViewModels;
using Microsoft.Maui.Controls;

namespace WelveRio;

/// <summary>
/// For showing job information in linehaul and getting loading instructions
/// </summary>
[XamlFilePath("Views\\LinehaulJobPage.xaml")]
public partial class LinehaulJobPage : ContentPage
{
	public LinehaulJobPage(LinehaulJobViewModel vm)
	{
		InitializeComponent();

		BindingContext = vm;

		// Assigning Content discards whatever InitializeComponent placed from the XAML file, so
		// the code-built layout is the visible tree, and its controls take the page's
		// BindingContext.
		Content = BuildJobView();
	}

	/// <summary>
	/// Bindings are set by path strings, so a renamed view model property is not caught at compile
	/// time and leaves the control at its default value.
	/// </summary>
	private View BuildJobView()
	{
		var layout = new VerticalStackLayout { Padding = 10, Spacing = 6 };

		var titleLabel = new Label { FontAttributes = FontAttributes.Bold };
		titleLabel.SetBinding(Label.TextProperty, "LinehaulJob.Title");
		titleLabel.SetBinding(Label.TextColorProperty, "LinehaulJob.TitleColor");
		layout.Add(titleLabel);

		var departureLabel = new Label();
		departureLabel.SetBinding(Label.TextProperty, "LinehaulJob.DepartureDateTimeFormatted");
		layout.Add(departureLabel);

		var arrivalCaption = new Label { Text = "ETA:" };
		// Caption and value share HasDeparted, so the ETA row appears only after the job has
		// departed.
		arrivalCaption.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.HasDeparted");
		layout.Add(arrivalCaption);

		var arrivalLabel = new Label();
		arrivalLabel.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.HasDeparted");
		arrivalLabel.SetBinding(Label.TextProperty, "LinehaulJob.EstimatedArrivalDateTimeFormatted");
		layout.Add(arrivalLabel);

		var destinationLabel = new Label();
		destinationLabel.SetBinding(Label.TextProperty, "LinehaulJob.Destination");
		layout.Add(destinationLabel);

		var primeMoverCaption = new Label();
		primeMoverCaption.SetBinding(Label.TextProperty, "LinehaulJob.PrimeMoverCaption");
		layout.Add(primeMoverCaption);

		var primeMoverLabel = new Label();
		primeMoverLabel.SetBinding(Label.TextProperty, "LinehaulJob.PrimeMover");
		layout.Add(primeMoverLabel);

		var trailersCaption = new Label { Text = "Trailers:" };
		// Unlike the other pairs, the trailer caption and value use separate flags, so one can
		// show without the other; dollies follow the same pattern.
		trailersCaption.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.ShowTrailersLabel");
		layout.Add(trailersCaption);

		var trailersLabel = new Label();
		trailersLabel.SetBinding(Label.TextProperty, "LinehaulJob.Trailers");
		trailersLabel.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.ShowTrailersField");
		layout.Add(trailersLabel);

		var dolliesCaption = new Label { Text = "Dollies:" };
		dolliesCaption.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.ShowDolliesLabel");
		layout.Add(dolliesCaption);

		var dolliesLabel = new Label();
		dolliesLabel.SetBinding(Label.TextProperty, "LinehaulJob.Dollies");
		dolliesLabel.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.ShowDolliesField");
		layout.Add(dolliesLabel);

		var secondDriverCaption = new Label { Text = "Second driver:" };
		secondDriverCaption.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.HasSecondDriver");
		layout.Add(secondDriverCaption);

		var secondDriverLabel = new Label();
		secondDriverLabel.SetBinding(Label.TextProperty, "LinehaulJob.SecondDriverDetails");
		secondDriverLabel.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.HasSecondDriver");
		layout.Add(secondDriverLabel);

		var changeOverCaption = new Label { Text = "Change over:" };
		changeOverCaption.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.HasChangeOver");
		layout.Add(changeOverCaption);

		var changeOverLabel = new Label();
		changeOverLabel.SetBinding(Label.TextProperty, "LinehaulJob.ChangeOverDriverDetails");
		changeOverLabel.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.HasChangeOver");
		layout.Add(changeOverLabel);

		var instructionsLabel = new Label();
		instructionsLabel.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.HasInstructions");
		instructionsLabel.SetBinding(Label.TextProperty, "LinehaulJob.Instructions");
		layout.Add(instructionsLabel);

		var pickupDeliveryGrid = new Grid();
		pickupDeliveryGrid.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.HasPickupsOrDeliveries");
		// Column definitions come from the view model root rather than from LinehaulJob, so the
		// grid's layout can change independently of the job data.
		pickupDeliveryGrid.SetBinding(Grid.ColumnDefinitionsProperty, "PickupDeliveryColumns");

		var pickupDeliveryList = new CollectionView();
		// Items come from the job's combined pickups and deliveries list, and the whole grid is
		// hidden when HasPickupsOrDeliveries is false.
		pickupDeliveryList.SetBinding(ItemsView.ItemsSourceProperty, "LinehaulJob.PickupsAndDeliveries");
		pickupDeliveryGrid.Add(pickupDeliveryList);
		layout.Add(pickupDeliveryGrid);

		var viewMyPUDButton = new Button { Text = "View my pickups and deliveries" };
		viewMyPUDButton.SetBinding(VisualElement.IsVisibleProperty, "LinehaulJob.ShowMyPUDButton");
		// The command binds to the view model root, and the command's CanExecute result also
		// controls whether the button is enabled.
		viewMyPUDButton.SetBinding(Button.CommandProperty, "ViewMyPUDCommand");
		layout.Add(viewMyPUDButton);

		var commenceTripButton = new Button { Text = "Commence trip" };
		// This button has no visibility binding, so it stays on screen whatever the job's state.
		commenceTripButton.SetBinding(Button.CommandProperty, "CommenceTripCommand");
		layout.Add(commenceTripButton);

		// Wrapping the stack in a ScrollView lets it scroll when the visible rows exceed the
		// screen height.
		return new ScrollView { Content = layout };
	}
}
