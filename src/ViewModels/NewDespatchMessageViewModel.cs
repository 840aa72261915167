/*
 * Presents the next despatch message awaiting acknowledgement, read once from the database at
 * construction. The driver can acknowledge it, or acknowledge and reply. Acknowledging queues a
 * read message, marks the message read, stops the new-message timer and resumes the display queue.
 * Reply then opens the driver message page. Exceptions from either button go to crash tracking
 * instead of propagating.
 */
using System.Windows.Input;
using WelveRio.Misc;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels;

public class NewDespatchMessageViewModel : BaseViewModel
{
    public string From => _message?.From ?? string.Empty;

    /// <summary>
    /// Formats as short day name, day/month and 24-hour time; null when there is no message.
    /// </summary>
    public string SentAt => _message?.SentAt.ToString("ddd dd/MM HH:mm");

    public string MessageText => _message?.Message;

    private readonly DespatchMessage _message;
    private ICommand _acknowledgeClickCommand;
    private ICommand _replyClickCommand;

    public NewDespatchMessageViewModel()
    {
        _message = Database.Instance.NextAcknowledgeMessage;
    }

    public ICommand AcknowledgeClickCommand
    {
        get
        {
            return _acknowledgeClickCommand ?? (_acknowledgeClickCommand = new Command(OnAcknowledgeButtonClicked));
        }
    }

    public ICommand ReplyClickCommand
    {
        get
        {
            return _replyClickCommand ?? (_replyClickCommand = new Command(OnReplyButtonClicked));
        }
    }

    private void OnAcknowledgeButtonClicked()
    {
        try
        {
            AcknowledgeDespatchMessage();            
        }
        catch (Exception ex)
        {
            Crashes.TrackError (ex,HelperFunctions.CrashesExtra("NewDespatchMessageViewModel.OnAcknowledgeButtonClicked"));    
        }
    }

    /// <summary>
    /// As an async void command handler, this method relies on the try/catch to keep failures from
    /// escaping.
    /// </summary>
    private async void OnReplyButtonClicked()
    {
        try
        {
            AcknowledgeDespatchMessage();

            var ndmView = new NewDriverMessagePage();

            await App.NavigationPushAsync(ndmView);
        }
        catch (Exception ex)
        {
            Crashes.TrackError (ex,HelperFunctions.CrashesExtra("NewDespatchMessageViewModel.OnReplyButtonClicked"));            
        }
    }

    /// <summary>
    /// Shared by both buttons, so replying also acknowledges the message before the new page opens.
    /// </summary>
    private void AcknowledgeDespatchMessage()
    {
        RestService.EnqueueDespatchMessageReadMessage (_message);
        _message.IsRead = true;
        App.StopPlayNewMsgTimer();
        DisplayQueue.Instance.ResumeQueue();
    }
}
