using System.Collections.ObjectModel;
using System.Windows.Input;
using VELVATRO.DTO;
using WelveRio.Misc;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels
{
    /// <summary>
    /// Freight barcodes scanned against the selected job(s), grouped per consignment. The scans
    /// live in Database.MemStore_Barcodes until the leg completes, so reopening the page shows them
    /// again.
    /// </summary>
    public class ScanBarcodeViewModel : BaseViewModel
    {
        private string _barcode;

        public ScanBarcodeViewModel()
        {
            // The job action flow's selection wins; otherwise the job open on the job page.
            var controller = JobActionController.Instance;
            SelectedJobs = controller.InUse
                ? controller.SelectedAllocatedJobs
                : new List<AllocatedJob> { Database.Instance.JobByConsignmentId(Database.Instance.SelectedJobId) }.Where(j => j != null).ToList();
            GroupedBarcodes = LoadGroupedBarcodes();
        }

        public List<AllocatedJob> SelectedJobs { get; }

        public ObservableCollection<GroupedBarcodeModel> GroupedBarcodes { get; }

        public string Barcode
        {
            get => _barcode;
            set => SetProperty(ref _barcode, value);
        }

        /// <summary>
        /// Typing a label is always offered alongside the camera and hardware scanners.
        /// </summary>
        public bool ShowBarcodeField { get; } = true;

        private ICommand _scanCommand;
        public ICommand ScanCommand => _scanCommand ??= new Command(async () => await ParseScannedBarcodeAsync(Barcode));

        /// <summary>
        /// Validates the barcode against the selected jobs and adds it to its consignment's group;
        /// ParseScan raises the invalid and already-scanned alerts.
        /// </summary>
        public async Task ParseScannedBarcodeAsync(string barcode)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    await Application.Current.MainPage.DisplayAlert("Scan Barcodes", "Scanned barcode is invalid", "OK");
                    return;
                }

                HelperFunctions.ParseScan(barcode.Trim(), SelectedJobs, GroupedBarcodes);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(ScanBarcodeViewModel)}.{nameof(ParseScannedBarcodeAsync)}"));
            }
            finally
            {
                Barcode = string.Empty;
            }
        }

        /// <summary>
        /// Deletes a scanned barcode from the list and from the scans kept for upload; an emptied
        /// consignment disappears from both.
        /// </summary>
        public void OnBarcodeTapped(BarcodeModel barcode)
        {
            try
            {
                var group = GroupedBarcodes.FirstOrDefault(g => g.Contains(barcode));
                if (group == null)
                    return;

                group.Remove(barcode);
                if (group.Count == 0)
                    GroupedBarcodes.Remove(group);

                var memStore = Database.Instance.MemStore_Barcodes;
                var fsCons = memStore.FirstOrDefault(c => c.ConNumber == group.JobNo);
                if (fsCons != null)
                {
                    fsCons.ScannedItems.RemoveAll(i => i.Barcode == barcode.Code);
                    if (fsCons.ScannedItems.Count == 0)
                        memStore.Remove(fsCons);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(ScanBarcodeViewModel)}.{nameof(OnBarcodeTapped)}"));
            }
        }

        private ObservableCollection<GroupedBarcodeModel> LoadGroupedBarcodes()
        {
            var jobNos = SelectedJobs.Select(j => j.JobNo).ToList();
            return new ObservableCollection<GroupedBarcodeModel>(Database.Instance.MemStore_Barcodes
                .Where(c => jobNos.Contains(c.AddedFromJob) && c.ScannedItems.Count > 0)
                .Select(c => new GroupedBarcodeModel(c.ConNumber, c.ScannedItems.Select(i =>
                    new BarcodeModel(i.Barcode, i.Item > 0 ? BarcodeModel.GetRemainingItemsText(i.Item, c.TotalItems) : string.Empty)))));
        }
    }

    /// <summary>
    /// The barcodes scanned for one consignment.
    /// </summary>
    public class GroupedBarcodeModel : ObservableCollection<BarcodeModel>
    {
        public GroupedBarcodeModel(string jobNo, IEnumerable<BarcodeModel> items) : base(items)
        {
            JobNo = jobNo;
        }

        public string JobNo { get; }
    }

    /// <summary>
    /// One scanned barcode, with the item it stands for when the label says so.
    /// </summary>
    public class BarcodeModel
    {
        public BarcodeModel(string code, string remainingItems)
        {
            Code = code;
            RemainingItems = remainingItems;
        }

        public string Code { get; }
        public string RemainingItems { get; }
        public bool ShowRemainingItems => !string.IsNullOrWhiteSpace(RemainingItems);

        /// <summary>
        /// "Item 2 of 5"; without a known total "Item 2"; empty when the label has no item number.
        /// </summary>
        public static string GetRemainingItemsText(int itemNumber, int totalItems)
        {
            if (itemNumber <= 0)
                return string.Empty;
            return totalItems > 0 ? $"Item {itemNumber} of {totalItems}" : $"Item {itemNumber}";
        }
    }
}
