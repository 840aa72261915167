using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using VELVATRO.DTO.SmartSCAN.Freight;

namespace WelveRio.ViewModels
{
    /// <summary>
    /// Local Arrive SCAN - page wide container (view)Model
    /// </summary>
    public class LocalArrivedScanViewModel : BaseViewModel
    {
        /// <summary>
        /// Replaced only through the setter. Clearing the page empties this same instance, so the
        /// bound grid and the lookups in SetGroupedFreightLabelModel always use one list.
        /// </summary>
        private ObservableCollection<GroupedFreightLabelModel> _groupedFreightLabels = new ObservableCollection<GroupedFreightLabelModel>();

        /// <summary>
        /// Freight labels to be displayed and updated on the page.
        /// </summary>
        public ObservableCollection<GroupedFreightLabelModel> GroupedFreightLabels
        {
            get { return _groupedFreightLabels; }
            set
            {
                SetProperty(ref _groupedFreightLabels, value);
            }
        }

        #region Properties for the View

        /// <summary>
        /// The most recent non-dock scan. A dock scan is rejected until one exists, and it is then
        /// applied to this label. It is not reset when the page is cleared, so a later dock scan
        /// still applies to the last label.
        /// </summary>
        private FreightLabel _lastScannedFreightLabel;
        
        // Property to update when a freight label barcodeEntry field - on page.
        // Entering a barcode will process the label and add label line to the GroupedFreightLabels grid.
        private string _barcodeEntry;
        public string BarcodeEntry
        {
            get { return _barcodeEntry; }
            set
            {
                SetProperty(ref _barcodeEntry, value);
            }
        }

        /// <summary>
        /// The scan command receives this name as its parameter. Any other parameter, including
        /// null, makes it process DockEntry.
        /// </summary>
        public string NameOfBarcodeEntry { get; } = nameof(BarcodeEntry);

        // Property to update when a dock location barcodeEntry field - on page.
        // Entering a dock barcode will update all label lines in the GroupedFreightLabels grid
        // with the dock and set the IsDocked status to true.
        private string _dockEntry;
        public string DockEntry
        {
            get { return _dockEntry; }
            set
            {
                SetProperty(ref _dockEntry, value);
            }
        }

        public string NameOfDockEntry { get; } = nameof(DockEntry);

        #endregion Properties for the View

        #region Commands

        private ICommand _scanCommand;
        public ICommand ScanCommand
        {
            get
            {
                return _scanCommand ??= new Command<string>(async cmdParam =>
                {
                    // The entry that raised the command decides which text is processed. Either
                    // way the barcode is first checked against dock locations, so a label typed
                    // into the dock field is still handled as a label.
                    await ProcessLocalArrivedScanAsync(cmdParam == NameOfBarcodeEntry ? BarcodeEntry : DockEntry);
                });
            }
        }

        /// <summary>
        /// By default both entry fields are cleared and the grid is kept. Only an explicit true for
        /// clearFreightLabels empties the grid.
        /// </summary>
        private void ClearPage(bool clearBarcodeEntry = true, bool clearDockEntry = true, bool clearFreightLabels = false)
        {
            if (clearBarcodeEntry)
                BarcodeEntry = string.Empty;

            if (clearDockEntry)
                DockEntry = string.Empty;

            if (clearFreightLabels)
                _groupedFreightLabels.Clear();
        }

        #endregion Commands

        #region Public Methods

