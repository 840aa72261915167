// Stands in for the carrier's server: builds the setup link the app's About page reads.
using System.Security.Cryptography;
using System.Text;

namespace WelveRio.Server;

public static class SetupLink
{
	private static readonly byte[] _key = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
	private static readonly byte[] _iv = { 0x08, 0x07, 0x06, 0x05, 0x04, 0x03, 0x02, 0x01 };

	/// <summary>Base64 of DES-CBC-PKCS7("{baseUrl}#{clientSecret}"): what a setup QR code holds.</summary>
	public static string Payload(string baseUrl, string clientSecret)
	{
		using var des = DES.Create();
		des.Key = _key;
		return Convert.ToBase64String(des.EncryptCbc(Encoding.ASCII.GetBytes(baseUrl + "#" + clientSecret), _iv, PaddingMode.PKCS7));
	}

	/// <summary>The deep link; the payload is not URL-encoded (the app Base64-decodes the path as it stands).</summary>
	public static string Link(string payload) => "welverio://setup/" + payload;
}
