/*
 * Registers the app's services, pages, view models, a named HttpClient and the Obdero
 * infrastructure in the MAUI dependency-injection container, then returns the builder for
 * chaining. Services that share state are singletons, so every consumer gets the same object.
 * Pages, view models and the hardware scanner are transient, so each resolution builds a new one.
 * Both server addresses are read from Database.Instance only when they are used, not while
 * registering.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using WelveRio.Misc;
using WelveRio.MessageQueue;
using WelveRio.SQLiteEx;
using WelveRio.ViewModels;
using WelveRio.Views;
using Obdero.Client.Infrastructure.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace WelveRio
{
    public static class Startup
    {
        public static MauiAppBuilder ConfigureServices(this MauiAppBuilder mauiAppBuilder)
        {
            #region Services
            mauiAppBuilder.Services.AddSingleton<IDevice, MauiDevice>();
            // Transient, so each page that asks for a scanner gets its own instance.
            mauiAppBuilder.Services.AddTransient<IHardwareScanner, HardwareScanner>();
            mauiAppBuilder.Services.AddSingleton<IImageHandler, ImageHandler>(); // one image handler for all pages

            mauiAppBuilder.Services.AddSingleton<IServices, PlatformService>();

            // Each singleton is created once, on first resolution, not here.
            mauiAppBuilder.Services.AddSingleton<AllocatedJobUpdater>();
            mauiAppBuilder.Services.AddSingleton<DataAccess>();
            mauiAppBuilder.Services.AddSingleton<Database>();
            mauiAppBuilder.Services.AddSingleton<DespatchMessagesUpdater>();
            mauiAppBuilder.Services.AddSingleton<DisplayQueue>();
            mauiAppBuilder.Services.AddSingleton<GpsUpdater>();
            mauiAppBuilder.Services.AddSingleton<HttpMessagePump>();
            mauiAppBuilder.Services.AddSingleton<JobActionController>();

            mauiAppBuilder.Services.AddSingleton<RestMessageQueue>();
            mauiAppBuilder.Services.AddSingleton<RestService>();

            // Resolving this singleton runs its constructor, which also sets the static
            // DroidPushNotifications.Instance.
            mauiAppBuilder.Services.AddSingleton<DroidPushNotifications>();
            #endregion Services

            #region Views / Pages
            mauiAppBuilder.Services.AddTransient<AppFlyoutPage>();
            mauiAppBuilder.Services.AddTransient<AboutPage>();
            mauiAppBuilder.Services.AddTransient<AllocatedJobsPage>();
            mauiAppBuilder.Services.AddTransient<ConnoteSearchPage>();
            mauiAppBuilder.Services.AddTransient<CurrentLocationMapPage>();
            mauiAppBuilder.Services.AddTransient<DriverMessagesPage>();
            mauiAppBuilder.Services.AddTransient<FleetSelectionPage>();
            mauiAppBuilder.Services.AddTransient<JobActionMenuPage>();
            mauiAppBuilder.Services.AddTransient<JobDetailLinesPage>();
            mauiAppBuilder.Services.AddTransient<JobPage>();
            mauiAppBuilder.Services.AddTransient<LocalArrivedScanPage>();
            mauiAppBuilder.Services.AddTransient<LoginPage>();
            mauiAppBuilder.Services.AddTransient<MyLinehaulPage>();
            mauiAppBuilder.Services.AddTransient<ReportIssuePage>();
            mauiAppBuilder.Services.AddTransient<RunsheetScanPage>();
            mauiAppBuilder.Services.AddTransient<ScanBarcodePage>();
            mauiAppBuilder.Services.AddTransient<TabbedAllocatedJobsPage>();
            #endregion Views / Pages

            #region ViewModels
            mauiAppBuilder.Services.AddTransient<AboutPageViewModel>();
            mauiAppBuilder.Services.AddTransient<AllocatedJobsViewModel>();
            mauiAppBuilder.Services.AddTransient<FleetSelectionPageViewModel>();
            mauiAppBuilder.Services.AddTransient<JobPageViewModel>();
            mauiAppBuilder.Services.AddTransient<LoginPageViewModel>();
            mauiAppBuilder.Services.AddTransient<MyLinehaulViewModel>();
            mauiAppBuilder.Services.AddTransient<ReportIssuePageViewModel>();
            #endregion ViewModels

            #region Config/Logging
            // Register HttpClient globally.
            mauiAppBuilder.Services.AddHttpClient("DeviceApi", (serviceProvider, httpClient) => {
                // 10 * 1024 * 1024 = 10,485,760 bytes. A response body larger than this fails
                // while it is being buffered.
                httpClient.MaxResponseContentBufferSize = 10 * 1024 * 1024; // allow for large download of allocated jobs
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // This runs each time a "DeviceApi" client is created, so changes to BaseUrl apply
                // to later clients. A null or relative URL makes the Uri constructor throw.
                httpClient.BaseAddress = new Uri(Database.Instance.BaseUrl);
            });

            // Register Obdero infrastructure globally
            mauiAppBuilder.Services.AddObderoInfrastructure(configure => {
				// The address comes from a delegate, so ErpUrl is read when the infrastructure
				// calls it, not at registration.
				configure.WithApiAddress(serviceProvider => Database.Instance.ErpUrl);
				configure.UsingInMemoryStorage();
			});
			#endregion Config/Logging

			// The same builder is returned so that further configuration calls can follow this
			// one.
			return mauiAppBuilder;
        }
    }
}
