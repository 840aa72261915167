/*
 * Holds the display state for one freight detail line: plain settable fields filled by the caller,
 * plus formatted and computed properties. Quantity, ItemQuantity and LpnQuantity notify through
 * SetProperty and also raise the derived text and colour properties that depend on them, so bound
 * labels refresh when counts change.
 */
using WelveRio.ViewModels;

namespace WelveRio.ViewModels.CellViewModels
{
    public class DetailLineCellViewModel : BaseNotifyPropertyChanged
    {
        public int LineID { get; set; }
        public string ConsignmentHeader { get; set; }
        public string ProductHeader { get; set; }

        public string UnitName { get; set; }

        decimal _quantity;
        public decimal Quantity
        {
            get { return _quantity; }
            // Also raises QtyValue and QtyValueTextColor, since both read Quantity.
            set { SetProperty(ref _quantity, value, changedProperties: new[] { nameof(QtyValue), nameof(QtyValueTextColor) }); }
        }

        decimal _itemQuantity;
        public decimal ItemQuantity
        {
            get { return _itemQuantity; }
            set { SetProperty(ref _itemQuantity, value, changedProperties: new[] { nameof(QtyValue), nameof(ItemQty) }); }
        }

        int _lpnQuantity;
        public int LpnQuantity
        {
            get { return _lpnQuantity; }
            // Only the colour depends on LpnQuantity, so just that property is re-raised.
            set { SetProperty(ref _lpnQuantity, value, changedProperties: nameof(QtyValueTextColor)); }
        }

        /// <summary>
        /// For example, Quantity 3 and ItemQuantity 12 give "3.00 (12 Items)", and ItemQuantity 0
        /// drops the bracket.
        /// </summary>
        public string QtyValue => $"{Quantity:F2}" + (ItemQuantity > 0 ? $" ({ItemQuantity:F0} Items)" : string.Empty);

        public string ItemQty => ItemQuantity > 0 ? $"{ItemQuantity:F0}" : string.Empty;

        /// <summary>
        /// Turns green once LpnQuantity reaches Quantity: LpnQuantity 2 against Quantity 2.5 is
        /// red, 3 is green, and both zero is green.
        /// </summary>
        public Microsoft.Maui.Graphics.Color QtyValueTextColor => LpnQuantity >= Quantity ? Colors.Green : Colors.Red;

        public string PalletSpaces { get; set; }
        public string CubeValue { get; set; }
        public string WeightValue { get; set; }
        public string WeightLabel { get; set; }
        public string TareWeightValue { get; set; }

		public bool ShowTareWeight => !string.IsNullOrWhiteSpace(TareWeightValue);

		public string DimensionsValue { get; set; }
        public string Description { get; set; }
        public bool ShowDescription { get; set; } = false;
        public string DetailRef { get; set; }
        public bool DetailRefShow { get; set; } = false;

        public bool HasDimensions => !string.IsNullOrWhiteSpace(DimensionsValue);

        public bool HasDG { get; set; }
        public string UNNumber { get; set; }
        public string DGCode { get; set; }
        
        public string DGRowHeight { get; set; }
        
        bool _selected = false;
        public bool Selected
        {
            get { return _selected; }
            set { SetProperty(ref _selected, value); }
        }

        public decimal MinTempProbe { get; set; }
        public decimal MaxTempProbe { get; set; }
        public bool HasMinTempProbe { get; set; } = false;
        public bool HasMaxTempProbe { get; set; } = false;
        /// <summary>
        /// Both strings go blank only when both probes are zero, so Min 0 with Max 5 still shows "0
        /// °C".
        /// </summary>
        public string MinTempString => MinTempProbe == 0 && MaxTempProbe == 0 ? string.Empty : $"{MinTempProbe} °C";
        public string MaxTempString => MaxTempProbe == 0 && MinTempProbe == 0 ? string.Empty : $"{MaxTempProbe} °C";
        public DetailLineCellViewModel()
        {

        }
    }
}
