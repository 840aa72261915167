// Stands in for the Urovo scanner SDK (Android.Device.ScanManager, Android.Device.Scanner.Configuration): while
// the scanner is open, a scan from the phone's trigger (StandIn.Phone.Scan) is broadcast as
// android.intent.ACTION_DECODE_DATA with the code in the extra "barcode_string".
namespace Android.Device
{
	public class ScanManager : Java.Lang.Object
	{
		static readonly Dictionary<int, int> _properties = new();
		static readonly List<ScanManager> _open = new();

		public bool OpenScanner()
		{
			lock (_open)
			{
				if (!_open.Contains(this))
					_open.Add(this);
			}
			return true;
		}

		public bool CloseScanner()
		{
			lock (_open)
				_open.Remove(this);
			return true;
		}

		/// <summary>Symbologies; the stand-in's scanner reads every code it is given.</summary>
		public void EnableAllSymbologies(bool enable) { }

		public void EnableSymbology(Android.Device.Scanner.Configuration.Symbology symbology, bool enable) { }

		public void GetPropertyInts(int[] ids, int[] values)
		{
			lock (_properties)
			{
				for (var i = 0; i < ids.Length; i++)
					values[i] = _properties.GetValueOrDefault(ids[i]);
			}
		}

		public int SetPropertyInts(int[] ids, int[] values)
		{
			lock (_properties)
			{
				for (var i = 0; i < ids.Length; i++)
					_properties[ids[i]] = values[i];
			}
			return 0;
		}

		protected override void Dispose(bool disposing)
		{
			CloseScanner();
			base.Dispose(disposing);
		}

		internal static bool Deliver(string code)
		{
			lock (_open)
			{
				if (_open.Count == 0)
					return false;
			}
			Android.App.Application.Context.SendBroadcast(new Android.Content.Intent("android.intent.ACTION_DECODE_DATA").PutExtra("barcode_string", code));
			return true;
		}
	}
}

namespace Android.Device.Scanner.Configuration
{
	public sealed class Symbology : Java.Lang.Object
	{
		Symbology() { }

		public static Symbology Qrcode { get; } = new();
	}
}
