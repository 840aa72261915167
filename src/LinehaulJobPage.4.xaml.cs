/*
 * Once the page's binding context becomes a LinehaulJobViewModel, the page looks through its
 * top-level VerticalStackLayout for expanders by AutomationId. The "PalletContents" expander gets
 * a header template built in code, whose column layout binds to the view model's
 * PickupDeliveryColumns. The page also listens for two display flags on the view model, so that it
 * can raise a change notification for that column property. For the "PODContents" expander, the
 * header height follows the measured height of its Grid header each time the expander's size
 * changes.
 */
using System.Diagnostics;
using WelveRio.ViewModels;
using static WelveRio.AppShell;

namespace WelveRio;

/// <summary>
/// A ContentPage for the LinehaulJobPage.xaml
/// </summary>
public partial class LinehaulJobPage : ContentPage
{
    /// <summary>
    /// Holds the last header height copied into HeaderHeight; starting at 0 means the first nonzero
    /// measured height is always applied.
    /// </summary>
    private double _previousHeaderHeight = 0;

    public LinehaulJobPage()
    {
        InitializeComponent();

        BindingContextChanged += OnBindingContextChanged;
    }
    private void OnBindingContextChanged(object? sender, EventArgs e)
    {
        // Only acts when the page has content and a LinehaulJobViewModel context; any other
        // context leaves the expanders untouched.
        if (sender is LinehaulJobPage page
            && page.Content is not null
            && page.BindingContext is LinehaulJobViewModel viewModel)
        {
            var headerTemplate = new DataTemplate(() =>
            {
                var grid = new Grid()
                {
                    Margin = new Thickness(0, 3, 0, 0),
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    }
                };

                // The labels bind against the header's own context, but the column layout comes
                // from the nearest ancestor whose binding context is a LinehaulJobViewModel, so
                // every header shares the page-level column widths.
                grid.SetBinding(Grid.ColumnDefinitionsProperty, 
                    new Binding(nameof(LinehaulJobViewModel.PickupDeliveryColumns),
                                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(LinehaulJobViewModel))));

                // The five labels fill columns 0 to 4 of row 0, and PickupDeliveryColumns decides
                // how wide each one is.
                var label1 = new Label();
                Grid.SetRow(label1, 0);
                Grid.SetColumn(label1, 0);
                label1.SetBinding(Label.TextProperty, "PickupOrDelivery");
                grid.Children.Add(label1);

                var label2 = new Label();
                Grid.SetRow(label2, 0);
                Grid.SetColumn(label2, 1);
                label2.SetBinding(Label.TextProperty, "ConsignmentNo");
                grid.Children.Add(label2);

                var label3 = new Label();
                Grid.SetRow(label3, 0);
                Grid.SetColumn(label3, 2);
                label3.SetBinding(Label.TextProperty, "SenderReceiverName");
                grid.Children.Add(label3);

                var label4 = new Label();
                Grid.SetRow(label4, 0);
                Grid.SetColumn(label4, 3);
                label4.SetBinding(Label.TextProperty, "Suburb");
                grid.Children.Add(label4);

                var label5 = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center
                };
                Grid.SetRow(label5, 0);
                Grid.SetColumn(label5, 4);
                label5.SetBinding(Label.TextProperty, "PalletSpaces");
                grid.Children.Add(label5);


                // A 2-unit separator line sits under the labels in row 1 and spans all five
                // columns.
                var boxView = new BoxView
                {
                    BackgroundColor = Colors.LightGray,
                    HeightRequest = 2
                };
                Grid.SetRow(boxView, 1);
                Grid.SetColumnSpan(boxView, 5);
                grid.Children.Add(boxView);

                return grid;
            });

            // Dynamically change the size of the expander header
            var contentView = (VerticalStackLayout)page.Content;

            // Only direct children are checked, so expanders nested deeper are not found.
            foreach (var child in contentView.Children)
            {
                if (child is SfExpander expander)
                {
                    if (expander.AutomationId == "PalletContents")
                    {
                        expander.HeaderTemplate = headerTemplate;
                        viewModel.PropertyChanged += ViewModelPropertyChanged;
                    }
                    if (expander.AutomationId == "PODContents")
                    {
                        expander.SizeChanged += OnExpanderHeaderSizeChanged;
                    }
                }
            }
        }
    }

    private void ViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is LinehaulJobViewModel viewModel)
        {
            // Either flag leads to the same notification, which makes the ColumnDefinitions
            // binding read PickupDeliveryColumns again; other property names are ignored.
            if (e.PropertyName == nameof(LinehaulJobViewModel.DisplayPickupOrDeliveryColumn))
            {
                viewModel.OnPropertyChanged(nameof(viewModel.PickupDeliveryColumns)); // Force re-evaluation
            }
            else
                if (e.PropertyName == nameof(LinehaulJobViewModel.DisplaySenderReceiverNameColumn))
            {
                viewModel.OnPropertyChanged(nameof(viewModel.PickupDeliveryColumns)); // Force re-evaluation
            }
        }
    }
    /// <summary>
    /// Runs on SizeChanged of the whole expander, then reads the height of its header.
    /// </summary>
    private void OnExpanderHeaderSizeChanged(object? sender, EventArgs e)
    {
        if (sender is SfExpander expander)
        {
            if (expander.Header is Grid headerView)
            {
                // Example: a header measured at 48 sets HeaderHeight to 48 and stores it, so a
                // later event that still reads 48 changes nothing.
                if (headerView.Height != _previousHeaderHeight)
                {
                    Debug.WriteLine($"Header height: {headerView.Height}");
                    expander.HeaderHeight = headerView.Height;
                    _previousHeaderHeight = headerView.Height;
                }
            }
        }
    }
}
