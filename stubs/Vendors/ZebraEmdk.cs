// Stands in for Zebra's EMDK for Xamarin (Symbol.XamarinEMDK, Symbol.XamarinEMDK.Barcode): the manager opens
// asynchronously on the main thread; an enabled scanner with a pending Read() raises Data when the phone's trigger
// scans (StandIn.Phone.Scan). Java enums are classes with static members, as in the binding.
using Android.Content;
using Symbol.XamarinEMDK.Barcode;

namespace Symbol.XamarinEMDK
{
	public class EMDKResults : Java.Lang.Object
	{
		internal EMDKResults(STATUS_CODE statusCode) { StatusCode = statusCode; }

		public STATUS_CODE StatusCode { get; }

		public sealed class STATUS_CODE : Java.Lang.Object
		{
			STATUS_CODE() { }

			public static STATUS_CODE Success { get; } = new();

			public static STATUS_CODE Failure { get; } = new();
		}
	}

	public class EMDKManager : Java.Lang.Object
	{
		EMDKManager() { }

		public static EMDKResults GetEMDKManager(Context context, IEMDKListener listener)
		{
			if (StandIn.Phone.Scanner != "zebra")
				return new EMDKResults(EMDKResults.STATUS_CODE.Failure);
			new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() => listener.OnOpened(new EMDKManager()));
			return new EMDKResults(EMDKResults.STATUS_CODE.Success);
		}

		public Java.Lang.Object GetInstance(FEATURE_TYPE featureType) => featureType == FEATURE_TYPE.Barcode ? new BarcodeManager() : null;

		/// <summary>
		/// Both Release overloads do nothing here; the EMDK frees the manager or the named feature.
		/// </summary>
		public void Release() { }

		public void Release(FEATURE_TYPE featureType) { }

		public interface IEMDKListener
		{
			void OnOpened(EMDKManager emdkManager);
			/// <summary>
			/// This stub never calls OnClosed; only OnOpened is ever posted.
			/// </summary>
			void OnClosed();
		}

		public sealed class FEATURE_TYPE : Java.Lang.Object
		{
			FEATURE_TYPE() { }

			public static FEATURE_TYPE Barcode { get; } = new();
		}
	}
}

namespace Symbol.XamarinEMDK.Barcode
{
	public class BarcodeManager : Java.Lang.Object
	{
		internal BarcodeManager() { }

		public Scanner GetDevice(DeviceIdentifier deviceIdentifier) => new();

		public sealed class DeviceIdentifier : Java.Lang.Object
		{
			DeviceIdentifier() { }

			public static DeviceIdentifier Default { get; } = new();
		}
	}

	public class Scanner : Java.Lang.Object
	{
		static readonly List<Scanner> _scanners = new();
		ScannerConfig _config = new();
		bool _enabled;

		internal Scanner()
		{
			lock (_scanners)
				_scanners.Add(this);
		}

		public event EventHandler<DataEventArgs> Data;

		public bool IsReadPending { get; private set; }

		public TriggerTypes TriggerType { get; set; } = TriggerTypes.Hard;

		public void Enable() => _enabled = true;

		/// <summary>Disabling also cancels a pending read.</summary>
		public void Disable()
		{
			_enabled = false;
			IsReadPending = false;
		}

		/// <summary>
		/// Only marks a read as pending; Deliver clears the flag, so Read must be called again
		/// before each scan.
		/// </summary>
		public void Read() => IsReadPending = true;

		public void CancelRead() => IsReadPending = false;

		public ScannerConfig GetConfig() => _config;

		/// <summary>
		/// Only stores the config; decoder and scan settings change nothing about what this stub
		/// reads.
		/// </summary>
		public void SetConfig(ScannerConfig config) => _config = config;

		protected override void Dispose(bool disposing)
		{
			lock (_scanners)
				_scanners.Remove(this);
			base.Dispose(disposing);
		}

		internal static bool Deliver(string code)
		{
			Scanner[] reading;
			lock (_scanners)
				reading = _scanners.Where(s => s._enabled && s.IsReadPending).ToArray();
			foreach (var scanner in reading)
			{
				scanner.IsReadPending = false;
				scanner.Data?.Invoke(scanner, new DataEventArgs(new ScanDataCollection(ScannerResults.Success, code)));
			}
			return reading.Length > 0;
		}

		public sealed class TriggerTypes : Java.Lang.Object
		{
			TriggerTypes() { }

			public static TriggerTypes Hard { get; } = new();
		}

		public class DataEventArgs : EventArgs
		{
			internal DataEventArgs(ScanDataCollection p0) { P0 = p0; }

			public ScanDataCollection P0 { get; }
		}
	}

	/// <summary>Decoder and scan settings; the stand-in's scanner reads every code it is given.</summary>
	public class ScannerConfig : Java.Lang.Object
	{
		public SkipOnUnSupported SkipOnUnsupported { get; set; }

		public ScanParameters ScanParams { get; } = new();

		public DecoderParameters DecoderParams { get; } = new();

		public sealed class SkipOnUnSupported : Java.Lang.Object
		{
			SkipOnUnSupported() { }

			public static SkipOnUnSupported None { get; } = new();
		}

		public class ScanParameters
		{
			public bool DecodeLEDFeedback { get; set; }
		}

		public class Decoder
		{
			public bool Enabled { get; set; } = true;
		}

		public class DecoderParameters
		{
			public Decoder Aztec { get; } = new();
			public Decoder CodaBar { get; } = new();
			public Decoder Code128 { get; } = new();
			public Decoder Code39 { get; } = new();
			public Decoder DataMatrix { get; } = new();
			public Decoder Ean13 { get; } = new();
			public Decoder Ean8 { get; } = new();
			public Decoder Gs1Databar { get; } = new();
			public Decoder Gs1DatabarExp { get; } = new();
			public Decoder MailMark { get; } = new();
			public Decoder MaxiCode { get; } = new();
			public Decoder Pdf417 { get; } = new();
			public Decoder QrCode { get; } = new();
		}
	}

	public sealed class ScannerResults : Java.Lang.Object
	{
		ScannerResults() { }

		public static ScannerResults Success { get; } = new();
	}

	public class ScanDataCollection : Java.Lang.Object
	{
		readonly IList<ScanData> _scanData;

		internal ScanDataCollection(ScannerResults result, string data)
		{
			Result = result;
			_scanData = [new ScanData(data)];
		}

		public ScannerResults Result { get; }

		public IList<ScanData> GetScanData() => _scanData;

		public class ScanData : Java.Lang.Object
		{
			internal ScanData(string data) { Data = data; }

			public string Data { get; }
		}
	}
}
