/*
 * Builds, in code, the item template for a list of linehaul jobs. Each item is a swipeable card
 * holding a bold title and an eight-row, two-column details grid, with labels, entries and check
 * boxes bound by name to UILinehaulJobSummary properties. Most cells are shown or hidden by
 * boolean properties on the bound item, so one template covers both pick-up and delivery jobs.
 * CreateSwipeItem supplies the swipe actions, each switched on by a flag and carrying a value from
 * the item as its command parameter. The constructor only loads the XAML part of the page.
 */
using Obdero.Client.Infrastructure.DependencyServices;
using Obdero.Contracts.Frontend.Responses;
using MvvmHelpers;
using WelveRio.Helper;
using WelveRio.Services;
using WelveRio.UIClasses;
using Obdero.ErpShared.Contracts.Linehaul.Constants;
using Obdero.UrovoSDK.Driver;
using WelveRio.Services.Interfaces;
using Symbol.XamarinEMDK;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using CommunityToolkit.Maui.Alerts;

namespace WelveRio
{
    public partial class MyLinehaulPage : ContentPage
    {
        public MyLinehaulPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The factory lambda runs each time the list needs a new item view, so every card gets its
        /// own controls. The method is static and reads no page state, so every value comes from
        /// each item's BindingContext.
        /// </summary>
        private static DataTemplate CreateJobSummaryTemplate()
        {
            return new DataTemplate(() =>
            {
                var title = new Label { FontAttributes = FontAttributes.Bold };
                title.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.Title));
                title.SetBinding(Label.TextColorProperty, nameof(UILinehaulJobSummary.TitleColor));

                var details = new Grid { ColumnSpacing = 8, RowSpacing = 4 };
                // There are eight auto-height rows for the row indexes 0 to 7 used below. Column 0
                // holds captions sized to their text, and column 1 holds values that take the
                // remaining width.
                for (int i = 0; i < 8; i++)
                {
                    details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var departure = new Label();
                departure.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.DepartureDateTimeFormatted));
                // Departure and arrival share the HasDeparted flag, so they appear and disappear
                // together.
                departure.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.HasDeparted));
                // Grid.Add takes the column first and then the row, so this places the label at
                // column 1, row 0.
                details.Add(departure, 1, 0);

                var arrival = new Label();
                arrival.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.EstimatedArrivalDateTimeFormatted));
                arrival.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.HasDeparted));
                details.Add(arrival, 1, 1);

                var destination = new Label();
                destination.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.Destination));
                details.Add(destination, 1, 2);

                var primeMoverCaption = new Label();
                primeMoverCaption.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.PrimeMoverCaption));
                // Only the prime mover row has a bound caption in column 0. The other values sit
                // in column 1 with no caption beside them.
                details.Add(primeMoverCaption, 0, 3);

                var primeMover = new Label();
                primeMover.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.PrimeMover));
                details.Add(primeMover, 1, 3);

                // The label, entry and check box share the panel's single cell and overlap. The
                // ShowTrailers* flags decide which of them shows, and the whole panel shows only
                // when IsPickUp is true.
                var trailersPanel = new Grid();
                trailersPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.IsPickUp));
                var trailersLabel = new Label();
                trailersLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.ShowTrailersLabel));
                trailersLabel.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.Trailers));
                var trailersField = new Entry();
                trailersField.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.ShowTrailersField));
                var noTrailers = new CheckBox();
                noTrailers.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.ShowNoTrailers));
                noTrailers.SetBinding(CheckBox.IsCheckedProperty, nameof(UILinehaulJobSummary.HasTrailers));
                trailersPanel.Add(trailersLabel);
                trailersPanel.Add(trailersField);
                trailersPanel.Add(noTrailers);
                details.Add(trailersPanel, 1, 4);

                // This panel mirrors the trailers panel for deliveries, using IsDelivery and the
                // ShowDollies* flags.
                var dolliesPanel = new Grid();
                dolliesPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.IsDelivery));
                var dolliesLabel = new Label();
                dolliesLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.ShowDolliesLabel));
                dolliesLabel.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.Dollies));
                var dolliesField = new Entry();
                dolliesField.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.ShowDolliesField));
                var noDollies = new CheckBox();
                noDollies.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.ShowNoDollies));
                noDollies.SetBinding(CheckBox.IsCheckedProperty, nameof(UILinehaulJobSummary.HasDollies));
                dolliesPanel.Add(dolliesLabel);
                dolliesPanel.Add(dolliesField);
                dolliesPanel.Add(noDollies);
                details.Add(dolliesPanel, 1, 5);

                var secondDriver = new Label();
                secondDriver.SetBinding(Label.TextProperty, nameof(UILinehaulJobSummary.SecondDriver));
                secondDriver.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.HasSecondDriver));
                details.Add(secondDriver, 1, 6);

                // The caption and value both take their row from InstructionsRow, so they stay on
                // the same line when the item moves them. Only the value is hidden by
                // HasInstructions.
                var instructionsCaption = new Label();
                instructionsCaption.SetBinding(Grid.RowProperty, nameof(UILinehaulJobSummary.InstructionsRow));
                var instructions = new Label();
                instructions.SetBinding(Grid.RowProperty, nameof(UILinehaulJobSummary.InstructionsRow));
                instructions.SetBinding(VisualElement.IsVisibleProperty, nameof(UILinehaulJobSummary.HasInstructions));
                details.Add(instructionsCaption, 0, 7);
                details.Add(instructions, 1, 7);

                // The padding sits inside the swipe content, so swiped items slide the whole
                // padded card.
                var swipeView = new SwipeView
                {
                    Content = new VerticalStackLayout { Padding = 10, Children = { title, details } }
                };
                // Both sides get the same two items, so a swipe in either direction offers depart
                // or arrive. Which one appears depends on IsSwipeToDepartVisible and
                // IsSwipeToArriveVisible.
                swipeView.LeftItems = new SwipeItems
                {
                    CreateSwipeItem(nameof(UILinehaulJobSummary.IsSwipeToDepartVisible), nameof(UILinehaulJobSummary.SwipeCommenceTripAction)),
                    CreateSwipeItem(nameof(UILinehaulJobSummary.IsSwipeToArriveVisible), nameof(UILinehaulJobSummary.SwipeArriveAction))
                };
                swipeView.RightItems = new SwipeItems
                {
                    CreateSwipeItem(nameof(UILinehaulJobSummary.IsSwipeToDepartVisible), nameof(UILinehaulJobSummary.SwipeCommenceTripAction)),
                    CreateSwipeItem(nameof(UILinehaulJobSummary.IsSwipeToArriveVisible), nameof(UILinehaulJobSummary.SwipeArriveAction))
                };

                return swipeView;
            });
        }

        /// <summary>
        /// Both arguments are property names rather than values. They are resolved against the
        /// binding context the swipe item receives, so one helper serves any flag and parameter
        /// pair.
        /// </summary>
        private static SwipeItem CreateSwipeItem(string visiblePath, string parameterPath)
        {
            var item = new SwipeItem();
            item.SetBinding(SwipeItem.IsVisibleProperty, visiblePath);
            item.SetBinding(MenuItem.CommandParameterProperty, parameterPath);
            return item;
        }
    }
}
