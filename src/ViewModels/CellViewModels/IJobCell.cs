namespace WelveRio.ViewModels.CellViewModels;

/// <summary>
/// Each Cell in a Job List shall be a IJobCell
/// </summary>
public interface IJobCell
{
    /// <summary>
    /// The template selector reads this value to choose which cell layout draws the item, so each
    /// cell view model must return a type it handles.
    /// </summary>
    JobViewTemplateSelector.JobCellType CellType { get; }
}
