/*
 * Builds the page layout in code, binding each control by property name to DetailLineLPNViewModel
 * members on the page's BindingContext.
 */
using WelveRio.ViewModels;
using WelveRio.Views;
using Microsoft.Maui.Controls;

namespace WelveRio;

public partial class DetailLineLPNPage : ScanningPage {

	public DetailLineLPNPage() {
		InitializeComponent();
	}

	/// <summary>
	/// Pressing return in the LPN entry and tapping the add button both run AddLPNClickCommand.
	/// </summary>
	private void InitializeComponent() {
		var productHeaderLabel = new Label();
		productHeaderLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNViewModel.ProductHeader));

		var qtyLabel = new Label();
		qtyLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNViewModel.QtyValue));
		qtyLabel.SetBinding(Label.TextColorProperty, nameof(DetailLineLPNViewModel.QtyValueTextColor));

		var palletSpacesLabel = new Label();
		palletSpacesLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNViewModel.PalletSpaces));

		var cubeLabel = new Label();
		cubeLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNViewModel.CubeValue));

		var weightLabel = new Label();
		weightLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNViewModel.WeightValue));

		var dimensionsLayout = new VerticalStackLayout();
		dimensionsLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(DetailLineLPNViewModel.HasDimensions));

		var dimensionsLabel = new Label();
		dimensionsLabel.SetBinding(Label.TextProperty, nameof(DetailLineLPNViewModel.DimensionsValue));
		dimensionsLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(DetailLineLPNViewModel.HasDimensions));
		dimensionsLayout.Children.Add(dimensionsLabel);

		LPNEntry = new Entry();
		LPNEntry.SetBinding(Entry.TextProperty, nameof(DetailLineLPNViewModel.LPNEntry), BindingMode.TwoWay);
		LPNEntry.SetBinding(Entry.ReturnCommandProperty, nameof(DetailLineLPNViewModel.AddLPNClickCommand));

		var lpnList = new CollectionView();
		lpnList.SetBinding(ItemsView.ItemsSourceProperty, nameof(DetailLineLPNViewModel.DetailLineLPNs));

		var scanButton = new Button();
		scanButton.SetBinding(Button.CommandProperty, nameof(DetailLineLPNViewModel.ScanClickCommand));
		scanButton.SetBinding(VisualElement.IsVisibleProperty, nameof(DetailLineLPNViewModel.LPNsNotScanned));

		var doneButton = new Button();
		doneButton.SetBinding(Button.CommandProperty, nameof(DetailLineLPNViewModel.DoneClickCommand));
		doneButton.SetBinding(VisualElement.IsVisibleProperty, nameof(DetailLineLPNViewModel.LPNLimitReached));

		var addButton = new Button();
		addButton.SetBinding(Button.CommandProperty, nameof(DetailLineLPNViewModel.AddLPNClickCommand));
		addButton.SetBinding(VisualElement.IsVisibleProperty, nameof(DetailLineLPNViewModel.AddLPNButtonsVisible));

		var layout = new VerticalStackLayout();
		layout.Children.Add(productHeaderLabel);
		layout.Children.Add(qtyLabel);
		layout.Children.Add(palletSpacesLabel);
		layout.Children.Add(cubeLabel);
		layout.Children.Add(weightLabel);
		layout.Children.Add(dimensionsLayout);
		layout.Children.Add(LPNEntry);
		layout.Children.Add(lpnList);
		layout.Children.Add(scanButton);
		layout.Children.Add(doneButton);
		layout.Children.Add(addButton);

		Content = layout;
	}
}
