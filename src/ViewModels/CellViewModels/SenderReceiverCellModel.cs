/*
 * Presents one sender or receiver leg of a job as a bindable cell with arrive, futile and complete
 * commands. The constructor decides what shows. Address, instructions and action buttons appear
 * only for an incomplete leg in the full view; colour and font size follow tomorrow or completed
 * state; readiness to complete follows the arrival setting in Database.Instance. SetIsArrived is
 * the one later change that raises notifications.
 */
using System.ComponentModel;
using System.Text;
using System.Windows.Input;
using VELVATRO.DTO;
using WelveRio.Resources;
using Microsoft.Maui.Devices;

namespace WelveRio.ViewModels.CellViewModels;

public class SenderReceiverCellModel : BaseNotifyPropertyChanged, IJobCell
{
    private ICommand _arrivedCommand;
    private ICommand _futileCommand;
    private ICommand _completeCommand;

    public JobViewTemplateSelector.JobCellType CellType => JobViewTemplateSelector.JobCellType.SenderReceiver;
    public JobSenderReceiver SenderReceiver { get; }
    public int LegNumber { get; }

    /// <summary>
    /// Created once, on first read. It forwards to the open job page model and does nothing when
    /// none is found.
    /// </summary>
    public ICommand ArrivedCommand => _arrivedCommand ??= new Command(async () =>
    {
        var page = App.FindOpenJobPageModel();
        if (page != null)
        {
            await page.JobArrivedAction();
        }
    });

    public ICommand FutileCommand => _futileCommand ??= new Command(async () =>
    {
        await App.NavigationPushAsync(new FutileReasonsPage());
    });

    public ICommand CompleteCommand => _completeCommand ??= new Command(() =>
    {
        var page = App.FindOpenJobPageModel();
        page?.LegCompletedAction();
    });

    public Color TextColour { get; private set; } = AppResources.DefaultTextColor;

    public SenderReceiverCellModel(JobSenderReceiver senderReceiver, string description, string instructions, bool onlyShowName,
                                   bool isPickup,
                                   bool boolIsForTomorrow, int currentLegNumber,
                                   bool preventJobActions)
    {
        SenderReceiver = senderReceiver.Copy();
        Description = description;
        Name = senderReceiver.Name;
        LegNumber = senderReceiver.LegNumber;

        SRImage = isPickup ? "direct_job_pup.png" : $"direct_job_del_{AppResources.IconThemeSuffix}.png";

        // Skipped for onlyShowName or completed legs, which leaves Address and Instructions null
        // and both AreActionButtonsVisible and AllowFutile false.
        if (!onlyShowName && !senderReceiver.IsCompleted)
        {
            Instructions = instructions;

            var address = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(senderReceiver.Address1))
            {
                address.AppendLine(senderReceiver.Address1);
            }

            if (!string.IsNullOrWhiteSpace(senderReceiver.Address2))
            {
                address.AppendLine(senderReceiver.Address2);
            }

            if (!string.IsNullOrWhiteSpace(senderReceiver.Address3))
            {
                address.AppendLine(senderReceiver.Address3);
            }

            // The suburb and postcode line is always added; e.g. Address1 "1 High St", blank
            // Address2 and Address3, suburb "Hill" and postcode "3000" give two lines, and Trim
            // drops the trailing newline.
            address.AppendLine($"{senderReceiver.Suburb}, {senderReceiver.Postcode}");
            Address = address.ToString().Trim();

            // Buttons appear only on the leg whose number matches currentLegNumber, and never when
            // preventJobActions is set.
            AreActionButtonsVisible = !preventJobActions && senderReceiver.LegNumber == currentLegNumber;
            if (!Database.Instance.DisallowFutile)
            {
                AllowFutile = senderReceiver.ReturnOption == FutileReason.ReturnOptions.ReturnTo;
            }
        }

        NameFontSize = DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android ? 20 : 18;
        // Tomorrow takes precedence, so a completed leg for tomorrow keeps the tomorrow colour and
        // the larger font.
        if (boolIsForTomorrow)
            SetTextForTomorrow();
        else if (senderReceiver.IsCompleted)
            SetTextAsCompleted();

        IsArrived = senderReceiver.IsArrived;
        var forceArrivalSetting = Database.Instance.ForceArrivalBeforeCompletion;
        // With ForceArrivalBeforeCompletion off, the leg is ready at once; with it on, only after
        // arrival.
        ReadyToComplete = !forceArrivalSetting || IsArrived;
    }

    /// <summary>
    /// Changes colour and font size without raising change notification.
    /// </summary>
    public void SetTextAsCompleted()
    {
        TextColour = _COMPLETED_COLOUR;
        NameFontSize = DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android ? 16 : 14;
    }

    public void SetTextForTomorrow()
    {
        TextColour = AppResources.TomorrowTextColor;
    }

    public void SetIsArrived()
    {
        IsArrived = true;
        ReadyToComplete = true;
        OnPropertyChanged(nameof(IsArrived));
        OnPropertyChanged(nameof(ReadyToComplete));
    }

    public string SRImage { get; }
    public string Description { get; }
    public string Name { get; }
    public string Address { get; }
    public string Instructions { get; }
    public string LegStatusImage { get; }
    public bool AreActionButtonsVisible { get; }
    public bool IsArrived { get; private set; }
    public bool ReadyToComplete { get; private set; }
    public bool AllowFutile { get; }
    public double NameFontSize { get; private set; }

    public bool ShowAddress => !string.IsNullOrWhiteSpace(Address);
    public bool IsInstructionsVisible => !string.IsNullOrWhiteSpace(Instructions);

    private static readonly Color _COMPLETED_COLOUR = Colors.Gray;
}
