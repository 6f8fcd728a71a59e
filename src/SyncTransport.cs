using System.Security.Cryptography;
using System.Text;

namespace Companion;

/// <summary>
/// HTTP-клиенты программы и расшифровка ответов /me, /sync и /notices: тело — base64 от
/// 16 байт IV и AES-256-CBC, ключ — SHA-256 токена.
/// </summary>
public static class SyncTransport
{
    public static HttpClient CreateClient(TimeSpan timeout) => WithUserAgent(new HttpClient { Timeout = timeout });

    public static HttpClient WithUserAgent(HttpClient client)
    {
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Privirex/{Bootstrapper.Current.ToString(3)}");
        return client;
    }

    /// <summary>The JSON text of an encrypted answer, or null when it can't be read with this token.</summary>
    public static string? DecryptResponse(string body, string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            byte[] data = Convert.FromBase64String(body.Trim());
            if (data.Length <= 16) return null;
            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(token));
            aes.IV = data.AsSpan(0, 16).ToArray();
            using var decryptor = aes.CreateDecryptor();
            // Strict UTF-8: a wrong key that happens to leave valid padding still fails here.
            return new UTF8Encoding(false, true).GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
