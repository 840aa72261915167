/*
 * Logs the driver in to the ERP API and saves the returned access token and expiry in the shared
 * ITokenStorage. BearerTokenHandler reads that storage to authorize later ERP calls. The login
 * request itself is flagged anonymous.
 */
using Obdero.Client.Infrastructure.Storage;
using Obdero.Client.Infrastructure.Wrapper;

namespace Obdero.Client.Infrastructure.Services.Authentication
{
	public interface IAuthenticationService
	{
		/// <summary>Logs the driver in to the ERP API; the session token is kept for later calls.</summary>
		Task<IResult> LoginAsync(string loginCode, string loginPin, int applicationId, CancellationToken ct = default);
	}

	internal sealed class AuthenticationService : ErpApiService, IAuthenticationService
	{
		private readonly ITokenStorage _tokenStorage;

		public AuthenticationService(IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider, ObderoInfrastructureOptions options, ITokenStorage tokenStorage)
			: base(httpClientFactory, serviceProvider, options) => _tokenStorage = tokenStorage;

		public async Task<IResult> LoginAsync(string loginCode, string loginPin, int applicationId, CancellationToken ct = default)
		{
			// anonymous: true sets the request option that BearerTokenHandler checks, so a token
			// from an earlier session is not attached to the login.
			Result<LoginResponse> result = await SendAsync<LoginResponse>(HttpMethod.Post, "authentication/login",
				new { loginCode, loginPin, applicationId }, ct, anonymous: true).ConfigureAwait(false);
			// A failed login keeps any earlier token. A success with a null expiry stores a token
			// that InMemoryTokenStorage never treats as expired, because null <= now is false.
			if (result.HasSucceeded)
				_tokenStorage.Store(result.Value?.AccessToken, result.Value?.ExpiresAtUtc);
			// Returned as the plain IResult, so callers see only the status and errors, never the
			// token.
			return result;
		}

		private sealed class LoginResponse
		{
			public string AccessToken { get; set; }
			public DateTime? ExpiresAtUtc { get; set; }
		}
	}
}
