using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Obdero.Client.Infrastructure.Storage;
using Obdero.Client.Infrastructure.Wrapper;

namespace Obdero.Client.Infrastructure.Services
{
	internal sealed record ObderoInfrastructureOptions(Func<IServiceProvider, string> ApiAddressFactory);

	/// <summary>Base of the ERP API services: builds request URIs from the current address and maps responses to results.</summary>
	internal abstract class ErpApiService
	{
		public const string HttpClientName = "Obdero.ErpApi";
		internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
		internal static readonly HttpRequestOptionsKey<bool> Anonymous = new("Obdero.Anonymous");

		private readonly IHttpClientFactory _httpClientFactory;
		private readonly IServiceProvider _serviceProvider;
		private readonly ObderoInfrastructureOptions _options;

		protected ErpApiService(IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider, ObderoInfrastructureOptions options)
		{
			_httpClientFactory = httpClientFactory;
			_serviceProvider = serviceProvider;
			_options = options;
		}

		protected HttpClient CreateClient() => _httpClientFactory.CreateClient(HttpClientName);

		/// <summary>The route resolved against the ERP address as it is now, or null while no address is set.</summary>
		protected Uri GetRequestUri(string route)
		{
			string address = _options.ApiAddressFactory(_serviceProvider);
			return string.IsNullOrWhiteSpace(address) ? null : new Uri(new Uri(address.TrimEnd('/') + "/"), route);
		}

		/// <summary>Sends body as JSON and reads a T; error statuses give a failed result, transport exceptions propagate.</summary>
		protected async Task<Result<T>> SendAsync<T>(HttpMethod method, string route, object body, CancellationToken ct, bool anonymous = false)
		{
			Uri uri = GetRequestUri(route);
			if (uri == null)
				return Result<T>.Fail(default, ["ERP API address is not configured"]);

			using var request = new HttpRequestMessage(method, uri);
			if (body != null)
				request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
			if (anonymous)
				request.Options.Set(Anonymous, true);

			using HttpResponseMessage response = await CreateClient().SendAsync(request, ct).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
				return Result<T>.Fail(response.StatusCode, await ReadErrorsAsync(response, ct).ConfigureAwait(false));

			T value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
			return Result<T>.Success(value, response.StatusCode);
		}

		private static async Task<IReadOnlyList<string>> ReadErrorsAsync(HttpResponseMessage response, CancellationToken ct)
		{
			try
			{
				ErrorResponse error = await response.Content.ReadFromJsonAsync<ErrorResponse>(JsonOptions, ct).ConfigureAwait(false);
				if (error?.Errors?.Count > 0)
					return error.Errors;
			}
			catch (JsonException)
			{
				// Not an {"errors":[...]} body: fall back to the reason phrase.
			}
			return [response.ReasonPhrase ?? response.StatusCode.ToString()];
		}

		private sealed class ErrorResponse
		{
			public List<string> Errors { get; set; }
		}
	}

	/// <summary>Adds the ERP session's bearer token to every request except the anonymous ones (login).</summary>
	internal sealed class BearerTokenHandler : DelegatingHandler
	{
		private readonly ITokenStorage _tokenStorage;

		public BearerTokenHandler(ITokenStorage tokenStorage) => _tokenStorage = tokenStorage;

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			string token = _tokenStorage.AccessToken;
			if (token != null && !(request.Options.TryGetValue(ErpApiService.Anonymous, out bool anonymous) && anonymous))
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			return base.SendAsync(request, cancellationToken);
		}
	}
}
