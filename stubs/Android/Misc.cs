// Stands in for Mono.Android's Android.Views, Android.Util, Android.Provider, Android.Telephony, Android.Net,
// Android.Locations and Android.Media: the few members the app reads of the phone's window, settings and radios.
namespace Android.Views
{
	public enum WindowFeatures
	{
		ActionBar = 8,
	}

	public class Window : Java.Lang.Object
	{
		public bool RequestFeature(WindowFeatures featureId) => true;

		public void SetStatusBarColor(Android.Graphics.Color color) { }
	}
}

namespace Android.Util
{
	[Flags]
	public enum Base64Flags
	{
		Default = 0,
	}

	/// <summary>
	/// The flags argument is ignored, so every call wraps lines at 76 characters as Android's
	/// default does, where Android would drop the line breaks for a no-wrap flag.
	/// </summary>
	public static class Base64
	{
		/// <summary>Android's default encoding: lines of 76 characters, each ended by "\n".</summary>
		public static string EncodeToString(byte[] input, Base64Flags flags) =>
			input.Length == 0 ? "" : Convert.ToBase64String(input, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n") + "\n";
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels { get; init; }

		public int HeightPixels { get; init; }

		public float Density { get; init; }
	}
}

namespace Android.Provider
{
	using Android.Content;

	public static class Settings
	{
		public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";

		public static class Global
		{
			public static string GetString(ContentResolver resolver, string name) => name == "device_name" ? Android.OS.Build.Model : null;
		}

		public static class Secure
		{
			public const string AndroidId = "android_id";

			public static string GetString(ContentResolver resolver, string name) => name == AndroidId ? "9774d56d682e549c" : null;
		}
	}
}

namespace Android.Telephony
{
	public class TelephonyManager : Java.Lang.Object
	{
		/// <summary>The handset's IMEI.</summary>
		public string DeviceId => "352099001761481";
	}
}

namespace Android.Net
{
	public class ConnectivityManager : Java.Lang.Object
	{
		public NetworkInfo ActiveNetworkInfo => StandIn.Phone.NetworkOn ? new NetworkInfo() : null;
	}

	public class NetworkInfo : Java.Lang.Object
	{
		public bool IsConnected => StandIn.Phone.NetworkOn;
	}

	public sealed class Uri : Java.Lang.Object
	{
		readonly string _text;

		Uri(string text) { _text = text; }

		public static Uri Parse(string uriString) => new(uriString);

		public override string ToString() => _text;
	}
}

namespace Android.Locations
{
	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";

		/// <summary>
		/// Only the GPS provider reports enabled here, whatever the settings; on Android each
		/// provider answers from the device's location settings.
		/// </summary>
		public bool IsProviderEnabled(string provider) => provider == GpsProvider;
	}
}

namespace Android.Media
{
	public enum RingtoneType
	{
		Notification = 2,
	}

	public static class RingtoneManager
	{
		public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/notification_sound");
	}
}
