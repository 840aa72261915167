// Stands in for the Honeywell AIDC cross-platform SDK (Honeywell.AIDC.CrossPlatform): one internal imager; an opened
// and enabled reader raises BarcodeDataReady when the phone's trigger scans (StandIn.Phone.Scan).
namespace Honeywell.AIDC.CrossPlatform
{
	public class BarcodeReaderBase
	{
		public class Result
		{
			internal Result(Codes code, string message = "")
			{
				Code = code;
				Message = message;
			}

			public Codes Code { get; }

			public string Message { get; }

			public enum Codes
			{
				SUCCESS,
				READER_ALREADY_OPENED,
			}
		}
	}

	public class BarcodeReaderInfo
	{
		internal BarcodeReaderInfo(string scannerName) { ScannerName = scannerName; }

		public string ScannerName { get; }
	}

	public class BarcodeDataArgs : EventArgs
	{
		internal BarcodeDataArgs(string data) { Data = data; }

		public string Data { get; }
	}

	public class SettingKeys
	{
		public string TriggerScanMode => "TRIG_SCAN_MODE";
		public string Code128Enabled => "DEC_CODE128_ENABLED";
		public string Code39Enabled => "DEC_CODE39_ENABLED";
		public string Ean8Enabled => "DEC_EAN8_ENABLED";
		public string Ean8CheckDigitTransmitEnabled => "DEC_EAN8_CHECK_DIGIT_TRANSMIT";
		public string Ean13Enabled => "DEC_EAN13_ENABLED";
		public string Ean13CheckDigitTransmitEnabled => "DEC_EAN13_CHECK_DIGIT_TRANSMIT";
		public string Interleaved25Enabled => "DEC_I25_ENABLED";
		public string Interleaved25MaximumLength => "DEC_I25_MAX_LENGTH";
		public string Postal2DMode => "DEC_POSTAL_2D_MODE";
		public string QrCodeEnabled => "DEC_QR_ENABLED";
	}

	public class SettingValues
	{
		public string TriggerScanMode_OneShot => "oneShot";
		public string Postal2DMode_Usps => "usps";
	}

	public class BarcodeReader : BarcodeReaderBase, IDisposable
	{
		const string _internalImager = "dcs.scanner.imager";
		static readonly List<BarcodeReader> _openReaders = new();
		bool _enabled;

		/// <summary>
		/// The scanner name is ignored; every reader here acts as the single internal imager,
		/// whereas the SDK opens the reader it names.
		/// </summary>
		public BarcodeReader(string scannerName)
		{
		}

		public event EventHandler<BarcodeDataArgs> BarcodeDataReady;

		public bool IsReaderOpened { get; private set; }

		public SettingKeys SettingKeys { get; } = new();

		public SettingValues SettingValues { get; } = new();

		/// <summary>
		/// The list here depends only on the phone being set up with a Honeywell scanner, not on
		/// any hardware query.
		/// </summary>
		public static Task<IList<BarcodeReaderInfo>> GetConnectedBarcodeReaders() =>
			Task.FromResult<IList<BarcodeReaderInfo>>(StandIn.Phone.Scanner == "honeywell" ? [new BarcodeReaderInfo(_internalImager)] : []);

		public Task<Result> OpenAsync()
		{
			lock (_openReaders)
			{
				if (IsReaderOpened)
					return Task.FromResult(new Result(Result.Codes.READER_ALREADY_OPENED, "Reader already opened"));
				IsReaderOpened = true;
				_openReaders.Add(this);
			}
			return Task.FromResult(new Result(Result.Codes.SUCCESS));
		}

		public Task<Result> EnableAsync(bool enable)
		{
			_enabled = enable;
			return Task.FromResult(new Result(Result.Codes.SUCCESS));
		}

		/// <summary>Symbology settings; the stand-in's imager reads every code it is given.</summary>
		public Task<Result> SetAsync(Dictionary<string, object> settings) => Task.FromResult(new Result(Result.Codes.SUCCESS));

		public Task<Result> CloseAsync()
		{
			lock (_openReaders)
			{
				IsReaderOpened = false;
				_enabled = false;
				_openReaders.Remove(this);
			}
			return Task.FromResult(new Result(Result.Codes.SUCCESS));
		}

		public void Dispose() => CloseAsync();

		internal static bool Deliver(string code)
		{
			BarcodeReader[] readers;
			lock (_openReaders)
				readers = _openReaders.Where(r => r._enabled).ToArray();
			foreach (var reader in readers)
				reader.BarcodeDataReady?.Invoke(reader, new BarcodeDataArgs(code));
			return readers.Length > 0;
		}
	}
}
