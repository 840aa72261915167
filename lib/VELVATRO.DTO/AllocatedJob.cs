/*
 * Models the jobs allocated to a driver on a runsheet and their parts: sender and receiver legs,
 * freight detail lines, product readings and container data. Computed properties classify a job by
 * its allocation types and total its item quantities. Legs and detail lines are refreshed in
 * place. Copy makes a shallow clone. The change checks call Members.CopyDifferences, which walks
 * the public writable properties by reflection, copies each differing value onto the existing
 * object and reports whether anything changed. JobType and WorkingType give names to
 * AllocationType values used as job kinds.
 */
using System.Reflection;
using Obdero.WebAPI.DTO.WelveRio;
using VELVATRO.DTO.WelveRio;

namespace VELVATRO.DTO
{
	/// <summary>A consignment leg allocated to the driver (one pickup or delivery job).</summary>
	public class AllocatedJob
	{
		public DateTime? Acknowledged { get; set; }
		public bool AgentHeldToDepot { get; set; }
		public int AllocationID { get; set; }
		/// <summary>
		/// Read by IsCrossDocked. JobOrder and IsPickup read PickupOrDelivery instead, so the two
		/// fields can classify one job differently.
		/// </summary>
		public AllocationType AllocationType { get; set; }
		public bool AllowPdaDeliveryCodes { get; set; }
		public List<ConsignmentAttachment> Attachments { get; set; }
		public decimal CashToCollect { get; set; }
		public string ChildConsignmentNos { get; set; }
		public DateTime CloseTime { get; set; }
		/// <summary>Progress on the <see cref="UpdateStatusType"/> scale.</summary>
		public int CompletionStatus { get; set; }
		public int ConsignmentID { get; set; }
		public string ConsignmentNo { get; set; }
		public Containers ContainerInfo { get; set; }
		/// <summary>
		/// Left at Off (0) when the value is absent.
		/// </summary>
		public CustomPhotoRequirements CustomPhotoRequirementSetting { get; set; }
		public string CustomerName { get; set; }
		public string DG { get; set; }
		public int DebtorId { get; set; }
		public int? DeliveryConsignmentID { get; set; }
		public string DeliveryInstructions { get; set; }
		public int DeliveryOrder { get; set; }
		public DateTime? DeliveryReqTime { get; set; }
		public bool Food { get; set; }
		public string GeneralInstructions { get; set; }
		/// <summary>
		/// TotalItemQuantity sums ItemQty over these lines and casts the total to int, which
		/// truncates. For example, 2.5 and 1.25 give 3.75, which becomes 3. A null list gives 0.
		/// </summary>
		public List<JobDetailLine> JobDetailLines { get; set; }
		public string JobNo { get; set; }
		public List<DTConsignmentBarcodedPackages> LinkedLPNS { get; set; }
		public bool? OnlyUseDebtorDeliveryCodes { get; set; }
		public bool PODImageCaptured { get; set; }
		/// <summary>Null when there is no cash to collect.</summary>
		public CNPaymentType? PaymentType { get; set; }
		public string PickupInstructions { get; set; }
		/// <summary>
		/// Decides JobOrder and IsPickup. A pickup with PickupOrder 3 and DeliveryOrder 5 has a
		/// JobOrder of 3; any other value gives 5.
		/// </summary>
		public AllocationType PickupOrDelivery { get; set; }
		public int PickupOrder { get; set; }
		public DateTime ReadyAt { get; set; }
		public JobSenderReceiver Receiver { get; set; }
		public List<JobSenderReceiver> ReceiverLegs { get; set; }
		public string ReceiverRef { get; set; }
		public List<RequestedProductReading> RequestedProductReadings { get; set; }
		public bool RequiresPOP { get; set; }
		public int RunsheetID { get; set; }
		public DateTime? RunsheetTime { get; set; }
		public JobSenderReceiver Sender { get; set; }
		public List<FreightProduct> SenderFreightProducts { get; set; }
		public List<JobSenderReceiver> SenderLegs { get; set; }
		public string SenderRef { get; set; }
		public decimal? SubbieCommission { get; set; }
		public string SvcCode { get; set; }
		public bool Timeslot { get; set; }
		public string TimeslotBookingReference1 { get; set; }
		public string TimeslotBookingReference2 { get; set; }
		public string Trailer1UnitNumber { get; set; }
		public string Trailer2UnitNumber { get; set; }
		public int WindowHours { get; set; }

