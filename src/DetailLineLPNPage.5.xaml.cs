/*
 * Shows four stacked text entries bound by property name to a DetailLineLPNModel binding context,
 * so edits flow into the model and model changes refresh the entries.
 */
using WelveRio.ViewModels;
using WelveRio.Views;

namespace WelveRio;

public partial class DetailLineLPNPage : ScanningPage
{
    /// <summary>
    /// The entries are created with the page, so ApplyLayout can bind and place them in the
    /// constructor.
    /// </summary>
    private readonly Entry EntryHasTemps = new();
    private readonly Entry EntryLpNumbering = new();
    private readonly Entry EntryLpn = new();
    private readonly Entry EntryPallet = new();

    public DetailLineLPNPage()
    {
        ApplyLayout();
    }

    private void ApplyLayout()
    {
        EntryHasTemps.SetBinding(Entry.TextProperty, nameof(DetailLineLPNModel.HasTemps), BindingMode.TwoWay);
        EntryLpNumbering.SetBinding(Entry.TextProperty, nameof(DetailLineLPNModel.LPNumbering), BindingMode.TwoWay);
        EntryLpn.SetBinding(Entry.TextProperty, nameof(DetailLineLPNModel.LPNNo), BindingMode.TwoWay);
        // One-way: the color only flows from the model and is never written back.
        EntryLpn.SetBinding(Entry.TextColorProperty, nameof(DetailLineLPNModel.LPTextColor), BindingMode.OneWay);
        EntryPallet.SetBinding(Entry.TextProperty, nameof(DetailLineLPNModel.PalletNumber), BindingMode.TwoWay);

        // The order of Children sets the top-to-bottom display order.
        Content = new VerticalStackLayout
        {
            Children =
            {
                EntryHasTemps,
                EntryLpNumbering,
                EntryLpn,
                EntryPallet
            }
        };
    }
}
