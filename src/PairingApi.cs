/*
 * Pairing takes two calls. RequestPairingAsync posts the host name and machine id to apiBase/pair
 * and returns the request id, the code to show, the site page where the user confirms it, its
 * lifetime and the poll interval. WaitForApprovalAsync then polls apiBase/pair/{id} with that
 * record until a final status or the local deadline. Only an approved result carries a token. A
 * non-success HTTP status, malformed JSON or cancellation reaches the caller as an exception.
 */
using System.Text;
using System.Text.Json;
using Privirex;

namespace Companion;

/// <summary>
/// Вход привязкой: сервер выдаёт код, пользователь подтверждает его на сайте, программа
/// опрашивает заявку, пока её не одобрят, не отклонят или она не протухнет.
/// </summary>
public sealed class PairingApi
{
    /// <summary>
    /// ExpiresIn and Interval are in seconds.
    /// </summary>
    public sealed record PairingStart(string Id, string Code, string VerificationUrl, int ExpiresIn, int Interval);

    /// <summary>
    /// Status is the server's final status, or "expired" when the local deadline passed first.
    /// Token is set only when Approved is true.
    /// </summary>
    public sealed record PollResult(bool Approved, string Status, string? Token);

    private readonly HttpClient http;
    private readonly string apiBase;
    private readonly string siteBase;

    public PairingApi(HttpClient http, string apiBase, string siteBase)
    {
        this.http = http;
        this.apiBase = apiBase;
        this.siteBase = siteBase;
    }

    public async Task<PairingStart> RequestPairingAsync(Config config, CancellationToken ct)
    {
        string body = JsonSerializer.Serialize(new Dictionary<string, string> { ["host"] = config.Hostname, ["machine"] = config.MachineId });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(apiBase + "/pair", content, ct);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        JsonElement root = json.RootElement;
        return new PairingStart(
            root.GetProperty("id").GetString()!,
            root.GetProperty("code").GetString()!,
            siteBase + "/pair",
            root.GetProperty("expires_in").GetInt32(),
            root.TryGetProperty("interval", out var interval) ? interval.GetInt32() : 5);
    }

    /// <summary>
    /// Polls until the request is approved, denied or expired; past ExpiresIn it counts as expired.
    /// </summary>
    public async Task<PollResult> WaitForApprovalAsync(PairingStart start, CancellationToken ct)
    {
        // The deadline counts from when waiting starts, not from when the server issued the code.
        DateTime deadline = DateTime.UtcNow.AddSeconds(start.ExpiresIn);
        while (true)
        {
            // The wait comes before each poll, so the first request goes out one interval after
            // the call. An interval of 0 or less is raised to 1 second.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, start.Interval)), ct);
            using var response = await http.GetAsync(apiBase + "/pair/" + Uri.EscapeDataString(start.Id), ct);
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            string? status = json.RootElement.GetProperty("status").GetString();
            if (status == "approved")
                return new PollResult(true, status, json.RootElement.GetProperty("token").GetString());
            if (status is "denied" or "expired")
                return new PollResult(false, status, null);
            // The deadline is checked after the poll, so an approval that arrives on the last poll
            // still wins. For example, ExpiresIn 300 and Interval 5 give about 60 polls. Any other
            // status, such as a pending one, keeps the loop going.
            if (DateTime.UtcNow >= deadline)
                return new PollResult(false, "expired", null);
        }
    }
}
