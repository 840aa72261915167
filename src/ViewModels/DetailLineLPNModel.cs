/*
 * Bindable row for one detail line's LPN, with pallet, temperature and numbering text. Its text
 * colour shows whether the LPN has been scanned: green when scanned, red when not.
 */
using System.ComponentModel;

namespace WelveRio.ViewModels;

public class DetailLineLPNModel : BaseViewModel, INotifyPropertyChanged
{
  public int? LineID { get; set; }

  private string _lpnNo;
  public string LPNNo
  {
    get => _lpnNo;
    set => SetProperty(ref _lpnNo, value);
  }

  private string _palletNumber;
  public string PalletNumber
  {
    get => _palletNumber;
    set => SetProperty(ref _palletNumber, value);
  }

  private string _hasTemps;
  public string HasTemps
  {
    get => _hasTemps;
    set => SetProperty(ref _hasTemps, value);
  }

  private bool _lpnHasBeenScanned = false;
  public bool LpnHasBeenScanned
  {
    get => _lpnHasBeenScanned;
    // LPTextColor is computed, so this setter must raise its change too, and it raises both even
    // when the value is unchanged.
    set
    {
      _lpnHasBeenScanned = value;
      OnPropertyChanged(nameof(LpnHasBeenScanned));
      OnPropertyChanged(nameof(LPTextColor));
    }
  }

  public Color LPTextColor => LpnHasBeenScanned ? Colors.Green : Colors.Red;

  private string _lpNumbering;
  public string LPNumbering
  {
    get => _lpNumbering;
    set => SetProperty(ref _lpNumbering, value);
  }
}
