/*
 * Holds the driver's session state in one object, reached through the static Instance that the
 * constructor sets. That state covers connection settings and the login response, in-memory job,
 * message and geofence collections, and pass-through accessors to the SQLite DataAccess for
 * persisted lookup data and linehaul jobs. Setting LoginResponse drives much of the rest: it
 * derives the static Base64 auth token and the API version, then sets or clears the ERP URL and
 * linehaul fleet from that version. Feature flags read the response with logged-out fallbacks,
 * while most lookup accessors dereference it and so need a login first. Allocated jobs register
 * shared geofences, keyed by ID, that go away once no job uses them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Obdero.Contracts.Frontend.DriverCustomPhotoRequirements.GetDriverCustomPhotoRequirements;
using Obdero.ErpShared.Enums.Freight.Manifest;
using WelveRio.Messages;
using WelveRio.MessageQueue;
using WelveRio.ViewModels;
using WelveRio.SQLiteEx;
using WelveRio.UIClasses;
using VELVATRO.DTO;
using VELVATRO.DTO.WelveRio;
using VELVATRO.DTO.SmartSCAN.Freight;
using Obdero.Contracts.Frontend.Freight.CreateDriverCheckListSelections;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using MvvmHelpers;

namespace WelveRio
{
    /// <summary>
    /// Derives from BaseNotifyPropertyChanged so that FutileMode and MultiSelectMode can raise
    /// change notifications through SetProperty; none of the other properties here raise them, and
    /// changes to the message list go out as messenger events instead.
    /// </summary>
    public class Database : BaseNotifyPropertyChanged
    {
        /// <summary>
        /// The constructor assigns this, so it always points at the most recently built instance;
        /// DriverAllocatedForMyPUDJobs and DriverAllocatedForMyLinehaulJobs read the allocation
        /// type through it rather than through this.
        /// </summary>
        public static Database Instance { get; private set; }

        private readonly WelveRio.SQLiteEx.DataAccess _dbUtils;
        private readonly IDevice _mauiDevice;

        private readonly bool _appStarted;
        private readonly DateTime? _appStartedTime;

        private readonly DateTime _fromDate;
        private readonly DateTime _toDate;


        private string _erpUrl;
        private string _baseURL;
        private string _clientAuthToken;
        /// <summary>
        /// Both token fields are static, so they are shared by every instance and survive a new
        /// Database; _plainTextAuthToken keeps the last raw value so SetAuthToken can skip
        /// re-encoding when the token is unchanged.
        /// </summary>
        private static string _plainTextAuthToken;
        private static string _authToken;
        private string _deviceUnqiueId;
        private PUDMessageInfo.UniqueIdType _identifierType;
        private string _versionNumber;

        public DeliveryCompletionOptions CompletionOptions;

        private Version _apiVersion;
        private DriverLoginResponse _loginResponse;

        public string DriverLoginCode;
        public string DriverLoginPin;

        private readonly JobAllocationType[] _localJobAllocationTypes;
        private readonly JobAllocationType[] _linehaulJobAllocationTypes;

        public List<DriverRequirement> DriverRequirements;

        private readonly List<ICustomPhotoRequirement> _customPhotoRequirements;

        public const string ALLOCATED_JOBS_LIST = "_allocatedJobsList";
        /// <summary>
        /// Jobs allocated to the driver, held only in this in-memory list and not written through
        /// _dbUtils here; each job's pickup and delivery order is adjusted by
        /// UpdateOrderForTomorrow as it is added.
        /// </summary>
        private readonly List<AllocatedJob> _allocatedJobsList;
        /// <summary>
        /// Jobs the server has taken away from the driver, kept apart from _allocatedJobsList and
        /// listed through JobsForUnallocate; adding a job here does not remove it from the
        /// allocated list.
        /// </summary>
        private readonly List<AllocatedJob> _unallocateJobsList;

        private int? _commenceTripLinehaulFleetId;

        private readonly DespatchMessagesList _currentMessages;
        private bool _futileMode;
        private bool _multiSelectMode;
        private bool _onBreak;

        public List<AllocatedJob> SelectedJobs;
        public List<FSCons> MemStore_Barcodes;
        public List<LPNCons> MemStore_LPNs;
        public List<DTDetailLineLPN> MemStore_DetailLineLPNs;
        public List<DetailLineFreightProduct> MemStore_DLFP;
        public List<DTProductReading> MemStore_ProductReadings;
        public List<SenderReceiverPalletBalances> MemStore_SenderReceiverPalletBalances;

        /// <summary>
        /// Fences the device is currently inside, keyed by GeofenceID; AddInsideGeofence and
        /// RemoveInsideGeofence lock it, InsideGeofences reads it without the lock.
        /// </summary>
        private Dictionary<int, DeviceGeofence> _insideFences;
        /// <summary>
        /// This Dictionary should contain a combined list of geofences that are unique and belonging to either the Sender
        /// or Receiver for every allocated job. When a job is unallocated from the driver this Dictionary needs to
        /// be regenerated based on remaining allocated jobs.
        /// </summary>
        private Dictionary<int, DeviceGeofence> _currentGeofences;

        /// <summary>
        /// Instance is assigned before anything else, so building a second Database replaces the
        /// static reference that the rest of the app reaches.
        /// </summary>
        public Database(WelveRio.SQLiteEx.DataAccess dbUtils, IDevice device)
        {
            Instance = this;
            _dbUtils = dbUtils;
            _mauiDevice = device;

            // _appStarted is fixed at true, and the start time is taken once, so both describe the
            // moment this instance was constructed.
            _appStarted = true;
            _appStartedTime = DateTime.Now;

            _deviceUnqiueId = device.Identifier;
            _identifierType = device.IdentifierType;

            // FleetSelect drivers use My PUD, Manifest drivers My Linehaul, Active drivers both.
            _localJobAllocationTypes = new[] { JobAllocationType.FleetSelect, JobAllocationType.Active };
            _linehaulJobAllocationTypes = new[] { JobAllocationType.Active, JobAllocationType.Manifest };

            // With JobsRemainUntilComplete, uncompleted jobs of any earlier day remain, up to tomorrow's.
            _fromDate = DateTime.MinValue;
            // Computed once here, so the window does not roll over at midnight: if the app keeps
            // running into the next day, UpdateOrderForTomorrow and the job filters still end at
            // the construction day plus one.
            _toDate = DateTime.Today.AddDays(1);

            _customPhotoRequirements = new List<ICustomPhotoRequirement>();
            _allocatedJobsList = new List<AllocatedJob>();
            _unallocateJobsList = new List<AllocatedJob>();
            _currentMessages = new DespatchMessagesList();
            _insideFences = new Dictionary<int, DeviceGeofence>();
            _currentGeofences = new Dictionary<int, DeviceGeofence>();
            _debtorFutileReasons = new Dictionary<int, List<DBFutileReason>>();
            SelectedJobs = new List<AllocatedJob>();
            MemStore_Barcodes = new List<FSCons>();
            MemStore_LPNs = new List<LPNCons>();
            MemStore_DetailLineLPNs = new List<DTDetailLineLPN>();
            MemStore_DLFP = new List<DetailLineFreightProduct>();
            MemStore_ProductReadings = new List<DTProductReading>();
            MemStore_SenderReceiverPalletBalances = new List<SenderReceiverPalletBalances>();

            // The fields, not the properties: the BaseUrl setter clears the local cache on a change.
            _baseURL = dbUtils.BaseURL;
            _erpUrl = dbUtils.ErpURL;
            _clientAuthToken = dbUtils.ClientSecret;
            // When DataAccess holds no stored version, App.VersionZero is used, so the comparison
            // helpers read that until a login sets a real version.
            _apiVersion = dbUtils.ApiVersion ?? App.VersionZero;

            // Scanner detection (MainActivity) runs only while the type is None.
            ScannerType = HardwareScannerType.None;
        }

        public bool AppStarted => _appStarted;

        public DateTime? AppStartedTime => _appStartedTime;

        /// <summary>
        /// Writes through to DataAccess only when the value differs, so repeating the same URL does
        /// no store write; unlike BaseUrl, a change here leaves the local cache and API version
        /// alone.
        /// </summary>
        public string ErpUrl
        {
            set
            {
                if (_erpUrl != value)
                {
                    _erpUrl = value;

                    _dbUtils.ErpURL = _erpUrl;
                }
            }

            get => _erpUrl;
        }

        /// <summary>
        /// Null, empty or whitespace all count as not set; the LoginResponse setter assigns an
        /// empty URL for APIs below 21.20, which makes this false.
        /// </summary>
        public bool IsErpURLSetup => !String.IsNullOrWhiteSpace(_erpUrl);

        /// <summary>
        /// Used to get & set the base URL that the application uses to send and receive messages.
        /// The DataAccess has the URL bound to it.
        /// </summary>
        public string BaseUrl
        {
            set
            {
                // Order matters: the local cache is cleared and the API version reset before the
                // new URL is stored, so nothing cached for the old server survives. The reset
                // assigns the field, not the ApiVersion property, so the zero version is not
                // written to DataAccess here.
                if (_baseURL != value)
                {
                    _dbUtils.ClearLocalDatabaseCache();
                    // Reset when the BaseURL changes
                    _apiVersion = App.VersionZero;

                    _baseURL = value;

                    _dbUtils.BaseURL = _baseURL;
                }
            }

            get => _baseURL;
        }

        public bool IsBaseURLSetup => !String.IsNullOrWhiteSpace(_baseURL);

        /// <summary>
        /// Unlike the two URL setters, this always writes to DataAccess, even when the secret is
        /// unchanged.
        /// </summary>
        public string ClientAuthToken
        {
            set
            {
                _clientAuthToken = value;
                _dbUtils.ClientSecret = _clientAuthToken;
            }
            get => _clientAuthToken;
        }

        public static string AuthToken => _authToken;

        /// <summary>
        /// Clearing both fields means the next SetAuthToken call re-encodes even when it gets the
        /// same plain text as before.
        /// </summary>
        public static void ClearAuthToken()
        {
            _plainTextAuthToken = null;
            _authToken = null;
        }

        /// <summary>
        /// Encodes "account:token" as UTF-8 then Base64; for example AccountID 42 with token "abc"
        /// gives "42:abc" and then "NDI6YWJj". A null input is ignored and keeps the previous
        /// token, and an unchanged input skips the encoding.
        /// </summary>
        private static void SetAuthToken(string plainTextToken)
        {
            if (plainTextToken is not null && !plainTextToken.Equals(_plainTextAuthToken))
            {
                _plainTextAuthToken = plainTextToken;
                _authToken = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(_plainTextAuthToken));
            }
        }

        public string DeviceUniqueId => _deviceUnqiueId;

        public PUDMessageInfo.UniqueIdType UniqueIdentifierType => _identifierType;

        /// <summary>
        /// Read lazily from the device and cached; while the cached value is null or blank, each
        /// read asks the device again.
        /// </summary>
        public string VersionNumber
        {
            get
            {
                if (String.IsNullOrWhiteSpace(_versionNumber))
                {
                    _versionNumber = _mauiDevice?.VersionNumber;
                }
                return _versionNumber;
            }
        }


        // When an allocated job is completed the Driver Signature should be captured and mapped to the job.
        // When a P&D job has been completed, it is probably better to follow this logic, then send the messages
        // through with the signature rather than reaching back into the Database for that information.
        public string Base64Signature { get; set; }

        public string SigneeName { get; set; }

        public string PushToken
        {
            get => _dbUtils.PushToken;
            set => _dbUtils.PushToken = value;
        }

        public int CurrentFleetGroupId
        {
            get => _dbUtils.CurrentFleetGroupId;
            set => _dbUtils.CurrentFleetGroupId = value;
        }

        /// <summary>
        /// Looks up the checklist stamp for the logged-in fleet group, which is group 0 when no
        /// driver is logged in; DriverChecklistUpdateRequired compares it with the login response's
        /// CLILastUpdated.
        /// </summary>
        public long CheckListItemsLastUpdatedForFleetGroup => _dbUtils.GetCheckListItemsLastUpdatedForFleetGroup(LoggedInFleetGroupId);

        /// <summary>
        /// Answers 0 when _dbUtils is null instead of throwing.
        /// </summary>
        public int GetStoredRestMessageCount() => _dbUtils?.GetStoredRestMessageCount() ?? 0;

        /// <summary>
        /// The setter always persists the version through DataAccess; BaseUrl's reset is the one
        /// path that changes the field alone.
        /// </summary>
        public Version ApiVersion
        {
            get => _apiVersion;
            set
            {
                _apiVersion = value;

                _dbUtils.ApiVersion = _apiVersion;
            }
        }

        /// <summary>
        /// Parses the server's version text through HelperFunctions.ValidateVersion and stores the
        /// result through the ApiVersion setter, so it is also persisted.
        /// </summary>
        public void SetAPIVersion(string newVersion) => ApiVersion = HelperFunctions.ValidateVersion(newVersion);

        /// <summary>
        /// The literal 016 is plain decimal 16 in C#, so this is version 20.16; Version compares
        /// minor numbers as integers, so 21.19 is below 21.20.
        /// </summary>
        public static Version APIVersion20_16 { get; } = new Version(20, 016);
        public static Version APIVersion21_17 { get; } = new Version(21, 017);
        public static Version APIVersion21_19 { get; } = new Version(21, 019);
        public static Version APIVersion21_20 { get; } = new Version(21, 020);
        public static Version APIVersion22_21 { get; } = new Version(22, 021);

        /// <summary>
        /// Both go through Version.CompareTo, major before minor; for example with ApiVersion
        /// 21.19, CurrentAPIVersionIsLessThan(APIVersion21_20) is true and
        /// CurrentAPIVersionIsAtLeast(APIVersion20_16) is also true.
        /// </summary>
        public bool CurrentAPIVersionIsLessThan(Version targetAPIVersion) => ApiVersion.CompareTo(targetAPIVersion) < 0;
        public bool CurrentAPIVersionIsAtLeast(Version targetAPIVersion) => ApiVersion.CompareTo(targetAPIVersion) >= 0;

        /// <summary>
        /// Goes through the LoginResponse setter, so the token, API version, ERP URL and linehaul
        /// fleet are all derived before the login code and pin are kept.
        /// </summary>
        public void SaveLoginDetails(DriverLoginResponse response, string loginCode, string loginPin)
        {
            LoginResponse = response;
            DriverLoginCode = loginCode;
            DriverLoginPin = loginPin;
        }

        public DriverLoginResponse LoginResponse
        {
            set
            {
                // Order matters: SetAPIVersion runs before the ERP URL test, because the 21.20
                // comparison reads the version just set. A token is encoded only when AccountID is
                // positive and Token is non-empty; otherwise the previous static token stays in
                // place. A null response skips all of this.
                _loginResponse = value;

                if (_loginResponse is not null)
                {
                    if (_loginResponse.AccountID > 0 && !String.IsNullOrEmpty(_loginResponse.Token))
                    {
                        SetAuthToken($"{_loginResponse.AccountID}:{_loginResponse.Token}");
                    }

                    SetAPIVersion(_loginResponse.APIVersion);

                    if (CurrentAPIVersionIsAtLeast(APIVersion21_20))
                    {
                        if (!String.IsNullOrWhiteSpace(_loginResponse.ErpApiUrl))
                            ErpUrl = _loginResponse.ErpApiUrl;
                    }
                    else
                    {
                        ErpUrl = string.Empty; //clear the existing url
                    }
                }

                // Runs even for a null response, which sets the fleet id to null and so also
                // clears CommenceTripLinehaulFleetCode.
                CommenceTripLinehaulFleetId = _loginResponse?.LinehaulFleetId;
            }

            get => _loginResponse;
        }


        /// <summary>
        /// The fallbacks below mark the logged-out state: -1 here and for SubcontractorID, 0 for
        /// ids, empty strings for codes and names, false for flags.
        /// </summary>
        public int GpsUpdateFrequencyMinutes => _loginResponse?.GpsUpdateFrequency ?? -1;

        public string LoggedInFleetCode => _loginResponse?.FleetCode ?? "";

        public int LoggedInDriverID => _loginResponse?.DriverRecordID ?? 0;

        public JobAllocationType DriverJobAllocationType => _loginResponse?.DriverJobAllocationType ?? JobAllocationType.None;

        /// <summary>
        /// With no login the allocation type is None, which is in neither array, so both this and
        /// DriverAllocatedForMyLinehaulJobs read false; Active is in both arrays, so an Active
        /// driver gets both.
        /// </summary>
        public bool DriverAllocatedForMyPUDJobs
        {
            get
            {
                return _localJobAllocationTypes.Contains(Instance.DriverJobAllocationType);
            }
        }

        public bool DriverAllocatedForMyLinehaulJobs
        {
            get
            {
                return _linehaulJobAllocationTypes.Contains(Instance.DriverJobAllocationType);
            }
        }

        public int SubcontractorID => _loginResponse?.SubcontractorID ?? -1;
        public int LoggedInFleetId => _loginResponse?.FleetID ?? 0;
        public int MobilityDeviceId => _loginResponse?.MobilityDeviceId ?? 0;

        public string DeviceCode => _loginResponse?.DeviceCode ?? "";

        /// <summary>
        /// Trimmed here, while LoggedInDriverDescription uses the name as received.
        /// </summary>
        public string DriverName => _loginResponse?.DriverName?.Trim() ?? "";

        /// <summary>
        /// New for 2024. Gives drivers the ability to do Freight work in SmartSCAN
        /// </summary>
        public bool EnableSmartSCANFreightForDriver => _loginResponse?.EnableSmartSCANFreightForDriver ?? false;
        /// <summary>
        /// Empty when there is no name; otherwise name and code in parentheses, so name "A" with
        /// code "7" gives "A (7)", and a null code still gives "A ()".
        /// </summary>
        public string LoggedInDriverDescription
        {
            get
            {
                if (string.IsNullOrEmpty(_loginResponse?.DriverName))
                {
                    return string.Empty;
                }

                return _loginResponse.DriverName + " (" + _loginResponse.DriverCode + ")";
            }
        }
        /// <summary>
        /// Keyed on FleetCode rather than the rego: code "F1" with rego "X9" gives "F1 (X9)", and
        /// no code gives an empty string whatever the rego.
        /// </summary>
        public string LoggedInFleetDescription
        {
            get
            {
                if (String.IsNullOrEmpty(_loginResponse?.FleetCode))
                {
                    return string.Empty;
                }

                return _loginResponse.FleetCode + " (" + _loginResponse.FleetRego + ")";
            }
        }

        /// <summary>
        /// Logged in means only that a response object is held; neither its token nor its ids are
        /// checked.
        /// </summary>
        public bool IsLoggedIn => _loginResponse is not null;
        public bool IsRunVehicle => _loginResponse?.IsRunVehicle ?? false;
        public DateTime? ShowTomorrowsJobsAfter => _loginResponse?.ShowTomorrowsJobsAfter;

        public int LoggedInFleetGroupId => _loginResponse?.FleetGroupId ?? 0;
        public long LoggedInCheckListLastUpdated => _loginResponse?.CLILastUpdated ?? -1;

        public bool AlwaysCapturePickupSignature => _loginResponse?.AlwaysCapturePupSignatures ?? false;

        public string DepotName => _loginResponse?.DepotName ?? "";

        public string DepotSuburb => _loginResponse?.DepotSuburb ?? "";

        public bool IsWorkshopLicensed => _loginResponse?.IsWorkshopLicensed ?? false;

        public bool CaptureFridgeTemps => _loginResponse?.CaptureFridgeTemps ?? false;

        /// <summary>
        /// Switches UpdateOrderForTomorrow, GetMultiSelectJobs and GetSummaryGroupedJobs from
        /// today-only date tests to the _fromDate to _toDate window.
        /// </summary>
        public bool JobsRemainUntilComplete => _loginResponse?.JobsRemainUntilCompleteEnabled ?? false;

        public int? EntityID => _loginResponse?.EntityID;

        public bool ForceArrivalBeforeCompletion => _loginResponse?.ForceArrivalBeforeCompletion ?? false;

        public bool ForcePhotoCaptureOnDelivery => _loginResponse?.ForcePhotoCaptureOnDelivery ?? false;

        public string BranchName => _loginResponse?.BranchName;

        public bool LinkLPNsToDetailLinesEnabled => _loginResponse?.LinkLPNsToDetailLines ?? false;
        public bool IsLicensePlateManagementOn => _loginResponse?.IsLicensePlateManagementOn ?? false;
        
        public bool ShowDriverRequirements => _loginResponse?.ShowDriverRequirements ?? false;
        
        public bool ShowBreakButton => _loginResponse?.ShowBreak ?? false;
        
        public bool ExcludeFleetFromWorkshop => _loginResponse?.ExcludeFleetFromWorkshop ?? false;

        public bool LocalArriveAtDepotButtonEnabled => _loginResponse?.LocalArrivedAtDepotButton ?? false;

        public bool FleetGroupIsLocal => _loginResponse?.FleetGroupIsLocal ?? false;
        
        public bool FleetGroupIsLinehaul => _loginResponse?.FleetGroupIsLH ?? false;

        /// <summary>
        /// Persisted through DataAccess, unlike ActiveRunsheetID below, which is held only in
        /// memory.
        /// </summary>
        public int CurrentRunsheetId
        { 
            get => _dbUtils.CurrentRunsheetId;
            set => _dbUtils.CurrentRunsheetId = value;
        }

        public int ActiveRunsheetID { get; set; }

        /// <summary>
        /// ActiveRunsheetID 0 means no runsheet filter, so every job matches; otherwise only an
        /// exact match passes, so with 12 active a job on runsheet 12 matches and one on 13 does
        /// not.
        /// </summary>
        public bool RunsheetIDIsMatch(int jobRunsheetID)
        {
            return ActiveRunsheetID == 0 || jobRunsheetID == ActiveRunsheetID;
        }

        public bool OnlyDisplayOldestActiveRunsheet => _loginResponse?.OnlyDisplayOldestActiveRunsheet ?? false;

        public bool DisplayChepLoscamBalance => _loginResponse?.DisplayChepLoscamBalance ?? false;
        public bool EditChepLoscamBalance => _loginResponse?.EditChepLoscamBalance ?? false;

        public string HereMapAppID => _loginResponse?.HereMapAppID ?? "";

        public string HereMapAppCode => _loginResponse?.HereMapAppCode ?? "";

        public string HereMapsApiKey => _loginResponse?.HereMapsApiKey ?? "";

        // 05/02/2019 - parameterized POD Image mandatory
        public bool PromptForPODImage => _loginResponse?.PromptForPODImage ?? false;

        public bool AllowMultiComplete => _loginResponse?.AllowMultiConplete ?? false;

        public bool DisallowFutile => _loginResponse?.DisallowFutile ?? false;

        public bool DriverCanEditDetailLine => _loginResponse?.AllowDriverEdit ?? false;

        public bool PromptForOdometerLocalFleet => _loginResponse?.PromptForOdometerLocalFleet ?? false;
        
        public bool PromptForOdometerLinehaulFleet => _loginResponse?.PromptForOdometerLinehaulFleet ?? false;

        public bool AllowManualManifestArrival => _loginResponse?.AllowManualManifestArrival ?? false;

        /// <summary>
        /// The lifted comparison is false when the response or its count is null, so the logged-out
        /// state reads as disabled.
        /// </summary>
        public bool CustomPhotoRequirementsEnabled => _loginResponse?.DefaultCustomPhotoRequirements > 0;

        public IReadOnlyCollection<ICustomPhotoRequirement> CustomPhotoRequirements => _customPhotoRequirements;

        /// <summary>
        /// Replaces the contents of the same list object, so references already handed out through
        /// CustomPhotoRequirements see the new set.
        /// </summary>
        public void ReloadCustomPhotoRequirements(IReadOnlyCollection<ICustomPhotoRequirement> customPhotoRequirements)
        {
            _customPhotoRequirements.Clear();
            _customPhotoRequirements.AddRange(customPhotoRequirements);
        }

        // *****************************************************************
        // PUD specific
        // *****************************************************************

        /// <summary>
        /// Clears the driver allocated jobs
        /// </summary>
        public void ClearAllocatedJobs()
        {
            // Empties only the job list; geofences added for those jobs stay in _currentGeofences
            // until ClearJobGeofences or per-job removal takes them out.
            _allocatedJobsList.Clear();
        }

        /// <summary>
        /// Adds Allocated Jobs to Driver's Allocated Jobs List
        /// </summary>
        /// <param name="jobs"></param>
        public void AddAllocatedJobs(List<AllocatedJob> jobs)
        {
            // Each job first gets its order offset, then joins the list, then has its fences
            // registered. A fence failure is logged and the loop moves on, so that job stays in
            // the list without its fence; a null list throws at the foreach.
            foreach (AllocatedJob job in jobs)
            {
                UpdateOrderForTomorrow(job);
                _allocatedJobsList.Add(job);

                try
                {
                    // Add to current geofences list
                    AddAllocatedJobGeofence(job);
                }
                catch (Exception ex)
                {
                    RestService.LogError(ex, HelperFunctions.GetCallerName(nameof(AddAllocatedJobs)));
                }
            }
        }

        /// <summary>
        /// Applies the same order offset as AddAllocatedJobs but registers no geofences for the
        /// job.
        /// </summary>
        public void AddAllocatedJob(AllocatedJob j)
        {
            UpdateOrderForTomorrow(j);
            _allocatedJobsList.Add(j);
        }

        /// <summary>
        /// Pushes a job behind the others by adding 1000 to each positive pickup and delivery order
        /// on the job object itself; zero orders stay zero, and run vehicles are never offset. With
        /// JobsRemainUntilComplete every job ready on or before _toDate qualifies; without it only
        /// jobs ready after today do. For example, a qualifying job with PickupOrder 3 and
        /// DeliveryOrder 0 ends with 1003 and 0.
        /// </summary>
        private void UpdateOrderForTomorrow(AllocatedJob j)
        {
            if (JobsRemainUntilComplete)
            {
                if (j.ReadyAt.Date >= _fromDate && j.ReadyAt.Date <= _toDate && !IsRunVehicle)
                {
                    if (j.PickupOrder > 0)
                    {
                        j.PickupOrder += 1000;
                    }
                    if (j.DeliveryOrder > 0)
                    {
                        j.DeliveryOrder += 1000;
                    }
                }
            }
            else if (j.ReadyAt.Date > DateTime.Today && !IsRunVehicle)
            {
                if (j.PickupOrder > 0)
                {
                    j.PickupOrder += 1000;
                }
                if (j.DeliveryOrder > 0)
                {
                    j.DeliveryOrder += 1000;
                }
            }
        }

        /// <summary>
        /// Removes the allocated job
        /// </summary>
        /// <param name="j">The job to remove</param>
        public void RemoveAllocatedJob(AllocatedJob j)
        {
            _allocatedJobsList.Remove(j);
            RemoveUnallocatedJobGeofences(j);
        }

        /// <summary>
        /// A value of 0 or less means no selection; SelectedJobNotifyReasons then returns an empty
        /// list.
        /// </summary>
        public int SelectedJobId { get; set; }

        /// <summary>
        /// Gets the list of Allocated Jobs formatted for the Summary Job Page
        /// </summary>
        /// <returns>A list of SummaryAllocatedJob objects used as the DataSource for the CollectionView</returns>
        public List<SummaryAllocatedJob> GetSummaryJobs()
        {
            // Projects every allocated job, without any date filter, and sorts by JobOrder,
            // guarding each step with its own log entry and alert; the method always returns a
            // list, empty after a failure. If only the sort throws, the unsorted projection from
            // the first step is returned.
            List<SummaryAllocatedJob> summaryJobs = null;

            try
            {
                if (_allocatedJobsList != null)
                {
                    #region Select SummaryAllocatedJobs
                    try
                    {
                        summaryJobs = _allocatedJobsList.Select(j => new SummaryAllocatedJob(j)).ToList();
                    }
                    catch (Exception allocatedJobsEx)
                    {
                        RestService.LogError(allocatedJobsEx, HelperFunctions.GetCallerName(nameof(GetSummaryJobs)));

                        Application.Current.MainPage.DisplayAlert("App Exception", "An error has occurred obtaining the job summary list", "OK");
                    }

                    if (summaryJobs == null)
                    {
                        RestService.LogError(new NullReferenceException("Database.get_SummaryJobs"),
                                        HelperFunctions.GetCallerName(nameof(GetSummaryJobs)) + " (summaryJobs is NULL)");

                        Application.Current.MainPage.DisplayAlert("App Exception", "An error has occurred obtaining the job summary list", "OK");
                    }
                    else
                    {
                        #region Order summaryJobs
                        try
                        {
                            // OrderBy is a stable sort, so jobs with equal JobOrder keep their
                            // list order.
                            summaryJobs = summaryJobs.OrderBy(j => j.JobOrder).ToList();
                        }
                        catch (Exception allocatedJobsEx)
                        {
                            RestService.LogError(allocatedJobsEx, HelperFunctions.GetCallerName(nameof(GetSummaryJobs)) + " summaryJobs.OrderBy");

                            Application.Current.MainPage.DisplayAlert("App Exception", "An error has occurred obtaining the job summary list", "OK");
                        }

                        if (summaryJobs == null)
                        {
                            RestService.LogError(new NullReferenceException("Database.get_SummaryJobs"),
                                                HelperFunctions.GetCallerName(nameof(GetSummaryJobs)) + " orderedJobs is NULL");

                            Application.Current.MainPage.DisplayAlert("App Exception", "An error has occurred obtaining the job summary list", "OK");
                        }
                        #endregion
                    }
                    #endregion
                }
                else
                {
                    RestService.LogError(new NullReferenceException("Database.get_SummaryJobs"),
                                    HelperFunctions.GetCallerName(nameof(GetSummaryJobs)) + " _allocatedJobsList is NULL");

                    Application.Current.MainPage.DisplayAlert("App Exception", "An error has occurred obtaining the job summary list", "OK");
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName(nameof(GetSummaryJobs)));

                Application.Current.MainPage.DisplayAlert("App Exception", "An error has occured obtaining the job summary list", "OK");
            }

            return summaryJobs ?? new List<SummaryAllocatedJob>();
        }

        /// <summary>
        /// With JobsRemainUntilComplete the filter keeps every job ready up to _toDate, since
        /// _fromDate is DateTime.MinValue; otherwise only jobs ready today. Both sort by JobOrder.
        /// An exception is logged, and the list comes back holding whatever was added before the
        /// failure.
        /// </summary>
        public List<UIMultiSelectJob> GetMultiSelectJobs()
        {
            List<UIMultiSelectJob> multiSelectJobList = new List<UIMultiSelectJob>();

            try
            {
                if (JobsRemainUntilComplete)
                {
                    IEnumerable<AllocatedJob> jobs = _allocatedJobsList.Where(j => j.ReadyAt.Date >= _fromDate && j.ReadyAt.Date <= _toDate);
                    List<AllocatedJob> orderedJobs = jobs.OrderBy(j => j.JobOrder).ToList();
                    multiSelectJobList.AddRange(orderedJobs.Select(j => new UIMultiSelectJob(j)));
                }
                else
                {
                    IEnumerable<AllocatedJob> jobs = _allocatedJobsList.Where(j => j.ReadyAt.Date == DateTime.Today.Date);
                    List<AllocatedJob> orderedJobs = jobs.OrderBy(j => j.JobOrder).ToList();
                    multiSelectJobList.AddRange(orderedJobs.Select(j => new UIMultiSelectJob(j)));
                }

            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName(nameof(GetMultiSelectJobs)));
            }

            return multiSelectJobList;
        }

        /// <summary>
        /// Groups jobs by a stop name, in first-seen order without sorting: a pickup not held to
        /// depot goes under its sender, anything else under CurrentReceiverLegName. Without
        /// JobsRemainUntilComplete, today's agent-held jobs are grouped first and the rest second,
        /// so one name can head two groups, and in that branch pickups group by sender even when
        /// held to depot.
        /// </summary>
        public List<SummaryGroupedJob> GetSummaryGroupedJobs()
        {
            List<SummaryGroupedJob> summaryGroupedList = new List<SummaryGroupedJob>();

            try
            {
                if (JobsRemainUntilComplete)
                {
                    IEnumerable<System.Linq.IGrouping<string, AllocatedJob>> groupedjobs = _allocatedJobsList.Where(j => (j.ReadyAt.Date >= _fromDate && j.ReadyAt.Date <= _toDate)).GroupBy(f => (!f.AgentHeldToDepot && f.PickupOrDelivery == AllocationType.Pickup) ? f.Sender.Name : CurrentReceiverLegName(f));
                    summaryGroupedList.AddRange(groupedjobs.Select(g => new SummaryGroupedJob(g)));
                }
                else
                {
                    IEnumerable<System.Linq.IGrouping<string, AllocatedJob>> groupedjobs = _allocatedJobsList.Where(j => (j.ReadyAt.Date == DateTime.Today.Date) && j.AgentHeldToDepot).GroupBy(f => (f.PickupOrDelivery == AllocationType.Pickup) ? f.Sender.Name : CurrentReceiverLegName(f));
                    summaryGroupedList.AddRange(groupedjobs.Select(g => new SummaryGroupedJob(g)));

                    groupedjobs = _allocatedJobsList.Where(j => (j.ReadyAt.Date == DateTime.Today.Date) && (!j.AgentHeldToDepot)).GroupBy(f => (f.PickupOrDelivery == AllocationType.Pickup) ? f.Sender.Name : CurrentReceiverLegName(f));
                    summaryGroupedList.AddRange(groupedjobs.Select(g => new SummaryGroupedJob(g)));
                }


            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName(nameof(GetSummaryGroupedJobs)));
            }
            return summaryGroupedList;
        }



        /// <summary>
        /// Return the Current Receiver Leg Name -
        /// If the receiver hasn't been completed, it will return the receiver name.
        /// If the receiver has been completed, iterate through the receiver legs and return the name of the
        /// first leg that isn't completed.
        /// Once a leg is found return the name.
        /// </summary>
        /// <param name="j"></param>
        /// <returns></returns>
        private string CurrentReceiverLegName(AllocatedJob j)
        {
            // When the receiver and every leg are completed, or ReceiverLegs is empty, no name is
            // found and all such jobs fall into one shared group; an exception, for example from a
            // missing receiver, is tracked and gives the same result.
            string retVal = string.Empty;
            try
            {
                if (!j.Receiver.IsCompleted)
                {
                    retVal = j.Receiver.Name;
                }
                else
                {
                    foreach (JobSenderReceiver jsr in j.ReceiverLegs)
                    {
                        if (!jsr.IsCompleted)
                        {
                            retVal = jsr.Name;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"Job: {j.JobNo} {nameof(Database)}.{nameof(CurrentReceiverLegName)}"));
            }

            return retVal;
        }

        /// <summary>
        /// Returns the first AllocatedJob with the same ConsignmentID in the Driver's allocated jobs list
        /// </summary>
        /// <param name="consignmentId">The ConsignmentID to search by. This is effectively the PK for an allocated job.</param>
        /// <returns>A single job or null.</returns>
        public AllocatedJob JobByConsignmentId(int consignmentId)
        {
            return _allocatedJobsList.Where(c => c.ConsignmentID == consignmentId).FirstOrDefault();
        }

        /// <summary>
        /// Returns a boolean indicating whether or not a job with the same ConsignmentID exists in the Driver's allocated jobs list
        /// </summary>
        /// <param name="consignmentId">The ConsignmentID to search by.</param>
        /// <returns>True if any, otherwise false.</returns>
        public bool JobExistsByConsignmentId(int consignmentId)
        {
            return _allocatedJobsList.Any(c => c.ConsignmentID == consignmentId);
        }

        /// <summary>
        /// Sets the time the job was acknowledged by the Driver
        /// </summary>
        /// <param name="consignmentId">ID of the job allocation to identify the job</param>
        public void MarkJobAsAcknowledged(int consignmentId)
        {
            // Unknown ids are ignored; the stamp uses device local time.
            AllocatedJob j = JobByConsignmentId(consignmentId);
            if (j != null)
                j.Acknowledged = DateTime.Now;
        }

        public void SetJobPodImageCaptured(int consignmentId)
        {
            AllocatedJob j = JobByConsignmentId(consignmentId);
            if (j != null)
                j.PODImageCaptured = true;
        }

        /// <summary>
        /// Indicates whether or not the Driver has unacknowledged/unread jobs in their job list
        /// </summary>
        /// <returns>True or false</returns>
        public bool AnyJobsRequireAck()
        {
            // Jobs whose AllocationType is Delivery never count here, even if unacknowledged,
            // while JobsForAcknowledgement has no such exclusion and lists them.
            return _allocatedJobsList.Count(f => f.Acknowledged == null && f.AllocationType != AllocationType.Delivery) > 0;
        }

        /// <summary>
        /// Indicates whether or not any allocated jobs (that have already been selected) require POD Codes
        /// </summary>
        /// <returns>True or false</returns>
        public bool AnyDeliveriesRequireCodes(IEnumerable<int> selectedJobIDs)
        {
            // Tests PickupOrDelivery rather than AllocationType, and only for jobs whose
            // ConsignmentID is in selectedJobIDs.
            return _allocatedJobsList.Any(job => selectedJobIDs.Contains(job.ConsignmentID) && job.PickupOrDelivery == AllocationType.Delivery && job.AllowPdaDeliveryCodes);
        }

        /// <summary>
        /// Indicates whether or not the any of the jobs come from a different debtor that allows a PDA delivery code
        /// to give different POD Code options.  
        /// </summary>
        /// <param name="selectedJobIDs"></param>
        /// <returns></returns>
        public bool MultipleDebtorsWithCustomDeliveryCodes(IEnumerable<int> selectedJobIDs)
        {
            // For example, selected delivery jobs 10 and 11 for debtor 5 and job 12 for debtor 7,
            // all allowing codes, give debtors {5, 7}; the count of 2 passes and DataAccess then
            // decides whether those debtors have their own codes. Precondition: a login response,
            // as EntityID is read directly.
            IEnumerable<int> debtorIds = GetSelectedDebtorsThatAllowPdaDeliveryCodes(selectedJobIDs);

            return (debtorIds.Count() > 1 && _dbUtils.CheckForDeliveryCodes(_loginResponse.EntityID, debtorIds));
        }

        /// <summary>
        /// Indicates whether or not the any of the jobs come from a different debtor
        /// that provides a different list of futile reasons than the default.
        /// </summary>
        /// <param name="selectedJobIDs">The ids to use when looking up details</param>
        /// <returns></returns>
        public bool MultipleDebtorsWithCustomFutileReasons(IEnumerable<int> selectedJobIDs)
        {
            // Unlike the delivery-code check, every selected job counts whatever its type, and
            // only the in-memory _debtorFutileReasons is consulted, so a debtor whose reasons were
            // never downloaded, or came back empty, does not qualify.
            IEnumerable<int> debtorIds = _allocatedJobsList.Where(job => selectedJobIDs.Contains(job.ConsignmentID)).Select(job => job.DebtorId).Distinct();

            return debtorIds.Count() > 1 && _debtorFutileReasons.Any(kvp => debtorIds.Contains(kvp.Key) && kvp.Value.Any());
        }

        /// <summary>
        /// Counts only the same filtered debtors as the delivery-code check, those of selected
        /// delivery jobs that allow PDA delivery codes; selected pickups never add a debtor here.
        /// </summary>
        public bool MultipleDebtors(IEnumerable<int> selectedJobIDs)
        {
            IEnumerable<int> debtorIds = GetSelectedDebtorsThatAllowPdaDeliveryCodes(selectedJobIDs);

            return debtorIds.Count() > 1;
        }

        /// <summary>
        /// The result is lazy: each Count or Contains on it runs the filter over _allocatedJobsList
        /// again.
        /// </summary>
        private IEnumerable<int> GetSelectedDebtorsThatAllowPdaDeliveryCodes(IEnumerable<int> selectedJobIDs)
        {
            return _allocatedJobsList.Where(job => selectedJobIDs.Contains(job.ConsignmentID) && job.PickupOrDelivery == AllocationType.Delivery && job.AllowPdaDeliveryCodes).Select(job => job.DebtorId).Distinct();
        }

        /// <summary>
        /// Indicates whether or not the barcode has been used on any jobs.
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public bool BarcodeUsedByAnyJob(string barcode)
        {
            // Exact, case-sensitive match against every job's linked LPNs; a job with no
            // LinkedLPNS list counts as not using the barcode.
            return _allocatedJobsList.Any(j => j.LinkedLPNS?.Any(lpn => lpn.Barcode == barcode) ?? false);
        }

        public void AddUnallocatedJob(AllocatedJob job)
        {
            _unallocateJobsList.Add(job);
        }

        /// <summary>
        /// Removes only the first job with that id; an unknown id is ignored.
        /// </summary>
        public void RemoveUnallocatedJob(int consignmentId)
        {
            AllocatedJob jobToRemove = _unallocateJobsList.Where(f => f.ConsignmentID == consignmentId).FirstOrDefault();
            if (jobToRemove != null)
                _unallocateJobsList.Remove(jobToRemove);
        }

        /// <summary>
        /// Overwrites both orders with the received values, replacing any 1000 offset
        /// UpdateOrderForTomorrow had added; the job's geofences are untouched.
        /// </summary>
        public void UpdateAllocatedJobOrder(RunsheetOrder change)
        {
            AllocatedJob job = _allocatedJobsList.Where(c => c.ConsignmentID == change.ConsignmentID).FirstOrDefault();
            if (job != null)
            {
                job.PickupOrder = change.PickupOrder;
                job.DeliveryOrder = change.DeliveryOrder;
            }
        }

        /// <summary>
        /// Reading this property also purges null entries from _allocatedJobsList and logs how many
        /// there were. A new collection is built on every read from the jobs whose Acknowledged is
        /// still null.
        /// </summary>
        public ObservableRangeCollection<JobForAcknowledgement> JobsForAcknowledgement
        {
            get
            {
                ObservableRangeCollection<JobForAcknowledgement> jobsToAck = new ObservableRangeCollection<JobForAcknowledgement>();

                int itemsNull = _allocatedJobsList.Where(f => f == null).Count();

                if (itemsNull > 0)
                {
                    _allocatedJobsList.RemoveAll(item => item == null);

                    RestService.LogError(new NullReferenceException("Database.get_JobsForAcknowledgement"),
                        $"{HelperFunctions.GetCallerName(nameof(JobsForAcknowledgement))} _allocatedJobsList contains {itemsNull} null items");
                }

                foreach (AllocatedJob j in _allocatedJobsList.Where(f => f.Acknowledged == null))
                {
                    jobsToAck.Add(HelperFunctions.CreateAcknowledgementJob(j));
                }

                return jobsToAck;
            }
        }

        /// <summary>
        /// A new collection is built from every unallocated job on each read.
        /// </summary>
        public ObservableRangeCollection<JobForAcknowledgement> JobsForUnallocate => new ObservableRangeCollection<JobForAcknowledgement>(
            _unallocateJobsList.Select(HelperFunctions.CreateAcknowledgementJob));

        /// <summary>
        /// Created once; the setter is private and not used in this class, so bindings can keep
        /// this instance and only its contents change.
        /// </summary>
        public ObservableCollection<ViewModels.CellViewModels.DetailLineCellViewModel> SelectedJobDetailLines { get; private set; } = new ObservableCollection<ViewModels.CellViewModels.DetailLineCellViewModel>();


        /// <summary>
        /// Each set also refreshes CommenceTripLinehaulFleetCode from the stored departed linehaul
        /// job for that fleet; the code is null when the id is null or no departed job is stored
        /// for it.
        /// </summary>
        public int? CommenceTripLinehaulFleetId
        {
            get => _commenceTripLinehaulFleetId;
            set
            {
                _commenceTripLinehaulFleetId = value;
                CommenceTripLinehaulFleetCode = _commenceTripLinehaulFleetId.HasValue
                    ? _dbUtils.GetDepartedLinehaulJobByFleet(_commenceTripLinehaulFleetId.Value)?.FleetCode
                    : null;
            }
        }
        public string CommenceTripLinehaulFleetCode { get; private set; }

        /// <summary>
        /// Linehaul jobs are kept through DataAccess, not in memory like the local jobs; a null
        /// list is ignored. The batch call passes true and AddLinehaulJob passes false to the same
        /// update.
        /// </summary>
        public void AddLinehaulJobs(IEnumerable<DBLinehaulJob> linehaulJobs)
        {
            if (linehaulJobs != null)
            {
                _dbUtils.UpdateLinehaulJobs(linehaulJobs, true);
            }
        }

        public void AddLinehaulJob(DBLinehaulJob linehaulJob)
        {
            if (linehaulJob != null)
            {
                _dbUtils.UpdateLinehaulJobs(new[] { linehaulJob }, false);
            }
        }

        public void UpdateLinehaulJobStatus(int manifestId, ManifestStatusCode newStatus)
        {
            _dbUtils.UpdateLinehaulJobStatus(manifestId, newStatus);
        }

        public void SetLinehaulJobAsFirst(int manifestId)
        {
            _dbUtils.SetLinehaulJobAsFirst(manifestId);
        }

        /// <summary>
        /// Ids of 0 or less are ignored.
        /// </summary>
        public void RemoveLinehaulJob(int manifestId)
        {
            if (manifestId > 0)
            {
                _dbUtils.RemoveLinehaulJobs(new[] { manifestId });
            }
        }

        /// <summary>
        /// Calls the same removal as RemoveLinehaulJob, with an empty id set.
        /// </summary>
        public void ClearLinehaulJobs()
        {
            _dbUtils.RemoveLinehaulJobs(Enumerable.Empty<int>());
        }

        public IEnumerable<DBLinehaulJob> GetLinehaulJobs()
        {
            return _dbUtils.GetLinehaulJobs();
        }

        /// <summary>
        /// SingleOrDefault returns null when no stored job has the id and throws if more than one
        /// does.
        /// </summary>
        public DBLinehaulJob GetLinehaulJob(int manifestId) => _dbUtils.GetLinehaulJobs(manifestId).SingleOrDefault();

        public DBLinehaulJob GetDepartedLinehaulJobByFleetId(int linehaulFleetId) => _dbUtils.GetDepartedLinehaulJobByFleet(linehaulFleetId);

        /// <summary>
        /// Add Despatch Messages to the messages list
        /// </summary>
        /// <param name="newMessages"></param>
        public void AddDriverMessages(DespatchMessagesList newMessages)
        {
            // Every change to the message list sends a NotifyDatabasePropertyChangedEvent naming
            // DriverMessages through the default WeakReferenceMessenger, so subscribers learn the
            // list changed; that messenger holds recipients weakly.
            _currentMessages.AddRange(newMessages);
            WeakReferenceMessenger.Default.Send(new NotifyDatabasePropertyChangedEvent(nameof(DriverMessages)));
        }

        public void AddDriverMessage(DespatchMessage newMessage)
        {
            _currentMessages.Add(newMessage);
            WeakReferenceMessenger.Default.Send(new NotifyDatabasePropertyChangedEvent(nameof(DriverMessages)));
        }

        /// <summary>
        /// Get the list of Driver Messages
        /// </summary>
        public List<DriverMessage> DriverMessages => _currentMessages.Select(j => new DriverMessage(j)).ToList();

        public void ClearDespatchMessages()
        {
            _currentMessages.Clear();
            WeakReferenceMessenger.Default.Send(new NotifyDatabasePropertyChangedEvent(nameof(DriverMessages)));
        }

        /// <summary>
        /// Get next unacknowledged message
        /// </summary>
        public DespatchMessage NextAcknowledgeMessage => _currentMessages.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.From) && !m.IsRead);

        /// <summary>
        /// Only messages with a non-blank From need acknowledgement; NextAcknowledgeMessage returns
        /// the first unread one in list order and this counts them, so the two tests must change
        /// together. For example, a read message from A, an unread one with no From and an unread
        /// one from B give B and a count of 1.
        /// </summary>
        public int MessagesRequiringAcknowledgementCount
            => _currentMessages.Count(m => !string.IsNullOrWhiteSpace(m.From) && !m.IsRead);

        /// <summary>
        /// Goes through the base class's SetProperty, unlike most state here, so bindings can
        /// observe the change.
        /// </summary>
        public bool FutileMode
        {
            get => _futileMode;
            set => SetProperty(ref _futileMode, value);
        }

        public bool MultiSelectMode
        {
            get => _multiSelectMode;
            set => SetProperty(ref _multiSelectMode, value);
        }

        public bool OnBreak => _onBreak;

        /// <summary>
        /// The flag is set before any sending, so OnBreak shows the new value even if sending
        /// fails. From API 20.16 the change is queued; below it a PUD message with -1 ids is sent,
        /// carrying a GPS position only when always-on location permission is granted.
        /// ConfigureAwait(false) lets the code after each await run off the UI thread.
        /// </summary>
        public async Task UpdateDriverOnBreakAsync(bool value)
        {
            _onBreak = value;

            if (CurrentAPIVersionIsAtLeast(APIVersion20_16))
            {
                if (_onBreak)
                {
                    await RestService.EnqueueDriverOnBreakAsync().ConfigureAwait(false);
                }
                else
                {
                    await RestService.EnqueueDriverOffBreakAsync().ConfigureAwait(false);
                }
            }
            else
            {
                PUDMessageInfo body = RestService.GeneratePUDMessageBody(-1, -1, -1);

                if (await Permissions.CheckStatusAsync<Permissions.LocationAlways>().ConfigureAwait(false) == PermissionStatus.Granted)
                {
                    body.GpsPos = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false);
                }

                if (_onBreak)
                {
                    RestService.SendDriverStartedBreak(body);
                }
                else
                {
                    RestService.SendDriverFinishedBreak(body);
                }
            }
        }
        
        /// <summary>
        /// Indicates whether or not the canned messages from the ERP are newer than the current list.
        /// </summary>
        public bool CannedMessagesNeedUpdating
        {
            get
            {
                // Stale means the local stamp is below the server's: stored 100 against server 120
                // gives true, equal stamps give false. Any exception, such as reading before
                // login, is tracked with which of _dbUtils and _loginResponse was null, and
                // answers true, so the caller treats the list as stale.
                try
                {
                    return _dbUtils.GetCannedMessagesLastUpdated(_loginResponse.EntityID) < _loginResponse.CannedMessagesLastUpdated;
                }
                catch (Exception ex)
                {
                    Dictionary<string, string> extraData = HelperFunctions.CrashesExtra(
                        $"{nameof(Database)}.{nameof(CannedMessagesNeedUpdating)}");
                    extraData.Add("_dbUtils==Null", _dbUtils is null ? "True" : "False");
                    extraData.Add("_loginResponse==Null", _loginResponse is null ? "True" : "False");
                    Crashes.TrackError(ex, extraData);
                    return true;
                }
            }
        }

        /// <summary>
        /// Indicates whether or not the freight products from the ERP are newer than the current list.
        /// </summary>
        public bool FreightProductsNeedUpdating
        {
            // Same comparison and failure rule as CannedMessagesNeedUpdating; the four
            // NeedUpdating checks after this one have no try block, so reading them before login
            // throws instead of answering true.
            get
            {
                try
                {
                    return _dbUtils.GetFreightProductLastUpdated(_loginResponse.EntityID) < _loginResponse.FreightProductLastUpdated;
                }
                catch (Exception ex)
                {
                    Dictionary<string, string> extraData = HelperFunctions.CrashesExtra(
                        $"{nameof(Database)}.{nameof(FreightProductsNeedUpdating)}");
                    extraData.Add("_dbUtils==Null", _dbUtils is null ? "True" : "False");
                    extraData.Add("_loginResponse==Null", _loginResponse is null ? "True" : "False");
                    Crashes.TrackError(ex, extraData);
                    return true;
                }
            }
        }

        /// <summary>
        /// Indicates whether or not the futile reasons from the ERP are newer than the current list.
        /// </summary>
        public bool FutileReasonsNeedUpdating => _dbUtils.GetFutileReasonsLastUpdated(_loginResponse.EntityID) < _loginResponse.FutileReasonsLastUpdated;

        /// <summary>
        /// Indicates whether or not the POD codes from the ERP are newer than the current list.
        /// </summary>
        public bool DeliveryCodesNeedUpdating => _dbUtils.GetDeliveryCodesLastUpdated(_loginResponse.EntityID) < _loginResponse.DeliveryCodesLastUpdate;

        /// <summary>
        /// Indicates whether or not the Notify Customer reasons from the ERP are newer than the current list.
        /// </summary>
        public bool NotifyReasonsNeedUpdating => _dbUtils.GetNotifyReasonsLastUpdated(_loginResponse.EntityID) < _loginResponse.NotifyReasonsLastUpdated;

        /// <summary>
        /// Indicates whether or not the DriverAcceptanceStatements from the ERP are newer than the current list.
        /// </summary>
        public bool DriverAcceptanceStatementsNeedUpdating => _dbUtils.GetDriverAcceptanceStatementsLastUpdated(_loginResponse.EntityID) < _loginResponse.DASLastUpdated;

        /// <summary>
        /// Write-only: stores the stamp under the logged-in entity, and
        /// DriverAcceptanceStatementsNeedUpdating reads it back for the comparison.
        /// </summary>
        public long DriverAcceptanceStatementsLastUpdated { set => _dbUtils.SetDriverAcceptanceStatementsLastUpdated(_loginResponse.EntityID, value); }

        /// <summary>
        /// These write-only properties pass the server payload straight to DataAccess under the
        /// logged-in entity; reads go through the matching Get methods and list properties.
        /// </summary>
        public CannedTextMessages CannedTextMessages
        {
            set => _dbUtils.UpdateCannedTextMessages(value, _loginResponse.EntityID);
        }

        public List<DBCannedTextMessage> GetCannedTextMessagesList() => _dbUtils.GetCannedMessagesList(_loginResponse.EntityID);

        public string[] GetCannedMessagesStringArray() =>
            _dbUtils.GetCannedMessagesList(_loginResponse.EntityID)
                .Select(m => m.Message)
                .ToArray();

        /// <summary>
        /// Futile reasons and delivery codes share one update call, told apart by its last
        /// argument: false here, true for DeliveryCodes.
        /// </summary>
        public FutileReasons FutileReasons
        {
            set => _dbUtils.UpdateFutileReasons(value, _loginResponse.EntityID, false);
        }

        public List<DBFutileReason> ConsignmentFutileReasons => _dbUtils.GetConsignmentFutileReasons(_loginResponse.EntityID);

        public FutileReasons DeliveryCodes
        {
            set => _dbUtils.UpdateFutileReasons(value, _loginResponse.EntityID, true);
        }

        /// <summary>
        /// An omitted debtorId is passed through as null.
        /// </summary>
        public List<DBFutileReason> GetDeliveryCodes(int? debtorId = null) => _dbUtils.GetDBDeliveryCodes(_loginResponse.EntityID, debtorId);

        public NotifyReasons NotifyReasons
        {
            set => _dbUtils.UpdateNotifyReasons(value, _loginResponse.EntityID);
        }

        public FreightProducts FreightProducts
        {
            set => _dbUtils.UpdateFreightProducts(value, _loginResponse.EntityID);
        }

        public List<DBFreightProduct> FreightProductsList => _dbUtils.GetFreightProductsList(_loginResponse.EntityID);

        /// <summary>
        /// Expects SelectedJobId to name a job in the allocated list; a pickup gets pickup reasons
        /// and every other PickupOrDelivery value gets delivery reasons.
        /// </summary>
        public List<DBNotifyReason> SelectedJobNotifyReasons
        {
            get
            {
                List<DBNotifyReason> notifyReasonList = new List<DBNotifyReason>();
                if (SelectedJobId > 0)
                {
                    if (JobByConsignmentId(SelectedJobId).PickupOrDelivery == AllocationType.Pickup)
                        notifyReasonList = _dbUtils.GetPickupNotifyReasons(_loginResponse.EntityID);
                    else
                        notifyReasonList = _dbUtils.GetDeliveryNotifyReasons(_loginResponse.EntityID);
                }
                return notifyReasonList;
            }
        }

        public List<DBNotifyReason> PickupNotifyReasons => _dbUtils.GetPickupNotifyReasons(_loginResponse.EntityID);

        public List<DBNotifyReason> DeliveryNotifyReasons => _dbUtils.GetDeliveryNotifyReasons(_loginResponse.EntityID);


        /// <summary>
        /// True when no fleet group is stored yet, the stored group differs from the login's, or
        /// the stamps differ; for example stored group 4, logged-in group 4 and equal stamps give
        /// false, while stored group 0 always gives true.
        /// </summary>
        public bool DriverChecklistUpdateRequired() => CurrentFleetGroupId == 0 || CurrentFleetGroupId != LoggedInFleetGroupId || LoggedInCheckListLastUpdated != CheckListItemsLastUpdatedForFleetGroup;

        /// <summary>
        /// A commenced linehaul trip takes precedence: the manifest and fleet group then come from
        /// the departed job for that fleet, both 0 when none is stored, otherwise the current
        /// runsheet and logged-in fleet group are used.
        /// </summary>
        public bool ShowDriverLogoutCheckList(out int fleetGroupId, out int manifestId, out ViewModels.DriverCheckListViewModel.WorkflowType workflowType)
        {
            if (CommenceTripLinehaulFleetId != null)
            {
                var departedLinehaulJob = _dbUtils.GetDepartedLinehaulJobByFleet(CommenceTripLinehaulFleetId.Value);
                manifestId = departedLinehaulJob?.ManifestId ?? 0;
                fleetGroupId = departedLinehaulJob?.FleetGroupId ?? 0;
                workflowType = ViewModels.DriverCheckListViewModel.WorkflowType.LinehaulManifest;
            }
            else
            {
                manifestId = CurrentRunsheetId;
                fleetGroupId = LoggedInFleetGroupId;
                workflowType = ViewModels.DriverCheckListViewModel.WorkflowType.PudRunsheet;
            }

            // No checklist without a positive manifest or runsheet id; with one, either a logout
            // item for the group or a non-blank logout statement is enough.
            return manifestId > 0 && ((DriverCheckListLogoutItemsCount(fleetGroupId) > 0) || !string.IsNullOrWhiteSpace(DriverLogoutAcceptanceStatement));
        }
        /// <summary>
        /// Defaults to the logged-in fleet group and stamps the items with the login's
        /// CLILastUpdated, the value DriverChecklistUpdateRequired compares against.
        /// </summary>
        public void SaveFleetGroupCheckListItems(FleetGroupChecklistItems checklistItems, int? fleetGroupId = null)
            => _dbUtils.UpdateFleetGroupCheckListItems(checklistItems, fleetGroupId ?? LoggedInFleetGroupId, _loginResponse.CLILastUpdated);

        public int DriverCheckListLoginItemsCount(int fleetGroupId) => _dbUtils.GetDriverChecklistItemsCount(ChecklistType.Login, fleetGroupId);

        public int DriverCheckListLogoutItemsCount(int fleetGroupId) => _dbUtils.GetDriverChecklistItemsCount(ChecklistType.Logout, fleetGroupId);

        public List<DBDriverCheckListItem> GetLoginCheckListItems(int fleetGroupId) => _dbUtils.GetDriverChecklistItems(ChecklistType.Login, fleetGroupId);

        public List<DBDriverCheckListItem> GetLogoutCheckListItems(int fleetGroupId) => _dbUtils.GetDriverChecklistItems(ChecklistType.Logout, fleetGroupId);

        /// <summary>
        /// Both statements are stored per entity through DataAccess, so they need a login response
        /// to read or write.
        /// </summary>
        public string DriverLoginAcceptanceStatement
        {
            get => _dbUtils.GetLoginAcceptanceStatement(_loginResponse.EntityID);
            set => _dbUtils.SetLoginAcceptanceStatement(_loginResponse.EntityID, value);
        }

        public string DriverLogoutAcceptanceStatement
        {
            get => _dbUtils.GetLogoutAcceptanceStatement(_loginResponse.EntityID);
            set => _dbUtils.SetLogoutAcceptanceStatement(_loginResponse.EntityID, value);
        }


        /// <summary>
        /// Records a login time for the logged-in fleet, which FleetAlreadyLoggedInToday reads back
        /// through DataAccess for the same fleet.
        /// </summary>
        public void SetLoginCheckListAccepted() => _dbUtils.AddLastLoginTimeForFleet(_loginResponse.FleetID);

        public bool FleetAlreadyLoggedInToday => _dbUtils.CheckFleetLastLoginToday(_loginResponse.FleetID);

        internal ICreateDriverChecklistRequest SavedChecklistSelectionRequest { get; set; }

        /// <summary>
        /// BranchGeofencesLastUpdated and VehicleBranchId stay 0 until AddBranchGeofences runs, so
        /// any positive server stamp reads as stale at first; a vehicle now on branch 5 with branch
        /// 3 loaded also gives true. LoginResponse is read directly, so a login is required.
        /// </summary>
        public bool GeofencesNeedUpdating => LoginResponse.GeofencesLastUpdatedUTC > BranchGeofencesLastUpdated ||
            LoginResponse.VehicleBranchId != VehicleBranchId;

        /// <summary>
        /// An immutable fleet and reading pair; SavedOdometerReadingRequest holds one in memory.
        /// </summary>
        internal class OdometerReadingRequest
        {
            public OdometerReadingRequest(int fleetId, double value)
            {
                FleetId = fleetId;
                Value = value;
            }

            public int FleetId { get; private set; }
            public double Value { get; private set; }
        }

        internal OdometerReadingRequest SavedOdometerReadingRequest { get; set; }

        /// <summary>
        /// This will store the list of futile reasons as they're downloaded from the ERP (via the phone). 
        /// They're only ever stored in memory.
        /// </summary>
        private Dictionary<int, List<DBFutileReason>> _debtorFutileReasons { get; set; }

        /// <summary>
        /// The first list stored for a debtor wins; later calls for that id are ignored until
        /// ClearDebtorFutileReasons. The list is stored by reference, and even an empty list marks
        /// the debtor as fetched.
        /// </summary>
        public void AddDebtorFutileReasons(int debtorId, List<DBFutileReason> debtorReasons)
        {
            lock (_debtorFutileReasons)
            {
                if (!_debtorFutileReasons.ContainsKey(debtorId))
                {
                    _debtorFutileReasons.Add(debtorId, debtorReasons);
                }
            }
        }

        /// <summary>
        /// Returns the ids with nothing cached yet, in input order; for example with debtor 5
        /// cached, input [5, 7] gives [7].
        /// </summary>
        public List<int> FutileReasonsDistinctIds(List<int> distinctIds)
        {
            lock (_debtorFutileReasons)
            {
                return distinctIds.Where(f => !_debtorFutileReasons.ContainsKey(f)).ToList();
            }
        }

        public void ClearDebtorFutileReasons()
        {
            lock (_debtorFutileReasons)
            {
                _debtorFutileReasons.Clear();
            }
        }

        /// <summary>
        /// Concatenates the cached lists of every requested debtor, in the dictionary's enumeration
        /// order, skipping empty lists and keeping duplicates; an uncached debtor adds nothing.
        /// </summary>
        public List<DBFutileReason> GetDebtorFutileReasons(IEnumerable<int> debtorIds)
        {
            lock (_debtorFutileReasons)
            {
                return _debtorFutileReasons.Where(kvp => debtorIds.Contains(kvp.Key) && kvp.Value.Any()).SelectMany(kvp => kvp.Value).ToList();
            }
        }

        public List<DBFutileReason> GetDebtorFutileReasons(int debtorId)
        {
            return GetDebtorFutileReasons(new[] { debtorId });
        }

        /// <summary>
        /// With no DataAccess the message is not stored; that is tracked, with the message topic,
        /// instead of thrown.
        /// </summary>
        public void StoreRestMessage(RestMessage message)
        {
            if (_dbUtils is null)
            {
                NullReferenceException ex = new NullReferenceException($"{nameof(_dbUtils)} is null");
                var extra = HelperFunctions.CrashesExtra(HelperFunctions.GetCallerNameWithClass(nameof(Database), nameof(Database.StoreRestMessage))
                    );
                extra.Add("Topic", message?.Topic ?? "Message is null");
                Crashes.TrackError(ex, extra);
            }
            else
            {
                _dbUtils.StoreRestMessage(message);
            }
        }

        /// <summary>
        /// Only messages with Persist set are confirmed in storage; others are passed over.
        /// </summary>
        public void ConfirmSentMessage(RestMessage message)
        {
            if (message.Persist)
            {
                _dbUtils.ConfirmSentMessage(message);
            }
        }

        public List<RestMessage> LoadStoredMessages() => _dbUtils.LoadStoredMessages();


        /// <summary>
        /// NotSet is an alias of None, both -1, so a check for either matches the same value.
        /// </summary>
        public enum HardwareScannerType
        {
            None = -1,
            NotSet = None,
            ZXing = 0,
            Zebra = 1,
            Honeywell = 2,
            GETAC = 3,
            Urovo = 4
        }

        public HardwareScannerType ScannerType { get; set; }

        public bool HardwareScannerAcknowledged { get; set; }

        public bool AllowCustomLpnBarcodes => _loginResponse?.AllowCustomLpnBarcodes ?? false;

        public ParseBarcodeFailBehaviour ParseBarcodeFailBehaviour => _loginResponse?.ParseBarcodeFailBehaviour ?? ParseBarcodeFailBehaviour.UseValidation;

        public FSBarcodeFormats FSBarcodeFormats { get; set; }

        public List<DTOProductReading> CurrentLPProductReadings { get; set; }

        /// <summary>
        /// A format matches when its Identifier occurs anywhere in the scan, by ordinal,
        /// case-sensitive search; identifier "X1" matches "00X1ab" but not "00x1ab". All matches
        /// come back in format order, and FSBarcodeFormats must be loaded first.
        /// </summary>
        public IReadOnlyCollection<FSBarcodeFormat> GetMatchingBarcodeFormats(string scannedBarcode) =>
            FSBarcodeFormats.BarcodeFormats.Where(f => scannedBarcode.Contains(f.Identifier))
                .ToArray();

        /// <summary>
        /// -1 when no formats are loaded.
        /// </summary>
        public long DeviceFSBarcodesLastUpdated => FSBarcodeFormats?.LastUpdated ?? -1;

        public List<string> FreightLPNPrefixList => _loginResponse?.FreightLPNPrefixList ?? new List<string>();

        /// <summary>
        /// Blank prefixes are skipped so they cannot match everything; with prefixes "AB" and an
        /// empty one, "AB123" is valid and "CD123" is not. StartsWith with a string argument
        /// compares under the current culture.
        /// </summary>
        public bool IsValidLPNPrefix(string barcode) => FreightLPNPrefixList.Any(prefix => !string.IsNullOrWhiteSpace(prefix) && barcode.StartsWith(prefix));

        /// <summary>
        /// New for 2024. Gives drivers the ability to do Freight work in SmartSCAN
        /// </summary>
        public bool SmartSCANEnabled => _loginResponse?.SmartSCANEnabled ?? false;

        public bool LoadRunsheets => _loginResponse?.LoadRunsheets ?? false;

        public bool PromptForBarcodeScanning => _loginResponse?.PromptForJDBarcodeScanning ?? false;

        public bool PromptForMeterReading => _loginResponse?.PromptForMeterReading ?? false;

        /// <summary>
        /// Contains the dock locations for the vehicle's branch;
        /// May be null if the list has not been loaded, or if a job doesn't have a specific dock location
        /// </summary>
        public DTOBranchDockLocations DockLocations { get; set; }

        /// <summary>
        /// Attempts to find a DockLocation in <see cref="DockLocations"/> that matches the <param name="barcode"/> parameter
        /// Be sure to have a dock locations list loaded before calling this
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns>the corresponding <see cref="DTODockLocation"/> or null</returns>
        public DTODockLocation DockLocationByCode(string barcode) => DockLocations?.Locations?
            .FirstOrDefault(dl => dl.code.Equals(barcode, StringComparison.InvariantCultureIgnoreCase));
        #region Helper methods

        /// <summary>
        /// Creates a new instance of DeviceGeoFence and assigns it to the Dictionary &
        /// Assigns the AllocatedJob's ConsignmentID to the GeofenceID.
        /// </summary>
        /// <param name="job"></param>
        /// <param name="senderReceiver"></param>
        private void AddJobFence(AllocatedJob job, JobSenderReceiver senderReceiver)
        {
            // One DeviceGeofence exists per GeofenceID and is shared by every job using it;
            // AllocatedJobIds lists those jobs' ConsignmentIDs without duplicates. For example,
            // jobs 101 and 102 with the same receiver fence 9 leave one entry for 9 holding [101,
            // 102]. Only a new fence gets the sender or receiver attached; a later job reusing it
            // adds only its id, also to a branch fence that had none.
            DeviceGeofence dg = null;

            if (!_currentGeofences.ContainsKey(senderReceiver.Geofence.GeofenceID))
            {
                dg = new DeviceGeofence(senderReceiver.Geofence);
                dg.AddSenderReceiver(senderReceiver);
                _currentGeofences.Add(dg.GeofenceID, dg);
                _currentGeofences.TryGetValue(senderReceiver.Geofence.GeofenceID, out dg);
                if (dg != null && !dg.AllocatedJobIds.Contains(job.ConsignmentID))
                    dg.AllocatedJobIds.Add(job.ConsignmentID);
            }
            else
            {
                _currentGeofences.TryGetValue(senderReceiver.Geofence.GeofenceID, out dg);
                if (dg != null && !dg.AllocatedJobIds.Contains(job.ConsignmentID))
                    dg.AllocatedJobIds.Add(job.ConsignmentID);
            }
        }

        /// <summary>
        /// Pickup-only types fence the sender; local or direct jobs fence the sender until the job
        /// reaches Delivered and always the receiver; delivery-only types fence the receiver; any
        /// other type gets no fence. A missing party or geofence is skipped.
        /// </summary>
        private void AddAllocatedJobGeofence(AllocatedJob job)
        {
            if (_pickUpOnlyAllocationTypes.Contains(job.AllocationType))
            {
                if (job.Sender != null && job.Sender.Geofence != null)
                {
                    AddJobFence(job, job.Sender);
                }
            }
            else if (job.IsLocalOrDirect)
            {
                if (job.CompletionStatus < (int)DriverCompletionStatus.Delivered && job.Sender != null && job.Sender.Geofence != null)
                {   // Add until Delivery Completed
                    AddJobFence(job, job.Sender);
                }

                if (job.Receiver != null && job.Receiver.Geofence != null)
                {
                    AddJobFence(job, job.Receiver);
                }
            }
            else
            {
                if (_deliveryOnlyAllocationTypes.Contains(job.AllocationType) && job.Receiver != null && job.Receiver.Geofence != null)
                {
                    AddJobFence(job, job.Receiver);
                }
            }
        }

        /// <summary>
        /// These arrays are tested before and after IsLocalOrDirect, so a pickup-only type is
        /// fenced as a pickup even when it is also local or direct.
        /// </summary>
        private static readonly AllocationType[] _pickUpOnlyAllocationTypes = { AllocationType.Pickup, AllocationType.ShuttlePickup, AllocationType.CrossDockPickup };
        private static readonly AllocationType[] _deliveryOnlyAllocationTypes = { AllocationType.Delivery, AllocationType.ShuttleDelivery, AllocationType.CrossDockDelivery };

        /// <summary>
        /// Drops the job from its sender and receiver fences, skipping parties with no geofence or
        /// no dictionary entry; each fence goes away once no job id remains on it.
        /// </summary>
        public void RemoveUnallocatedJobGeofences(AllocatedJob job)
        {
            // Remove from current geofences list
            if (job.Sender != null && job.Sender.Geofence != null && _currentGeofences.ContainsKey(job.Sender.Geofence.GeofenceID))
            {
                RemoveDeviceGeofence(job, job.Sender);
            }

            if (job.Receiver != null && job.Receiver.Geofence != null && _currentGeofences.ContainsKey(job.Receiver.Geofence.GeofenceID))
            {
                RemoveDeviceGeofence(job, job.Receiver);
            }
        }

        #endregion

        #region Inside Geofences

        /// <summary>
        /// Copies the values into a new list, without taking the lock.
        /// </summary>
        public List<DeviceGeofence> InsideGeofences() => _insideFences.Values.ToList();

        /// <summary>
        /// A second add of the same id keeps the first object; errors, such as a null dg, are
        /// tracked rather than thrown.
        /// </summary>
        public void AddInsideGeofence(DeviceGeofence dg)
        {
            try
            {
                lock (_insideFences)
                {
                    if (!_insideFences.ContainsKey(dg.GeofenceID))
                    {
                        _insideFences.Add(dg.GeofenceID, dg);
                    }
                }
            }
            catch (Exception internalEx)
            {
                Crashes.TrackError(internalEx, HelperFunctions.CrashesExtra(
                    $"{nameof(Database)}.{nameof(AddInsideGeofence)}"));
            }
        }

        /// <summary>
        /// Removing an id that is not present does nothing; errors are tracked rather than thrown.
        /// </summary>
        public void RemoveInsideGeofence(DeviceGeofence dg)
        {
            try
            {
                lock (_insideFences)
                {
                    if (_insideFences.ContainsKey(dg.GeofenceID))
                    {
                        _insideFences.Remove(dg.GeofenceID);
                    }
                }
            }
            catch (Exception internalEx)
            {
                Crashes.TrackError(internalEx, HelperFunctions.CrashesExtra(
                    $"{nameof(Database)}.{nameof(RemoveInsideGeofence)}"));
            }
        }

        #endregion

        #region Current Geofences

        public List<DeviceGeofence> CurrentGeofences() => _currentGeofences.Values.ToList();

        /// <summary>
        /// Looks up by the passed fence's id but disposes the passed object, with no check of its
        /// job ids; nothing happens when the id is absent.
        /// </summary>
        public void RemoveDeviceGeofence(DeviceGeofence dg)
        {
            if (_currentGeofences.ContainsKey(dg.GeofenceID))
            {
                dg.Dispose();
                _currentGeofences.Remove(dg.GeofenceID);
            }
        }

        /// <summary>
        /// Removes this job's id from the fence, then removes and disposes the fence when no ids
        /// remain. A fence with no ids at all, such as one from AddBranchGeofences under the same
        /// id, is removed here too. Errors are logged with the job number.
        /// </summary>
        public void RemoveDeviceGeofence(AllocatedJob job, JobSenderReceiver senderReceiver)
        {
            try
            {
                if (_currentGeofences.ContainsKey(senderReceiver.Geofence.GeofenceID))
                {
                    var geofence = _currentGeofences[senderReceiver.Geofence.GeofenceID];
                    if (geofence != null)
                    {
                        geofence.AllocatedJobIds.RemoveAll(jobId => jobId == job.ConsignmentID);

                        if (geofence.AllocatedJobIds.Count == 0)
                        {
                            _currentGeofences.Remove(senderReceiver.Geofence.GeofenceID);
                            geofence.Dispose();
                            geofence = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex,
                    $"GEOFENCE ERROR - {HelperFunctions.GetCallerName(nameof(RemoveDeviceGeofence))} Job: {job.JobNo}");
            }
        }

        /// <summary>
        /// Empties the whole dictionary, branch fences included, and leaves
        /// BranchGeofencesLastUpdated and VehicleBranchId as they were.
        /// </summary>
        public void ClearJobGeofences()
        {
            _currentGeofences.Clear();
        }

        /// <summary>
        /// A null set is ignored and keeps the old stamp. Fences whose id is already present, job
        /// fences included, are kept as they are, so a branch fence never replaces one that jobs
        /// use.
        /// </summary>
        public void AddBranchGeofences(BranchGeofences bgf, bool areNewGeofences = false)
        {
            if (bgf != null)
            {
                // A new set replaces the previous branch fences (those no job uses).
                if (areNewGeofences)
                    foreach (var old in _currentGeofences.Values.Where(g => g.AllocatedJobIds.Count == 0).ToList())
                        RemoveDeviceGeofence(old);

                // Set before the fences are added; GeofencesNeedUpdating compares both with the
                // login response.
                BranchGeofencesLastUpdated = bgf.LastUpdatedUTC;
                VehicleBranchId = bgf.BranchID;
                foreach (Geofence gf in bgf.Geofences)
                {
                    if (!_currentGeofences.ContainsKey(gf.GeofenceID))
                    {
                        DeviceGeofence dg = new DeviceGeofence(gf);
                        _currentGeofences.Add(gf.GeofenceID, dg);
                    }
                }
            }
        }

        /// <summary>
        /// 0 until the first AddBranchGeofences call with a non-null set.
        /// </summary>
        public long BranchGeofencesLastUpdated { get; private set; }

        public int VehicleBranchId { get; private set; }

        #endregion
    }
}