		/// <summary>The order within the driver's run: the pickup order for a pickup, else the delivery order.</summary>
		public int JobOrder => PickupOrDelivery == AllocationType.Pickup ? PickupOrder : DeliveryOrder;

		/// <summary>
		/// Only AllocationType.Pickup matches. WorkingType.Palletless (PickupDelivery) gives false
		/// here.
		/// </summary>
		public bool IsPickup => PickupOrDelivery == AllocationType.Pickup;

		/// <summary>
		/// Tests AllocationType against six names. JobType.CrossDocked (XDockDelivery) is among
		/// them; JobType.StraightDelivery (Direct) is not.
		/// </summary>
		public bool IsCrossDocked => AllocationType is AllocationType.XDockPickup or AllocationType.XDockDelivery or AllocationType.XD_Delivery
			or AllocationType.XDockTransfer or AllocationType.CrossDockPickup or AllocationType.CrossDockDelivery;

		/// <summary>
		/// The exact negation of IsCrossDocked, so any type outside those six, including Pickup,
		/// counts as local or direct.
		/// </summary>
		public bool IsLocalOrDirect => !IsCrossDocked;

		/// <summary>
		/// A null list counts as 0 readings.
		/// </summary>
		public int RequestedProductReadingsCount => RequestedProductReadings?.Count ?? 0;

		/// <summary>The number of freight items on the job's detail lines.</summary>
		public int TotalItemQuantity => (int)(JobDetailLines?.Sum(l => l.ItemQty) ?? 0);
	}

	/// <summary>A sender, receiver or extra leg of a job.</summary>
	public class JobSenderReceiver
	{
		public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string Address3 { get; set; }
		public string ContactName { get; set; }
		public string ContactNumber { get; set; }
		public decimal? FridgeTemp { get; set; }
		/// <summary>
		/// CopyDifferences compares geofences by GeofenceID. A newly downloaded geofence with the
		/// same ID is therefore not copied over.
		/// </summary>
		public Geofence Geofence { get; set; }
		public bool IsArrived { get; set; }
		public bool IsCompleted { get; set; }
		public int LegNumber { get; set; }
		public string Name { get; set; }
		public string Instructions { get; set; }
		public string Postcode { get; set; }
		/// <summary>Above zero for a return leg.</summary>
		public FutileReason.ReturnOptions ReturnOption { get; set; }
		public int? SenderReceiverID { get; set; }
		public string SiteInformation { get; set; }
		public string Suburb { get; set; }

		/// <summary>
		/// MemberwiseClone is shallow: the clone and the original share the same Geofence instance.
		/// </summary>
		public JobSenderReceiver Copy() => (JobSenderReceiver)MemberwiseClone();

		/// <summary>Copies every member of change that differs into this one; true if any differed.</summary>
		public bool SenderReceiverDataChanged(JobSenderReceiver change) => Members.CopyDifferences(this, change);
	}

	/// <summary>A freight line of a job's consignment.</summary>
	public class JobDetailLine
	{
		public int? AddedFromSplitID { get; set; }
		public int ConsignmentID { get; set; }
		public string ConsignmentNo { get; set; }
		public string ConsignmentDetailLineNo { get; set; }
		public decimal Cube { get; set; }
		public string Description { get; set; }
		public string Dest { get; set; }
		public string DgCode { get; set; }
		public string FreightProduct { get; set; }
		public string FreightProductGroup { get; set; }
		public bool? FutiledAtPickup { get; set; }
		public decimal ItemQty { get; set; }
		public string LWD { get; set; }
		public int LineId { get; set; }
		public decimal MaxTempProbe { get; set; }
		public decimal MinTempProbe { get; set; }
		public int? PickedFromConsignmentID { get; set; }
		public string PickedFromConsignmentNo { get; set; }
		public int? PickedFromDetailLineID { get; set; }
		public decimal PltSpaces { get; set; }
		public decimal Qty { get; set; }
		public string ReceiverName { get; set; }
		public string Ref { get; set; }
		public FutileReason.ReturnOptions ReturnOption { get; set; }
		public int? RootDetailLineID { get; set; }
		public bool TemperatureReadingRequired { get; set; }
		public string UnNo { get; set; }
		public string Unit { get; set; }
		public string UnitGroup { get; set; }
		public decimal Weight { get; set; }
		public int? deliveryCodeId { get; set; }

		/// <summary>
		/// Shallow clone: reference members stay shared with the original.
		/// </summary>
		public JobDetailLine Copy() => (JobDetailLine)MemberwiseClone();

		/// <summary>Copies every member of change that differs into this one; true if any differed.</summary>
		public bool CheckDetailLineChanged(JobDetailLine change) => Members.CopyDifferences(this, change);

