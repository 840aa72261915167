/*
 * Enumerations shared by the device API messages. Several enums give more than one name to the
 * same value, so code comparing them should compare numbers, not names. UpdateStatusType and
 * DriverCompletionStatus share one numeric scale.
 */
namespace VELVATRO.DTO
{
	public enum AllocationType
	{
		Pickup = 0,
		Delivery,
		CrossDockDelivery,
		CrossDockPickup,
		DeliveryFromDepot,
		Direct,
		DirectJob,
		DirectTransfer,
		EXC,
		ExportDelivery,
		ExportPickup,
		ExportReverseLogisticsDelivery,
		ExportReverseLogisticsPickup,
		InwardJob,
		JobDueForDelivery,
		JobFromDepotPickup,
		JobFromInterstateDepotPickup,
		JobToDepotDelivery,
		JobToInterstateDepotDelivery,
		LINEHAUL,
		NKP,
		OutboundJob,
		PartnerToPartner,
		PickupDelivery,
		PickupFromDepot,
		RouteList,
		ShuttleDelivery,
		ShuttlePickup,
		XD_Delivery,
		XDockDelivery,
		XDockPickup,
		XDockTransfer,
		/// <summary>
		/// Upper-case aliases: PICKUP is 0 and DELIVERY is 1, the same values as Pickup and
		/// Delivery.
		/// </summary>
		PICKUP = Pickup,
		DELIVERY = Delivery
	}

	/// <summary>Leg progress; 21 and above means picked up.</summary>
	public enum UpdateStatusType
	{
		/// <summary>
		/// The names at 20 are interchangeable, as are those at 30. Arrived is the tens value and
		/// completed is one more, so a pickup goes 20 then 21 and a delivery goes 30 then 31.
		/// </summary>
		ArrivedAtPickup = 20,
		ArrivedPickup = 20,
		Arrived__Pick_Up = 20,
		Completed__Pick_Up = 21,
		PickedUpThisVehicle = 21,
		ArrivedAtDelivery = 30,
		ArrivedDelivery = 30,
		Arrived__Delivery = 30,
		Completed__Delivery = 31
	}

	/// <summary>On the <see cref="UpdateStatusType"/> scale.</summary>
	public enum DriverCompletionStatus
	{
		Delivered = 31
	}

	public enum LegType
	{
		Unknown = 0,
		Pickup,
		Delivery,
		Return
	}

	/// <summary>Who pays cash: the sender at pickup or the receiver at delivery.</summary>
	public enum CNPaymentType
	{
		/// <summary>
		/// Each of the values 1 and 2 has two names.
		/// </summary>
		CollectFromSender = 1,
		Collect = 1,
		CollectFromReceiver = 2,
		PaymentOnDelivery = 2
	}

	public enum JobAllocationType
	{
		None = 0,
		Never,
		FleetSelect,
		Active,
		Manifest
	}

	public enum ChecklistType
	{
		Login,
		Logout
	}

	public enum ParseBarcodeFailBehaviour
	{
		/// <summary>
		/// The default value, 0, is UseValidation.
		/// </summary>
		UseValidation = 0,
		ProcessOnServer,
		DegradeToGenericLabelScan
	}

	public enum BreakType
	{
		StartBreak,
		EndBreak
	}

	public enum DeviceNotificationType
	{
		GCM,
		APNS
	}

	public enum DevicePlatform
	{
		Android,
		iOS
	}

	public enum VehicleQueryType
	{
		Runsheet
	}

	public enum ScanAction
	{
		Load,
		Unload
	}
}