        /// <summary>
        /// Processes the scanned barcodeEntry of a freight label at this stage.
        /// 
        /// If a label was processed and a dock location barcodeEntry is scanned then the grid will be updated to reflect the 
        /// validation of establishing the items that have been processed on the dock label.
        /// </summary>
        /// <param name="scannedBarcode"></param>
        /// <returns></returns>
        public async Task ProcessLocalArrivedScanAsync(string scannedBarcode)
        {
            // Errors are only logged, so a failed lookup or send gives the driver no alert and
            // leaves the entry fields unchanged.
            try
            {
                // An empty or blank scan shows an alert and resets both fields. The previous label
                // stays in place for a later dock scan.
                if (string.IsNullOrWhiteSpace(scannedBarcode))
                {
                    await Application.Current.MainPage.DisplayAlert("Local Arrived Scan", "Scanned barcode is invalid", "OK");
                    ClearPage();
                    return;
                }

                var db = Database.Instance;

                // Check if it's a dock barcodeEntry first
                var dockLocation = db.DockLocationByCode(scannedBarcode);
                // A barcode that matches a dock code is always treated as a dock, even when it
                // could also be read as a freight label.
                if (dockLocation != null)
                {
                    if (_lastScannedFreightLabel is null)
                    {
                        await Application.Current.MainPage.DisplayAlert("Local Arrived Scan", "Please scan a freight label first", "OK");
                        ClearPage();
                        return;
                    }
                    // Shown for the moment only, because ClearPage below empties it again once the
                    // scan has been sent.
                    DockEntry = scannedBarcode;

                    // The dock is sent against the label's raw barcode. The grid row is then
                    // looked up by consignment and item, or by barcode for a licence plate.
                    SendDockLocationScan(dockLocation, _lastScannedFreightLabel);
                    SetGroupedFreightLabelModel(dockLocation, !_lastScannedFreightLabel.FormatFound && (_lastScannedFreightLabel.IsLPN || db.AllowCustomLpnBarcodes));
                    ClearPage();
                    return;
                }

                // Did not find a dock location, so assume it is a freight label barcodeEntry
                if (BarcodeEntry != scannedBarcode)
                    ClearPage(false);

                // A label that differs from the current entry clears the dock field first, so a
                // stale dock never sits next to a new label.
                BarcodeEntry = scannedBarcode;
                // Parsing into FreightLabel decides the route below: a known format, a licence
                // plate, or neither.
                _lastScannedFreightLabel = new FreightLabel(scannedBarcode);

                // Talk to Backend to process the label
                if (_lastScannedFreightLabel.FormatFound ||
                    (!_lastScannedFreightLabel.IsLPN && !db.AllowCustomLpnBarcodes))
                {
                    BarcodeEntry = scannedBarcode;

                    // A recognised format, or any non-plate barcode when custom plates are not
                    // allowed, is sent as consignment and item. This means the final else below is
                    // not reached with the conditions as written.
                    SendFreightSCANData(scannedBarcode, _lastScannedFreightLabel);
                    SetGroupedFreightLabelModel(null, false);
                }
                else if (_lastScannedFreightLabel.IsLPN || db.AllowCustomLpnBarcodes)
                {
                    BarcodeEntry = scannedBarcode;

                    // Plates, and non-matching barcodes when custom plates are allowed, are sent
                    // with the barcode standing for the consignment and item number -999.
                    SendLPNData(scannedBarcode);
                    SetGroupedFreightLabelModel(null, true);
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Local Arrived Scan", "Barcode cannot be processed", "OK");
                    ClearPage();
                    return;
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// This method updates the GroupedFreightLabels grid based on whether a 
        /// freight label barcodeEntry was scanned or a dock location barcodeEntry
        /// was scanned after a freight label was scanned
        /// </summary>
        /// <param name="dockLocation">Set to a dock location value if a dock location was scanned - which will be one of the items filled from a Freight Label barcodeEntry.</param>
        /// <param name="isLicensePlate"></param>
        private void SetGroupedFreightLabelModel(DTODockLocation dockLocation, bool isLicensePlate)
        {
            // All licence plates share one group keyed by LPN_PREFIX. Freight labels are grouped
            // by consignment number.
            var groupedFreightLabelModel = isLicensePlate ? GroupedFreightLabels.FirstOrDefault(x => x.ConsignmentNo == GroupedFreightLabelModel.LPN_PREFIX) : GroupedFreightLabels.FirstOrDefault(x => x.ConsignmentNo == _lastScannedFreightLabel.ConsignmentNumber);
            if (groupedFreightLabelModel != null)
            {
                // Plates match on barcode, ignoring case. Labels match on item number within the
                // consignment.
                var freightLabelModel = isLicensePlate ? groupedFreightLabelModel.FirstOrDefault(x => x.IsLicensePlate && x.Barcode.Equals(_lastScannedFreightLabel.Barcode, StringComparison.OrdinalIgnoreCase)) : groupedFreightLabelModel.FirstOrDefault(x => x.ItemNumber == _lastScannedFreightLabel.ItemNumber);
                if (freightLabelModel != null)
                {
                    freightLabelModel.ItemNoTextColor = Colors.Green;
                    // Square brackets mark the barcode that confirmed this item. Plate rows keep
                    // their bare barcode.
                    if (!isLicensePlate)
                        freightLabelModel.Barcode = $"[{_lastScannedFreightLabel.Barcode}]";

                    if (dockLocation != null)
                    {
                        freightLabelModel.Dock = dockLocation.code;
                        freightLabelModel.IsDocked = true;
                    }
                }
                else if (isLicensePlate == true)
                {
                    groupedFreightLabelModel.Add(CreateLPNLabel());
                }
            }
            else
            {
                // The page holds one group at a time. A new consignment, or the first plate,
                // replaces whatever was listed.
                ClearPage(false, false, true);

                GroupedFreightLabelModel group;
                if (isLicensePlate == true)
                {
                    group = new GroupedFreightLabelModel(GroupedFreightLabelModel.LPN_PREFIX) { CreateLPNLabel() };
                }
                else
                {
                    // Every consignment gets rows 1..TotalItems. A total of 0 or less still gives
                    // one row, so a label with TotalItems 3 and ItemNumber 2 lists items 1 to 3
                    // with item 2 green. The expression keeps a label's own ItemNumber only when
                    // it is 0 or less.
                    int totalItems = _lastScannedFreightLabel.TotalItems > 0 ? _lastScannedFreightLabel.TotalItems : 1;
                    int itemNo = _lastScannedFreightLabel.ItemNumber > 0 ? 1 : _lastScannedFreightLabel.ItemNumber;

                    group = new GroupedFreightLabelModel(
                        _lastScannedFreightLabel.ConsignmentNumber,
                        Enumerable.Range(itemNo, totalItems).Select(
                            i => new FreightLabelModel(
                                i,
                                i == _lastScannedFreightLabel.ItemNumber ? Colors.Green : Colors.Red,
                                i == _lastScannedFreightLabel.ItemNumber ? $"[{_lastScannedFreightLabel.Barcode}]" : string.Empty,
                                string.Empty)
                        )
                    );
                }
                GroupedFreightLabels.Add(group);
            }
        }

        /// <summary>
        /// Item number -999 matches the value sent for plate scans. ItemNumberDisplay shows it
        /// blank because it is not above zero.
        /// </summary>
        private FreightLabelModel CreateLPNLabel() { return new FreightLabelModel(-999, Colors.Green, _lastScannedFreightLabel.Barcode, string.Empty, true); }

        private async Task OnScanButtonClickedAsync()
        {
            await HelperFunctions.ScanWithCameraAsync(ProcessLocalArrivedScanAsync, "Scan Barcode");
        }

        #endregion Private Methods

        #region Commands

        private ICommand _clearClickCommand;
        public ICommand ClearClickCommand
        {
            get
            {
                return _clearClickCommand ??= new Command(
                    () => ClearPage(true, true, true)
                );
            }
        }

        private ICommand _scanClickCommand;
        public ICommand ScanClickCommand
        {
            get
            {
                return _scanClickCommand ??= new Command(async () => await OnScanButtonClickedAsync());
            }
        }

        #endregion Commands

        #region SCAN POST methods

        /// <summary>
        /// Sends the dock location scanned against a freight label barcodeEntry.
        /// </summary>
        /// <param name="dockLocation"></param>
        /// <param name="label"></param>
        private void SendDockLocationScan(DTODockLocation dockLocation, FreightLabel label)
        {
            RestService.SendLocalArrivedToDockLocation(label.Barcode, dockLocation);
        }

        /// <summary>
        /// Sends the local arrived scan event for a licence plate barcode.
        /// </summary>
        /// <param name="scannedBarcode"></param>
        private void SendLPNData(string scannedBarcode)
        {
            // The plate barcode stands for both the consignment and the barcode, and item -999
            // marks it as a plate.
            RestService.SendLocalArrivedScanEvent(scannedBarcode, -999, scannedBarcode);
        }

        /// <summary>
        /// Sends the local arrived scan event for a freight label.
        /// </summary>
        /// <param name="scannedBarcode"></param>
        /// <param name="label"></param>
        private void SendFreightSCANData(string scannedBarcode, FreightLabel label)
        {
            RestService.SendLocalArrivedScanEvent(label.ConsignmentNumber, label.ItemNumber, scannedBarcode);
        }

        #endregion
    }

    /// <summary>
    /// Freight Label Model - wrapper for display of the label on the page.
    /// </summary>
    public class FreightLabelModel : BaseViewModel
    {
        private string _barcode;
        private int _itemNumber;
        private string _dock;
        private bool _isDocked;
        private Color _itemNoTextColor;

        /// <summary>
        /// Default constructor
        /// </summary>
        public FreightLabelModel(int itemNumber, Color itemNoTextColor, string barcode, string dock, bool isLicensePlate = false)
        {
            ItemNumber = itemNumber;
            ItemNoTextColor = itemNoTextColor;
            Barcode = barcode;
            Dock = dock;
            IsLicensePlate = isLicensePlate;
        }

        public bool IsLicensePlate { get; set; }
        public string ItemLabel { get { return ("     Item:"); } }
        public string DockLabel { get { return ("Dock:"); } }


        public string Barcode
        {
            get { return _barcode; }
            set { SetProperty(ref _barcode, value); }
        }

        public int ItemNumber
        {
            get { return _itemNumber; }
            set
            {
                SetProperty(ref _itemNumber, value, nameof(ItemNumberDisplay));
            }
        }

        public string ItemNumberDisplay
        {
            get
            {
                // Zero and negative item numbers, such as the plate marker -999, are shown blank.
                if (_itemNumber <= 0)
                    return (string.Empty);
                else
                    return (ItemNumber.ToString());
            }
        }

        public string Dock
        {
            get { return _dock; }
            set { SetProperty(ref _dock, value); }
        }

        public bool IsDocked
        {
            get { return _isDocked; }
            set { SetProperty(ref _isDocked, value); }
        }

        public Color ItemNoTextColor
        {
            get { return _itemNoTextColor; }
            set { SetProperty(ref _itemNoTextColor, value); }
        }
    }

    /// <summary>
    /// Grouped Freight Label Model
    /// Each grouped will have a set of label models, and we can determine what to do based on the consignment number
    /// </summary>
    public class GroupedFreightLabelModel : ObservableCollection<FreightLabelModel>
    {
        /// <summary>
        /// This is the group key for licence plate rows, and it takes the place of a consignment
        /// number.
        /// </summary>
        public const string LPN_PREFIX = "LPN";

        /// <summary>
        /// Default Constructor
        /// </summary>
        public GroupedFreightLabelModel(string consignmentNo)
        {
            ConsignmentNo = consignmentNo;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public GroupedFreightLabelModel(string consignmentNo, IEnumerable<FreightLabelModel> collection) : base(collection)
        {
            ConsignmentNo = consignmentNo;
        }

        public String ConsignmentNo { get; set; }
    }
}
