/*
 * Shows and edits the temperature readings for one licence-plate line of a job, plus its pallet
 * number. The constructor fills ProductReadings from one of two sources, depending on the server
 * API version. MinTemp and MaxTemp are typed in, each with a sign toggle.
 * CaptureDetailLineTempsAsync turns them into a new reading and adds it to ProductReadings only in
 * memory. The add-temperature button's visibility is driven by the temperature setters, the first
 * sign toggle and a successful capture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using VELVATRO.DTO;
using VELVATRO.DTO.SmartSCAN.Freight;
using WelveRio.Misc;
using WelveRio.UIClasses;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;

namespace WelveRio.ViewModels;

public class LPNViewModel : BaseViewModel, INotifyPropertyChanged
{
    #region Members

    private readonly DetailLineLPNModel _detailLineLPNModel;
    private readonly int _consignmentID;
    private readonly JobDetailLine _jobDetailLine;
    private readonly int _consignmentDetailID;
    /// <summary>
    /// Captured status given to readings built from the job's requested product readings.
    /// </summary>
    public const string CAPTURED = "CAPTURED";

    private string _minTemp = "";
    private string _maxTemp = "";

    public ObservableCollection<DTProductReading> ProductReadings { get; private set; }

    /// <summary>
    /// Each change re-evaluates DisplayAddTempButton, so clearing both fields hides the button.
    /// </summary>
    public string MinTemp
    {
        get => _minTemp;
        set
        {
            SetProperty(ref _minTemp, value);
            CheckAndHideAddTempButton();
        }
    }
    public string MaxTemp
    {
        get => _maxTemp;
        set
        {
            SetProperty(ref _maxTemp, value);
            CheckAndHideAddTempButton();
        }
    }

    public string ConsignmentNo;
    public AllocatedJob SelectedJob;

    /// <summary>
    /// Sign prefix applied to MinTemp during capture: "-" when the toggle is selected, otherwise
    /// "+".
    /// </summary>
    public string MPSelectorDisplay1
    {
        get { return MPSelected1 ? "-" : "+"; }
    }

    private bool _mpSelected1;
    /// <summary>
    /// Unlike MPSelected2, changing this sign always shows the add button, even with both
    /// temperatures blank.
    /// </summary>
    public bool MPSelected1
    {
        get { return _mpSelected1; }
        set
        { 
            SetProperty(ref _mpSelected1, value,nameof(MPSelected1), new[]{nameof(MPSelectorDisplay1)});
            DisplayAddTempButton = true;
        }
    }
    public string MPSelectorDisplay2
    {
        get { return MPSelected2 ? "-" : "+"; }
    }
    private bool _mpSelected2;
    public bool MPSelected2
    {
        get { return _mpSelected2; }
        set { SetProperty(ref _mpSelected2, value, nameof(MPSelected2), new[] { nameof(MPSelectorDisplay2) }); }
    }

    private bool _displayAddTempButton;
    public bool DisplayAddTempButton
    {
        get { return _displayAddTempButton; }
        set { SetProperty(ref _displayAddTempButton, value); }
    }
    #endregion

    /// <summary>
    /// The button is shown when at least one of the two temperatures has non-whitespace text.
    /// </summary>
    public void CheckAndHideAddTempButton()
    {
        if (string.IsNullOrWhiteSpace(MinTemp) && string.IsNullOrWhiteSpace(MaxTemp))
        {
            DisplayAddTempButton = false;
        }
        else
        {
            DisplayAddTempButton = true;
        }
    }

    public LPNViewModel(DetailLineLPNModel dllpnm, int consignmentID, AllocatedJob allocatedJob, JobDetailLine jobDetailLine)
    {
        ProductReadings = new ObservableCollection<DTProductReading>();
        _detailLineLPNModel = dllpnm;
        _consignmentID = consignmentID;
        SelectedJob = allocatedJob;
        _jobDetailLine = jobDetailLine;
        // Prefers the detail line the item was picked from: PickedFromDetailLineID 12 with LineId
        // 30 gives 12, and null gives 30.
        _consignmentDetailID = _jobDetailLine.PickedFromDetailLineID ?? _jobDetailLine.LineId;

        // Not awaited, so readings can arrive after construction has returned.
        LoadProductReadingsAsync(dllpnm.LPNNo);
    }
    /// <summary>
    /// Readings are collected in a local list and appended only once every source has been read, so
    /// an exception adds nothing and is only logged.
    /// </summary>
    public async Task LoadProductReadingsAsync(string barcode)
    {
        try
        {
            var lpPRList = new List<DTProductReading>();
            // Older APIs fetch the plate's readings from the server. Newer ones combine the job's
            // requested readings with the locally stored ones.
            if (Database.Instance.CurrentAPIVersionIsLessThan(Database.APIVersion21_19))
            {
                var productReadings = await RestService.Instance.RequestLicensePlateProductReadingsAsync(barcode, RestService.GeneratePUDMessageBody()).ConfigureAwait(false);
                lpPRList.AddRange(productReadings.Select(pr => new DTProductReading
                {
                    ProductReadingID = pr.ProductReadingID,
                    ConsignmentID = pr.ConsignmentID,
                    ConsignmentDetailID = pr.ConsignmentDetailID,
                    BarcodedPackageID = pr.BarcodedPackageID,
                    FromTempValue = pr.FromTempValue,
                    ToTempValue = pr.ToTempValue,
                    TakenAt = pr.TakenAt,
                    Captured = pr.Captured,
                    Barcode = barcode
                }));
            }
            else
            {
                // Barcode match ignores case. A job with no requested readings gives null and
                // skips this source.
                var requestedProductReadings = SelectedJob.RequestedProductReadings?.Where(pr => pr.Barcode?.Equals(barcode, StringComparison.InvariantCultureIgnoreCase) ?? false)?.ToList();
                if (requestedProductReadings != null && requestedProductReadings.Any())
                {
                    lpPRList.AddRange(requestedProductReadings.Select(pr => new DTProductReading
                    {
                        ProductReadingID = pr.ProductReadingId,
                        ConsignmentID = _consignmentID,
                        ConsignmentDetailID = _consignmentDetailID,
                        FromTempValue = pr.Value,
                        ToTempValue = pr.SecondValue,
                        Captured = CAPTURED,
                        Barcode = barcode
                    }));
                }
                // Locally stored readings for the same plate are appended after the job's
                // requested ones.
                lpPRList.AddRange(Database.Instance.MemStore_ProductReadings.Where(pr => pr.Barcode.Equals(barcode, StringComparison.InvariantCultureIgnoreCase)));
            }
            lpPRList.ForEach(ProductReadings.Add);
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }


    public string LPNEntry
    {
        get { return _detailLineLPNModel.LPNNo; }
    }
    public string PalletNoEntry
    {
        get { return _detailLineLPNModel.PalletNumber; }

        set
        {
            // Stored trimmed and upper-cased, so " ab12 " becomes "AB12".
            _detailLineLPNModel.PalletNumber = value.Trim().ToUpper();
            OnPropertyChanged(nameof(PalletNoEntry));
        }
    }

    /// <summary>
    /// Callback for the camera scan: the scanned text goes through the PalletNoEntry setter, so the
    /// same trimming applies.
    /// </summary>
    public Task AddScannedPalletNoAsync(string barcode)
    {
        PalletNoEntry = barcode;
        return Task.CompletedTask;
    }

    private ICommand _scanClickCommand;
    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public ICommand ScanClickCommand =>
        _scanClickCommand ?? (_scanClickCommand = new Command(async () => await OnScanButtonClickedAsync()));

    async Task OnScanButtonClickedAsync()
    {
        await HelperFunctions.ScanWithCameraAsync(AddScannedPalletNoAsync, "Scan Barcode", false);
    }

    private ICommand _addTempCommand;
    public ICommand AddTempCommand  =>
        _addTempCommand ?? (_addTempCommand = new Command(async () => await CaptureDetailLineTempsAsync()));

    /// <summary>
    /// Validates both temperatures, applies their signs, and adds an uncaptured reading to the
    /// list. Failures are logged, reported with the entered values and shown in an alert.
    /// </summary>
    public async Task CaptureDetailLineTempsAsync()
    {
        try
        {
            // Each field is checked against the app's temperature pattern. Only the first failing
            // field is reported.
            var tempMinMatch = App.ValidTemperatures().IsMatch(MinTemp);
            var tempMaxMatch = App.ValidTemperatures().IsMatch(MaxTemp);
            if (!tempMinMatch)
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("To Temperature", "Entered Value [" + MinTemp + "] is not valid", "OK");
                return;
            }
            if (!tempMaxMatch)
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("From Temperature", "Entered Value [" + MaxTemp + "] is not valid", "OK");
                return;
            }

            // Sign and text are joined before parsing: selected toggle with "4.5" gives "-4.5",
            // which is -4.5. A blank field gives 0.
            var minTempStr = !string.IsNullOrWhiteSpace( MinTemp)
                ? MPSelectorDisplay1 + MinTemp
                : "";
                
            var ToTempValue = !string.IsNullOrWhiteSpace(minTempStr) ? decimal.Parse(minTempStr, CultureInfo.InvariantCulture) : 0;
            
            var maxTempStr = !string.IsNullOrWhiteSpace(MaxTemp)
                ? MPSelectorDisplay2 + MaxTemp
                : "";
            
            var FromTempValue = !string.IsNullOrWhiteSpace(maxTempStr) ? decimal.Parse(maxTempStr, CultureInfo.InvariantCulture) : 0;
            
            // The MinTemp value is stored as FromTempValue and the MaxTemp value as ToTempValue.
            // TakenAt is 15 for pickup jobs and 16 otherwise.
            var pr = new DTProductReading
            {
                ConsignmentID = _consignmentID,
                ConsignmentDetailID = _consignmentDetailID,
                FromTempValue = ToTempValue,
                ToTempValue = FromTempValue,
                Barcode = _detailLineLPNModel.LPNNo,
                TakenAt = SelectedJob.PickupOrDelivery == AllocationType.Pickup ? 15 : 16
            };

            // Clearing the fields already hides the button through their setters. The explicit
            // false keeps it hidden either way.
            MinTemp = "";
            MaxTemp = "";
            DisplayAddTempButton = false;
            
            ProductReadings.Add(pr);
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
            // The crash report carries both raw entries and both signs, so a parse failure can be
            // reproduced.
            var p = HelperFunctions.CrashesExtra(nameof(LPNViewModel) + "." + nameof(CaptureDetailLineTempsAsync));
            p.Add("To Temp",MinTemp);
            p.Add("From Temp",MaxTemp);
            p.Add(nameof(MPSelectorDisplay1),MPSelectorDisplay1);
            p.Add(nameof(MPSelectorDisplay2),MPSelectorDisplay2);
            Crashes.TrackError(ex, p);
            await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Temperature Error", ex.Message, "OK");
        }
    }
}
