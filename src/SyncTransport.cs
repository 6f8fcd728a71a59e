using System.Security.Cryptography;
using System.Text;

namespace Companion;

/// <summary>
/// HTTP-клиенты программы, скачивание файлов и расшифровка ответов /me, /sync и /notices:
/// тело — base64 от 16 байт IV и AES-256-CBC, ключ — SHA-256 токена.
/// </summary>
public static class SyncTransport
{
    public static HttpClient CreateClient(TimeSpan timeout) => WithUserAgent(new HttpClient { Timeout = timeout });

    public static HttpClient WithUserAgent(HttpClient client)
    {
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Privirex/{Bootstrapper.Current.ToString(3)}");
        return client;
    }

    /// <summary>Downloads url to path; both streams are closed when it returns.</summary>
    public static async Task DownloadToFileAsync(HttpClient client, string url, string path, IProgress<int>? progress, CancellationToken ct)
    {
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
        using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // A missing length header gives 0 and turns progress off; otherwise reports run 0–100,
            // e.g. 40960 of 81920 bytes reports 50.
            long length = response.Content.Headers.ContentLength ?? 0;
            using (Stream stream = await response.Content.ReadAsStreamAsync(ct))
            using (FileStream output = File.Create(path))
            {
                byte[] buf = new byte[81920];
                long done = 0L;
                int read;
                while ((read = await stream.ReadAsync(buf, ct)) > 0)
                {
                    await output.WriteAsync(buf.AsMemory(0, read), ct);
                    done += read;
                    if (length > 0)
                        progress?.Report((int)(done * 100 / length));
                }
            }
        }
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
