namespace Obdero.Client.Infrastructure.Storage
{
	/// <summary>Holds the ERP session token from the last successful login.</summary>
	internal interface ITokenStorage
	{
		/// <summary>The access token, or null when none is held or it has expired.</summary>
		string AccessToken { get; }

		void Store(string accessToken, DateTime? expiresAtUtc);
	}

	internal sealed class InMemoryTokenStorage : ITokenStorage
	{
		private readonly object _lock = new();
		private string _accessToken;
		private DateTime? _expiresAtUtc;

		public string AccessToken
		{
			get
			{
				lock (_lock)
				{
					return _expiresAtUtc <= DateTime.UtcNow ? null : _accessToken;
				}
			}
		}

		public void Store(string accessToken, DateTime? expiresAtUtc)
		{
			lock (_lock)
			{
				_accessToken = accessToken;
				_expiresAtUtc = expiresAtUtc;
			}
		}
	}
}
