// Stands in for Xamarin.Firebase.Messaging (Firebase.Messaging) and Xamarin.GooglePlayServices.Base
// (Android.Gms.Common): push messages reach the app's FirebaseMessagingService subclass.
using Android.Content;
using Android.OS;

namespace Firebase.Messaging
{
	public class RemoteMessage : Java.Lang.Object
	{
		public RemoteMessage(IDictionary<string, string> data) { Data = data; }

		public IDictionary<string, string> Data { get; }
	}

	public class FirebaseMessagingService : Android.App.Service
	{
		public override IBinder OnBind(Intent intent) => null;

		public virtual void OnNewToken(string token) { }

		public virtual void OnMessageReceived(RemoteMessage message) { }

		/// <summary>Delivers a push message, as FCM does, to the app's messaging service (started if not running).</summary>
		public static void Deliver(RemoteMessage message) => AppService().OnMessageReceived(message);

		public static void NewToken(string token) => AppService().OnNewToken(token);

		static FirebaseMessagingService AppService()
		{
			var type = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => !a.IsDynamic)
				.SelectMany(a =>
				{
					try { return a.GetTypes(); }
					catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
				})
				.First(t => t.IsSubclassOf(typeof(FirebaseMessagingService)) && !t.IsAbstract);
			return (FirebaseMessagingService)Start(new Intent(Android.App.Application.Context, type).SetAction("com.google.firebase.MESSAGING_EVENT"));
		}
	}
}

namespace Android.Gms.Common
{
	public static class ConnectionResult
	{
		public const int Success = 0;
	}

	/// <summary>Play services are installed and current on the phone.</summary>
	public class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new();

		/// <summary>
		/// Always answers Success here, whereas the Play services library checks what is installed
		/// on the device.
		/// </summary>
		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

		public bool IsUserResolvableError(int errorCode) => errorCode is 1 or 2 or 3 or 9 or 18;

		public string GetErrorString(int errorCode) => errorCode switch
		{
			ConnectionResult.Success => "SUCCESS",
			1 => "SERVICE_MISSING",
			2 => "SERVICE_VERSION_UPDATE_REQUIRED",
			3 => "SERVICE_DISABLED",
			9 => "SERVICE_INVALID",
			18 => "SERVICE_UPDATING",
			_ => $"UNKNOWN_ERROR_CODE({errorCode})",
		};
	}
}
