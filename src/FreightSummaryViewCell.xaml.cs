using WelveRio.Resources;
using WelveRio.ViewModels.CellViewModels;

namespace WelveRio;

/// <summary>
///  Simple xaml cell that displays the job freight summary
/// </summary>
public partial class FreightSummaryViewCell : ViewCell
{
    public FreightSummaryViewCell()
    {
        InitializeComponent();
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Rows from an earlier binding are removed, leaving the title row.
        while (ParentLayout.Children.Count > 1)
        {
            ParentLayout.Children.RemoveAt(1);
        }
        // Only a FreightSummaryCellModel context adds rows. Any other or null context leaves just
        // the title row.
        if (BindingContext is FreightSummaryCellModel freightSummaryCellModel)
        {
            // Loop all freight summary lines
            foreach (var summaryLine in freightSummaryCellModel.SummaryList)
            {
                // The 10 bottom margin separates consecutive summary lines, since ParentLayout has
                // zero spacing.
                var stack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(0, 0, 0, 0)
                };
                // The 80 minimum width keeps the bold header column from being squeezed by a long
                // description beside it.
                var freightTypeLabel = new Label
                {
                    Text = summaryLine.SummaryHeader,
                    TextColor = summaryLine.LineColour,
                    FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.WordWrap,
                    MinimumWidthRequest = 80
                };
                // A whitespace-only sub-line counts as absent, so the header is added directly
                // instead of inside a vertical stack.
                if (!string.IsNullOrWhiteSpace(summaryLine.DescriptionLine))
                {
                    // Stack is used to multi-line the freight type values, align accordingly to header label
                    var freightTypeStackLayout = new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        Spacing = 0
                    };
                    var freightTypeDescLabel = new Label
                    {
                        Text = summaryLine.DescriptionLine,
                        TextColor = summaryLine.LineColour,
                        FontAttributes = FontAttributes.Bold,
                        LineBreakMode = LineBreakMode.WordWrap,
                        MinimumWidthRequest = 80
                    };
                    freightTypeStackLayout.Children.Add(freightTypeLabel); // Adding header
                    freightTypeStackLayout.Children.Add(freightTypeDescLabel); // Adding description
                    stack.Children.Add(freightTypeStackLayout); // Adding header stack
                }
                else
                {
                    // Fallback, just adding header label
                    stack.Children.Add(freightTypeLabel);
                }

                
                // Description stack from the summary line
                var descStack = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),
                    Spacing = 0
                };
                // The description truncates at the tail rather than wrapping like the header.
                var freightTypeDescription = new Label
                {
                    Text = summaryLine.Description,
                    TextColor = summaryLine.LineColour,
                    LineBreakMode = LineBreakMode.TailTruncation
                    
                };
                descStack.Children.Add(freightTypeDescription);

                // If the reference is not empty/null, then add the reference
                if (!string.IsNullOrWhiteSpace(summaryLine.Reference))
                {
                    // The reference is greyed, smaller and italic, so it reads as secondary to the
                    // description above it.
                    var freightTypeReference = new Label
                    {
                        Text = summaryLine.Reference,
                        TextColor = AppResources.DisabledTextColor,
                        FontSize = 13,
                        FontAttributes = FontAttributes.Italic,
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    descStack.Children.Add(freightTypeReference);
                }


                stack.Children.Add(descStack);
                // Each row is appended after the title row, so summary lines appear in SummaryList
                // order beneath it.
                ParentLayout.Children.Add(stack); // Ready to add the line onto the cell
            }
        }
    }
}
