/*
 * Cell model that exposes a job's one or two trailer unit numbers for the TrailerSummary template.
 */
using VELVATRO.DTO;

namespace WelveRio.ViewModels.CellViewModels;

public class TrailerInfoCellViewModel : IJobCell
{
    public AllocatedJob AllocatedJob { get; }
    public JobViewTemplateSelector.JobCellType CellType => JobViewTemplateSelector.JobCellType.TrailerSummary;

    readonly List<string> _trailers = new List<string>();

    public TrailerInfoCellViewModel(AllocatedJob job)
    {
        if (job != null)
        {
            AllocatedJob = job;
        }
    }

    /// <summary>
    /// Blank or whitespace unit numbers count as absent.
    /// </summary>
    public bool ShowTrailer1UnitNumber => !string.IsNullOrWhiteSpace(AllocatedJob.Trailer1UnitNumber);
    public bool ShowTrailer2UnitNumber => !string.IsNullOrWhiteSpace(AllocatedJob.Trailer2UnitNumber);

    /// <summary>
    /// Rebuilds the shared list on each read; e.g. T1 set and T2 blank gives "T1", both set gives
    /// "T1, T2", and neither gives an empty string.
    /// </summary>
    public string Trailers
    {
        get
        {
            _trailers.Clear();
            if (ShowTrailer1UnitNumber)
                _trailers.Add(AllocatedJob.Trailer1UnitNumber);
            if (ShowTrailer2UnitNumber)
                _trailers.Add(AllocatedJob.Trailer2UnitNumber);

            return !ShowTrailer1UnitNumber && !ShowTrailer2UnitNumber ? string.Empty : string.Join(", ", _trailers);
        }
    }
}
