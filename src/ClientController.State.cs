/*
 * Builds the full JSON snapshot the page renders from, derived each time from controller fields
 * and live capture stats. Sections that do not apply are written as explicit nulls, and PushState
 * compares consecutive serialized snapshots as strings to decide whether to send.
 */
using System.Text.Json.Nodes;

namespace Companion;

public sealed partial class ClientController
{
    /// <summary>Всё, что страница должна показать. Считается из текущих полей — и обработчиками команд, и таймером:
    /// одно место решает про вид, и когда нечего досылать, страница просто не получает ничего нового.</summary>
    private JsonObject BuildState()
    {
        // Live stats while capturing, otherwise the snapshot StopCaptureAsync kept; lastStats is
        // null after a fresh start or sign-out, so stats can be empty here.
        EngineStats? stats = capture.Running ? capture.GetStats() : lastStats;
        string? error = errorKind;
        // A stored errorKind wins; offline is derived only during capture, from the unreachable
        // flag or a failure streak of at least OfflineFailStreak, e.g. a streak of 3 shows offline
        // and 2 does not.
        if (error == null && capture.Running
            && (serverUnreachable || (stats.HasValue && stats.Value.FailStreak >= OfflineFailStreak)))
        {
            error = "offline";
        }
        string[]? playing = capture.Running && stats.HasValue ? stats.Value.Playing : null;

        JsonObject state = new();
        state["view"] = JsonValue.Create(view);
        state["version"] = JsonValue.Create(Bootstrapper.Current.ToString(3));

        JsonObject? account = null;
        if (accountName != null)
        {
            account = new JsonObject();
            account["name"] = JsonValue.Create(accountName);
        }
        state["account"] = account;

        state["characters"] = playing != null
            ? new JsonArray(playing.Select(name => (JsonNode?)JsonValue.Create(name)).ToArray())
            : null;

        JsonObject? pairingNode = null;
        if (view == "pairing" && pairing != null)
        {
            pairingNode = new JsonObject();
            pairingNode["code"] = JsonValue.Create(pairing.Code);
            pairingNode["expiresAt"] = JsonValue.Create(pairingExpiresAt.ToString("O"));
        }
        state["pairing"] = pairingNode;

        JsonObject? running = null;
        if (view is "running" or "stopped")
        {
            running = new JsonObject();
            // since is null in the stopped view, as it only applies while capture runs.
            running["since"] = JsonValue.Create(capture.Running ? runningSince.ToString("O") : null);
            running["sentBytes"] = JsonValue.Create(stats.HasValue ? stats.Value.BytesSent : 0L);
            running["sendErrors"] = JsonValue.Create(stats.HasValue ? stats.Value.SendErrors : 0L);
            // Without stats the queue count falls back to TelemetryUploader.CountSpooled for the
            // current config.
            running["queued"] = JsonValue.Create(stats.HasValue ? stats.Value.Queued : TelemetryUploader.CountSpooled(config));
            // Revision prefers the engine's ClientRev and falls back to bundledRevision, read once
            // on first use and possibly null.
            running["gameRevision"] = JsonValue.Create(stats?.ClientRev ?? bundledRevision.Value);
            running["server"] = JsonValue.Create(capture.Running && stats.HasValue ? stats.Value.Server : null);
            running["unknownServer"] = JsonValue.Create(capture.Running && stats.HasValue && stats.Value.UnknownServer);
        }
        state["running"] = running;

        JsonObject? update = null;
        if (pendingUpdate != null)
        {
            update = new JsonObject();
            update["version"] = JsonValue.Create(pendingUpdate.Version);
            update["notes"] = JsonValue.Create(pendingUpdate.Notes ?? "");
            // progress is null when no download runs; update info still appears after a failed
            // attempt, with error filled in.
            update["progress"] = JsonValue.Create(updateProgress);
            update["error"] = JsonValue.Create(updateError);
        }
        state["update"] = update;

        JsonObject? errorNode = null;
        if (error != null)
        {
            errorNode = new JsonObject();
            errorNode["kind"] = JsonValue.Create(error);
        }
        state["error"] = errorNode;

        JsonObject? npcap = null;
        if (npcapStatus != null)
        {
            npcap = new JsonObject();
            npcap["status"] = JsonValue.Create(npcapStatus);
            npcap["progress"] = JsonValue.Create(npcapProgress);
        }
        state["npcap"] = npcap;

        JsonObject noticesNode = new();
        DateTimeOffset? mutedUntil = notices.MutedUntil;
        noticesNode["mutedUntil"] = JsonValue.Create(mutedUntil.HasValue ? mutedUntil.Value.ToString("O") : null);
        NoticeService.Notice? next = notices.GetNextDue();
        JsonObject? nextNode = null;
        if (next != null && next.Start is DateTimeOffset start)
        {
            nextNode = new JsonObject();
            nextNode["name"] = JsonValue.Create(next.Name);
            nextNode["start"] = JsonValue.Create(start.ToString("O"));
            // lead is the rounded minute gap between the notice's At and its start, e.g. 14.6
            // minutes gives 15; a notice without Start produces no next entry.
            nextNode["lead"] = JsonValue.Create((int)Math.Round((start - next.At).TotalMinutes));
        }
        noticesNode["next"] = nextNode;
        state["notices"] = noticesNode;
        return state;
    }
}
