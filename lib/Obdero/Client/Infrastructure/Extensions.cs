using Microsoft.Extensions.DependencyInjection;
using Obdero.Client.Infrastructure.Services;
using Obdero.Client.Infrastructure.Services.Api.Devices;
using Obdero.Client.Infrastructure.Services.Api.DriverCustomPhotoRequiements;
using Obdero.Client.Infrastructure.Services.Api.LinehaulManifests;
using Obdero.Client.Infrastructure.Services.Authentication;
using Obdero.Client.Infrastructure.Services.WelveRio;
using Obdero.Client.Infrastructure.Storage;

namespace Obdero.Client.Infrastructure.Extensions
{
	public static class ObderoInfrastructureServiceCollectionExtensions
	{
		/// <summary>
		/// Registers the ERP API services. They are transient and resolve from the root provider or a scope;
		/// the API address is asked for on every request, never at registration or construction.
		/// </summary>
		public static IServiceCollection AddObderoInfrastructure(this IServiceCollection services, Action<ObderoInfrastructureBuilder> configure)
		{
			var builder = new ObderoInfrastructureBuilder();
			configure(builder);
			if (builder.ApiAddressFactory == null)
				throw new InvalidOperationException($"Call {nameof(ObderoInfrastructureBuilder.WithApiAddress)} to give the ERP API address.");
			if (!builder.InMemoryStorage)
				throw new InvalidOperationException($"Call {nameof(ObderoInfrastructureBuilder.UsingInMemoryStorage)} to choose where the ERP session is kept.");

			services.AddSingleton(new ObderoInfrastructureOptions(builder.ApiAddressFactory));
			services.AddSingleton<ITokenStorage, InMemoryTokenStorage>();
			services.AddTransient<BearerTokenHandler>();
			services.AddHttpClient(ErpApiService.HttpClientName).AddHttpMessageHandler<BearerTokenHandler>();

			services.AddTransient<IAuthenticationService, AuthenticationService>();
			services.AddTransient<ILinehaulManifestService, LinehaulManifestService>();
			services.AddTransient<IDeviceService, DeviceService>();
			services.AddTransient<ICustomPhotoRequirementService, CustomPhotoRequirementService>();
			services.AddTransient<IWelveRioApiService, WelveRioApiService>();
			return services;
		}
	}

	public sealed class ObderoInfrastructureBuilder
	{
		internal Func<IServiceProvider, string> ApiAddressFactory { get; private set; }
		internal bool InMemoryStorage { get; private set; }

		/// <summary>The ERP API base address; the delegate is evaluated for each request.</summary>
		public ObderoInfrastructureBuilder WithApiAddress(Func<IServiceProvider, string> apiAddressFactory)
		{
			ApiAddressFactory = apiAddressFactory;
			return this;
		}

		/// <summary>Keeps the ERP session in memory only (lost when the process ends).</summary>
		public ObderoInfrastructureBuilder UsingInMemoryStorage()
		{
			InMemoryStorage = true;
			return this;
		}
	}
}
