/*
 * Messages about job legs and consignments. LegStatusUpdate is one arrive or complete event for a
 * leg. It carries the position and times, the sender's ids, a signature and signer name, and
 * per-line data: freight products, temperatures, linked LPNs, product readings and pallet
 * balances. Several other messages carry a PUDMessageInfo that identifies the device and driver.
 * DespatchMessage and DespatchMessagesList carry text messages between despatch and the driver.
 */
namespace VELVATRO.DTO
{
	/// <summary>Arrive/complete update of a job leg.</summary>
	public class LegStatusUpdate
	{
		public DeliveryCompletionOptions CompletionOptions { get; set; }
		public int ConsignmentID { get; set; }
		public List<DetailLineFreightProduct> DetailLineFreightProducts { get; set; }
		public string DeviceId { get; set; }
		public int DriverId { get; set; }
		public DateTime EventTime { get; set; }
		public string FleetCode { get; set; }
		public int FleetId { get; set; }
		/// <summary>
		/// Null means no fridge temperature was captured; the nullable type keeps that apart from a
		/// real reading of 0.
		/// </summary>
		public decimal? FridgeTemp { get; set; }
		public int LegNumber { get; set; }
		public List<DetialLineTemp> LineTemps { get; set; }
		public List<LPNCons> LinkedLPNS { get; set; }
		public int MobilityDeviceId { get; set; }
		public GpsPosition Position { get; set; }
		public List<ProductReadingValue> ProductReadingValues { get; set; }
		public string SRName { get; set; }
		public string SelectedDelCode { get; set; }
		/// <summary>
		/// Nullable, so "no code selected" is distinct from an id of 0.
		/// </summary>
		public int? SelectedDelCodeID { get; set; }
		public IEnumerable<SenderReceiverPalletBalances> SenderReceiverPalletBalances { get; set; }
		/// <summary>
		/// EventTime, SentAt and SentAtUTC are separate fields, so the time the leg event happened
		/// can differ from the time the message was sent.
		/// </summary>
		public DateTime SentAt { get; set; }
		public DateTime SentAtUTC { get; set; }
		public string Signature { get; set; }
		public string SignedByName { get; set; }
		/// <summary>On the <see cref="UpdateStatusType"/> scale.</summary>
		public int Status { get; set; }
	}

	/// <summary>The licence plates (LPNs) linked to a detail line.</summary>
	public class LPNCons
	{
		public string AddedFromJob { get; set; }
		public int? AddedFromSplitID { get; set; }
		/// <summary>
		/// Nullable, so a set of plates need not name a detail line.
		/// </summary>
		public int? ConsignmentDetailLineID { get; set; }
		public bool IsPrimary { get; set; }
		public List<string> LPNs { get; set; }
		public string Number { get; set; }
		public string PalletNumber { get; set; }
	}

	public class DeliveryCompletionOptions
	{
		public bool HandUnloaded { get; set; }
		public bool RubbishRemoval { get; set; }
		public bool Tailgate { get; set; }
		public bool WasTimeslot { get; set; }
	}

	public class DetailLineFreightProduct
	{
		public int? FreightProductID { get; set; }
		public string JobNo { get; set; }
		public int LineID { get; set; }
		public int? PickedFromConsignmentID { get; set; }
		public int? PickedFromDetailLineID { get; set; }
		public string ProductName { get; set; }
	}

	public class DetialLineTemp
	{
		/// <summary>
		/// The two values give a temperature range for one line, for example 2 to 8.
		/// </summary>
		public decimal FromTempValue { get; set; }
		public decimal ToTempValue { get; set; }
		public int LineId { get; set; }
		public int? PickedFromConsignmentID { get; set; }
		public int? PickedFromDetailLineID { get; set; }
	}

	public class ProductReadingValue
	{
		public int ProductReadingId { get; set; }
		public decimal ReadingValue { get; set; }
	}

	public class SenderReceiverPalletBalances
	{
		/// <summary>
		/// Null balances are distinct from a balance of 0.
		/// </summary>
		public int? ChepBalance { get; set; }
		public int? LoscamBalance { get; set; }
		public int? SenderReceiverID { get; set; }
	}

	public class ConsignmentImage
	{
		public int ConsignmentID { get; set; }
		public int DeviceId { get; set; }
		public string DeviceUniqueId { get; set; }
		public string FleetCode { get; set; }
		/// <summary>Base64 JPEG.</summary>
		public string Image { get; set; }
		public PUDMessageInfo.UniqueIdType IdType { get; set; }
		public GpsPosition Position { get; set; }
		public DateTime SentAt { get; set; }
		public DateTime SentAtUtc { get; set; }
	}

	public class JobAcknowldgements
	{
		public DateTime AckDate { get; set; }
		public List<JobAcknowledgement> AckList { get; set; }
		public PUDMessageInfo Msg { get; set; }

		/// <summary>
		/// One acknowledged allocation. The list can hold the same consignment more than once with
		/// different AllocationIds.
		/// </summary>
		public class JobAcknowledgement
		{
			public int ConsignmentId { get; set; }
			public int AllocationId { get; set; }
		}
	}

	public class ConsignmentNotify
	{
		public int[] ConsignmentIds { get; set; }
		public PUDMessageInfo PudMsg { get; set; }
		public string Reason { get; set; }
	}

	public class FutileDetailLinesData
	{
		public string Code { get; set; }
		public int ConsId { get; set; }
		public int FutileId { get; set; }
		/// <summary>
		/// The detail lines of ConsId being marked futile under FutileId and its Code.
		/// </summary>
		public List<int> DetailIds { get; set; }
		public PUDMessageInfo msg { get; set; }
	}

	public class DriverJobMessages
	{
		public List<int> ConsignmentIds { get; set; }
		public string MessageText { get; set; }
		public PUDMessageInfo msg { get; set; }
	}

	public class DespatchMessage
	{
		public int ConsignmentId { get; set; }
		/// <summary>Blank when the driver sent it.</summary>
		public string From { get; set; }
		public int InReplyToId { get; set; }
		public bool IsRead { get; set; }
		public string JobNumber { get; set; }
		public string Message { get; set; }
		public int MessageId { get; set; }
		/// <summary>
		/// Nullable, unlike SentAt, so a message can have no received time.
		/// </summary>
		public DateTime? RcvdAt { get; set; }
		public DateTime SentAt { get; set; }
	}

	/// <summary>
	/// A named List subclass, so it serialises as a plain array of messages.
	/// </summary>
	public class DespatchMessagesList : List<DespatchMessage>
	{
	}
}
