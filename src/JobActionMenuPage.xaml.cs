/*
 * Shows a menu of job actions and runs the one whose row is tapped. Each action either works on
 * the legs selected in the shared JobActionController singleton or, when that controller is not in
 * use, on the single job of the open job page model. Many actions push a follow-up page and then
 * call RemoveMenuFromStack with an offset that depends on whether a page was pushed. Exceptions
 * from a tap or a camera request are reported to App Center Crashes and are not rethrown.
 */
using CommunityToolkit.Maui.Views;
using WelveRio.Misc;
using WelveRio.UIClasses;
using WelveRio.ViewModels;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;

namespace WelveRio;

public partial class JobActionMenuPage : ContentPage
{
    /// <summary>
    /// The tap handler compares the tapped item's Name against these strings exactly, so a row
    /// triggers an action only when its Name matches one of them character for character.
    /// </summary>
    public const string ARRIVE_ACTION_TEXT = "Arrive";
    public const string NOTIFY_ACTION_TEXT = "Notify";
    public const string FRIDGE_TEMP_TEXT = "Fridge Temp";
    public const string TAKE_PICTURE_ACTION_TEXT = "Take Photo";
    public const string FUTILE_ACTION_TEXT = "Futile";
    public const string COMPLETE_ACTION_TEXT = "Complete";
    public const string JOB_MESSAGE_TEST = "Job Message";
    public const string SCAN_BARCODE_TEXT = "Scan Barcodes";
    public const string APPLY_LPN_TEXT = "Apply LPN";
    /// <summary>
    /// Set only by the service-provider constructor and left null by the consignment-id
    /// constructor.
    /// </summary>
    readonly IServiceProvider _serviceProvider;

	public JobActionMenuPage(IServiceProvider serviceProvider)
	{
		InitializeComponent();
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// The selected ids are stored in the controller singleton, not in this page, so the action
    /// handlers read the selection from there.
    /// </summary>
    public JobActionMenuPage(List<int> consignmentIds) 
    {
        JobActionController.Instance.AddSelectedIds(consignmentIds);
        
        InitializeComponent();
    }

    private void MyListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // Clears the highlight after every selection; the actions themselves run from ItemTapped,
        // not from here.
        MenuList.SelectedItem = null;
    }

