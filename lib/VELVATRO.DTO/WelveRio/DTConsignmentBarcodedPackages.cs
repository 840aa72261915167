/*
 * An LPN record that can be copied field by field through its copy constructor, so the copy can be
 * changed without touching the original.
 */
namespace VELVATRO.DTO.WelveRio
{
	/// <summary>A licence plate (LPN) linked to a consignment.</summary>
	public class DTConsignmentBarcodedPackages
	{
		public DTConsignmentBarcodedPackages()
		{
		}

		/// <summary>
		/// Copies all eight properties, and other must not be null or the first read throws
		/// NullReferenceException. A property added to the class must also be copied here.
		/// </summary>
		public DTConsignmentBarcodedPackages(DTConsignmentBarcodedPackages other)
		{
			AddedFromSplitID = other.AddedFromSplitID;
			Barcode = other.Barcode;
			BarcodedPackageID = other.BarcodedPackageID;
			ConsignmentDetailID = other.ConsignmentDetailID;
			ConsignmentID = other.ConsignmentID;
			HasBeenScannedOnDelivery = other.HasBeenScannedOnDelivery;
			HasBeenScannedOnPickup = other.HasBeenScannedOnPickup;
			PalletNumber = other.PalletNumber;
		}

		public int? AddedFromSplitID { get; set; }
		public string Barcode { get; set; }
		public int? BarcodedPackageID { get; set; }
		public int? ConsignmentDetailID { get; set; }
		public int ConsignmentID { get; set; }
		public bool? HasBeenScannedOnDelivery { get; set; }
		public bool? HasBeenScannedOnPickup { get; set; }
		/// <summary>Never null.</summary>
		public string PalletNumber { get; set; } = string.Empty;
	}
}
