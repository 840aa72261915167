using Obdero.ErpShared.Enums.Freight.Manifest;
using WelveRio.Resources;

namespace WelveRio.UIClasses
{
    /// <summary>
    /// One pickup or delivery row of a linehaul trip. The mapper sets the stored values; the page
    /// binds the display names below them.
    /// </summary>
    public class UILinehaulPickupOrDelivery
    {
        private const string _PICKUP_ICON = "\uf062", _DELIVERY_ICON = "\uf063";

        public string PickupOrDelivery { get; set; }
        public string ConsignmentNo { get; set; }
        public string SenderReceiverName { get; set; }
        public string Suburb { get; set; }
        public string PalletSpaces { get; set; }

        private bool IsPickup => PickupOrDelivery == nameof(LinehaulPickupOrDelivery.Pickup);

        public string PickupDeliveryType => PickupOrDelivery;
        public string ReferenceNumber => ConsignmentNo;
        public string PickupDeliveryName => SenderReceiverName;
        public string PickupDeliverySuburb => Suburb;
        public string Spaces => PalletSpaces;

        /// <summary>
        /// Arrow up for a pickup, arrow down for a delivery (icon font glyphs).
        /// </summary>
        public string DocumentTypeIcon => IsPickup ? _PICKUP_ICON : _DELIVERY_ICON;
        public Color DocumentTypeIconColor => IsPickup ? Colors.Green : AppResources.ObderoOrange;
        public Color DocumentTypeColor => AppResources.DefaultTextColor;
    }
}
