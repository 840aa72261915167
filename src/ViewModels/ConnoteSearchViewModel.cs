/*
 * Finds the dock locations holding the items of a consignment number, which can be typed or
 * scanned with the camera. Both inputs lead to FindConnoteByNumberAsync, which rejects blank text
 * and asks RestService for the locations. An empty errMsg means success: the list is rebuilt with
 * one row per location and its item numbers. Otherwise the message is shown in an alert. The
 * finally step always empties BarcodeEntry after a lookup, whether it succeeded or failed.
 */
using CommunityToolkit.Mvvm.Input;
using WelveRio.Misc;
using VELVATRO.DTO.SmartSCAN.Freight;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace WelveRio.ViewModels
{
    public class ConnoteSearchViewModel : BaseViewModel, INotifyPropertyChanged
    {
        private ObservableCollection<ConnoteSearchModel> _groupedConnoteSearchLocations = new();

        public ObservableCollection<ConnoteSearchModel> GroupedConnoteSearchLocations
        {
            get => _groupedConnoteSearchLocations;
            set => SetProperty(ref _groupedConnoteSearchLocations, value);
        }

        private string _barcodeEntry;
        public string BarcodeEntry
        {
            get => _barcodeEntry;
            set => SetProperty(ref _barcodeEntry, value);
        }

        /// <summary>
        /// By default only the entry text is cleared. clearFreightLabels assigns a new collection,
        /// which raises a change notification so the bound list resets.
        /// </summary>
        void ClearPage(bool clearBarcodeEntry = true, bool clearFreightLabels = false)
        {
            //Clear the barcodeEntry
            if (clearBarcodeEntry)
                BarcodeEntry = "";

            //Clear the FreightLabels and reset the GroupedFreightLabels object
            if (clearFreightLabels)
                GroupedConnoteSearchLocations = new();
        }

        /// <summary>
        /// The scanner passes each decoded code to the same lookup used for typed input.
        /// </summary>
        private async Task OnScanButtonClickedAsync() => await HelperFunctions.ScanWithCameraAsync((code) => FindConnoteByNumberAsync(code), "Scan Barcode");

        private ICommand _clearDetailLineCommand;
        public ICommand ClearClickCommand =>
            _clearDetailLineCommand ?? (_clearDetailLineCommand = new Command(() => ClearPage(clearFreightLabels: true)));


        private IAsyncRelayCommand _scanClickCommand;
        public IAsyncRelayCommand ScanClickCommand =>
            _scanClickCommand ?? (_scanClickCommand = new AsyncRelayCommand(OnScanButtonClickedAsync));

        private IAsyncRelayCommand _barcodeEntryReturnCommand;
        public IAsyncRelayCommand BarcodeEntryReturnCommand =>
            _barcodeEntryReturnCommand ?? (_barcodeEntryReturnCommand = new AsyncRelayCommand(async () => await FindConnoteByNumberAsync(_barcodeEntry)));


        public async Task FindConnoteByNumberAsync(string scannedConnoteNumber)
        {
            // This check sits outside the try, so a blank input skips the final clearing of
            // BarcodeEntry.
            if (string.IsNullOrWhiteSpace(scannedConnoteNumber))
            {
                await Application.Current.MainPage.DisplayAlert("Connote Search", "No text found within barcode", "OK");
                return;
            }

            try
            {
                // Shows the number being searched while the request is in progress.
                BarcodeEntry = scannedConnoteNumber;
                await LoadConnoteLocationsAsync(scannedConnoteNumber);
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, HelperFunctions.CrashesExtra("ConnoteSearchModel.FindConnoteByNumberAsync"));
                await Application.Current.MainPage.DisplayAlert("Connote Search", "Sorry, something went wrong", "OK");
            }
            finally
            {
                BarcodeEntry = string.Empty;
            }
        }

        private async Task LoadConnoteLocationsAsync(string scannedBarcode)
        {
            var dtoConnoteSearch = await RestService.Instance.RequestConnotesLocationsAsync(scannedBarcode);

            if (string.IsNullOrWhiteSpace(dtoConnoteSearch.errMsg))
            {
                // Removes the rows from any previous search before the new ones are added.
                ClearPage(true, true);

                BarcodeEntry = "Dock Locations for " + scannedBarcode;

                dtoConnoteSearch.itemLocnList.ForEach((DTODockSearchDockLocation result) =>
                {
                    // A location "D4" with items "A1" and "A2" becomes a row D4 showing "A1, A2".
                    GroupedConnoteSearchLocations.Add(new ConnoteSearchModel(
                        result.locn,
                        string.Join(", ", result.items)));
                });
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Connote Search", dtoConnoteSearch.errMsg, "OK");
                // Only the entry text is cleared here, so rows from an earlier search stay listed.
                ClearPage();
            }
        }
    }

    /// <summary>
    /// One result row. The constructor sets the backing fields directly and raises no
    /// notifications.
    /// </summary>
    public class ConnoteSearchModel : BaseViewModel, INotifyPropertyChanged
    {
        string _dockLocationName;
        public string DockLocationName
        {
            get => _dockLocationName;
            set => SetProperty(ref _dockLocationName, value);
        }

        string _itemNumbers;
        public string ItemNumbers
        {
            get => _itemNumbers;
            set => SetProperty(ref _itemNumbers, value);
        }

        public ConnoteSearchModel(string dockLocationName, string itemNumbers)
        {
            _dockLocationName = dockLocationName;
            _itemNumbers = itemNumbers;
        }
    }
}
