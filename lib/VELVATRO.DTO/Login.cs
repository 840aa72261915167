/*
 * Login, settings and device identity messages. The device sends a DriverLoginRequest with its
 * login code, PIN, fleet, device details and push token. The DriverLoginResponse returns a token,
 * ids that reappear in PUDMessageInfo, list version stamps and many feature switches.
 * PUDMessageInfo identifies device, driver and fleet in later requests. DTDeviceInfo is the
 * heartbeat body, and DTDeviceErrorPacket carries an error's message text.
 */
namespace VELVATRO.DTO
{
	/// <summary>The device API's settings reply.</summary>
	public class HostInformation
	{
		/// <summary>
		/// APIVersion here and in DriverLoginResponse is a plain string, so any version comparison
		/// is up to the caller.
		/// </summary>
		public string APIVersion { get; set; }
		public string ErpApiService { get; set; }
	}

	public class DriverLoginRequest
	{
		public string DeviceMake { get; set; }
		public string DeviceModel { get; set; }
		public string FleetCode { get; set; }
		public string LoginCode { get; set; }
		public string LoginPin { get; set; }
		public string OwnerName { get; set; }
		public string PushToken { get; set; }
		public string SVer { get; set; }
		/// <summary>
		/// OSType has one member, Android = 0, so a default request already says Android.
		/// </summary>
		public OSType Os { get; set; }
		public PUDMessageInfo msg { get; set; }

		public enum OSType
		{
			Android
		}
	}

	/// <summary>
	/// Besides identity, the reply is a settings bundle: ids, a show-tomorrow time, enum policies,
	/// list version stamps and bools that switch app features.
	/// </summary>
	public class DriverLoginResponse
	{
		public string APIVersion { get; set; }
		public string Token { get; set; }
		public string ErpApiUrl { get; set; }
		public string DeviceCode { get; set; }
		public string DriverCode { get; set; }
		public string DriverName { get; set; }
		public string FleetCode { get; set; }
		public string FleetRego { get; set; }
		public string BranchName { get; set; }
		public string DepotName { get; set; }
		public string DepotSuburb { get; set; }
		public string HereMapAppID { get; set; }
		public string HereMapAppCode { get; set; }
		public string HereMapsApiKey { get; set; }

		public int AccountID { get; set; }
		public int DriverRecordID { get; set; }
		public int EntityID { get; set; }
		public int FleetGroupId { get; set; }
		public int FleetID { get; set; }
		public int MobilityDeviceId { get; set; }
		public int SubcontractorID { get; set; }
		public int VehicleBranchId { get; set; }
		public int LoginRunsheetId { get; set; }
		public int GpsUpdateFrequency { get; set; }
		public int DefaultCustomPhotoRequirements { get; set; }
		/// <summary>
		/// Nullable, unlike FleetID, so a login need not have a linehaul fleet id.
		/// </summary>
		public int? LinehaulFleetId { get; set; }
		/// <summary>
		/// Nullable, so "no time given" is distinct from any DateTime.
		/// </summary>
		public DateTime? ShowTomorrowsJobsAfter { get; set; }
		public JobAllocationType DriverJobAllocationType { get; set; }
		public ParseBarcodeFailBehaviour ParseBarcodeFailBehaviour { get; set; }
		/// <summary>
		/// Null after deserialising when the reply leaves it out, so check for null before use.
		/// </summary>
		public List<string> FreightLPNPrefixList { get; set; }

		// List versions: a list is downloaded again when its version changes.
		public long CLILastUpdated { get; set; }
		public long CannedMessagesLastUpdated { get; set; }
		public long DASLastUpdated { get; set; }
		public long DeliveryCodesLastUpdate { get; set; }
		public long FreightProductLastUpdated { get; set; }
		public long FutileReasonsLastUpdated { get; set; }
		public long GeofencesLastUpdatedUTC { get; set; }
		public long NotifyReasonsLastUpdated { get; set; }

