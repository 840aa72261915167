/*
 * Plain settable data holder for one detail-line entry: its number, barcode, scan and primary
 * flags, and the job or split it came from.
 */
namespace WelveRio.UIClasses
{
    public class DTDetailLineLPN
    {
        public string Number { get; set; }
        public int? ConsignmentDetailLineId { get; set; }
        public string Barcode { get; set; }
        public bool HasBeenScanned { get; set; }
        public bool IsPrimary { get; set; }
        public string AddedFromJob { get; set; }
        public int? AddedFromSplitId { get; set; }
        public bool SentViaAPI { get; set; }
        /// <summary>
        /// Starts as an empty string, unlike Barcode, which starts null.
        /// </summary>
        public string PalletNumber { get; set; } = string.Empty;
    }
}
