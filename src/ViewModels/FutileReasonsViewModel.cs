/*
 * Builds the list of futile reasons the user can choose from and carries out the one that is
 * tapped. InitialiseAsync picks a loader based on the server API version. Both loaders merge
 * consignment-level reasons with debtor-level reasons, either for the batch of jobs held by
 * JobActionController or for the single job at Database.SelectedJobId. The result is published
 * through FutileReasons. A row tap asks for confirmation and then futiles one of three targets:
 * the batch's job legs, the selected detail lines in Database.SelectedJobDetailLines, or the
 * current leg of the selected job. JobActionController.Instance.InUse decides between batch and
 * single-job handling throughout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelveRio.Misc;
using WelveRio.SQLiteEx;
using VELVATRO.DTO;
using VELVATRO.DTO.WelveRio;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels
{
    public class FutileReasonsViewModel : BaseViewModel
    {
        /// <summary>
        /// Created lazily on first read of OnFutileReasonRowTappedCommand and reused after that, so
        /// every binding gets the same command instance.
        /// </summary>
        RelayCommand<DBFutileReason> _onFutileReasonRowTappedCommand;

        /// <summary>
        /// Stays null until one of the load methods succeeds.
        /// </summary>
        ObservableCollection<DBFutileReason> _futileReasons;

        public RelayCommand<DBFutileReason> OnFutileReasonRowTappedCommand
        {
            get => _onFutileReasonRowTappedCommand ?? (_onFutileReasonRowTappedCommand = new RelayCommand<DBFutileReason>(OnFutileReasonRowTapped));
        }

        public ObservableCollection<DBFutileReason> FutileReasons
        {
            get
            {
                return _futileReasons;
            }
            // The collection is only ever replaced whole, never mutated in place, so bindings pick
            // up a new list through SetProperty.
            private set
            {
                SetProperty(ref _futileReasons, value);
            }
        }

        public async Task InitialiseAsync()
        {
            // Below API 20.16 the older loader is used. It always includes consignment reasons,
            // ignores OnlyUseDebtorDeliveryCodes and never calls the REST service.
            if (Database.Instance.CurrentAPIVersionIsLessThan(Database.APIVersion20_16))
            {
                LoadFutileReasons();
            }
            else
            {
                await LoadFutileReasonsAsync();
            }
        }

        /// <summary>
        /// Has no try/catch, so any exception reaches the caller of InitialiseAsync. Consignment
        /// reasons always come first and debtor reasons are appended after them.
        /// </summary>
        public void LoadFutileReasons()
        {
            Database db = Database.Instance;
            var instance = JobActionController.Instance;
            var reasons = new List<DBFutileReason>(db.ConsignmentFutileReasons);
            if (instance.InUse)
            {
                // Debtor IDs are de-duplicated, so batch jobs for debtors 5, 5 and 9 lead to one
                // lookup for {5, 9}.
                reasons.AddRange(db.GetDebtorFutileReasons(instance.SelectedAllocatedJobs.Select(j => j.DebtorId).Distinct()));
            }
            else
            {
                // If no job matches SelectedJobId, only the consignment reasons are shown.
                AllocatedJob selectedJob = db.JobByConsignmentId(db.SelectedJobId);
                if (selectedJob != null)
                {
                    reasons.AddRange(db.GetDebtorFutileReasons(selectedJob.DebtorId));
                }
            }
            FutileReasons = new ObservableCollection<DBFutileReason>(reasons);
        }

        public async Task LoadFutileReasonsAsync()
        {
            try
            {
                Database db = Database.Instance;
                var futileReasons = new List<DBFutileReason>();

                if (JobActionController.Instance.InUse)
                {
                    //Add Consignment level futile reasons if no job in the batch has OnlyUseDebtorDeliveryCodes set to true
                    if (!JobActionController.Instance.SelectedAllocatedJobs.Any(j => j.OnlyUseDebtorDeliveryCodes == true))
                    {
                        futileReasons.AddRange(db.ConsignmentFutileReasons);
                    }

                    //Add Debtor level futile reasons for all currently selected jobs
                    var debtorIds = JobActionController.Instance.SelectedAllocatedJobs.Select(x => x.DebtorId).Distinct();
                    // One job with OnlyUseDebtorDeliveryCodes true is enough to drop consignment
                    // reasons for the whole batch. Debtor reasons are always added.
                    futileReasons.AddRange(db.GetDebtorFutileReasons(debtorIds));
                }
                else
                {
                    AllocatedJob selectedJob = db.JobByConsignmentId(db.SelectedJobId);

                    if (selectedJob != null)
                    {
                        //Add Consignment level futile reasons if the job does not have OnlyUseDebtorDeliveryCodes set to true
                        if (!(selectedJob.OnlyUseDebtorDeliveryCodes ?? false))
                        {
                            futileReasons.AddRange(db.ConsignmentFutileReasons);
                        }

                        // From API 21.19 debtor reasons come from the local database. Older
                        // servers are asked for them per debtor over REST.
                        if (db.CurrentAPIVersionIsAtLeast(Database.APIVersion21_19))
                        {
                            //Add Debtor level futile reasons for currently selected job
                            futileReasons.AddRange(db.GetDebtorFutileReasons(selectedJob.DebtorId));
                        }
                        else
                        {
                            // A null response adds nothing, leaving only the consignment reasons,
                            // if any were added.
                            VELVATRO.DTO.FutileReasons futileReasonResponse = await RestService.Instance.RequestCustomDeliveryCodesListAsync(selectedJob.DebtorId);
                            if (futileReasonResponse != null)
                            {
                                // Only entries flagged IsFutileCode are kept. The enum
                                // ReturnOption is stored as an int so that it matches
                                // DBFutileReason, which later casts it back.
                                futileReasons.AddRange(
                                futileReasonResponse.Reasons
                                    .Where(reason => reason.IsFutileCode)
                                    .Select(reason => new DBFutileReason
                                    {
                                        DeliveryCodeId = reason.DeliveryCodeId,
                                        Code = reason.Code,
                                        Description = reason.Description,
                                        IsDeliveryCode = false,
                                        ReturnOption = (int)reason.ReturnOption,
                                        DebtorId = reason.DebtorId
                                    })
                                    .ToList());
                            }
                        }
                    }
                }
                // Only reached on success. On failure FutileReasons keeps its previous value (null
                // on the first load) and the error is sent to both the REST log and App Center.
                FutileReasons = new ObservableCollection<DBFutileReason>(futileReasons);
            }
            catch (Exception e)
            {
                string title = "Error loading futile reasons FutileReasonsViewModel.LoadFutileReasonsAsync";
                RestService.LogError(e, title);
                Crashes.TrackError(e, HelperFunctions.CrashesExtra(title));
            }
        }

        /// <summary>
        /// async void because it is the command target, so every branch's exceptions are caught
        /// here. Batch mode takes priority, then any selected detail lines, and only otherwise the
        /// whole job. Answering No changes nothing and leaves the page open.
        /// </summary>
        public async void OnFutileReasonRowTapped(DBFutileReason reason)
        {
            try
            {
                Database db = Database.Instance;

                if (JobActionController.Instance.InUse)
                {
                    var userResponse = await App.Current.MainPage.DisplayAlert("Job Futile", "Are you sure you want to mark the selected jobs as Futile?", "Yes", "No");
                    if (userResponse)
                    {
                        await JobActionController.Instance.FutileSelectedJobLegsAsync(reason);
                    }
                }
                else if (db.SelectedJobDetailLines != null && db.SelectedJobDetailLines.Count(f => f.Selected == true) > 0)
                {
                    // Reached only outside batch mode and when at least one detail line cell is
                    // Selected.
                    var userResponse = await App.Current.MainPage.DisplayAlert("Item Futile", "Are you sure you want to mark the selected item(s) as Futile?", "Yes", "No");
                    if (userResponse)
                    {
                        await MarkDetailLinesAsFutileAsync(db, reason);
                    }
                }
                else
                {
                    var userResponse = await App.Current.MainPage.DisplayAlert("Job Futile", "Are you sure you want to mark this job as Futile?", "Yes", "No");

                    if (userResponse)
                    {
                        await MarkSelectedLegAsFutileAsync(db, reason);
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra("FutileReasonsViewModel.OnFutileReasonRowTapped"));
            }
        }

        /// <summary>
        /// Queues one message that lists all selected line IDs, then applies the reason to the
        /// matching lines of the local job. Requires a job at SelectedJobId, because job is used
        /// without a null check.
        /// </summary>
        private async Task MarkDetailLinesAsFutileAsync(Database db, DBFutileReason reason)
        {
            AllocatedJob job = db.JobByConsignmentId(db.SelectedJobId);

            RestService.EnqueueDetailLineFutileMessage(new FutileDetailLinesData()
            {
                ConsId = job.ConsignmentID,
                Code = reason.Code,
                FutileId = reason.DeliveryCodeId,
                msg = RestService.GeneratePUDMessageBody(-1, -1, -1),
                DetailIds = db.SelectedJobDetailLines.Where(f => f.Selected == true).Select(f => f.LineID).ToList()
            });

            //Update the matching detail lines
            foreach (var cellModel in db.SelectedJobDetailLines.Where(f => f.Selected == true))
            {
                // Each selected LineID is expected to exist in the job's lines. If one does not,
                // the assignment below throws, and OnFutileReasonRowTapped catches it.
                JobDetailLine modelToUpdate = job.JobDetailLines.Where(f => f.LineId == cellModel.LineID).FirstOrDefault();
                modelToUpdate.deliveryCodeId = reason.DeliveryCodeId;
                // Delivery lines record the return option. Pickup lines are only flagged
                // FutiledAtPickup and keep their ReturnOption.
                if (job.PickupOrDelivery == AllocationType.DELIVERY)
                {
                    modelToUpdate.ReturnOption = (FutileReason.ReturnOptions)reason.ReturnOption;
                }
                else
                {
                    modelToUpdate.FutiledAtPickup = true;
                }
            }

            // The open job page is refreshed before the pop, so it shows the updated lines once it
            // is visible again.
            App.FindOpenJobPageModel()?.RefreshJobUpdated();
            await App.NavigationPopAsync();
        }

        /// <summary>
        /// Queues a consignment futile message with the current GPS position. A delivery whose
        /// reason carries a return option keeps the job and adds a return leg. Every other case
        /// removes the job from the local database.
        /// </summary>
        private async Task MarkSelectedLegAsFutileAsync(Database db, DBFutileReason reason)
        {
            AllocatedJob job = db.JobByConsignmentId(db.SelectedJobId);

            // The position is awaited first so that the queued message carries it.
            GpsPosition currentPosition = await GpsUpdater.Instance.CurrentPositionAsync();
            RestService.EnqueueConsignmentFutileMessage(job.ConsignmentID, reason.Code, reason.DeliveryCodeId, job.PickupOrDelivery, currentPosition);

            if (job.PickupOrDelivery == AllocationType.DELIVERY && reason.ReturnOption != (int)FutileReason.ReturnOptions.None)
            {
                // The list is created if it is missing, because the leg-number step below reads
                // its Count.
                job.ReceiverLegs ??= new List<JobSenderReceiver>();
                HelperFunctions.CurrentLegAndType(job, out JobSenderReceiver currentLeg, out _);
                //Create a return leg
                JobSenderReceiver returnLeg;
                // A Driver return copies the sender as the destination. Any other return option
                // goes to the depot by name and suburb.
                if (reason.ReturnOption == (int)FutileReason.ReturnOptions.Driver)
                {
                    returnLeg = job.Sender.Copy();
                }
                else
                {
                    returnLeg = new JobSenderReceiver()
                    {
                        Name = db.DepotName,
                        Suburb = db.DepotSuburb
                    };
                }
                returnLeg.ReturnOption = (FutileReason.ReturnOptions)reason.ReturnOption;
                //Set leg number to be after all existing legs
                returnLeg.LegNumber = job.Receiver.LegNumber + job.ReceiverLegs.Count + 1;
                returnLeg.IsArrived = false;
                returnLeg.IsCompleted = false;
                job.ReceiverLegs.Add(returnLeg);
                // The current leg is closed, while the new return leg starts not arrived and not
                // completed.
                currentLeg.IsCompleted = true;

                //Update job detail lines
                foreach (var jobdetail in job.JobDetailLines)
                {
                    // Every detail line of the job takes the reason, not only selected ones.
                    jobdetail.deliveryCodeId = reason.DeliveryCodeId;
                    jobdetail.ReturnOption = (FutileReason.ReturnOptions)reason.ReturnOption;
                }

                App.FindOpenJobPageModel()?.RefreshJobUpdated();
                await App.NavigationPopAsync();
            }
            else
            {
                // The job leaves the local list and the selection is cleared to -1. Listeners are
                // notified before returning to the root page.
                db.RemoveAllocatedJob(job);
                db.SelectedJobId = -1;
                App.NotifyAllocatedJobsChanged();
                await App.NavigationPopToRootAsync();
            }
        }
    }
}
