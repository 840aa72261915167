// Stands in for MAUI's Android-only Microsoft.Maui.MauiApplication (Microsoft.Maui.Core, net10.0-android):
// the Android Application that builds the MauiApp and resolves the app's IApplication.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
	public abstract class MauiApplication : Android.App.Application, IPlatformApplication
	{
		protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership)
		{
			Current = this;
		}

		public static MauiApplication Current { get; private set; }

		public IServiceProvider Services { get; protected set; }

		public IApplication Application { get; protected set; }

		protected abstract MauiApp CreateMauiApp();

		public override void OnCreate()
		{
			Current = this;
			IPlatformApplication.Current = this;

			var mauiApp = CreateMauiApp();
			Services = mauiApp.Services;
			Application = Services.GetRequiredService<IApplication>();

			base.OnCreate();
		}
	}
}
