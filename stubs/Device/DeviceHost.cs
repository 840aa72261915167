// The console device: plays Android and MAUI's Android platform to start the app's own MainApplication and
// MainActivity (through the MauiApplication/MauiAppCompatActivity stand-ins), then runs the phone's parts
// (screen, touch, dialogs, lifecycle, hardware) from text commands. Program.cs and the tests both use it.
using System.Globalization;
using System.Reflection;
using Android.Content;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;

namespace WelveRio.Device;

public sealed class DeviceOptions
{
	/// <summary>The app's private storage; a new empty folder is a fresh install.</summary>
	public string DataFolder;
	/// <summary>"none" | "honeywell" | "zebra" | "urovo"</summary>
	public string Scanner = "none";
	/// <summary>Permission classes refused by the user, e.g. "LocationAlways", "Camera"; all others are granted.</summary>
	public IEnumerable<string> DeniedPermissions = [];
	public bool NetworkOn = true;
}

public sealed class DeviceHost
{
	readonly UiThread _ui = new();
	readonly Screen _screen = new();
	readonly List<Dialog> _dialogs = new();
	readonly List<string> _reports = new();
	int _taken;
	Essentials _essentials;
	MainActivity _activity;
	Window _window;
	DeviceServices _services;
	IMauiContext _context;
	bool _stopped;

	public static TimeSpan Settle = TimeSpan.FromMilliseconds(300);
	public static TimeSpan MaxWait = TimeSpan.FromSeconds(30);

	/// <summary>Installs the phone's parts and starts the app as Android does; returns when the UI is idle.</summary>
	public static DeviceHost Boot(DeviceOptions options)
	{
		var host = new DeviceHost();
		host.Start(options);
		return host;
	}

