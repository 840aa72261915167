// Stands in for Mono.Android's Android.Content (Context, Intent, broadcasts), Android.Content.PM and Android.Content.Res.
// One process-wide registry keeps the running services and the registered receivers, as Android's system does.
using Android.App;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string TelephonyService = "phone";
		public const string ConnectivityService = "connectivity";
		public const string LocationService = "location";
		public const string PowerService = "power";
		public const string NotificationService = "notification";

		static readonly Dictionary<Type, Service> _services = new();
		static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> _receivers = new();
		static readonly Resources _resources = new();
		static int _lastStartId;

		public ContentResolver ContentResolver { get; } = new();

		public PackageManager PackageManager { get; } = new();

		public string PackageName => "au.com.obdero.droid.WelveRio";

		public Resources Resources => _resources;

		public Java.Lang.Object GetSystemService(string name) => name switch
		{
			TelephonyService => new Android.Telephony.TelephonyManager(),
			ConnectivityService => new Android.Net.ConnectivityManager(),
			LocationService => new Android.Locations.LocationManager(),
			PowerService => new Android.OS.PowerManager(),
			NotificationService => new NotificationManager(),
			_ => null,
		};

		/// <summary>Activities other than the app's own (system settings screens) are only reported.</summary>
		public void StartActivity(Intent intent) => StandIn.Phone.Say($"Activity started: {intent.Action ?? intent.Component?.Name}");

		public void StartService(Intent service) => Android.OS.Looper.RunOnMain(() => Start(service));

		public void StartForegroundService(Intent service) => StartService(service);

		public bool StopService(Intent name) => Stop(name.Component);

		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (_receivers)
				_receivers.Add((receiver, filter));
			// Always null here; Android returns the current sticky broadcast that matches the
			// filter, if there is one.
			return null;
		}

		public void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (_receivers)
			{
				if (_receivers.RemoveAll(r => r.Receiver == receiver) == 0)
					throw new ArgumentException("Receiver not registered: " + receiver);
			}
		}

		public void SendBroadcast(Intent intent) => Android.OS.Looper.RunOnMain(() =>
		{
			BroadcastReceiver[] targets;
			lock (_receivers)
				targets = _receivers.Where(r => r.Filter.HasAction(intent.Action)).Select(r => r.Receiver).Distinct().ToArray();
			foreach (var receiver in targets)
				receiver.OnReceive(this, intent);
		});

		/// <summary>Creates the intent's service the first time (OnCreate), then hands it the intent (OnStartCommand).</summary>
		internal static Service Start(Intent intent)
		{
			Service service;
			bool created;
			lock (_services)
			{
				created = !_services.TryGetValue(intent.Component, out service);
				if (created)
					_services[intent.Component] = service = (Service)Activator.CreateInstance(intent.Component, true);
			}

			if (created)
			{
				StandIn.Phone.Say($"Service started: {intent.Component.Name}");
				service.OnCreate();
			}
			service.OnStartCommand(intent, 0, Interlocked.Increment(ref _lastStartId));
			return service;
		}

		internal static bool Stop(Type serviceType)
		{
			Service service;
			lock (_services)
			{
				if (serviceType == null || !_services.Remove(serviceType, out service))
					return false;
			}

			Android.OS.Looper.RunOnMain(() =>
			{
				StandIn.Phone.Say($"Service stopped: {serviceType.Name}");
				service.OnDestroy();
			});
			return true;
		}
	}

	public class ContentResolver : Java.Lang.Object
	{
	}

	[Flags]
	public enum ActivityFlags
	{
		PreviousIsTop = 16777216,
		NewTask = 268435456,
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

		readonly Dictionary<string, object> _extras = new();

		public Intent(string action)
		{
			Action = action;
		}

		public Intent(Context packageContext, Type type)
		{
			Component = type;
		}

		public string Action { get; set; }

		public Android.Net.Uri Data { get; set; }

		internal Type Component { get; }

		public Intent SetAction(string action)
		{
			Action = action;
			return this;
		}

		public Intent AddFlags(ActivityFlags flags) => this;

		public Intent SetFlags(ActivityFlags flags) => this;

		/// <summary>
		/// PutExtras drops the bundle, so GetStringExtra and GetIntExtra don't see its values, and
		/// AddFlags and SetFlags above are ignored; Android's Intent copies the extras and keeps
		/// the flags.
		/// </summary>
		public Intent PutExtras(Android.OS.Bundle extras) => this;

		public Intent PutExtra(string name, string value) => Put(name, value);

		public Intent PutExtra(string name, int value) => Put(name, value);

		public Intent PutExtra(string name, bool value) => Put(name, value);

		public string GetStringExtra(string name) => _extras.GetValueOrDefault(name) as string;

		public int GetIntExtra(string name, int defaultValue) => _extras.GetValueOrDefault(name) is int value ? value : defaultValue;

		Intent Put(string name, object value)
		{
			_extras[name] = value;
			return this;
		}
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public class IntentFilter : Java.Lang.Object
	{
		readonly string _action;

		public IntentFilter(string action)
		{
			_action = action;
		}

		/// <summary>
		/// Only the action is compared; Android's IntentFilter also checks an intent's categories
		/// and data.
		/// </summary>
		internal bool HasAction(string action) => _action == action;
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 128,
		ScreenLayout = 256,
		UiMode = 512,
		ScreenSize = 1024,
		SmallestScreenSize = 2048,
		Density = 4096,
	}

	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1,
	}

	[Flags]
	public enum ForegroundService
	{
		TypeDataSync = 1,
		TypeLocation = 8,
	}

	[Flags]
	public enum PackageInfoFlags
	{
	}

	/// <summary>The installed package is the app's assembly: its version is the package version.</summary>
	public class PackageManager : Java.Lang.Object
	{
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			var version = Android.App.Application.Context?.GetType().Assembly.GetName().Version ?? new Version(1, 0, 0);
			// Unlike Android, which reads the version code from the package's manifest, the code
			// is built from the assembly version. For example, 2.3.4 gives (2 × 100 + 3) × 100 + 4
			// = 20304, and a missing build part (Build of -1) counts as 0.
			var code = (version.Major * 100 + version.Minor) * 100 + Math.Max(0, version.Build);
			return new PackageInfo { VersionName = version.ToString(3), VersionCode = code, LongVersionCode = code };
		}
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; init; }

		public int VersionCode { get; init; }

		public long LongVersionCode { get; init; }
	}
}

namespace Android.Content.Res
{
	/// <summary>The screen: 1080 x 2340 pixels at density 2.625.</summary>
	public class Resources : Java.Lang.Object
	{
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new() { WidthPixels = 1080, HeightPixels = 2340, Density = 2.625f };
	}
}
