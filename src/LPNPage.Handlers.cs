/*
 * Shows one license plate (LPN) of a job detail line and handles deleting it, saving its pallet
 * number and new temperature readings, removing uncaptured readings, and taking a pallet number
 * from the hardware scanner. The constructor builds the view model and keeps the pallet number as
 * it was on opening, and saving compares against that copy to decide whether to enqueue an upload.
 * Deleting and saving both edit the in-memory stores on Database.Instance and the selected job's
 * lists, then pop the page. Saving also broadcasts a DoneMessage through StrongReferenceMessenger,
 * whether or not anything was uploaded. Each handler disables its control while it awaits dialogs
 * and logs exceptions instead of rethrowing them.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Messages;
using WelveRio.UIClasses;
using WelveRio.ViewModels;
using WelveRio.Views;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using VELVATRO.DTO;
using VELVATRO.DTO.SmartSCAN.Freight;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using VELVATRO.DTO.WelveRio;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WelveRio;

public partial class LPNPage : ScanningPage
{
    private readonly LPNViewModel _viewModel;
    private readonly DetailLineLPNModel _dLLPNModel;
    private readonly ObservableCollection<DetailLineLPNModel> _detailLineLPNs;
    private readonly JobDetailLine? _jobDetailLine;
    private readonly int _consignmentID;
    private readonly string _consignmentNo;
    private readonly int _consignmentDetailID;
    /// <summary>
    /// Pallet number when the page opened, or an empty string if there was none; SaveButtonPress
    /// compares the entry against it to detect an edit.
    /// </summary>
    private readonly string _originalPalletNumber;

    public LPNPage()
    {
        InitializeComponent();
        // Hardware scan results for this page go to HardwareScanningResultHandler, which fills in
        // the pallet number.
        this.ScanResultHandler = HardwareScanningResultHandler;
    }

    [SetsRequiredMembers]
    public LPNPage(DetailLineLPNModel detailLine, ObservableCollection<DetailLineLPNModel> lpnCollection, int consignmentID, string consignmentNo, AllocatedJob selectedJob, JobDetailLine? jobDetailLine) 
        : this()
    {
        this._dLLPNModel = detailLine;
        this._detailLineLPNs = lpnCollection;
        this._consignmentID = consignmentID;
        this._consignmentNo = consignmentNo;
        this._jobDetailLine = jobDetailLine;

        // The detail ID sent with uploads is PickedFromDetailLineID when it has a value, otherwise
        // the line's own LineId.
        _consignmentDetailID = _jobDetailLine.PickedFromDetailLineID ?? _jobDetailLine.LineId;

        BindingContext = _viewModel = new LPNViewModel(_dLLPNModel, consignmentID, selectedJob, jobDetailLine);
        Title = this._dLLPNModel.LPNNo;
        // The entry and the snapshot get the same value, so saving without editing counts as no
        // pallet change.
        _originalPalletNumber = _viewModel.PalletNoEntry = this._dLLPNModel.PalletNumber ?? String.Empty;
    }

    private bool IsSelectedLPN(string? barcode)
    {
        // Case-insensitive match against this page's LPN; a null barcode counts as no match.
        return barcode?.Equals(_dLLPNModel.LPNNo, StringComparison.InvariantCultureIgnoreCase) ?? false;
    }

    public async void DeleteButtonPress(object? sender, EventArgs e)
    {
        if (sender is Button deleteButton)
        {
            try
            {
                // Disabling stops a second tap while dialogs are awaited; the finally block turns
                // it back on even after an early return.
                deleteButton.IsEnabled = false;

                if(_viewModel.SelectedJob?.PickupOrDelivery == AllocationType.Delivery)
                {
                    await Application.Current.MainPage.DisplayAlert($"Delete LP: {_dLLPNModel.LPNNo}", "LPNs cannot be deleted on Delivery jobs", "OK");
                    return;
                }

                //if there are any captured temp readings, don't allow them to delete the LPN
                var notCapturedTemps = Database.Instance.MemStore_ProductReadings.Where(pr => IsSelectedLPN(pr.Barcode));
                // Any requested reading for this barcode blocks deletion, while in the mem store
                // only readings with a nonblank Captured value do.
                var arrivalTemps = _viewModel.SelectedJob.RequestedProductReadings?.Where(pr => IsSelectedLPN(pr.Barcode));
                if (notCapturedTemps.Any(pr => !string.IsNullOrWhiteSpace(pr.Captured)) || (arrivalTemps != null && arrivalTemps.Any()))
                {
                    await Application.Current.MainPage.DisplayAlert($"Delete LP: {_dLLPNModel.LPNNo}", "LPN cannot be deleted as it has at least one captured temperature reading.", "OK");
                }
                else
                {
                    var deleteLPN = await Application.Current.MainPage.DisplayAlert($"Delete LP: {_dLLPNModel.LPNNo}", $"Are you sure you want to delete this License Plate?", "Yes", "No");
                    if (deleteLPN)
                    {
                        //  Removes LPN from detail line
                        var memstoreDetailLine = Database.Instance.MemStore_DetailLineLPNs.Find(x => x.Barcode.Equals(_dLLPNModel.LPNNo, StringComparison.InvariantCultureIgnoreCase));
                        // The page's collection only loses the LPN when a matching mem store entry
                        // was found.
                        if(memstoreDetailLine != null)
                        {
                            Database.Instance.MemStore_DetailLineLPNs.Remove(memstoreDetailLine);
                            _detailLineLPNs.Remove(_dLLPNModel);
                        }

                        //if it had been synced, delete it from the api too
                        var sentToAPI = memstoreDetailLine?.SentViaAPI == true || _viewModel.SelectedJob.LinkedLPNS!.Any(lpn => IsSelectedLPN(lpn.Barcode));
                        if (sentToAPI)
                        {
                            RestService.Instance.EnqueueDeleteLicensePlateAndProductReadings(_dLLPNModel.LPNNo);
                        }
                        
                        //remove the product readings
                        Database.Instance.MemStore_ProductReadings.RemoveAll(pr => IsSelectedLPN(pr.Barcode));

                        //remove them from the in-memory record
                        _viewModel.SelectedJob.LinkedLPNS?.RemoveAll(lpn => IsSelectedLPN(lpn.Barcode));
                        _viewModel.SelectedJob.RequestedProductReadings?.RemoveAll(pr => IsSelectedLPN(pr.Barcode));

                        await App.NavigationPopAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The handler is async void, so exceptions are logged here; rethrowing would not
                // reach a caller.
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
            finally
            {
                deleteButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Carries the barcode, the final pallet number and whether an upload was enqueued to whoever
    /// listens after saving.
    /// </summary>
    public record DoneMessage(string Barcode, string PalletNumber, bool SentViaApi);
    
    public async void SaveButtonPress(object? sender, EventArgs e)
    {
        if (sender is Button saveButton)
        {
            try
            {
                var sentViaApi = false;
                saveButton.IsEnabled = false;

                //if the min or max temps has a value, capture the current location or bypass it
                if(!String.IsNullOrWhiteSpace(_viewModel.MinTemp) || !String.IsNullOrWhiteSpace(_viewModel.MaxTemp))
                    await _viewModel.CaptureDetailLineTempsAsync();

                // An empty entry keeps the pallet number the model already has.
                if(!String.IsNullOrEmpty(_viewModel.PalletNoEntry))
                    _dLLPNModel.PalletNumber = _viewModel.PalletNoEntry;

                // A ProductReadingID of 0 marks readings added on this page; with IDs 0, 5 and -1
                // only the first is sent.
                var newProductReadings = _viewModel.ProductReadings.Where(x => x.ProductReadingID == 0).ToList();
                
                // Uploads when there are new readings, the pallet changed, or the LPN was not yet
                // scanned. For example, opened with "P1", still "P1", no new readings and already
                // scanned gives no upload, and the message carries false.
                if (newProductReadings.Any() || !_originalPalletNumber.Equals(_viewModel.PalletNoEntry) || _dLLPNModel.LpnHasBeenScanned == false)
                {
                    //set the properties in the readings
                    var apiProductReadings = newProductReadings.Select(pr => new DTOProductReading()
                    {
                        ConsignmentID = pr.ConsignmentID, 
                        ConsignmentDetailID = pr.ConsignmentDetailID,
                        FromTempValue = pr.FromTempValue,
                        ToTempValue = pr.ToTempValue,
                        TakenAt = pr.TakenAt,
                        Captured = pr.Captured
                    }).ToList();

                    RestService.Instance.EnqueueLicensePlateAndProductReadings(this._consignmentID, this._consignmentNo,  this._consignmentDetailID, _dLLPNModel.LPNNo!, _dLLPNModel.PalletNumber, _jobDetailLine!.AddedFromSplitID, apiProductReadings);
                    sentViaApi = true;

                    //add the new product readings to the local db
                    newProductReadings.ForEach(pr =>
                    {
                        pr.ProductReadingID = -1;
                        pr.Captured = "CAPTURED";
                    });

                    Database.Instance.MemStore_ProductReadings.AddRange(newProductReadings);

                    //mark the detail line's lps as SentViaApi
                    var dl = Database.Instance.MemStore_DetailLineLPNs.Find(x => x.ConsignmentDetailLineId == _dLLPNModel.LineID &&
                        x.Barcode.Equals(_dLLPNModel.LPNNo, StringComparison.InvariantCultureIgnoreCase));
                    if (dl != null)
                    {
                        dl.SentViaAPI = true;
                        dl.HasBeenScanned = true;
                    }
                }

                // Sent even when nothing was enqueued, so listeners always learn the final pallet
                // number.
                StrongReferenceMessenger.Default.Send(new DoneMessage(_dLLPNModel.LPNNo!, _dLLPNModel.PalletNumber, sentViaApi));
                
                await App.NavigationPopAsync();
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
            finally
            {
                saveButton.IsEnabled = true;
            }
        }
    }

    public async void OnTempTapped(object? sender, ItemTappedEventArgs e)
    {
        try
        {
            if (!(sender is ListView listView))
                return;

            if (!(e.Item is DTProductReading selectedProductReading))
                return;

            listView.IsEnabled = false;

            // A reading whose Captured value is nonblank after trimming cannot be removed.
            if(selectedProductReading.Captured != null && selectedProductReading.Captured.Trim().Length > 0)
            {
                await Application.Current.MainPage.DisplayAlert($"Delete Product Reading", "Product Readings that have already been captured cannot be deleted", "OK");
            }
            else
            { 
                var deleteProductReading = await Application.Current.MainPage.DisplayAlert($"Delete Product Reading", "Are you sure you want to delete this reading?", "Yes", "No");
                if(deleteProductReading)
                {
                    // Removal only touches the view model's list, which the save handler reads
                    // when picking new readings.
                    this._viewModel.ProductReadings.Remove(selectedProductReading);
                }
            }
            listView.IsEnabled = true;

        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    private void HardwareScanningResultHandler(HardwareScanningResult result)
    {
        // The scan work runs through the app dispatcher, so the view model is updated on that
        // dispatcher rather than on the callback's thread.
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            await _viewModel.AddScannedPalletNoAsync(result.ScannedBarcode);
            // Called only after the scanned value has been handed to the view model.
            await HelperFunctions.EnableHardwareScannerAsync(this, null, false);
        });
    }
}
