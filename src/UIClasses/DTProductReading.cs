/*
 * Settable data holder for one reading's from and to temperature values, tied to a consignment,
 * detail line and barcoded package.
 */
namespace WelveRio.UIClasses
{
    public class DTProductReading
    {
        public int ProductReadingID { get; set; }
        public int ConsignmentID { get; set; }
        public int ConsignmentDetailID { get; set; }
        public int BarcodedPackageID { get; set; }
        public decimal FromTempValue { get; set; }
        public decimal ToTempValue { get; set; }
        /// <summary>
        /// Defaults to an empty string, while Barcode defaults to null.
        /// </summary>
        public string Captured { get; set; } = "";
        public int TakenAt { get; set; }
        public string Barcode { get; set; }
    }
}
