// Stands in for BarcodeScanning.Native.Maui (namespace BarcodeScanning): the camera scanner view. The device's
// camera "sees" a code through Detect, which raises OnDetectionFinished while the camera is on and not paused.
namespace BarcodeScanning
{
	public static class Extensions
	{
		public static MauiAppBuilder UseBarcodeScanning(this MauiAppBuilder builder) => builder;
	}

	[Flags]
	public enum BarcodeFormats
	{
		None = 0,
		Code128 = 1,
		Code39 = 2,
		Code93 = 4,
		Codabar = 8,
		EAN13 = 16,
		EAN8 = 32,
		Itf = 64,
		UPCA = 128,
		UPCE = 256,
		QRCode = 512,
		GS1DataBar = 1024,
	}

	public enum CaptureQuality
	{
		Low,
		Medium,
		High,
		Highest,
	}

	public class BarcodeResult
	{
		public string DisplayValue { get; set; }
	}

	public class OnDetectionFinishedEventArg : EventArgs
	{
		public BarcodeResult[] BarcodeResults { get; set; }
	}

	public class CameraView : View
	{
		public event EventHandler<OnDetectionFinishedEventArg> OnDetectionFinished;

		public BarcodeFormats BarcodeSymbologies { get; set; }

		public bool AimMode { get; set; }

		public CaptureQuality CaptureQuality { get; set; }

		public int PoolingInterval { get; set; }

		public bool VibrationOnDetected { get; set; }

		public bool CameraEnabled { get; set; }

		public bool PauseScanning { get; set; }

		/// <summary>The camera sees a code.</summary>
		public void Detect(string code)
		{
			if (CameraEnabled && !PauseScanning)
				OnDetectionFinished?.Invoke(this, new OnDetectionFinishedEventArg { BarcodeResults = [new BarcodeResult { DisplayValue = code }] });
		}
	}
}
