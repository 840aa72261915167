/*
 * Keeps the device's store of allocated jobs in step with the server, both by polling and in
 * response to push notifications. QueryAllocatedJobsAsync fetches jobs changed since the last
 * successful poll. The push handlers fetch single jobs, job lists, data changes, type changes and
 * runsheet order changes, and handle unallocations. Every path that brings in new jobs goes
 * through UpdateReceivedJobsAsync, which filters, stores, reports receipt, routes unacknowledged
 * jobs to an acknowledgement screen and then fetches futile reasons for new debtors in the
 * background. _runningLock guards the polling flag and the check-then-enqueue of acknowledgement
 * pages.
 */
namespace WelveRio.Misc;

public class AllocatedJobUpdater
{
    /// <summary>
    /// Taken from the Database singleton when the object is built; some methods read
    /// Database.Instance directly instead.
    /// </summary>
    private readonly Database _db = Database.Instance;
    private readonly IDevice _mauiDevice;
    /// <summary>
    /// Guards _currentlyRunning and also serialises the is-a-page-already-queued checks in
    /// UpdateReceivedJobsAsync and HandleJobUnallocatedAsync, so two callers cannot both enqueue
    /// the same page type.
    /// </summary>
    private readonly object _runningLock = new();
    private bool _currentlyRunning;
    /// <summary>
    /// Lower bound of the next incremental poll. MinValue asks for the whole list. It is advanced
    /// only after a response with a non-null job list has been handled.
    /// </summary>
    private DateTime _lastQueryUTC = DateTime.MinValue;

    public AllocatedJobUpdater(IServiceProvider serviceProvider)
    {
        // Instance points at the most recently constructed updater and stays null until one is
        // built.
        Instance = this;
        _mauiDevice = serviceProvider.GetRequiredService<IDevice>();
    }

    public static AllocatedJobUpdater? Instance { get; private set; }

