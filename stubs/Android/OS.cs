// Stands in for Mono.Android's Android.OS: Bundle, Build, PowerManager and wake locks, Looper and Handler.
using Microsoft.Maui.Dispatching;

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
	}

	public interface IBinder
	{
	}

	public enum BuildVersionCodes
	{
		LollipopMr1 = 22,
		M = 23,
		O = 26,
		P = 28,
		Tiramisu = 33,
	}

	/// <summary>The handset: its make follows the scanner SDK it carries; it runs Android 13.</summary>
	public static class Build
	{
		public static string Manufacturer => StandIn.Phone.Scanner switch
		{
			"honeywell" => "Honeywell",
			"zebra" => "Zebra Technologies",
			"urovo" => "UROVO",
			_ => "Google",
		};

		public static string Model => StandIn.Phone.Scanner switch
		{
			"honeywell" => "CT40",
			"zebra" => "TC52",
			"urovo" => "DT50",
			_ => "Pixel 7",
		};

		public static class VERSION
		{
			public static string Release => "13";

			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
		}
	}

	[Flags]
	public enum WakeLockFlags
	{
		Partial = 1,
		Full = 26,
		AcquireCausesWakeup = 268435456,
	}

	public class PowerManager : Java.Lang.Object
	{
		public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new(levelAndFlags, tag);

		public bool IsIgnoringBatteryOptimizations(string packageName) => true;

		public class WakeLock : Java.Lang.Object
		{
			readonly WakeLockFlags _flags;
			readonly string _tag;
			bool _referenceCounted = true;
			int _count;

			internal WakeLock(WakeLockFlags flags, string tag)
			{
				_flags = flags;
				_tag = tag;
			}

			public void SetReferenceCounted(bool value) => _referenceCounted = value;

			public bool IsHeld { get { lock (this) return _count > 0; } }

			public void Acquire()
			{
				lock (this)
					_count = _referenceCounted ? _count + 1 : 1;
				StandIn.Phone.Say($"Wake lock acquired: {_tag} ({_flags})");
			}

			public void Release()
			{
				lock (this)
				{
					if (_count == 0)
						throw new Java.Lang.RuntimeException("WakeLock under-locked " + _tag);
					_count = _referenceCounted ? _count - 1 : 0;
					if (_count > 0)
						return;
				}
				StandIn.Phone.Say($"Wake lock released: {_tag}");
			}
		}
	}

	/// <summary>A thread's message loop: the MAUI dispatcher of that thread. The main looper is the one of the
	/// thread that created the Android Application.</summary>
	public sealed class Looper : Java.Lang.Object
	{
		internal Looper(IDispatcher dispatcher) { Dispatcher = dispatcher; }

		internal IDispatcher Dispatcher { get; }

		public static Looper MainLooper { get; internal set; } = new(null);

		/// <summary>Runs the action on the main thread: at once when already there (or when there is no loop), else queued.</summary>
		internal static void RunOnMain(Action action)
		{
			var dispatcher = MainLooper.Dispatcher;
			if (dispatcher == null || !dispatcher.IsDispatchRequired)
				action();
			else
				dispatcher.Dispatch(action);
		}
	}

	/// <summary>Runs posted callbacks later on the loop of the thread that created it (a timer thread when that has none).</summary>
	public class Handler : Java.Lang.Object
	{
		readonly IDispatcher _dispatcher;
		readonly List<Pending> _pending = new();

		public Handler() : this(new Looper(Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread()))
		{
		}

		public Handler(Looper looper)
		{
			_dispatcher = looper.Dispatcher;
		}

		public bool Post(Action action) => Schedule(action, action, 0);

		public bool Post(Java.Lang.IRunnable runnable) => Schedule(runnable, runnable.Run, 0);

		public bool PostDelayed(Action action, long delayMillis) => Schedule(action, action, delayMillis);

		public bool PostDelayed(Java.Lang.IRunnable runnable, long delayMillis) => Schedule(runnable, runnable.Run, delayMillis);

		public void RemoveCallbacks(Action action) => Remove(action);

		public void RemoveCallbacks(Java.Lang.IRunnable runnable) => Remove(runnable);

		bool Schedule(object key, Action run, long delayMillis)
		{
			var post = new Pending(key);
			lock (_pending)
				_pending.Add(post);

			void Fire()
			{
				lock (_pending)
				{
					if (!_pending.Remove(post))
						return;
				}

				try
				{
					run();
				}
				catch (Exception ex) when (Android.Runtime.AndroidEnvironment.Raise(ex))
				{
				}
			}

			var delay = TimeSpan.FromMilliseconds(Math.Max(0, delayMillis));
			if (_dispatcher != null)
				_dispatcher.DispatchDelayed(delay, Fire);
			else
				Task.Delay(delay).ContinueWith(_ => Fire(), TaskScheduler.Default);
			return true;
		}

		void Remove(object key)
		{
			lock (_pending)
				_pending.RemoveAll(p => Equals(p.Key, key));
		}

		sealed class Pending
		{
			public Pending(object key) { Key = key; }

			public object Key { get; }
		}
	}
}
