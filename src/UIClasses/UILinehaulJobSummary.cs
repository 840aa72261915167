using Obdero.ErpShared.Enums.Freight.Manifest;

namespace WelveRio.UIClasses
{
    /// <summary>
    /// One card on My Linehaul. The swipe parameters carry the action strings MyLinehaulViewModel
    /// switches on.
    /// </summary>
    public class UILinehaulJobSummary : UILinehaulJobBase
    {
        public bool IsPickUp { get; set; }
        public bool IsDelivery { get; set; }
        public string SecondDriver { get; set; }

        public override bool HasSecondDriver => !string.IsNullOrWhiteSpace(SecondDriver);

        public bool ShowNoTrailers => ShowTrailersLabel && !HasTrailers;
        public bool ShowNoDollies => ShowDolliesLabel && !HasDollies;

        /// <summary>
        /// Rows 3 and 4 hold trailers and dollies; when both are hidden the instructions move up
        /// into row 3, otherwise they take row 5.
        /// </summary>
        public int InstructionsRow => ShowTrailersLabel ? 5 : 3;

        public bool IsSwipeToDepartVisible => ManifestStatus == ManifestStatusCode.Confirmed;
        public bool IsSwipeToArriveVisible => ManifestStatus == ManifestStatusCode.EnRoute;

        public SwipeCommandParameter SwipeCommenceTripAction => new SwipeCommandParameter { ManifestId = ManifestId, Action = "Commence Trip for" };
        public SwipeCommandParameter SwipeArriveAction => new SwipeCommandParameter { ManifestId = ManifestId, Action = "Arrive" };

        protected override string[] StatusDependentProperties => [.. base.StatusDependentProperties, nameof(IsSwipeToDepartVisible), nameof(IsSwipeToArriveVisible)];

        public class SwipeCommandParameter
        {
            public int ManifestId { get; set; }
            public string Action { get; set; }
        }
    }
}
