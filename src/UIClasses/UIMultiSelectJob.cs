/*
 * Builds a Multi-Select row from an AllocatedJob by copying its fields, deriving the cash and
 * dangerous-goods flags and describing its current leg. The static helpers are internal, and
 * SummaryGroupedJob calls the same ones, so grouped rows and multi-select rows apply the same
 * rules.
 */
using System;
using System.Linq;
using VELVATRO.DTO;

namespace WelveRio.UIClasses
{
    /// <summary>
    /// Row on the Multi-Select tab, showing the job's current leg. A failure while building is
    /// logged and leaves the row partly filled.
    /// </summary>
    public class UIMultiSelectJob : BaseNotifyPropertyChanged
    {
        private bool _selected;

        public UIMultiSelectJob(AllocatedJob job)
        {
            try
            {
                // Assigned first so that, if a later step throws, the log line in the catch still
                // names the consignment.
                ConsignmentId = job.ConsignmentID;
                JobNo = job.JobNo;
                // Wraps the code in brackets, e.g. SvcCode "EXP" shows as "(EXP)".
                ServiceCode = $"({job.SvcCode})";
                IconSource = HelperFunctions.GetIconSource(job);
                IsAgentHeld = job.AgentHeldToDepot;
                IsCashJob = IsCash(job);
                IsFood = job.Food;
                HasDangerousGoods = HasDG(job);

                // The helper returns both the leg and its type; when it gives a null leg, LegName
                // and Suburb stay null instead of throwing.
                HelperFunctions.CurrentLegAndType(job, out JobSenderReceiver currentLeg, out LegType legType);
                LegDescription = LegDescriptionFor(legType);
                LegName = currentLeg?.Name;
                // Suburb is upper-cased for display, e.g. "Richmond" becomes "RICHMOND".
                Suburb = currentLeg?.Suburb?.ToUpper();
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} CID:[{ConsignmentId}]");
            }
        }

        public int ConsignmentId { get; }
        public string JobNo { get; }
        public string ServiceCode { get; }
        public string IconSource { get; }
        public string Suburb { get; }
        public string LegDescription { get; }
        public string LegName { get; }
        public bool IsAgentHeld { get; }
        public bool IsCashJob { get; }
        public bool IsFood { get; }
        public bool HasDangerousGoods { get; }

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }

        /// <summary>
        /// Same rule as SummaryAllocatedJob: cash is collected on a "Collect" pickup or a
        /// "Payment On Delivery" delivery; a null payment type never has cash.
        /// </summary>
        internal static bool IsCash(AllocatedJob job) =>
            job.PaymentType != null &&
            ((job.PickupOrDelivery == AllocationType.Pickup && job.PaymentType.Value == CNPaymentType.Collect) ||
             (job.PickupOrDelivery == AllocationType.Delivery && job.PaymentType.Value == CNPaymentType.PaymentOnDelivery));

        /// <summary>
        /// True when the job has DG text or when any detail line carries a non-blank UN number, so
        /// a single flagged line marks the whole job.
        /// </summary>
        internal static bool HasDG(AllocatedJob job) =>
            !string.IsNullOrWhiteSpace(job.DG) || job.JobDetailLines.Any(f => !string.IsNullOrWhiteSpace(f.UnNo));

        /// <summary>
        /// Maps a leg type to the caption shown before the leg name; any other type gives an empty
        /// caption.
        /// </summary>
        internal static string LegDescriptionFor(LegType legType) =>
            legType switch
            {
                LegType.Pickup => "Pickup From:",
                LegType.Delivery => "Deliver To:",
                LegType.Return => "Return To:",
                _ => string.Empty
            };
    }
}
