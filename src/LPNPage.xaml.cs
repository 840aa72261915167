/*
 * Shows one LPN in a view model that is built from the constructor arguments. The query-property
 * setters write straight into that view model and unescape the string lists first. On each
 * appearance the page either searches by pickup barcode for pickup jobs or loads the job detail
 * line and filters suggestions.
 */
namespace WelveRio;

[QueryProperty(nameof(LPNModel), "LPN")]
[QueryProperty(nameof(Barcodes), "Barcodes")]
[QueryProperty(nameof(DetailLineLPNIDs), "ParentList")]
[QueryProperty(nameof(IntegrationNo), "ConsignmentNo")]
[QueryProperty(nameof(ConsignmentId), "ConsignmentID")]
[QueryProperty(nameof(JobDetailLineId), "JobDetailLineID")]
[QueryProperty(nameof(DetailLineLineId), "DetailLineLineID")]
// the reason this doesn't inherit from ScanningPage is because we don't want to allow the scanner to be suspended
public partial class LPNPage: BasePage
{
    private readonly LPNViewModel _detailLineLPNViewModel;
    private readonly AllocatedJob _selectedJob;
    public string IntegrationNo { get; set; }
    public int ConsignmentId { get; set; }
    public int JobDetailLineId { get; set; }
    public string JobDetailLineLineId { get; set; }

    public LPNModel LPNModel
    {
        set
        {
            // This property can only be set, and the page keeps no copy of the value.
            _detailLineLPNViewModel.LPNModel = value;
        }
    }

    /// <summary>
    /// LPN numbers already scanned
    /// </summary>
    public string Barcodes
    {
        set
        {
            // Query values arrive URL-escaped, so "%2C" is turned back into "," before the view
            // model gets the string.
            _detailLineLPNViewModel.Barcodes = Uri.UnescapeDataString(value);
        }
    }

    /// <summary>
    /// DetailLineLPNIDs
    /// </summary>
    public string DetailLineLPNIDs
    {
        set
        {
            _detailLineLPNViewModel.DetailLineLPNIDs = Uri.UnescapeDataString(value);
        }
    }

    /// <summary>
    /// Unique Id for a jobdetailLine
    /// </summary>
    public int DetailLineLineId
    {
        set
        {
            _detailLineLPNViewModel.DetailLineLineId = value;
        }
    }

    public LPNPage(LPNModel lpnModel, ObservableCollection<LPNModel> existingLPNModels, int consignmentId, string consignmentNo, AllocatedJob selectedJob, JobDetailLine jobDetailLine = null)
    {
        InitializeComponent();
            
        _selectedJob = selectedJob; // Used in OnAppearing

        // The view model gets the caller's collection of existing LPN models.
        _detailLineLPNViewModel = new LPNViewModel(lpnModel, existingLPNModels, consignmentId, consignmentNo, selectedJob, jobDetailLine);
        BindingContext = _detailLineLPNViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Pickup jobs search by barcode and return early, and every other allocation type loads
        // the detail line instead.
        if (_selectedJob.PickupOrDelivery == AllocationType.Pickup)
        {
            await _detailLineLPNViewModel.SearchPickupBarcodeAsync();
            return;
        }

        await _detailLineLPNViewModel.LoadJobDetailLineAndFilterSuggesstions();
    }
}
