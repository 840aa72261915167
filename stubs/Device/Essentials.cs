// Stands in for MAUI Essentials' Android implementations (device info, connectivity, file system, location,
// camera capture, clipboard, display, app info), installed through Essentials' internal SetCurrent/SetDefault,
// and for Android's answers that Essentials has no hook for (Lib.Harmony patches): runtime permissions, opening a file,
// and HTTP failing while the network is off.
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Fix = Microsoft.Maui.Devices.Sensors.Location;

namespace WelveRio.Device;

sealed class Essentials : IDeviceInfo, IConnectivity, IFileSystem, IGeolocation, IMediaPicker, IClipboard, IDeviceDisplay, IAppInfo
{
	static Essentials _current;
	static bool _patched;
	readonly string _rawFolder = Path.Combine(AppContext.BaseDirectory, "Resources", "Raw");
	readonly Action<string> _say;
	string _clip;
	Fix _fix;

	public Essentials(string dataFolder, IEnumerable<string> deniedPermissions, Action<string> say)
	{
		AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "files")).FullName;
		CacheDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "cache")).FullName;
		Denied = new HashSet<string>(deniedPermissions ?? [], StringComparer.OrdinalIgnoreCase);
		_say = say;
	}

	public HashSet<string> Denied { get; }

	public void Install()
	{
		_current = this;
		Set(typeof(DeviceInfo), "SetCurrent");
		Set(typeof(Connectivity), "SetCurrent");
		Set(typeof(FileSystem), "SetCurrent");
		Set(typeof(DeviceDisplay), "SetCurrent");
		Set(typeof(AppInfo), "SetCurrent");
		Set(typeof(Geolocation), "SetDefault");
		Set(typeof(MediaPicker), "SetDefault");
		Set(typeof(Clipboard), "SetDefault");

		if (_patched)
			return;
		_patched = true;
		var harmony = new Harmony("WelveRio.Device");
		var permission = typeof(Permissions.BasePlatformPermission);
		harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), new HarmonyMethod(typeof(Essentials), nameof(CheckStatus)));
		harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.RequestAsync)), new HarmonyMethod(typeof(Essentials), nameof(RequestStatus)));
		harmony.Patch(typeof(SocketsHttpHandler).GetMethod("SendAsync", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(HttpRequestMessage), typeof(CancellationToken)]),
			new HarmonyMethod(typeof(Essentials), nameof(SendWhileOffline)));
		harmony.Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic), new HarmonyMethod(typeof(Essentials), nameof(OpenFile)));
	}

	void Set(Type type, string method) =>
		type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [this]);

	static bool CheckStatus(object __instance, ref Task<PermissionStatus> __result)
	{
		__result = Task.FromResult(_current.Denied.Contains(__instance.GetType().Name) ? PermissionStatus.Denied : PermissionStatus.Granted);
		return false;
	}

	static bool RequestStatus(object __instance, ref Task<PermissionStatus> __result)
	{
		CheckStatus(__instance, ref __result);
		_current._say($"Permission request {__instance.GetType().Name}: {__result.Result}");
		return false;
	}

	// Android opens a picked or captured file from its path.
	static bool OpenFile(FileBase __instance, ref Task<Stream> __result)
	{
		__result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
		return false;
	}

	// Android fails a request while offline before it leaves the phone; the app reads this exception type.
	static bool SendWhileOffline(HttpRequestMessage request, ref Task<HttpResponseMessage> __result)
	{
		if (StandIn.Phone.NetworkOn)
			return true;
		__result = Task.FromException<HttpResponseMessage>(new Java.Net.UnknownHostException($"Unable to resolve host \"{request.RequestUri?.Host}\": No address associated with hostname"));
		return false;
	}

	// The hardware: what the device's commands change.
	public void SetNetwork(bool on)
	{
		StandIn.Phone.NetworkOn = on;
		ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
	}

	public void SetLocation(double latitude, double longitude) =>
		_fix = new Fix(latitude, longitude, DateTimeOffset.Now) { Accuracy = 5, Altitude = 0, Speed = 0, Course = 0 };

	public void SetClipboard(string text)
	{
		_clip = text;
		ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
	}

	public AppTheme RequestedTheme { get; set; } = AppTheme.Light;

	// IDeviceInfo
	public string Model => Android.OS.Build.Model;
	public string Manufacturer => Android.OS.Build.Manufacturer;
	public string Name => Model;
	public string VersionString => Version.ToString();
	public Version Version => new(13, 0);
	public DevicePlatform Platform => DevicePlatform.Android;
	public DeviceIdiom Idiom => DeviceIdiom.Phone;
	public DeviceType DeviceType => DeviceType.Physical;

	// IConnectivity
	public IEnumerable<ConnectionProfile> ConnectionProfiles => StandIn.Phone.NetworkOn ? [ConnectionProfile.WiFi] : [];
	public NetworkAccess NetworkAccess => StandIn.Phone.NetworkOn ? NetworkAccess.Internet : NetworkAccess.None;
	public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

	// IFileSystem: the app's private folders, and the package's Resources/Raw files.
	public string CacheDirectory { get; }
	public string AppDataDirectory { get; }
	public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(_rawFolder, filename)));
	public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(_rawFolder, filename)));

	// IGeolocation: the last `gps` position; a fresh request gets it with the current time.
	public Task<Fix> GetLastKnownLocationAsync() => Task.FromResult(_fix);
	public Task<Fix> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) =>
		Task.FromResult(_fix == null ? null : new Fix(_fix) { Timestamp = DateTimeOffset.Now });
	public bool IsListeningForeground => false;
	public bool IsEnabled => true;
	public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged { add { } remove { } }
	public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }
	public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
	public void StopListeningForeground() { }

	// IMediaPicker: the camera takes a plain grey placeholder photo.
	public bool IsCaptureSupported => true;
	public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null)
	{
		var path = Path.Combine(CacheDirectory, $"IMG_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpg");
		File.WriteAllBytes(path, GreyJpeg(320, 240));
		_say($"Camera: photo {Path.GetFileName(path)}");
		return Task.FromResult(new FileResult(path));
	}
	public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => CapturePhotoAsync(options);
	public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
	public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
	public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
	public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => throw new NotSupportedException();

	// A baseline greyscale JPEG of uniform mid-grey: every 8x8 block is DC difference 0 then end-of-block,
	// with one-code Huffman tables, so the scan is two zero bits per block.
	static byte[] GreyJpeg(int width, int height)
	{
		var jpeg = new List<byte> { 0xFF, 0xD8 };
		void Segment(byte marker, params byte[] body)
		{
			jpeg.AddRange([0xFF, marker, (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2)]);
			jpeg.AddRange(body);
		}
		Segment(0xE0, [.. "JFIF\0"u8, 1, 1, 0, 0, 1, 0, 1, 0, 0]);
		Segment(0xDB, [0, .. Enumerable.Repeat((byte)1, 64)]);
		Segment(0xC0, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0);
		Segment(0xC4, [0x00, 1, .. new byte[15], 0x00]);
		Segment(0xC4, [0x10, 1, .. new byte[15], 0x00]);
		Segment(0xDA, 1, 1, 0x00, 0, 63, 0);
		int blocks = (width + 7) / 8 * ((height + 7) / 8);
		jpeg.AddRange(new byte[blocks * 2 / 8]);
		if (blocks * 2 % 8 != 0)
			jpeg.Add((byte)(0xFF >> (blocks * 2 % 8)));
		jpeg.AddRange([0xFF, 0xD9]);
		return [.. jpeg];
	}

	// IClipboard
	public bool HasText => !string.IsNullOrEmpty(_clip);
	public Task SetTextAsync(string text)
	{
		SetClipboard(text);
		return Task.CompletedTask;
	}
	public Task<string> GetTextAsync() => Task.FromResult(_clip);
	public event EventHandler<EventArgs> ClipboardContentChanged;

	// IDeviceDisplay: the phone's 1080x2340 screen at density 2.625.
	public bool KeepScreenOn { get; set; }
	public DisplayInfo MainDisplayInfo => new(1080, 2340, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
	public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }

	// IAppInfo
	public string PackageName => "au.com.obdero.droid.WelveRio";
	string IAppInfo.Name => "WelveRio";
	string IAppInfo.VersionString => ((IAppInfo)this).Version.ToString();
	Version IAppInfo.Version => typeof(MainApplication).Assembly.GetName().Version;
	public string BuildString => ((IAppInfo)this).Version.Build.ToString();
	public void ShowSettingsUI() => _say("Settings: app settings opened");
	public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
	public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}
