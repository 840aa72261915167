/*
 * Drives the arrive, futile, notify, driver-message and complete actions for one or more selected
 * consignments, and sends the results through RestService queues. The selection is held as a list
 * of consignment IDs, with a job list that is cached and loaded on demand. Completion runs as a
 * numbered sequence of steps. ShowNextCompletionPageAsync advances _currentPage and runs that
 * step's check. A step that pushes a page stops the loop, and the sequence resumes when
 * ShowNextCompletionPageAsync is called again, optionally after one of the Set…CurrentPage methods
 * has repositioned it. The last step, CompleteSelectedJobLegsAsync, builds one LegStatusUpdate per
 * job from the data gathered in Database's in-memory stores and then clears those stores. A nested
 * dictionary separately tracks which custom photo requirements have been met per consignment, leg
 * and photo set.
 */
namespace WelveRio.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BarcodeScanning;
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Messages;
using WelveRio.SQLiteEx;
using WelveRio.UIClasses;
using WelveRio.Views;
using Obdero.Contracts.Frontend.DriverCustomPhotoRequirements.GetDriverCustomPhotoRequirements;
using Obdero.WebAPI.DTO.WelveRio;
using VELVATRO.DTO;

/// <summary>
/// This class handles the Leg Complete, Futile and Notify actions for multiple
/// selected jobs.  Also supports the old single select options (Complete, Futile, Notify).
/// </summary>
public partial class JobActionController
{
    /// <summary>
    /// Steps of the completion sequence, in the order they are prompted.
    /// ShowNextCompletionPageAsync moves forward with ++, so the numeric order of 1 to 11 is the
    /// running order, and a step's value must stay one above the step before it.
    /// </summary>
    private enum PageCompletion
    {
        /// <summary>
        /// Starting value set by StartLegCompletionAsync, so the first increment lands on
        /// CheckTemperatureRedings.
        /// </summary>
        None = 0,
        CheckTemperatureRedings = 1,
        CollectCash = 2,
        CustomPhotoRequirements = 3,
        ScanBarcodes = 4,
        CaptureMeterReadings = 5,
        DeliveryCompletionOptions = 6,
        DeliveryCodes = 7,
        SignatureName = 8,
        Signature = 9,
        PODPrompt = 10,
        /// <summary>
        /// Last step the loop runs; any value above it ends the sequence.
        /// </summary>
        Finished = 11,
        /// <summary>
        /// Values 100 and 101 lie beyond Finished, so the increment loop stops before ever
        /// selecting them; only a direct assignment could set them.
        /// </summary>
        MarkJobArrived = 100,
        MarkJobCompleted = 101
    }

    /// <summary>
    /// Build number compared with Database.ApiVersion.Build in SendDriverJobMessagesAsync. At or
    /// above it, one message covering all selected consignments is enqueued; below it, one message
    /// is enqueued per consignment.
    /// </summary>
    private static int _multiJobMessageApiVersion = 6946;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Cache behind SelectedAllocatedJobs; null means the list is rebuilt from SelectedJobIds on
    /// the next read.
    /// </summary>
    private List<AllocatedJob> _selectedAllocatedJobs;
    /// <summary>
    /// Step of the completion sequence that last ran; it is incremented before each step is
    /// handled.
    /// </summary>
    private PageCompletion _currentPage;
    /// <summary>
    /// Loop flag for ShowNextCompletionPageAsync. Steps set it false after pushing a page or when
    /// the user declines, and the temperature check sets it to the user's Yes/No answer.
    /// </summary>
    private bool _checkNextActivity;
    /// <summary>
    /// Leg types for which custom photo requirements can apply; any other leg type never needs
    /// custom photos.
    /// </summary>
    private readonly LegType[] _normalLegs = new[] { LegType.Pickup, LegType.Delivery };
    /// <summary>
    /// Map from (consignment, leg) to photo set number (starting at 1), then to requirement Id,
    /// then to whether that requirement is satisfied.
    /// </summary>
    private readonly Dictionary<CustomPhotoRequirementStatusKey, Dictionary<int, Dictionary<int, bool>>> _customPhotoRequirementStatus = new();

    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed controller.
    /// </summary>
    public static JobActionController Instance { get; private set; }

    /// <summary>
    /// Jobs matching SelectedJobIds, loaded once per selection and then reused until one of the
    /// Add…/Clear methods replaces the selection.
    /// </summary>
    public List<AllocatedJob> SelectedAllocatedJobs
    {
        get
        {
            // The cache is null after AddSelectedIds, AddSelectedId or ClearSelectedJobs, and
            // after construction.
            if (_selectedAllocatedJobs == null)
            {
                Database Database = Database.Instance;

                // We must convert to a list, because Database jobs chagne
                // at completion time.
                _selectedAllocatedJobs = new();
                // One Database lookup per ID, in the order of SelectedJobIds.
                foreach (int jobId in SelectedJobIds)
                    _selectedAllocatedJobs.Add(Database.JobByConsignmentId(jobId));             
            }

            return _selectedAllocatedJobs;
        }
    }

    public DBFutileReason SelectedDeliveryCode { get; set; }

    public List<int> SelectedJobIds { get; } = [];

