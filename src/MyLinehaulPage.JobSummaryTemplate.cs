/*
 * Builds in code the visual tree for one job summary item: a titled header row above a swipe view
 * that wraps a four-column details grid. LoadDataTemplate drives the whole build and calls small
 * helpers that create a label, place it in a grid cell and attach a binding or style. Every
 * binding path resolves against the item's binding context. Resources come from FindResource,
 * which reads the page's resources before the application's, so root must be set before the
 * template is loaded.
 */
using System.Collections.Generic;
using WelveRio.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace WelveRio;

public partial class MyLinehaulPage
{
    private sealed partial class JobSummaryTemplate
    {
        /// <summary>
        /// Page whose resources are searched first and whose handler receives taps; if it is unset,
        /// FindResource and the Tapped subscription dereference null.
        /// </summary>
        internal MyLinehaulPage root;
        /// <summary>
        /// Each call creates fresh controls, so every item shown gets its own tree and bindings.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var layout = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            };

            var titleLabel = new Label
            {
                TextTransform = TextTransform.Uppercase,
                FontAttributes = FontAttributes.Bold,
                FontSize = (OnPlatform<double>)FindResource("LargeFontSize"),
                Margin = new Thickness(0, 5, 0, 0),
            };
            Grid.SetRow(titleLabel, 0);
            titleLabel.SetBinding(Label.TextProperty, "Title");
            titleLabel.SetBinding(Label.TextColorProperty, "TitleColor");
            layout.Children.Add(titleLabel);

            // Both swipe directions offer the same two actions, but each side gets its own items
            // from a separate CreateSwipeItems call.
            var swipeView = new SwipeView
            {
                LeftItems = CreateSwipeItems(),
                RightItems = CreateSwipeItems(),
            };
            Grid.SetRow(swipeView, 1);

            // Star weights 24:33:10:33 sum to 100, so the columns take 24%, 33%, 10% and 33% of
            // the width; captions go in columns 0 and 2 and values in 1 and 3.
            var details = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(24, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(33, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(10, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(33, GridUnitType.Star)),
                },
            };
            // The background switches between the light and dark resources when the app theme
            // changes.
            details.SetAppThemeColor(VisualElement.BackgroundColorProperty, (Color)FindResource("LightBackground"), (Color)FindResource("DarkBackground"));

            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += root.GridTapGestureRecognizer_TappedAsync;
            // "." binds the whole item, so the page's tap handler can read which job was tapped.
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            details.GestureRecognizers.Add(tapGesture);

            AddCaption(details, "Depart:", 0, 0);
            var departure = AddDataLabel(details, "DepartureDateTimeFormatted", 0, 1);
            // The formatted time and the green tick share cell (0,1); the negated binding on
            // HasDeparted shows exactly one of them.
            departure.SetBinding(VisualElement.IsVisibleProperty, "HasDeparted", converter: new NegateBooleanConverter());
            var departedTick = AddLabel(details, 0, 1);
            // A dynamic resource reference, unlike FindResource lookups, follows later changes to
            // the style entry.
            departedTick.SetDynamicResource(VisualElement.StyleProperty, "GreenTickIcon");
            departedTick.SetBinding(VisualElement.IsVisibleProperty, "HasDeparted");

            AddCaption(details, "ETA:", 0, 2);
            AddDataLabel(details, "EstimatedArrivalDateTimeFormatted", 0, 3);

            AddCaption(details, "Destination:", 1, 0);
            var destination = AddDataLabel(details, "Destination", 1, 1);
            // Spanning three columns lets the destination run across columns 1 to 3.
            Grid.SetColumnSpan(destination, 3);

            var primeMoverCaption = AddLabel(details, 2, 0);
            primeMoverCaption.SetBinding(Label.TextProperty, "PrimeMoverCaption");
            primeMoverCaption.Style = (Style)FindResource("CaptionLabelStyle");
            AddDataLabel(details, "PrimeMover", 2, 1);

            AddCaption(details, "PUP:", 2, 2);
            AddIconLabel(details, "IsPickUp", 2, 3);

            // Cell (3,1) holds both the trailers text and an icon; separate flags on the item
            // decide which of them and the caption are visible.
            var trailersCaption = AddCaption(details, "Trailers:", 3, 0);
            trailersCaption.SetBinding(VisualElement.IsVisibleProperty, "ShowTrailersLabel");
            var trailers = AddDataLabel(details, "Trailers", 3, 1);
            trailers.SetBinding(VisualElement.IsVisibleProperty, "ShowTrailersField");
            var noTrailers = AddIconLabel(details, "HasTrailers", 3, 1);
            noTrailers.SetBinding(VisualElement.IsVisibleProperty, "ShowNoTrailers");

