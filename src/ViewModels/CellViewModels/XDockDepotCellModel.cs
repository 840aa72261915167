/*
 * Cell model for an XDock depot row, carrying only a fixed description and its cell type.
 */
namespace WelveRio.ViewModels.CellViewModels;

public class XDockDepotCellModel : IJobCell
{
    public JobViewTemplateSelector.JobCellType CellType => JobViewTemplateSelector.JobCellType.XdockDepot;

    public string Description { get; }

    public XDockDepotCellModel(string description)
    {
        Description = description;
    }
}
