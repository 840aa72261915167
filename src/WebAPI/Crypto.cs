using System.Security.Cryptography;
using System.Text;

namespace WelveRio.WebAPI;

/// <summary>
/// Password-based encryption of short texts: AES with a key derived by PBKDF2 (SHA-256) from the
/// password and a random salt. The result is Base64 of salt + IV + cipher text.
/// </summary>
public static class Crypto
{
    private const int _SALT_SIZE = 16;
    private const int _IV_SIZE = 16;
    private const int _KEY_SIZE = 32;
    private const int _ITERATIONS = 10000;

    public static string Encrypt(string plainText, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(_SALT_SIZE);
        using var aes = Aes.Create();
        aes.Key = DeriveKey(password, salt);
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? ""), aes.IV);
        return Convert.ToBase64String([.. salt, .. aes.IV, .. cipher]);
    }

    public static string Decrypt(string cipherText, string password)
    {
        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = DeriveKey(password, data[.._SALT_SIZE]);
        var plain = aes.DecryptCbc(data[(_SALT_SIZE + _IV_SIZE)..], data[_SALT_SIZE..(_SALT_SIZE + _IV_SIZE)]);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] DeriveKey(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, _ITERATIONS, HashAlgorithmName.SHA256, _KEY_SIZE);
}
