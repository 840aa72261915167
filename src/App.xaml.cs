/*
 * Hosts application startup plus static helpers that other code calls for navigation, logout,
 * repeating sound alerts and reporting whether the app is in the background. The constructor
 * stores the service provider and resolves a set of services, discarding the results, before it
 * reads Database.Instance and shows either the setup page or the login page. Page changes go
 * through SetMainPage and the NavigationPush/Pop helpers, which keep one static navigation page.
 * Pages leaving the screen are passed to StopListeningForMessagesOnPage, which stops their title
 * views, the pages themselves, their view models and their notification panels from listening for
 * messages. The three repeating sound timers share static flags that their Stop methods clear, and
 * LogoutDriverAsync clears the stored login state, queues a logout message and returns to the
 * login page.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Messages;
using WelveRio.Misc;
using WelveRio.Resources;
using WelveRio.Views;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using static WelveRio.Misc.ExtensionMethods;
using WelveRio.ViewModels;
using Plugin.Maui.Audio;
using WelveRio.MessageQueue;
using Microsoft.Maui.Storage;
using WelveRio.Views.BaseViews;
using WelveRio.Interfaces;
using JaixNavigationPage = WelveRio.Views.ObderoNavigationPage;
namespace WelveRio;

public partial class App : Application
{
	/// <summary>
	/// Set by the constructor from DeviceInfo.DeviceType, so it reads false until the App has been
	/// constructed.
	/// </summary>
	public static bool RunningOnSimulator { get; set; } = false;

	private static IDevice _mauiDevice;
	private static IServices _platformServices;
	private static App _instance;

	public const string APP_NAME = "WelveRio";
	/// <summary>
	/// OpenURLAsync compares incoming links with this prefix ignoring case; any other link is
	/// ignored there.
	/// </summary>
	public const string SETUP_URL = "welverio://setup/";

	public static IServiceProvider ServiceProvider { get; private set; }

	/// <summary>
	/// Accepts an optional sign, at most two digits, an optional point and then any digits. "-12.5"
	/// matches and "123.4" fails because no more than two digits may come before a point. "123"
	/// matches because \d* takes the third digit, and the empty string, "-" and "12." match too.
	/// </summary>
	[GeneratedRegex(@"^[\+-]?\d{0,2}\.?\d*$")]
	public static partial Regex ValidTemperatures();

	/// <summary>
	/// Matches each single character that is not a digit or a point, so in "12,345 km" it matches
	/// the comma, the space, the k and the m.
	/// </summary>
	[GeneratedRegex(@"[^0-9.]")]
	public static partial Regex ValidOdometerReadings();


	public static App Instance { get => _instance; }

	/// <summary>
	/// Null until the constructor has resolved the device service.
	/// </summary>
	public string AppVersion => _mauiDevice?.VersionNumber;

	public static void SetLaunchURL(string launchURL)
	{
		AboutPage.SetLaunchURL(launchURL);
	}

	public static bool DisplayNotificationPanel { get; set; } = false;
	/// <summary>
	/// Starts at the time the class is first used and is reset by OnConnectivityChanged on every
	/// change.
	/// </summary>
	public static DateTime ConnectivityLastChangedDateTime { get; set; } = DateTime.Now;

	/// <summary>
	/// Set only by NewNavigationPage and cleared when SetMainPage shows a ContentPage; while it is
	/// null, GetCurrentNavigationPage falls back to Application.Current.MainPage.
	/// </summary>
	private static JaixNavigationPage NavigationPage { get; set; }

	public static double DisplayScreenWidth { get; set; }
	public static double DisplayScreenHeight { get; set; }
	public static double DisplayScaleFactor { get; set; }

	public App(IServiceProvider serviceProvider)
	{
		InitializeComponent();

		// The statics are set before anything else runs, because the static helpers below read
		// _instance and ServiceProvider.
		_instance = this;
		ServiceProvider = serviceProvider;

		_mauiDevice = serviceProvider.GetRequiredService<IDevice>();
		RunningOnSimulator = DeviceInfo.DeviceType == DeviceType.Virtual; ;

		_platformServices = serviceProvider.GetRequiredService<IServices>();

		// These results are thrown away; resolving them here only makes the container build each
		// service before any page appears. Database is resolved before Database.Instance is read
		// below.
		serviceProvider.GetRequiredService<Database>();
		serviceProvider.GetRequiredService<AllocatedJobUpdater>();
		serviceProvider.GetRequiredService<DespatchMessagesUpdater>();
		serviceProvider.GetRequiredService<DisplayQueue>();
		serviceProvider.GetRequiredService<GpsUpdater>();
		serviceProvider.GetRequiredService<JobActionController>();
		serviceProvider.GetRequiredService<RestMessageQueue>();
		serviceProvider.GetRequiredService<RestService>();
		serviceProvider.GetRequiredService<DroidPushNotifications>();

		// Without a configured base URL the setup page is shown instead of login, so the user can
		// enter the API destination first.
		if (!Database.Instance.IsBaseURLSetup)
        {
			SetMainPage(serviceProvider.GetRequiredService<AboutPage>());
        }
		else
			ShowLoginPage();

	}

	protected override void OnStart()
	{
		AppResources.SetAppColors();
		// Colors are recomputed on every theme switch as well as once at start.
		Application.Current.RequestedThemeChanged += (s, e) => AppResources.SetAppColors();

		Connectivity.ConnectivityChanged += OnConnectivityChanged;
	}

	private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
	{
		ConnectivityLastChangedDateTime = DateTime.Now;
		// The new network access value is broadcast so any registered recipient can update, for
		// example the icon chosen by GetConnectivityImageSource.
		StrongReferenceMessenger.Default.Send(new ConnectivityChanged(e.NetworkAccess));
	}

	protected override void OnResume()
	{
	}

	protected override void OnAppLinkRequestReceived(Uri uri)
	{
		base.OnAppLinkRequestReceived(uri);

		// The full URI text is handed on; OpenURLAsync acts only on setup links.
		OpenURLAsync(uri.ToString());
	}

	/// <summary>
	/// Setup links are applied only while the root navigation shows the setup page or the login
	/// page. From login, a fresh setup page is pushed first and then given the URL. On any other
	/// page the user gets an alert to log out first.
	/// </summary>
	public async Task OpenURLAsync(string absoluteURL)
	{
		if (absoluteURL.StartsWith(SETUP_URL, StringComparison.OrdinalIgnoreCase))
		{
			if ((MainPage is NavigationPage navigationPage) && 
				(navigationPage.CurrentPage is AboutPage || navigationPage.CurrentPage is LoginPage))
			{
                AboutPage aboutPage = navigationPage.CurrentPage as AboutPage;
                if (navigationPage.CurrentPage is LoginPage)
                {
                    aboutPage = ServiceProvider.GetRequiredService<AboutPage>();
                    await NavigationPushAsync(aboutPage);
                }
				await aboutPage.SetupFromURLAsync(absoluteURL);
			}
            else
				await MainPage.DisplayAlert("App Setup", "You are currently logged in. Please logout before trying to change the destination URL for the API configuration.", "OK");
        }
    }

	public static IServiceScope CreateScope()
	{
		return ServiceProvider.CreateScope();
	}

	/// <summary>
	/// Reads the current network state on every access instead of caching it.
	/// </summary>
	public static bool IsConnected { get => Connectivity.Current.NetworkAccess.IsNetworkConnected(); }

	public static ImageSource GetConnectivityImageSource()
    {
		if (!IsConnected)
			return ImageSource.FromFile("offline.png");

		return ImageSource.FromFile("online.png");
	}

    /// <summary>
    /// Wraps the page's existing content in a two-row grid, with the notification panel in the
    /// auto-sized top row and the old content filling the rest. Each call adds another grid and
    /// another panel.
    /// </summary>
    public static void InjectNotificationPanel(ContentPage contentPage)
    {
        Grid grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

        grid.RowSpacing = 0;

        NotificationPanel notificationPanel = new NotificationPanel();

        grid.Add(notificationPanel, 0, 0);

        var existingView = contentPage.Content;
        // The content is detached from the page before it is added to the grid, so the view has
        // only one parent at a time.
        contentPage.Content = null;

        grid.Add(existingView, 0, 1);

        contentPage.Content = grid;
    }

    /// <summary>
    /// Returns null when the modal stack is empty or its top page is not this navigation type.
    /// Modals pushed by NavigationPushModalAsync are always wrapped in this type.
    /// </summary>
    public static JaixNavigationPage GetLastPageFromModalNavigationStack() =>
		GetCurrentNavigationPage().Navigation.ModalStack.LastOrDefault() as JaixNavigationPage;

	public static int GetNavigationStackCount() => GetCurrentNavigationPage().Navigation.NavigationStack.Count;

    /// <summary>
    /// Returns the first page of type T from the bottom of the stack, or default when there is
    /// none.
    /// </summary>
    public static T GetPageFromNavigationStack<T>() => GetCurrentNavigationPage().Navigation.NavigationStack.OfType<T>().FirstOrDefault();

	/// <summary>
	/// Before replacing the held navigation page, its Popped handler is removed and its pages stop
	/// listening, so OnPagePopped is only raised by the newest navigation page.
	/// </summary>
	public static JaixNavigationPage NewNavigationPage(Page page)
	{
		if (NavigationPage != null)
		{
			NavigationPage.Popped -= OnPagePopped;
			StopListeningForMessagesOnPage(NavigationPage);
		}

        NavigationPage = new JaixNavigationPage(page);
		NavigationPage.Popped += OnPagePopped;
		return NavigationPage;
	}

	public static Task NavigationPushAsync(ContentPage newPage) => 
		NavigationPushAsync(newPage, false);

	public static Task NavigationPushModalAsync(ContentPage newPage) => 
		NavigationPushAsync(newPage, true);

	/// <summary>
	/// Modal pages are wrapped in their own navigation page and get no title view or notification
	/// panel. Non-modal pages get both before they are pushed.
	/// </summary>
	private static async Task NavigationPushAsync(ContentPage newPage, bool modal)
	{
		JaixNavigationPage currentNavigationPage = GetCurrentNavigationPage();

		if (modal)
			await currentNavigationPage.Navigation.PushModalAsync(new JaixNavigationPage(newPage));
		else
		{
			Microsoft.Maui.Controls.NavigationPage.SetTitleView(newPage, new TitleView(newPage.Title));
			App.InjectNotificationPanel(newPage);
			await currentNavigationPage.Navigation.PushAsync(newPage);
		}
	}

	public static Task NavigationPopAsync() => 
		NavigationPopAsync(false, false);

    public static Task NavigationPopToRootAsync() => 
		NavigationPopAsync(false, true);

    public static Task NavigationPopModalAsync() => 
		NavigationPopAsync(true, false);

    /// <summary>
    /// A modal pop stops listeners on the page returned by PopModalAsync. Popping to root stops
    /// every page except the root before popping. A single non-modal pop leaves cleanup to
    /// OnPagePopped.
    /// </summary>
    private static async Task NavigationPopAsync(bool modal, bool toRoot)
	{
		JaixNavigationPage currentNavigationPage = GetCurrentNavigationPage();

		if (modal)
			StopListeningForMessagesOnPage(await currentNavigationPage.Navigation.PopModalAsync());
		else
		{
			if (toRoot)
			{
                foreach (Page page in currentNavigationPage.Navigation.NavigationStack)
				{
					if (page != currentNavigationPage.RootPage)
						StopListeningForMessagesOnPage(page);
				}

                await currentNavigationPage.Navigation.PopToRootAsync();
			}
			else
				await currentNavigationPage.Navigation.PopAsync();
		}        
	}

	private static JaixNavigationPage GetCurrentNavigationPage() =>  NavigationPage ?? (Application.Current.MainPage as JaixNavigationPage);

	/// <summary>
	/// A negative index counts back from the end: with 5 pages, -2 becomes 3, the second-to-last
	/// page. Indexes at or beyond the count do nothing.
	/// </summary>
	public static void RemovePageFromNavigationStack(int index)
	{
		INavigation navigation = GetCurrentNavigationPage()?.Navigation;
        if (navigation != null)
		{
			if (index < 0)
				index = navigation.NavigationStack.Count + index;
			if (navigation.NavigationStack.Count > index)
			{
				Page page = navigation.NavigationStack[index];
				// Listeners are stopped before removal, while the page is still reachable.
				StopListeningForMessagesOnPage(page);
				navigation.RemovePage(page);
			}
		}
	}

	/// <summary>
	/// Returns the visible ContentPage of the current navigation container, or null when there is
	/// no container or its current page is not a ContentPage.
	/// </summary>
	public static ContentPage GetCurrentPage()
	{
		Page page = GetCurrentNavigationPage();

		return page switch
		{
			ContentPage contentPage => contentPage,
			NavigationPage navigationPage => navigationPage.CurrentPage as ContentPage,
			TabbedPage tabbedPage => tabbedPage.CurrentPage as ContentPage,
			_ => null,
		};
	}

	public static void ShowMainPage()
	{
		// When called off the UI thread, it queues itself on the dispatcher and returns, so the
		// page switch always runs on the UI thread.
		if (Application.Current.Dispatcher.IsDispatchRequired)
		{
			Application.Current.Dispatcher.Dispatch(ShowMainPage);
			return;
		}

		try
		{
			SetMainPage(ServiceProvider.GetRequiredService<AppFlyoutPage>());
			// The display queue resumes only after the flyout page is in place; a failure in
			// either step is reported to Crashes and not rethrown.
			DisplayQueue.Instance.ResumeQueue();
		}
		catch (Exception ex)
		{
			Crashes.TrackError(ex, HelperFunctions.CrashesExtra("App.ShowMainPage"));
		}
    }

	private static void ShowNextPage(ContentPage nextPage, bool setAsMainPage, bool addToQueue = false)
	{
		// Always dispatched, even from the UI thread, so the change runs later. setAsMainPage
		// takes priority over addToQueue, and a normal push is the fallback.
		Application.Current.Dispatcher.Dispatch(async () =>
		{
			if (setAsMainPage)
				SetMainPage(nextPage);
			else if (addToQueue)
				DisplayQueue.Instance.EnqueuePage(nextPage);
            else
				await NavigationPushAsync(nextPage);
        });
	}


	/// <summary>
	/// Stops listeners across the whole old main page before replacing it. A ContentPage is wrapped
	/// in a new navigation page and the static NavigationPage is cleared, so navigation then falls
	/// back to MainPage. The wrapper is built directly rather than through NewNavigationPage, so
	/// OnPagePopped is not subscribed to it. A flyout page is set as it is, and any other type only
	/// shows a toast.
	/// </summary>
	private static void SetMainPage(Page mainPage)
	{
		if (Application.Current.Dispatcher.IsDispatchRequired)
		{
			Application.Current.Dispatcher.Dispatch(() =>
			{
				SetMainPage(mainPage);
			});
		}
		else
		{
            StopListeningForMessagesOnPage(Application.Current.MainPage);
			if (mainPage is ContentPage)
			{
				StopListeningForMessagesOnPage(NavigationPage);
				NavigationPage = null;
				Application.Current.MainPage = new JaixNavigationPage(mainPage);
			}
			else if (mainPage is AppFlyoutPage)
				Application.Current.MainPage = mainPage;
			else
				Toast.Make("Unexpected page type cannot be displayed", ToastDuration.Long).Show();
        }
	}

	public static void ShowFleetSelectionPage(string loginCode, string loginPin, DriverLoginResponse response)
	{
		// Login details are saved before the fleet page is built and initialised with the same
		// values.
		Database.Instance.SaveLoginDetails(response, loginCode, loginPin);
        FleetSelectionPage fleetSelectionPage = ServiceProvider.GetRequiredService<FleetSelectionPage>();
		fleetSelectionPage.Initialise(loginCode, loginPin, response);
		ShowNextPage(fleetSelectionPage, true);
	}


	/// <summary>
	/// The odometer page is built directly with new, not taken from the service provider.
	/// </summary>
	public static void ShowOdometerEntryPage(CollectVehicleOdometerPageViewModel.WorkflowType workflowType, int fleetId, bool setAsMainPage = false)
	{
        CollectVehicleOdometerPage odometerEntryPage = new CollectVehicleOdometerPage(workflowType, fleetId);
		ShowNextPage(odometerEntryPage, setAsMainPage);
	}


	public static void ShowCheckListPage(ChecklistType type, DriverCheckListViewModel.WorkflowType workflowType, int fleetGroupId, int manifestOrRunsheetId, bool setAsMainPage, bool addToQueue)
	{
        // With setAsMainPage false and addToQueue true, the checklist waits in the display queue
        // instead of being pushed.
        DriverCheckListPage driverCheckListPage = new DriverCheckListPage(type, workflowType, fleetGroupId, manifestOrRunsheetId);
		ShowNextPage(driverCheckListPage, setAsMainPage, addToQueue);
    }

	public static void ShowDriverRequirementsPage()
	{
        DriverRequirements driverRequirements = new DriverRequirements();
		// Always replaces the main page.
		ShowNextPage(driverRequirements, true);
	}

    public static void ShowIssueReportingPage(ReportIssuePageViewModel.WorkflowType workflowType, int? fleetId = null, string fleetCode = null, bool setAsMainPage = false)
	{
		// Taken from the service provider and initialised before it is shown; fleetId and
		// fleetCode may be null.
		ReportIssuePage reportIssuePage = ServiceProvider.GetRequiredService<ReportIssuePage>();
		reportIssuePage.Initialise(workflowType, fleetId, fleetCode);
		ShowNextPage(reportIssuePage, setAsMainPage);
	}

	/// <summary>
	/// Runs after a page leaves the held navigation page, and only one branch applies. A popped
	/// message page resumes the display queue. A popped job page resets the selected job, its
	/// detail lines and multi-select mode. If the page now on top is a job page, only the selection
	/// is cleared; otherwise an in-progress commence trip is backed out. Listeners on the popped
	/// page are stopped in every case.
	/// </summary>
	private static void OnPagePopped(object sender, NavigationEventArgs e)
	{
		if (e.Page is NewDriverMessagePage)
            DisplayQueue.Instance.ResumeQueue();
		else if (e.Page is JobPage)
		{
			Database db = Database.Instance;
			db.SelectedJobId = (-1);
			db.SelectedJobDetailLines?.Clear();
			db.MultiSelectMode = false;
			JobActionController.Instance.ClearSelectedJobs();
		}
        else if (NavigationPage.CurrentPage is JobPage)
			JobActionController.Instance.ClearSelectedJobs();
		else if (LinehaulHelperFunctions.CommenceTripInProgress)
			LinehaulHelperFunctions.BackTrackCommenceTrip();

        StopListeningForMessagesOnPage(e.Page);
    }

    /// <summary>
    /// Works recursively through tabbed, navigation and flyout pages, so passing a root page stops
    /// listeners on every page it holds. A null page is ignored.
    /// </summary>
    public static void StopListeningForMessagesOnPage(Page page)
	{
		if (page == null)
			return;

		// Where a Title View exists, it might have registered to listen for messages
		if (Microsoft.Maui.Controls.NavigationPage.GetTitleView(page) is IMessageListener messageListener)
			messageListener.StopListeningForMessages();

		// Where the page itself registered to listen for messages
		if (page is IMessageListener pageToStop)
		    pageToStop.StopListeningForMessages();

		// Where there is a backing viewmodel which might have registered to listen for messages
		if (page.BindingContext is IMessageListener viewModelToStop)
            viewModelToStop.StopListeningForMessages();

		switch (page)
		{
			case ContentPage contentPage:
				// Only the first NotificationPanel found among the content's descendants is
				// stopped.
				if (contentPage.Content.GetVisualTreeDescendants().OfType<NotificationPanel>().FirstOrDefault() is NotificationPanel otherMessageListener)
				{
                    otherMessageListener.StopListeningForMessages();
                }
                break;
			case TabbedPage tabbedPage:
				// Tabbed pages children are content pages
				foreach (Page tP in tabbedPage.Children)
					StopListeningForMessagesOnPage(tP);
				break;
			case NavigationPage navigationPage:
				foreach (Page nP in navigationPage.Navigation.NavigationStack)
					StopListeningForMessagesOnPage(nP);
				break;
			case AppFlyoutPage appFlyoutPage:
				StopListeningForMessagesOnPage(appFlyoutPage.Flyout);
				StopListeningForMessagesOnPage(appFlyoutPage.Detail);
				break;
		}
	}

	public static void ShowLoginPage()
	{
        // Like ShowMainPage, it re-queues itself on the UI thread when needed.
        if (Application.Current.Dispatcher.IsDispatchRequired)
        {
            Application.Current.Dispatcher.Dispatch(ShowLoginPage);
            return;
        }

        SetMainPage(ServiceProvider.GetRequiredService<LoginPage>());
    }

	/// <summary>
	/// These menu helpers do nothing unless the main page is the flyout page.
	/// </summary>
	public static void DisableMenuSwipe()
	{
		if (Application.Current.MainPage is AppFlyoutPage appFlyoutPage)
			appFlyoutPage.IsGestureEnabled = false;
	}

	public static void EnableMenuSwipe()
	{
		if (Application.Current.MainPage is AppFlyoutPage appFlyoutPage)
			appFlyoutPage.IsGestureEnabled = true;
	}

	internal static void RefreshEnabledMenuItems()
	{
        if (Application.Current.MainPage is AppFlyoutPage appFlyoutPage)
			appFlyoutPage.RefreshEnabledMenuItems();
    }

	internal static void SelectMenuPage(MenuItem menuItem)
	{
        if (Application.Current.MainPage is AppFlyoutPage appFlyoutPage)
			appFlyoutPage.SelectMenuPage(menuItem);
    }

    internal static void SelectFirstMenuPage()
    {
        if (Application.Current.MainPage is AppFlyoutPage appFlyoutPage)
            appFlyoutPage.SelectFirstMenuPage();
    }

    /// <summary>
    /// Positions sent from here are tagged with the provider "SVC". A null position sends nothing,
    /// and any exception is logged rather than thrown.
    /// </summary>
    public static async Task SendGPSUpdateAsync()
    {
        try
        {
            GpsUpdater gps = GpsUpdater.Instance;
            GpsPosition gpsPosition = await gps.CurrentPositionAsync().ConfigureAwait(false);
            
            if (gpsPosition != null)
			{
				gpsPosition.Provider = "SVC";
				gps.SendUpdate(gpsPosition);
            }
        }
        catch (Exception ex)
        {
			RestService.LogError(ex, HelperFunctions.GetCallerName());
        }
    }

    public static void StartGpsUpdaterService()
	{
		_platformServices.StartGpsUpdater();
	}

    public static void StopGpsUpdaterServices()
	{
		_platformServices.StopGpsUpdater();
	}

	public static bool AppInBackground { get; private set; } = false;
    /// <summary>
    /// True while any one of the three repeating sound flags is set.
    /// </summary>
    public static bool AnyRepeatingSoundPlaying => _ackTimerRunning || _playUnallocateTimerRunning || _newMsgTimerRunning;
    public static bool AckTimerRunning => _ackTimerRunning;
    public static bool UnallocateTimerRunning => _playUnallocateTimerRunning;

    /// <summary>
    /// The order matters. The login code and pin are read before they are blanked, because the
    /// normal logout message needs them. The heartbeat is queued before the auth token is cleared.
    /// The Popped handler is removed and the sound timers are stopped before the login page
    /// replaces everything.
    /// </summary>
    public static async Task LogoutDriverAsync(bool forcedLogout)
	{
        PUDMessageInfo body = RestService.GeneratePUDMessageBody();
        body.GpsPos = await GpsUpdater.Instance.CurrentPositionAsync().ConfigureAwait(false);

        Database db = Database.Instance;
        _ = db.LoginResponse;

        string loginCode = db.DriverLoginCode;
        string loginPin = db.DriverLoginPin;

        // Unregister from push notification messages
        _mauiDevice.ClearPushNotifications();

        // A forced logout sends a message built without the login code and pin.
        RestMessage restMessage = forcedLogout ? RestService.CreateForcedLogoutMessage(body) : RestService.CreateLogoutMessage(loginCode, loginPin, body);
        RestMessageQueue.Instance.Enqueue(restMessage);

        StopGpsUpdaterServices();

        db.DriverLoginCode = "";
		db.DriverLoginPin = "";
		db.LoginResponse = null;

        db.ClearAllocatedJobs();

        db.ClearDebtorFutileReasons();
        db.ClearJobGeofences();

		// Only servers at or above the APIVersion20_16 constant get the logout heartbeat.
		if (db.CurrentAPIVersionIsAtLeast(Database.APIVersion20_16))
			await RestService.EnqueueDriverLogoutHeartBeatAsync().ConfigureAwait(false);

		HelperFunctions.ResetLoginProcessPage();

        Database.ClearAuthToken();

        // Clear the notification display queue
        DisplayQueue.Instance.HandleDriverLogout();

		JobActionController.Instance.ClearSelectedJobs();

        JobActionController.Instance.ClearCustomPhotoRequirementStatus();

		if (NavigationPage != null)
            NavigationPage.Popped -= OnPagePopped;

		StopPlayAckTimer();
        StopPlayNewMsgTimer();
        StopPlayUnallocatedTimer();

        ShowLoginPage();
    }

    public enum ForcedLogoutReason
    {
        PushNotification,
        DeviceNotSetup,
        MissingLocationPermission
    }

    /// <summary>
    /// Values not listed fall back to the generic message. The alert is awaited first, so the
    /// logout runs only after the user dismisses it.
    /// </summary>
    public static async Task ForcedLogoutAsync(ForcedLogoutReason reason)
    {
        string alertMsg = reason switch
        {
            ForcedLogoutReason.PushNotification => "You have been logged out of the app. Please contact Operations.",
            ForcedLogoutReason.DeviceNotSetup => "Your mobile device is no longer setup against a vehicle in Jaix so you will be logged out. Please contact Operations to continue",
            ForcedLogoutReason.MissingLocationPermission => $"To use WelveRio you must select 'Allow all the time' under Location Permissions in the App Settings.",
            _ => "You have been logged out of the app. Please contact Operations.",
        };

        await Application.Current.MainPage.DisplayAlert("Forced Logout", alertMsg, "OK");

        await LogoutDriverAsync(true).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the Start and Stop pairs below. Stop only clears a flag; the dispatcher timer ends
    /// on its next tick, when its callback returns false.
    /// </summary>
    private static bool _ackTimerRunning = false;
	private static bool _playUnallocateTimerRunning = false;
	private static bool _newMsgTimerRunning = false;

    /// <summary>
    /// Plays once at once and then every 30 seconds while the flag stays set. The guard stops a
    /// second call from starting another timer while one is running.
    /// </summary>
    public static void StartPlayAckTimer()
    {
        if (!_ackTimerRunning)
        {
            _ackTimerRunning = true;
            PlayAllocationSound();

            Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                if (_ackTimerRunning)
                    PlayAllocationSound();

                return _ackTimerRunning;
            });
        }
    }

    public static void StopPlayAckTimer()
    {
        _ackTimerRunning = false;
    }

    /// <summary>
    /// Same pattern as the acknowledgement timer, using the unallocated-job sound and its own flag.
    /// </summary>
    public static void StartPlayUnallocatedTimer()
    {
        if (!_playUnallocateTimerRunning)
        {
            _playUnallocateTimerRunning = true;
            PlayJobUnallocatedSound();

            Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                if (_playUnallocateTimerRunning)
                    PlayJobUnallocatedSound();

                return _playUnallocateTimerRunning;
            });
        }
    }

    public static void StopPlayUnallocatedTimer()
    {
        _playUnallocateTimerRunning = false;
    }

    /// <summary>
    /// Same pattern again, using the new-message sound and its own flag.
    /// </summary>
    public static void StartPlayNewMessageTimer()
    {
        if (!_newMsgTimerRunning)
        {
            _newMsgTimerRunning = true;
            PlayNewMessageSound();

            Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                if (_newMsgTimerRunning)
                    PlayNewMessageSound();

                return _newMsgTimerRunning;
            });
        }
    }

    public static void StopPlayNewMsgTimer()
    {
        _newMsgTimerRunning = false;
    }

    public static void ShowTomorrowsJobs()
	{
		// Sends the allocated-jobs-updated message, leaving the response to its recipients.
		StrongReferenceMessenger.Default.Send(new AllocatedJobsUpdated());
    }

    public static void NotifyAllocatedJobsChanged()
	{
		// Sends a property-changed event named after the allocated jobs list, leaving recipients
		// to refresh.
		StrongReferenceMessenger.Default.Send(new NotifyDatabasePropertyChangedEvent("_allocatedJobsList"));
	}

	public static async Task QueryDespatchMessages()
	{
		try
        {
            // The commence-trip linehaul fleet takes priority when it is set. If it is null and
            // the logged-in fleet is 0, no query is made.
            int fleetId = Database.Instance.CommenceTripLinehaulFleetId ?? Database.Instance.LoggedInFleetId;

            if (fleetId > 0)
				await DespatchMessagesUpdater.Instance.QueryDespatchMessagesAsync(fleetId).ConfigureAwait(false);
        }
        catch(Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("App.QueryDriverData"));
        }
    }

	/// <summary>
	/// Equals version 0.0.
	/// </summary>
	public static Version VersionZero { get; } = new Version();

    public static void SetAllocatedJobsTabbedPage()
    {
        // Switches to the first tab only if a tabbed allocated-jobs page is on the navigation
        // stack.
        TabbedAllocatedJobsPage tabbedAllocatedjobsPage = GetPageFromNavigationStack<TabbedAllocatedJobsPage>();
        if (tabbedAllocatedjobsPage != null)
            tabbedAllocatedjobsPage.CurrentPage = tabbedAllocatedjobsPage.GetPageByIndex(0);
    }

	public static JobPageViewModel FindOpenJobPageModel() => GetViewModel<JobPage, JobPageViewModel>();
	public static JobDetailLinesViewModel FindOpenJobDetailsPage() => GetViewModel<JobDetailLinesPage, JobDetailLinesViewModel>();
	public static DetailLineLPNViewModel FindOpenDetailLineLPNPage() => GetViewModel<DetailLineLPNPage, DetailLineLPNViewModel>();
	public static LPNViewModel FindOpenLPNPage() => GetViewModel<LPNPage, LPNViewModel>();
	public static LocalArrivedScanViewModel FindOpenLocalArrivedScanPage() => GetViewModel<LocalArrivedScanPage, LocalArrivedScanViewModel>();
    public static RunsheetScanViewModel FindOpenRunsheetScanPage() => GetViewModel<RunsheetScanPage, RunsheetScanViewModel>();
    public static ConnoteSearchViewModel FindOpenConnoteSearchPage() => GetViewModel<ConnoteSearchPage, ConnoteSearchViewModel>();

    /// <summary>
    /// Returns null when no page of that type is on the stack or its binding context is not that
    /// view model type.
    /// </summary>
    private static TViewModel GetViewModel<TPage, TViewModel>() where TPage: ContentPage where TViewModel: BaseViewModel
	{
		TPage page = GetPageFromNavigationStack<TPage>();
		if (page == null)
			return null;

		return page.BindingContext as TViewModel;
	}

	/// <summary>
	/// Acts only when the given consignment is the selected job. The catch covers only the Dispatch
	/// call itself; exceptions thrown inside the queued action are not caught here.
	/// </summary>
	public static void CloseViewingJob(int consignmentId)
	{
		if (Database.Instance.SelectedJobId == consignmentId)
		{
			try
			{
				Application.Current.Dispatcher.Dispatch(() =>
				{
					NavigationPopToRootAsync();
					Database.Instance.SelectedJobId = (-1);
				});
			}
			catch (Exception ex)
			{
				RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} CID: {consignmentId}");
			}
		}
	}

	public static void UpdateViewingJob(int consignmentId)
	{
		// An exact type match is required, so subclasses of JobPage do not qualify, and the
		// consignment must be the selected job.
		if (NavigationPage.CurrentPage.GetType() == typeof(JobPage) && (Database.Instance.SelectedJobId == consignmentId))
		{
			try
			{
				Application.Current.Dispatcher.Dispatch(() =>
				{
					((JobPageViewModel)((JobPage)NavigationPage.CurrentPage).BindingContext).RefreshJobUpdated();
				});
			}
			catch (Exception ex)
			{
				RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} CID: {consignmentId}");
			}
		}
	}

	public static async Task EnteredBackgroundAsync()
	{
        // The flag is set first because SendAppBackgroundStateChanged reports its current value.
        AppInBackground = true;

		Database db = Database.Instance;

		if (db.IsLoggedIn)
		{
			// Newer APIs get a dedicated background message; older ones get the generic state
			// change. Nothing is sent while logged out.
			if (db.CurrentAPIVersionIsAtLeast(Database.APIVersion20_16))
				await RestService.EnqueueDriverInBackgroundAsync().ConfigureAwait(false);
			else
				SendAppBackgroundStateChanged();
		}
    }

	public static async Task BecameActiveAsync()
	{
        // Mirrors EnteredBackgroundAsync, clearing the flag before reporting it.
        AppInBackground = false;

		Database db = Database.Instance;

		if (db.IsLoggedIn)
		{
			if (db.CurrentAPIVersionIsAtLeast(Database.APIVersion20_16))
				await RestService.EnqueueDriverInForegroundAsync().ConfigureAwait(false);
			else
				SendAppBackgroundStateChanged();
		}
    }

	private static void SendAppBackgroundStateChanged()
	{
		try
		{
			RestService.EnqueueAppBackgroundChanged(AppInBackground);
		}
		catch (Exception ex)
        {
			RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} State: {AppInBackground}");
        }
    }

	public static void LogBackgroundTimeRemaining(double timeRemaining)
    {
		RestService.LogInformation($"iOS - Background time remaining: {timeRemaining}");
    }


    /// <summary>
    /// Caches one player per file name, so each sound file is opened from the app package only
    /// once. It is read and written only inside actions dispatched to the UI thread.
    /// </summary>
    private static readonly Dictionary<string, IAudioPlayer> _audioPlayers = new Dictionary<string, IAudioPlayer>();

    public static void PlayAllocationSound() => PlayAudioTrack("allocated.wav");
    public static void PlayDataChangedSound() => PlayAudioTrack("job_updated.mp3");
    public static void PlayJobUnallocatedSound() => PlayAudioTrack("job_unallocated.mp3");
	public static void PlayNewMessageSound() => PlayAudioTrack("new_message.mp3");
	public static void PlayRunsheetOrderChangedSound() => PlayAudioTrack("order_changes.mp3");

	/// <summary>
	/// Runs on the UI thread. The first play of a file opens it and creates and caches a player;
	/// later plays reuse that player. Failures are logged with the file name instead of thrown.
	/// </summary>
	private static void PlayAudioTrack(string audioFileName)
    {
        Application.Current.Dispatcher.Dispatch(async () =>
		{
            try
            {
                IAudioPlayer audioPlayer;
				if (!_audioPlayers.TryGetValue(audioFileName, out audioPlayer))
				{
                    IAudioManager audioManager = AudioManager.Current;

                    Stream audioStream = await FileSystem.OpenAppPackageFileAsync(audioFileName);

                    audioPlayer = audioManager.CreatePlayer(audioStream);
                    _audioPlayers.Add(audioFileName, audioPlayer);
                }

                audioPlayer.Play();
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, $"Exception trying to play {audioFileName}");
            }
        });
    }
}
