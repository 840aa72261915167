/*
 * Lists jobs waiting for the driver to acknowledge, either newly allocated or unallocated, and
 * sends the acknowledgements to the server. The page type picks the shared job collection from
 * Database and the messenger subscriptions. Those subscriptions add incoming jobs, remove
 * withdrawn ones and answer other code's questions about what the screen holds. Clicking
 * acknowledge unregisters them, stops the matching alert timer, queues the messages, updates local
 * job state and resumes the display queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using MvvmHelpers;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Controls;
using WelveRio.Messages;
using VELVATRO.DTO;
using WelveRio.Misc;
using WelveRio.UIClasses;

namespace WelveRio.ViewModels;

public class MultiJobAcknowledgeViewModel : BaseViewModel
{
    private ICommand _acknowledgeClickCommand;
    public string Title => PageType == MultiJobAcknowledgePage.PageType.Unallocate ? "Unallocated Jobs" : "Acknowledge Jobs";
    public ObservableRangeCollection<JobForAcknowledgement> AcknowledgementJobs { get; private set; }
    public int ReceivedCount => AcknowledgementJobs?.Count ?? 0;
    public int AcknowledgedCount => AcknowledgementJobs?.Count(a => a.Checked) ?? 0;
    public ICommand AcknowledgeClickCommand => _acknowledgeClickCommand ?? (_acknowledgeClickCommand = new Command(OnAcknowledgeButtonClicked));
    public MultiJobAcknowledgePage.PageType PageType { get; private set; }
    /// <summary>
    /// Server API version from which allocated jobs are acknowledged in one batch message.
    /// </summary>
    static Version _multiAcknowledgementApiVersion = new Version("18.10.6907");

    public MultiJobAcknowledgeViewModel(MultiJobAcknowledgePage.PageType pageType)
    {
        PageType = pageType;
        // Allocate and Unallocate bind to collections held by Database, so changes here are seen
        // there too. Any other type gets an empty, unshared list.
        switch (PageType)
        {
            case MultiJobAcknowledgePage.PageType.Allocate:
                AcknowledgementJobs = Database.Instance.JobsForAcknowledgement;
                // Request handlers reply for as long as the screen stays registered, letting other
                // code ask whether it is showing and which jobs it holds.
                StrongReferenceMessenger.Default.Register<IsJobAcknowledgementScreenShowingRequest>(this, (r, m) => m.Reply(true));
                StrongReferenceMessenger.Default.Register<IsJobOnAcknowledgementScreenRequest>(this, (r, m) => m.Reply(IsJobOnAcknowledgementScreen(m.JobId)));
                StrongReferenceMessenger.Default.Register<AreAnyJobsOnAcknowledgementScreenRequest>(this, (r, m) => m.Reply(AnyJobsOnAcknowledgementScreen()));
                StrongReferenceMessenger.Default.Register<NewAcknowledgementJobEvent>(this, (r, m) => AddJobs(m.NewAllocatedJobs));
                StrongReferenceMessenger.Default.Register<RemoveJobAcknowledgementEvent>(this, (r, m) => RemoveJobAcknowledgement(m.ConsignmentId));
                break;
            case MultiJobAcknowledgePage.PageType.Unallocate:
                AcknowledgementJobs = Database.Instance.JobsForUnallocate;
                StrongReferenceMessenger.Default.Register<IsUnallocatedJobAcknowledgementScreenShowingRequest>(this, (r, m) => m.Reply(true));
                StrongReferenceMessenger.Default.Register<NewUnallocatedJobEvent>(this, (r, m) => AddJobs(new[] { m.UnAllocatedJob }));
                break;
            default:
                AcknowledgementJobs = new ObservableRangeCollection<JobForAcknowledgement>();
                break;
        }
    }

    /// <summary>
    /// Must mirror the constructor's registrations for each page type, because the strong-reference
    /// messenger keeps the view model alive until then.
    /// </summary>
    public void UnregisterMessenger()
    {
        switch (PageType)
        {
            case MultiJobAcknowledgePage.PageType.Allocate:
                StrongReferenceMessenger.Default.Unregister<IsJobAcknowledgementScreenShowingRequest>(this);
                StrongReferenceMessenger.Default.Unregister<IsJobOnAcknowledgementScreenRequest>(this);
                StrongReferenceMessenger.Default.Unregister<AreAnyJobsOnAcknowledgementScreenRequest>(this);
                StrongReferenceMessenger.Default.Unregister<NewAcknowledgementJobEvent>(this);
                StrongReferenceMessenger.Default.Unregister<RemoveJobAcknowledgementEvent>(this);
                break;
            case MultiJobAcknowledgePage.PageType.Unallocate:
                StrongReferenceMessenger.Default.Unregister<IsUnallocatedJobAcknowledgementScreenShowingRequest>(this);
                StrongReferenceMessenger.Default.Unregister<NewUnallocatedJobEvent>(this);
                break;
        }
    }

    /// <summary>
    /// Skips jobs whose JobNo is already listed, so repeated events do not duplicate rows.
    /// </summary>
    public void AddJobs(IReadOnlyCollection<AllocatedJob> jobs)
    {
        foreach (var job in jobs)
        {
            if (!AcknowledgementJobs.Any(x => x.JobNo == job.JobNo))
                AcknowledgementJobs.Add(HelperFunctions.CreateAcknowledgementJob(job));
        }
        OnPropertyChanged(nameof(ReceivedCount));
    }

    private void RemoveJobAcknowledgement(int consignmentId)
    {
        var acknowledgementJob = AcknowledgementJobs.Where(f => f.ConsignmentID == consignmentId).FirstOrDefault();
        if (acknowledgementJob != null)
        {
            AcknowledgementJobs.Remove(acknowledgementJob);
            OnPropertyChanged(nameof(ReceivedCount));
        }

        // Runs even when no matching job was found. Once the list is empty, the screen stops
        // listening, silences the acknowledgement timer and lets queued displays continue.
        if (AcknowledgementJobsCount == 0)
        {
            UnregisterMessenger();
            App.StopPlayAckTimer();
            DisplayQueue.Instance.ResumeQueue();
        }
    }

    public int AcknowledgementJobsCount => AcknowledgementJobs?.Count ?? 0;
    public bool IsJobOnAcknowledgementScreen(int consignmentId) => AcknowledgementJobs?.Any(f => f.ConsignmentID == consignmentId) ?? false;
    public bool AnyJobsOnAcknowledgementScreen() => AcknowledgementJobs?.Any() ?? false;

    void OnAcknowledgeButtonClicked()
    {
        try
        {
            IsBusy = true;

            UnregisterMessenger();
            if (PageType == MultiJobAcknowledgePage.PageType.Allocate)
            {
                App.StopPlayAckTimer();
            }
            else
            {
                App.StopPlayUnallocatedTimer();
            }

            var msg = RestService.GeneratePUDMessageBody();
            var db = Database.Instance;
            var runsheetId = 0;
            // Batch path: the runsheet comes from the first job, and each job is marked
            // acknowledged as ToList enumerates, before the message is queued.
            if (db.ApiVersion >= _multiAcknowledgementApiVersion && PageType == MultiJobAcknowledgePage.PageType.Allocate)
            {
                runsheetId = AcknowledgementJobs.First().RunsheetID;
                RestService.EnqueueMultipleAllocatedAcknowledgedMessage(new JobAcknowldgements
                {
                    AckDate = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    Msg = msg,
                    AckList = AcknowledgementJobs.Select(job =>
                    {
                        db.MarkJobAsAcknowledged(job.ConsignmentID);
                        return new JobAcknowldgements.JobAcknowledgement
                        {
                            ConsignmentId = job.ConsignmentID,
                            AllocationId = job.AllocationID,
                        };
                    }).ToList()
                });
            }
            else
            {
                // Per-job path for older APIs or unallocated jobs. Unallocated jobs are also
                // removed from the local store. The runsheet ID stays 0 here.
                foreach (var job in AcknowledgementJobs)
                {
                    if (PageType == MultiJobAcknowledgePage.PageType.Allocate)
                    {
                        RestService.EnqueueAllocatedAcknowledgedMessage(msg, job.ConsignmentID, job.AllocationID);
                        db.MarkJobAsAcknowledged(job.ConsignmentID);
                    }
                    else
                    {
                        RestService.EnqueueUnallocatedAcknowledgedMessage(msg, job.ConsignmentID, job.AllocationID);
                        db.RemoveUnallocatedJob(job.ConsignmentID);
                    }
                }
            }
            // The runsheet ID, possibly 0, decides whether the login checklist is queued for that
            // runsheet.
            if(HelperFunctions.CheckAndUpdateCurrentRunsheetId(runsheetId))
            {
                HelperFunctions.ShowDriverLoginChecklistPage(DriverCheckListViewModel.WorkflowType.PudRunsheet,db.LoggedInFleetGroupId,runsheetId, setAsMainPage: false, addToQueue: true);

            }
        }
        catch (Exception ex)
        {

            Crashes.TrackError(ex, HelperFunctions.CrashesExtra(nameof(MultiJobAcknowledgeViewModel) + "." + nameof(OnAcknowledgeButtonClicked)));
        }
        finally
        {
            IsBusy = false;
            // Runs on success and failure, so the display queue always resumes after a click.
            DisplayQueue.Instance.ResumeQueue();
        }
    }
}
