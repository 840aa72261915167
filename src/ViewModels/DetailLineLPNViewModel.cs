/*
 * Lists the license plate numbers (LPNs) attached to one job detail line and lets the user add or
 * scan more. LoadLinkedLPNsAsync rebuilds DetailLineLPNs from the in-memory store, and then either
 * from a REST request (API below 21.19) or from the job's linked packages, numbering each entry
 * through NextLPNNumber. AddLPNAsync checks a barcode with CNLPNisValidAsync, registers for
 * LPNPage.DoneMessage and then pushes LPNPage. OnLpnPageDone unregisters and records the result in
 * the in-memory store and in the job's LinkedLPNS. The registration must happen before the push so
 * the done message is received.
 */
using CommunityToolkit.Mvvm.Messaging;
using Honeywell.AIDC.CrossPlatform;
using WelveRio.UIClasses;
using VELVATRO.DTO;
using VELVATRO.DTO.WelveRio;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using WelveRio.ViewModels.CellViewModels;
using Microsoft.Maui.Controls;

#pragma warning disable CS4014

namespace WelveRio.ViewModels
{
  public class DetailLineLPNViewModel : BaseViewModel, INotifyPropertyChanged
  {
    /// <summary>
    /// Counts how many entries have been numbered so far. LoadLinkedLPNsAsync resets it directly
    /// without a notification and notifies in its finally block.
    /// </summary>
    private int _totalLPNs;
    private ObservableCollection<DetailLineLPNModel> _detailLineLPNs;
    private ICommand _addLPNClickCommand;
    private ICommand _scanClickCommand;
    private string _lpnEntry;
    private readonly DetailLineCellViewModel _detailLineViewModel;
    private readonly AllocatedJob _selectedJob;

    public int TotalLPNs
    {
      get => _totalLPNs;
      // The setter is private, so only NextLPNNumber changes the count through it, which also
      // refreshes the colour, limit and button bindings.
      private set => SetProperty(ref _totalLPNs, value, nameof(TotalLPNs),
        nameof(LPNLimitReached),    // Trigger change notification for
        nameof(LPNLimitNotReached), // properties affected by changing
        nameof(QtyValueTextColor),  // TotalLPNs
        nameof(AddLPNButtonsVisible));
    }

    public ObservableCollection<DetailLineLPNModel> DetailLineLPNs
    {
      get => _detailLineLPNs;
      set => SetProperty(ref _detailLineLPNs, value);
    }

    public string LPNEntry
    {
      get => _lpnEntry;
      set => SetProperty(ref _lpnEntry, value);
    }

    public JobDetailLine JobDetailLine { get; }

    /// <summary>
    /// JobDetailLine is the first job line whose LineId equals the cell's LineID. If none matches
    /// it stays null, and the members that read it will then throw.
    /// </summary>
    public DetailLineLPNViewModel(DetailLineCellViewModel dlcvm, AllocatedJob aj)
    {
      DetailLineLPNs = new ObservableCollection<DetailLineLPNModel>();
      _detailLineViewModel = dlcvm;
      _selectedJob = aj;
      this.JobDetailLine = _selectedJob.JobDetailLines
        .Where(f => f.LineId == dlcvm.LineID)
        .FirstOrDefault();
    }

    private string _productHeader;

    public string ProductHeader
    {
      // An explicitly set, non-blank header wins. Otherwise the header falls back to the cell view
      // model's header, or to an empty string.
      get => string.IsNullOrWhiteSpace(_productHeader)
        ? _detailLineViewModel.ProductHeader ?? ""
        : _productHeader;
      set => SetProperty(ref _productHeader, value);
    }

    public string Unit => _detailLineViewModel.UnitName ?? "";

    public string QtyValue => _detailLineViewModel.QtyValue ?? "";

    public string FormattedItemQuantity => JobDetailLine.Qty.ToString("F0") ?? "";

    public Color QtyValueTextColor =>
      LPNLimitReached
        ? Colors.Green
        : Colors.Red;