	void Start(DeviceOptions options)
	{
		var data = options.DataFolder ?? Path.Combine(Path.GetTempPath(), "welverio-device-" + Guid.NewGuid().ToString("N"));
		bool fresh = !Directory.Exists(data) || !Directory.EnumerateFileSystemEntries(data).Any();
		// A phone starts the app in a new process: nothing an earlier app in this process registered or set stays.
		CommunityToolkit.Mvvm.Messaging.StrongReferenceMessenger.Default.Reset();
		CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Reset();
		ResetAppStatics();
		StandIn.Phone.Scanner = options.Scanner ?? "none";
		StandIn.Phone.NetworkOn = options.NetworkOn;
		StandIn.Phone.Report += Say;
		// An exception nothing caught on the main thread would end the app on a phone; here it is reported.
		_ui.Crashed += ex => Say($"CRASH {ex.GetType().Name}: {ex.Message} {ex.StackTrace?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => !l.StartsWith("at System.") && !l.StartsWith("at Microsoft."))}");
		DeviceHandler.Changed = () => AttachPages();
		DeviceHandler.Say = Say;
		_essentials = new Essentials(data, options.DeniedPermissions, Say);
		_essentials.Install();
		DispatcherProvider.SetCurrent(_ui);
		DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, AndroidFontSizes>();
		Microsoft.Maui.MauiAppCompatActivity.WindowCreated = (activity, window, context) =>
		{
			_window = (Window)window;
			_context = new MauiContext(_services);
			DeviceHandler.Attach(_window, _context);
			_window.ModalPushed += (s, e) => AttachPages();
			AttachPages();
		};

		_ui.Invoke(() =>
		{
			var application = new MainApplication(IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
			application.OnCreate();
			_services = new DeviceServices(application.Services, _dialogs);
			DeviceHandler.Attach((Application)application.Application, new MauiContext(_services));
			_activity = new MainActivity { Intent = new Intent("android.intent.action.MAIN") };
			_activity.PerformCreate(null);
			((IWindow)_window).Created();
			_activity.PerformStart();
			_activity.PerformResume();
			((IWindow)_window).Activated();
		});
		if (fresh)
			Task.Run(() => Firebase.Messaging.FirebaseMessagingService.NewToken("fcm-" + Guid.NewGuid().ToString("N"))).Wait();
		WaitIdle();
		_ui.Invoke(NoteAppStatics);
	}

	static List<(FieldInfo Field, object Value)> _appStatics;

	// A new process starts the app's static fields afresh: values and strings as the first start in this
	// process left them, objects none.
	static void ResetAppStatics()
	{
		foreach (var (field, value) in _appStatics ?? [])
			field.SetValue(null, value is ValueType or string or Version ? value : null);
	}

	static void NoteAppStatics()
	{
		const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		_appStatics ??= typeof(MainApplication).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
			.SelectMany(t => t.GetFields(statics)).Where(f => !f.IsLiteral && !f.IsInitOnly).Select(f => (f, f.GetValue(null))).ToList();
	}

	void Say(string line)
	{
		lock (_reports)
			_reports.Add(line);
	}

	/// <summary>Every line the phone reported (notifications, sounds, services, toasts, errors...).</summary>
	public IReadOnlyList<string> Reports
	{
		get { lock (_reports) return _reports.ToList(); }
	}

	/// <summary>The reported lines not taken before.</summary>
	public List<string> TakeReports()
	{
		lock (_reports)
		{
			var lines = _reports.Skip(_taken).ToList();
			_taken = _reports.Count;
			return lines;
		}
	}

	/// <summary>Waits until the UI thread, the thread pool and HTTP calls have been quiet for the settle time.</summary>
	public void WaitIdle()
	{
		do
			_ui.WaitIdle(Settle, MaxWait);
		while (_window != null && _ui.Invoke(AttachPages));
	}

	/// <summary>The screen as text: title, numbered elements, and the open dialog.</summary>
	public string Screen() => _ui.Invoke(() =>
	{
		AttachPages();
		lock (_dialogs)
			return _screen.Render(_window, _dialogs.ToList());
	});

	// Pages and shown web views get their platform side as MAUI's Android handlers would give it; true if any was new.
	bool AttachPages()
	{
		if (_window == null)
			return false;
		bool attached = false;
		foreach (var page in new[] { _window.Page }.Concat(_window.Navigation.ModalStack))
			attached |= Attach(page);
		foreach (var web in WelveRio.Device.Screen.Visible<WebView>(_window))
			attached |= DeviceHandler.Attach(web, _context);
		return attached;
	}

	bool Attach(Page page)
	{
		if (page == null)
			return false;
		bool attached = DeviceHandler.Attach(page, _context);
		IEnumerable<Page> children = page switch
		{
			NavigationPage n => n.Navigation.NavigationStack,
			FlyoutPage f => [f.Flyout, f.Detail],
			TabbedPage t => t.Children,
			_ => [],
		};
		foreach (var child in children)
			attached |= Attach(child);
		return attached;
	}

	/// <summary>Runs one command (see README), waits until the UI is idle and returns the screen.</summary>
	public string Execute(string command)
	{
		var parts = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
		string verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : "", rest = parts.Length > 1 ? parts[1].Trim() : "";
		switch (verb)
		{
			case "tap":
				OnScreen(() => { if (_screen.Tap(_screen.Target(Number(rest))) is { } note) Say(note); });
				break;
			case "type":
				var typed = rest.Split(' ', 2);
				OnScreen(() => _screen.Type(_screen.Target(Number(typed[0])), typed.Length > 1 ? typed[1] : ""));
				break;
			case "pick":
				var picked = rest.Split(' ', 2);
				OnScreen(() => _screen.Pick(_screen.Target(Number(picked[0])), Number(picked.ElementAtOrDefault(1) ?? "")));
				break;
			case "answer":
				_ui.Invoke(() =>
				{
					Dialog dialog;
					lock (_dialogs)
						dialog = _dialogs.LastOrDefault() ?? throw new DeviceException("no dialog is open");
					if (!dialog.Answer(rest))
						throw new DeviceException($"the dialog has no button \"{rest}\"");
				});
				break;
			case "back":
				OnScreen(Back);
				break;
			case "scan":
				_ui.Invoke(() => Scan(rest));
				break;
			case "sign":
				OnScreen(Sign);
				break;
			case "gps":
				var at = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (at.Length != 2 || !double.TryParse(at[0], CultureInfo.InvariantCulture, out var lat) || !double.TryParse(at[1], CultureInfo.InvariantCulture, out var lon))
					throw new DeviceException("gps LAT LON");
				_essentials.SetLocation(lat, lon);
				break;
			case "net":
				if (rest is not ("on" or "off"))
					throw new DeviceException("net on|off");
				_ui.Invoke(() => _essentials.SetNetwork(rest == "on"));
				break;
			case "push":
				var push = rest.Split(' ', 2);
				if (push[0] == "")
					throw new DeviceException("push TYPE PAYLOAD");
				var data = new Dictionary<string, string> { ["MsgType"] = push[0], ["MsgPayload"] = push.ElementAtOrDefault(1) ?? "" };
				Task.Run(() => Firebase.Messaging.FirebaseMessagingService.Deliver(new Firebase.Messaging.RemoteMessage(data))).Wait();
				break;
			case "link":
				_ui.Invoke(() => Link(rest));
				break;
			case "clip":
				_ui.Invoke(() => _essentials.SetClipboard(rest));
				break;
			case "home":
				_ui.Invoke(Home);
				break;
			case "resume":
				_ui.Invoke(Resume);
				break;
			case "theme":
				if (rest is not ("dark" or "light"))
					throw new DeviceException("theme dark|light");
				_essentials.RequestedTheme = rest == "dark" ? AppTheme.Dark : AppTheme.Light;
				_ui.Invoke(() => ((IApplication)Application.Current).ThemeChanged());
				break;
			case "wait":
				if (!double.TryParse(rest, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
					throw new DeviceException("wait SECONDS");
				_ui.Advance(TimeSpan.FromSeconds(seconds), WaitIdle);
				break;
			case "quit":
				_ui.Invoke(() =>
				{
					Home();
					_activity.PerformDestroy();
					((IWindow)_window).Destroying();
				});
				return "(app closed)";
			default:
				throw new DeviceException($"unknown command \"{verb}\"");
		}
		WaitIdle();
		return Screen();
	}

	static int Number(string text) =>
		int.TryParse(text, out var n) ? n : throw new DeviceException($"a number is needed, not \"{text}\"");

	// Touches reach the page only while no dialog covers it.
	void OnScreen(Action action) => _ui.Invoke(() =>
	{
		lock (_dialogs)
			if (_dialogs.Count > 0)
				throw new DeviceException("a dialog is open: answer it first");
		action();
	});

	// The toolbar's back arrow when it shows; else the open menu closes, else the phone's Back key.
	void Back()
	{
		var top = _window.Navigation.ModalStack.LastOrDefault() ?? _window.Page;
		var flyout = top as FlyoutPage;
		if (flyout?.IsPresented == true)
			flyout.IsPresented = false;
		else if (WelveRio.Device.Screen.BackArrow(_window))
			((IWindow)_window).BackButtonClicked();
		else
			_activity.OnBackPressed();
	}

	void Scan(string code)
	{
		if (StandIn.Phone.Scan(code))
			return;
		var camera = WelveRio.Device.Screen.Visible<BarcodeScanning.CameraView>(_window).FirstOrDefault();
		if (camera != null && camera.CameraEnabled && !camera.PauseScanning)
			camera.Detect(code);
		else
			Say("scan: no scanner or camera took the code");
	}

	void Sign()
	{
		var pad = WelveRio.Device.Screen.Visible<CommunityToolkit.Maui.Views.DrawingView>(_window).FirstOrDefault() ?? throw new DeviceException("no signature pad on screen");
		var line = new CommunityToolkit.Maui.Core.DrawingLine();
		foreach (var (x, y) in new[] { (20f, 80f), (60f, 30f), (100f, 90f), (140f, 40f), (180f, 70f) })
			line.Points.Add(new PointF(x, y));
		pad.Lines.Add(line);
	}

	// Android gives a singleTop activity the link as a new intent: paused (or restarted) around it.
	void Link(string url)
	{
		var intent = new Intent(Intent.ActionView) { Data = Android.Net.Uri.Parse(url) };
		if (_stopped)
		{
			_activity.PerformNewIntent(intent);
			Resume();
			return;
		}
		_activity.PerformPause();
		((IWindow)_window).Deactivated();
		_activity.PerformNewIntent(intent);
		_activity.PerformResume();
		((IWindow)_window).Activated();
	}

	void Home()
	{
		if (_stopped)
			return;
		_activity.PerformPause();
		((IWindow)_window).Deactivated();
		_activity.PerformStop();
		((IWindow)_window).Stopped();
		_stopped = true;
	}

	void Resume()
	{
		if (!_stopped)
			return;
		_stopped = false;
		((IWindow)_window).Resumed();
		_activity.PerformStart();
		_activity.PerformResume();
		((IWindow)_window).Activated();
	}
}

// Stands in for MAUI's Android FontNamedSizeService: the named font sizes (sp) XAML's FontSize="Small" reads.
sealed class AndroidFontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
	public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
	{
		NamedSize.Micro => 10,
		NamedSize.Small => 14,
		NamedSize.Medium => 17,
		NamedSize.Large => 22,
		NamedSize.Body => 16,
		NamedSize.Caption => 12,
		NamedSize.Header => 96,
		NamedSize.Subtitle => 16,
		NamedSize.Title => 24,
		_ => 14,
	};
}
