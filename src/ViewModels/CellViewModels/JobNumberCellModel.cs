/*
 * Builds a job-number cell from an AllocatedJob, formatting references, times, cash, commission,
 * timeslot and dangerous-goods codes once in the constructor. The Is*Visible and Has* properties
 * only test whether those stored strings are non-blank, so a value the constructor leaves null
 * hides its row. CellType ties the cell to the JobNumber template.
 */
using VELVATRO.DTO;
using WelveRio.Resources;

namespace WelveRio.ViewModels.CellViewModels;

public class JobNumberCellModel : IJobCell
{
    public string JobNumber { get; set; }

    public string ChargeTo { get; set; }

    public string ServiceCode { get; set; }

    public string ReadyAt { get; set; }

    public Color ReadyAtColour { get; set; }

    public string CloseTime { get; set; }

    public string DeliveryRequested { get; set; }

    public string RunsheetTime { get; set; }

    public string SenderReference { get; set; }

    public string ReceiverReference { get; set; }

    public string GeneralInstructions { get; set; }

    public bool IsCashJob { get; set; }

    public string CashDescription { get; set; }

    public string CashToCollect { get; set; }

    private decimal? _subbieCommission { get; set; }
    /// <summary>
    /// Null gives an empty string; e.g. 7 gives "$7.00".
    /// </summary>
    public string SubbieCommission => _subbieCommission.HasValue ? $"${_subbieCommission:F2}" : string.Empty;

    public bool IsFood { get; set; }

    public string WindowHours { get; set; }
    public bool HasTimeslot { get; set; }
    public string TimeslotBookingReference1 { get; set; }
    public string TimeslotBookingReference2 { get; set; }

    public string DGList { get; set; }

    public JobViewTemplateSelector.JobCellType CellType => JobViewTemplateSelector.JobCellType.JobNumber;

    public JobNumberCellModel(AllocatedJob job)
    {
        JobNumber = job.JobNo;
        ChargeTo = job.CustomerName;
        // Wrapped in parentheses, e.g. code X becomes "(X)".
        ServiceCode = $"({job.SvcCode})";

        CloseTime = job.CloseTime.ToString("HH:mm");

        SenderReference = job.SenderRef;

        ReceiverReference = job.ReceiverRef;

        GeneralInstructions = job.GeneralInstructions;

        // A null DeliveryReqTime, or one equal to DateTime.MinValue, fails this lifted comparison,
        // so DeliveryRequested stays null and its row is hidden.
        if (job.DeliveryReqTime > DateTime.MinValue)
            DeliveryRequested = job.DeliveryReqTime.Value.ToString("ddd HH:mm");

        if (job.RunsheetTime > DateTime.MinValue)
            RunsheetTime = job.RunsheetTime.Value.ToString();

        // E.g. 4 gives "4 hours"; zero or less leaves WindowHours null, so HasWindowOrTimeslot
        // then depends only on HasTimeslot.
        if (job.WindowHours > 0)
            WindowHours = $"{job.WindowHours} hours";

        IsFood = job.Food;

        HasTimeslot = job.Timeslot;
        TimeslotBookingReference1 = job.TimeslotBookingReference1;
        TimeslotBookingReference2 = job.TimeslotBookingReference2;

        _subbieCommission = job.SubbieCommission;

        // Joins the distinct non-blank DgCode values, sorted, with commas; e.g. codes 8, 3, blank
        // and 3 give "3, 8", and no codes give an empty string, so HasDG is false.
        DGList = string.Join(", ",
            job.JobDetailLines.Where(n => !string.IsNullOrWhiteSpace(n.DgCode)).Select(n => n.DgCode).Distinct()
               .Order());

        // if payment type is null, it means it is a non Scannable job (e.g. Manual POD job) and should not have cash
        if (job.PaymentType != null)
        {
            // Set for every job with a payment type, even when neither cash case below applies and
            // IsCashJob stays false.
            CashToCollect = $"${job.CashToCollect:F2}";
            if (job.PickupOrDelivery == AllocationType.Pickup && job.PaymentType.Value == CNPaymentType.Collect)
            {
                IsCashJob = true;
                CashDescription = "Collect On Pickup:";
            }
            else if (job.PickupOrDelivery == AllocationType.Delivery &&
                     job.PaymentType.Value == CNPaymentType.PaymentOnDelivery)
            {
                IsCashJob = true;
                CashDescription = "Collect On Delivery:";
            }
        }

        // Compares dates only: a later calendar day shows the weekday in the tomorrow colour,
        // while today or earlier shows only HH:mm in the default colour.
        if (job.ReadyAt.Date > DateTime.Now.Date)
        {
            ReadyAt = job.ReadyAt.ToString("ddd HH:mm");
            ReadyAtColour = AppResources.TomorrowTextColor;
        }
        else
        {
            ReadyAt = job.ReadyAt.ToString("HH:mm");
            ReadyAtColour = AppResources.DefaultTextColor;
        }
    }

    public bool IsDeliveryRequestedVisible => !string.IsNullOrWhiteSpace(DeliveryRequested);
    public bool IsRunsheetTimeVisible => !string.IsNullOrWhiteSpace(RunsheetTime);

    public bool IsSenderReferenceVisible => !string.IsNullOrWhiteSpace(SenderReference);

    public bool IsReceiverReferenceVisible => !string.IsNullOrWhiteSpace(ReceiverReference);

    public bool IsGeneralInstructionsVisible => !string.IsNullOrWhiteSpace(GeneralInstructions);

    public bool IsChargeToVisible => !string.IsNullOrWhiteSpace(ChargeTo);

    public bool HasWindow => !string.IsNullOrWhiteSpace(WindowHours);
    public bool HasWindowOrTimeslot => HasWindow || HasTimeslot;

    public bool HasBookingReference1 => !string.IsNullOrWhiteSpace(TimeslotBookingReference1);
    public bool HasBookingReference2 => !string.IsNullOrWhiteSpace(TimeslotBookingReference2);

    public bool HasDG => !string.IsNullOrWhiteSpace(DGList);

    public bool ShowSubbieCommission => _subbieCommission != null;
}
