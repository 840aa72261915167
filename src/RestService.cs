/*
 * Handles HTTP traffic between the driver device and its server API in two ways. Request methods
 * fill a constant URL template, add a Basic Authorization header with Database.AuthToken (or the
 * base64 client secret at login), send through the named "DeviceApi" client from
 * IHttpClientFactory, and parse the JSON reply with Newtonsoft. When the status is not a success
 * they return null, default or an error object instead. Enqueue and Create methods instead wrap a
 * body in a MessageQueue.RestMessage for RestMessageQueue, and SendRestMessageAsync sends such a
 * message to its topic. Most bodies carry identity and timestamps that GeneratePUDMessageBody
 * reads from Database.Instance, and several methods pick an endpoint by the API version that
 * CheckAndUpdateBaseURLAsync stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using VELVATRO.DTO;
using Obdero.Client.Infrastructure.Services.Api.Consignments.DTClasses;
using Obdero.Client.Infrastructure.Services.Api.Devices.DTClasses;
using Obdero.Contracts.Frontend.Freight.CreateDriverCheckListSelections;
using Obdero.Contracts.Frontend.Freight.LinehaulManifests;
using Obdero.ErpShared.Enums.RepositoryFiles;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using SmartSCAN = VELVATRO.DTO.SmartSCAN;

namespace WelveRio
{

    public class RestService
    {
        /// <summary>
        /// Status and reason of the last response seen by the login methods and the
        /// MakeTokenRequestAsync helpers. The hand-built requests further down and
        /// SendRestMessageAsync leave both untouched. The instance is shared, so when calls overlap
        /// these hold whichever response finished last, including the unawaited performance-log
        /// post.
        /// </summary>
        public HttpStatusCode LastResponseStatus { get; private set; }
        public string LastReasonPhrase { get; private set; }

        /// <summary>
        /// Unauthenticated probe that GetSettingsAsync sends first. Its reply body decides whether
        /// the settings endpoint is fetched next.
        /// </summary>
        private const string _TEST_URL = "api/TestFunctions/test";
        private const string _SETTINGS_URL = "api/Settings";
        private const string _PUD_LOGIN_URL = "api/DriverLogin/Login";
        /// <summary>
        /// Each {n} in these templates is filled by string.Format in the method that uses it, and
        /// values go in as given unless that method encodes them. Here the login code and PIN
        /// travel in the query string of the logout message.
        /// </summary>
        private const string _PUD_LOGOUT_URL = "api/DriverLogin/Logout?loginCode={0}&loginPin={1}";
        private const string _PUD_FORCED_LOGOUT_URL = "api/DriverLogin/ForcedLogout";
        private const string _LOGIN_FLEET_URL = "api/DriverLogin/LoginFleet";
        private const string _GET_OLDEST_ACTIVE_RUNSHEET_ID = "api/FleetAllocatedJobs/OldestActiveRunsheetIDByFleetID?fleetID={0}";
        private const string _CONFIRM_XDOCKPUP_UNALLOCATION = "api/FleetAllocatedJobs/ConfirmXDockPUPUnallocation?consignmentID={0}";
        /// <summary>
        /// The placeholders are numbered out of textual order: {0} fleet, {1} UTC and {2} local
        /// last-queried time, {3} device unique id, {4} version, {5} device id. The argument list
        /// in GetRunsheetAllocationsAsync follows the indices, so any change on either side must
        /// keep each index paired with its value.
        /// </summary>
        private const string _RUNSHEET_JOBS_URL = "api/FleetAllocatedJobs/AllocatedToRunsheet?FleetID={0}&DeviceUniqueId={3}" +
                                                  "&LastQueriedUTC={1}&LastQueriedLocal={2}&version={4}&DeviceId={5}";
        private const string _ALLOCATED_JOB_URL = "api/FleetAllocatedJobs/AllocatedJob?cid={0}";
        private const string _ALLOCATED_JOB_LIST_URL = "api/FleetAllocatedJobs/AllocatedJobList?cids={0}";
        /// <summary>
        /// Takes a received timestamp and a comma-separated allocation id list, both built by
        /// EnqueueJobsReceivedMessage.
        /// </summary>
        private const string _ALLOCATIONS_RECEIVED_URL = "api/FleetAllocatedJobs/AllocationsReceived?rcvd={0}&allocationIds={1}";
        /// <summary>
        /// The consignment id forms part of the path rather than the query, and {2} gets the
        /// acknowledgement time in _DATE_FORMAT.
        /// </summary>
        private const string _ALLOCATED_ACK_URL = "api/FleetAllocatedJobs/{0}/Acknowledged?allocationId={1}&ack={2}";
        private const string _MULTIPLE_ALLOCATED_ACK_URL = "api/FleetAllocatedJobs/JobsAcknowledged";
        /// <summary>
        /// {3} is filled with the literal text true or false by
        /// EnqueueUnallocatedAcknowledgedMessage.
        /// </summary>
        private const string _UNALLOCATED_ACK_URL = "api/FleetAllocatedJobs/{0}/UnallocatedAcknowledged?allocationId={1}&ack={2}&autoUnallocated={3}";
        private const string _UPDATE_JOB_STATUS_URL = "api/FleetAllocatedJobs/{0}/LegStatusUpdate";
        private const string _JOB_DATA_CHANGE_RCVD_URL = "api/FleetAllocatedJobs/JobDataChangeRcvd?consId={0}";
        private const string _RUNSHEET_ORDER_CHANGES_URL = "api/FleetAllocatedJobs/RunsheetOrder";
        private const string _CONSIGNMENT_NOTIFY_URL = "api/DataLists/ConsignmentNotify?consId={0}&reason={1}";
        private const string _CONSIGNMENTS_NOTIFY_URL = "api/DataLists/ConsignmentsNotify";
        private const string _CONSIGNMENT_FUTILE_URL = "api/FleetAllocatedJobs/ConsignmentFutile?consId={0}&code={1}&futileId={2}&legType={3}";
        private const string _DETAIL_LINES_FUTILE_URL = "api/FleetAllocatedJobs/DetailLinesFutile";
        private const string _CONSIGNMENT_IMAGES_URL = "api/FleetAllocatedJobs/{0}/ConsignmentImage";
        private const string _CONSIGNMENT_POD_IMAGES_URL = "api/FleetAllocatedJobs/{0}/ConsignmentPODImage";
        private const string _LOCAL_ARRIVED_AT_DEPOT_URL = "api/FleetAllocatedJobs/LocalArrivedAtDepot";
        /// <summary>
        /// Six slots filled by EnqueueLicensePlateAndProductReadings. A null addedFromSplitID
        /// formats as an empty value, since string.Format writes nothing for a null argument.
        /// </summary>
        private const string _SAVE_LICENSE_PLATE_AND_PRODUCT_READINGS = "api/FleetAllocatedJobs/ProcessProductReadingPacket?consignmentID={0}&consignmentNo={1}&consignmentDetailID={2}&barcode={3}&palletNumber={4}&addedFromSplitID={5}";
        private const string _DELETE_LICENSE_PLATE_AND_PRODUCT_READINGS = "api/FleetAllocatedJobs/DeleteLicensePlate?barcode={0}";

        private const string _NEW_DESPATCH_MSGS_URL = "api/TextMessages/DespatchSentMessages?FleetID={0}&LastQueried={1}";
        private const string _TODAYS_DESPATCH_MSGS_URL = "api/TextMessages/MessagesForTheDay?FleetID={0}";
        private const string _DESPATCHED_MSG_URL = "api/TextMessages/DespatchMessage?msgId={0}";
        private const string _DESPATCH_MESSAGES_RECEIVED_URL = "api/TextMessages/UpdateMessagesReceived?messageIds={0}";
        private const string _DESPATCH_MSG_READ_URL = "api/TextMessages/UpdateMessageRead?msgId={0}";
        /// <summary>
        /// Only {0}, the message text, is URL-encoded before formatting, in EnqueueDriverMessage.
        /// The reply and consignment ids are formatted as they are.
        /// </summary>
        private const string _SAVE_DRIVER_MSG_UR = "api/TextMessages/SaveDriverSentMessage?messageText={0}&inReplyToId={1}&consId={2}";
        private const string _SAVE_DRIVER_JOB_MSG_UR = "api/TextMessages/JobMessages";
        /// <summary>
        /// {3} and {4} carry the same instant, once in UTC and once in local time, both in
        /// _DATE_FORMAT.
        /// </summary>
        private const string _REQUEST_CANNED_MSGS_URL = "api/TextMessages/CannedMessagesList?fleetId={0}&driverId={1}&deviceUniqueId={2}" +
                                                        "&sentAtUtc={3}&sentAt={4}&DeviceId={5}";

        private const string _REQUEST_FUTILE_REASONS_URL = "api/DataLists/FutileReasonsList";
        private const string _REQUEST_DEBTOR_FUTILE_REASONS_URL = "api/DataLists/DebtorFutileReasons";
        private const string _REQUEST_DELIVERY_CODES_URL = "api/DataLists/DeliveryCodesList";
        private const string _REQUEST_NOTIFY_REASONS_URL = "api/DataLists/NotifyReasonsList";
        private const string _UPDATE_DAS_URL = "api/DataLists/DriverAcceptanceStatements";
        private const string _UPDATE_FLEETGROUP_CHECKLIST_URL = "api/DataLists/FleetGroupCheckList?fleetGroupID={0}";
        private const string _CHECK_LIST_ACCEPED_URL = "api/DataLists/CheckListAccepted?isLogin={0}";
        private const string _REQUEST_FREIGHT_PRODUCTS = "api/DataLists/FreightProducts";
        private const string _REQUEST_LICENSE_PLATE_PRODUCT_READINGS = "api/DataLists/LicensePlateProductReadings?barcode={0}";
        private const string _REQUEST_LICENSE_PLATES = "api/DataLists/LicensePlates?consignmentDetailID={0}&addedFromSplitID={1}";

        private const string _GPS_STATUS_UPDATE_URL = "api/GpsPositions/PUDStatusUpdate";
        /// <summary>
        /// {0} gets a BreakType member, which string.Format renders as the member's name.
        /// </summary>
        private const string _DRIVER_BREAK_URL = "api/DeviceApplicationLogs/DriverBreak?BreakType={0}";
        private const string _APP_WITH_BODY_LOG_URL = "api/DeviceApplicationLogs/DeviceLog?name={0}&desc={1}";
        private const string _APP_BACKGROUND_CHANGED_URL = "api/DeviceApplicationLogs/AppBackgroundChange?inBackground={0}";
        private const string _HEARTBEAT_RESPONSE_URL = "api/DeviceApplicationLogs/Heartbeat?desc={0}";
        private const string _UPDATE_APNS_TOKEN_URL = "api/DriverLogin/UpdateApnsToken?apns={0}";
        private const string _UPDATE_GCM_TOKEN_URL = "api/DriverLogin/UpdateGcmToken?gcm={0}";

        private const string _UPDATE_VEHICLE_ODOMETER_URL = "api/Workshop/VehicleOdometer?odometer={0}";
        private const string _QUERY_ASSET_SECTIONS_URL = "api/Workshop/AssetSections?assetCode={0}";
        private const string _REPORT_ISSUE_URL = "api/Workshop/ReportIssue";
        private const string _REPORT_ISSUE_IMAGE_URL = "api/Workshop/ReportIssue/Image";


        private const string _REQUEST_FSBARCODE_FORMATS_URL = "api/DataLists/FSBarcodeFormats";
        private const string _PUD_SCAN_DATA_URL = "api/Freightscan/PUDScanData";
        private const string _VALIDATE_LPN_URL = "api/Freightscan/ValidateLPN?LPNNo={0}";

        private const string _ENTERED_GEOFENCE_URL = "api/Geofences/EnteredGeofence?GeofenceId={0}";
        private const string _EXITED_GEOFENCE_URL = "api/Geofences/ExitedGeofence?GeofenceId={0}";
        private const string _SYNC_BRANCH_GEOFENCES_URL = "api/Geofences/SyncBranchFences";

        private const string _GEOFENCE_LOG_URL = "api/GpsPositions/GeofenceStatusUpdate?name={0}&desc={1}";

        /// <summary>
        /// Source of the named "DeviceApi" clients used by every request except the settings probe,
        /// which builds its own HttpClient.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Supplies the owner name, make, model and OS type placed in both login request bodies.
        /// </summary>
        private readonly IDevice _mauiDevice;
        /// <summary>
        /// Set by each constructor call, so the most recently built RestService is the one that
        /// static members reach through Instance. It stays null until one is constructed.
        /// </summary>
        private static RestService _instance;

        /// <summary>
        /// Second precision, no fractional seconds and no offset. The DateTime kind is not written,
        /// so callers pick UTC or local by which value they pass.
        /// </summary>
        private const string _DATE_FORMAT = "yyyy-MM-ddTHH:mm:ss";

        private const string _REQUEST_BRANCH_DOCK_LOCATIONS = "api/DataLists/DockLocationsList";
        private const string _LOCAL_ARRIVED_INTO_DOCK_LOCATION = "api/SmartSCAN/Freight/Local/LocalArrivedIntoLocation?fleetId={0}&freightBarcode={1}&locationId={2}&locationCode={3}";
        private const string _LOCAL_ARRIVED_SCAN = "api/Freightscan/LocalArrivedScan";
        private const string _QUERY_VEHICLE_URL = "api/Freightscan/QueryVehicle?type={0}";
        private const string _RUNSHEET_ITEM_SCAN = "api/SmartSCAN/Freight/Local/RunsheetScan";
        private const string _RUNSHEET_SCAN = "api/Freightscan/RunsheetScan?action={0}";
        private const string _QUERY_RUNSHEET_MISSING_ITEMS = "api/Freightscan/RunhseetMissingItems?runsheetNumber={0}";
        private const string _CONNOTE_SEARCH = "api/Freightscan/ConnoteSearch?connote={0}";

        /// <summary>
        /// Both services are resolved at construction. GetRequiredService throws if either is
        /// missing from the container.
        /// </summary>
        public RestService(IServiceProvider serviceProvider)
        {
            _instance = this;
            _httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            _mauiDevice = serviceProvider.GetRequiredService<IDevice>();
        }

        /// <summary>
        /// Static access point for code that has no service provider, such as
        /// SendAsyncApplicationLog.
        /// </summary>
        public static RestService Instance => _instance;

        /// <summary>
        /// Returns an empty string on success or an error text to show. The Database is changed
        /// only when settings were read and their APIVersion parses to a major number above zero;
        /// otherwise it is left as it was.
        /// </summary>
        public async Task<string> CheckAndUpdateBaseURLAsync(string destinationURL, string clientAuthToken)
        {
            var (hostInformation, error) = await GetSettingsAsync(clientAuthToken, destinationURL);
            // GetSettingsAsync makes sure hostInformation is non-null whenever error is empty, so
            // the dereference below always has a settings object.
            if (string.IsNullOrEmpty(error))
            {
                var version = HelperFunctions.ValidateVersion(hostInformation.APIVersion);
                if ((version?.Major ?? 0) > 0)
                {
                    // Switching server resets the active runsheet, fleet group and current
                    // runsheet to zero and clears the stored auth token. This keeps any state from
                    // the previous server's session out of requests to the new base URL.
                    Database db = Database.Instance;
                    db.BaseUrl = destinationURL;
                    db.ApiVersion = version;
                    db.ClientAuthToken = clientAuthToken;
                    db.ErpUrl = hostInformation?.ErpApiService;
                    db.ActiveRunsheetID = 0;
                    db.CurrentFleetGroupId = 0;
                    db.CurrentRunsheetId = 0;
                    Database.ClearAuthToken();
                }
            }
            return error;
        }

        /// <summary>
        /// Checks a candidate server in two steps. It GETs the test endpoint. If the body is
        /// exactly the JSON string "Success" (case ignored), it GETs the settings endpoint with the
        /// client secret and parses that reply; any other successful test body is itself parsed as
        /// the host information. A failing status becomes an ErrorMessage text, and any exception
        /// becomes its message and is reported to AppCenter Crashes.
        /// </summary>
        private async Task<(HostInformation, string)> GetSettingsAsync(string clientAuthToken, string destinationURL)
        {
            HostInformation hostInformation = null;
            string error = "";

            try
            {
                // A standalone client rather than one from the factory, with the unconfirmed
                // candidate URL as its base. Relative paths are joined by Uri rules, so a base
                // path without a trailing slash loses its last segment.
                var testClient = new HttpClient { BaseAddress = new Uri(destinationURL) };
                using (HttpRequestMessage testRequest = new HttpRequestMessage(HttpMethod.Get, _TEST_URL))
                {
                    using var testResponse = await testClient.SendAsync(testRequest).ConfigureAwait(false);
                    if (testResponse.IsSuccessStatusCode)
                    {
                        // The comparison includes the quotes, because a JSON-serialised string
                        // arrives quoted. A bare Success without quotes falls to the else branch.
                        if ((await testResponse.Content.ReadAsStringAsync().ConfigureAwait(false)).Equals("\"Success\"", StringComparison.InvariantCultureIgnoreCase))
                        {
                            using HttpRequestMessage settingsRequest = new HttpRequestMessage(HttpMethod.Get, _SETTINGS_URL);
                            AddClientSecretHeader(settingsRequest, clientAuthToken);

                            using HttpResponseMessage settingsResponse = await testClient.SendAsync(settingsRequest).ConfigureAwait(false);
                            if (settingsResponse.IsSuccessStatusCode)
                            {
                                hostInformation = await DeserialiseHostInformationAsync(settingsResponse).ConfigureAwait(false);
                            }
                            else
                            {
                                error = ErrorMessage(destinationURL, settingsResponse);
                            }
                        }
                        else
                        {
                            // Any other successful test reply is treated as the host information
                            // itself. If it does not parse, DeserialiseHostInformationAsync
                            // returns null and the check below supplies the error.
                            hostInformation = await DeserialiseHostInformationAsync(testResponse).ConfigureAwait(false);
                        }

                        // Covers a success status whose body parsed to null or failed to parse.
                        // This is what keeps callers from ever getting a null host together with
                        // an empty error.
                        if (hostInformation == null && string.IsNullOrEmpty(error))
                        {
                            error = "Failed to read response from `" + destinationURL + "`. Please contact Obdero for assistance.";
                        }
                    }
                    else
                    {
                        error = ErrorMessage(destinationURL, testResponse);
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                Crashes.TrackError(e, HelperFunctions.CrashesExtra("RestService.GetSettingsAsync"));
            }

            return (hostInformation, error);
        }

        /// <summary>
        /// Parse failures are swallowed here and reported to AppCenter Crashes, so the caller sees
        /// only a null result.
        /// </summary>
        private async Task<HostInformation> DeserialiseHostInformationAsync(HttpResponseMessage settingsResponse)
        {
            HostInformation hostInformation = null;
            try
            {
                hostInformation = await DeserialiseResponseAsync<HostInformation>(settingsResponse).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, HelperFunctions.CrashesExtra("RestService.DeserialiseHostInformationAsync"));
            }
            return hostInformation;
        }

        /// <summary>
        /// The session token goes under the Basic scheme as given, without encoding. It replaces
        /// any Authorization header already on the request.
        /// </summary>
        private void AddTokenHeader(HttpRequestMessage request, string authToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authToken);
        }

        /// <summary>
        /// The client secret is UTF-8 encoded, then base64 encoded; for example, the three bytes of
        /// abc become YWJj. A null, empty or whitespace secret leaves the request without an
        /// Authorization header.
        /// </summary>
        private void AddClientSecretHeader(HttpRequestMessage request, string clientAuthToken)
        {
            if (!string.IsNullOrWhiteSpace(clientAuthToken))
            {
                string param = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientAuthToken));
                if (!string.IsNullOrWhiteSpace(param))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", param);
                }
            }
        }

        /// <summary>
        /// Streams the body into Newtonsoft's default JsonSerializer instead of reading it into a
        /// string first. Deserialisation runs on the thread pool through Task.Run. Because the
        /// result is awaited before the method returns, the using declarations keep the stream and
        /// readers open until it finishes. Malformed JSON throws to the caller.
        /// </summary>
        private async Task<T> DeserialiseResponseAsync<T>(HttpResponseMessage response)
        {
            using var s = await response.Content.ReadAsStreamAsync();
            using var sr = new StreamReader(s);
            {
                using JsonReader reader = new JsonTextReader(sr);
                JsonSerializer serializer = new JsonSerializer();

                return await Task.Run(() => serializer.Deserialize<T>(reader));
            }
        }

        /// <summary>
        /// Sends one queued RestMessage as a PUT to message.Topic with its already-serialised JSON
        /// body. The current Database.AuthToken takes priority; the token stored in the message is
        /// used only when no session token exists. With ResponseHeadersRead the call returns once
        /// headers arrive, and the response comes back undisposed, so the caller owns it and its
        /// body stream.
        /// </summary>
        public async Task<HttpResponseMessage> SendRestMessageAsync(MessageQueue.RestMessage message)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            using var request = new HttpRequestMessage(HttpMethod.Put, message.Topic);
            AddTokenHeader(request, Database.AuthToken ?? message.AuthToken);
            // MSGID carries the message's ObjectId, and FromStored carries the text of the flag,
            // True or False.
            request.Headers.Add("MSGID", message.ObjectId.ToString());
            request.Headers.Add("FromStored", message.FromStored.ToString());
            request.Content = new StringContent(message.JsonBody, Encoding.UTF8, "application/json");

            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        }

        /// <summary>
        /// Login sends the client secret header rather than a session token. The body combines the
        /// credentials, the app version, the stored push token and device details from IDevice. A
        /// failing status returns null, and the caller reads LastResponseStatus and
        /// LastReasonPhrase, set just before, to tell why.
        /// </summary>
        public async Task<DriverLoginResponse> LoginDriverAsync(string loginCode, string loginPin, PUDMessageInfo pudMsg)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            DriverLoginRequest loginRequest = new VELVATRO.DTO.DriverLoginRequest
            {
                LoginCode = loginCode,
                LoginPin = loginPin,
                SVer = Database.Instance.VersionNumber,
                msg = pudMsg,
                OwnerName = _mauiDevice.OwnerName,
                DeviceMake = _mauiDevice.DeviceMake,
                DeviceModel = _mauiDevice.DeviceModel,
                Os = _mauiDevice.OSType,
                PushToken = Database.Instance.PushToken
            };

            using var request = new HttpRequestMessage(HttpMethod.Put, _PUD_LOGIN_URL);
            AddClientSecretHeader(request, Database.Instance.ClientAuthToken);
            request.Content = new StringContent(JsonConvert.SerializeObject(loginRequest), Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            LastResponseStatus = response.StatusCode;
            LastReasonPhrase = response.ReasonPhrase;
            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<DriverLoginResponse>(response).ConfigureAwait(false);
            }
            return null;
        }

        /// <summary>
        /// Same flow as LoginDriverAsync, with FleetCode added to the body and the fleet login
        /// endpoint as the target.
        /// </summary>
        public async Task<DriverLoginResponse> LoginFleetAsync(string loginCode, string loginPin, string loginFleet, PUDMessageInfo pudMsg)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            DriverLoginRequest loginRequest = new DriverLoginRequest
            {
                LoginCode = loginCode,
                LoginPin = loginPin,
                SVer = Database.Instance.VersionNumber,
                FleetCode = loginFleet,
                msg = pudMsg,
                OwnerName = _mauiDevice.OwnerName,
                DeviceMake = _mauiDevice.DeviceMake,
                DeviceModel = _mauiDevice.DeviceModel,
                Os = _mauiDevice.OSType,
                PushToken = Database.Instance.PushToken
            };

            using var request = new HttpRequestMessage(HttpMethod.Put, _LOGIN_FLEET_URL);
            AddClientSecretHeader(request, Database.Instance.ClientAuthToken);
            request.Content = new StringContent(JsonConvert.SerializeObject(loginRequest), Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            LastResponseStatus = response.StatusCode;
            LastReasonPhrase = response.ReasonPhrase;
            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<DriverLoginResponse>(response).ConfigureAwait(false);
            }
            return null;
        }

        /// <summary>
        /// Fetches one allocated job by consignment id. It is a PUT so that the standard device
        /// message body can go along. A failing status yields null.
        /// </summary>
        public Task<AllocatedJob> GetPushAllocatedJobAsync(int consignmentId)
        {
            string requestUrl = string.Format(_ALLOCATED_JOB_URL, consignmentId);
            string msg = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync<AllocatedJob>(requestUrl, HttpMethod.Put, msg);
        }

        /// <summary>
        /// Ids are joined with commas, so 12 and 34 give cids=12,34. An empty sequence sends cids
        /// with no value.
        /// </summary>
        public Task<List<AllocatedJob>> GetPushAllocatedJobListAsync(IEnumerable<int> consignmentIds)
        {
            string requestUrl = string.Format(_ALLOCATED_JOB_LIST_URL, string.Join(",", consignmentIds));
            string msg = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync<List<AllocatedJob>>(requestUrl, HttpMethod.Put, msg);
        }

        /// <summary>
        /// Still reached from GetJobListAsync whenever the server's API version is below 20.16. The
        /// format arguments follow the placeholder indices of _RUNSHEET_JOBS_URL, not their order
        /// in the text.
        /// </summary>
        [Obsolete("GetRunsheetAllocationsAsync is deprecated (as of 20.16), please use GetJobListAsync instead.", false)]
        public Task<RunsheetAllocations> GetRunsheetAllocationsAsync(int fleetId, DateTime lastQueriedDateUTC, DateTime lastQueriedDateLocal)
        {            
            string lastQueriedStringUTC = lastQueriedDateUTC.ToString(_DATE_FORMAT);
            string lastQueriedStringLocal = lastQueriedDateLocal.ToString(_DATE_FORMAT);
            Database db = Database.Instance;
            string requestUrl = string.Format(_RUNSHEET_JOBS_URL, fleetId, lastQueriedStringUTC, lastQueriedStringLocal, db.DeviceUniqueId, db.VersionNumber, db.MobilityDeviceId);
            return MakeTokenRequestAsync<RunsheetAllocations>(requestUrl, HttpMethod.Get);
        }

        /// <summary>
        /// Picks the endpoint by server API version. Below 20.16 it hands off to the legacy call;
        /// otherwise it times the GetJobList call with a Stopwatch. When the server reports a
        /// positive processing time, both figures are posted: a 2.5 s round trip with 1.2 s of
        /// server time logs 2.5 and 1.2 under GetJobList. A null result from a failed request skips
        /// the log and is returned as is.
        /// </summary>
        public async Task<RunsheetAllocations> GetJobListAsync(int fleetId, DateTime lastQueriedDateUTC, DateTime lastQueriedDateLocal, int? linehaulManifestId = null)
        {
            if (Database.Instance.CurrentAPIVersionIsLessThan(Database.APIVersion20_16))
            {
                return await GetRunsheetAllocationsAsync(fleetId, lastQueriedDateUTC, lastQueriedDateLocal).ConfigureAwait(false);
            }

            var sw = Stopwatch.StartNew();
            var jobList = await GetJobListInternalAsync(fleetId, lastQueriedDateUTC, lastQueriedDateLocal, linehaulManifestId: linehaulManifestId).ConfigureAwait(false);
            sw.Stop();

            if (jobList != null && jobList.ProcessingTimeInSeconds > 0)
            {
                PostLogPerformance(sw.Elapsed.TotalSeconds, jobList.ProcessingTimeInSeconds, "GetJobList");
            }

            return jobList;
        }

        /// <summary>
        /// Builds the query by interpolation. The linehaul manifest id is appended only when one is
        /// given, so an ordinary runsheet request carries no such parameter.
        /// </summary>
        private Task<RunsheetAllocations> GetJobListInternalAsync(int fleetId, DateTime lastQueriedDateUTC, DateTime lastQueriedDateLocal, int? linehaulManifestId = null)
        {
            Database db = Database.Instance;
            string requestUrl = $"api/FleetAllocatedJobs/GetJobList?fleetID={fleetId}" +
                                $"&deviceUniqueID={db.DeviceUniqueId}" +
                                $"&lastQueriedUTC={lastQueriedDateUTC.ToString(_DATE_FORMAT)}" +
                                $"&lastQueriedLocal={lastQueriedDateLocal.ToString(_DATE_FORMAT)}" +
                                $"&version={db.VersionNumber}" +
                                $"&deviceID={db.MobilityDeviceId}";
            if (linehaulManifestId != null)
            {
                requestUrl += $"&linehaulManifestId={linehaulManifestId.Value}";
            }

            return MakeTokenRequestAsync<RunsheetAllocations>(requestUrl, HttpMethod.Get);
        }

        /// <summary>
        /// Returns 0 both when the server answers 0 and when the request fails, since
        /// MakeTokenRequestAsync gives default(int). LastResponseStatus tells the two apart.
        /// </summary>
        public Task<int> GetOldestActiveRunsheetIDByFleetIDAsync(int fleetId)
        {
            string requestUrl = string.Format(_GET_OLDEST_ACTIVE_RUNSHEET_ID, fleetId);
            return MakeTokenRequestAsync<int>(requestUrl, HttpMethod.Get);
        }

        /// <summary>
        /// A failed request gives false, which can be told apart from a false reply only through
        /// LastResponseStatus.
        /// </summary>
        public Task<bool> ConfirmXDockPUPUnallocationAsync(int consignmentID)
        {
            string requestUrl = string.Format(_CONFIRM_XDOCKPUP_UNALLOCATION, consignmentID);
            return MakeTokenRequestAsync<bool>(requestUrl, HttpMethod.Get);
        }

        public Task<List<RunsheetOrder>> GetRunsheetOrderChangesAsync()
        {
            string msg = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync<List<RunsheetOrder>>(_RUNSHEET_ORDER_CHANGES_URL, HttpMethod.Put, msg);
        }

        /// <summary>
        /// Asks only for messages after lastQueriedDate. The date is formatted with _DATE_FORMAT,
        /// so it is sent without an offset.
        /// </summary>
        public Task<DespatchMessagesList> GetNewDespatchMessagesAsync(int fleetId, DateTime lastQueriedDate)
        {
            string requestUrl = string.Format(_NEW_DESPATCH_MSGS_URL, fleetId, lastQueriedDate.ToString(_DATE_FORMAT));
            return MakeTokenRequestAsync<DespatchMessagesList>(requestUrl, HttpMethod.Get);
        }

        public Task<DespatchMessagesList> GetTodaysDespatchMessagesAsync(int fleetId)
        {
            string requestUrl = string.Format(_TODAYS_DESPATCH_MSGS_URL, fleetId);
            return MakeTokenRequestAsync<DespatchMessagesList>(requestUrl, HttpMethod.Get);
        }

        public Task<DespatchMessage> GetPushDespatchedMessageAsync(int messageId)
        {
            string requestUrl = string.Format(_DESPATCHED_MSG_URL, messageId);
            string msg = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync<DespatchMessage>(requestUrl, HttpMethod.Put, msg);
        }

        /// <summary>
        /// Reports only whether the status code was a success; the reply body is never read.
        /// </summary>
        public Task<bool> UpdateApnsTokenAsync(string apnsToken)
        {
            string requestUrl = string.Format(_UPDATE_APNS_TOKEN_URL, apnsToken);
            string msg = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync(requestUrl, HttpMethod.Put, msg);
        }

        public Task<bool> UpdateGcmTokenAsync(string gcmToken)
        {
            string requestUrl = string.Format(_UPDATE_GCM_TOKEN_URL, gcmToken);
            string msg = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync(requestUrl, HttpMethod.Put, msg);
        }

        /// <summary>
        /// The fleet id goes into the message body rather than the URL, overriding the stored fleet
        /// in GeneratePUDMessageBody.
        /// </summary>
        public Task<DTOAssetSections> QueryAssetSectionsAsync(int fleetId, string assetCode)
        {
            string requestUrl = string.Format(_QUERY_ASSET_SECTIONS_URL, assetCode);
            string msg = JsonConvert.SerializeObject(GeneratePUDMessageBody(fleetId));
            return MakeTokenRequestAsync<DTOAssetSections>(requestUrl, HttpMethod.Put, msg);
        }

        /// <summary>
        /// Takes one DateTime.Now and sends it twice, as UTC and as local time, so both values
        /// describe the same instant.
        /// </summary>
        public Task<CannedTextMessages> RequestCannedMessagesListAsync(int loggedInFleetId, int loggedInDriverId, string deviceUniqueId, int deviceId)
        {
            DateTime sentAt = DateTime.Now;
            string requestUrl = string.Format(_REQUEST_CANNED_MSGS_URL, loggedInFleetId, loggedInDriverId, deviceUniqueId,
                sentAt.ToUniversalTime().ToString(_DATE_FORMAT), sentAt.ToString(_DATE_FORMAT), deviceId);
            return MakeTokenRequestAsync<CannedTextMessages>(requestUrl, HttpMethod.Get);
        }

        public Task<FutileReasons> RequestFutileReasonsListAsync(PUDMessageInfo msg)
        {
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<FutileReasons>(_REQUEST_FUTILE_REASONS_URL, HttpMethod.Put, content);
        }

        /// <summary>
        /// Wraps the debtor id list and a fresh device message body into one JSON object.
        /// </summary>
        public Task<List<DebtorFutileReasons>> RequestDebtorFutileReasonsAsync(List<int> debtorIds)
        {
            string content = JsonConvert.SerializeObject(new DebtorFutileReasonsRequest() { debtorIds = debtorIds, msg = GeneratePUDMessageBody() });
            return MakeTokenRequestAsync<List<DebtorFutileReasons>>(_REQUEST_DEBTOR_FUTILE_REASONS_URL, HttpMethod.Put, content);
        }

        public Task<FutileReasons> RequestDeliveryCodesListAsync(PUDMessageInfo msg)
        {
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<FutileReasons>(_REQUEST_DELIVERY_CODES_URL, HttpMethod.Put, content);
        }

        public Task<FutileReasons> RequestCustomDeliveryCodesListAsync(int debtorID)
        {
            var url = $"api/DataLists/CustomDeliveryCodesList?debtorID={debtorID}";
            string content = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync<FutileReasons>(url, HttpMethod.Put, content);
        }

        public Task<NotifyReasons> RequestNotifyReasonsListAsync(PUDMessageInfo msg)
        {
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<NotifyReasons>(_REQUEST_NOTIFY_REASONS_URL, HttpMethod.Put, content);
        }
        public Task<FreightProducts> RequestFreightProductsListAsync(PUDMessageInfo msg)
        {
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<FreightProducts>(_REQUEST_FREIGHT_PRODUCTS, HttpMethod.Put, content);
        }

        public Task<List<SmartSCAN.Freight.DTOProductReading>> RequestLicensePlateProductReadingsAsync(string barcode, PUDMessageInfo msg)
        {
            string url = string.Format(_REQUEST_LICENSE_PLATE_PRODUCT_READINGS, barcode);
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<List<SmartSCAN.Freight.DTOProductReading>>(url, HttpMethod.Put, content);
        }

        /// <summary>
        /// A null addedFromSplitID formats as an empty query value.
        /// </summary>
        public Task<List<JobDetailLine.LicensePlate>> RequestLicensePlatesAsync(int consignmentDetailID, int? addedFromSplitID, PUDMessageInfo msg)
        {
            string url = string.Format(_REQUEST_LICENSE_PLATES, consignmentDetailID, addedFromSplitID);
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<List<JobDetailLine.LicensePlate>>(url, HttpMethod.Put, content);
        }

        public Task<DriverAcceptanceStatements> UpdateDriverAcceptanceStatementsAsync(PUDMessageInfo msg)
        {
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<DriverAcceptanceStatements>(_UPDATE_DAS_URL, HttpMethod.Put, content);
        }

        public Task<List<DriverRequirement>> GetDriverRequirementsAsync(int recordID)
        {
            string url = $"api/DataLists/GetDriverRequirements?recordID={recordID}";
            string content = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync<List<DriverRequirement>>(url, HttpMethod.Put, content);
        }

        public Task<FleetGroupChecklistItems> UpdateFleetGroupCheckListAsync(int fleetGroupId, PUDMessageInfo msg)
        {
            string requestUrl = string.Format(_UPDATE_FLEETGROUP_CHECKLIST_URL, fleetGroupId);
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<FleetGroupChecklistItems>(requestUrl, HttpMethod.Put, content);
        }

        /// <summary>
        /// True when the server accepts the arrival with a success status. The reply body is
        /// ignored.
        /// </summary>
        public Task<bool> SendArivedAtLocalDepotAsync()
        {
            string msg = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync(_LOCAL_ARRIVED_AT_DEPOT_URL, HttpMethod.Put, msg);
        }

        public Task<bool> SendHeartbeatResponseAsync(string description)
        {
            var url = string.Format(_HEARTBEAT_RESPONSE_URL, description);
            string content = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return MakeTokenRequestAsync(url, HttpMethod.Put, content);
        }

        /// <summary>
        /// Builds a performance record with branch, driver and device identity and posts it without
        /// awaiting, so the caller is neither delayed nor told of failure. When the background
        /// request completes it still updates LastResponseStatus and LastReasonPhrase.
        /// </summary>
        public void PostLogPerformance(double requestResponseSeconds, double endPointProcessingSeconds, string reference)
        {
            Database db = Database.Instance;

            var details = new SmartSCAN.DTDevicePerformanceLog
            {
                RequestResponseSeconds = requestResponseSeconds,
                EndPointProcessingSeconds = endPointProcessingSeconds,
                Reference = reference,
                BranchName = db.BranchName,
                EmployeeName = db.DriverName,
                UniqueID = db.DeviceUniqueId
            };

            // Request and forget
            _ = MakeTokenRequestAsync("api/DeviceApplicationLogs/LogPerformance", HttpMethod.Post, JsonConvert.SerializeObject(details)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the opposite of the boolean the server sends: a true reply gives false and a
        /// false reply gives true.
        /// </summary>
        public async Task<bool> ValidateLPNAsync(string lpnNo)
        {
            string url = string.Format(_VALIDATE_LPN_URL, lpnNo);
            string content = JsonConvert.SerializeObject(GeneratePUDMessageBody());
            return !(await MakeTokenRequestAsync<bool>(url, HttpMethod.Put, content).ConfigureAwait(false));
        }

        /// <summary>
        /// Passing empty content means no request body is attached.
        /// </summary>
        private async Task<T> MakeTokenRequestAsync<T>(string url, HttpMethod method)
        {
            return await MakeTokenRequestAsync<T>(url, method, "");
        }

        /// <summary>
        /// Core typed request. It sets a Basic header with Database.AuthToken, attaches a JSON body
        /// only when contentString has non-whitespace text, and records the status in
        /// LastResponseStatus and LastReasonPhrase. A success status is parsed into T. Any other
        /// status yields default(T): null for DTO and list types, 0 for int and false for bool.
        /// Transport exceptions are not caught and reach the caller.
        /// </summary>
        private async Task<T> MakeTokenRequestAsync<T>(string url, HttpMethod method, string contentString)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            using var request = new HttpRequestMessage(method, url);
            AddTokenHeader(request, Database.AuthToken);
            if (!string.IsNullOrWhiteSpace(contentString))
            {
                request.Content = new StringContent(contentString, Encoding.UTF8, "application/json");
            }

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            LastResponseStatus = response.StatusCode;
            LastReasonPhrase = response.ReasonPhrase;
            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<T>(response).ConfigureAwait(false);
            }

            return default;
        }
        
        /// <summary>
        /// Same as the typed helper, but it reports only whether the status was a success and never
        /// reads the body.
        /// </summary>
        private async Task<bool> MakeTokenRequestAsync(string url, HttpMethod method, string contentString)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            using var request = new HttpRequestMessage(method, url);
            AddTokenHeader(request, Database.AuthToken);
            if (!string.IsNullOrWhiteSpace(contentString))
            {
                request.Content = new StringContent(contentString, Encoding.UTF8, "application/json");
            }

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            LastResponseStatus = response.StatusCode;
            LastReasonPhrase = response.ReasonPhrase;
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hand-built version of the typed helper. It always sends a body, does not record
        /// LastResponseStatus, and returns null on any failing status.
        /// </summary>
        public async Task<FSBarcodeFormats> RequestFSBarcodeFormatsAsync(PUDMessageInfo msg)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            string content = JsonConvert.SerializeObject(msg);

            using var request = new HttpRequestMessage(HttpMethod.Put, _REQUEST_FSBARCODE_FORMATS_URL);
            AddTokenHeader(request, Database.AuthToken);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<FSBarcodeFormats>(response).ConfigureAwait(false);
            }
            return null;
        }

        // Message Queue
        public static void EnqueueGpsStatusUpdateMessage(PUDMessageInfo pudMsg)
        {
            // From API 22.21 the position goes to the device-scoped devices/{id}/position topic as
            // a compact DTO, created with persist false and isInternal true. Older servers get the
            // whole PUD message at the legacy URL. Speed and heading are cast to int, which
            // truncates toward zero, so 12.9 becomes 12. ReportedAt is the device local time
            // marked as Local kind.
            MessageQueue.RestMessageQueue.Instance.Enqueue(Database.Instance.CurrentAPIVersionIsAtLeast(Database.APIVersion22_21)
                ? MessageQueue.RestMessage.CreateMessage($"devices/{pudMsg.DeviceId}/position", HelperFunctions.UniqueTimeString, new DTUpdateDevicePositionRequest
                {
                    Latitude = pudMsg.GpsPos.Latitude,
                    Longitude = pudMsg.GpsPos.Longitude,
                    Speed = (int)pudMsg.GpsPos.Speed,
                    Heading = (int)pudMsg.GpsPos.Heading,
                    Fixed = pudMsg.GpsPos.Fixed,
                    ReportedAt = DateTime.SpecifyKind(pudMsg.GpsPos.DeviceLocalTime, DateTimeKind.Local)
                }, persist: false, isInternal: true, method: HttpMethod.Put, Database.AuthToken)
                : MessageQueue.RestMessage.CreateMessage(_GPS_STATUS_UPDATE_URL, HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false)
            );
        }

        public static void SendDriverStartedBreak(PUDMessageInfo pudMsg)
        {
            // The break type travels in the query as its enum name. The positional flags true,
            // false, false follow the order named in LogInformation: persist, isInternal,
            // isTrackingPing.
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_DRIVER_BREAK_URL, BreakType.StartBreak),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void SendDriverFinishedBreak(PUDMessageInfo pudMsg)
        {
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_DRIVER_BREAK_URL, BreakType.EndBreak), 
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Builds the logout message without enqueuing it, so the caller decides how and when it is
        /// sent. The login code and PIN go into its query string.
        /// </summary>
        public static MessageQueue.RestMessage CreateLogoutMessage(string loginCode, string loginPin, PUDMessageInfo pudMsg)
        {
            return MessageQueue.RestMessage.CreateMessage(string.Format(_PUD_LOGOUT_URL, loginCode, loginPin),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
        }

        /// <summary>
        /// Puts the readings and a fresh device message into one packet body. Every identifying
        /// value goes in the URL.
        /// </summary>
        public void EnqueueLicensePlateAndProductReadings(int consignmentID, string consignmentNo, int consignmentDetailID, string barcode, string palletNumber, int? addedFromSplitID, List<SmartSCAN.Freight.DTOProductReading> productReadings)
        {
            SmartSCAN.Freight.ProductReadingPacket readingPacket = new SmartSCAN.Freight.ProductReadingPacket();
            readingPacket.ProductReadings = productReadings;
            readingPacket.MessageInfo = GeneratePUDMessageBody();

            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_SAVE_LICENSE_PLATE_AND_PRODUCT_READINGS, consignmentID, consignmentNo, consignmentDetailID, barcode, palletNumber, addedFromSplitID),
                HelperFunctions.UniqueTimeString, Database.AuthToken, readingPacket, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public void EnqueueDeleteLicensePlateAndProductReadings(string barcode)
        {
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_DELETE_LICENSE_PLATE_AND_PRODUCT_READINGS, barcode),
                HelperFunctions.UniqueTimeString, Database.AuthToken, GeneratePUDMessageBody(), true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Like CreateLogoutMessage, this returns the message without queuing it.
        /// </summary>
        public static MessageQueue.RestMessage CreateForcedLogoutMessage(PUDMessageInfo pudMsg)
        {
            return MessageQueue.RestMessage.CreateMessage(_PUD_FORCED_LOGOUT_URL,
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
        }


        /// <summary>
        /// Legacy free-form log; the name and description both go into the query. Persisting is
        /// opt-in through the persist argument, which defaults to false.
        /// </summary>
        [Obsolete("This end point is for legacy logging when connecting to ERP < 21.17, please use EnqueueDeviceInformationLog, EnqueueDeviceDebugLog or EnqueueDeviceErrorLog.", false)]
        public static void EnqueueApplicationLog(string name, string description, bool persist = false)
        {
            PUDMessageInfo pudMsg = GeneratePUDMessageBody();
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_APP_WITH_BODY_LOG_URL, name, description),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, persist, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Servers below API 21.17 get a legacy DRIVER LOG entry. Newer ones get the message
        /// URL-encoded in the query and queued with persist true.
        /// </summary>
        public static void LogInformation(string message)
        {
            if (Database.Instance.CurrentAPIVersionIsLessThan(Database.APIVersion21_17))
            {
                EnqueueApplicationLog("DRIVER LOG", message);
            }
            else
            {
                MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceApplicationLogs/LogInformation?message=" + WebUtility.UrlEncode(message)
                   , HelperFunctions.UniqueTimeString, Database.AuthToken, GeneratePUDMessageBody(), persist: true, isInternal: false, isTrackingPing: false));
            }
        }

        /// <summary>
        /// Same version split as LogInformation, but queued with persist false. On the newer path
        /// only, an explicit authToken, when given, replaces Database.AuthToken.
        /// </summary>
        public static void LogDebug(string message, string authToken = null)
        {
            if (Database.Instance.CurrentAPIVersionIsLessThan(Database.APIVersion21_17))
            {
                EnqueueApplicationLog("DRIVER LOG", message);
            }
            else
            {
                MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceApplicationLogs/LogDebug?message=" + WebUtility.UrlEncode(message)
                    , HelperFunctions.UniqueTimeString, authToken ?? Database.AuthToken, GeneratePUDMessageBody(), persist: false, isInternal: false, isTrackingPing: false));
            }
        }

        /// <summary>
        /// On servers below 21.17 the exception is also reported to AppCenter Crashes and flattened
        /// into a DRIVER LOG text. Newer servers get the message in the query and a body holding a
        /// new Exception. That exception's message is a JSON dictionary of the original's message,
        /// stack trace, source, HResult and inner message, using the text null when there is no
        /// inner exception.
        /// </summary>
        public static void LogError(Exception exception, string message)
        {
            if (Database.Instance.CurrentAPIVersionIsLessThan(Database.APIVersion21_17))
            {
                Crashes.TrackError(exception, HelperFunctions.CrashesExtra(message));
                EnqueueApplicationLog("DRIVER LOG", message + " Exception: + " + exception.Message);
            }
            else
            {               
                string serialisedException = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { "message", message },
                    { "Message", exception.Message },
                    { "StackTrace", exception.StackTrace },
                    { "Source", exception.Source },
                    { "HResult", exception.HResult.ToString() },
                    { "InnerException", exception.InnerException?.Message ?? "null" }
                });

                MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceApplicationLogs/LogError?message=" + WebUtility.UrlEncode(message)
                    , HelperFunctions.UniqueTimeString, Database.AuthToken, new DTDeviceErrorPacket(GeneratePUDMessageBody(), new Exception(serialisedException)), persist: true, isInternal: false, isTrackingPing: false));
            }
        }

        /// <summary>
        /// Skips the queue and sends at once on the thread pool through the static Instance, so
        /// Instance must already be set. The caller gets no task to await, so neither the outcome
        /// nor any exception is observed here.
        /// </summary>
        public static void SendAsyncApplicationLog(string name, string description)
        {
            _ = Task.Run(async () =>
            {
                PUDMessageInfo pudMsg = GeneratePUDMessageBody();
                MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_APP_WITH_BODY_LOG_URL, name, description),
                    HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
                await Instance.SendRestMessageAsync(msg);
            });
        }

        /// <summary>
        /// Fleet and driver are passed in as the logged-in values, so unless either is -1,
        /// GeneratePUDMessageBody does not fall back to a commenced linehaul fleet. Allocation ids
        /// are joined with commas: 5 and 9 give 5,9.
        /// </summary>
        public static void EnqueueJobsReceivedMessage(List<AllocatedJob> jobsReceivedList, DateTime rcvd)
        {
            Database db = Database.Instance;

            PUDMessageInfo pudMsg = GeneratePUDMessageBody(db.LoggedInFleetId, db.LoggedInDriverID);
            string jobIds = "";
            jobIds = string.Join(",", jobsReceivedList.Select(f => f.AllocationID));
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_ALLOCATIONS_RECEIVED_URL, rcvd.ToString(_DATE_FORMAT), jobIds),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void EnqueueAllocatedAcknowledgedMessage(PUDMessageInfo pudMsg, int consignmentID, int allocationID)
        {
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_ALLOCATED_ACK_URL, consignmentID, allocationID, DateTime.Now.ToString(_DATE_FORMAT)),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void EnqueueMultipleAllocatedAcknowledgedMessage(JobAcknowldgements ackData)
        {
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(_MULTIPLE_ALLOCATED_ACK_URL,
                HelperFunctions.UniqueTimeString, Database.AuthToken, ackData, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void EnqueueUnallocatedAcknowledgedMessage(PUDMessageInfo pudMsg, int consignmentID, int allocationID, bool autoUnallocation = false)
        {
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_UNALLOCATED_ACK_URL, consignmentID, allocationID, DateTime.Now.ToString(_DATE_FORMAT), autoUnallocation ? "true" : "false"),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Builds the comma list by hand: ids 3, 7 and 8 give 3,7,8, and an empty list gives an
        /// empty value.
        /// </summary>
        public static void EnqueueDespatchMessagesReceivedMessage(List<DespatchMessage> list)
        {
            string ids = "";
            foreach (DespatchMessage despatchMessage in list)
            {
                if (!string.IsNullOrEmpty(ids))
                {
                    ids += ",";
                }
                ids += despatchMessage.MessageId.ToString();
            }
            string requestUrl = string.Format(_DESPATCH_MESSAGES_RECEIVED_URL, ids);
            Database db = Database.Instance;
            PUDMessageInfo pudMsg = GeneratePUDMessageBody(db.LoggedInFleetId, db.LoggedInDriverID);
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(requestUrl,
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Stamps the caller's update object in place with the send time. SentAt is the local wall
        /// clock with kind Unspecified, so it serialises without an offset; SentAtUTC is the same
        /// instant in UTC.
        /// </summary>
        public static void EnqueueUpdateLegStatusMessage(AllocatedJob job, LegStatusUpdate update)
        {
            var now = DateTime.Now;
            update.SentAt = new DateTime(now.Ticks, DateTimeKind.Unspecified);
            update.SentAtUTC = now.ToUniversalTime();

            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_UPDATE_JOB_STATUS_URL, job.ConsignmentID),
                HelperFunctions.UniqueTimeString, Database.AuthToken, update, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void EnqueueConsignmentNotifyMessage(int consId, string reason)
        {
            PUDMessageInfo pudMsg = GeneratePUDMessageBody();
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_CONSIGNMENT_NOTIFY_URL, consId, reason),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Sends many consignment ids with one shared reason in a single body, instead of one
        /// notify message per id.
        /// </summary>
        public static void EnqueueMultiConsignmentNotifyMessagae(List<int> consignmentIds, string reason)
        {
            ConsignmentNotify notify = new ConsignmentNotify();
            notify.Reason = reason;
            notify.ConsignmentIds = consignmentIds.ToArray();
            notify.PudMsg = GeneratePUDMessageBody();
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(_CONSIGNMENTS_NOTIFY_URL,
                HelperFunctions.UniqueTimeString, Database.AuthToken, notify, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Overwrites the fresh body's position with the one passed in, so the futile report
        /// carries that position. The leg type goes into the URL as its integer value.
        /// </summary>
        public static void EnqueueConsignmentFutileMessage(int consId, string code, int futileId, AllocationType legType, GpsPosition pos)
        {
            PUDMessageInfo pudMsg = GeneratePUDMessageBody();
            pudMsg.GpsPos = pos;
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_CONSIGNMENT_FUTILE_URL, consId, code, futileId, (int)legType),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void EnqueueDetailLineFutileMessage(FutileDetailLinesData detailData)
        {
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(_DETAIL_LINES_FUTILE_URL,
                HelperFunctions.UniqueTimeString, Database.AuthToken, detailData, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Awaits the current GPS position before building the image body, then enqueues it. Any
        /// exception, including one from the position lookup, is reported to AppCenter Crashes and
        /// the image is not queued.
        /// </summary>
        public static async Task EnqueueConsignmentImageMessageAsync(int consignmentId, string encodedImage)
        {
            try
            {
                Database db = Database.Instance;
                var now = DateTime.Now;

                ConsignmentImage image = new ConsignmentImage
                {
                    Image = encodedImage,
                    Position = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false),
                    SentAtUtc = now.ToUniversalTime(),
                    SentAt = new DateTime(now.Ticks, DateTimeKind.Unspecified),
                    DeviceId = db.MobilityDeviceId,
                    FleetCode = db.LoggedInFleetCode,
                    DeviceUniqueId = db.DeviceUniqueId,
                    IdType = db.UniqueIdentifierType,
                    ConsignmentID = consignmentId
                };

                var msg = MessageQueue.RestMessage.CreateMessage(string.Format(_CONSIGNMENT_IMAGES_URL, consignmentId),
                    HelperFunctions.UniqueTimeString, Database.AuthToken, image, true, false, false);
                MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, HelperFunctions.CrashesExtra("RestService.EnqueueConsignmentImageMessage"));
            }
        }

        /// <summary>
        /// Same as EnqueueConsignmentImageMessageAsync except for the POD image endpoint.
        /// </summary>
        public static async Task EnqueueConsignmentPODImageMessageAsync(int consignmentId, string encodedImage)
        {
            try
            {
                Database db = Database.Instance;
                var now = DateTime.Now;

                ConsignmentImage image = new ConsignmentImage
                {
                    Image = encodedImage,
                    Position = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false),
                    SentAtUtc = now.ToUniversalTime(),
                    SentAt = new DateTime(now.Ticks, DateTimeKind.Unspecified),
                    DeviceId = db.MobilityDeviceId,
                    FleetCode = db.LoggedInFleetCode,
                    DeviceUniqueId = db.DeviceUniqueId,
                    IdType = db.UniqueIdentifierType,
                    ConsignmentID = consignmentId
                };

                var msg = MessageQueue.RestMessage.CreateMessage(string.Format(_CONSIGNMENT_POD_IMAGES_URL, consignmentId),
                    HelperFunctions.UniqueTimeString, Database.AuthToken, image, true, false, false);
                MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, HelperFunctions.CrashesExtra("RestService.EnqueueConsignmentPODImageMessage"));
            }
        }

        /// <summary>
        /// Uses the newer message shape: a POST to the consignment attachments topic with persist
        /// and isInternal both true. The image bytes go in raw, as a one-element array with a fixed
        /// jpg extension. A null position leaves the location null, and the timestamp is a
        /// DateTimeOffset that keeps the local offset.
        /// </summary>
        public static void EnqueueCustomPhotoRequirementMessage(int consignmentId, string fileName, byte[] encodedImage, GpsPosition position)
        {
            var location = position == null ? null : new DTPoint { Latitude = position.Latitude, Longitude = position.Longitude };       
            
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage($"consignments/{consignmentId}/attachments",
                HelperFunctions.UniqueTimeString, new[] { new DTCreateConsignmentAttachments
                {
                    Name = fileName,
                    FileExtension = "jpg",
                    LegacyInternalType = LegacyInternalType.ConsignmentImage,
                    Content = encodedImage,
                    Position = location,
                    TakenAtDateTime = DateTimeOffset.Now
                }
                }, true, true, HttpMethod.Post, Database.AuthToken);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// The odometer value goes in the query, and the fleet id overrides the stored fleet in the
        /// body.
        /// </summary>
        public static void EnqueueVehicleOdomoterValue(double odometer, int fleetId)
        {
            PUDMessageInfo pudMsg = GeneratePUDMessageBody(fleetId);
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_UPDATE_VEHICLE_ODOMETER_URL, odometer),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Attaches a fresh device message to the caller's issue object before queuing it.
        /// </summary>
        public static void EnqueueWorkshopIssue(DTOReportIssue issue)
        {
            issue.PudMsg = GeneratePUDMessageBody();
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(_REPORT_ISSUE_URL,
                HelperFunctions.UniqueTimeString, Database.AuthToken, issue, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void EnqueueWorkshopPhoto(DTOIssueImage image)
        {
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(_REPORT_ISSUE_IMAGE_URL,
                HelperFunctions.UniqueTimeString, Database.AuthToken, image, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Only the message text is URL-encoded; the reply id and consignment id are formatted as
        /// they are.
        /// </summary>
        public static void EnqueueDriverMessage(DespatchMessage despMsg)
        {
            PUDMessageInfo pudMsg = GeneratePUDMessageBody();
            string encoded = WebUtility.UrlEncode(despMsg.Message);
            string requestUrl = string.Format(_SAVE_DRIVER_MSG_UR, encoded, despMsg.InReplyToId, despMsg.ConsignmentId);
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(requestUrl,
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void EnqueueDriverJobMessage(DriverJobMessages despMsg)
        {
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(_SAVE_DRIVER_JOB_MSG_UR,
                HelperFunctions.UniqueTimeString, Database.AuthToken, despMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public static void EnqueueDespatchMessageReadMessage(DespatchMessage despMsg)
        {
            PUDMessageInfo pudMsg = GeneratePUDMessageBody();
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_DESPATCH_MSG_READ_URL, despMsg.MessageId),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }


        public static void EnqueueJobDataChangeReceived(int consId)
        {
            PUDMessageInfo pudMsg = GeneratePUDMessageBody();
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_JOB_DATA_CHANGE_RCVD_URL, consId),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// true becomes 1 and false becomes 0. The message is queued with persist false.
        /// </summary>
        public static void EnqueueAppBackgroundChanged(bool isBackground)
        {
            PUDMessageInfo pudMsg = GeneratePUDMessageBody();
            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_APP_BACKGROUND_CHANGED_URL, isBackground ? "1" : "0"),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, false, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Builds the identity and timestamp block that most bodies carry. Each -1 argument means
        /// the value is taken from the database. Fleet falls back first to
        /// CommenceTripLinehaulFleetId and then to LoggedInFleetId, so passing 7 forces fleet 7
        /// while driver and device stay as stored. A null EntityID becomes -1, and any platform
        /// other than Android is reported as iOS.
        /// </summary>
        public static PUDMessageInfo GeneratePUDMessageBody(int fleetId = -1, int driverId = -1, int deviceId = -1)
        {
            Database db = Database.Instance;
            
            PUDMessageInfo data = new PUDMessageInfo
            {
                AppVersion = App.Instance.AppVersion,
                DeviceUniqueId = db.DeviceUniqueId,
                IdType = db.UniqueIdentifierType,
                DeviceId = deviceId != -1 ? deviceId : db.MobilityDeviceId,
                DeviceCode = db.DeviceCode,
                FleetId = fleetId != -1 ? fleetId : (db.CommenceTripLinehaulFleetId ?? db.LoggedInFleetId),
                FleetCode = db.LoggedInFleetCode,
                DriverId = driverId != -1 ? driverId : db.LoggedInDriverID,
                DriverName = db.DriverName,
                EntityID = db.EntityID ?? -1,
                DevicePlatform = (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android) ? VELVATRO.DTO.DevicePlatform.Android : VELVATRO.DTO.DevicePlatform.iOS
            };

            // SentAt keeps the local wall-clock ticks with kind Unspecified, so it serialises
            // without an offset. SentAtUTC carries the same instant in UTC.
            var now = DateTime.Now;
            data.SentAt = new DateTime(now.Ticks, DateTimeKind.Unspecified);
            data.SentAtUTC = now.ToUniversalTime();
            return data;
        }

        /// <summary>
        /// Heartbeat body. Unlike the other builders, SentAt keeps its Local kind. The notification
        /// type is GCM on Android and APNS otherwise, and the GPS position is awaited before
        /// returning.
        /// </summary>
        public static async Task<DTDeviceInfo> GenerateDeviceInfoAsync()
        {
            Database db = Database.Instance;
            var now = DateTime.Now;
            return new DTDeviceInfo
            {
                DeviceID = db.DeviceUniqueId,
                DeviceCode = db.DeviceCode,
                DeviceNotificationType = (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android) ? DeviceNotificationType.GCM : DeviceNotificationType.APNS,
                SentAt = now,
                SentAtUTC = now.ToUniversalTime(),
                DriverID = db.LoggedInDriverID,
                DriverName = db.DriverName,
                EntityID = db.EntityID ?? -1,
                FleetCode = db.LoggedInFleetCode,
                FleetID = db.LoggedInFleetId,
                GpsPos = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false),
                NotificationToken = db.PushToken
            };
        }

        /// <summary>
        /// Message block for the scan endpoints. It reads the device id from LoginResponse rather
        /// than MobilityDeviceId, so LoginResponse must be non-null or a NullReferenceException
        /// follows.
        /// </summary>
        public static SmartSCAN.SSMessageInfo GenerateSSMessageBody()
        {
            Database db = Database.Instance;
            var now = DateTime.Now;
            return new SmartSCAN.SSMessageInfo
            {
                uniqueId = db.DeviceUniqueId,
                entityId = db.EntityID ?? -1,
                branchId = db.VehicleBranchId,
                mobilityDeviceId = db.LoginResponse.MobilityDeviceId,
                employeeId = db.LoggedInDriverID,
                SentAt = new DateTime(now.Ticks, DateTimeKind.Unspecified),
                SentAtUTC = now.ToUniversalTime()
            };
        }

        /// <summary>
        /// Gathers a job's completed scans into one packet and queues it. It then removes every
        /// barcode in MemStore_Barcodes whose AddedFromJob equals jobNo, including any not among
        /// completedJobScans, and finally disposes the packet.
        /// </summary>
        public static void SendPUDScans(string jobNo, IEnumerable<FSCons> completedJobScans)
        {
            // create scan data packet
            FScanData pudScans = new FScanData();

            // set the message information
            pudScans.Message = GeneratePUDMessageBody();

            // copy completed scans over to packet
            foreach (VELVATRO.DTO.FSCons fsc in completedJobScans)
            {
                pudScans.AddFSConsData(fsc);
            }

            // transmit scan events to server
            SendConsingmentScanEvents(pudScans);

            // remove scans for all completed scans
            Database.Instance.MemStore_Barcodes.RemoveAll(c => c.AddedFromJob == jobNo);

            // dispose of scans
            pudScans.Dispose();
        }

        public static void SendConsingmentScanEvents(FScanData consignmentScans)
        {
            var msg = MessageQueue.RestMessage.CreateMessage(_PUD_SCAN_DATA_URL,
                HelperFunctions.UniqueTimeString, Database.AuthToken, consignmentScans, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        public Task<SmartSCAN.Freight.DTOBranchDockLocations> RequestBranchDockLocationsListAsync(PUDMessageInfo msg)
        {
            string content = JsonConvert.SerializeObject(msg);
            return MakeTokenRequestAsync<SmartSCAN.Freight.DTOBranchDockLocations>(_REQUEST_BRANCH_DOCK_LOCATIONS, HttpMethod.Put, content);
        }

        /// <summary>
        /// Relies on GenerateSSMessageBody, so LoginResponse must be set. The fleet, the barcode
        /// and the dock location id and code all travel in the URL.
        /// </summary>
        public static void SendLocalArrivedToDockLocation(string freightBarcode, SmartSCAN.Freight.DTODockLocation dockLocation)
        {
            Database db = Database.Instance;

            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_LOCAL_ARRIVED_INTO_DOCK_LOCATION, db.LoggedInFleetId, freightBarcode, dockLocation.id, dockLocation.code),
                HelperFunctions.UniqueTimeString, Database.AuthToken, GenerateSSMessageBody(), true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// Builds the scan event directly instead of through GeneratePUDMessageBody, using the same
        /// pair of local (Unspecified) and UTC timestamps.
        /// </summary>
        public static void SendLocalArrivedScanEvent(string conNumber, int itemNumber, string barcode)
        {
            Database db = Database.Instance;
            DateTime now = DateTime.Now;            
            FScanDataEvent scan = new FScanDataEvent
            {
                ConNumber = conNumber,
                Item = itemNumber,
                FleetId = db.LoggedInFleetId,
                DriverId = db.LoggedInDriverID,
                DeviceUniqueId = db.DeviceUniqueId,
                DeviceId = db.MobilityDeviceId,
                SentAt = new DateTime(now.Ticks, DateTimeKind.Unspecified),
                SentAtUTC = now.ToUniversalTime(),
                Barcode = barcode
            };

            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(_LOCAL_ARRIVED_SCAN,
                HelperFunctions.UniqueTimeString, Database.AuthToken, scan, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// The query type goes in as its enum name. Returns null on failure, and LastResponseStatus
        /// is not updated.
        /// </summary>
        public async Task<VehicleQueryResponse> QueryVehicleAsync(VehicleQueryType type)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            string requestURL = string.Format(_QUERY_VEHICLE_URL, type);
            string content = JsonConvert.SerializeObject(GeneratePUDMessageBody());

            using var request = new HttpRequestMessage(HttpMethod.Put, requestURL);
            AddTokenHeader(request, Database.AuthToken);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<VehicleQueryResponse>(response).ConfigureAwait(false);
            }
            return null;
        }

        /// <summary>
        /// Attaches a fresh SSMessageInfo to the caller's scan object. An HTTP failure never
        /// returns null; it becomes a response whose errMsg gives the reason phrase and the status
        /// enum name, for example Not Found (NotFound). Transport exceptions still reach the
        /// caller.
        /// </summary>
        public async Task<SmartSCAN.Freight.DTORunsheetItemScanResponse> RunsheetItemScanAsync(SmartSCAN.Freight.DTORunsheetItemScan scan)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            scan.msg = GenerateSSMessageBody();
            string content = JsonConvert.SerializeObject(scan);

            using var request = new HttpRequestMessage(HttpMethod.Put, _RUNSHEET_ITEM_SCAN);
            AddTokenHeader(request, Database.AuthToken);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<SmartSCAN.Freight.DTORunsheetItemScanResponse>(response).ConfigureAwait(false);
            }
            else
            {
                return new SmartSCAN.Freight.DTORunsheetItemScanResponse
                {
                    errMsg = $"Server returned an error. Please contact Obdero for assistance. {response.ReasonPhrase} ({response.StatusCode})"
                };
            }
        }

        /// <summary>
        /// Same error convention as RunsheetItemScanAsync, filling ScanErrorText instead. The
        /// runsheet number goes in LoadNo and the action goes in the query as its enum name.
        /// </summary>
        public async Task<FScanResponse> RunsheetScanAsync(ScanAction action, string conNumber, int itemNumber, string runsheetNumber)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            Database db = Database.Instance;
            DateTime now = DateTime.Now;            

            FScanDataEvent scan = new FScanDataEvent
            {
                ConNumber = conNumber,
                Item = itemNumber,
                FleetId = db.LoggedInFleetId,
                DriverId = db.LoggedInDriverID,
                DeviceUniqueId = db.DeviceUniqueId,
                DeviceId = db.MobilityDeviceId,
                SentAt = new DateTime(now.Ticks, DateTimeKind.Unspecified),
                SentAtUTC = now.ToUniversalTime(),
                LoadNo = runsheetNumber
            };

            string requestURL = string.Format(_RUNSHEET_SCAN, action);
            string content = JsonConvert.SerializeObject(scan);

            using var request = new HttpRequestMessage(HttpMethod.Put, requestURL);
            AddTokenHeader(request, Database.AuthToken);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<FScanResponse>(response).ConfigureAwait(false);
            }
            else
            {
                return new FScanResponse
                {
                    ScanErrorText = $"Server returned an error. Please contact Obdero for assistance. {response.ReasonPhrase} ({response.StatusCode})"
                };
            }
        }

        /// <summary>
        /// Unlike the scan calls around it, this returns null rather than an error object on
        /// failure.
        /// </summary>
        public async Task<List<ConsignmentMissingItems>> QueryRunsheetMissingItemAsync(string runsheetNo)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            string requestUrl = string.Format(_QUERY_RUNSHEET_MISSING_ITEMS, runsheetNo);
            string content = JsonConvert.SerializeObject(GeneratePUDMessageBody());

            using var request = new HttpRequestMessage(HttpMethod.Put, requestUrl);
            AddTokenHeader(request, Database.AuthToken);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<List<ConsignmentMissingItems>>(response).ConfigureAwait(false);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A failing status yields a DTOConnoteSearch carrying errMsg rather than null.
        /// </summary>
        public async Task<SmartSCAN.Freight.DTOConnoteSearch> RequestConnotesLocationsAsync(string connoteNo)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            string requestURL = string.Format(_CONNOTE_SEARCH, connoteNo);
            string content = JsonConvert.SerializeObject(GeneratePUDMessageBody());

            using var request = new HttpRequestMessage(HttpMethod.Put, requestURL);
            AddTokenHeader(request, Database.AuthToken);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<SmartSCAN.Freight.DTOConnoteSearch>(response).ConfigureAwait(false);
            }
            else
            {
                return new SmartSCAN.Freight.DTOConnoteSearch
                {
                    errMsg = $"Server returned an error. Please contact Obdero for assistance. {response.ReasonPhrase} ({response.StatusCode})"
                };
            }
        }

        /// <summary>
        /// All three ids are passed explicitly, so each falls back to the stored value only when
        /// given as -1. The position is awaited first, and isLogin becomes 1 or 0.
        /// </summary>
        [Obsolete("As of 22.21.0")]
        public static async Task EnqueueCheckListAcceptedMessageAsync(bool isLogin, int fleetId, int driverId, int deviceId)
        {
            PUDMessageInfo body = GeneratePUDMessageBody(fleetId, driverId, deviceId);
            body.GpsPos = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false);

            MessageQueue.RestMessage msg = MessageQueue.RestMessage.CreateMessage(string.Format(_CHECK_LIST_ACCEPED_URL, isLogin ? "1" : "0"),
                HelperFunctions.UniqueTimeString, Database.AuthToken, body, true, false, false);
            MessageQueue.RestMessageQueue.Instance.Enqueue(msg);
        }

        /// <summary>
        /// The checklist type forms the last path segment as its enum name in lower case, so a
        /// member named AbcDef would give abcdef. The message is a POST with persist and isInternal
        /// both true.
        /// </summary>
        public static void EnqueueCreateDriverChecklistAndSelectionsForRunsheet(int runsheetId, ICreateDriverChecklistRequest request, ChecklistType checklistType) => MessageQueue.RestMessageQueue.Instance.Enqueue(
           MessageQueue.RestMessage.CreateMessage($"runsheets/{runsheetId}/driver-checklist/{checklistType.ToString().ToLower()}", HelperFunctions.UniqueTimeString, request, persist: true, isInternal: true, method: HttpMethod.Post, Database.AuthToken));

        public static void EnqueueCreateDriverChecklistAndSelectionsForLinehaulManifest(int manifestId, ICreateDriverChecklistRequest request, ChecklistType checklistType) => MessageQueue.RestMessageQueue.Instance.Enqueue(
           MessageQueue.RestMessage.CreateMessage($"linehaul-manifests/{manifestId}/driver-checklist/{checklistType.ToString().ToLower()}", HelperFunctions.UniqueTimeString, request, persist: true, isInternal: true, method: HttpMethod.Post, Database.AuthToken));

        /// <summary>
        /// POSTs the arrival request to the manifest's arrive topic, created with persist and
        /// isInternal both true.
        /// </summary>
        public static void EnqueueManifestArrivedRequest(int manifestId, IManifestArriveRequest request) => MessageQueue.RestMessageQueue.Instance.Enqueue(
            MessageQueue.RestMessage.CreateMessage($"linehaul-manifests/{manifestId}/arrive", HelperFunctions.UniqueTimeString, request, persist: true, isInternal: true, method: HttpMethod.Post, Database.AuthToken));

        /// <summary>
        /// Returns the message without queuing it; the geofence id goes in the query.
        /// </summary>
        public static MessageQueue.RestMessage CreateEnteredGeofenceMessage(PUDMessageInfo pudMsg, int geofenceId)
        {
            return MessageQueue.RestMessage.CreateMessage(string.Format(_ENTERED_GEOFENCE_URL, geofenceId),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
        }

        public static MessageQueue.RestMessage CreateExitedGeofenceMessage(PUDMessageInfo pudMsg, int geofenceId)
        {
            return MessageQueue.RestMessage.CreateMessage(string.Format(_EXITED_GEOFENCE_URL, geofenceId),
                HelperFunctions.UniqueTimeString, Database.AuthToken, pudMsg, true, false, false);
        }

        /// <summary>
        /// Returns null on failure, and LastResponseStatus is not updated.
        /// </summary>
        public async Task<BranchGeofences> SynchroniseBranchGeofencesAsync(PUDMessageInfo pudMsg)
        {
            HttpClient client = _httpClientFactory.CreateClient("DeviceApi");

            string content = JsonConvert.SerializeObject(pudMsg);

            using var request = new HttpRequestMessage(HttpMethod.Put, _SYNC_BRANCH_GEOFENCES_URL);
            AddTokenHeader(request, Database.AuthToken);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return await DeserialiseResponseAsync<BranchGeofences>(response).ConfigureAwait(false);
            }
            return null;
        }

        /// <summary>
        /// Awaits a full device info body, including a GPS lookup, then queues it with persist
        /// false. The heartbeat methods below differ only in their endpoint.
        /// </summary>
        public static async Task EnqueueDriverInBackgroundAsync()
        {
            MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceHeartbeatController/DriverInBackground", HelperFunctions.UniqueTimeString, Database.AuthToken, await GenerateDeviceInfoAsync().ConfigureAwait(false), persist: false, isInternal: false, isTrackingPing: false));
        }

        public static async Task EnqueueDriverInForegroundAsync()
        {
            MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceHeartbeatController/DriverInForeground", HelperFunctions.UniqueTimeString, Database.AuthToken, await GenerateDeviceInfoAsync().ConfigureAwait(false), persist: false, isInternal: false, isTrackingPing: false));
        }

        public static async Task EnqueueDriverOnBreakAsync()
        {
            MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceHeartbeatController/DriverOnBreak", HelperFunctions.UniqueTimeString, Database.AuthToken, await GenerateDeviceInfoAsync().ConfigureAwait(false), persist: false, isInternal: false, isTrackingPing: false));
        }

        public static async Task EnqueueDriverOffBreakAsync()
        {
            MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceHeartbeatController/DriverOffBreak", HelperFunctions.UniqueTimeString, Database.AuthToken, await GenerateDeviceInfoAsync().ConfigureAwait(false), persist: false, isInternal: false, isTrackingPing: false));
        }

        public static async Task EnqueueDriverLoginHeartBeatAsync()
        {
            MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceHeartbeatController/DriverLogin", HelperFunctions.UniqueTimeString, Database.AuthToken, await GenerateDeviceInfoAsync().ConfigureAwait(false), persist: false, isInternal: false, isTrackingPing: false));
        }

        public static async Task EnqueueDriverLogoutHeartBeatAsync()
        {
            MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceHeartbeatController/DriverLogout", HelperFunctions.UniqueTimeString, Database.AuthToken, await GenerateDeviceInfoAsync().ConfigureAwait(false), persist: false, isInternal: false, isTrackingPing: false));
        }

        public static async Task EnqueueDriverPingResponseAsync()
        {
            MessageQueue.RestMessageQueue.Instance.Enqueue(MessageQueue.RestMessage.CreateMessage("api/DeviceHeartbeatController/DriverPingResponse", HelperFunctions.UniqueTimeString, Database.AuthToken, await GenerateDeviceInfoAsync().ConfigureAwait(false), persist: false, isInternal: false, isTrackingPing: false));
        }

        /// <summary>
        /// Builds the connection error shown to the user: the URL, the reason phrase, the status as
        /// number and name, two line breaks and a retry hint. A 404 with reason Not Found reads Not
        /// Found (404 NotFound); an empty reason leaves only a space.
        /// </summary>
        internal static string ErrorMessage(string url, HttpResponseMessage response)
        {
            return $"Failed to connect to `{url}`. " +
                   $"{(string.IsNullOrEmpty(response.ReasonPhrase) ? "" : response.ReasonPhrase)} " +
                   $"({(int)response.StatusCode} {response.StatusCode})" + Environment.NewLine + Environment.NewLine +
                $"Please try another QR code or setup URL.";
        }
    }
}