    private async void MyListView_OnItemTapped(object sender, ItemTappedEventArgs e)
    {
        string name = "";
        try
        {
            JobPageViewModel? page = null;
                
            name = (e.Item as JobActionMenuItem).Name;
            switch (name)
            {
                case ARRIVE_ACTION_TEXT:
                    // When the controller is in use, the action applies to all selected legs after
                    // the user confirms. Otherwise the menu is popped and the open job page model
                    // handles its job; if no such model is found, nothing further happens.
                    if (JobActionController.Instance.InUse)
                    {
                        bool confirm = await Application.Current.MainPage.DisplayAlert("Mark Legs As Arrived", "Are you sure you want to mark the selected legs As ARRIVED?", "Yes", "No");
                        if (confirm)
                            await JobActionController.Instance.ArriveSelectedJobLegsAsync();
                    }
                    else
                    {
                        await App.NavigationPopAsync();
                        page = App.FindOpenJobPageModel();
                        if (page != null)
                        {
                            await page.JobArrivedAction();
                        }
                    }
                    break;
                case NOTIFY_ACTION_TEXT:
                    await App.NavigationPushAsync(new SelectNotifyReasonPage());
                    // The new page is pushed before RemoveMenuFromStack runs, so the default
                    // offset of -2 is counted with that page already on top.
                    RemoveMenuFromStack();
                    break;
                case FRIDGE_TEMP_TEXT:
                    await App.NavigationPushAsync(new CaptureFridgeTempPage());
                    RemoveMenuFromStack();
                    break;
                case TAKE_PICTURE_ACTION_TEXT:
                    await CheckCameraPermission();
                    break;
                case FUTILE_ACTION_TEXT:
                    bool skipFutileReasons = false;
                    List<int> selectedJobs = JobActionController.Instance.SelectedJobIds;

                    // Jobs from several customers are blocked only when some of those customers
                    // use custom futile reasons; a single selected customer, or single-job mode,
                    // goes straight to the reasons page.
                    if (JobActionController.Instance.InUse && Database.Instance.MultipleDebtorsWithCustomFutileReasons(selectedJobs))
                    {
                        await Application.Current.MainPage.DisplayAlert("Multi Select Futile", "Cannot mark Jobs from multiple Customers as Futile when some of the Customers use custom Futile Reasons.", "OK");
                        skipFutileReasons = true;
                    }

                    if (!skipFutileReasons)
                    {
                        await App.NavigationPushAsync(new FutileReasonsPage());
                    }
                    // The offset follows what was pushed. When the reasons page was skipped,
                    // nothing new is on top, so 1 gives -1. When it was pushed, 2 gives -2.
                    RemoveMenuFromStack(skipFutileReasons ? 1 : 2);
                    break;
                case COMPLETE_ACTION_TEXT:
                    if (JobActionController.Instance.InUse)
                    {
                        List<AllocatedJob> jobsNotArrived = new();
                        // With this setting off, jobsNotArrived stays empty and completion goes
                        // straight to the confirmation. With it on, every selected job whose
                        // current leg is not yet arrived is listed by JobNo and completion is
                        // refused.
                        if (Database.Instance.ForceArrivalBeforeCompletion)
                        {
                            jobsNotArrived = JobActionController.Instance.SelectedAllocatedJobs.Where(saj =>
                            {
                                HelperFunctions.CurrentLegAndType(saj, out var leg, out _);
                                return !leg!.IsArrived;
                            }).ToList();
                        }

                        if (jobsNotArrived.Any())
                        {
                            await Application.Current.MainPage.DisplayAlert("Jobs Not Arrived", $"Before Completing, Please Arrive \n{string.Join("\n", jobsNotArrived.Select(jna => jna.JobNo))}", "OK");
                        }
                        else
                        {
                            bool confirm = await Application.Current.MainPage.DisplayAlert("Mark Legs As Completed", "Are you sure you want to mark the selected legs As COMPLETED?", "Yes", "No");
                            if (confirm)
                            {
                                // No page was pushed here, so the offset is -1, and the menu is
                                // removed before completion starts.
                                RemoveMenuFromStack(1);
                                await JobActionController.Instance.StartLegCompletionAsync();
                            }
                        }
                    }
                    else
                    {
                        await App.NavigationPopAsync();
                        page = App.FindOpenJobPageModel();
                        if (page != null)
                        {
                            await page.LegCompletedAction();
                        }
                    }
                    
                    break;
                case JOB_MESSAGE_TEST:
                    if (JobActionController.Instance.InUse)
                    {
                        await App.NavigationPushAsync(new NewDriverMessagePage());
                    }
                    else
                    {
                        // In single-job mode the message page gets the selected job id; in
                        // multi-select mode it gets none.
                        await App.NavigationPushAsync(new NewDriverMessagePage(Database.Instance.SelectedJobId));
                    }
                    RemoveMenuFromStack();
                    break;
                case SCAN_BARCODE_TEXT:
                    // This is the only action that resolves its page from the service provider; the
                    // multi-select constructor has none, so the app's provider is used.
                    await App.NavigationPushAsync((_serviceProvider ?? App.ServiceProvider).GetRequiredService<ScanBarcodePage>());
                    RemoveMenuFromStack();
                    break;
                case APPLY_LPN_TEXT:
                    {
                        List<AllocatedJob>? selectedAllocatedJobs = JobActionController.Instance.SelectedAllocatedJobs;
                        Database? db = Database.Instance;

                        AllocatedJob? job;
                        // With nothing selected, the currently selected job is looked up by
                        // consignment id and added to the list, so the count check below treats it
                        // as one job. If that lookup returns null, the list holds one null entry,
                        // job is null and the tap does nothing.
                        if (selectedAllocatedJobs.Count == 0)
                        {
                            job = db.JobByConsignmentId(db.SelectedJobId);
                            selectedAllocatedJobs.Add(job);
                        }
                        else
                        {
                            job = selectedAllocatedJobs.FirstOrDefault();
                        }

                        // Two or more selected jobs block the action. A single job must also be a
                        // pickup before the LPN page opens.
                        if (selectedAllocatedJobs.Count > 1)
                        {
                            await Application.Current.MainPage.DisplayAlert("Multiple Jobs Selected", "Cannot apply LPNs in multi select mode, please select a single Pickup", "OK");
                        }
                        else if (job != null)
                        {
                            if (job.PickupOrDelivery == AllocationType.PICKUP)
                            {
                                await App.NavigationPushAsync(new ApplyLPNPage());
                                RemoveMenuFromStack();
                            }
                            else
                            {
                                await Application.Current.MainPage.DisplayAlert("Delivery Selected", "Can only apply LPNs to a Pickup", "OK");
                            }
                        }
                        break;
                    }
                default:
                    break;
            }

        }
        catch (Exception ex)
        {
            // Any failure in an action is only logged with this location tag; the user sees no
            // message.
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("JobActionMenuPage.MyListView_OnItemTapped"));
        }
    }

    /// <summary>
    /// Checks the camera permission and asks for it only when it is not already granted. Once
    /// granted, it captures a photo for the selected job; otherwise it shows an alert. Unlike most
    /// actions, it leaves the menu on the navigation stack.
    /// </summary>
    public async Task CheckCameraPermission()
    {
        try
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Camera>();

            if (status != PermissionStatus.Granted)
            {
                // The permission request is dispatched through the application dispatcher because
                // MAUI permission requests must run on the main thread.
                status = await Application.Current.Dispatcher.DispatchAsync(() => Permissions.RequestAsync<Permissions.Camera>());
            }

            if (status == PermissionStatus.Granted)
            {
                await HelperFunctions.CaptureJobPhotoAsync(Database.Instance.SelectedJobId);
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Camera Denied", "To use camera functionality, camera permissions must be granted.", "OK");
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("JobActionMenuPage.CheckCameraPermission"));
            // Unlike the tap handler, this failure is also shown to the user after it is logged.
            await DisplayAlert("Camera Exception", "An Error has occurred with obtaining the camera permissions", "OK");
        }
    }
    
    /// <summary>
    /// Converts a count into the negative offset passed on. The default of 2 becomes -2, used after
    /// a page has been pushed; 1 becomes -1, used when nothing was pushed.
    /// </summary>
    private void RemoveMenuFromStack(int pageToRemove = 2)
    {
        App.RemovePageFromNavigationStack(pageToRemove * -1);
    }
}
