/*
 * Chooses the cell template for each job list item from the CellType the item reports. All six
 * templates are built once in the constructor and reused for every item.
 */
using WelveRio.ViewModels.CellViewModels;

// All the code in this file is included in all platforms.
namespace WelveRio;

public class JobViewTemplateSelector : DataTemplateSelector
{
	/// <summary>
	/// Each value maps to exactly one template in OnSelectTemplate.
	/// </summary>
	public enum JobCellType
	{
		JobNumber,
		SenderReceiver,
		FreightSummary,
		XdockDepot,
		ContainerSummary,
		TrailerSummary
	}

	private readonly DataTemplate _jobNumberTemplate;
	private readonly DataTemplate _senderReceiverTemplate;
	private readonly DataTemplate _freightSummaryTemplate;
	private readonly DataTemplate _xdockDepot;
	private readonly DataTemplate _containerSummary;
	private readonly DataTemplate _trailerSummary;

	public JobViewTemplateSelector()
	{
		this._jobNumberTemplate = new DataTemplate(typeof(JobNumberViewCell));
		this._senderReceiverTemplate = new DataTemplate(typeof(SenderReceiverViewCell));
		this._freightSummaryTemplate = new DataTemplate(typeof(FreightSummaryViewCell));
		this._xdockDepot = new DataTemplate(typeof(XDockDepotViewCell));
		this._containerSummary = new DataTemplate(typeof(ContainerInfoViewCell));
		this._trailerSummary = new DataTemplate(typeof(TrailerInfoViewCell));
	}

	/// <summary>
	/// Returns null for items that are not IJobCell and for any CellType value without a case.
	/// </summary>
	protected override DataTemplate? OnSelectTemplate(object? item, BindableObject? container)
	{
		return item is IJobCell cell
			? cell.CellType switch
			{
				JobCellType.JobNumber => _jobNumberTemplate,
				JobCellType.SenderReceiver => _senderReceiverTemplate,
				JobCellType.FreightSummary => _freightSummaryTemplate,
				JobCellType.XdockDepot => _xdockDepot,
				JobCellType.ContainerSummary => _containerSummary,
				JobCellType.TrailerSummary => _trailerSummary,
				_ => default
			}
			: default;
	}
}
