// Stands in for the phone itself: which scanner SDK it carries, its network, its scan trigger, and what it shows.
// The device program (stubs/Device) sets the state, pulls the trigger and prints the reports.
namespace StandIn
{
	public static class Phone
	{
		/// <summary>"none" | "honeywell" | "zebra" | "urovo": the scanner SDK present on the phone.</summary>
		public static string Scanner = "none";

		public static bool NetworkOn = true;

		/// <summary>One line for every thing the phone shows or does (notifications, toasts, sounds, errors...).</summary>
		public static event Action<string> Report;

		public static void Say(string text) => Report?.Invoke(text);

		/// <summary>Delivers a scanned code the way the configured SDK does; false when nothing took it.</summary>
		public static bool Scan(string code) => Scanner switch
		{
			"honeywell" => Honeywell.AIDC.CrossPlatform.BarcodeReader.Deliver(code),
			"zebra" => Symbol.XamarinEMDK.Barcode.Scanner.Deliver(code),
			"urovo" => Android.Device.ScanManager.Deliver(code),
			_ => false,
		};
	}
}
