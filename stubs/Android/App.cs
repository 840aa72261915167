// Stands in for Mono.Android's Android.App: manifest attributes, Application, Activity, Service, notifications.
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool AlwaysRetainTaskState { get; set; }
		public bool Exported { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public bool Debuggable { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public ForegroundService ForegroundServiceType { get; set; }
		public bool Exported { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }

		public string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
	}

	/// <summary>The process's application object; the device creates it on its main loop thread, which becomes
	/// Android's main thread (Looper.MainLooper).</summary>
	public class Application : Context
	{
		readonly List<IActivityLifecycleCallbacks> _callbacks = new();

		protected Application()
		{
			Context = this;
			Looper.MainLooper = new Looper(Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread());
		}

		protected Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : this()
		{
		}

		public static Context Context { get; private set; }

		public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
		{
			lock (_callbacks)
				_callbacks.Add(callback);
		}

		public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
		{
			lock (_callbacks)
				_callbacks.Remove(callback);
		}

		public virtual void OnCreate()
		{
		}

		public virtual void OnTerminate()
		{
		}

		internal IActivityLifecycleCallbacks[] LifecycleCallbacks()
		{
			lock (_callbacks)
				return _callbacks.ToArray();
		}

		public interface IActivityLifecycleCallbacks
		{
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityDestroyed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityStarted(Activity activity);
			void OnActivityStopped(Activity activity);
		}
	}

	/// <summary>An activity; the device drives its lifecycle through the Perform* methods, as Android's system does.</summary>
	public class Activity : Context
	{
		public Intent Intent { get; set; }

		public Android.Views.Window Window { get; } = new();

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }

		/// <summary>Android would finish the activity; the device keeps its one task, so nothing happens here.</summary>
		public virtual void OnBackPressed() { }

		public void PerformCreate(Bundle savedInstanceState)
		{
			OnCreate(savedInstanceState);
			Tell(c => c.OnActivityCreated(this, savedInstanceState));
		}

		public void PerformStart()
		{
			OnStart();
			Tell(c => c.OnActivityStarted(this));
		}

		public void PerformResume()
		{
			OnResume();
			Tell(c => c.OnActivityResumed(this));
		}

		public void PerformPause()
		{
			OnPause();
			Tell(c => c.OnActivityPaused(this));
		}

		public void PerformStop()
		{
			OnStop();
			Tell(c => c.OnActivityStopped(this));
		}

		public void PerformDestroy()
		{
			OnDestroy();
			Tell(c => c.OnActivityDestroyed(this));
		}

		public void PerformNewIntent(Intent intent) => OnNewIntent(intent);

		static void Tell(Action<Application.IActivityLifecycleCallbacks> call)
		{
			foreach (var callback in (Application.Context as Application)?.LifecycleCallbacks() ?? [])
				call(callback);
		}
	}

	public enum StartCommandResult
	{
		Sticky = 1,
		NotSticky = 2,
	}

	[Flags]
	public enum StartCommandFlags
	{
	}

	[Flags]
	public enum StopForegroundFlags
	{
		Remove = 1,
	}

	/// <summary>A service; Context.StartService creates one instance per type and StopService/StopSelf destroys it.</summary>
	public abstract class Service : Context
	{
		int? _foregroundId;

		public virtual void OnCreate() { }

		public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

		public abstract IBinder OnBind(Intent intent);

		public virtual void OnDestroy() { }

		public void StartForeground(int id, Notification notification)
		{
			_foregroundId = id;
			NotificationManager.Show(id, notification);
		}

		public void StopForeground(StopForegroundFlags flags) => StopForeground(flags.HasFlag(StopForegroundFlags.Remove));

		public void StopForeground(bool removeNotification)
		{
			if (removeNotification && _foregroundId is int id)
				NotificationManager.Hide(id);
			_foregroundId = null;
		}

		public void StopSelf() => Stop(GetType());
	}

	[Flags]
	public enum NotificationDefaults
	{
		Sound = 1,
		Vibrate = 2,
	}

	public enum NotificationImportance
	{
		Default = 3,
		Max = 5,
	}

	[Flags]
	public enum PendingIntentFlags
	{
		Immutable = 67108864,
		UpdateCurrent = 134217728,
	}

	public class PendingIntent : Java.Lang.Object
	{
		PendingIntent() { }

		/// <summary>
		/// Each call ignores its arguments and gives a new, empty object that carries no intent to
		/// launch; on Android the pending intent starts the given activity when it is sent.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new();
	}

	public class Notification : Java.Lang.Object
	{
		internal string Title { get; init; }

		internal string Text { get; init; }

		public class Builder : Java.Lang.Object
		{
			string _title, _text;

			public Builder(Context context) { }

			public Builder(Context context, string channelId) { }

			public Builder SetContentTitle(string title)
			{
				_title = title;
				return this;
			}

			public Builder SetContentText(string text)
			{
				_text = text;
				return this;
			}

			public Builder SetSmallIcon(int icon) => this;

			public Builder SetContentIntent(PendingIntent intent) => this;

			/// <summary>
			/// SetSmallIcon, SetContentIntent and SetOngoing keep nothing, so Build gives only the
			/// title and text; Android's builder applies each, and an ongoing notification can't be
			/// dismissed by the user.
			/// </summary>
			public Builder SetOngoing(bool ongoing) => this;

			public Notification Build() => new() { Title = _title, Text = _text };
		}
	}

	public class NotificationChannel : Java.Lang.Object
	{
		/// <summary>
		/// The id, name and importance are dropped, and EnableVibration and EnableLights below do
		/// nothing; on Android these set how the channel's notifications alert.
		/// </summary>
		public NotificationChannel(string id, string name, NotificationImportance importance) { }

		public string Description { get; set; }

		public int LightColor { get; set; }

		public void EnableVibration(bool vibration) { }

		public void EnableLights(bool lights) { }
	}

	/// <summary>The status bar: shows and cancels notifications by id and reports each change. Channels only group
	/// notifications on a phone, so every notification shows here.</summary>
	public class NotificationManager : Java.Lang.Object
	{
		static readonly Dictionary<int, Notification> _shown = new();

		public void CreateNotificationChannel(NotificationChannel channel) { }

		public void Notify(int id, Notification notification) => Show(id, notification);

		public void Cancel(int id) => Hide(id);

		internal static void Show(int id, Notification notification)
		{
			lock (_shown)
				_shown[id] = notification;
			StandIn.Phone.Say($"Notification shown: {notification.Title}: {notification.Text}");
		}

		internal static void Hide(int id)
		{
			Notification notification;
			lock (_shown)
			{
				if (!_shown.Remove(id, out notification))
					return;
			}
			StandIn.Phone.Say($"Notification cancelled: {notification.Title}");
		}
	}
}
