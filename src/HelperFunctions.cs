/*
 * Static helpers for the driver app. They build the extra data sent with analytics and crash
 * reports, work out a job's current leg and icon, and step a driver through the pages that follow
 * login. They also refresh reference lists from the server, drive the hardware and camera barcode
 * scanners, match scans to the selected jobs, and capture, cache and send photos. Most state lives
 * in the Database singleton, which these methods read and write; the class itself holds only the
 * current login stage, the cached hardware scanner with its subscription flag, and a lock-guarded
 * Random. After a login, HandleSuccessfullLoginAsync saves the response, starts background
 * refreshes, then hands control to ShowNextLoginProcessPageAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BarcodeScanning;
using CommunityToolkit.Mvvm.Messaging;
using Obdero.Client.Infrastructure.Services.Api.DriverCustomPhotoRequiements;
using Obdero.Contracts.Frontend.DriverCustomPhotoRequirements.GetDriverCustomPhotoRequirements;
using WelveRio.Interfaces;
using WelveRio.Messages;
using WelveRio.Misc;
using WelveRio.Resources;
using WelveRio.UIClasses;
using WelveRio.ViewModels;
using WelveRio.Views;
using VELVATRO.DTO;
using VELVATRO.DTO.WelveRio;
using VELVATRO.DTO.SmartSCAN.Freight;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace WelveRio
{
    public static class HelperFunctions
    {
        /// <summary>
        /// Stored as a short. Denied is the only negative value and Unknown is zero, so a plain
        /// sign test separates refused, undecided and allowed results.
        /// </summary>
        public enum CheckPermissionsStatusResult : short
        {
            Denied = -1,
            Unknown = 0,
            Granted = 1,
            ShowPermissionsPage = 2
        }

        /// <summary>
        /// Stages of the post-login sequence. ShowNextLoginProcessPageAsync moves forward by adding
        /// one to the numeric value, so the values must stay consecutive and in the order the pages
        /// are visited. LoginInProgress also depends on LoginPage being the lowest value and
        /// MainPage the highest.
        /// </summary>
        private enum LoginProcessPages
        {
            LoginPage = 0,
            VehicleOdometer = 1,
            DriverChecklist = 2,
            DriverRequirements = 3,
            VehicleIssues = 4,
            MainPage = 5
        }

        /// <summary>
        /// Serialises every read of _random in UniqueTimeString, because System.Random is not safe
        /// to call from several threads at once.
        /// </summary>
        private static readonly object _messageIdLock = new object();
        /// <summary>
        /// Shared generator for the four random digits at the end of UniqueTimeString; read only
        /// under _messageIdLock.
        /// </summary>
        private static readonly Random _random    = new Random();
        /// <summary>
        /// Character count an SSCC barcode must have, checked together with its "00" prefix in
        /// IsSSCCBarcode.
        /// </summary>
        private const int              _SSCC_BARCODE_LENGTH = 20;

        /// <summary>
        /// Current stage of the login sequence. It is shared by all callers and persists between
        /// calls, so each call to ShowNextLoginProcessPageAsync resumes after the stage it last
        /// stopped on.
        /// </summary>
        private static LoginProcessPages _currentLoginProcessPage;

        // Hardware scanner
        private static IHardwareScanner _hardwareScanner;
        /// <summary>
        /// True while a ScannerReady registration is active on the messenger. It keeps
        /// EnableHardwareScannerAsync from registering a second time before the first message
        /// arrives, and it tells DisableHardwareScannerAsync whether there is anything to
        /// unregister.
        /// </summary>
        private static bool _subscribedToScannerReady;

        // Photo handling
        private const string _TEMP_PHOTO_FOLDER    = "photos";
        /// <summary>
        /// Together with _TEMP_PHOTO_FOLDER this fixes the cache layout used by GetPhotos,
        /// SavePhotoAsync and DeletePhotoDirectory: CacheDirectory/photos/relativePath/name.jpg.
        /// </summary>
        private const string _TEMP_PHOTO_EXTENSION = ".jpg";

        /// <summary>
        /// Runs the action at once on the calling thread, then returns an already completed task.
        /// Any exception from the action is thrown straight to the caller; it is not stored in the
        /// returned task.
        /// </summary>
        public static Task WrapActionInTask(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a short tag set for analytics: the calling location, the server base URL and the
        /// device's unique id, all read from the Database singleton.
        /// </summary>
        public static Dictionary<string, string> AnalyticsExtra(string where)
        {
            var db = Database.Instance;
            var extra = new Dictionary<string, string>
            {
                { "Where", where },
                { "Destination", db.BaseUrl },
                { "DeviceID", db.DeviceUniqueId }
            };
            return extra;
        }

        /// <summary>
        /// When no location is passed, where is filled by the compiler with the calling member's
        /// name. Any failure while gathering the values makes the method return null rather than a
        /// partial dictionary, so callers receive either every key or nothing.
        /// </summary>
        public static Dictionary<string, string> CrashesExtra([CallerMemberName] string where = null, string className = null)
        {
            try
            {
                var db = Database.Instance;

                // The When entry uses local time formatted as day/month and time with no year. For
                // Where, className "JobPage" and where "Save" give "JobPage.Save"; a blank
                // className leaves just "Save".
                var extra = new Dictionary<string, string>
                {
                    { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                    { "Where", string.IsNullOrWhiteSpace(className) ? where : className + "." + where },
                    { "Destination", db.BaseUrl },
                    { "DeviceID", db.DeviceUniqueId },
                    { "Fleet", db.LoggedInFleetCode },
                    { "DeviceCode", db.DeviceCode },
                    { "AppStarted", db.AppStarted ? "True" : "False" },
                    { "AppStartedTime", db.AppStartedTime.HasValue ? db.AppStartedTime.Value.ToString("dd/MM HH:mm:ss") : "" }
                };
                return extra;
            }
            catch (Exception crashesExtraException)
            {
                // A failure while building the extras is reported with only its location,
                // and null is returned to the caller.
                Crashes.TrackError(crashesExtraException, new Dictionary<string, string> { { "Where", "HelperFunctions.CrashesExtra" } });
                return null;
            }
        }

        /// <summary>
        /// Copies the fields an acknowledgement list needs from an allocated job. If anything
        /// throws, the error is logged and an empty JobForAcknowledgement is returned, so callers
        /// never receive null.
        /// </summary>
        public static JobForAcknowledgement CreateAcknowledgementJob(AllocatedJob j)
        {
            try
            {
                // A missing Sender or Receiver gives an empty name. SvcCode is wrapped in
                // brackets, so "EXP" becomes "(EXP)". Instructions are looked up twice through the
                // same helper, once for the text and once for the HasInstructions flag.
                return new JobForAcknowledgement
                {
                    ConsignmentID  = j.ConsignmentID,
                    AllocationID   = j.AllocationID,
                    JobNo          = j.JobNo,
                    SenderName     = j.Sender is { } ? j.Sender.Name : "",
                    ReadyAtDate    = j.ReadyAt,
                    IconSource     = GetIconSource(j),
                    SvcCode        = $"({j.SvcCode})",
                    IsPickup       = j.PickupOrDelivery == AllocationType.Pickup,
                    ReceiverName   = j.Receiver is { } ? j.Receiver.Name : "",
                    Instructions   = InstructionsByAllocationType(j),
                    HasInstructions = !string.IsNullOrWhiteSpace(InstructionsByAllocationType(j)),
                    RunsheetID     = j.RunsheetID
                };
            }
            catch (Exception exception)
            {
                // nameof passes the name explicitly, so GetCallerName returns it unchanged instead
                // of the compiler-supplied member name.
                RestService.LogError(exception, GetCallerName(nameof(CreateAcknowledgementJob)));
                return new JobForAcknowledgement();
            }
        }

        /// <summary>
        /// Picks the first leg that is not yet completed, in this order: the main sender on a
        /// pickup, then extra sender legs, then the main receiver, then extra receiver legs. When
        /// every leg is complete, or an exception is tracked, both outputs fall through to null and
        /// LegType.Unknown.
        /// </summary>
        public static void CurrentLegAndType(AllocatedJob selectedJob, out JobSenderReceiver currentLeg, out LegType legType)
        {
            try
            {
                // Only pickup jobs look at the sender side. A delivery job goes straight to the
                // receiver checks below.
                if (selectedJob.PickupOrDelivery == AllocationType.Pickup && !selectedJob.Sender.IsCompleted)
                {
                    currentLeg = selectedJob.Sender;
                    legType    = LegType.Pickup;
                    return;
                }

                // Reached on a pickup whose main sender is already completed. The property pattern
                // treats a null list and an empty list alike and skips the loop for both.
                if (selectedJob.PickupOrDelivery == AllocationType.Pickup && selectedJob.SenderLegs is { Count: > 0 })
                {
                    foreach (var senderLeg in selectedJob.SenderLegs)
                    {
                        if (senderLeg.IsCompleted)
                        {
                            continue;
                        }

                        currentLeg = senderLeg;
                        // A leg with a ReturnOption above zero is reported as a Return rather than
                        // a Pickup. For example, ReturnOption 1 gives Return and ReturnOption 0
                        // gives Pickup.
                        legType    =  senderLeg.ReturnOption > 0 ? LegType.Return : LegType.Pickup;
                        return;
                    }
                }

                // Reached for every non-pickup job, and for pickups whose sender side is fully
                // completed.
                if (!selectedJob.Receiver.IsCompleted)
                {
                    currentLeg = selectedJob.Receiver;
                    legType    = LegType.Delivery;
                    return;
                }

                // The same pattern as the sender legs: the first incomplete receiver leg wins.
                if (selectedJob.ReceiverLegs is { Count: > 0 })
                {
                    foreach (var receiverLeg in selectedJob.ReceiverLegs)
                    {
                        if (receiverLeg.IsCompleted)
                        {
                            continue;
                        }

                        currentLeg = receiverLeg;
                        // A positive ReturnOption again marks the leg as a Return; otherwise it is
                        // a Delivery.
                        legType    =  receiverLeg.ReturnOption > 0 ? LegType.Return : LegType.Delivery;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, CrashesExtra("HelperFunctions.CurrentLegAndType"));
            }

            // Out parameters must be assigned on every path, so this fallback covers three cases:
            // all legs complete, no legs at all, and an exception tracked above.
            currentLeg = null;
            legType    = LegType.Unknown;
        }

        /// <summary>
        /// Maps a job to an icon file name. Delivery-side icons carry AppResources.IconThemeSuffix,
        /// while pickup-side icons do not. Direct jobs and jobs due for delivery change icon once
        /// CompletionStatus reaches PickedUpThisVehicle. Any type not listed gives an empty string.
        /// </summary>
        public static string GetIconSource(AllocatedJob job)
        {
            return job.AllocationType switch
            {
                AllocationType.Pickup                                       => "pup_flat.png",
                AllocationType.PickupFromDepot                              => "xdock_pup_flat.png",
                AllocationType.JobFromInterstateDepotPickup                => "interstate_job_pup.png",
                AllocationType.JobFromDepotPickup                          => "xdock_job_pup.png",

                AllocationType.Delivery or AllocationType.DeliveryFromDepot => $"del_flat_{AppResources.IconThemeSuffix}.png",
                AllocationType.JobToInterstateDepotDelivery                        => $"interstate_job_del_{AppResources.IconThemeSuffix}.png",
                AllocationType.JobToDepotDelivery                           => $"xdock_job_del_{AppResources.IconThemeSuffix}.png",
                AllocationType.DirectJob when job.CompletionStatus < (int)UpdateStatusType.PickedUpThisVehicle     => "direct_pup_flat.png",
                AllocationType.DirectJob when job.CompletionStatus >= (int)UpdateStatusType.PickedUpThisVehicle    => $"direct_del_flat_{AppResources.IconThemeSuffix}.png",
                AllocationType.JobDueForDelivery when job.CompletionStatus < (int)UpdateStatusType.PickedUpThisVehicle => "direct_job_pup.png",
                AllocationType.JobDueForDelivery when job.CompletionStatus >= (int)UpdateStatusType.PickedUpThisVehicle => $"direct_job_del_{AppResources.IconThemeSuffix}.png",
                _                                                        => string.Empty
            };
        }

        /// <summary>
        /// Job actions are blocked while the driver is on break, or when the selected job is ready
        /// on a later calendar day. Only dates are compared, so a job ready later today is still
        /// allowed; a null job blocks only when the driver is on break.
        /// </summary>
        public static bool PreventJobActions(Database db, AllocatedJob selectedJob)
        {
            if (db.OnBreak)
            {
                return true;
            }

            if (selectedJob is { } && selectedJob.ReadyAt.Date > DateTime.Now.Date)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a numeric id from the UTC time down to the second (12 digits, yyMMddHHmmss)
        /// followed by four random digits, giving 16 digits in all, well within the 19-digit range
        /// of long.
        /// </summary>
        public static long UniqueTimeString
        {
            get
            {
                lock (_messageIdLock)
                {
                    // Next(1, 9999) returns 1 to 9998, zero-padded to four characters; for
                    // example, 7 becomes "0007". This keeps the total length fixed at 16 digits.
                    var rnd = string.Format("{0:0000}", _random.Next(1, 9999));
                    var dt  = DateTime.UtcNow;
                    // Two calls in the same second differ only by the random suffix, so uniqueness
                    // within one second is probabilistic rather than guaranteed.
                    return long.Parse(dt.ToString("yyMMddHHmmss") + rnd);
                }
            }
        }

        /// <summary>
        /// Pickup jobs return the pickup instructions and Delivery jobs the delivery instructions.
        /// Any other PickupOrDelivery value gives an empty string.
        /// </summary>
        public static string InstructionsByAllocationType(AllocatedJob j)
        {
            return j.PickupOrDelivery == AllocationType.Pickup ? j.PickupInstructions :
                j.PickupOrDelivery == AllocationType.Delivery ? j.DeliveryInstructions : "";
        }

        /// <summary>
        /// Returns a LPN list for the specified job and detail line
        /// </summary>
        public static IEnumerable<DTConsignmentBarcodedPackages> GetConsignmentBarcodedPackagesForDetailLine(AllocatedJob job, JobDetailLine detailLine)
        {
            // An LPN belongs to the line when its ConsignmentDetailID equals any one of the line's
            // three ids: the picked-from line, the line itself or the root line.
            IEnumerable<DTConsignmentBarcodedPackages> theLPNS = job.LinkedLPNS.Where(lpn => lpn.ConsignmentDetailID == detailLine.PickedFromDetailLineID ||
                                                                                             lpn.ConsignmentDetailID == detailLine.LineId ||
                                                                                             lpn.ConsignmentDetailID == detailLine.RootDetailLineID);
            //Filter by AddedFromSplitID
            if (job.IsPickup)
            {
                // Narrowing by split applies only to pickups whose line came from a split. LPNs
                // with no split id are always kept; LPNs tagged with a split are kept only when it
                // is this line's split.
                if (detailLine.AddedFromSplitID.HasValue)
                {
                    theLPNS = theLPNS.Where(lpn => lpn.AddedFromSplitID == null || (lpn.AddedFromSplitID.Value == detailLine.AddedFromSplitID.Value));
                }
            }
            return theLPNS;
        }

        /// <summary>
        /// Returns the 'in memory' lpns for the specified job's detail line
        /// </summary>
        public static IEnumerable<DTDetailLineLPN> GetInMemoryLpnsForConsignmentDetailLine(AllocatedJob job, JobDetailLine detailLine)
        {
            //LPNs in Memory
            IEnumerable<DTDetailLineLPN> theLPNS = Database.Instance.MemStore_DetailLineLPNs.Where(lpn => lpn.ConsignmentDetailLineId == detailLine.PickedFromDetailLineID ||
                                                                                                          lpn.ConsignmentDetailLineId == detailLine.LineId ||
                                                                                                          lpn.ConsignmentDetailLineId == detailLine.RootDetailLineID);
            //Filter by AddedFromSplitID
            if (job.IsPickup)
            {
                // The same split rule as GetConsignmentBarcodedPackagesForDetailLine, applied here
                // to the in-memory detail-line LPNs.
                if (detailLine.AddedFromSplitID.HasValue)
                {
                    theLPNS = theLPNS.Where(lpn => lpn.AddedFromSplitId == null || lpn.AddedFromSplitId == detailLine.AddedFromSplitID.Value);
                }
            }
            return theLPNS;
        }

        /// <summary>
        /// True only for the stages strictly between LoginPage and MainPage. For example,
        /// DriverChecklist (2) gives true, while LoginPage (0) and MainPage (5) give false.
        /// </summary>
        public static bool LoginInProgress => _currentLoginProcessPage > LoginProcessPages.LoginPage && _currentLoginProcessPage < LoginProcessPages.MainPage;
        public static void SetLoginProcessPageToMainPage() => _currentLoginProcessPage = LoginProcessPages.MainPage;
        /// <summary>
        /// Must be called before a new login run starts. Otherwise the next step would move on from
        /// MainPage to a value outside the enum, and the default branch would show the main page
        /// straight away.
        /// </summary>
        public static void ResetLoginProcessPage() => _currentLoginProcessPage = LoginProcessPages.LoginPage;
        /// <summary>
        /// Each pass of the loop moves to the next stage and either shows that stage's page and
        /// stops, or lets the loop move on to the following stage. A later call resumes from the
        /// saved stage. For example, starting at LoginPage with no odometer prompt, the first pass
        /// skips to DriverChecklist, and so on until MainPage.
        /// </summary>
        public static async Task ShowNextLoginProcessPageAsync()
        {
            var db = Database.Instance;
            var exitWhile = false;
            while (!exitWhile)
            {
                // The enum is stepped by its integer value, which is why the stages must stay
                // consecutive and correctly ordered.
                _currentLoginProcessPage = (LoginProcessPages) ((int) _currentLoginProcessPage + 1);
                switch (_currentLoginProcessPage)
                {
                    case LoginProcessPages.VehicleOdometer :
                        // The odometer page is shown only when ShowOdometerPrompt's fleet and
                        // licence rules ask for it; otherwise the loop continues.
                        if (ShowOdometerPrompt())
                        {
                            App.ShowOdometerEntryPage(CollectVehicleOdometerPageViewModel.WorkflowType.PudRunsheet, db.LoggedInFleetId, true);
                            exitWhile = true;
                        }
                        break;
                    case LoginProcessPages.DriverChecklist:
                        // Checklist work needs a logged-in fleet. Without one, this stage is
                        // passed over without refreshing or showing anything.
                        if (db.LoggedInFleetId > 0)
                        {
                            if (db.DriverChecklistUpdateRequired())
                            {
                                // The checklist items and acceptance statements are refreshed
                                // before the decision below, because that decision counts the
                                // checklist items and reads the login statement.
                                await GetUpdatedDriverChecklistItemsAsync(DriverCheckListViewModel.WorkflowType.PudRunsheet, db.LoggedInFleetId, db.LoggedInFleetGroupId);
                            }

                            if (db.DriverAcceptanceStatementsNeedUpdating)
                            {
                                await UpdateDriverAcceptanceStatementsAsync();
                            }

                            if (ShowDriverLoginCheckList())
                            {
                                // Control leaves the loop only when the checklist page was
                                // actually shown. With no items and no login statement, the loop
                                // carries on to DriverRequirements.
                                exitWhile = ShowDriverLoginChecklistPage(DriverCheckListViewModel.WorkflowType.PudRunsheet, db.LoggedInFleetGroupId, db.CurrentRunsheetId,  true, false);
                            }
                        }
                        break;
                    case LoginProcessPages.DriverRequirements:
                        if (db.ShowDriverRequirements)
                        {
                            // QueryDriverRequirementsAsync returns an empty list rather than null
                            // on failure, so the Any call below does not need a null check.
                            db.DriverRequirements = await QueryDriverRequirementsAsync();

                            if (db.DriverRequirements.Any())
                            {
                                App.ShowDriverRequirementsPage();
                                exitWhile = true;
                            }
                        }
                        break;
                    case LoginProcessPages.VehicleIssues:
                        // Asking about workshop issues requires a workshop licence, a logged-in
                        // driver, a fleet that is not excluded from the workshop, and a fleet
                        // code.
                        if (db.IsWorkshopLicensed && db.LoggedInDriverID > 0 && !db.ExcludeFleetFromWorkshop && !string.IsNullOrEmpty(db.LoggedInFleetCode))
                        {
                            // DisplayAlert returns true for the accept button, "Report". Choosing
                            // "No" lets the loop continue to the main page.
                            if (await Application.Current.MainPage.DisplayAlert("Workshop Issues", "Are there any maintenance issues that you would like to report?", "Report", "No"))
                            {
                                App.ShowIssueReportingPage(ReportIssuePageViewModel.WorkflowType.DriverLogin);
                                exitWhile = true;
                            }
                        }
                        break;
                    case LoginProcessPages.MainPage :
                    // The default branch also covers stage values past MainPage. It pins the stage
                    // to MainPage so that LoginInProgress turns false.
                    default :
                        App.ShowMainPage();
                        SetLoginProcessPageToMainPage();
                        exitWhile = true;
                        break;
                }
            }
        }

        private static bool ShowOdometerPrompt()
        {
            var db = Database.Instance;
            var ret = false;

            if (db.LoggedInDriverID > 0 && db.LoggedInFleetId > 0)
            {
                // && binds tighter than ||, so the prompt shows in any of three cases: a workshop
                // licence with a linehaul group, a local group with the local prompt setting on,
                // or a linehaul group with the linehaul prompt setting on.
                ret = db.IsWorkshopLicensed && db.FleetGroupIsLinehaul || (db.FleetGroupIsLocal && db.PromptForOdometerLocalFleet) || (db.FleetGroupIsLinehaul && db.PromptForOdometerLinehaulFleet);
            }

            return ret;
        }

        /// <summary>
        /// Shows a short toast through the CommunityToolkit.Maui alerts API. The task returned by
        /// Show is not awaited.
        /// </summary>
        public static void ShowToast(string message) => CommunityToolkit.Maui.Alerts.Toast.Make(message).Show();

        public static bool ShowDriverLoginChecklistPage(DriverCheckListViewModel.WorkflowType workflowType, int fleetGroupId, int manifestOrRunsheetId, bool setAsMainPage, bool addToQueue)
        {
            var loginCheckListProcessed = false;
            var db = Database.Instance;
            // The checklist page is worth showing if the fleet group has any login items, or if
            // there is a login acceptance statement. The return value tells the caller whether the
            // page was opened.
            if (db.DriverCheckListLoginItemsCount(fleetGroupId) > 0 || !string.IsNullOrWhiteSpace(db.DriverLoginAcceptanceStatement))
            {
                App.ShowCheckListPage(ChecklistType.Login, workflowType, fleetGroupId, manifestOrRunsheetId, setAsMainPage, addToQueue);
                loginCheckListProcessed = true;
            }
            return loginCheckListProcessed;
        }

        /// <summary>
        /// The order of steps matters here. The login details are saved first because every later
        /// step reads them back from Database. Background refreshes are then queued without being
        /// awaited. The login page sequence runs last, followed by the heartbeat.
        /// </summary>
        public static async Task HandleSuccessfullLoginAsync(DriverLoginResponse response, string loginCode, string loginPin)
        {
            var db = Database.Instance;
            // Stores the response, code and PIN. LoggedInFleetCode and the other values read below
            // come from this save.
            db.SaveLoginDetails(response, loginCode, loginPin);
            
            var hasLoggedInFleet = !string.IsNullOrEmpty(Database.Instance.LoggedInFleetCode);

            var pendingMessageCount = WelveRio.MessageQueue.RestMessageQueue.Instance.PendingMessageCount;
            // Messages that were stored before this login are flushed now that there is a session
            // to send them with.
            if (pendingMessageCount > 0)
            {
                RestService.SendAsyncApplicationLog("APP STARTED", "Stored Pending Messages: " + pendingMessageCount);
                WelveRio.MessageQueue.RestMessageQueue.Instance.RunQueue(true);
            }

            // Kick off things we will need while the checksheet is losing (fleet only)
            if (hasLoggedInFleet || db.CommenceTripLinehaulFleetId.HasValue)
            {
                // Despatch messages are needed both for a fleet login and for a commenced linehaul
                // trip. The work runs on the thread pool, and login does not wait for it.
                ThreadPool.QueueUserWorkItem(async o => await App.QueryDespatchMessages().ConfigureAwait(false));
            }

            if (hasLoggedInFleet)
            {
                ThreadPool.QueueUserWorkItem(async o => await UpdateDataListsAsync().ConfigureAwait(false));
                // A fleet login takes the runsheet id from the response. Without a fleet, the
                // current runsheet is cleared to -1.
                CheckAndUpdateCurrentRunsheetId(response.LoginRunsheetId);
            }
            else
            {
                ClearCurrentRunsheetId();
            }

            // The device details and push token updates are queued for every login, fleet or not,
            // and neither is awaited.
            ThreadPool.QueueUserWorkItem(o => SendDeviceDetails());
            ThreadPool.QueueUserWorkItem(async o => await UpdatePushTokenAsync().ConfigureAwait(false));

            if (hasLoggedInFleet || db.CommenceTripLinehaulFleetId.HasValue)
            {
                // GPS tracking uses the same condition as the despatch query: a fleet login or a
                // linehaul trip.
                StartGpsUpdaterService();
            }

            CheckAndroidBatteryOptimisation();
            // Runs the post-login pages, starting from whatever stage _currentLoginProcessPage
            // holds; normally that is LoginPage after a reset.
            await ShowNextLoginProcessPageAsync();
            // The login heartbeat is queued only for servers at API version 20.16 or later, and
            // only after the page sequence has been started.
            if (db.CurrentAPIVersionIsAtLeast(Database.APIVersion20_16))
            {
                await RestService.EnqueueDriverLoginHeartBeatAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Hops onto the UI dispatcher, because requesting a permission in MAUI has to happen on
        /// the main thread. The GPS service starts only if location-when-in-use permission is
        /// already granted, or is granted at this prompt. Errors are tracked and never reach the
        /// caller.
        /// </summary>
        public static void StartGpsUpdaterService()
        {
            Application.Current.Dispatcher.Dispatch(async () =>
                                                    {
                                                        try
                                                        {
                                                            var locationWhenInUsePermission = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                                                            if (locationWhenInUsePermission != PermissionStatus.Granted)
                                                            {
                                                                // When permission was not granted, it is requested
                                                                // and the service is started only if the user grants it now.
                                                                locationWhenInUsePermission = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                                                                if (locationWhenInUsePermission != PermissionStatus.Granted)
                                                                {
                                                                    return;
                                                                }
                                                            }

                                                            App.StartGpsUpdaterService();
                                                        }
                                                        catch (Exception exception)
                                                        {
                                                            Crashes.TrackError(exception, CrashesExtra("HelperFunctions.StartGPSUpdaterService"));
                                                        }
                                                    });
        }

        /// <summary>
        /// Changes the current runsheet only for a positive id that differs from the stored one,
        /// and returns true in that case. An id of 0, a negative id, or the same id leaves Database
        /// unchanged and returns false.
        /// </summary>
        public static bool CheckAndUpdateCurrentRunsheetId(int runsheetId)
        {
            var db = Database.Instance;
            if (runsheetId > 0 && runsheetId != db.CurrentRunsheetId)
            {
                db.CurrentRunsheetId = runsheetId;
                return true;
            }

            return false;
        }

        private static void ClearCurrentRunsheetId()
        {
            var db = Database.Instance;
            // -1 is the value stored to mean there is no current runsheet.
            db.CurrentRunsheetId = -1;
        }

        /// <summary>
        /// Starts the needed reference-list refreshes together and waits for all of them. Each
        /// refresh only adds its task when its Database flag says an update is due, except the last
        /// three, which always run. Most refresh methods catch their own errors;
        /// GetCustomPhotoRequirementsAsync does not, so its failures arrive through WhenAll and are
        /// tracked here.
        /// </summary>
        private static async Task UpdateDataListsAsync()
        {
            try
            {
                // Holds the tasks that are already running; nothing here awaits them one at a
                // time.
                var all = new List<Task>();
                var db = Database.Instance;

                if (db.EntityID.HasValue && db.CustomPhotoRequirementsEnabled)
                {
                    all.Add(GetCustomPhotoRequirementsAsync(db.EntityID.Value));
                }

                if (db.CannedMessagesNeedUpdating)
                {
                    all.Add(QueryCannedTextMessagesAsync());
                }

                if (db.FutileReasonsNeedUpdating)
                {
                    all.Add(QueryFutileReasonsAsync());
                }

                if (db.DeliveryCodesNeedUpdating)
                {
                    all.Add(QueryDeliveryCodesAsync());
                }

                if (db.NotifyReasonsNeedUpdating)
                {
                    all.Add(QueryNotifyReasonsAsync());
                }

                if (db.GeofencesNeedUpdating)
                {
                    all.Add(SynchroniseDepotGeofencesAsync());
                }

                // These three lists are refreshed on every fleet login, whatever the Database
                // flags say.
                all.Add(QueryFreightProductsAsync());
                all.Add(QueryFSBarcodeFormatsAsync());
                all.Add(QueryBranchDockLocationsAsync());

                // Completes only when every task has finished; the first exception among them is
                // rethrown into the catch below.
                await Task.WhenAll(all);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception, CrashesExtra("HelperFunctions.UpdateDataListsAsync"));
            }
        }

        /// <summary>
        /// Gets driver checklist items if there's an update or handles error
        /// </summary>
        /// <param name="fleetGroupId">Current fleet &amp; checklist ID</param>
        public static async Task GetUpdatedDriverChecklistItemsAsync(DriverCheckListViewModel.WorkflowType workflowType, int fleetId, int fleetGroupId)
        {
            // Fetches the checklist for fleetGroupId using a message body built for fleetId, then
            // saves the items under the same group id. A null response is logged as an error and
            // leaves the stored items unchanged.
            var db = Database.Instance;
            try
            {
                var message = RestService.GeneratePUDMessageBody(fleetId);
                var fleetGroupChecklistItems = await RestService.Instance.UpdateFleetGroupCheckListAsync(fleetGroupId, message).ConfigureAwait(false);
                if (fleetGroupChecklistItems is { })
                {
                    // On the runsheet workflow, the current fleet group is brought in line with
                    // the logged-in group before the items are saved.
                    if (workflowType == DriverCheckListViewModel.WorkflowType.PudRunsheet && db.CurrentFleetGroupId != db.LoggedInFleetGroupId)
                    {
                        db.CurrentFleetGroupId = db.LoggedInFleetGroupId;
                    }

                    db.SaveFleetGroupCheckListItems(fleetGroupChecklistItems, fleetGroupId);
                }
                else
                {
                    RestService.LogError(new NullReferenceException("FleetGroupChecklistItems is null"), GetCallerName());
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// Replaces the login and logout acceptance statements and their last-updated time in one
        /// go. A null response or a failure is logged, and the previous statements are kept.
        /// </summary>
        public static async Task UpdateDriverAcceptanceStatementsAsync()
        {
            var db = Database.Instance;
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var daStatements = await RestService.Instance.UpdateDriverAcceptanceStatementsAsync(message).ConfigureAwait(false);
                if (daStatements is { })
                {
                    db.DriverLoginAcceptanceStatement   = daStatements.Login;
                    db.DriverLogoutAcceptanceStatement  = daStatements.Logout;
                    db.DriverAcceptanceStatementsLastUpdated = daStatements.LastUpdatedUTC;
                }
                else
                {
                    RestService.LogError(new NullReferenceException("DriverAcceptanceStatements is null"), GetCallerName());
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// Loads custom photo requirements for the entity through the registered service, which
        /// returns a result object instead of throwing for a failed request. Exceptions are not
        /// caught here; UpdateDataListsAsync handles them.
        /// </summary>
        private static async Task GetCustomPhotoRequirementsAsync(int entityID)
        {
            var result = await App.ServiceProvider.GetRequiredService<ICustomPhotoRequirementService>()
                                  .GetCustomPhotoRequirementsAsync(entityID)
                                  .ConfigureAwait(false);

            // On success the stored requirements are replaced with the new set.
            if (result.HasSucceeded)
            {
                Database.Instance.ReloadCustomPhotoRequirements(result.Value.Requirements);
            }
            else
            {
                // All error messages are joined, one per line, into a single exception message for
                // the log.
                RestService.LogError(new Exception(string.Join(Environment.NewLine, result.Errors)), GetCallerName());
            }
        }

        /// <summary>
        /// The canned message list is requested for this fleet, driver, device unique id and
        /// mobility device id, and is stored as returned.
        /// </summary>
        private static async Task QueryCannedTextMessagesAsync()
        {
            try
            {
                var db     = Database.Instance;
                var fleet  = db.LoggedInFleetId;
                var driver = db.LoggedInDriverID;
                var mdid   = db.MobilityDeviceId;
                db.CannedTextMessages = await RestService.Instance.RequestCannedMessagesListAsync(fleet, driver, db.DeviceUniqueId, mdid).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// Replaces the stored freight label barcode formats. Failures are sent to crash reporting
        /// rather than to the RestService log.
        /// </summary>
        private static async Task QueryFSBarcodeFormatsAsync()
        {
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var db      = Database.Instance;
                db.FSBarcodeFormats = await RestService.Instance.RequestFSBarcodeFormatsAsync(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                var extra = CrashesExtra("Database.QueryFSBarcodeFormats");
                Crashes.TrackError(e, extra);
            }
        }

        /// <summary>
        /// Replaces the stored futile reasons list. A failure is logged and leaves the previous
        /// list in place.
        /// </summary>
        private static async Task QueryFutileReasonsAsync()
        {
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var db      = Database.Instance;
                db.FutileReasons = await RestService.Instance.RequestFutileReasonsListAsync(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// Replaces the stored branch dock locations. A failure is logged and leaves the previous
        /// list in place.
        /// </summary>
        private static async Task QueryBranchDockLocationsAsync()
        {
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var db      = Database.Instance;
                db.DockLocations = await RestService.Instance.RequestBranchDockLocationsListAsync(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// Never returns null. A null response and a failed request both become an empty list,
        /// which ShowNextLoginProcessPageAsync treats as "no requirements page".
        /// </summary>
        private static async Task<List<DriverRequirement>> QueryDriverRequirementsAsync()
        {
            try
            {
                var db        = Database.Instance;
                // Uses the driver id when a driver is logged in (id above zero), and the fleet id
                // otherwise.
                var requester = db.LoggedInDriverID > 0 ? db.LoggedInDriverID : db.LoggedInFleetId;
                var list      = await RestService.Instance.GetDriverRequirementsAsync(requester).ConfigureAwait(false);
                return list ?? new List<DriverRequirement>();
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, CrashesExtra("Database.QueryBranchDockLocations"));
                return new List<DriverRequirement>();
            }
        }

        /// <summary>
        /// Replaces the stored delivery codes. A failure is logged and leaves the previous list in
        /// place.
        /// </summary>
        private static async Task QueryDeliveryCodesAsync()
        {
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var db      = Database.Instance;
                db.DeliveryCodes = await RestService.Instance.RequestDeliveryCodesListAsync(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// Replaces the stored notify reasons. A failure is logged and leaves the previous list in
        /// place.
        /// </summary>
        private static async Task QueryNotifyReasonsAsync()
        {
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var db      = Database.Instance;
                db.NotifyReasons = await RestService.Instance.RequestNotifyReasonsListAsync(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// Replaces the stored freight products list. A failure is logged and leaves the previous
        /// list in place.
        /// </summary>
        private static async Task QueryFreightProductsAsync()
        {
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var db      = Database.Instance;
                db.FreightProducts = await RestService.Instance.RequestFreightProductsListAsync(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// Logs the device make, model and OS as a single information entry through the registered
        /// IDevice.
        /// </summary>
        private static void SendDeviceDetails()
        {
            var device = App.ServiceProvider.GetRequiredService<IDevice>();
            RestService.LogInformation($"Device Details - Make: {device.DeviceMake} - Model: {device.DeviceModel} - OS: {device.DeviceOS}");
        }

        /// <summary>
        /// Registers the stored push token with the server. iOS devices use the APNs call and every
        /// other platform uses the GCM call.
        /// </summary>
        private static async Task UpdatePushTokenAsync()
        {
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var rest    = RestService.Instance;
                var success = DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS
                    ? await rest.UpdateApnsTokenAsync(Database.Instance.PushToken).ConfigureAwait(false)
                    : await rest.UpdateGcmTokenAsync(Database.Instance.PushToken).ConfigureAwait(false);

                // The update counts as failed if the last HTTP status was not OK, or if the call
                // reported false; either case is logged together with that status.
                if (rest.LastResponseStatus != System.Net.HttpStatusCode.OK || !success)
                {
                    RestService.LogError(new ArgumentOutOfRangeException("LoginPageViewModel.UpdatePushToken"), $"{GetCallerName()} - LastResponseStatus: {rest.LastResponseStatus}");
                }
            }
            catch (Exception exception)
            {
                RestService.LogError(exception, GetCallerName());
            }
        }

        /// <summary>
        /// Android only: logs a line when the device is not excluded from battery optimisation.
        /// Nothing is shown to the user.
        /// </summary>
        private static void CheckAndroidBatteryOptimisation()
        {
            if (DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.Android)
            {
                return;
            }

            var device = App.ServiceProvider.GetRequiredService<IDevice>();
            if (!device.IsIgnoringBatteryOptimizations)
            {
                RestService.LogInformation("Android Device - Has not been whitelisted from battery optimisations");
            }
        }

        internal static async Task CheckGooglePlayServices()
        {
            if (DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
            {
                var device = App.ServiceProvider.GetRequiredService<IDevice>();
                // A non-blank string describes a Play Services problem. That text is logged and
                // shown to the user as it stands, while blank means there is nothing to report.
                var issue = device.CheckPlayServicesAvailable;
                if (!string.IsNullOrWhiteSpace(issue))
                {
                    RestService.LogDebug($"Android Device - {GetCallerName()} - Setup Error: {issue}");
                    await Application.Current.MainPage.DisplayAlert("Setup Error", issue, "OK");
                }
            }
        }

        /// <summary>
        /// Decides whether the login checklist should be shown. The answer is no when there is no
        /// login runsheet on API 22.21 or later, or when there is no fleet group. Otherwise it is
        /// shown when the group has items or a statement exists, unless this fleet has already
        /// logged in today.
        /// </summary>
        private static bool ShowDriverLoginCheckList()
        {
            var loginCheckListProcessed = false;
            var db = Database.Instance;

            // On servers at API 22.21 or later, a login response with runsheet id 0 skips the
            // checklist entirely.
            if (db.LoginResponse.LoginRunsheetId == 0 && db.CurrentAPIVersionIsAtLeast(Database.APIVersion22_21))
            {
                loginCheckListProcessed = false;
            }
            else if (db.LoggedInFleetGroupId == 0)
            {
                loginCheckListProcessed = false;
            }
            else if (db.DriverCheckListLoginItemsCount(db.LoggedInFleetGroupId) > 0 || !string.IsNullOrWhiteSpace(db.DriverLoginAcceptanceStatement))
            {
                // Even with items to show, a second login from the same fleet on the same day
                // skips the checklist.
                loginCheckListProcessed = !db.FleetAlreadyLoggedInToday; //Check if driver has already signed in today from that fleet
            }

            return loginCheckListProcessed;
        }

        public static FontImageSource GenerateFontImageByGlyph(string glyph, Color color = null, string fontFamily = "IconFont")
        {
            // The font family comes from the application resource with the given key and must be
            // an OnPlatform<string>. A null colour defaults to white.
            return new FontImageSource
            {
                FontFamily = (OnPlatform<string>)Application.Current.Resources[fontFamily],
                Glyph      = glyph,
                Color      = color == null ? Colors.White : color
            };
        }

        public static void DisplayActivityIndicator()
        {
            ShowHideActivityIndicator(true);
        }

        public static void HideActivityIndicator()
        {
            ShowHideActivityIndicator(false);
        }

        /// <summary>
        /// Prefers the dedicated activity-indicator flag when the current page's view model has
        /// one, and falls back to IsBusy on BaseViewModel. Any other binding context is left alone.
        /// </summary>
        private static void ShowHideActivityIndicator(bool show)
        {
            var currentPage = App.GetCurrentPage();
            var currentContext = currentPage.BindingContext;

            if (currentContext is IViewModelHasActivityIndicator activityViewModel)
            {
                activityViewModel.ShowActivityIndicator = show;
            }
            else if (currentContext is BaseViewModel baseViewModel)
            {
                baseViewModel.IsBusy = show;
            }
        }

        /// <summary>
        /// Gets the hardware scanner.
        /// Calls the InitialiseAsync on the hardware scanner.
        /// </summary>
        /// <param name="context">An Android Activity Context.</param>
        public static async Task<bool> GetHardwareScannerAsync(object context)
        {
            // get the hardware scanner only if we haven't found one yet
            if (_hardwareScanner is null)
            {
                // The scanner is resolved and initialised only while none is cached, so later
                // calls reuse the first working instance.
                try
                {
                    _hardwareScanner = App.ServiceProvider.GetRequiredService<IHardwareScanner>();

                    // Initialisation errors are swallowed on purpose; the finally block below
                    // decides from IsScannerWorking whether to keep the scanner.
                    await _hardwareScanner.InitialiseAsync(context);
                }
                catch (Exception) { }
                finally
                {
                    // A scanner that failed to resolve, or that is not working, is dropped, and
                    // the app falls back to the camera. The next call will then try again from
                    // scratch.
                    if (_hardwareScanner is null || !_hardwareScanner.IsScannerWorking)
                    {
                        DisposeHardwareScanner(fallBackToCamera: true);
                    }
                }
            }

            // True only when a working scanner is now cached.
            return _hardwareScanner is not null;
        }

        public static void DisposeHardwareScanner(bool fallBackToCamera = false)
        {
            _hardwareScanner?.Dispose();

            // Clearing the cache lets GetHardwareScannerAsync try again. The scanner type is then
            // recorded as None for a camera fallback, or as NotSet otherwise.
            _hardwareScanner = null;

            // disable hardware scanner
            Database.Instance.ScannerType = fallBackToCamera ? Database.HardwareScannerType.None : Database.HardwareScannerType.NotSet;
        }

        /// <summary>
        /// Both flags read false when no scanner is cached.
        /// </summary>
        public static bool IsHardwareScannerWorking => _hardwareScanner?.IsScannerWorking ?? false;
        public static bool IsHardwareScannerReady   => _hardwareScanner?.IsScannerReady ?? false;

        public static void CheckIfHardwareScannerIsFunctional()
        {
            // Any stored type above None means hardware is expected. If the scanner has stopped
            // working, it is dropped and the app falls back to the camera.
            if (Database.Instance.ScannerType > Database.HardwareScannerType.None && !IsHardwareScannerWorking)
            {
                DisposeHardwareScanner(fallBackToCamera: true);
            }
        }

        /// <summary>
        /// Nothing happens unless the user's scanner type is hardware. When the scanner is not
        /// ready, a single ScannerReady registration waits for it and then calls this method again.
        /// When it is ready, the optional result handler is registered and the scanner is enabled.
        /// Registrations on StrongReferenceMessenger keep the page alive until
        /// DisableHardwareScannerAsync removes them.
        /// </summary>
        public static async Task EnableHardwareScannerAsync(IScanningPage page, Action<HardwareScanningResult> hardwareScanningResultHandler = null, bool onlyScanQRCodes = false)
        {
            // only interact with hardware scanner only if the user is using hardware for scanning
            if (Database.Instance.ScannerType > Database.HardwareScannerType.None)
            {
                // continue if the scanner is already ready (i.e. already enabled)
                var scannerReady = IsHardwareScannerReady;

                // If a ScannerReady registration is already waiting, a scanner that is still not
                // ready leaves this call doing nothing.
                if (!scannerReady && !_subscribedToScannerReady)
                {
                    // if the scanner isnt ready, we need to know when it IS ready so we can enable it
                    StrongReferenceMessenger.Default.Register<IScanningPage, HardwareScannerReady, string>(page, "ScannerReady", async (_, ready) =>
                                                                                                                               {
                                                                                                                                   // remove token from messenger
                                                                                                                                   StrongReferenceMessenger.Default.Unregister<HardwareScannerReady, string>(_, "ScannerReady");
                                                                                                                                   // The flag is cleared as soon as the message
                                                                                                                                   // arrives, so a later disable does not try to
                                                                                                                                   // unregister again.
                                                                                                                                   _subscribedToScannerReady = false;

                                                                                                                                   // keep a record of the connected hardware type
                                                                                                                                   Database.Instance.ScannerType = ready.ScannerType;

                                                                                                                                   // now the hardware is ready, enable the scanner (recursion on this line... yikes!)
                                                                                                                                   await EnableHardwareScannerAsync(_, hardwareScanningResultHandler, onlyScanQRCodes);
                                                                                                                               });
                    // Set after registering, so that only one page at a time waits for the ready
                    // message.
                    _subscribedToScannerReady = true;
                }
                else if (scannerReady)
                {
                    // assign a callback handler if it has been set
                    if (hardwareScanningResultHandler is { })
                    {
                        // Results are delivered to the handler through the messenger under the
                        // "ScannerResult" token for this page.
                        StrongReferenceMessenger.Default.Register<IScanningPage, HardwareScanningResult, string>(page, "ScannerResult", (_, result) => hardwareScanningResultHandler(result));
                    }
                    // With onlyScanQRCodes set, the scanner is limited to QR codes.
                    await _hardwareScanner.EnableScannerAsync(onlyScanQRCodes);
                }
            }
        }

        /// <summary>
        /// Undoes EnableHardwareScannerAsync for a page. The ready registration is removed only if
        /// one is pending; the result registration is always removed. The scanner itself is
        /// disabled when one is cached.
        /// </summary>
        public static async Task DisableHardwareScannerAsync(IScanningPage page)
        {
            if (_subscribedToScannerReady)
            {
                StrongReferenceMessenger.Default.Unregister<HardwareScannerReady, string>(page, "ScannerReady");
                _subscribedToScannerReady = false;
            }

            StrongReferenceMessenger.Default.Unregister<HardwareScanningResult, string>(page, "ScannerResult");

            if (_hardwareScanner is not null)
            {
                await _hardwareScanner.DisableScannerAsync();
            }
        }

        public static async Task ScanWithCameraAsync(Func<string, Task> handleScannerResultAsync, string title = "Scan Barcode", bool scanQRCodesOnly = false)
        {
            try
            {
                var continueWithCamera = true;

                // when a hardware scanner is available, ask if the driver wants to use the hardware scanner, but only ask once, until camera or hardware is unavailable
                if (Database.Instance.ScannerType > Database.HardwareScannerType.ZXing && !Database.Instance.HardwareScannerAcknowledged)
                {
                    // Types above ZXing are physical scanners. The driver is asked once whether to
                    // keep using the camera: "Continue" returns true and "Cancel" returns false,
                    // which ends the call without opening the camera.
                    continueWithCamera = await Application.Current.MainPage.DisplayAlert(
                                                                                         $"{Database.Instance.ScannerType} Hardware Detected",
                                                                                         $"You can use the hardware triggers located on your device to scan barcodes or Continue to use the Camera",
                                                                                         "Continue",
                                                                                         "Cancel");

                    // Recorded whichever button was chosen, so the question is not asked again.
                    Database.Instance.HardwareScannerAcknowledged = true;
                }

                if (continueWithCamera)
                {
                    // Get camera perms
                    var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                    // Permission is requested only when it is not already granted. A refusal leads
                    // to the "Camera Denied" alert instead of the scanner page.
                    if (cameraStatus != PermissionStatus.Granted)
                    {
                        cameraStatus = await Permissions.RequestAsync<Permissions.Camera>();
                    }

                    if (cameraStatus == PermissionStatus.Granted)
                    {
                        // Only the barcode's DisplayValue is passed to the caller's handler.
                        await CameraScannerPage.ScanBarcodeAsync(title, async r => await handleScannerResultAsync(r.DisplayValue), scanQRCodesOnly);
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Camera Denied", "To use camera functionality, camera permissions must be granted.", "OK");
                    }
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }
        }

        /// <summary>
        /// True for exactly 20 characters beginning with "00". A 20-character value starting "00"
        /// passes, while an 18-character one or one starting "01" does not.
        /// </summary>
        public static bool IsSSCCBarcode(string barcode)
        {
            return barcode.Length == _SSCC_BARCODE_LENGTH && barcode.StartsWith("00");
        }

        /// <summary>
        /// Matches a scan to one of the selected jobs and records it. LPN matches are tried first;
        /// otherwise the barcode is parsed as a freight label and checked against the jobs. A match
        /// adds the barcode to the group for its consignment number. No match, or a parse failure,
        /// only logs or alerts.
        /// </summary>
        public static void ParseScan(string scannedBarcode, List<AllocatedJob> selectedJobs, ObservableCollection<GroupedBarcodeModel> listOfBarcodes)
        {
            try
            {
                // The selected jobs are stored in Database before matching starts.
                Database.Instance.SelectedJobs = selectedJobs;

                if (listOfBarcodes == null)
                {
                    // A null list is replaced by a local collection so that AddBarcodeToGroups
                    // always has a target.
                    listOfBarcodes = new ObservableCollection<GroupedBarcodeModel>();
                }

                // A job matches when the scan equals one of its linked LPNs, an in-memory
                // detail-line LPN on one of its lines, or an in-memory LPN listed under its
                // consignment number. The first job in list order wins.
                var resultJob = selectedJobs.FirstOrDefault(job => job.LinkedLPNS.Any(lpn => BarcodesMatch(scannedBarcode, lpn.Barcode)) ||

                                                                   Database.Instance.MemStore_DetailLineLPNs.Any(lpn => _detailLineLPNSearch(job, lpn, scannedBarcode)) ||

                                                                   Database.Instance.MemStore_LPNs.Any(lpn => _lpnSearch(job, lpn, scannedBarcode)));

                if (resultJob is { })
                {
                    // LPN scans carry no item count, so the remaining-items text stays empty.
                    var consignmentNo = UpdateScanLPNMessage(resultJob, scannedBarcode);
                    var remainingItems = string.Empty;

                    AddBarcodeToGroups(listOfBarcodes, scannedBarcode, consignmentNo, remainingItems);
                }
                else
                {
                    // Parsing the label can throw BarcodeFormatException, which is caught and
                    // logged below without going to crash reporting.
                    var label = new FreightLabel(scannedBarcode);
                    RestService.LogInformation($"Driver Scan - CN:[{label.ConsignmentNumber}] - Item:'{label.ItemNumber}'");

                    resultJob = ValidateScannedBarcode(label, selectedJobs);
                    if (resultJob is { })
                    {
                        var consignmentNo = UpdateScanDataMessage(resultJob, label);
                        // The remaining-items text is built from the label's item number and total
                        // items.
                        var remainingItems = BarcodeModel.GetRemainingItemsText(label.ItemNumber, label.TotalItems);

                        AddBarcodeToGroups(listOfBarcodes, scannedBarcode, consignmentNo, remainingItems);
                    }
                }
            }
            catch (BarcodeFormatException e)
            {
                // A format error is expected for unreadable labels, so it is only logged. Every
                // other exception is also sent to crash reporting.
                RestService.LogError(e, GetCallerName());
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
                Crashes.TrackError(e, CrashesExtra("HelperFunctions.ParseScan"));
            }
        }

        private static void AddBarcodeToGroups(ObservableCollection<GroupedBarcodeModel> listOfBarcodes, string scannedBarcode, string consignmentNo, string remainingItems)
        {
            // Groups are keyed by consignment number, which is stored in the group's JobNo.
            var group = listOfBarcodes.FirstOrDefault(i => i.JobNo == consignmentNo);
            if (group is { })
            {
                // A barcode already in this group is not added again; the driver is told on the UI
                // thread instead. The same barcode under a different consignment group is not
                // detected here.
                if (group.Any(bm => bm.Code == scannedBarcode))
                {
                    Application.Current.Dispatcher.Dispatch(async () =>
                                                            {
                                                                await Application.Current.MainPage.DisplayAlert("Already Scanned Barcode", "This barcode has already been scanned." + Environment.NewLine + "You can tap the barcode to delete it.", "OK");
                                                            });
                    return;
                }

                group.Add(new BarcodeModel(scannedBarcode, remainingItems));
            }
            else
            {
                // A consignment seen for the first time gets a new group containing this one
                // barcode.
                listOfBarcodes.Add(new GroupedBarcodeModel(consignmentNo, [new BarcodeModel(scannedBarcode, remainingItems)]));
            }
        }

        /// <summary>
        /// Finds the job a parsed label belongs to. SSCC labels are first mapped to a consignment
        /// number through in-memory LPNs. A single unlinked pickup may accept the label outright or
        /// reject it, and the remaining cases search child consignments and then job numbers. Any
        /// failure to match raises an alert and returns null.
        /// </summary>
        private static AllocatedJob ValidateScannedBarcode(FreightLabel label, List<AllocatedJob> selectedJobs)
        {
            // for SSCC barcodes, we can say that the consignment number matches if the barcode matches an LPN, or the scanned number matches the consignment number
            if (IsSSCCBarcode(label.Barcode) && label.ConsignmentNumber == label.Barcode)
            {
                // In-memory LPN groups are searched first and then detail-line LPNs; the Number of
                // the first match becomes the label's consignment number.
                var lpn = Database.Instance.MemStore_LPNs.FirstOrDefault(lpn => lpn.LPNs.Any(s => BarcodesMatch(s, label.Barcode)))?.Number;
                if (string.IsNullOrWhiteSpace(lpn))
                {
                    lpn = Database.Instance.MemStore_DetailLineLPNs.FirstOrDefault(lpn => BarcodesMatch(lpn.Barcode, label.Barcode))?.Number;
                }

                if (!string.IsNullOrWhiteSpace(lpn))
                {
                    label.UpdateConsignmentNumber(lpn);
                }
            }

            AllocatedJob resultJob = null;
            var proceedWithValidation = true;

            // The special pickup rules apply only when exactly one job is selected.
            if (selectedJobs.Count is 1)
            {
                // if its a pickup with a delivery leg registered, its ok that the barcode doesnt match the job number, barcodes will be verified in the next step
                if (string.IsNullOrWhiteSpace(selectedJobs[0].ChildConsignmentNos) && selectedJobs[0].PickupOrDelivery == AllocationType.Pickup)
                {
                    // A pickup with no receiver name takes any label, even one whose consignment
                    // does not match.
                    if (selectedJobs[0].Receiver is null || string.IsNullOrWhiteSpace(selectedJobs[0].Receiver.Name))
                    {
                        resultJob = selectedJobs[0];
                    }
                    else
                    {
                        // If scans are already recorded under this pickup's job number, the label
                        // must belong to that same consignment; a different one is rejected with
                        // an alert.
                        var c = Database.Instance.MemStore_Barcodes.FirstOrDefault(c => c.ConNumber == selectedJobs[0].JobNo);
                        if (c is { } && c.ConNumber != label.ConsignmentNumber)
                        {
                            Application.Current.Dispatcher.Dispatch(async () =>
                                                                    {
                                                                        await Application.Current.MainPage.DisplayAlert("Invalid Barcode", "Pickup has a Receiver and can only contain barcodes from one linked Consignment.", "OK");
                                                                    });
                            // A rejection skips the searches below, so resultJob stays null.
                            proceedWithValidation = false;
                        }
                    }
                }
            }

            if (proceedWithValidation && resultJob is null)
            {
                // ChildConsignmentNos is a single string, so this is a substring test for the
                // label's consignment number. The exact JobNo comparison is tried only when it
                // fails.
                resultJob = selectedJobs.FirstOrDefault(i => i.ChildConsignmentNos.Contains(label.ConsignmentNumber));
                if (resultJob is null)
                {
                    resultJob = selectedJobs.FirstOrDefault(i => i.JobNo == label.ConsignmentNumber);
                }
            }

            // Null here covers both a rejection above and a label that matched no job.
            if (resultJob is null)
            {
                Application.Current.Dispatcher.Dispatch(async () =>
                                                        {
                                                            await Application.Current.MainPage.DisplayAlert("Invalid Barcode", "The scanned barcode is not and cannot be linked to any of the selected jobs", "OK");
                                                        });
            }

            return resultJob;
        }

        /// <summary>
        /// Compares ordinally and ignores case, so "abc123" matches "ABC123".
        /// </summary>
        private static bool BarcodesMatch(string scannedBarcode, string foundBarcode)
        {
            return scannedBarcode.Equals(foundBarcode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records an LPN scan against an in-memory consignment entry and returns that entry's
        /// consignment number, which becomes the group key in ParseScan.
        /// </summary>
        private static string UpdateScanLPNMessage(AllocatedJob resultJob, string barcode)
        {
            string fsConNumber;
            if (resultJob.PickupOrDelivery == AllocationType.Pickup)
            {
                // Pickups look up which consignment the LPN belongs to.
                fsConNumber = FindConsignmentNumberForBarcode(resultJob, barcode);
            }
            else
            {
                // For non-pickup jobs, the scanned barcode itself is used as the consignment
                // number.
                fsConNumber = barcode;
            }

            // An entry is reused when one already exists for this consignment number; otherwise
            // one is created with the job's id, type and job number and added to the in-memory
            // store.
            var fsCons = Database.Instance.MemStore_Barcodes.Where(c => c.ConNumber == fsConNumber).FirstOrDefault();
            if (fsCons is null)
            {
                fsCons = new FSCons
                {
                    ConID        = resultJob.ConsignmentID,
                    ConNumber    = fsConNumber,
                    Type         = resultJob.PickupOrDelivery,
                    AddedFromJob = resultJob.JobNo
                };

                Database.Instance.MemStore_Barcodes.Add(fsCons);
            }

            // This duplicate check is exact and case-sensitive, and a repeat scan of the same
            // barcode adds no second item.
            if (!fsCons.ScannedItems.Any(scanEvent => scanEvent.Barcode == barcode))
            {
                // LPN scans use the fixed item number -999 in place of a label item number. The
                // scan time is the local clock with Kind set to Unspecified.
                fsCons.ScannedItems.Add(new FSItem
                {
                    Item     = -999,
                    Barcode  = barcode,
                    ScanDate = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified)
                });
            }

            return fsCons.ConNumber;
        }

        private static string UpdateScanDataMessage(AllocatedJob resultJob, FreightLabel label)
        {
            // The entry is found or created by the label's consignment number, with the same reuse
            // rule as UpdateScanLPNMessage.
            var fsCons = Database.Instance.MemStore_Barcodes.Where(c => c.ConNumber == label.ConsignmentNumber).FirstOrDefault();
            if (fsCons is null)
            {
                // A positive label total is used as given, and -1 is kept as -1. Anything else
                // takes the job's item quantity: a label total of 5 gives 5, while 0 on a job of 3
                // items gives 3. The total is set only when the entry is first created.
                fsCons = new FSCons
                {
                    ConID        = resultJob.ConsignmentID,
                    ConNumber    = label.ConsignmentNumber,
                    Type         = resultJob.PickupOrDelivery,
                    AddedFromJob = resultJob.JobNo,
                    TotalItems   =  label.TotalItems > 0 ? label.TotalItems : label.TotalItems == -1 ? -1 : resultJob.TotalItemQuantity
                };

                Database.Instance.MemStore_Barcodes.Add(fsCons);
            }

            // The label's item number is stored with the barcode, unless that barcode is already
            // on the entry.
            if (!fsCons.ScannedItems.Any(scanEvent => scanEvent.Barcode == label.Barcode))
            {
                fsCons.ScannedItems.Add(new FSItem
                {
                    Item     = label.ItemNumber,
                    Barcode  = label.Barcode,
                    ScanDate = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified)
                });
            }

            return fsCons.ConNumber;
        }

        /// <summary>
        /// Looks for the barcode's consignment number in four places, in order: a linked LPN's
        /// detail line, an in-memory detail-line LPN, an in-memory LPN group, and finally the job's
        /// own consignment number.
        /// </summary>
        private static string FindConsignmentNumberForBarcode(AllocatedJob job, string scannedBarcode)
        {
            var linkedLPN = job.LinkedLPNS.FirstOrDefault(lpn => BarcodesMatch(scannedBarcode, lpn.Barcode));
            // The detail line is matched first on its picked-from id, which gives the picked-from
            // consignment; failing that, it is matched on its own line id.
            if (linkedLPN?.ConsignmentDetailID is { })
            {
                var detailLine = job.JobDetailLines.FirstOrDefault(dl => dl.PickedFromDetailLineID == linkedLPN.ConsignmentDetailID.Value);
                if (detailLine is { })
                {
                    return detailLine.PickedFromConsignmentNo;
                }

                // A linked LPN that matches no detail line falls through to the in-memory
                // searches.
                detailLine = job.JobDetailLines.FirstOrDefault(dl => dl.LineId == linkedLPN.ConsignmentDetailID.Value);
                if (detailLine is { })
                {
                    return detailLine.ConsignmentNo;
                }
            }

            // The two in-memory searches reuse the predicates that ParseScan uses to find the job.
            var l = Database.Instance.MemStore_DetailLineLPNs.FirstOrDefault(lpn => _detailLineLPNSearch.Invoke(job, lpn, scannedBarcode));
            if (l is { })
            {
                return l.Number;
            }

            var lpn2 = Database.Instance.MemStore_LPNs.FirstOrDefault(lpn => _lpnSearch.Invoke(job, lpn, scannedBarcode));
            if (lpn2 is { })
            {
                return lpn2.Number;
            }

            // Used when the barcode was not found anywhere else, so a pickup scan always yields a
            // consignment number.
            return job.ConsignmentNo;
        }

        /// <summary>
        /// True when the LPN sits on one of the job's detail lines (matched by line id) and its
        /// barcode matches the scan.
        /// </summary>
        private static readonly Func<AllocatedJob, DTDetailLineLPN, string, bool> _detailLineLPNSearch = (job, lpn, scannedBarcode) =>
                                                                                                         job.JobDetailLines.Any(dl => dl.LineId == lpn.ConsignmentDetailLineId) &&
                                                                                                         BarcodesMatch(scannedBarcode, lpn.Barcode);

        /// <summary>
        /// True when the LPN group's number is the job's consignment number and any barcode in the
        /// group matches the scan.
        /// </summary>
        private static readonly Func<AllocatedJob, LPNCons, string, bool> _lpnSearch = (job, lpn, scannedBarcode) =>
                                                                                       lpn.Number == job.ConsignmentNo &&
                                                                                       lpn.LPNs.Any(barcode => BarcodesMatch(scannedBarcode, barcode));

        /// <summary>
        /// Fetches the branch geofences and adds them as new geofences. A failure is sent to crash
        /// reporting and leaves the stored geofences as they were.
        /// </summary>
        private static async Task SynchroniseDepotGeofencesAsync()
        {
            try
            {
                var message = RestService.GeneratePUDMessageBody();
                var geofences = await RestService.Instance.SynchroniseBranchGeofencesAsync(message)
                                                 .ConfigureAwait(false);

                // add the new (updated) geofences
                Database.Instance.AddBranchGeofences(geofences, areNewGeofences: true);
            }
            catch (Exception e)
            {
                var extra = CrashesExtra("HelperFunctions.SynchroniseDepotGeofences");
                Crashes.TrackError(e, extra);
            }
        }

        /// <summary>
        /// The compiler fills caller with the calling member's name, so a call from
        /// QueryFutileReasonsAsync returns "QueryFutileReasonsAsync". An explicit argument is
        /// returned unchanged.
        /// </summary>
        public static string GetCallerName([CallerMemberName] string caller = null)
        {
            return caller;
        }

        /// <summary>
        /// Joins the two names with a dot, for example "HelperFunctions.ParseScan".
        /// </summary>
        public static string GetCallerNameWithClass(string className, [CallerMemberName] string caller = null)
        {
            return className + "." + caller;
        }

        /// <summary>
        /// Captures a photo and sends
        /// </summary>
        /// <param name="consignmentId">The consignment ID of the selected job. Cannot be selected job's ID if selected job is RTD (ID = -1)</param>
        /// <returns>True if success</returns>
        public static async Task<bool> CaptureJobPhotoAsync(int consignmentId, bool podImage = false)
        {
            // An empty string means the capture was cancelled or failed.
            var encodedImage = await CapturePhotoAsync();
            var photoCaptured = !string.IsNullOrEmpty(encodedImage);
            if (photoCaptured)
            {
                var cId = GetConsignmentIdFromSelectedJob(consignmentId);
                // POD images are sent only while JobActionController is in use. At any other time
                // the photo is captured, nothing is queued, and the method still returns true.
                if (podImage)
                {
                    if (JobActionController.Instance.InUse)
                    {
                        await RestService.EnqueueConsignmentPODImageMessageAsync(cId, encodedImage).ConfigureAwait(false);
                    }
                }
                else
                {
                    await RestService.EnqueueConsignmentImageMessageAsync(cId, encodedImage).ConfigureAwait(false);
                }
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Capture Photo", "No photo captured", "OK");
            }

            // The result reports only whether a photo was captured, not whether it was queued.
            return photoCaptured;
        }

        private static int GetConsignmentIdFromSelectedJob(int consignmentId)
        {
            var comsSelectedJob = Database.Instance.JobByConsignmentId(consignmentId);
            // For a direct job in its delivery phase, the image goes to the delivery consignment
            // when one is set; otherwise it goes to the job's own consignment.
            return comsSelectedJob.AllocationType == AllocationType.DirectJob && comsSelectedJob.PickupOrDelivery == AllocationType.Delivery && comsSelectedJob.DeliveryConsignmentID.HasValue
                ? comsSelectedJob.DeliveryConsignmentID.Value 
                : comsSelectedJob.ConsignmentID;
        }

        /// <summary>
        /// Capture the photo, compresses the image and converts to B64 encoded string
        /// </summary>
        /// <returns>Compressed and B64 encoded string of image</returns>
        public static async Task<string> CapturePhotoAsync()
        {
            // Returns an empty string when the driver cancels, because MediaPicker then returns
            // null and nothing is encoded.
            var encodedImage = string.Empty;
            try
            {
                // The photo is compressed to 720 pixels wide and encoded as a Base64 string by the
                // registered IImageHandler. Only a failure, not a cancellation, shows an alert.
                var photo = await MediaPicker.CapturePhotoAsync();
                if (photo is { })
                {
                    var imageHandler = App.ServiceProvider.GetRequiredService<IImageHandler>();
                    using (var stream = await photo.OpenReadAsync())
                    {
                        // compresses image before encoding
                        encodedImage = imageHandler.CompressImageToString(stream, width: 720);
                    }
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
                await Application.Current.MainPage.DisplayAlert("Capture Photo", "An error occurred processing the photo", "OK");
            }

            return encodedImage;
        }

        /// <summary>
        /// Capture the photo and compresses the image
        /// </summary>
        /// <returns>Compressed image bytes</returns>
        public static async Task<byte[]> CapturePhotoAsBytesAsync()
        {
            // The byte-array version of CapturePhotoAsync, with the same 720-pixel compression. A
            // cancellation or failure returns an empty array, never null.
            var encodedImage = Array.Empty<byte>();
            try
            {
                var photo = await MediaPicker.CapturePhotoAsync();
                if (photo is { })
                {
                    var imageHandler = App.ServiceProvider.GetRequiredService<IImageHandler>();
                    using (var stream = await photo.OpenReadAsync())
                    {
                        encodedImage = imageHandler.CompressImageToArray(stream, width: 720);
                    }
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
                await Application.Current.MainPage.DisplayAlert("Capture Photo", "An error occurred processing the photo", "OK");
            }

            return encodedImage;
        }

        /// <summary>
        /// Lists the cached .jpg photos under the given relative folder. A missing folder or an
        /// error gives an empty collection, never null.
        /// </summary>
        internal static IReadOnlyCollection<IMultiplePhotoPlaceholder> GetPhotos(string relativePath)
        {
            IReadOnlyCollection<IMultiplePhotoPlaceholder> photos = null;
            try
            {
                var parentDirectory = Path.Combine(FileSystem.Current.CacheDirectory, _TEMP_PHOTO_FOLDER, relativePath);
                if (Directory.Exists(parentDirectory))
                {
                    photos = Directory.GetFiles(parentDirectory, $"*{_TEMP_PHOTO_EXTENSION}").Select(file => new UIPhoto(file)).ToList();
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, GetCallerName());
            }

            return photos ?? Array.Empty<IMultiplePhotoPlaceholder>();
        }

        internal static async Task<string> SavePhotoAsync(byte[] imageArray, string relativePath, string fileName)
        {
            var filePath = string.Empty;
            try
            {
                // Creates the photos folder and then the relative subfolder, so that the file can
                // be written even on first use.
                var tempPhotoFolder  = Path.Combine(FileSystem.Current.CacheDirectory, _TEMP_PHOTO_FOLDER);
                if (!Directory.Exists(tempPhotoFolder))
                {
                    Directory.CreateDirectory(tempPhotoFolder);
                }

                filePath = Path.Combine(tempPhotoFolder, relativePath);
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                // The extension is forced to .jpg, so "signature.png" is saved as "signature.jpg"
                // and "signature" as "signature.jpg". An existing file with that name is
                // overwritten.
                filePath = Path.Combine(filePath, Path.ChangeExtension(fileName, _TEMP_PHOTO_EXTENSION));
                using (var newFileStream = File.Create(filePath))
                {
                    await newFileStream.WriteAsync(imageArray);
                    newFileStream.Close();
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, "Saving Photo");
            }

            return filePath;
        }

        /// <summary>
        /// Reads a cached photo, encodes it as Base64 and queues it as a POD or an ordinary
        /// consignment image.
        /// </summary>
        internal static async Task<bool> SendJobPhotoAsync(int consignmentId, UIPhoto capturedPhoto, bool isPod)
        {
            try
            {
                // A missing file or an empty file sends nothing, yet the method still returns
                // true. Only an exception returns false.
                if (File.Exists(capturedPhoto.FilePath))
                {
                    var imageArray = await File.ReadAllBytesAsync(capturedPhoto.FilePath).ConfigureAwait(false);
                    if (imageArray.Length > 0)
                    {
                        var encodedImage = Convert.ToBase64String(imageArray);
                        var cId = GetConsignmentIdFromSelectedJob(consignmentId);
                        if (isPod)
                        {
                            await RestService.EnqueueConsignmentPODImageMessageAsync(cId, encodedImage).ConfigureAwait(false);
                        }
                        else
                        {
                            await RestService.EnqueueConsignmentImageMessageAsync(cId, encodedImage).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, $"Sending Photo {capturedPhoto.FilePath}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the relative photo folder and everything in it. A missing folder is ignored and
        /// errors are only logged.
        /// </summary>
        internal static void DeletePhotoDirectory(string relativePath)
        {
            var parentDirectory = Path.Combine(FileSystem.Current.CacheDirectory, _TEMP_PHOTO_FOLDER, relativePath);
            try
            {
                if (Directory.Exists(parentDirectory))
                {
                    Directory.Delete(parentDirectory, true);
                }
            }
            catch (Exception e)
            {
                RestService.LogError(e, $"Delete Photo Directory {parentDirectory}");
            }
        }

        /// <summary>
        /// Parses a version string, falling back to App.VersionZero when it cannot be parsed. For
        /// example, "2.5.1" gives 2.5.1, while "abc", "" or null gives VersionZero.
        /// </summary>
        public static Version ValidateVersion(string version)
        {
            if (!Version.TryParse(version, out var appVersion))
            {
                appVersion = App.VersionZero;
            }
            return appVersion;
        }

        /// <summary>
        /// Reads a text file bundled in the app package. Any failure is tracked together with the
        /// file name and calling member, and an empty string is returned.
        /// </summary>
        public static async Task<string> ReadTextFileAsync(string filename, [CallerMemberName] string calledFrom = null)
        {
            try
            {
                using var fileStream = await FileSystem.Current.OpenAppPackageFileAsync(filename);
                using var reader = new StreamReader(fileStream);
                return await reader.ReadToEndAsync();
            }
            catch (Exception e)
            {
                var extra = CrashesExtra("HelperFunctions.ReadTextFileAsync");
                extra.Add(nameof(filename),  filename);
                extra.Add(nameof(calledFrom),  calledFrom);
                Crashes.TrackError(e,extra); 
                
                return string.Empty;
            }
        }
    }
}
