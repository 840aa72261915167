/*
 * Supports a two-level freight product picker in which parent-less products are groups and
 * choosing a group fills FreightProductList with its children. When the job has sender freight
 * products, both groups and children are limited to an allowed Id set taken from them. Otherwise
 * every product in the database is offered.
 */
using System.ComponentModel;
using System.Windows;

using CommunityToolkit.Mvvm.Input;

using WelveRio.Misc;
using WelveRio.SQLiteEx;

using VELVATRO.DTO;

using MvvmHelpers;

namespace WelveRio.ViewModels;

public class DetailLineEditViewModel : BaseViewModel, INotifyPropertyChanged
{
  public List<DBFreightProduct> FreightProductGroups { get; private set; }
  public ObservableRangeCollection<DBFreightProduct> FreightProductList { get; } = [];

  private DBFreightProduct _selectedFreightProductGroup;
  private readonly AllocatedJob _selectedJob;
  /// <summary>
  /// A null value means no restriction, and it is set only on the sender path.
  /// </summary>
  private IReadOnlyCollection<int> _allowedFreightProductIds;

  /// <summary>
  /// This is a case-insensitive substring filter sorted alphabetically, so "pal" over Pallet,
  /// Carton and Half pallet yields Half pallet and Pallet.
  /// </summary>
  public Func<string, ICollection<string>, ICollection<string>> SortingAlgorithm { get; } = (text, values) => values
      .Where(x => x.Contains(text, StringComparison.CurrentCultureIgnoreCase))
      .OrderBy(x => x).ToList();

  public DetailLineEditViewModel(AllocatedJob job)
  {
    _selectedJob = job;
    if (job.SenderFreightProducts.Count == 0)
    {
      BuildAllFreightProductsGroupList();
    }
    else
    {
      BuildSenderFreightProductsGroupList();
    }
  }

  public DBFreightProduct SelectedFreightProductGroup
  {
    get => _selectedFreightProductGroup;
    set
    {
      // Each assignment rebuilds the product list, and null clears it.
      _selectedFreightProductGroup = value;
      BuildFreightProductsList();
    }
  }

  public DBFreightProduct SelectedFreightProduct { get; set; }

  public void BuildFreightProductsList()
  {
    if (SelectedFreightProductGroup == null)
    {
      FreightProductList.Clear();
      return;
    }

    FreightProductList.ReplaceRange(Database.Instance.FreightProductsList.Where(fp =>
    fp.ParentFreightProductID == SelectedFreightProductGroup.FreightProductID
    && (_allowedFreightProductIds == null || _allowedFreightProductIds.Contains(fp.FreightProductID))
    ));
  }

  public void BuildAllFreightProductsGroupList()
  {
    FreightProductGroups = Database.Instance.FreightProductsList.Where(fp => !fp.ParentFreightProductID.HasValue).ToList();
  }

  public void BuildSenderFreightProductsGroupList()
  {
    var senderFreightProductGroup = _selectedJob.SenderFreightProducts.Select(freightProduct => new DBFreightProduct
    {
      FreightProductID = freightProduct.FreightProductID,
      ParentFreightProductID = freightProduct.ParentFreightProductID,
      Name = freightProduct.Name
    }).ToList();

    // The allowed set holds the sender products plus their parents, so products 12 (parent 3) and
    // 3 give {12, 3}, which lets group 3 appear and filters its children.
    _allowedFreightProductIds = senderFreightProductGroup.Select(fp => fp.FreightProductID).Union(senderFreightProductGroup.Where(pfp => pfp.ParentFreightProductID != null).Select(parent => (int)parent.ParentFreightProductID)).ToArray();

    // Only top-level products whose Id is allowed become groups.
    FreightProductGroups = Database.Instance.FreightProductsList.Where(fp => !fp.ParentFreightProductID.HasValue && _allowedFreightProductIds.Contains(fp.FreightProductID))
      .ToList();
  }
}
