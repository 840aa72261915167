/*
 * Plain section entry with a description, id and optional parent id.
 */
namespace WelveRio.ViewModels.CellViewModels;

public class SectionCellViewModel
{
    public string Description { get; set; }
    public int Id;
    public int? ParentId;
}
