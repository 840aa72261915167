using Obdero.ErpShared.Enums.Freight.Manifest;
using WelveRio.Resources;

namespace WelveRio.UIClasses
{
    /// <summary>
    /// Shared display data of a linehaul trip, filled by LinehaulHelperFunctions. Members derived
    /// from ManifestStatus are re-announced whenever the status changes.
    /// </summary>
    public abstract class UILinehaulJobBase : BaseNotifyPropertyChanged
    {
        private bool _isFirst;
        private ManifestStatusCode _manifestStatus;

        public int ManifestId { get; set; }
        public string ManifestNumber { get; set; }
        public int BranchId { get; set; }
        public string FromZoneCode { get; set; }
        public string ToZoneCode { get; set; }
        public string LinehaulCodeDescription { get; set; }
        public string Title { get; set; }
        public string DepartureDateTimeFormatted { get; set; }
        public string EstimatedArrivalDateTimeFormatted { get; set; }
        public string Destination { get; set; }
        public int? FleetId { get; set; }
        public int? FleetGroupId { get; set; }
        public string PrimeMover { get; set; }
        public bool ExclueFleetFromWorkshop { get; set; }
        public bool IsSubbie { get; set; }
        public bool IsTowie { get; set; }
        public string Trailers { get; set; }
        public string Dollies { get; set; }
        public bool HasInstructions { get; set; }

        public bool IsFirst
        {
            get => _isFirst;
            set => SetProperty(ref _isFirst, value);
        }

        public ManifestStatusCode ManifestStatus
        {
            get => _manifestStatus;
            set => SetProperty(ref _manifestStatus, value, nameof(ManifestStatus), StatusDependentProperties);
        }

        /// <summary>
        /// Departed, EnRoute and BlockDepartedDepot share one value, so this covers all three.
        /// </summary>
        public bool HasDeparted => ManifestStatus == ManifestStatusCode.Departed;

        /// <summary>
        /// A departed trip's title stands out in orange; others use the theme's text colour.
        /// </summary>
        public Color TitleColor => HasDeparted ? AppResources.ObderoOrange : AppResources.DefaultTextColor;

        public string PrimeMoverCaption => IsSubbie ? "Subbie:" : IsTowie ? "Towie:" : "Prime Mover:";

        public bool HasTrailers => !string.IsNullOrWhiteSpace(Trailers);
        public bool HasDollies => !string.IsNullOrWhiteSpace(Dollies);

        /// <summary>
        /// The trailer and dolly rows show together when the combination has any trailer or dolly,
        /// and are both hidden for a solo prime mover.
        /// </summary>
        public bool ShowTrailersLabel => HasTrailers || HasDollies;
        public bool ShowTrailersField => HasTrailers;
        public bool ShowDolliesLabel => ShowTrailersLabel;
        public bool ShowDolliesField => HasDollies;

        public abstract bool HasSecondDriver { get; }

        /// <summary>
        /// Names raised after ManifestStatus changes; subclasses add their own status-based members.
        /// </summary>
        protected virtual string[] StatusDependentProperties => [nameof(HasDeparted), nameof(TitleColor)];
    }
}