    public string PalletSpaces => _detailLineViewModel.PalletSpaces ?? "";
    public string CubeValue => _detailLineViewModel.CubeValue ?? "";
    public string WeightValue => _detailLineViewModel.WeightValue ?? "";

    public string DimensionsValue => _detailLineViewModel.DimensionsValue ?? "";
    public bool HasDimensions => !string.IsNullOrWhiteSpace(_detailLineViewModel.DimensionsValue);

    /// <summary>
    /// The count is compared with Qty as decimals. For example, Qty 3 with TotalLPNs 3 is true,
    /// which turns the quantity text green.
    /// </summary>
    public bool LPNLimitReached => (decimal)TotalLPNs >= JobDetailLine.Qty;
    public bool LPNLimitNotReached => !LPNLimitReached;

    /// <summary>
    /// True while the limit is not reached or fewer than Qty entries are flagged as scanned. For
    /// example, Qty 2 with two entries and one scanned gives 1 &lt; 2, which is true.
    /// </summary>
    public bool LPNsNotScanned =>
      LPNLimitNotReached ||
      DetailLineLPNs.Count(lpn => lpn.LpnHasBeenScanned) < JobDetailLine.Qty;

    /// <summary>
    /// The add buttons show only on pickup jobs and only while the count is below Qty.
    /// </summary>
    public bool AddLPNButtonsVisible => LPNLimitNotReached && _selectedJob.PickupOrDelivery == AllocationType.Pickup;

    private ICommand _doneDetailLineCommand;

#pragma warning disable CA1822
    /// <summary>
    /// Each command is built once on first access and then reused through the ??= cache.
    /// </summary>
    public ICommand DoneClickCommand =>
        _doneDetailLineCommand ??= new Command(async () => { await App.NavigationPopAsync(); });
#pragma warning restore CA1822

    public ICommand AddLPNClickCommand =>
      _addLPNClickCommand ??=
        new Command(async () => { await AddLPNAsync(LPNEntry); });

    private ICommand _editDetailLineCommand;
#pragma warning disable CA1822
    public ICommand EditDetailLineCommand =>
      _editDetailLineCommand ??= new Command(async () =>
      {
        await App.NavigationPushAsync(new DetailLineEditPage(_selectedJob, JobDetailLine));
      });
#pragma warning restore CA1822

    public async Task AddLPNAsync(string barcode = "")
    {
      try
      {
        // The lookup uses exact, case-sensitive equality on LPNNo.
        var lpnModel = DetailLineLPNs.FirstOrDefault(lpn => lpn.LPNNo == barcode);
        var existingLPN = lpnModel != null;

        // This is set first so a new model takes the barcode from LPNEntry. The finally block
        // clears it again whether or not the add succeeds.
        LPNEntry = barcode;

        // The code proceeds when something is still unscanned, or when the barcode matches an
        // entry already scanned so it can be reopened. Otherwise it only shows an alert.
        if (LPNsNotScanned || (existingLPN && lpnModel.LpnHasBeenScanned))
        {

          if (await CNLPNisValidAsync(barcode, existingLPN))
          {
            if (!existingLPN)
            {
              // A new model takes the next number here, which increments TotalLPNs before LPNPage
              // reports back.
              lpnModel = new DetailLineLPNModel
              {
                LPNumbering = NextLPNNumber(), LineID = JobDetailLine.LineId,
                LPNNo = LPNEntry
              };
            }
            // The messenger holds this registration until OnLpnPageDone or LoadLinkedLPNsAsync
            // unregisters it.
            SubscribeToMessagesFromLPNPage();

            // The consignment number passed on is PickedFromConsignmentNo, or the job number when
            // that is null.
            await App.NavigationPushAsync(new LPNPage(lpnModel, DetailLineLPNs, _selectedJob.ConsignmentID,
              JobDetailLine.PickedFromConsignmentNo ?? _selectedJob.JobNo,
              _selectedJob,
              JobDetailLine));
          }
        }
        else
        {
          await Application.Current.MainPage.DisplayAlert("LPN Scanned", "All required LPNs have already been scanned.", "OK");
        }
      }
      catch (Exception ex)
      {
        // Failures are logged and swallowed, so callers never see an exception.
        RestService.LogError(ex, HelperFunctions.GetCallerName());
      }
      finally
      {
        LPNEntry = string.Empty;
      }
    }

