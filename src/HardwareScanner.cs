/*
 * Finds a vendor barcode scanner on the device and wraps it so callers can enable, disable and
 * query it through one interface. Candidate SDK classes are probed in table order with a Java
 * class lookup, and the first wrapper whose initialisation succeeds records its type in
 * Database.Instance.ScannerType. Initialisation may also finish later through messenger messages:
 * a ready message records the type, and an exception message logs the error and falls back to
 * ZXing. Either message unregisters both handlers. The scanner field is static, so every instance
 * shares one scanner until Dispose clears it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Android.Content;

using CommunityToolkit.Mvvm.Messaging;

using WelveRio.Misc;
using WelveRio.BarcodeScanners;
using WelveRio.Messages;

using static WelveRio.Database;

// All the code in this file is only included on Android.

namespace WelveRio;

public class HardwareScanner : IHardwareScanner, IRecipient<HardwareScannerReady>, IRecipient<HardwareScannerInitialisationException>
{
	/// <summary>
	/// Static, so it is shared by all instances; the wrapper itself is only used after a successful
	/// probe.
	/// </summary>
	private static IHardwareScannerSDK? _hardwareScanner;
	private Context? _context;

	private const string _EMDK_MANAGER_CLASS_NAME = "com.symbol.emdk.EMDKManager";
	private const string _HONEYWELL_BARCODE_READER_CLASS_NAME = "com.honeywell.aidc.BarcodeReader";
	private const string _UROVO_SCAN_MANAGER_CLASS_NAME = "android.device.ScanManager";

	private static readonly (HardwareScannerType scannerType, string className, Type type)[] _hardwareScannerTypes = new[]
	{
		(HardwareScannerType.Zebra, _EMDK_MANAGER_CLASS_NAME, typeof(ZebraScanner)),
		(HardwareScannerType.Urovo, _UROVO_SCAN_MANAGER_CLASS_NAME, typeof(UrovoScanner)),
		(HardwareScannerType.Honeywell, _HONEYWELL_BARCODE_READER_CLASS_NAME, typeof(HoneywellScanner)),
	};

	/// <summary>
	/// Lowest hardware scanner type in the table; any ScannerType below it is treated as meaning no
	/// hardware scanner has been recorded.
	/// </summary>
	private static readonly HardwareScannerType _minimumHardwareScannerType = _hardwareScannerTypes.Min(t => t.scannerType);

	public async Task InitialiseAsync(object? context)
	{
		try
		{
			_context = context as Context;

			// Both handlers use string tokens, and UnregisterMessages must pass the same tokens to
			// remove them.
			StrongReferenceMessenger.Default.Register<HardwareScannerReady, string>(this, "ScannerReady");
			StrongReferenceMessenger.Default.Register<HardwareScannerInitialisationException, string>(this, "ScannerException");

			await CheckForHardwareScannerAsync();
		}
		finally
		{
			// If probing left no scanner, no ready or exception message is expected, so the
			// handlers are removed at once; otherwise they stay registered until a message arrives
			// or Dispose runs.
			if (_hardwareScanner == null)
			{
				UnregisterMessages();
			}
		}
	}

	public void Receive(HardwareScannerReady message)
	{
		UnregisterMessages();
		Database.Instance.ScannerType = message.ScannerType;
	}

	public void Receive(HardwareScannerInitialisationException message)
	{
		UnregisterMessages();

		// A Java RuntimeException is unwrapped to its base exception so the log shows the
		// underlying cause.
		var exception = (message.Exception is Java.Lang.RuntimeException runtimeException) ? runtimeException.GetBaseException() : message.Exception;
		RestService.LogDebug($"Exception for {message.ScannerType.ToDisplayString()} - {exception!.Message} | {exception.Source} | {exception.StackTrace}");

		Database.Instance.ScannerType = HardwareScannerType.ZXing;
	}

	private void UnregisterMessages()
	{
		StrongReferenceMessenger.Default.Unregister<HardwareScannerReady, string>(this, "ScannerReady");
		StrongReferenceMessenger.Default.Unregister<HardwareScannerInitialisationException, string>(this, "ScannerException");
	}

	public async Task EnableScannerAsync(bool onlyScanQRCodes = false)
	{ 
		// Does nothing when no scanner was found; DisableScannerAsync follows the same rule.
		if (_hardwareScanner != null)
		{
			await _hardwareScanner.EnableScannerAsync(onlyScanQRCodes);
		}
	}

	public async Task DisableScannerAsync()
	{
		if (_hardwareScanner != null)
		{
			await _hardwareScanner.DisableScannerAsync();
		}
	}

	public void Dispose()
	{
		UnregisterMessages();

		if (_hardwareScanner != null)
		{
			_hardwareScanner.Dispose();
			_hardwareScanner = null;
		}
	}

	/// <summary>
	/// Both status properties report false when there is no scanner.
	/// </summary>
	public bool IsScannerWorking => _hardwareScanner?.IsScannerWorking ?? false;

	public bool IsScannerReady => _hardwareScanner?.IsScannerReady ?? false;

	private async Task CheckForHardwareScannerAsync()
	{

		foreach (var (scannerType, className, type) in _hardwareScannerTypes)
		{
			try
			{
				// Throws when the class is absent, and the empty catch then moves on to the next
				// candidate.
				Java.Lang.Class.ForName(className); // only works if className is installed
				_hardwareScanner = Activator.CreateInstance(type) as IHardwareScannerSDK;
				// A false result ends this pass without recording a type, so the clean-up check
				// below decides whether the wrapper is kept.
				if ((_hardwareScanner != null) && (await _hardwareScanner!.InitialiseScannerAsync(_context!)))
				{
					Database.Instance.ScannerType = scannerType;
					break;
				}
			}
			catch (Exception)
			{
			}

			// this happens when a scanner is initialized but we are still waiting for messages
			// (at this point IsScannerReady can still be false but IsScannerWorking is true)
			if ((Database.Instance.ScannerType < _minimumHardwareScannerType) && (_hardwareScanner != null))
			{
				_hardwareScanner.Dispose();
				_hardwareScanner = null;
			}
		}
	}
}
