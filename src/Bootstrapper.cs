using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Companion;

/// <summary>
/// Самообновление: читает ленту обновлений на сайте, скачивает новую версию, сверяет её
/// SHA-256, ставит на место запущенной программы и перезапускает её.
/// </summary>
public sealed class Bootstrapper
{
    private const string FeedUrl = "https://privirex.example/update.json";

    // Проверочный сценарий: адрес ленты обновлений вместо сайта
    public const string FeedVariable = "PRIVIREX_UPDATE_FEED";

    public sealed record UpdateInfo(string Version, string? Notes, string Url, string Sha256);

    /// <summary>Версия запущенной программы.</summary>
    public static Version Current { get; } = typeof(Bootstrapper).Assembly.GetName().Version!;

    private readonly HttpClient http;

    public Bootstrapper(HttpClient http) => this.http = http;

    /// <summary>The feed's offer, or null when it names no version or file.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct)
    {
        string feed = Environment.GetEnvironmentVariable(FeedVariable) is { Length: > 0 } url ? url : FeedUrl;
        using var json = JsonDocument.Parse(await http.GetStringAsync(feed, ct));
        JsonElement root = json.RootElement;
        string? Read(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        string? version = Read("version"), file = Read("url"), sha256 = Read("sha256");
        if (version == null || file == null || sha256 == null) return null;
        return new UpdateInfo(version, Read("notes"), file, sha256);
    }

    public static bool IsNewer(UpdateInfo update) =>
        System.Version.TryParse(update.Version, out var version) && version > new Version(Current.Major, Current.Minor, Math.Max(Current.Build, 0));

    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<int> progress, CancellationToken ct)
    {
        string path = Path.Combine(Path.GetTempPath(), "privirex-" + update.Version + ".exe");
        await SyncTransport.DownloadToFileAsync(http, update.Url, path, progress, ct);
        string actual;
        using (FileStream file = File.OpenRead(path))
        using (var sha = SHA256.Create())
            actual = Convert.ToHexString(sha.ComputeHash(file));
        if (!string.Equals(actual, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException("файл обновления повреждён — скачай новую версию с сайта");
        }
        return path;
    }

    /// <summary>
    /// Ставит скачанный файл на место программы (старый остаётся рядом, .old) и запускает новую версию.
    /// </summary>
    public static void ApplyAndRestart(string path)
    {
        string exe = Application.ExecutablePath;
        string old = exe + ".old";
        if (File.Exists(old)) File.Delete(old);
        File.Move(exe, old);
        try
        {
            File.Move(path, exe);
        }
        catch (Exception)
        {
            File.Move(old, exe);
            throw;
        }
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
        Application.Exit();
    }
}