    public void SubscribeToMessagesFromLPNPage() =>
      StrongReferenceMessenger.Default.Register<LPNPage.DoneMessage>(this, OnLpnPageDone);

    public void UnsubscribeFromMessagesFromLPNPage() =>
      StrongReferenceMessenger.Default.Unregister<LPNPage.DoneMessage>(this);

    private void OnLpnPageDone(object sender, LPNPage.DoneMessage message)
    {
      // Unregistering first means one push handles at most one done message.
      UnsubscribeFromMessagesFromLPNPage();

      // A line that has PickedFromDetailLineID uses that id, so its LPNs are stored against that
      // line rather than its own LineId.
      var detailLineId = JobDetailLine.PickedFromDetailLineID ?? JobDetailLine.LineId;
      // A null line id is treated as -1 for the comparison. Barcodes match case-insensitively.
      var lpn = Database.Instance.MemStore_DetailLineLPNs.FirstOrDefault(
        lpn => (lpn.ConsignmentDetailLineId ?? -1) == detailLineId
               && lpn.Barcode.Equals(message.Barcode,
                 StringComparison.OrdinalIgnoreCase));

      if (lpn != null)
      {
        lpn.PalletNumber = message.PalletNumber;
        lpn.HasBeenScanned = true;
        // The OR keeps SentViaAPI true once it has been set.
        lpn.SentViaAPI = lpn.SentViaAPI || message.SentViaApi;
      }
      else
      {
        // When the job already lists this barcode for the line, the new store entry is marked as
        // sent and no second package record is added.
        var lpnAlreadyLinkedToConsignment = _selectedJob.LinkedLPNS.Any(
          lpn => (lpn.ConsignmentDetailID ?? -1) == detailLineId
                 && lpn.Barcode.Equals(message.Barcode,
                   StringComparison.OrdinalIgnoreCase));

        Database.Instance.MemStore_DetailLineLPNs.Add(new DTDetailLineLPN
        {
          Number = JobDetailLine.PickedFromConsignmentNo ?? _selectedJob.JobNo,
          IsPrimary = JobDetailLine.PickedFromConsignmentID == null,
          ConsignmentDetailLineId = detailLineId,
          Barcode = message.Barcode,
          PalletNumber = message.PalletNumber,
          HasBeenScanned = true,
          SentViaAPI = message.SentViaApi || lpnAlreadyLinkedToConsignment,
          AddedFromSplitId = JobDetailLine.AddedFromSplitID,
        });

        if (!lpnAlreadyLinkedToConsignment)
        {
          _selectedJob.LinkedLPNS.Add(new DTConsignmentBarcodedPackages
          {
            ConsignmentID = _selectedJob.DeliveryConsignmentID ?? _selectedJob.ConsignmentID,
            ConsignmentDetailID = detailLineId,
            Barcode = message.Barcode,
            PalletNumber = message.PalletNumber,
            AddedFromSplitID = JobDetailLine.AddedFromSplitID,
          });
        }
      }

      RestService.LogInformation(
        $"LPN added to DetailLine - LPN:'{message.Barcode}' DetailLine:'{JobDetailLine.ConsignmentDetailLineNo}'");
    }

