/*
 * Builds the ordered list of display cells for one consignment job and handles the driver actions
 * available on it. The constructor reads the currently selected job from the Database singleton
 * and stores its consignment ID. Every later lookup uses that stored ID, so the view model stays
 * tied to the job it opened with. Cell generation picks one of three layouts by allocation type,
 * with a job-number cell first and the freight summary cell last. The arrived action confirms with
 * the driver, enqueues a leg status update, updates the local job and marks the matching cell. The
 * leg-completed action confirms, then hands the job ID to JobActionController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using WelveRio.ViewModels.CellViewModels;
using VELVATRO.DTO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using WelveRio.Misc;
using Command = Microsoft.Maui.Controls.Command;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;

namespace WelveRio.ViewModels
{
    public class JobPageViewModel : BaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Used only to resolve JobActionMenuPage when ActionCommand runs.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Set from PickupOrDelivery, not AllocationType, and later used to choose between the
        /// ArrivedPickup and ArrivedDelivery statuses.
        /// </summary>
        private bool _isPickup;
        /// <summary>
        /// Kept as a field so RegenerateFreightSummary can remove this exact instance.
        /// RefreshJobUpdated re-adds the same instance rather than building a new one.
        /// </summary>
        private FreightSummaryCellModel _freightSummaryCellModel;
        /// <summary>
        /// Stays -1 until the constructor copies the job's ConsignmentID into it.
        /// </summary>
        private int _jobId = -1;
        /// <summary>
        /// List order is display order: cells are only ever appended, apart from the freight
        /// summary swap.
        /// </summary>
        public ObservableCollection<IJobCell> JobDetails { get; } = new();
        public JobPageViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            var db = Database.Instance;
            var selectedJob = db.JobByConsignmentId(db.SelectedJobId);
            _isPickup = selectedJob.PickupOrDelivery == AllocationType.Pickup;
            _jobId = selectedJob.ConsignmentID;
            _freightSummaryCellModel = new FreightSummaryCellModel(selectedJob);
            // Must run after the freight summary field is assigned, because GenerateViewCells
            // appends that field as its last cell.
            GenerateViewCells(db, selectedJob);
        }
        /// <summary>
        /// Looks the job up again on every read, so it reflects the current database value rather
        /// than the value at construction.
        /// </summary>
        public bool ProcessingAgentHeldJob => Database.Instance.JobByConsignmentId(_jobId).AgentHeldToDepot;
        /// <summary>
        /// Re-reads the job and recomputes the pickup flag, then rebuilds every cell from empty;
        /// the freight summary instance from construction is reused.
        /// </summary>
        public void RefreshJobUpdated()
        {
            var db = Database.Instance;
            var selectedJob = db.JobByConsignmentId(_jobId);
            _isPickup = selectedJob.PickupOrDelivery == AllocationType.Pickup;
            //Clear previous job details
            JobDetails.Clear();
            GenerateViewCells(db,selectedJob);
        }
        /// <summary>
        /// Removing and re-adding moves the summary to the end of the list. If the old instance is
        /// not present, Remove does nothing and the new cell is still appended.
        /// </summary>
        public void RegenerateFreightSummary(AllocatedJob selectedJob)
        {
            JobDetails.Remove(_freightSummaryCellModel);
            _freightSummaryCellModel = new FreightSummaryCellModel(selectedJob);
            JobDetails.Add(_freightSummaryCellModel);
        }
        /// <summary>
        /// Appends, in order: job number, optional container and trailer cells, the type-specific
        /// cells, then the freight summary. If anything throws, the error is logged and an alert
        /// shown. Cells added before the failure stay in the list, and the freight summary is not
        /// added.
        /// </summary>
        private void GenerateViewCells(Database db, AllocatedJob selectedJob)
        {
            // Declared outside the try block so the catch block can include its leg number in the
            // log.
            JobSenderReceiver currentLeg = null;
            try
            {
                JobDetails.Add(new JobNumberCellModel(selectedJob));
                // Compares calendar dates only: a job ready later today gives false, and one ready
                // at any time from the next midnight onward gives true.
                var jobForTomorrow = selectedJob.ReadyAt.Date > DateTime.Now.Date;
                var preventJobActions = HelperFunctions.PreventJobActions(db, selectedJob);
                HelperFunctions.CurrentLegAndType(selectedJob, out currentLeg, out var currentLegType);
                if (selectedJob.ContainerInfo != null)
                {
                    // Needs at least one identifier (container number, release number or a
                    // positive pre-advice ID) and a temperature above zero. For example, a
                    // container number with temperature 0 shows no container cell.
                    if ((!string.IsNullOrEmpty(selectedJob.ContainerInfo.ContainerNumber) ||
                         !string.IsNullOrEmpty(selectedJob.ContainerInfo.ReleaseNumber) ||
                         selectedJob.ContainerInfo.PreAdviceID > 0) &&
                        selectedJob.ContainerInfo.Temperature > 0)
                    {
                        JobDetails.Add(new ContainerInfoCellViewModel(selectedJob));
                    }
                }
                // Shown when either trailer unit number has non-whitespace text.
                if (!string.IsNullOrWhiteSpace(selectedJob.Trailer1UnitNumber) || !string.IsNullOrWhiteSpace(selectedJob.Trailer2UnitNumber))
                {
                    JobDetails.Add(new TrailerInfoCellViewModel(selectedJob));
                }
                // The three type checks are tried in order. An allocation type in none of them
                // gets only the job number, optional container and trailer cells, and the freight
                // summary.
                if (JobTypeIsPickupToDepot(selectedJob))
                {
                    GeneratePickupToDepotViewCells(selectedJob, jobForTomorrow, preventJobActions, currentLeg!);
                }
                else if (JobTypeIsExDepotDelivery(selectedJob))
                {
                    GenerateExDepotDeliveryViewCells(selectedJob, jobForTomorrow, preventJobActions, currentLeg!);
                }
                else if (JobTypeIsDirect(selectedJob))
                {
                    GenerateDirectJobViewCells(selectedJob, jobForTomorrow, preventJobActions, currentLeg!);
                }
                JobDetails.Add(_freightSummaryCellModel);
            }
            catch (Exception ex)
            {
                // The null-conditional operators keep the log message itself from throwing when
                // the job or leg is missing.
                RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} - Job No: {selectedJob?.JobNo} Current Leg: {currentLeg?.LegNumber}");
                // Not awaited, because this method is synchronous; the alert runs on without
                // blocking cell generation.
                App.Current.MainPage.DisplayAlert("App Exception", "An error has occurred displaying the job data", "OK");
            }
        }
        /// <summary>
        /// The sender carries the current leg number, followed by any extra sender legs and a depot
        /// "Return To:" cell. Across all layouts, the fifth cell argument is true for sender-side
        /// cells and false for receiver-side ones.
        /// </summary>
        private void GeneratePickupToDepotViewCells(AllocatedJob selectedJob, bool jobForTomorrow, bool preventJobActions, JobSenderReceiver currentLeg)
        {
            JobDetails.Add(new SenderReceiverCellModel(selectedJob.Sender, "Pickup From:", selectedJob.PickupInstructions, false, true, jobForTomorrow, currentLeg.LegNumber, preventJobActions));
            if (selectedJob.SenderLegs != null && selectedJob.SenderLegs.Count > 0)
            {
                AddSenderLegs(selectedJob, jobForTomorrow, currentLeg.LegNumber, preventJobActions);
            }
            JobDetails.Add(new XDockDepotCellModel("Return To:"));
            // The receiver cell is added only when it has a non-blank name. It is given leg number
            // -1 instead of the current leg.
            if (!string.IsNullOrWhiteSpace(selectedJob.Receiver.Name))
            {
                JobDetails.Add(new SenderReceiverCellModel(selectedJob.Receiver, "Receiver:", selectedJob.DeliveryInstructions, true, false, jobForTomorrow, -1, preventJobActions));
            }
        }
        /// <summary>
        /// Reverse of the pickup layout: the sender is shown with leg number -1, then a depot
        /// "Collect From:" cell, then the receiver with the current leg number, then any extra
        /// receiver legs.
        /// </summary>
        private void GenerateExDepotDeliveryViewCells(AllocatedJob selectedJob, bool jobForTomorrow, bool preventJobActions, JobSenderReceiver currentLeg)
        {
            JobDetails.Add(new SenderReceiverCellModel(selectedJob.Sender, "Sender:", selectedJob.PickupInstructions, true, true, jobForTomorrow, -1, preventJobActions));
            JobDetails.Add(new XDockDepotCellModel("Collect From:"));
            JobDetails.Add(new SenderReceiverCellModel(selectedJob.Receiver, "Deliver To:",
                selectedJob.DeliveryInstructions, false, false, jobForTomorrow, currentLeg.LegNumber, preventJobActions));
            if (selectedJob.ReceiverLegs != null && selectedJob.ReceiverLegs.Count > 0)
            {
                AddReceiverLegs(selectedJob, jobForTomorrow, currentLeg.LegNumber, preventJobActions);
            }
        }
        /// <summary>
        /// No depot cell here. The sender and receiver cells both carry the current leg number.
        /// </summary>
        private void GenerateDirectJobViewCells(AllocatedJob selectedJob, bool jobForTomorrow, bool preventJobActions, JobSenderReceiver currentLeg)
        {
            JobDetails.Add(new SenderReceiverCellModel(selectedJob.Sender, "Pickup From:", selectedJob.PickupInstructions, false, true, jobForTomorrow, currentLeg.LegNumber, preventJobActions));
            if (selectedJob.SenderLegs != null && selectedJob.SenderLegs.Count > 0)
            {
                AddSenderLegs(selectedJob, jobForTomorrow, currentLeg.LegNumber, preventJobActions);
            }
            JobDetails.Add(new SenderReceiverCellModel(selectedJob.Receiver, "Deliver To:", selectedJob.DeliveryInstructions, false, false, jobForTomorrow, currentLeg.LegNumber, preventJobActions));
            if (selectedJob.ReceiverLegs != null && selectedJob.ReceiverLegs.Count > 0)
            {
                AddReceiverLegs(selectedJob, jobForTomorrow, currentLeg.LegNumber, preventJobActions);
            }
        }
        /// <summary>
        /// Four allocation types use the pickup-to-depot layout.
        /// </summary>
        private bool JobTypeIsPickupToDepot(AllocatedJob selectedJob)
        {
            return (selectedJob.AllocationType == AllocationType.ExportReverseLogisticsPickup ||
                    selectedJob.AllocationType == AllocationType.ExportPickup ||
                    selectedJob.AllocationType == AllocationType.Pickup ||
                    selectedJob.AllocationType == AllocationType.InwardJob);
        }
        /// <summary>
        /// Four allocation types use the ex-depot delivery layout.
        /// </summary>
        private bool JobTypeIsExDepotDelivery(AllocatedJob selectedJob)
        {
            return (selectedJob.AllocationType == AllocationType.ExportReverseLogisticsDelivery ||
                    selectedJob.AllocationType == AllocationType.ExportDelivery ||
                    selectedJob.AllocationType == AllocationType.Delivery ||
                    selectedJob.AllocationType == AllocationType.OutboundJob);
        }
        /// <summary>
        /// Two allocation types use the direct layout.
        /// </summary>
        private bool JobTypeIsDirect(AllocatedJob selectedJob)
        {
            return (selectedJob.AllocationType == AllocationType.PartnerToPartner ||
                    selectedJob.AllocationType == AllocationType.Direct);
        }
        /// <summary>
        /// Every sender leg gets the same current leg number and the "Pickup From:" title.
        /// </summary>
        private void AddSenderLegs(AllocatedJob selectedJob, bool jobForTomorrow, int currentLegNumber, bool preventJobActions)
        {
            foreach (var senderLeg in selectedJob.SenderLegs)
            {
                JobDetails.Add(new SenderReceiverCellModel(senderLeg, "Pickup From:", senderLeg.Instructions, false, true, jobForTomorrow, currentLegNumber, preventJobActions));
            }
        }
        /// <summary>
        /// Title and fourth argument follow ReturnOption. ReturnToDepot gives "Return To Depot:"
        /// and true. ReturnToSender gives "Return To Sender:" and false. Any other value gives
        /// "Deliver To:" and false.
        /// </summary>
        private void AddReceiverLegs(AllocatedJob selectedJob, bool jobForTomorrow, int currentLegNumber, bool preventJobActions)
        {
            foreach (var receiverLeg in selectedJob.ReceiverLegs)
            {
                var returnDepot = false;
                var returnText = "Deliver To:";
                if (receiverLeg.ReturnOption == FutileReason.ReturnOptions.ReturnToDepot)
                {
                    returnDepot = true;
                    returnText = "Return To Depot:";
                }
                else if (receiverLeg.ReturnOption == FutileReason.ReturnOptions.ReturnToSender)
                {
                    returnText = "Return To Sender:";
                }
                JobDetails.Add(new SenderReceiverCellModel(receiverLeg, returnText, receiverLeg.Instructions, returnDepot, false, jobForTomorrow, currentLegNumber, preventJobActions));
            }
        }
        /// <summary>
        /// Created on first access and then reused. While the driver is on break it only shows an
        /// alert; otherwise it navigates to the action menu page.
        /// </summary>
        public ICommand ActionCommand =>
            _actionCommand ?? (_actionCommand = new Command(async () =>
            {
                try
                {
                    if (Database.Instance.OnBreak)
                    {
                        await App.Current.MainPage.DisplayAlert("Driver On Break", "Your currently set to 'On Break', and job actions cannot be performed whilst still on a break", "OK");
                        return;
                    }
                    await App.NavigationPushAsync(_serviceProvider.GetRequiredService<JobActionMenuPage>());
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, HelperFunctions.CrashesExtra("JobActionViewModel" + "." + nameof(ActionCommand)));
                }
            }));
        private ICommand _actionCommand;
        public ICommand PictureCommand =>
            _pictureCommand ?? (_pictureCommand = new Command(async () =>
            {
                // Exceptions are caught inside CheckCameraPermission, not here.
                await CheckCameraPermission();
            }));
        private ICommand _pictureCommand;
        /// <summary>
        /// Re-reads the job by stored ID and asks for confirmation. Only on "Yes" does it mark the
        /// leg object arrived, read the GPS position, enqueue the status update and refresh the UI.
        /// Exceptions are not caught here.
        /// </summary>
        internal async Task JobArrivedAction()
        {
            var db = Database.Instance;
            var selectedJob = db.JobByConsignmentId(_jobId);
            HelperFunctions.CurrentLegAndType(selectedJob, out var currentLeg, out var type);
            if (await Application.Current.MainPage.DisplayAlert("Mark Job As Arrived",
                $"Are you sure you want to mark the {type} at {Environment.NewLine}'{currentLeg.Name}' as ARRIVED", "Yes", "No"))
            {
                currentLeg.IsArrived = true;
                var newStatus = _isPickup ? UpdateStatusType.ArrivedPickup : UpdateStatusType.ArrivedDelivery;
                var position = await GpsUpdater.Instance.CurrentPositionAsync();
                //send leg arrived status update
                var arrivedUpdate = new LegStatusUpdate()
                {
                    ConsignmentID = selectedJob.ConsignmentID,
                    Status = (int)newStatus,
                    EventTime = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    Position = position,
                    FleetCode = db.CommenceTripLinehaulFleetCode ?? db.LoggedInFleetCode,
                    DeviceId = db.DeviceUniqueId,
                    DriverId = db.LoggedInDriverID,
                    FleetId = db.CommenceTripLinehaulFleetId ?? db.LoggedInFleetId,
                    MobilityDeviceId = db.MobilityDeviceId,
                    LegNumber = currentLeg.LegNumber,
                    SRName = currentLeg.Name
                };
                // The update takes the linehaul trip fleet code and ID when they are set, else the
                // logged-in fleet values. Its event time is the local clock with the kind set to
                // Unspecified.
                RestService.EnqueueUpdateLegStatusMessage(selectedJob, arrivedUpdate);
                // The local status is set after enqueuing, and the notification that follows lets
                // job lists pick up the change.
                selectedJob.CompletionStatus = (int)newStatus;
                App.NotifyAllocatedJobsChanged();
                UpdateLegAsArrived(currentLeg);
            }
        }
        /// <summary>
        /// Marks the first cell whose type is exactly SenderReceiverCellModel and whose leg number
        /// matches; if none matches, nothing changes. Several cells can share a leg number: in a
        /// direct job on leg 1, the sender and receiver cells both carry 1, so only the sender
        /// cell, which comes first, is marked.
        /// </summary>
        private void UpdateLegAsArrived(JobSenderReceiver currentLeg)
        {
            var vmCell = (from f in JobDetails
                          where f.GetType() == typeof(SenderReceiverCellModel)
                          && ((SenderReceiverCellModel)f).LegNumber == currentLeg.LegNumber
                          select f).FirstOrDefault();
            (vmCell as SenderReceiverCellModel)?.SetIsArrived();
        }
        /// <summary>
        /// On confirmation, the rest of leg completion is left to JobActionController using the
        /// stored job ID. Any exception is sent to Crashes.
        /// </summary>
        internal async Task LegCompletedAction()
        {
            try
            {
                var db = Database.Instance;
                var selectedJob = db.JobByConsignmentId(_jobId);
                HelperFunctions.CurrentLegAndType(selectedJob, out var currentLeg, out var type);
                if (await Application.Current.MainPage.DisplayAlert("Mark Leg As Completed",
                    $"Are you sure you want to mark the {type} at {Environment.NewLine}'{currentLeg.Name}' as COMPLETED", "Yes", "No"))
                {
                    await JobActionController.Instance.StartLegCompletionAsync(_jobId);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra(nameof(JobPageViewModel) + "." + nameof(LegCompletedAction)));
            }
        }
        /// <summary>
        /// Asks for camera permission only if it is not already granted, and captures a photo only
        /// when the final status is Granted. On an exception the alert is shown before the error is
        /// logged.
        /// </summary>
        public async Task CheckCameraPermission()
        {
            try
            {
                var checkStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                if (checkStatus != PermissionStatus.Granted)
                {
                    checkStatus = await Permissions.RequestAsync<Permissions.Camera>();
                }
                if (checkStatus == PermissionStatus.Granted)
                {
                    await HelperFunctions.CaptureJobPhotoAsync(_jobId);
                }
                else
                {
                    await App.Current.MainPage.DisplayAlert("Camera Denied",
                        "To use camera functionality, camera permissions must be granted.", "OK");
                }
            }
            catch (Exception ex)
            {
                await App.Current.MainPage.DisplayAlert("Camera Exception", "An Error has occured with obtaining the camera permissions", "OK");
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }
        public ICommand NotifyCommand =>
            _notifyCommand ?? (_notifyCommand = new Command(async () =>
            {
                try
                {
                    // A new page instance is pushed on each invocation.
                    await App.NavigationPushAsync(new SelectNotifyReasonPage());
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, HelperFunctions.CrashesExtra("JobActionViewModel" + "." + nameof(NotifyCommand)));
                }
            }));
        private ICommand _notifyCommand;
        public ICommand MessageCommand =>
            _messageCommand ?? (_messageCommand = new Command(async () =>
            {
                try
                {
                    // The stored job ID is passed so the message page is tied to this job.
                    await App.NavigationPushAsync(new NewDriverMessagePage(_jobId));
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, HelperFunctions.CrashesExtra("JobActionViewModel" + "." + nameof(MessageCommand)));
                }
            }));
        private ICommand _messageCommand;
    }
}
