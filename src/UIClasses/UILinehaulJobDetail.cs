using System.Collections.Generic;
using System.Linq;
using Obdero.ErpShared.Enums.Freight.Manifest;

namespace WelveRio.UIClasses
{
    /// <summary>
    /// The trip shown on LinehaulJobPage, with its pickups and deliveries and the action buttons.
    /// </summary>
    public class UILinehaulJobDetail : UILinehaulJobBase
    {
        public string SecondDriverDetails { get; set; }
        public string ChangeOverDriverDetails { get; set; }
        public string Instructions { get; set; }
        public IEnumerable<UILinehaulPickupOrDelivery> PickupsAndDeliveries { get; set; }

        public override bool HasSecondDriver => !string.IsNullOrWhiteSpace(SecondDriverDetails);
        public bool HasChangeOver => !string.IsNullOrWhiteSpace(ChangeOverDriverDetails);
        public bool HasPickupsOrDeliveries => PickupsAndDeliveries?.Any() == true;

        /// <summary>
        /// The trip's jobs appear in My PUD only while it is under way.
        /// </summary>
        public bool ShowMyPUDButton => HasDeparted;

        /// <summary>
        /// Shown for every confirmed trip; the page enables it only for the first one (IsFirst).
        /// </summary>
        public bool ShowCommenceButton => ManifestStatus == ManifestStatusCode.Confirmed;

        /// <summary>
        /// Arriving from this page is a manual arrival, which the login settings must allow.
        /// </summary>
        public bool ShowArriveButton => ManifestStatus == ManifestStatusCode.EnRoute && Database.Instance.AllowManualManifestArrival;

        protected override string[] StatusDependentProperties => [.. base.StatusDependentProperties, nameof(ShowMyPUDButton), nameof(ShowCommenceButton), nameof(ShowArriveButton)];
    }
}
