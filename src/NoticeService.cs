/*
 * Keeps a client-side list of timed notices fetched from the server and decides which to surface.
 * FetchAsync replaces the whole list and records the clock offset between server and local time,
 * and Now applies that offset. GetNextDue picks the nearest upcoming item, and TakeNewNotices
 * hands each recently due item out once by recording its id in a shown map. A mute deadline is
 * persisted to a file so it survives restarts, and while muted only ids with the test prefix are
 * returned.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Companion;

/// <summary>
/// Клиентская ветка центра уведомлений: тянет события /notices с сервера,
/// отдаёт ближайшее предстоящее и ещё не показанные выпавшие.
/// Приглушение хранится в локальном файле и переживает перезапуск.
/// </summary>
public sealed class NoticeService
{
    /// <summary>
    /// Start is null when the server sent no integer start field, and such notices are never chosen
    /// by GetNextDue.
    /// </summary>
    public sealed record Notice(
        string Id,
        DateTimeOffset At,
        string Title,
        string Body,
        string? Icon,
        string Name,
        string Kicker,
        string Kind,
        DateTimeOffset? Start
    );

    private List<Notice> _server = [];
    /// <summary>
    /// Maps a notice id to its At time, so the same id is handed out once until eviction drops it.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _shown = [];
    /// <summary>
    /// Server time minus local UTC, taken at the last fetch that carried a "now" field.
    /// </summary>
    private TimeSpan _offset = TimeSpan.Zero;
    private bool _busy;
    private DateTimeOffset _lastOkUtc = DateTimeOffset.MinValue;
    private DateTimeOffset? _muteUntil = LoadMute();

    private static readonly TimeSpan RefreshStale = TimeSpan.FromMinutes(1); // неудача ⇒ повтор
    private static readonly TimeSpan ShownHorizon = TimeSpan.FromMinutes(3);
    private const string TestPrefix = "test-";
    private static readonly string MuteFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrivirexGG",
        "notices-mute.txt"
    );

    /// <summary>
    /// True once more than a minute has passed since _lastOkUtc and no fetch is running; MinValue
    /// makes it true from the start.
    /// </summary>
    public bool RefreshDue => !_busy && DateTimeOffset.UtcNow - _lastOkUtc > RefreshStale;

    /// <summary>
    /// An expired deadline reads as null without clearing the field or the file.
    /// </summary>
    public DateTimeOffset? MutedUntil =>
        _muteUntil is { } m && m > DateTimeOffset.UtcNow ? m : null;

    public DateTimeOffset Now => DateTimeOffset.UtcNow + _offset;

    public void Mute(TimeSpan span) => SaveMute(_muteUntil = DateTimeOffset.UtcNow + span);

    public void Unmute() => SaveMute(_muteUntil = null);

    private static DateTimeOffset? LoadMute()
    {
        try
        {
            // A missing, unparseable or already expired stored value all give null.
            return File.Exists(MuteFile)
                   && DateTimeOffset.TryParse(File.ReadAllText(MuteFile).Trim(), out var until)
                   && until > DateTimeOffset.UtcNow
                ? until
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void SaveMute(DateTimeOffset? until)
    {
        try
        {
            if (!until.HasValue)
            {
                // Unmuting removes the file instead of writing an empty value.
                File.Delete(MuteFile);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MuteFile)!);
                // Round-trip format "O", which LoadMute parses back with DateTimeOffset.TryParse.
                File.WriteAllText(MuteFile, until.Value.ToString("O"));
            }
        }
        catch (Exception)
        {
        }
    }

    public Notice? GetNextDue()
    {
        var now = Now;
        // Test-prefixed ids never count here, even though they bypass the mute in TakeNewNotices.
        return _server
            .Where(n =>
                n.At >= now
                && n.Start is not null
                && !n.Id.StartsWith(TestPrefix, StringComparison.Ordinal)
            )
            .OrderBy(n => n.At)
            .FirstOrDefault();
    }

    /// <summary>Забирает выпавшие и ещё не показанные события.</summary>
    public List<Notice> TakeNewNotices()
    {
        var now = Now;
        // Мут: у не-тестовых выпавшее отмечается показанным, но на глаза не попадает.
        var muted = MutedUntil.HasValue;
        var show = new List<Notice>();
        foreach (var n in _server)
        {
            // Due window: with At at 10:00, a check at 10:02 takes it, but a first check at 10:04
            // skips it for good since it is over three minutes old.
            if (n.At > now || now - n.At > ShownHorizon || _shown.ContainsKey(n.Id)) continue;
            // Marked as shown even when muted, so it does not pop up after the mute ends.
            _shown[n.Id] = n.At;
            if (!muted || n.Id.StartsWith(TestPrefix, StringComparison.Ordinal)) show.Add(n);
        }
        EvictShown(now);
        return show;
    }

    public void Reset()
    {
        _server = [];
        _shown.Clear();
        _lastOkUtc = DateTimeOffset.MinValue;
    }

    private void EvictShown(DateTimeOffset now)
    {
        // Drops ids whose At is over six hours before now; they are far outside the three-minute
        // window anyway.
        foreach (var k in _shown.Where(kv => now - kv.Value > TimeSpan.FromHours(6))
                                .Select(kv => kv.Key)
                                .ToList())
            _shown.Remove(k);
    }

    public async Task FetchAsync(HttpClient http, string api, string token)
    {
        // A second call while one is in flight returns at once without fetching.
        if (_busy) return;
        _busy = true;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, api + "/notices");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await http.SendAsync(req);
            // A failed status or a null decrypted body returns early, leaving the old list and
            // _lastOkUtc unchanged.
            if (!resp.IsSuccessStatusCode) return;
            var body = SyncTransport.DecryptResponse(await resp.Content.ReadAsStringAsync(), token);
            if (body is null) return;
            using var doc = JsonDocument.Parse(body);
            // Часы сервера: уведомления не верят своему «сейчас».
            if (doc.RootElement.TryGetProperty("now", out var serverNow)
                && serverNow.TryGetInt64(out var serverSeconds))
                _offset = DateTimeOffset.FromUnixTimeSeconds(serverSeconds) - DateTimeOffset.UtcNow;
            var list = new List<Notice>();
            if (doc.RootElement.TryGetProperty("notices", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
                foreach (var o in arr.EnumerateArray())
                {
                    var id = o.TryGetProperty("id", out var i) ? i.GetString() : null;
                    var title = o.TryGetProperty("title", out var t) ? t.GetString() : null;
                    // Items lacking a string id, a string title or an integer "at" are dropped
                    // silently.
                    if (id is not null && title is not null
                        && o.TryGetProperty("at", out var a) && a.TryGetInt64(out var ts))
                        list.Add(
                            new Notice(
                                id,
                                DateTimeOffset.FromUnixTimeSeconds(ts),
                                title,
                                Str(o, "body") ?? "",
                                Str(o, "icon"),
                                Str(o, "name") ?? title,
                                Str(o, "kicker") ?? "Напоминание",
                                Str(o, "kind") ?? "event",
                                o.TryGetProperty("start", out var start) && start.TryGetInt64(out var startSeconds)
                                    ? DateTimeOffset.FromUnixTimeSeconds(startSeconds)
                                    : null
                            )
                        );
                }
            // Replaced wholesale, so notices missing from the latest response disappear.
            _server = list;
            _lastOkUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception)
        {
            // With RefreshStale at one minute this equals UtcNow, so RefreshDue turns true again
            // about a minute later.
            _lastOkUtc = DateTimeOffset.UtcNow - RefreshStale + TimeSpan.FromMinutes(1); // неудача ⇒ опрос через минуту
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Returns null for a missing key and for any non-string value such as a number or JSON null.
    /// </summary>
    private static string? Str(
        JsonElement o,
        string key
    ) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