    /// <summary>
    /// A call made while another poll is running returns at once without fetching; it is dropped,
    /// not queued. With refresh set, the window restarts from MinValue and the stored list is
    /// cleared once a usable response arrives, so the result replaces what is on the device rather
    /// than extending it.
    /// </summary>
    public async Task QueryAllocatedJobsAsync(bool refresh = false)
    {
        try
        {
            // Test and set happen under one lock so two concurrent callers cannot both see false
            // and run together. The early return leaves the flag alone because the flag belongs to
            // the call already running.
            lock (_runningLock)
            {
                if (_currentlyRunning)
                {
                    return;
                }

                _currentlyRunning = true;
            }

            if (refresh)
            {
                _lastQueryUTC = DateTime.MinValue;
            }

            var fromDate = _lastQueryUTC;
            // The next window start is stamped before the request is sent, but is only stored once
            // a usable response has been handled, so a failed span is asked for again.
            var queryStartUTC = DateTime.UtcNow;

            var rest = RestService.Instance;
            // The logged-in fleet is queried by default. When a commence-trip linehaul fleet is
            // set, that fleet is queried instead, along with the manifest of its departed linehaul
            // job, or null when none is found.
            int fleetId = Database.Instance.LoggedInFleetId;
            int? manifestid = null;
            if (Database.Instance.CommenceTripLinehaulFleetId is not null)
            {
                fleetId = (int)Database.Instance.CommenceTripLinehaulFleetId;
                manifestid = Database.Instance.GetDepartedLinehaulJobByFleetId(fleetId)?.ManifestId;
            }
            var runsheetAllocations = await rest.GetJobListAsync(fleetId, fromDate, DateTime.Now, manifestid).ConfigureAwait(false);
            // A null result is treated as a failed request, and the window is not advanced, so the
            // next poll asks for the same span. Handling is dispatched to the UI thread because it
            // may show an alert. It is not awaited, so the running flag is cleared before the user
            // sees anything.
            if (runsheetAllocations == null)
            {
                Application.Current.Dispatcher.Dispatch(async () =>
                {
                    // HTTP 410 Gone forces a logout with DeviceNotSetup; any other status is
                    // reported to crash tracking, logged and shown to the driver.
                    if (rest.LastResponseStatus == System.Net.HttpStatusCode.Gone)
                    {
                        await App.ForcedLogoutAsync(App.ForcedLogoutReason.DeviceNotSetup).ConfigureAwait(false);
                    }
                    else
                    {
                        var exception = new NullReferenceException("RunsheetAllocations are null");
                        var diags = HelperFunctions.CrashesExtra("AllocatedJobUpdater.QueryAllocatedJobs");
                        diags.Add("LastResponseStatus", rest.LastResponseStatus.ToString());
                        Crashes.TrackError(exception, diags);
                        RestService.LogDebug($"ALLOCATED JOB UPDATER - {HelperFunctions.GetCallerName()} returned nothing. Reason: {rest.LastResponseStatus}");
                        var message = $"An error has occurred refreshing My PUD{Environment.NewLine}{rest.LastResponseStatus.ToString()}";
                        await Application.Current.MainPage.DisplayAlert("Server Error", message, "OK");
                    }
                });
            }
            else
            {
                // A response whose AllocatedJobs is null leaves the store untouched and the window
                // unmoved.
                if (runsheetAllocations.AllocatedJobs != null)
                {
                    if (refresh)
                    {
                        // Clearing waits until here so a failed refresh keeps the old list on the
                        // device.
                        _db.ClearAllocatedJobs();
                    }

                    if (runsheetAllocations.AllocatedJobs.Any())
                    {
                        await UpdateReceivedJobsAsync(runsheetAllocations.AllocatedJobs).ConfigureAwait(false);
                    }
                    else
                    {
                        // An empty batch stores nothing, but listeners are still notified, which
                        // matters after a refresh has just cleared the store.
                        App.NotifyAllocatedJobsChanged();
                    }

                    _lastQueryUTC = queryStartUTC;
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed. Control then falls through, so the flag is
            // still released.
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }

        lock (_runningLock)
        {
            _currentlyRunning = false;
        }
    }

    /// <summary>
    /// Takes a comma-separated list of consignment ids, for example "12,34". A non-integer entry
    /// makes int.Parse throw, which is logged, and nothing is fetched. Ids already stored are
    /// dropped, so with 12 on the device only 34 is requested; if no ids remain, no request is
    /// made.
    /// </summary>
    public async Task QueryPushNotifiedAllocationListAsync(string consignmentIdsCSV)
    {
        try
        {
            var ids = consignmentIdsCSV.Split(',').Select(int.Parse).ToArray();
            ids = ids.Where(id => !_db.JobExistsByConsignmentId(id)).ToArray();

            if (ids.Length == 0)
            {
                return;
            }
                
            var rest = RestService.Instance;
            var newAllocatedJobs = await rest.GetPushAllocatedJobListAsync(ids).ConfigureAwait(false);
            if (newAllocatedJobs != null)
            { 
                // Negative-allocation entries are taken out of the list before storing.
                // UpdateReceivedJobsAsync then removes further entries in place, so the
                // notification below names only jobs that survived runsheet filtering and were not
                // already on the device.
                RemoveNoLongerAllocatedJobs(newAllocatedJobs);
                // Counted after the removal, so a batch made only of unallocated entries stores
                // and announces nothing.
                if (newAllocatedJobs.Count > 0)
                {
                    await UpdateReceivedJobsAsync(newAllocatedJobs).ConfigureAwait(false);
                    // In the background the driver gets a local notification, and the
                    // acknowledgement timer starts unless a repeating sound is already playing.
                    if (App.AppInBackground)
                    {
                        _mauiDevice.DisplayLocalNotification("My PUD", $"Jobs '{string.Join(",", newAllocatedJobs.Select(f => f.JobNo))}' have been allocated", true);
                        if (!App.AnyRepeatingSoundPlaying)
                        {
                            App.StartPlayAckTimer();
                        }
                    }
                }
            }
            else
            {
                // A null reply is only logged; nothing on the device changes.
                RestService.LogError(new NullReferenceException("GetPushAllocatedJobList is null"), $"{HelperFunctions.GetCallerName()} returned nothing. Reason: {rest.LastResponseStatus}");
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    // Anything from the PushList that has a negative allocationID has been removed from runsheet - remove from list
    private void RemoveNoLongerAllocatedJobs(List<AllocatedJob> ajs)
    {
        // The removed consignment ids are collected before RemoveAll so they can be logged;
        // nothing is taken out of the database here.
        var removed = ajs.Where(f => f.AllocationID < 0).ToList();
        if (removed.Any())
        {
            var removedAllocationsTxt = string.Join(",", removed.Select(f => f.ConsignmentID));
            ajs.RemoveAll(f => f.AllocationID < 0);
            RestService.LogDebug($"ALLOCATED JOB UPDATER - {HelperFunctions.GetCallerName()} - Jobs No Longer Allocated: {removedAllocationsTxt}");
        }
    }

    /// <summary>
    /// Single-job form of the push path. A job already stored is ignored without a request;
    /// otherwise the fetched job is wrapped in a one-item list and goes through
    /// UpdateReceivedJobsAsync.
    /// </summary>
    public async Task QueryPushNotifiedAllocationAsync(int consignmentId)
    {
        try
        {
            if (_db.JobExistsByConsignmentId(consignmentId) == false)
            {
                var rest = RestService.Instance;
                var aj = await rest.GetPushAllocatedJobAsync(consignmentId).ConfigureAwait(false);
                if (aj != null)
                {
                    await UpdateReceivedJobsAsync(new List<AllocatedJob> { aj }).ConfigureAwait(false);
                    if (App.AppInBackground)
                    {
                        _mauiDevice.DisplayLocalNotification("ALLOCATED JOB", $"Job '{aj.JobNo}' has been allocated", true);
                        if (!App.AnyRepeatingSoundPlaying)
                        {
                            App.StartPlayAckTimer();
                        }
                    }
                }
                else
                {
                    RestService.LogError(new NullReferenceException("GetPushAllocatedJob is null"), $"{HelperFunctions.GetCallerName()} - GetPushAllocatedJob returned nothing. Reason: {rest.LastResponseStatus}");
                }
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, $"{HelperFunctions.GetCallerName()}. CID: {consignmentId}");
        }
    }

    /// <summary>
    /// A job needs acknowledgement while Acknowledged has no value; an empty list gives false.
    /// </summary>
    public bool AnyJobsRequireAck(List<AllocatedJob> allocatedJobs) => allocatedJobs.Any(f => !f.Acknowledged.HasValue);

    /// <summary>
    ///     Remove any jobs from the input list that are already on device
    /// </summary>
    /// <param name="allocatedJobs"></param>
    private void RemoveReceivedJobsAlreadyOnDevice(List<AllocatedJob> allocatedJobs)
    {
        // Makes one database lookup per job and mutates the caller's list in place.
        allocatedJobs.RemoveAll(aj => _db.JobExistsByConsignmentId(aj.ConsignmentID));
    }

    /// <summary>
    ///     Add new jobs from network to database.
    ///     Send new message to display pickup and delivery address alerts, and display acknowlegement screen if required
    /// </summary>
    /// <param name="allocatedJobs"></param>
    private async Task UpdateReceivedJobsAsync(List<AllocatedJob> allocatedJobs)
    {
        //Handle determining the active runsheet
        if (_db.OnlyDisplayOldestActiveRunsheet)
        {
            // When only the oldest active runsheet is shown, its id is fetched again from the
            // server for every batch, before filtering.
            _db.ActiveRunsheetID = await RestService.Instance.GetOldestActiveRunsheetIDByFleetIDAsync(_db.LoggedInFleetId).ConfigureAwait(false);
        }

        // Filtering applies only when that id is positive and jobs are not kept until complete.
        // RemoveAll mutates the caller's list, so the caller sees the same filtered set. The order
        // is filter, drop duplicates, then store, so the received message and the acknowledgement
        // check see only jobs actually added.
        if (_db.OnlyDisplayOldestActiveRunsheet && _db.ActiveRunsheetID > 0 && !_db.JobsRemainUntilComplete)
        {
            allocatedJobs.RemoveAll(x => !_db.RunsheetIDIsMatch(x.RunsheetID));
        }

        RemoveReceivedJobsAlreadyOnDevice(allocatedJobs);
		_db.AddAllocatedJobs(allocatedJobs);

		// Receipt is reported for the filtered jobs only, stamped with local time.
		RestService.EnqueueJobsReceivedMessage(allocatedJobs, DateTime.Now);
        if (AnyJobsRequireAck(allocatedJobs))
        {
            // The lock makes the page check and the enqueue atomic across pollers and push
            // handlers.
            lock (_runningLock)
            {
                // If the acknowledgement screen replies that it is showing, the unacknowledged
                // jobs are pushed straight to it. With no reply or a false one, an Allocate page
                // is queued unless one is already waiting.
                var response = StrongReferenceMessenger.Default.Send(new IsJobAcknowledgementScreenShowingRequest());
                if (response.HasReceivedResponse && response.Response)
                {
                    AddAcknowledgements(allocatedJobs.Where(f => !f.Acknowledged.HasValue).ToArray());
                }
                else
                {
                    if (DisplayQueue.Instance.IsPageTypeEnqueued(MultiJobAcknowledgePage.PageType.Allocate) == false)
                    {
                        EnqueueNewAckPage();
                    }
                }
            }
        }
        

        // Listeners are notified after storing and acknowledgement routing are done; futile
        // reasons are then fetched without waiting.
        App.NotifyAllocatedJobsChanged();
        RequestDebtorFutileReasons(allocatedJobs);
    }

    private void RequestDebtorFutileReasons(List<AllocatedJob> allocatedJobs)
    {
        // For example, jobs with debtors 5, 5 and 7 give [5, 7]. The list is then replaced by what
        // FutileReasonsDistinctIds returns, and both lists are logged.
        var distinctIds = allocatedJobs.Select(f => f.DebtorId).Distinct().ToList();

        string allocatedDebtorIds = string.Join(",", distinctIds);
        distinctIds = _db.FutileReasonsDistinctIds(distinctIds);
        string newDebtorIds = string.Join(",", distinctIds);
        RestService.LogInformation($"REQUEST DEBTOR FUTILE REASONS - AllocatedDebtorIds:[{allocatedDebtorIds}] - NewDebtorIds:[{newDebtorIds}]");

        //Skip this if ids match those already stored
        if (distinctIds.Count > 0)
        {
            // Not awaited: UpdateReceivedJobsAsync returns before the request runs. Any failure
            // inside is caught and logged rather than reaching the caller.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(100);
                    var debtorList = await RestService.Instance.RequestDebtorFutileReasonsAsync(distinctIds).ConfigureAwait(false);
                    if (debtorList is not null)
                    {
                        foreach (var debtor in debtorList)
                        {
                            AddDebtorFutileReasons(debtor);
                        }

                        // For example, requesting [5, 7] and getting reasons only for 5 stores an
                        // empty list for 7.
                        foreach (var requestedId in distinctIds)
                        {
                            if (debtorList.Count(f => f.DebtorId == requestedId) == 0)
                            {
                                //Futile Reason list requested for a Debtor returned nothing. Add an empty list so it's not requested again.
                                _db.AddDebtorFutileReasons(requestedId, new List<DBFutileReason>());
                            }
                        }

                        // The count covers only debtors returned by the server, not the empty
                        // placeholders.
                        RestService.LogInformation($"ALLOCATED JOB UPDATER - {debtorList.Count} Debtors Added to Futile Reasons");
                    }
                }
                catch (Exception ex)
                {
                    RestService.LogError(ex, HelperFunctions.GetCallerName());
                }
            });
        }
    }

    private void AddDebtorFutileReasons(DebtorFutileReasons debtor)
    {
        // Stored under the debtor's id, while each row keeps the reason's own DebtorId;
        // ReturnOption is saved as its integer value.
        _db.AddDebtorFutileReasons(debtor.DebtorId, debtor.Reasons.Select(reason => new DBFutileReason
        {
            DeliveryCodeId = reason.DeliveryCodeId,
            Code = reason.Code,
            Description = reason.Description,
            DebtorId = reason.DebtorId,
            ReturnOption = (int)reason.ReturnOption
        }).ToList());
    }

    private void EnqueueNewAckPage()
    {
        try
        {
            // While a login is in progress the page is skipped, not deferred.
            if (HelperFunctions.LoginInProgress == false)
            {
                DisplayQueue.Instance.EnqueuePage(new MultiJobAcknowledgePage(MultiJobAcknowledgePage.PageType.Allocate));
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    /// <summary>
    /// Same as EnqueueNewAckPage but for the Unallocate page type, including skipping it during
    /// login.
    /// </summary>
    private void EnqueueNewUnallocatePage()
    {
        try
        {
            if (HelperFunctions.LoginInProgress == false)
            {
                DisplayQueue.Instance.EnqueuePage(new MultiJobAcknowledgePage(MultiJobAcknowledgePage.PageType.Unallocate));
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    private void AddAcknowledgements(IReadOnlyCollection<AllocatedJob> allocatedJobs)
    {
        try
        {
            // Delivered synchronously through the messenger; an exception from a recipient is
            // logged here.
            StrongReferenceMessenger.Default.Send(new NewAcknowledgementJobEvent(allocatedJobs));
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    public Task<bool> ConfirmXDockPUPUnallocationAsync(AllocatedJob job)
    {
        // The returned flag decides whether HandleJobUnallocatedAsync goes on to remove the job.
        return RestService.Instance.ConfirmXDockPUPUnallocationAsync(job.ConsignmentID);
    }

    /// <summary>
    /// A consignment not in the store is ignored. A pickup job on an active runsheet (id not 0)
    /// first needs server confirmation, and a false reply leaves the job in place.
    /// </summary>
    public async Task HandleJobUnallocatedAsync(int consignmentId, bool autoUnallocated)
    {
        try
        {
            var job = _db.JobByConsignmentId(consignmentId);
            bool continueUnallocation = true;
            // X-Dock Unallocation Specific:
            //   Confirm the change in Job's unallocation status, then return early
            if (job != null && job.AllocationType == JobType.Pickup && Database.Instance.ActiveRunsheetID != 0)
            {
                // Only XDock Pickup has additional flow on for confirmation
                // X-Dock Delivery is addressed down below as normal
                continueUnallocation = await ConfirmXDockPUPUnallocationAsync(job).ConfigureAwait(false);
            }

            if (job != null && continueUnallocation)
            {
                // Receipt is reported, and the job and its geofences are removed, before any
                // screen is consulted.
                RestService.EnqueueJobsReceivedMessage(new List<AllocatedJob> { job }, DateTime.Now);
                _db.RemoveAllocatedJob(job);
                _db.RemoveUnallocatedJobGeofences(job);

                // A job still on the acknowledgement screen was never acknowledged. It is taken
                // off that screen and the unallocation is reported as acknowledged at once,
                // without asking the driver.
                var response = StrongReferenceMessenger.Default.Send(new IsJobOnAcknowledgementScreenRequest(consignmentId));
                if (response.HasReceivedResponse && response.Response)
                {
                    // Job is on the Acknowledgement screen, remove it and then communicate just like the unallocation is acknowledged
                    StrongReferenceMessenger.Default.Send(new RemoveJobAcknowledgementEvent(consignmentId));
                    RestService.EnqueueUnallocatedAcknowledgedMessage(RestService.GeneratePUDMessageBody(-1, -1, -1), job.ConsignmentID, job.AllocationID, autoUnallocated);
                }
                else
                {
                    // Otherwise the job goes into the unallocated store, and any open view of it
                    // is closed before the unallocate screen is handled.
                    _db.AddUnallocatedJob(job);
                    App.CloseViewingJob(job.ConsignmentID);

                    // Queues an Unallocate page if none is waiting. If one is waiting and already
                    // showing, the job is pushed to it. If one is queued but not yet showing, no
                    // event is sent.
                    lock (_runningLock)
                    {
                        // enqueue unallocation ack page if it is not already
                        if (DisplayQueue.Instance.IsPageTypeEnqueued(MultiJobAcknowledgePage.PageType.Unallocate) == false)
                        {
                            EnqueueNewUnallocatePage();
                        }
                        else if (IsJobUnallocateShowing())
                        {
                            StrongReferenceMessenger.Default.Send(new NewUnallocatedJobEvent(job));
                        }
                    }
                }

                App.NotifyAllocatedJobsChanged();

                // Background only. The unallocated sound starts only if the unallocate screen is
                // showing and no repeating sound plays. The acknowledgement timer stops once no
                // jobs remain on that screen, and the unallocated timer stops when no jobs await
                // unallocation.
                if (App.AppInBackground)
                {
                    _mauiDevice.DisplayLocalNotification("UNALLOCATED JOB", $"Job '{job.JobNo}' has been unallocated", true);
                    if (!App.AnyRepeatingSoundPlaying && IsJobUnallocateShowing())
                    {
                        App.StartPlayUnallocatedTimer();
                    }

                    if (App.AckTimerRunning && !AnyJobsOnAcknowledgementScreen())
                    {
                        App.StopPlayAckTimer();
                    }

                    if (App.UnallocateTimerRunning && _db.JobsForUnallocate.Count == 0)
                    {
                        App.StopPlayUnallocatedTimer();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} CID: {consignmentId}");
        }
    }

    private bool IsJobUnallocateShowing()
    {
        var response = StrongReferenceMessenger.Default.Send(new IsUnallocatedJobAcknowledgementScreenShowingRequest());
        // No reply counts as not showing.
        return response is { HasReceivedResponse: true, Response: true };
    }

    private bool AnyJobsOnAcknowledgementScreen()
    {
        var response = StrongReferenceMessenger.Default.Send(new AreAnyJobsOnAcknowledgementScreenRequest());
        // No reply counts as true, so the acknowledgement timer is not stopped while the screen's
        // state is unknown.
        return !response.HasReceivedResponse || response.Response;
    }

    // Queried via a push notification that is sent when a job has it's data changed from an EDI update
    public async Task QueryJobUpdatedDataAsync(int consignmentId)
    {
        // A stored job is refreshed through UpdateJobDataAsync. A missing job cannot be matched
        // locally, so the driver is asked to refresh instead.
        var job = Database.Instance.JobByConsignmentId(consignmentId);
        if (job is not null)
        {
            try
            {
                await UpdateJobDataAsync(job, $"Pull the job list down to see changes to {job.JobNo}", "QueryJobUpdatedData").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} CID: {consignmentId}");
            }
        }
        else
        {
            //Notify the driver to pull down the job list due to a possible a job data change that had a status change
            //Edge Case where AllocatedJob is no longer returned by the API when using the linked AllocationID
            _mauiDevice.DisplayLocalNotification("JOB UPDATE", "Job has been uncompleted. Please refresh Job list.", false);
            App.PlayDataChangedSound();
        }
    }

    // Runsheet Order Changed push notification           
    public async Task QueryRunsheetOrderChangesAsync()
    {
        try
        {
            var rest = RestService.Instance;
            var runsheetChanges = await rest.GetRunsheetOrderChangesAsync().ConfigureAwait(false);
            // Any non-null reply triggers a full reload: the store is cleared, then a refresh poll
            // runs. If a poll is already running, that refresh call returns at once without
            // fetching.
            if (runsheetChanges != null)
            {
                // scrap the Allocated Jobs list and request a fresh one, in the order set by despatch
                _mauiDevice.DisplayLocalNotification("RUNSHEET ORDER", "Allocated Job Order has been changed by despatch", false);
                App.PlayRunsheetOrderChangedSound();
                _db.ClearAllocatedJobs();
                await QueryAllocatedJobsAsync(true).ConfigureAwait(false);
            }
            else
            {
                RestService.LogError(new NullReferenceException("QueryRunsheetOrderChanges is null"), $"{HelperFunctions.GetCallerName()} returned nothing. Reason: {rest.LastResponseStatus}");
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    // Caused by TransferToLocal ot TransferToDirect on the Despatch Client
    public async Task HandleLocalTypeChangedAsync(string changeData)
    {
        try
        {
            // ChangeData is formatted as "ConsignmentID|TypeID"
            var splitChange = changeData.Split('|');
            // For example, "1234|2" gives consignment 1234 and type 2. Any other number of parts
            // is only logged, and a non-integer part makes int.Parse throw, which is also logged.
            if (splitChange.Length == 2)
            {
                int consignmentId = int.Parse(splitChange[0]);
                int newJobType = int.Parse(splitChange[1]);

                var allocatedJob = _db.JobByConsignmentId(consignmentId);
                if (allocatedJob != null)
                {
                    // For safety, confirm that the job's type has in fact changed
                    bool typeChanged = false;
                    string newTypeLabel = "";
                    // Only two transitions count: local or direct to CrossDocked, labelled XDOCK,
                    // and CrossDocked to StraightDelivery, labelled DIRECT. Any other pair, like
                    // an unknown consignment, is ignored without notice.
                    if (allocatedJob.IsLocalOrDirect && newJobType == (int)JobType.CrossDocked)
                    {
                        // Was a Local job, and is now CrossDocked
                        typeChanged = true;
                        newTypeLabel = "XDOCK";
                    }
                    else if (allocatedJob.IsCrossDocked && newJobType == (int)JobType.StraightDelivery)
                    {
                        // Was CrossDocked, and is now Local
                        typeChanged = true;
                        newTypeLabel = "DIRECT";
                    }

                    if (typeChanged)
                    {
                        string typeChangedMessage = $"Job '{allocatedJob.JobNo}' type has been changed to {newTypeLabel}";
                        await UpdateJobDataAsync(allocatedJob, typeChangedMessage, "HandleLocalTypeChanged").ConfigureAwait(false);
                    }
                }
            }
            else
            {
                RestService.LogDebug($"ALLOCATED JOB UPDATER - {HelperFunctions.GetCallerName()} - HandleLocalTypeChanged Data is not correct: [{changeData}]");
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    // Applies the New job data onto the previous Job object, then updates any references to the Job, whether local po object or to that actively displayed on a delivery page
    private async Task UpdateJobDataAsync(AllocatedJob job, string notifyDescription, string functionName)
    {
        var rest = RestService.Instance;

        // Fetches a fresh copy of the job. Exceptions are not caught here and reach the calling
        // handler's catch.
        var newJobData = await rest.GetPushAllocatedJobAsync(job.ConsignmentID).ConfigureAwait(false);
        if (newJobData != null)
        {
            RestService.EnqueueJobDataChangeReceived(newJobData.ConsignmentID);
            // Only exactly -1 removes the job. Otherwise the viewing page is updated only when
            // CheckJobDataChanged reports a difference.
            if (newJobData.AllocationID == -1)
            {
                //If the job's Allocation ID is -1, it has been unallocated, so it should not be on device
                Database.Instance.RemoveAllocatedJob(job);
                App.CloseViewingJob(job.ConsignmentID);
            }
            else if (AllocatedJobExtensions.CheckJobDataChanged(job, newJobData))
            {
                App.UpdateViewingJob(newJobData.ConsignmentID);
            }

            // Listeners, the notification and the sound all fire whenever fresh data arrives, even
            // if nothing differed or the job was removed.
            App.NotifyAllocatedJobsChanged();
            _mauiDevice.DisplayLocalNotification($"JOB UPDATE - {job.JobNo}", notifyDescription, false);
            App.PlayDataChangedSound();
        }
        else
        {
            // functionName names the calling handler in the log.
            RestService.LogError(new NullReferenceException($"{functionName} is null"), $"ALLOCATED JOB UPDATER - {functionName} returned nothing. Reason: {rest.LastResponseStatus}");
        }
    }
}