		/// <summary>A licence plate (pallet label) on a detail line.</summary>
		public class LicensePlate
		{
			public string Barcode { get; set; }
			public int? ConsignmentDetailLineID { get; set; }
			public bool HasTemps { get; set; }
			public string PalletNumber { get; set; }
		}
	}

	/// <summary>A product reading (e.g. a meter value) the job asks for.</summary>
	public class RequestedProductReading
	{
		/// <summary>
		/// Declaring the copy constructor removes the implicit parameterless one, so this
		/// constructor restores it.
		/// </summary>
		public RequestedProductReading()
		{
		}

		/// <summary>
		/// Copies all seven properties by value. A property added to the class must also be copied
		/// here, or copies will lose it. A null other throws NullReferenceException.
		/// </summary>
		public RequestedProductReading(RequestedProductReading other)
		{
			Barcode = other.Barcode;
			Code = other.Code;
			Description = other.Description;
			ProductReadingId = other.ProductReadingId;
			ConsignmentID = other.ConsignmentID;
			Value = other.Value;
			SecondValue = other.SecondValue;
		}

		public string Barcode { get; set; }
		public string Code { get; set; }
		public string Description { get; set; }
		public int ProductReadingId { get; set; }
		public int ConsignmentID { get; set; }
		public decimal Value { get; set; }
		public decimal SecondValue { get; set; }
	}

	public class Containers
	{
		public string ContainerNumber { get; set; }
		public string ContainerSize { get; set; }
		public string ContainerType { get; set; }
		public string DangerousGoodsDeclarationNumber { get; set; }
		public string DoorOrientation { get; set; }
		public string GatePIN { get; set; }
		public string PreAdviceCode { get; set; }
		public string ReleaseNumber { get; set; }
		public int PreAdviceID { get; set; }
		public decimal? TareWeightTonnes { get; set; }
		public decimal Temperature { get; set; }
	}

	/// <summary>
	/// ProcessingTimeInSeconds is a double, so it can hold fractions of a second.
	/// </summary>
	public class RunsheetAllocations
	{
		public List<AllocatedJob> AllocatedJobs { get; set; }
		public double ProcessingTimeInSeconds { get; set; }
	}

	/// <summary>
	/// Holds the same two orders that AllocatedJob.JobOrder chooses between, keyed by
	/// ConsignmentID.
	/// </summary>
	public class RunsheetOrder
	{
		public int ConsignmentID { get; set; }
		public int DeliveryOrder { get; set; }
		public int PickupOrder { get; set; }
	}

	/// <summary>Job kinds as allocation types (the LocalTypeChange push sends their numbers).</summary>
	public static class JobType
	{
		/// <summary>
		/// These are const aliases, so they compare equal to the AllocationType members they name.
		/// </summary>
		public const AllocationType Pickup = AllocationType.Pickup;
		public const AllocationType CrossDocked = AllocationType.XDockDelivery;
		public const AllocationType StraightDelivery = AllocationType.Direct;
	}

	public static class WorkingType
	{
		/// <summary>A palletless client job: it looks like a delivery but is a pickup.</summary>
		public const AllocationType Palletless = AllocationType.PickupDelivery;
	}

	/// <summary>
	/// Drives the in-place refresh of JobSenderReceiver and JobDetailLine.
	/// </summary>
	internal static class Members
	{
		/// <summary>Copies each settable public property of change that differs into target; true if any differed.</summary>
		internal static bool CopyDifferences<T>(T target, T change)
		{
			// Stays false unless at least one property value differs.
			bool changed = false;
			// typeof(T) is the compile-time type, so a subclass's extra properties are not
			// visited.
			foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				// Get-only properties such as computed ones are skipped, since they cannot be set.
				if (!property.CanWrite)
					continue;
				// A null change makes GetValue throw.
				object value = property.GetValue(change);
				// SameValue uses Equals for everything except geofences. Lists and other reference
				// members from a new download are never the same instance, so they are always
				// replaced and reported as changed. Equal strings and numbers are not replaced.
				if (SameValue(property.GetValue(target), value))
					continue;
				// Copies the reference, not a clone, so target and change then share that object.
				property.SetValue(target, value);
				changed = true;
			}
			return changed;
		}

		// Geofences are compared by id: each download gives new instances.
		private static bool SameValue(object a, object b) => a is Geofence ga && b is Geofence gb ? ga.GeofenceID == gb.GeofenceID : Equals(a, b);
	}
}