    /// <summary>
    /// Rebuilds the list from scratch. Each source is deduplicated against what is already listed,
    /// so in-memory entries take precedence over API entries.
    /// </summary>
    public async Task LoadLinkedLPNsAsync()
    {
      try
      {
        // This drops any registration left from a push whose done message never arrived.
        UnsubscribeFromMessagesFromLPNPage();
        // The count is reset through the field so numbering restarts at 1. For example, three
        // loaded LPNs with Qty 3 are labelled "1 of 3: ", "2 of 3: " and "3 of 3: ".
        _totalLPNs = 0;
        DetailLineLPNs?.Clear();

        // Load from in-memory database
        foreach (var lpn in HelperFunctions.GetInMemoryLpnsForConsignmentDetailLine(_selectedJob, JobDetailLine))
        {
          DetailLineLPNs.Add(new DetailLineLPNModel
          {
            LPNumbering = NextLPNNumber(),
            LineID = lpn.ConsignmentDetailLineId,
            LPNNo = lpn.Barcode,
            PalletNumber = lpn.PalletNumber,
            LpnHasBeenScanned = lpn.HasBeenScanned,
            HasTemps = HasTempsString(LpnHasTempReadings(lpn.Barcode))
          });
        }

        // If we have already loaded the license plates for the item line then we
        // will include those (as the API >= 21.19 loads all the required LPNs at once).
        // Otherwise (API < 21.19) load the license plates one at a time
        if (Database.Instance.CurrentAPIVersionIsLessThan(Database.APIVersion21_19))
        {
          // On the older API, LPNs are requested per line. The Where filter is deferred, so each
          // plate is checked against the list, including plates added earlier in this loop, and
          // repeated barcodes are added once. Here the scanned flag is taken from HasTemps.
          var licensePlates = (await RestService.Instance.RequestLicensePlatesAsync(
                  JobDetailLine.PickedFromDetailLineID ?? JobDetailLine.LineId,
                  JobDetailLine.AddedFromSplitID,
                  RestService.GeneratePUDMessageBody(-1, -1, -1)))
              .Where(lp => !DetailLineLPNs.Any(lpn => lpn.LPNNo == lp.Barcode));

          foreach (var lp in licensePlates)
          {
            DetailLineLPNs.Add(new DetailLineLPNModel
            {
              LPNumbering = NextLPNNumber(),
              LineID = lp.ConsignmentDetailLineID,
              LPNNo = lp.Barcode,
              PalletNumber = lp.PalletNumber,
              LpnHasBeenScanned = lp.HasTemps,
              HasTemps = HasTempsString(lp.HasTemps),
            });
          }
        }
        else if (_selectedJob.LinkedLPNS?.Any() == true)
        {
          // Get LPNs linked to the API
          var consignmentBarcodedPackages =
            HelperFunctions.GetConsignmentBarcodedPackagesForDetailLine(_selectedJob, JobDetailLine)
              .ToList() // Avoid concurrent modification
              .Where(cbp => !DetailLineLPNs.Any(lpn => lpn.LPNNo.Equals(cbp.Barcode, StringComparison.InvariantCultureIgnoreCase)));

          // The snapshot from ToList keeps enumeration off the source. The deferred,
          // case-insensitive filter still sees models added in this loop.
          foreach (var cbp in consignmentBarcodedPackages)
          {
            DetailLineLPNs.Add(CreateLinkedLPNModel(cbp));
          }
        }
      }
      catch (Exception ex)
      {
        RestService.LogError(ex, HelperFunctions.GetCallerName());
      }
      finally
      {
        // These are raised even after a failure, so the bindings reflect the reset count.
        OnPropertyChanged(nameof(TotalLPNs));
        OnPropertyChanged(nameof(LPNsNotScanned));
      }
    }

    private bool LpnHasTempReadings(string barcode)
    {
      // True when the barcode appears, case-insensitively, in the job's requested readings or in
      // the stored product readings. The barcode must not be null.
      return _selectedJob.RequestedProductReadings?.Any(pr => barcode.Equals(pr.Barcode, StringComparison.InvariantCultureIgnoreCase)) == true
        || Database.Instance.MemStore_ProductReadings.Any(pr => barcode.Equals(pr.Barcode, StringComparison.InvariantCultureIgnoreCase))
        ;
    }

    private static string HasTempsString(bool hasTemps) => hasTemps ? "°c" : "";

    /// <summary>
    /// Pre-increments through the setter, so bindings update. For example, TotalLPNs 1 and Qty 3
    /// become 2 and "2 of 3: ".
    /// </summary>
    private string NextLPNNumber() => $"{++TotalLPNs} of {FormattedItemQuantity}: ";

