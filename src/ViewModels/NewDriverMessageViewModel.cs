/*
 * Backs the page where a driver writes a message to despatch, optionally choosing canned text.
 * Construction pauses the display queue and builds a job-number label from the job action
 * controller's selection. Sending trims the text and rejects blank input. When the controller is
 * in use, the message goes out as job messages through it. Otherwise the message is queued, stored
 * locally and the page closes.
 */
using System.Windows.Input;
using WelveRio.Misc;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels;

public class NewDriverMessageViewModel : BaseViewModel
{
    #region Private Fields

    private const string _CANCEL_TEXT         = "Cancel";
    private       string _newMessageText      = "";
    /// <summary>
    /// Left empty when there is no job selection, which hides the job number label through
    /// IsJobNumberVisible.
    /// </summary>
    private readonly      string _jobNumber   = "";
    private       ICommand _sendClickCommand;
    private       ICommand _cannedMessagesCommand;

    #endregion

    #region Public Properties
    
    public string NewMessageText
    {
        get => _newMessageText;
        set => SetProperty (ref _newMessageText, value);
    }

    public string JobNumber => $"Job Number: {_jobNumber}";

    public bool IsJobNumberVisible => !string.IsNullOrWhiteSpace (_jobNumber);

    public ICommand SendClickCommand => _sendClickCommand ?? (_sendClickCommand = new Command (OnSendButtonClicked));

    /// <summary>
    /// Choosing Cancel leaves the text unchanged; any other chosen string replaces it.
    /// </summary>
    public ICommand CannedMessagesCommand => _cannedMessagesCommand ?? (_cannedMessagesCommand = new Command(async()=>
                                                                                {
                                                                                    var result = await App.Current.MainPage.DisplayActionSheet ("Messages",
                                                                                                     _CANCEL_TEXT,
                                                                                                     null,
                                                                                                     Database.Instance.GetCannedMessagesStringArray());
                                                                                    
                                                                                    if (result != _CANCEL_TEXT)
                                                                                    {
                                                                                        NewMessageText = result;
                                                                                    }
                                                                                }));

    #endregion

    #region Constructors

    public NewDriverMessageViewModel()
    {
        // Paused while the driver writes; NewDespatchMessageViewModel's acknowledge step calls
        // ResumeQueue.
        DisplayQueue.Instance.PauseQueue();

        RestService.LogInformation ("Driver opened message");
        
        if (JobActionController.Instance.InUse)
        {
            var jobConsignments = JobActionController.Instance.SelectedJobIds;
            
            // One selected consignment shows its job number; a selection of 3 shows MULTIPLE; an
            // empty selection leaves the label hidden.
            if (jobConsignments.Count == 1)
            {
                //Get the job no for consignmentid
                _jobNumber = Database.Instance.JobByConsignmentId (jobConsignments.First()).JobNo;
            }
            else if(jobConsignments.Count > 0)
            {
                _jobNumber = "MULTIPLE";
            }
        }
    }
    
    #endregion

    #region Private Methods

    private async void OnSendButtonClicked()
    {
        try
        {
            // Whitespace-only text is rejected before anything is sent.
            if (string.IsNullOrWhiteSpace (NewMessageText.Trim()))
            {
                await App.Current.MainPage.DisplayAlert ("Invalid Driver Message", "Please enter some text before pressing the send button", "OK");
                return;
            }

            // In this branch nothing is stored locally and the page is not popped here.
            if (JobActionController.Instance.InUse)
            {
                // Use the JobActionController to send messages
                await JobActionController.Instance.SendDriverJobMessagesAsync (NewMessageText.Trim());
                return;
            }

            var messageText = NewMessageText.Trim();

            // Rebuilds the local time from its ticks so SentAt has Unspecified kind instead of
            // Local.
            var message = new DespatchMessage { Message = messageText, SentAt = new DateTime (DateTime.Now.Ticks, DateTimeKind.Unspecified) };

            RestService.EnqueueDriverMessage (message);
            
            Database.Instance.AddDriverMessage (message);

            // The page closes only after the message is queued and saved.
            await App.NavigationPopAsync();
        }
        catch (Exception ex)
        {
            Crashes.TrackError (ex,HelperFunctions.CrashesExtra("NewDriverMessageViewModel.OnSendButtonClicked"));    
        }
    }

    #endregion
}