            AddCaption(details, "DEL:", 3, 2);
            AddIconLabel(details, "IsDelivery", 3, 3);

            var dolliesCaption = AddCaption(details, "Dollies:", 4, 0);
            dolliesCaption.SetBinding(VisualElement.IsVisibleProperty, "ShowDolliesLabel");
            var dollies = AddDataLabel(details, "Dollies", 4, 1);
            dollies.SetBinding(VisualElement.IsVisibleProperty, "ShowDolliesField");
            var noDollies = AddIconLabel(details, "HasDollies", 4, 1);
            noDollies.SetBinding(VisualElement.IsVisibleProperty, "ShowNoDollies");

            // SecondDriver text shows when HasSecondDriver is true, otherwise the icon shows,
            // styled by the converter for false.
            AddCaption(details, "2UP:", 4, 2);
            var secondDriver = AddDataLabel(details, "SecondDriver", 4, 3);
            secondDriver.SetBinding(VisualElement.IsVisibleProperty, "HasSecondDriver");
            var noSecondDriver = AddIconLabel(details, "HasSecondDriver", 4, 3);
            noSecondDriver.SetBinding(VisualElement.IsVisibleProperty, "HasSecondDriver", converter: new NegateBooleanConverter());

            // Row 0 is only an initial value; InstructionsRow then sets the row for both caption
            // and icon, and row index 5 has no other content.
            var instructionsCaption = AddCaption(details, "Instructions:", 0, 0);
            instructionsCaption.SetBinding(Grid.RowProperty, "InstructionsRow");
            var instructionsIcon = AddIconLabel(details, "HasInstructions", 0, 1);
            instructionsIcon.SetBinding(Grid.RowProperty, "InstructionsRow");

            swipeView.Content = details;
            layout.Children.Add(swipeView);
            return layout;
        }

        private SwipeItems CreateSwipeItems()
        {
            // Execute mode runs the item's command once the swipe completes instead of leaving the
            // items open.
            var items = new SwipeItems { Mode = SwipeMode.Execute };
            items.Add(CreateSwipeItem("Commence Trip", "DepartSwipeBackgroundColor", "IsSwipeToDepartVisible", "SwipeCommenceTripAction"));
            items.Add(CreateSwipeItem("Arrive", "ArriveSwipeBackgroundColor", "IsSwipeToArriveVisible", "SwipeArriveAction"));
            return items;
        }

        private SwipeItem CreateSwipeItem(string text, string backgroundKey, string visiblePath, string parameterPath)
        {
            var item = new SwipeItem
            {
                Text = text,
                BackgroundColor = (Color)FindResource(backgroundKey),
            };
            item.SetBinding(SwipeItem.IsVisibleProperty, visiblePath);
            // The command lives on the ancestor whose BindingContext is a MyLinehaulViewModel, not
            // on the item, while the parameter still comes from the item's path.
            item.SetBinding(SwipeItem.CommandProperty, new Binding("SwipeCommand",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(MyLinehaulViewModel))));
            item.SetBinding(SwipeItem.CommandParameterProperty, parameterPath);
            return item;
        }

        /// <summary>
        /// Labels added to an occupied cell overlap the existing ones, which is how visibility
        /// bindings switch content within one cell.
        /// </summary>
        private static Label AddLabel(Grid grid, int row, int column)
        {
            var label = new Label();
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            grid.Children.Add(label);
            return label;
        }

        private Label AddCaption(Grid grid, string text, int row, int column)
        {
            var label = AddLabel(grid, row, column);
            label.Text = text;
            label.Style = (Style)FindResource("CaptionLabelStyle");
            return label;
        }

        private Label AddDataLabel(Grid grid, string path, int row, int column)
        {
            var label = AddLabel(grid, row, column);
            label.SetBinding(Label.TextProperty, path);
            label.Style = (Style)FindResource("DataLabelStyle");
            return label;
        }

        private static Label AddIconLabel(Grid grid, string path, int row, int column)
        {
            var label = AddLabel(grid, row, column);
            // The converter picks a style from the bound boolean, so the icon reflects true or
            // false.
            label.SetBinding(VisualElement.StyleProperty, path, converter: new BooleanIconStyleConverter());
            return label;
        }

        /// <summary>
        /// Page entries take precedence over application entries with the same key; the value is
        /// read once at build time, and a key found in neither throws KeyNotFoundException.
        /// </summary>
        private object FindResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
