/*
 * QueryVehicleRunsheetAsync loads the vehicle's runsheet number, loaded count and missing items.
 * ProcessRunsheetScanAsync, fed by the typed entry or the camera, posts a label as a load or an
 * unload and then repeats that query silently. A scan is refused while RunsheetNo is blank, so the
 * query has to run first. ScanToggled picks the action, and the missing items are grouped per
 * consignment for a grouped list.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels
{
    /// <summary>
    /// Loads or unloads freight against the vehicle's current runsheet. After every scan the loaded
    /// count and the missing items are read again from the server.
    /// </summary>
    public class RunsheetScanViewModel : BaseViewModel
    {
        private const string _PAGE_TITLE = "Runsheet Scan";

        private string _runsheetNo;
        private string _barcodeEntry;
        private bool _scanToggled;
        private int _runsheetCount;
        /// <summary>
        /// Starts as an empty collection, so the Clear call on a failed load works before any list
        /// has been loaded.
        /// </summary>
        private ObservableCollection<GroupedMissingItemsModel> _groupedMissingItems = new();

        public string RunsheetNo
        {
            get => _runsheetNo;
            set => SetProperty(ref _runsheetNo, value);
        }

        public string BarcodeEntry
        {
            get => _barcodeEntry;
            set => SetProperty(ref _barcodeEntry, value);
        }

        /// <summary>
        /// Off loads freight onto the vehicle, on unloads it.
        /// </summary>
        public bool ScanToggled
        {
            get => _scanToggled;
            // Also announces ScanActionText and ScanActionTextColor, so the label and its colour
            // follow the switch.
            set => SetProperty(ref _scanToggled, value, nameof(ScanToggled), nameof(ScanActionText), nameof(ScanActionTextColor));
        }

        private ScanAction CurrentScanAction => ScanToggled ? ScanAction.Unload : ScanAction.Load;

        public string ScanActionText => ScanToggled ? "UNLOAD" : "LOAD";

        public Color ScanActionTextColor => ScanToggled ? Colors.Red : Colors.Green;

        public int RunsheetCount
        {
            get => _runsheetCount;
            set => SetProperty(ref _runsheetCount, value);
        }

        public ObservableCollection<GroupedMissingItemsModel> GroupedMissingItems
        {
            get => _groupedMissingItems;
            set => SetProperty(ref _groupedMissingItems, value);
        }

        private ICommand _scanCommand;
        /// <summary>
        /// The command is created on first use and then cached; it sends whatever is typed in the
        /// entry.
        /// </summary>
        public ICommand ScanCommand => _scanCommand ??= new Command(async () => await ProcessRunsheetScanAsync(BarcodeEntry));

        private ICommand _scanClickCommand;
        /// <summary>
        /// The camera scanner passes each result to the same method used for typed entries.
        /// </summary>
        public ICommand ScanClickCommand => _scanClickCommand ??= new Command(async () => await HelperFunctions.ScanWithCameraAsync(ProcessRunsheetScanAsync, "Scan Barcode"));

        private ICommand _clearClickCommand;
        public ICommand ClearClickCommand => _clearClickCommand ??= new Command(() => BarcodeEntry = string.Empty);

        /// <summary>
        /// Reads the vehicle's current runsheet, its loaded count and its missing items. With
        /// silent set, failures are only logged (used for the refresh after each scan).
        /// </summary>
        public async Task QueryVehicleRunsheetAsync(bool silent)
        {
            try
            {
                // The finally block resets IsBusy on every exit, including the early return and
                // any exception.
                IsBusy = true;
                var response = await RestService.Instance.QueryVehicleAsync(VehicleQueryType.Runsheet);
                // A null response, error text or a blank runsheet number all count as having no
                // runsheet. The state is cleared, so later scans stop at the RunsheetNo check.
                if (response == null || !string.IsNullOrWhiteSpace(response.ErrMsg) || string.IsNullOrWhiteSpace(response.RunsheetNo))
                {
                    RunsheetNo = string.Empty;
                    RunsheetCount = 0;
                    GroupedMissingItems.Clear();
                    if (!silent)
                        await Application.Current.MainPage.DisplayAlert(_PAGE_TITLE, string.IsNullOrWhiteSpace(response?.ErrMsg) ? "No runsheet was found for this vehicle" : response.ErrMsg, "OK");
                    return;
                }

                RunsheetNo = response.RunsheetNo;
                RunsheetCount = response.RunsheetCount;

                var missingItems = await RestService.Instance.QueryRunsheetMissingItemAsync(RunsheetNo);
                if (missingItems != null)
                {
                    // Drops consignments whose item list is null or empty. For example, a
                    // consignment with missing items 3 and 7 becomes a group of two rows. The
                    // collection is replaced rather than refilled, and a null result keeps the
                    // previous list.
                    GroupedMissingItems = new ObservableCollection<GroupedMissingItemsModel>(missingItems
                        .Where(c => c.ItemNos?.Count > 0)
                        .Select(c => new GroupedMissingItemsModel(c.ConsignmentNo, c.ItemNos.Select(i => new MissingItemsModel(i.ToString())))));
                }
                else if (!silent)
                {
                    await Application.Current.MainPage.DisplayAlert(_PAGE_TITLE, "Unable to load the runsheet's missing items", "OK");
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(RunsheetScanViewModel)}.{nameof(QueryVehicleRunsheetAsync)}"));
                if (!silent)
                    await Application.Current.MainPage.DisplayAlert(_PAGE_TITLE, "An error occurred loading the vehicle's runsheet", "OK");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Sends one freight label (or licence plate, item -999) as loaded or unloaded, then
        /// refreshes the count and the missing items. The entry is cleared afterwards.
        /// </summary>
        public async Task ProcessRunsheetScanAsync(string barcode)
        {
            try
            {
                // Blank input stops here, but the finally block still clears the entry.
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    await Application.Current.MainPage.DisplayAlert(_PAGE_TITLE, "Scanned barcode is invalid", "OK");
                    return;
                }

                if (string.IsNullOrWhiteSpace(RunsheetNo))
                {
                    await Application.Current.MainPage.DisplayAlert(_PAGE_TITLE, "No runsheet was found for this vehicle", "OK");
                    return;
                }

                // Shows the value being processed in the entry; the finally block empties it
                // again.
                BarcodeEntry = barcode;
                var label = new FreightLabel(barcode);
                // A label that yields no consignment number is refused before anything is sent to
                // the server.
                if (string.IsNullOrWhiteSpace(label.ConsignmentNumber))
                {
                    await Application.Current.MainPage.DisplayAlert(_PAGE_TITLE, "Barcode cannot be processed", "OK");
                    return;
                }

                var response = await RestService.Instance.RunsheetScanAsync(CurrentScanAction, label.ConsignmentNumber, label.ItemNumber, RunsheetNo);
                // Error text from the server ends the scan without a refresh. A response with no
                // error text, or a null one, goes on to the refresh.
                if (!string.IsNullOrWhiteSpace(response?.ScanErrorText))
                {
                    await Application.Current.MainPage.DisplayAlert(_PAGE_TITLE, response.ScanErrorText, "OK");
                    return;
                }

                // The refresh is silent so that a failure there only gets logged and does not
                // raise a second alert after the scan.
                await QueryVehicleRunsheetAsync(true);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(RunsheetScanViewModel)}.{nameof(ProcessRunsheetScanAsync)}"));
                await Application.Current.MainPage.DisplayAlert(_PAGE_TITLE, "Sorry, something went wrong", "OK");
            }
            finally
            {
                BarcodeEntry = string.Empty;
            }
        }
    }

    /// <summary>
    /// One missing item of a consignment on the runsheet.
    /// </summary>
    public class MissingItemsModel
    {
        public MissingItemsModel(string itemNo)
        {
            ItemNo = itemNo;
        }

        /// <summary>
        /// The leading spaces indent the caption under its consignment header.
        /// </summary>
        public string ItemLabel => "     Item:";
        public string ItemNo { get; }
    }

    /// <summary>
    /// The missing items of one consignment.
    /// </summary>
    public class GroupedMissingItemsModel : ObservableCollection<MissingItemsModel>
    {
        /// <summary>
        /// The base constructor copies the items into the group.
        /// </summary>
        public GroupedMissingItemsModel(string consignmentNo, IEnumerable<MissingItemsModel> items) : base(items)
        {
            ConsignmentNo = consignmentNo;
        }

        public string ConsignmentNo { get; }
    }
}