		/// <summary>
		/// Feature switches; each is false when it is missing from the reply, since false is the
		/// bool default.
		/// </summary>
		public bool AllowCustomLpnBarcodes { get; set; }
		public bool AllowDriverEdit { get; set; }
		public bool AllowManualManifestArrival { get; set; }
		public bool AllowMultiConplete { get; set; }
		public bool AlwaysCapturePupSignatures { get; set; }
		public bool CaptureFridgeTemps { get; set; }
		public bool DisallowFutile { get; set; }
		public bool DisplayChepLoscamBalance { get; set; }
		public bool EditChepLoscamBalance { get; set; }
		public bool EnableSmartSCANFreightForDriver { get; set; }
		public bool ExcludeFleetFromWorkshop { get; set; }
		public bool FleetGroupIsLH { get; set; }
		public bool FleetGroupIsLocal { get; set; }
		public bool ForceArrivalBeforeCompletion { get; set; }
		public bool ForcePhotoCaptureOnDelivery { get; set; }
		public bool IsLicensePlateManagementOn { get; set; }
		public bool IsRunVehicle { get; set; }
		public bool IsWorkshopLicensed { get; set; }
		public bool JobsRemainUntilCompleteEnabled { get; set; }
		public bool LinkLPNsToDetailLines { get; set; }
		public bool LoadRunsheets { get; set; }
		public bool LocalArrivedAtDepotButton { get; set; }
		public bool OnlyDisplayOldestActiveRunsheet { get; set; }
		public bool PromptForJDBarcodeScanning { get; set; }
		public bool PromptForMeterReading { get; set; }
		public bool PromptForOdometerLinehaulFleet { get; set; }
		public bool PromptForOdometerLocalFleet { get; set; }
		public bool PromptForPODImage { get; set; }
		public bool ShowBreak { get; set; }
		public bool ShowDeliveryCompletionOptions { get; set; }
		public bool ShowDriverRequirements { get; set; }
		public bool ShowRubbishRemovedOption { get; set; }
		public bool SmartSCANEnabled { get; set; }
		public bool WeightAsKg { get; set; }
	}

	/// <summary>Who and where the device is: sent with most device API calls.</summary>
	public class PUDMessageInfo
	{
		public string AppVersion { get; set; }
		public string DeviceCode { get; set; }
		/// <summary>
		/// An int here, whereas DTDeviceInfo.DeviceID is a string.
		/// </summary>
		public int DeviceId { get; set; }
		public DevicePlatform DevicePlatform { get; set; }
		public string DeviceUniqueId { get; set; }
		public int DriverId { get; set; }
		public string DriverName { get; set; }
		public int EntityID { get; set; }
		public string FleetCode { get; set; }
		public int FleetId { get; set; }
		public GpsPosition GpsPos { get; set; }
		/// <summary>
		/// UniqueIdType has a single member, Android = 0, so every IdType is Android unless a raw
		/// number is cast in.
		/// </summary>
		public UniqueIdType IdType { get; set; }
		public DateTime SentAt { get; set; }
		public DateTime SentAtUTC { get; set; }

		public enum UniqueIdType
		{
			Android
		}
	}

	/// <summary>Heartbeat body.</summary>
	public class DTDeviceInfo
	{
		public string DeviceCode { get; set; }
		public string DeviceID { get; set; }
		public string DriverName { get; set; }
		public string FleetCode { get; set; }
		public string NotificationToken { get; set; }
		/// <summary>
		/// There are two kinds, GCM = 0 and APNS = 1, so the default is GCM.
		/// </summary>
		public DeviceNotificationType DeviceNotificationType { get; set; }
		public int DriverID { get; set; }
		public int EntityID { get; set; }
		public int FleetID { get; set; }
		public GpsPosition GpsPos { get; set; }
		public DateTime SentAt { get; set; }
		public DateTime SentAtUTC { get; set; }
	}

	/// <summary>An error report from the device.</summary>
	public class DTDeviceErrorPacket
	{
		/// <summary>
		/// A parameterless constructor, so a serialiser can build the packet and then fill its
		/// properties.
		/// </summary>
		public DTDeviceErrorPacket()
		{
		}

		/// <summary>
		/// Keeps only ex.Message, not the stack trace or inner exceptions. A null ex leaves
		/// Exception null, and msg is stored as given, even when null.
		/// </summary>
		public DTDeviceErrorPacket(PUDMessageInfo msg, Exception ex)
		{
			Msg = msg;
			Exception = ex?.Message;
		}

		public PUDMessageInfo Msg { get; set; }
		public string Exception { get; set; }
	}
}
