// Stands in for the Java bindings of Mono.Android (Java.Lang, Java.Net) and Android.Runtime.
namespace Java.Lang
{
	public class Object : IDisposable
	{
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}

	public interface IRunnable
	{
		void Run();
	}

	/// <summary>Class.forName: only the scanner SDK the phone carries (StandIn.Phone.Scanner) is installed.</summary>
	public sealed class Class : Object
	{
		static readonly Dictionary<string, string> _sdkClasses = new()
		{
			["com.honeywell.aidc.BarcodeReader"] = "honeywell",
			["com.symbol.emdk.EMDKManager"] = "zebra",
			["android.device.ScanManager"] = "urovo",
		};

		Class()
		{
		}

		/// <summary>
		/// Only the three scanner SDK class names resolve here, and only the one that matches
		/// StandIn.Phone.Scanner; any other name, even a platform class, throws
		/// ClassNotFoundException, unlike Java, which loads any class the runtime can find.
		/// </summary>
		public static Class ForName(string className) =>
			_sdkClasses.TryGetValue(className, out var sdk) && sdk == StandIn.Phone.Scanner ? new Class() : throw new ClassNotFoundException(className);
	}

	public class RuntimeException : System.Exception
	{
		public RuntimeException(string message = null) : base(message) { }
	}

	public class IllegalStateException : RuntimeException
	{
		public IllegalStateException(string message = null) : base(message) { }
	}

	public class ClassNotFoundException : System.Exception
	{
		public ClassNotFoundException(string message = null) : base(message) { }
	}
}

namespace Java.Net
{
	public class UnknownHostException : System.Exception
	{
		public UnknownHostException(string message = null) : base(message) { }
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership
	{
		DoNotTransfer = 0,
		TransferLocalRef = 1,
		TransferGlobalRef = 2,
	}

	/// <summary>Told of an exception that escapes a callback the platform runs (Handler posts); unless handled, it is rethrown.</summary>
	public static class AndroidEnvironment
	{
		public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

		internal static bool Raise(Exception exception)
		{
			var args = new RaiseThrowableEventArgs(exception);
			UnhandledExceptionRaiser?.Invoke(null, args);
			return args.Handled;
		}
	}

	public class RaiseThrowableEventArgs : EventArgs
	{
		public RaiseThrowableEventArgs(Exception exception) { Exception = exception; }

		public Exception Exception { get; }

		public bool Handled { get; set; }
	}
}
