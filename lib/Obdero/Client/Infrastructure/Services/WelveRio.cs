using System.Net;
using System.Text;
using Obdero.Client.Infrastructure.Storage;

namespace Obdero.Client.Infrastructure.Services.WelveRio
{
	public interface IWelveRioApiService
	{
		/// <summary>Sends a queued message's stored JSON to its ERP route and returns the raw response.</summary>
		Task<HttpResponseMessage> PostQueuedMessageAsync(string route, string jsonBody, HttpMethod httpMethod, CancellationToken ct = default);
	}

	internal sealed class WelveRioApiService : ErpApiService, IWelveRioApiService
	{
		private readonly ITokenStorage _tokenStorage;

		public WelveRioApiService(IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider, ObderoInfrastructureOptions options, ITokenStorage tokenStorage)
			: base(httpClientFactory, serviceProvider, options) => _tokenStorage = tokenStorage;

		public async Task<HttpResponseMessage> PostQueuedMessageAsync(string route, string jsonBody, HttpMethod httpMethod, CancellationToken ct = default)
		{
			// Without an address or an ERP session (e.g. messages replayed before the ERP login) the server
			// is not called: a 503 keeps the stored message for a later run.
			Uri uri = GetRequestUri(route);
			if (uri == null || _tokenStorage.AccessToken == null)
				return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { ReasonPhrase = "No ERP session" };

			using var request = new HttpRequestMessage(httpMethod, uri);
			if (!string.IsNullOrEmpty(jsonBody))
				request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
			return await CreateClient().SendAsync(request, ct).ConfigureAwait(false);
		}
	}
}