    /// <summary>
    /// Returns false and shows the message in an alert when any check fails. All checks are skipped
    /// when custom barcodes are allowed and the job already links this barcode.
    /// </summary>
    private async Task<bool> CNLPNisValidAsync(string barcode, bool existingLPN)
    {
      var barcodeIsValid = true;
      string validationMessage = null;

      if (!Database.Instance.AllowCustomLpnBarcodes
          || !_selectedJob.LinkedLPNS.Any(lpn => lpn.Barcode.Equals(barcode, StringComparison.OrdinalIgnoreCase)))
      {
        // The checks run in order: empty barcode, then an unrecognised prefix that is also not
        // SSCC, then the limit, then whether the barcode is already in use.
        if (string.IsNullOrEmpty(barcode))
        {
          validationMessage = "License plate number cannot be empty";
        }
        else if (!Database.Instance.IsValidLPNPrefix(barcode) && !HelperFunctions.IsSSCCBarcode(barcode))
        {
          validationMessage = $"{barcode} is not recognised as a valid barcode";
        }
        else
        {
          // Will be false when scanning a pick up Item and the number of LPNs has reached
          // the required number of LPNs for the Detail Line
          var canAddAdditionalLPNs = !LPNLimitReached && _selectedJob.PickupOrDelivery != AllocationType.Delivery;

          if (!canAddAdditionalLPNs && !existingLPN)
          {
            validationMessage = $"{barcode} does not match any license plates attached to this item";
          }
          else if (!existingLPN)
          {
            // Before API version 21.19, we link new LPNs with the API on memstore
            // database save when the job is complete ("C") which requires validating
            // the LPN with the API.
            var isValidLPN = !Database.Instance.CurrentAPIVersionIsLessThan(Database.APIVersion21_19)
              ? !Database.Instance.BarcodeUsedByAnyJob(barcode) &&
                !Database.Instance.MemStore_DetailLineLPNs.Any(lpn => lpn.Barcode.Equals(barcode, StringComparison.InvariantCultureIgnoreCase))
              : await RestService.Instance.ValidateLPNAsync(barcode);

            if (!isValidLPN)
            {
              validationMessage = $"{barcode} is already used and linked to another consignment";
            }
          }
        }
      }

      if (!string.IsNullOrWhiteSpace(validationMessage))
      {
        barcodeIsValid = false;
        await Application.Current.MainPage.DisplayAlert("Apply License Plate", validationMessage, "OK");
      }
      return barcodeIsValid;
    }

    public ICommand ScanClickCommand =>
      _scanClickCommand ??= new Command(async () => { await OnScanButtonClickedAsync(); });

    /// <summary>
    /// The camera scan hands each decoded barcode to AddLPNAsync, which follows the same path as
    /// typed entry.
    /// </summary>
    private async Task OnScanButtonClickedAsync() =>
      await HelperFunctions.ScanWithCameraAsync(AddLPNAsync, "Scan Barcode");

    private DetailLineLPNModel CreateLinkedLPNModel(DTConsignmentBarcodedPackages cbp)
    {
      var hasTemps = LpnHasTempReadings(cbp.Barcode);
      // The scanned flag comes from the pickup or delivery field, matching the job type. When that
      // field is null it falls back to whether temperature readings exist. For example, a pickup
      // with HasBeenScannedOnPickup null and a reading gives true.
      var hasBeenScanned = (_selectedJob.PickupOrDelivery == AllocationType.Pickup
        ? cbp.HasBeenScannedOnPickup
        : cbp.HasBeenScannedOnDelivery) ?? hasTemps;

      return new DetailLineLPNModel
      {
        LPNumbering = NextLPNNumber(),
        LineID = cbp.ConsignmentDetailID,
        LPNNo = cbp.Barcode,
        PalletNumber = cbp.PalletNumber,
        LpnHasBeenScanned = hasBeenScanned,
        HasTemps = HasTempsString(hasTemps)
      };
    }
  }
}
