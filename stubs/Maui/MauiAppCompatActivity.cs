// Stands in for MAUI's Android-only Microsoft.Maui.MauiAppCompatActivity (Microsoft.Maui.Core, net10.0-android):
// creates the app's window when the activity is created, and hands app links (intent data) to the app.
using Android.App;
using Android.Content;
using Android.OS;

namespace Microsoft.Maui
{
	public class MauiAppCompatActivity : Activity
	{
		/// <summary>Set by the device: gives the new window its MauiContext and shows it.</summary>
		public static Action<Activity, IWindow, IMauiContext> WindowCreated;

		public IWindow MauiWindow { get; private set; }

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			var context = new MauiContext(MauiApplication.Current.Services);
			MauiWindow = MauiApplication.Current.Application.CreateWindow(new ActivationState(context));
			WindowCreated?.Invoke(this, MauiWindow, context);

			SendAppLink(Intent);
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);
			SendAppLink(intent);
		}

		/// <summary>As MAUI's default back handler: the window (its pages) first, then the activity.</summary>
		public override void OnBackPressed()
		{
			if (MauiWindow?.BackButtonClicked() != true)
				base.OnBackPressed();
		}

		static void SendAppLink(Intent intent)
		{
			if (intent?.Data is { } data)
				Microsoft.Maui.Controls.Application.Current?.SendOnAppLinkRequestReceived(new System.Uri(data.ToString()));
		}
	}
}