    public JobActionController(IServiceProvider serviceProvider)
    {
        Instance = this;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Replaces the selection with the given jobs and keeps that same list as the cache, so no
    /// Database lookup is made later.
    /// </summary>
    public void AddSelectedJobs(List<AllocatedJob> jobs)
    {
        SelectedJobIds.Clear();
        SelectedJobIds.AddRange(jobs.Select(f => f.ConsignmentID).ToList());
        _selectedAllocatedJobs = jobs;
    }

    /// <summary>
    /// Replaces the selection with bare IDs and drops the cache, so the next read of
    /// SelectedAllocatedJobs loads the jobs from Database.
    /// </summary>
    public void AddSelectedIds(List<int> consignmentIds)
    {
        SelectedJobIds.Clear();
        SelectedJobIds.AddRange(consignmentIds);
        _selectedAllocatedJobs = null;
    }

    /// <summary>
    /// Same as AddSelectedIds but for a single consignment; any earlier selection is discarded.
    /// </summary>
    public void AddSelectedId(int consignmentId)
    {
        SelectedJobIds.Clear();
        SelectedJobIds.Add(consignmentId);
        _selectedAllocatedJobs = null;
    }

    /// <summary>
    /// Empties both the IDs and the cached jobs, which makes InUse false.
    /// </summary>
    public void ClearSelectedJobs()
    {
        SelectedJobIds.Clear();
        _selectedAllocatedJobs = null;
    }

    /// <summary>
    /// Checks for any selected jobs
    /// </summary>
    public bool InUse => SelectedJobIds.Any();     

    /// <summary>
    /// Checks whether any of the selected jobs / legs can be futile'd.
    /// ReturnOption is currently only set for receiver legs.  If there is a return leg,
    /// it cannot be futile until it's arrived.
    /// </summary>
    public bool FutileAvailable =>
        SelectedAllocatedJobs.Any(job =>
        {
            // Only the current leg matters here; the leg type is discarded. With an empty
            // selection, FutileAvailable is false.
            HelperFunctions.CurrentLegAndType(job, out JobSenderReceiver currentLeg, out var _);

            // A null current leg gives a null comparison result, so that job counts as not
            // futile-able. A leg that is already a return leg has a ReturnOption other than
            // NoReturn and is also excluded.
            return currentLeg?.ReturnOption == FutileReason.ReturnOptions.NoReturn;
        });

    /// <summary>
    /// Returns false only for a cross-dock delivery whose CompletionStatus is numerically below
    /// Completed__Pick_Up; every other job passes. The check relies on the numeric order of
    /// UpdateStatusType values.
    /// </summary>
    private bool XDockPUPLegIsCompleted(AllocatedJob XDockDELLeg)
    {
        // If it's an XDock delivery then the PUP leg MUST be completed first (IE it can't be Arrived)
        if (XDockDELLeg.PickupOrDelivery == AllocationType.Delivery && XDockDELLeg.AllocationType == AllocationType.XD_Delivery)
        {
            if (XDockDELLeg.CompletionStatus >= (int)UpdateStatusType.Completed__Pick_Up) return true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Arrives the current leg of all selected jobs
    /// </summary>
    public async Task ArriveSelectedJobLegsAsync()
    {
        // One GPS position is read up front and shared by every leg update sent in this call.
        Database Database = Database.Instance;
        var pos = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false);
        // Job numbers of blocked cross-dock deliveries, one per line, shown to the user after the
        // loop.
        var unCompletedXDockPUPLegs = "";

        foreach (var selectedJob in SelectedAllocatedJobs)
        {
            // The leg type is not used here. A leg that is missing or already arrived is skipped
            // without any message.
            HelperFunctions.CurrentLegAndType(selectedJob, out JobSenderReceiver currentLeg, out LegType legType);
            if (!XDockPUPLegIsCompleted(selectedJob))
            {
                unCompletedXDockPUPLegs += selectedJob.JobNo + "\n";
            }
            else if (currentLeg != null && !currentLeg.IsArrived)
            {
                bool isPickup = selectedJob.PickupOrDelivery == AllocationType.Pickup;
                var updateType = isPickup ? UpdateStatusType.Arrived__Pick_Up : UpdateStatusType.Arrived__Delivery;
                // Marked arrived locally before the update is queued, so the second check on the
                // same leg skips it.
                currentLeg.IsArrived = true;
                // EventTime copies the local clock's ticks with the kind set to Unspecified. Fleet
                // code and fleet ID use the commence-trip linehaul values when they are set, and
                // fall back to the logged-in fleet otherwise.
                LegStatusUpdate legStatus = new LegStatusUpdate
                {
                    ConsignmentID = selectedJob.ConsignmentID,
                    Status = (int)updateType,
                    EventTime = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    Position = pos,
                    FleetCode = Database.CommenceTripLinehaulFleetCode ?? Database.LoggedInFleetCode,
                    DeviceId = Database.DeviceUniqueId,
                    DriverId = Database.LoggedInDriverID,
                    FleetId = Database.CommenceTripLinehaulFleetId ?? Database.LoggedInFleetId,
                    MobilityDeviceId = Database.MobilityDeviceId,
                    LegNumber = currentLeg.LegNumber,
                    SRName = currentLeg.Name
                };

                RestService.EnqueueUpdateLegStatusMessage(selectedJob, legStatus);
                // The local status is updated after queuing so that screens reading
                // CompletionStatus see the arrival.
                selectedJob.CompletionStatus = (int)updateType;
            }
        }

        // GPS is awaited with ConfigureAwait(false), so the alert and navigation are dispatched
        // back to the UI thread. This method returns before they finish.
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            if (!string.IsNullOrEmpty(unCompletedXDockPUPLegs))
            {
                await Application.Current.MainPage.DisplayAlert("Multi Select Arrive", "Cannot arrive the following deliveries as the Pickup leg has not been completed:\n\n" + unCompletedXDockPUPLegs, "OK");
            }

            await App.NavigationPopAsync();
        });
    }

    /// <summary>
    /// Returns a list of notify reasons of all available types for the selected jobs
    /// </summary>
    public List<DBNotifyReason> AvailableNotifyReasons
    {
        // Adds each reason list at most once and stops early when both are in. For example, jobs
        // [Pickup, Pickup, Delivery] give pickup reasons followed by delivery reasons; with a
        // delivery first, delivery reasons come first. An empty selection gives an empty list.
        get
        {
            List<DBNotifyReason> notifyReasons = [];
            Database Database = Database.Instance;
            bool pickupReadsAdded = false, deliveryReadsAdded = false;

            foreach (var job in SelectedAllocatedJobs)
            {
                bool isPickup = job.PickupOrDelivery == AllocationType.Pickup;

                if (isPickup && !pickupReadsAdded)
                {
                    notifyReasons.AddRange(Database.PickupNotifyReasons);
                    pickupReadsAdded = true;
                }
                else if (!isPickup && !deliveryReadsAdded)
                {
                    notifyReasons.AddRange(Database.DeliveryNotifyReasons);
                    deliveryReadsAdded = true;
                }

                if (pickupReadsAdded && deliveryReadsAdded)
                    break;
            }

            return notifyReasons;
        }
    }
    /// <summary>
    /// Sends a notify reason to all jobs currently being worked on
    /// </summary>
    /// <param name="reason"></param>
    public void SendMultiNotifyReason(string reason)
    {
        // A single queued message carries every selected ID with the same reason text.
        RestService.EnqueueMultiConsignmentNotifyMessagae(SelectedJobIds, reason);
    }

    /// <summary>
    /// Futiles the current leg of all selected jobs
    /// </summary>
    public async Task FutileSelectedJobLegsAsync(DBFutileReason reason)
    {
        Database Database = Database.Instance;
        // One position is shared by every futile message in this call.
        var pos = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false);
        var unCompletedXDockPUPLegs = "";

        foreach (var selectedJob in SelectedAllocatedJobs)
        {
            // As in the arrive path, a blocked cross-dock delivery is only reported and gets no
            // message.
            HelperFunctions.CurrentLegAndType(selectedJob, out JobSenderReceiver currentLeg, out LegType legType);

            if (!XDockPUPLegIsCompleted(selectedJob))
            {
                unCompletedXDockPUPLegs += selectedJob.JobNo + "\n";
            }
            else if (currentLeg != null && !currentLeg.IsCompleted && currentLeg.ReturnOption == FutileReason.ReturnOptions.NoReturn)
            {
                bool isPickup = selectedJob.PickupOrDelivery == AllocationType.Pickup;

                // The futile message is queued before the local changes, in both the return-leg
                // branch and the removal branch.
                RestService.EnqueueConsignmentFutileMessage(selectedJob.ConsignmentID, reason.Code, reason.DeliveryCodeId, 
                    selectedJob.PickupOrDelivery, pos);

                // A delivery futiled with a return option keeps the job and gets an extra receiver
                // leg. Pickups, and deliveries futiled with NoReturn, go to the else branch and
                // are removed.
                if (!isPickup && reason.ReturnOption != (int)FutileReason.ReturnOptions.NoReturn)
                {
                    if (selectedJob.ReceiverLegs == null)
                        selectedJob.ReceiverLegs = new List<JobSenderReceiver>();

                    JobSenderReceiver returnLeg = null;

                    // Return to Sender
                    if (reason.ReturnOption == (int)FutileReason.ReturnOptions.ReturnToSender)
                        returnLeg = selectedJob.Sender.Copy();
                    // Return to Depot
                    else
                    {
                        returnLeg = new JobSenderReceiver();
                        returnLeg.Name = Database.DepotName;
                    }

                    returnLeg.ReturnOption = (FutileReason.ReturnOptions)reason.ReturnOption;
                    // The new leg is numbered after the main receiver and any earlier return legs.
                    // For example, receiver leg 2 with no return legs gives 3, and with one
                    // existing return leg gives 4.
                    returnLeg.LegNumber = selectedJob.Receiver.LegNumber + selectedJob.ReceiverLegs.Count + 1;
                    returnLeg.IsArrived = false;
                    returnLeg.IsCompleted = false;
                    selectedJob.ReceiverLegs.Add(returnLeg);

                    // Every detail line carries the delivery code and return option. These are the
                    // fields CreateReturnLeg later looks for when it decides whether a return leg
                    // is needed.
                    foreach (var jdl in selectedJob.JobDetailLines)
                    {
                        jdl.deliveryCodeId = reason.DeliveryCodeId;
                        jdl.ReturnOption = (FutileReason.ReturnOptions)reason.ReturnOption;
                    }

                    // Closes the futiled delivery leg, leaving the new return leg as the open leg
                    // on the job.
                    currentLeg.IsCompleted = true;
                }
                else
                {// only remove from local database when it's a delivery leg
                    Database.RemoveAllocatedJob(selectedJob);
                    // Clears the separately stored selected job ID so it no longer points at the
                    // removed job.
                    Database.SelectedJobId = -1; // Don't count the removed job any more
                }
            }
        }

