/*
 * Code-behind for a job page. The constructor gets its view model from the service provider and
 * sets the toolbar icon. It hides the job actions when the selected job must not be acted on.
 * Tapping a list row opens a page chosen by the cell's type, and any exception from that handler
 * is sent to App Center Crashes.
 */
using WelveRio.ViewModels;
using WelveRio.ViewModels.CellViewModels;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;

namespace WelveRio;

public partial class JobPage
{
    private readonly IServiceProvider _serviceProvider;
    
    public JobPage(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _serviceProvider = serviceProvider;
        BindingContext = serviceProvider.GetRequiredService<JobPageViewModel>();

        // This has to run before the toolbar items are cleared below, because First throws on an
        // empty collection.
        ToolbarItems.First().IconImageSource = HelperFunctions.GenerateFontImageByGlyph("\uF1BF", null, "IconFont");
                
        var db = Database.Instance;
        // The job is found through the database's SelectedJobId, so that id must be set before
        // this page is built.
        var job = db.JobByConsignmentId(db.SelectedJobId);
        if (HelperFunctions.PreventJobActions(db, job))
        {
            ToolbarItems.Clear();
            JobNotifyButton.IsVisible = false;
            TakePictureButton.IsVisible = false;
        }
        
        //Special case for palletless client - even though it looks like a delivery its a pickup
        if (job.PickupOrDelivery == AllocationType.Delivery && job.AllocationType == WorkingType.Palletless && job.CompletionStatus < (int)UpdateStatusType.PickedUpThisVehicle)
        {
            ToolbarItems.Clear();
            JobNotifyButton.IsVisible = false;
            TakePictureButton.IsVisible = false;
        }
    }

    private void MyListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // Clearing the selection straight away keeps a row from staying highlighted.
        JobDetailView.SelectedItem = null;
    }

    private async void MyListView_OnItemTapped(object sender, ItemTappedEventArgs e)
    {
        try
        {
            var item = e.Item as IJobCell;            
            // Cell types other than these two push no page and only get their selection cleared.
            if (item.CellType == JobViewTemplateSelector.JobCellType.FreightSummary)
            {                
                // The lines page opens with futile mode switched off.
                Database.Instance.FutileMode = false;
                await App.NavigationPushAsync(_serviceProvider.GetRequiredService<JobDetailLinesPage>());
            }
            else if (item.CellType == JobViewTemplateSelector.JobCellType.SenderReceiver)
            {
                var senderReceiver = (item as SenderReceiverCellModel).SenderReceiver;
                await App.NavigationPushAsync(new SiteContactDetailsPage(senderReceiver));
            }
            JobDetailView.SelectedItem = null;
        }
        catch (Exception ex)
        {
            // The page and method name are attached so the logged error shows where it came from.
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(JobPage)}.{nameof(MyListView_OnItemTapped)}", null));
        }
    }
}
