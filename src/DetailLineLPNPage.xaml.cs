/*
 * Shows the LPNs linked to one consignment detail line and lets the driver scan or tap them. The
 * constructor gets the selected job from the shared database instance, builds the view model from
 * the detail line and that job, and may prepare an edit toolbar item, which OnAppearing adds once
 * before it reloads the linked LPNs. Tapping an LPN subscribes the view model to LPNPage messages
 * and then pushes LPNPage. Hardware scans go to the view model on the UI dispatcher.
 */
using VELVATRO.DTO;
using WelveRio.Messages;
using WelveRio.ViewModels;
using WelveRio.ViewModels.CellViewModels;
using WelveRio.Views;
using MvvmHelpers;
using System.Diagnostics.CodeAnalysis;

namespace WelveRio;

public partial class DetailLineLPNPage : ScanningPage
{
    private readonly DetailLineLPNViewModel _viewModel;
    private readonly AllocatedJob _selectedJob;
    private ToolbarItem _editToolbarItem;

    public DetailLineLPNPage()
    {
        InitializeComponent();
        // Cells are built in code by CreateLpnCell rather than declared in XAML.
        LpnList.ItemTemplate = new DataTemplate(CreateLpnCell);
        // The detail-line constructor chains to this one through this(), so both ways of building
        // the page register the scan handler.
        ScanResultHandler = HardwareScanningResultHandler;
    }

    [SetsRequiredMembers]
    public DetailLineLPNPage(DetailLineCellViewModel detailLine) : this()
    {
        try
        {
            _selectedJob = Database.Instance.JobByConsignmentId(Database.Instance.SelectedJobId);
            BindingContext = _viewModel = new(detailLine, _selectedJob);
            // When ConsignmentHeader is null, the title falls back to the job number.
            Title = detailLine.ConsignmentHeader ?? _selectedJob.JobNo;
            // Edit is offered only for pickups, and only when the driver holds the edit
            // permission; the item is kept here until OnAppearing adds it.
            if (Database.Instance.DriverCanEditDetailLine && _selectedJob.PickupOrDelivery == AllocationType.Pickup)
            {
                _editToolbarItem = new ToolbarItem { Text = "EDIT", Order = ToolbarItemOrder.Primary, Command = _viewModel.EditDetailLineCommand };
            }
        }
        catch (Exception e)
        {
            RestService.LogError(e, HelperFunctions.GetCallerName());
        }
    }

    public async void OnLPNTapped(object sender, ItemTappedEventArgs e)
    {
        try
        {
            if (sender is ListView listView)
            {
                if (e.Item is not DetailLineLPNModel tappedModel)
                    return;

                // A tap goes ahead when the view model still reports unscanned LPNs or the tapped
                // LPN is already scanned; otherwise the driver only sees the alert.
                if (_viewModel.LPNsNotScanned || tappedModel.LpnHasBeenScanned)
                {
                    OnPropertyChanging("LPNNo");
                    OnPropertyChanging("PalletNumber");

                    // The list stays disabled until the push returns, which blocks a second tap
                    // from opening another LPNPage.
                    listView.IsEnabled = false;
                    // Subscribing before the push lets the view model receive the messages that
                    // LPNPage sends.
                    _viewModel.SubscribeToMessagesFromLPNPage();

                    await App.NavigationPushAsync(new LPNPage(tappedModel, _viewModel.DetailLineLPNs, _selectedJob.ConsignmentID, _viewModel.JobDetailLine.PickedFromConsignmentNo ?? _selectedJob.JobNo, _selectedJob, _viewModel.JobDetailLine));


                    listView.IsEnabled = true;
                }
                else
                    await Application.Current.MainPage.DisplayAlert("LPN Scanned", "All required LPNs have already been scanned.", "OK");
            }
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            if (_editToolbarItem is not null)
            {
                ToolbarItems.Add(_editToolbarItem);
                // Clearing the field stops later appearances from adding the same toolbar item
                // again.
                _editToolbarItem = null;
            }
            OnPropertyChanging("LPNNo");
            OnPropertyChanging("PalletNumber");

            // Linked LPNs are reloaded on every appearance, including when the user comes back
            // from LPNPage.
            await _viewModel.LoadLinkedLPNsAsync();
        }
        catch (Exception e)
        {
            Microsoft.AppCenter.Crashes.Crashes.TrackError(e, HelperFunctions.CrashesExtra(nameof(DetailLineLPNPage) + '.' + nameof(OnAppearing), null));
        }
    }

    private void HardwareScanningResultHandler(HardwareScanningResult result)
    {
        // Dispatch runs the async work on the UI thread, so view model updates from a scan happen
        // there.
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            await _viewModel.AddLPNAsync(result.ScannedBarcode);
            await HelperFunctions.EnableHardwareScannerAsync(this, null, false);
        });
    }
}