        // Runs on the UI thread after all messages are queued. It reports blocked cross-dock jobs,
        // refreshes the job lists and returns to the root page.
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            if (!string.IsNullOrEmpty(unCompletedXDockPUPLegs))
            {
                await Application.Current.MainPage.DisplayAlert("Multi Select Futile", "Cannot futile the following deliveries as the Pickup leg has not been completed:\n\n" + unCompletedXDockPUPLegs, "OK");
            }

            // Notify the jobs in memory that they need to reload
            App.NotifyAllocatedJobsChanged();
            App.SetAllocatedJobsTabbedPage();
            await App.NavigationPopToRootAsync();
        });
    }

    /// <summary>
    /// Controller for the CompleteSelectedJobLegsAsync method.
    /// 
    /// Shows the following pages until and ends with CompleteSelectedJobLegsAsync:
    ///     - ScanBarcodePage
    ///     - CaptureMeterReadingsAsync
    ///     - DeliveryCompletionOptions
    ///     - SigneeNameAsync
    ///     - ConsignmentSignatureAsync
    ///     - ConfirmPODAsync
    ///     
    /// Can be assigned external page stack control with setter methods if a page
    /// in the stack has been accessed outside this function.
    /// </summary>
    public async Task StartLegCompletionAsync()
    {
        // Restarts the sequence from the beginning. Completion options from an earlier run are
        // cleared so they are not sent with these jobs.
        _currentPage = PageCompletion.None;
        Database.Instance.CompletionOptions = null;

        await ShowNextCompletionPageAsync();
    }

    /// <summary>
    /// Replaces any earlier selection with this single consignment before starting.
    /// </summary>
    public async Task StartLegCompletionAsync(int jobId)
    {
        AddSelectedId(jobId);
        await StartLegCompletionAsync();
    }

    /// <summary>
    /// The setters below let a page opened outside the sequence reposition it. The next
    /// ShowNextCompletionPageAsync call then resumes at the step after the one set. For example,
    /// after SetSigneeCurrentPage the next call runs Signature.
    /// </summary>
    internal void SetCompletionOptionsCurrentPage() => _currentPage = PageCompletion.DeliveryCompletionOptions;

    internal void SetCustomPhotoRequirementsCurrentPage() => _currentPage = PageCompletion.CustomPhotoRequirements;

    internal void SetScanBarcodesCurrentPage() => _currentPage = PageCompletion.ScanBarcodes;

    internal void SetCaptureMeterReadingsCurrentPage() => _currentPage = PageCompletion.CaptureMeterReadings;

    internal void SetDeliveryCodeCurrentPage() => _currentPage = PageCompletion.DeliveryCodes;

    internal void SetSigneeCurrentPage() => _currentPage = PageCompletion.SignatureName;

    /// <summary>
    /// At PODPrompt or later, the photo handlers from CheckPODRequiredAsync may still be
    /// registered. They are removed so that a repeat POD step can register them again, since the
    /// messenger does not accept a second registration of the same recipient for one message type.
    /// </summary>
    internal void SetSignatureCurrentPage()
    {
        if (_currentPage >= PageCompletion.PODPrompt)
        {
            UnregisterMultiplePhotoMessages();
        }
        _currentPage = PageCompletion.Signature;
    }

    /// <summary>
    /// Removes both photo handlers registered by SubscribeNextMultiplePhotoMessages.
    /// </summary>
    private void UnregisterMultiplePhotoMessages()
    {
        StrongReferenceMessenger.Default.Unregister<SinglePhotoCaptured>(this);
        StrongReferenceMessenger.Default.Unregister<MultiplePhotosDoneMessage>(this);
    }

    /// <summary>
    /// Steps that need no page, or that only show an alert and get a Yes, leave the flag true, so
    /// the loop goes straight on to the next step. The loop ends when a page is pushed, the user
    /// declines, Finished has run, or the enum is passed.
    /// </summary>
    public async Task ShowNextCompletionPageAsync()
    {
        try
        {
            Database Database = Database.Instance;

            // Set true on every entry, so a flag cleared in an earlier run does not stop this one.
            _checkNextActivity = true;
            while (_checkNextActivity)
            {
                // Move to the next completion prompt
                _currentPage++;

                // Once beyond the end of ther enum, finish page stack control
                if (_currentPage > PageCompletion.Finished)
                {
                    _checkNextActivity = false;
                    break;
                }

                // If selected job list contains SX legs, skip whole process and just complete the job(s)
                if (SelectedAllocatedJobs.Any(job => job.AgentHeldToDepot && job.PickupOrDelivery == AllocationType.Delivery))
                {
                    _currentPage = PageCompletion.Finished;
                }

                // Handle the prompts for completion data
                switch (_currentPage)
                {
                    case PageCompletion.CheckTemperatureRedings:
                        await CheckForLPNsMissingProductReadingsAsync(Database);
                        break;
                    case PageCompletion.CollectCash:
                        await PromptToCollectCashAsync(Database);
                        break;
                    case PageCompletion.CustomPhotoRequirements:
                        await CheckForCustomPhotoRequirementsAsync(Database);
                        break;
                    case PageCompletion.ScanBarcodes:
                        // Barcode scanning is prompted only when both SmartSCAN and the scanning
                        // prompt are enabled; otherwise the step is skipped.
                        if (Database.SmartSCANEnabled && Database.PromptForBarcodeScanning)
                        {
                            var nextPage = _serviceProvider.GetRequiredService<ScanBarcodePage>();
                            nextPage.Initialise(true);

                            await App.NavigationPushAsync(nextPage);

                            _checkNextActivity = false;
                        }
                        break;
                    case PageCompletion.CaptureMeterReadings:
                        if (Database.PromptForMeterReading)
                        {
                            // Jobs with a null or empty RequestedProductReadings list do not cause
                            // the meter reading page to open.
                            if (SelectedAllocatedJobs.Any(job => job.RequestedProductReadings?.Any() == true))
                            {
                                await App.NavigationPushAsync(new CaptureMeterReadingsPage(true));
                                _checkNextActivity = false;
                            }
                        }
                        break;
                    case PageCompletion.DeliveryCompletionOptions:
                        if (Database.LoginResponse.ShowDeliveryCompletionOptions)
                        {
                            // Only prompt for completion options if there is a selected job with a delivery leg
                            if (SelectedAllocatedJobs.Any(job => job.PickupOrDelivery == AllocationType.Delivery))
                            {
                                // Cleared again so the options page starts with no previous
                                // choice.
                                Database.CompletionOptions = null;
                                await App.NavigationPushAsync(new CompletionOptionsPage());
                                _checkNextActivity = false;
                            }
                        }
                        break;
                    case PageCompletion.DeliveryCodes:
                        // Delivery codes are checked only when the server API is at least
                        // APIVersion21_19; older servers skip this step.
                        if (Database.CurrentAPIVersionIsAtLeast(Database.APIVersion21_19))
                        {
                            await CheckDeliveryCodeRequiredAsync(Database);
                        }
                        break;
                    case PageCompletion.SignatureName:
                        await CheckSignatureRequiredAsync(Database);
                        break;
                    case PageCompletion.Signature:
                        // Reached either by the loop or after SetSigneeCurrentPage, and always
                        // pushes the signature page for all selected IDs.
                        await App.NavigationPushAsync(new ConsignmentSignaturePage(SelectedJobIds));
                        _checkNextActivity = false;
                        break;
                    case PageCompletion.PODPrompt:
                        await CheckPODRequiredAsync(Database);
                        break;
                    case PageCompletion.Finished:
                        // Sends the completion messages for every selected job and ends the
                        // sequence.
                        await CompleteSelectedJobLegsAsync(Database);
                        _checkNextActivity = false;
                        break;
                    default:
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged under the caller's name and not rethrown, so the sequence simply
            // stops at the failing step.
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    /// <summary>
    /// Warns when lines that need temperature readings lack LPNs, or when their LPNs lack readings.
    /// A Yes keeps the sequence going and a No stops it. Nothing is shown if no selected line needs
    /// readings.
    /// </summary>
    private async Task CheckForLPNsMissingProductReadingsAsync(Database Database)
    {
        string warningMessage = null;

        // One entry per detail line needing a reading. LineId prefers PickedFromDetailLineID, so
        // picked lines match the LPNs and readings of their source line.
        var jobsRequiringReadings = SelectedAllocatedJobs
            .SelectMany(j => j.JobDetailLines.Where(dl => dl.TemperatureReadingRequired)
                .Select(dl => (ConsignmentId: dl.ConsignmentID, AddedFromSplitId: dl.AddedFromSplitID, LineId: dl.PickedFromDetailLineID ?? dl.LineId, Qty: dl.Qty)))
            .ToList();

        if (jobsRequiringReadings.Any())
        {
            // If any jobs that require temperature readings don't have any LPNs
            if (jobsRequiringReadings.Any(dl => (decimal)Database.MemStore_DetailLineLPNs
                .Where(lpn => lpn.ConsignmentDetailLineId == dl.LineId)
                // If we have the same barcode in the detail lines AND the js, we take whichever count is highest as these should be the same LPNs
                .Select(lpn => lpn.Barcode).Union(SelectedAllocatedJobs.SelectMany(j => j.LinkedLPNS)
                    .Where(lpn => lpn.ConsignmentDetailID == dl.LineId && (!lpn.AddedFromSplitID.HasValue || lpn.AddedFromSplitID == dl.AddedFromSplitId))
                    .Select(lpn => lpn.Barcode))
                .Count() < dl.Qty))
            {
                warningMessage = "Some detail lines that require temperature readings are missing LPNs.";
            }
            else
            {
                // Lets each LPN's line be traced back to its consignment for the reading lookup.
                var consignmentDetailLineIds = jobsRequiringReadings
                    .ToDictionary(dl => dl.LineId, dl => dl.ConsignmentId);

                // Pairs of (line, barcode) from both sources; Union drops pairs that appear in
                // both.
                var consignmentDetailLineLPNs = Database.MemStore_DetailLineLPNs
                    .Where(lpn => lpn.ConsignmentDetailLineId.HasValue && consignmentDetailLineIds.Keys.Contains(lpn.ConsignmentDetailLineId.Value))
                    .Select(lpn => (ConsignmentDetailLineId: lpn.ConsignmentDetailLineId.Value, LpnBarcode: lpn.Barcode))
                    .Union(SelectedAllocatedJobs.SelectMany(j => j.LinkedLPNS).Where(lpn => lpn.ConsignmentDetailID.HasValue && consignmentDetailLineIds.Keys.Contains(lpn.ConsignmentDetailID.Value))
                        .Select(lpn => (ConsignmentDetailLineId: lpn.ConsignmentDetailID.Value, LpnBarcode: lpn.Barcode))).ToList();

                // Keeps track of how many unique LPNs in each consignment we have collected product readings for
                var detailLineLpnsWithProductReadingCount = consignmentDetailLineLPNs
                    .GroupBy(lpn => lpn.ConsignmentDetailLineId).ToDictionary(grp => grp.Key, grp => grp
                    .Count(lpn => { var consignmentID = consignmentDetailLineIds[lpn.ConsignmentDetailLineId]; return Database.MemStore_ProductReadings.Any(pr =>
                        pr.ConsignmentID == consignmentID
                        && pr.Barcode.Equals(lpn.LpnBarcode, StringComparison.OrdinalIgnoreCase))
                    || SelectedAllocatedJobs.Any(j => j.ConsignmentID == consignmentID && j.RequestedProductReadings != null && j.RequestedProductReadings.Any(pr => pr.ConsignmentID == consignmentID
                        && pr.Barcode.Equals(lpn.LpnBarcode, StringComparison.OrdinalIgnoreCase)));
                    }));

                // If there are any jobs with LPNs missing required temperature readings
                if (jobsRequiringReadings.Any(dl => detailLineLpnsWithProductReadingCount[dl.LineId] < dl.Qty))
                {
                    warningMessage = "Some LPNs are missing required temperature readings.";
                }
            }

            if (!string.IsNullOrWhiteSpace(warningMessage))
            {
                // Adds the confirmation question, worded for one job or several.
                warningMessage += Environment.NewLine + Environment.NewLine + $"Are you sure you want to Complete {(SelectedAllocatedJobs.Count > 1 ? "these jobs" : "this job?")}";

                // Give option to cancel completion sequence on production reading warnings
                _checkNextActivity = await Application.Current.MainPage.DisplayAlert(
                    "Missing Temperature Readings",
                    warningMessage,
                    "Yes",
                    "No");
            }
        }
    }

    /// <summary>
    /// Adds up cash to collect over uncompleted current legs. Pickups count when the payment type
    /// is collect-from-sender. Deliveries count when it is collect-from-receiver and the leg is not
    /// a return leg. For example, 12.50 plus 7.50 prompts "Have you collected $20.00".
    /// </summary>
    private async Task PromptToCollectCashAsync(Database Database)
    {
        decimal CashToCollect = 0;

        foreach (var selectedJob in SelectedAllocatedJobs)
        {
            HelperFunctions.CurrentLegAndType(selectedJob, out JobSenderReceiver currentLeg, out LegType legType);
            // Jobs with no current leg, or with a completed one, add nothing. So do jobs without a
            // payment type.
            if (currentLeg != null && !currentLeg.IsCompleted)
            {
                if (selectedJob.PaymentType.HasValue)
                {
                    if (selectedJob.PickupOrDelivery == AllocationType.Pickup)
                    {
                        if (selectedJob.PaymentType.Value == CNPaymentType.CollectFromSender)
                        {
                            CashToCollect += selectedJob.CashToCollect;
                            continue;
                        }
                    }

                    if (selectedJob.PickupOrDelivery == AllocationType.Delivery)
                    {
                        if (selectedJob.PaymentType.Value == CNPaymentType.CollectFromReceiver
                            && currentLeg.ReturnOption == FutileReason.ReturnOptions.NoReturn)
                        {
                            CashToCollect += selectedJob.CashToCollect;
                        }
                    }
                }
            }
        }

        // A zero total skips the prompt and the sequence continues. A No answer stops the
        // sequence.
        if (CashToCollect > 0)
        {
            if (!await Application.Current.MainPage.DisplayAlert("Collect Cash", $"Have you collected ${CashToCollect:F2}", "Yes", "No"))
                _checkNextActivity = false;
        }
    }

    /// <summary>
    /// Runs only when some selected delivery needs a code, and in that case always stops the loop.
    /// If several debtors use custom codes, only an alert is shown and no page is pushed, so the
    /// sequence ends there.
    /// </summary>
    public async Task CheckDeliveryCodeRequiredAsync(Database Database)
    {
        if (Database.AnyDeliveriesRequireCodes(SelectedJobIds))
        {
            if (Database.MultipleDebtorsWithCustomDeliveryCodes(SelectedJobIds))
            {
                await Application.Current.MainPage.DisplayAlert("Multi Select Complete", $"Cannot complete multiple deliveries when one of the debtors uses custom Delivery Codes.", "OK");
            }
            else
            {
                await App.NavigationPushAsync(new DeliveryCodesPage());
            }
            _checkNextActivity = false;
        }
    }

    private async Task CheckForCustomPhotoRequirementsAsync(Database Database)
    {
        // All three conditions must hold: the feature is enabled, at least one requirement is
        // defined, and at least one selected job needs photos for its current leg.
        if (Database.CustomPhotoRequirementsEnabled && Database.CustomPhotoRequirements.Count > 0 && SelectedAllocatedJobs.Any(JobRequiresCustomPhotos))
        {
            await App.NavigationPushAsync(new CustomPhotoRequirementsPage());
            _checkNextActivity = false;
        }
    }

    private bool JobRequiresCustomPhotos(AllocatedJob job)
    {
        // A job with the setting Off or NotRequired, or with no detail lines, never needs custom photos
        // (the page walks only jobs above NotRequired).
        if (job.CustomPhotoRequirementSetting <= CustomPhotoRequirements.NotRequired || job.JobDetailLines.Count <= 0)
        {
            return false;
        }

        // Only the leg type is needed. The lambda reads as (Pickup and OnPickup) or (Delivery and
        // OnDelivery), because && binds tighter than ||.
        HelperFunctions.CurrentLegAndType(job, out JobSenderReceiver _, out var legType);
        return _normalLegs.Contains(legType) && Database.Instance.CustomPhotoRequirements.Any(cpr => 
            legType == LegType.Pickup && cpr.OnPickup || legType == LegType.Delivery && cpr.OnDelivery);
    }

    /// <summary>
    /// A name and signature are needed if any uncompleted current leg belongs to a delivery or a
    /// job requiring POP, or if pickup signatures are always captured. The search stops at the
    /// first such job.
    /// </summary>
    private async Task CheckSignatureRequiredAsync(Database Database)
    {
        var signatureRequired = false;

        foreach (var selectedJob in SelectedAllocatedJobs)
        {
            HelperFunctions.CurrentLegAndType(selectedJob, out JobSenderReceiver currentLeg, out var _);
            if (currentLeg != null && !currentLeg.IsCompleted)
            {
                if (selectedJob.PickupOrDelivery == AllocationType.Delivery || selectedJob.RequiresPOP || Database.AlwaysCapturePickupSignature)
                {
                    signatureRequired = true;
                    break;
                }
            }
        }

        // Try to capture signature
        if (signatureRequired)
        {
            await App.NavigationPushAsync(new SigneeNamePage());
            _checkNextActivity = false;
        }
        else
        {
            // ...or skip to POD image
            _currentPage++;
        }
    }

    private async Task CheckPODRequiredAsync(Database Database)
    {
        // Ask to capture images only for a single selected jobs for delivery legs
        if (Database.PromptForPODImage && SelectedAllocatedJobs.Count == 1)
        {
            var selectedJob = SelectedAllocatedJobs.First();
            if (selectedJob.PickupOrDelivery == AllocationType.Delivery)
            {
                bool takePhoto = true;

                // When capture is forced, the driver is told and must go on to the photo page.
                // Otherwise a No answer leaves the flag true and the loop completes the job.
                if (Database.ForcePhotoCaptureOnDelivery)
                {
                    await Application.Current.MainPage.DisplayAlert("POD Image Required", "Please take at least one clear photo of the signed delivery paperwork", "OK");
                }
                else
                {
                    takePhoto = await Application.Current.MainPage.DisplayAlert("POD Image", "Do you want to take any photos for proof of delivery?", "Yes", "No");
                }

                if (takePhoto)
                {
                    var folder = "POD Images";
                    var relativePath = Path.Combine("POD", selectedJob.JobNo);
                    // Photos go under "POD/<JobNo>" in the "POD Images" folder. The page gets 1
                    // when capture is forced and 0 otherwise.
                    var nextPage = new MultiplePhotoPage(folder, relativePath, Database.ForcePhotoCaptureOnDelivery ? 1 : 0);
                    // Registered before the page is pushed so that no message from the page is
                    // missed.
                    SubscribeNextMultiplePhotoMessages();

                    await App.NavigationPushAsync(nextPage);

                    _checkNextActivity = false;
                }
            }
        }
    }

    /// <summary>
    /// Strong references keep these handlers alive until UnregisterMultiplePhotoMessages runs,
    /// either in OnMultiplePhotosDone or in SetSignatureCurrentPage.
    /// </summary>
    private void SubscribeNextMultiplePhotoMessages()
    {
        StrongReferenceMessenger.Default.Register<SinglePhotoCaptured>(this, async (r, m) => await OnSinglePhotoCapturedAsync(m));
        StrongReferenceMessenger.Default.Register<MultiplePhotosDoneMessage>(this, async (r, m) => await OnMultiplePhotosDone(m));
    }

    private async Task OnSinglePhotoCapturedAsync(SinglePhotoCaptured message)
    {
        if (message.CapturedPhoto != null)
        {
            // The POD step runs only for a single selected job, so the first ID is that job.
            await HelperFunctions.SendJobPhotoAsync(SelectedJobIds.First(), message.CapturedPhoto, true);
        }
    }

    private async Task OnMultiplePhotosDone(MultiplePhotosDoneMessage message)
    {
        // App never gets the SinglePhotoCapture event for multiple photos, so we can unregister it
        UnregisterMultiplePhotoMessages();
        
        // Local photo files are deleted once the photo page reports it is done.
        HelperFunctions.DeletePhotoDirectory(message.RelativePath);

        // Resumes from PODPrompt, so the next increment reaches Finished and the job is completed.
        await ShowNextCompletionPageAsync();
    }

    /// <summary>
    /// Sends the API Complete message (and Receiver or Sender again for Return To Sender Futiles)
    /// </summary>
    /// <param name="Database"></param>
    /// <param name="updateLegAsCompleted"></param>
    /// <returns></returns>
    public async Task CompleteSelectedJobLegsAsync(Database Database, Action<JobSenderReceiver> updateLegAsCompleted = null)
    {
        // One position is read and shared by every leg update in this call.
        var pos = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false);
        var unCompletedXDockPUPLegs = "";

        foreach (var selectedJob in SelectedAllocatedJobs)
        {
            // The leg type is not used. Blocked cross-dock deliveries are collected for the alert,
            // and legs that are missing or already complete are skipped silently.
            HelperFunctions.CurrentLegAndType(selectedJob, out JobSenderReceiver currentLeg, out LegType legType);

            // Don't allow XDock delivery to be completed until it's PUP leg is completed first.
            if (!XDockPUPLegIsCompleted(selectedJob))
            {
                unCompletedXDockPUPLegs += selectedJob.JobNo + "\n";
            }
            else if (currentLeg != null && !currentLeg.IsCompleted)
            {
                bool isPickup = selectedJob.PickupOrDelivery == AllocationType.Pickup;

                // DO NOT REMOVE Arrived on a Complete message UNLESS you test that LT Despatches are not bypassing the
                // arrived status, in turn breaking the POD status.
                currentLeg.IsCompleted = true;
                var updateType = isPickup ? UpdateStatusType.Completed__Pick_Up : UpdateStatusType.Completed__Delivery;

                // Carries the signature, signee name, completion options and delivery code
                // gathered by earlier steps. The delivery code fields are null when no code was
                // selected.
                LegStatusUpdate legStatus = new LegStatusUpdate
                {
                    ConsignmentID = selectedJob.ConsignmentID,
                    Status = (int)updateType,
                    EventTime = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    Position = pos,
                    FleetCode = Database.CommenceTripLinehaulFleetCode ?? Database.LoggedInFleetCode,
                    DeviceId = Database.DeviceUniqueId,
                    DriverId = Database.LoggedInDriverID,
                    FleetId = Database.CommenceTripLinehaulFleetId ?? Database.LoggedInFleetId,
                    MobilityDeviceId = Database.MobilityDeviceId,
                    Signature = Database.Base64Signature,
                    SignedByName = Database.SigneeName,
                    LegNumber = currentLeg.LegNumber,
                    CompletionOptions = Database.CompletionOptions,
                    SRName = currentLeg.Name,
                    SelectedDelCodeID = SelectedDeliveryCode?.DeliveryCodeId,
                    SelectedDelCode = SelectedDeliveryCode?.Code,
                };

                // Starts empty so that each LPN source below can be added in turn.
                legStatus.LinkedLPNS = [];
                legStatus.ProductReadingValues = UpdateRequestedProductReadings(selectedJob);

                // If it's a PICKUP and Freight LPN's are enabled...
                if (isPickup && Database.FreightLPNPrefixList.Any())
                {
                    // Move all the LPN's linked to it's detail lines into the legStatus Linked LPN's
                    var linkedLPNs = Database.MemStore_DetailLineLPNs.Where(x => !x.ConsignmentDetailLineId.HasValue && x.Number == selectedJob.JobNo && !x.SentViaAPI);

                    legStatus.LinkedLPNS.AddRange(linkedLPNs.Select(lpn => new LPNCons
                    {
                        AddedFromJob = lpn.AddedFromJob,
                        AddedFromSplitID = lpn.AddedFromSplitId,
                        ConsignmentDetailLineID = lpn.ConsignmentDetailLineId,
                        IsPrimary = lpn.IsPrimary,
                        Number = lpn.Number,
                        PalletNumber = lpn.PalletNumber,
                        LPNs = new List<string>() { lpn.Barcode }
                    }));

                    // LPNs sent at pickup are also kept on the job, under the delivery consignment
                    // ID when there is one.
                    selectedJob.LinkedLPNS.AddRange(linkedLPNs.Select(lpn => new VELVATRO.DTO.WelveRio.DTConsignmentBarcodedPackages()
                    {
                        AddedFromSplitID = lpn.AddedFromSplitId,
                        Barcode = lpn.Barcode,
                        ConsignmentDetailID = lpn.ConsignmentDetailLineId,
                        ConsignmentID = selectedJob.DeliveryConsignmentID ?? selectedJob.ConsignmentID,
                        PalletNumber = lpn.PalletNumber
                    }));

                    // Removes every LPN without a detail line for this job number, whether or not
                    // it was flagged as sent.
                    Database.MemStore_DetailLineLPNs.RemoveAll(x => !x.ConsignmentDetailLineId.HasValue && x.Number == selectedJob.JobNo);

                    // Materialised before RemoveAll, so the LPNs added to the message are kept.
                    var linkedLPNsStart = Database.MemStore_LPNs.Where(c => c.AddedFromJob == selectedJob.JobNo).ToList();
                    if (linkedLPNsStart.Count() > 0)
                    {
                        legStatus.LinkedLPNS.AddRange(linkedLPNsStart);
                        Database.MemStore_LPNs.RemoveAll(c => c.AddedFromJob == selectedJob.JobNo);
                    }

                }

                // Only upload detail line LPNs at DELIVERY OR PICKUP (NOT on a notify)
                legStatus.LinkedLPNS.AddRange(Database.MemStore_DetailLineLPNs.Where(x => x.ConsignmentDetailLineId.HasValue && (x.Number == selectedJob.JobNo || selectedJob.ChildConsignmentNos.Contains(x.Number)) && !x.SentViaAPI)
                    .Select(lpn => new LPNCons
                    {
                        AddedFromJob = lpn.AddedFromJob,
                        AddedFromSplitID = lpn.AddedFromSplitId,
                        ConsignmentDetailLineID = lpn.ConsignmentDetailLineId,
                        IsPrimary = lpn.IsPrimary,
                        Number = lpn.Number,
                        PalletNumber = lpn.PalletNumber,
                        LPNs = new List<string>() { lpn.Barcode }
                    }));

                if (Database.CaptureFridgeTemps)
                {
                    if (currentLeg.FridgeTemp != null)
                    {
                        legStatus.FridgeTemp = currentLeg.FridgeTemp;
                    }
                }

                // Add any detail line temperature readings
                var lineTemps = selectedJob.JobDetailLines.Where(f => f.MinTempProbe != 0 || f.MaxTempProbe != 0).ToList();
                if (lineTemps.Any())
                {
                    legStatus.LineTemps = new List<DetialLineTemp>();
                    foreach (var lineTemp in lineTemps)
                    {
                        var dlt = new DetialLineTemp { PickedFromDetailLineID = lineTemp.PickedFromDetailLineID, PickedFromConsignmentID = lineTemp.PickedFromConsignmentID, LineId = lineTemp.LineId, FromTempValue = lineTemp.MinTempProbe, ToTempValue = lineTemp.MaxTempProbe };
                        legStatus.LineTemps.Add(dlt);
                        lineTemp.MaxTempProbe = 0;
                        lineTemp.MinTempProbe = 0;
                    }
                }

                // Add detail line Freight Product data, remove DLFP from WelveRio DB
                legStatus.DetailLineFreightProducts = new List<DetailLineFreightProduct>();
                // Entries with a null FreightProductID are not sent, but RemoveAll below still
                // drops them from the store along with the rest of this job's entries.
                legStatus.DetailLineFreightProducts.AddRange(Database.MemStore_DLFP
                    .Where(fp => fp.FreightProductID != null && fp.JobNo == selectedJob.JobNo)); // Don't upload one with a null FreightProductId
                Database.MemStore_DLFP.RemoveAll(fp => fp.JobNo == selectedJob.JobNo);

                // Add any SenderReceiverPalletBalances (carton or pallet count) to the update leg status, remove from MemStore
                // This can be sent for either sender or receivers on either pickup or delivery legs, so check for SRID        
                var srpbs = Database.MemStore_SenderReceiverPalletBalances.Where(srpb => srpb.SenderReceiverID == selectedJob.Sender?.SenderReceiverID
                    || srpb.SenderReceiverID == selectedJob.Receiver?.SenderReceiverID)
                    .ToList();

                if (srpbs.Any())
                {
                    // Only send the balances that have a value
                    legStatus.SenderReceiverPalletBalances = srpbs.Where(srpb => srpb.ChepBalance != null || srpb.LoscamBalance != null);
                    Database.MemStore_SenderReceiverPalletBalances.RemoveAll(srpb => srpb.SenderReceiverID == selectedJob.Sender?.SenderReceiverID
                        || srpb.SenderReceiverID == selectedJob.Receiver?.SenderReceiverID);
                }

                // Queued only after every field above is filled in.
                RestService.EnqueueUpdateLegStatusMessage(selectedJob, legStatus);

                // Handle PUDScans
                var scans = Database.MemStore_Barcodes.Where(c => c.AddedFromJob == selectedJob.JobNo);
                if (scans.Any())
                {
                    // Barcodes already sent as linked LPNs are removed from each scan, which
                    // changes the stored scan objects. For example, a scan holding A and B with A
                    // linked uploads only B, and a scan left empty is not sent.
                    var linkedBarcodes = legStatus.LinkedLPNS.SelectMany(lpn => lpn.LPNs).ToArray();

                    foreach (var scan in scans)
                    {
                        scan.ScannedItems = scan.ScannedItems.Where(scan => !linkedBarcodes.Contains(scan.Barcode)).ToList();
                    }

                    var scansToUpload = scans.Where(scan => scan.ScannedItems.Any()).ToArray();
                    if (scansToUpload.Length > 0)
                    {
                        RestService.SendPUDScans(selectedJob.JobNo, scansToUpload);
                    }
                }

                // One log line per completed leg.
                RestService.LogInformation($"JOB COMPLETE - JobNo:{selectedJob.JobNo} AllocationType:{selectedJob.AllocationType} IsPickup:{(isPickup ? "TRUE" : "FALSE")}");
                if (isPickup)
                {
                    // CompletionStatus is updated locally before the job is kept or removed.
                    selectedJob.CompletionStatus = (int)UpdateStatusType.Completed__Pick_Up;

                    // Remove all detail lines futiled at pickup
                    if (selectedJob.JobDetailLines.Any(f => f.FutiledAtPickup ?? false))
                        selectedJob.JobDetailLines.RemoveAll(f => f.FutiledAtPickup ?? false);

                    // Transfer sent Pickup
                    currentLeg.IsCompleted = true;

                    // Only remove the job for EXC or LINEHAUL jobs, other jobs pick up as a CNOTE
                    if (selectedJob.AllocationType == AllocationType.LINEHAUL || selectedJob.AllocationType == AllocationType.EXC)
                    {
                        updateLegAsCompleted?.Invoke(currentLeg);
                    }
                    else
                    {
                        // only remove from local database when it's a delivery leg (or a pickup of a depot to depot transfer)
                        Database.RemoveAllocatedJob(selectedJob);
                    }
                }
                else
                {
                    // A normal delivery may need a return leg, which CreateReturnLeg adds only if
                    // a detail line carries a delivery code and a return option.
                    if (currentLeg.ReturnOption == FutileReason.ReturnOptions.NoReturn)
                    {
                        CreateReturnLeg(Database, selectedJob);
                    }

                    // Transfer sent Receiver
                    currentLeg.IsCompleted = true;

                    // Only store it once we have ALL the legs completed
                    if (AllLegsCompleted(selectedJob))
                    {
                        Database.RemoveAllocatedJob(selectedJob);
                    }
                    else
                    {
                        updateLegAsCompleted?.Invoke(currentLeg);
                    }
                }

                // Photo status for this consignment and leg is no longer needed once the leg is
                // done.
                RemoveCustomPhotoRequirementStatus(selectedJob.ConsignmentID, currentLeg);
            }
        }

        // Clears the signature and signee so the next completion does not reuse them. All LPNs
        // that have a detail line are dropped, together with product readings for the selected
        // consignments.
        Database.Base64Signature = "";
        Database.SigneeName = "";
        Database.MemStore_DetailLineLPNs.RemoveAll(x => x.ConsignmentDetailLineId.HasValue);
        Database.MemStore_ProductReadings.RemoveAll(x => SelectedAllocatedJobs.Select(j => j.ConsignmentID).Contains(x.ConsignmentID));

        // Runs on the UI thread after all messages are queued. It refreshes the job lists, reports
        // blocked cross-dock jobs and returns to the root page.
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            App.NotifyAllocatedJobsChanged();
            App.SetAllocatedJobsTabbedPage();

            if (!string.IsNullOrEmpty(unCompletedXDockPUPLegs))
            {
                await Application.Current.MainPage.DisplayAlert("Multi Select Complete", "Cannot complete the following deliveries as the Pickup leg has not been completed:\n\n" + unCompletedXDockPUPLegs, "OK");
            }

            await App.NavigationPopToRootAsync();
        });
    }

    /// <summary>
    /// The first detail line that has a delivery code and a return option decides the return leg;
    /// if none has both, no leg is added.
    /// </summary>
    private void CreateReturnLeg(Database db, AllocatedJob job)
    {
        var jdl = job.JobDetailLines.FirstOrDefault(f => f.deliveryCodeId != null && f.ReturnOption != FutileReason.ReturnOptions.NoReturn);
        if (jdl != null)
        {
            if (job.ReceiverLegs == null)
                job.ReceiverLegs = new List<JobSenderReceiver>();

            JobSenderReceiver returnLeg = null;

            // Return to Sender
            if (jdl.ReturnOption == FutileReason.ReturnOptions.ReturnToSender)
                returnLeg = job.Sender.Copy();
            // Return to Depot
            else
            {
                // Return to depot uses the depot name and suburb from Database.
                returnLeg = new JobSenderReceiver();
                returnLeg.Name = db.DepotName;
                returnLeg.Suburb = db.DepotSuburb;
            }

            returnLeg.ReturnOption = jdl.ReturnOption;
            // Numbered after the receiver and existing return legs. For example, receiver 2 with
            // one return leg already present gives 4.
            returnLeg.LegNumber = job.Receiver.LegNumber + job.ReceiverLegs.Count + 1;
            job.ReceiverLegs.Add(returnLeg);
        }
    }

    /// <summary>
    /// The main receiver must be complete. Return legs, if any, must all be complete too. A null or
    /// empty return-leg list leaves the result to the receiver alone.
    /// </summary>
    private bool AllLegsCompleted(AllocatedJob job)
    {
        if (!job.Receiver.IsCompleted)
            return false;

        if (job.ReceiverLegs == null || job.ReceiverLegs.Count == 0)
            return true;

        foreach (var receiverLeg in job.ReceiverLegs)
        {
            if (!receiverLeg.IsCompleted)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns an empty list, never null, when the job has no requested readings.
    /// </summary>
    public List<ProductReadingValue> UpdateRequestedProductReadings(AllocatedJob job)
    {
        var productReadingValues = new List<ProductReadingValue>();

        if (job.RequestedProductReadings != null && job.RequestedProductReadings.Any())
        {
            // Copy requested readings list to update message.
            // We do this in case the readings are removed before the messages are sent
            productReadingValues = job.RequestedProductReadings.Select(requested => new ProductReadingValue
            {
                ProductReadingId = requested.ProductReadingId,
                ReadingValue = requested.Value
            })
            .ToList();
        }

        return productReadingValues;
    }

    public async Task SendDriverJobMessagesAsync(string messageText)
    {
        // The message body is built once and shared, whichever branch sends it.
        var pudMessage = RestService.GeneratePUDMessageBody();
        Database Database = Database.Instance;

        // Newer servers take one message for all IDs with trimmed text. Local history gets one
        // entry labelled MULTIPLE, or the job's JobNo for a single job, and no job number when
        // nothing is selected.
        if (Database.ApiVersion.Build >= _multiJobMessageApiVersion)
        {
            RestService.EnqueueDriverJobMessage(new DriverJobMessages
            {
                MessageText = messageText.Trim(),
                ConsignmentIds = SelectedJobIds,
                msg = pudMessage
            });

            var driverMessage = new DespatchMessage { Message = messageText, SentAt = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified) };
            if (SelectedJobIds.Count > 1)
            {
                driverMessage.JobNumber = "MULTIPLE";
            }
            else if (SelectedJobIds.Count == 1)
            {
                var job = Database.JobByConsignmentId(SelectedJobIds.First());
                driverMessage.JobNumber = job.JobNo;
            }

            Database.Instance.AddDriverMessage(driverMessage);
        }
        else
        {
            // Older servers get one queued message per consignment. Only the first is added to
            // local history, and its job number is set after it is added.
            bool first = true;
            foreach (var consignmentId in SelectedJobIds)
            {
                var despatchMessage = new DespatchMessage() { Message = messageText, SentAt = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified) };
                despatchMessage.ConsignmentId = consignmentId;
                RestService.EnqueueDriverMessage(despatchMessage);

                if (first)
                {
                    Database.Instance.AddDriverMessage(despatchMessage);
                    first = false;

                    // Store job number
                    if (SelectedJobIds.Count > 1)
                    {
                        despatchMessage.JobNumber = "MULTIPLE";
                    }
                    else if (SelectedJobIds.Count == 1)
                    {
                        var job = Database.JobByConsignmentId(SelectedJobIds.First());
                        despatchMessage.JobNumber = job.JobNo;
                    }
                }
            }
        }

        // Navigation returns in both branches once the messages are queued.
        await App.NavigationPopAsync();
    }

    /// <summary>
    /// Drops the tracked status for every consignment and leg.
    /// </summary>
    internal void ClearCustomPhotoRequirementStatus() => _customPhotoRequirementStatus.Clear();

    /// <summary>
    /// Creates the entry for this consignment and leg if needed. It then adds sets 1 to totalSets
    /// that are not yet present, marking each requirement by whether a matching attachment already
    /// exists. Sets already present are left as they are, so earlier updates survive. A totalSets
    /// of 0 adds nothing.
    /// </summary>
    internal void InitialiseCustomPhotoRequirementStatus(
        int consignmentID,
        JobSenderReceiver currentLeg,
        LegType legType,
        int totalSets,
        IEnumerable<UICustomPhotoRequirement> requirements,
        IReadOnlyCollection<ConsignmentAttachment> attachments)
    {
        var key = new CustomPhotoRequirementStatusKey(consignmentID, currentLeg);

        if (!_customPhotoRequirementStatus.TryGetValue(key, out Dictionary<int, Dictionary<int, bool>> requirementsForTrip))
        {
            requirementsForTrip = new();
            _customPhotoRequirementStatus.Add(key, requirementsForTrip);
        }

        for (var currentSet = 1; currentSet <= totalSets; currentSet++)
        {
            if (!requirementsForTrip.ContainsKey(currentSet))
            {
                requirementsForTrip.Add(
                    currentSet,
                    requirements.ToDictionary(req => req.Id,
                        req => CustomPhotoRequirementAttachmentExists(consignmentID, legType, req, attachments, currentSet, totalSets)));
            }
        }
    }

    private bool CustomPhotoRequirementAttachmentExists(int consignmentID, LegType legType, UICustomPhotoRequirement requirement, IReadOnlyCollection<ConsignmentAttachment> attachments, int currentSet, int totalSets)
    {
        // Looks in the cached selection only. A consignment not in it gives false for every
        // requirement.
        AllocatedJob job = this._selectedAllocatedJobs.SingleOrDefault(aj => aj.ConsignmentID == consignmentID);

        // A match is any attachment whose name starts with the expected file name, ignoring case.
        return job != null && attachments.Any(a =>
            a.Name.StartsWith(GetFilenameForCustomPhotoRequirement(requirement, job, legType, currentSet, totalSets), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, consignment "C123", a delivery leg, code "Front door" and set 2 of 3 give
    /// "C123_DEL_Front_door_2of3". A leg type other than pickup or delivery leaves the middle
    /// segment empty, as in "C123__Front_door_2of3".
    /// </summary>
    internal static string GetFilenameForCustomPhotoRequirement(UICustomPhotoRequirement requirement, AllocatedJob currentJob, LegType legType, int currentSet, int totalSets)
    {
        return $"{currentJob.ConsignmentNo}_{
            legType switch
            {
                LegType.Pickup => "PUP",
                LegType.Delivery => "DEL",
                _ => string.Empty
            }}_{
            requirement.Code.Replace(" ", "_")}_{currentSet}of{totalSets}";
    }

    /// <summary>
    /// Returns an empty dictionary when the consignment and leg are not tracked. If they are
    /// tracked but the set is not, it returns null.
    /// </summary>
    internal Dictionary<int, bool> GetCustomPhotoRequirementsForSet(int consignmentID, JobSenderReceiver currentLeg, int currentSet)
    {
        var key = new CustomPhotoRequirementStatusKey(consignmentID, currentLeg);

        if (_customPhotoRequirementStatus.TryGetValue(key, out var requirementsForTrip))
        {
            requirementsForTrip.TryGetValue(currentSet, out var requirementsForSet);

            return requirementsForSet;
        }
        else
        {
            return [];
        }
    }

    /// <summary>
    /// Creates any missing levels and then marks the requirement done, so it works whether or not
    /// Initialise ran first.
    /// </summary>
    internal void UpdateCustomPhotoRequirementStatus(int consignmentID, JobSenderReceiver currentLeg, int currentSet, int requirementId)
    {
        // With EF Core we would do an upsert here, but C# doesn't give us that functionality.
        var key = new CustomPhotoRequirementStatusKey(consignmentID, currentLeg);

        if (!_customPhotoRequirementStatus.TryGetValue(key, out Dictionary<int, Dictionary<int, bool>> requirementsForTrip))
        {
            requirementsForTrip = new();
            _customPhotoRequirementStatus.Add(key, requirementsForTrip);
        }

        if (!requirementsForTrip.TryGetValue(currentSet, out Dictionary<int, bool> status))
        {
            status = new();
            requirementsForTrip.Add(currentSet, status);
        }

        status[requirementId] = true;
    }

    /// <summary>
    /// Removing a key that is not present does nothing.
    /// </summary>
    private void RemoveCustomPhotoRequirementStatus(int consignmentID, JobSenderReceiver currentLeg)
    {
        var key = new CustomPhotoRequirementStatusKey(consignmentID, currentLeg);

        _customPhotoRequirementStatus.Remove(key);
    }

    private readonly partial record struct CustomPhotoRequirementStatusKey(int ConsignmentId, string SenderReceiverId, int LegNumber);
}
