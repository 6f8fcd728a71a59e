/*
 * Handles the controller's server traffic: update checks, account lookup, world and opcode sync,
 * sign-out and revocation. Requests carry the stored token as a bearer header, and successful
 * bodies go through SyncTransport.DecryptResponse before JSON parsing, with a null result treated
 * as failure. Exceptions are swallowed here, so callers see only a FetchResult or fields left as
 * they were.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Companion;

public sealed partial class ClientController
{
    /// <summary>
    /// Unauthorized is kept apart from Failed so that only an explicit 401 leads to revocation,
    /// never a network error or an unreadable body.
    /// </summary>
    private enum FetchResult
    {
        Success,
        Unauthorized,
        Failed
    }

    private async Task CheckUpdateAsync()
    {
        // Stamped before the request, so a failed check still waits the full interval before Tick
        // tries again.
        lastUpdateCheck = DateTimeOffset.UtcNow;
        try
        {
            var update = await new Bootstrapper(DownloadHttp).CheckAsync(default);
            // An update is offered only if it is newer, is not the version dismissed with "later",
            // and no download is under way.
            if (update != null && Bootstrapper.IsNewer(update) && update.Version != dismissedUpdateVersion && updateProgress == null)
            {
                pendingUpdate = update;
                PushState(false);
            }
        }
        catch (Exception) { /* проверка не удалась — без шума */ }
    }

    private async Task SyncServersAsync()
    {
        // Reset first, so if the request fails or the reply has no allow list, the allowed set
        // stays empty instead of carrying over an earlier sync.
        config.AllowedOpcodes = new HashSet<ushort>();

        try
        {
            int? revision = RevisionReader.ReadRevision();
            // The locally read game revision is sent as a query when known, e.g. revision 412
            // gives /sync?rev=412; with none the query is left off.
            HttpRequestMessage request = new(HttpMethod.Get, ApiBase() + "/sync" + (revision is int rev ? $"?rev={rev}" : ""));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);

            try
            {
                HttpResponseMessage response = await ApiHttp.SendAsync(request);

                try
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return;
                    }

                    var body = await response.Content.ReadAsStringAsync();
                    // A null here abandons the sync, leaving worlds unchanged and the allowed set
                    // empty.
                    var raw = SyncTransport.DecryptResponse(body, config.Token);
                    if (raw == null)
                    {
                        return;
                    }

                    using var json = JsonDocument.Parse(raw);
                    if (json.RootElement.TryGetProperty("servers", out var servers))
                    {
                        var worlds = TelemetryUploader.ParseWorlds(servers);
                        if (worlds != null)
                        {
                            // Worlds are replaced only when parsing succeeds; a null keeps the
                            // previous list.
                            config.Worlds = worlds;
                        }
                    }

                    if (json.RootElement.TryGetProperty("allow", out var allow))
                    {
                        // The allow list replaces the set outright, while the block list below is
                        // merged into the existing blocked set, so blocked codes accumulate and
                        // are never removed here.
                        config.AllowedOpcodes = TelemetryUploader.ParseOpcodeSet(allow);
                    }

                    if (json.RootElement.TryGetProperty("block", out var block))
                    {
                        var blocked = TelemetryUploader.ParseOpcodeSet(block);
                        if (blocked != null && blocked.Count > 0)
                        {
                            foreach (ushort code in blocked)
                            {
                                _ = config.BlockedOpcodeSet.Add(code);
                            }
                        }
                    }
                }
                finally
                {
                    response.Dispose();
                }
            }
            finally
            {
                request.Dispose();
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task StopRunAsync()
    {
        await StopCaptureAsync();
        view = "stopped";
        PushState(false);
    }

    private async Task StopCaptureAsync()
    {
        if (!capture.Running)
        {
            return;
        }

        // Stats are snapshotted before stopping so the stopped view can still show the session's
        // totals.
        lastStats = capture.GetStats();
        serverUnreachable = false;
        await capture.StopAsync();
    }

    private async Task CheckRevokedAsync()
    {
        if (await FetchAccountAsync() == FetchResult.Unauthorized)
        {
            await RevokeAsync();
        }
        PushState(false);
    }

    private async Task RevokeAsync()
    {
        // errorKind is set before the first await, so overlapping calls from Tick and
        // CheckRevokedAsync run the teardown only once.
        if (errorKind == "revoked")
        {
            return;
        }

        errorKind = "revoked";
        await StopCaptureAsync();
        ForgetToken();
        view = "signin";
        PushState(false);
    }

    private async Task<FetchResult> FetchAccountAsync()
    {
        try
        {
            HttpRequestMessage request = new(HttpMethod.Get, ApiBase() + "/me");

            try
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
                HttpResponseMessage response = await ApiHttp.SendAsync(request);

                try
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return FetchResult.Unauthorized;
                    }
                    else if (!response.IsSuccessStatusCode)
                    {
                        return FetchResult.Failed;
                    }

                    var body = await response.Content.ReadAsStringAsync();
                    var raw = SyncTransport.DecryptResponse(body, config.Token);
                    if (raw == null)
                    {
                        return FetchResult.Failed;
                    }

                    using var json = JsonDocument.Parse(raw);
                    // accountName becomes user.name, or null when user is missing, is not an
                    // object, or has no name, and the fetch still counts as Success; a non-string
                    // name throws and ends as Failed.
                    accountName = json.RootElement.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object
                        && user.TryGetProperty("name", out var name) ? name.GetString() : null;
                    return FetchResult.Success;
                }
                finally
                {
                    response.Dispose();
                }
            }
            finally
            {
                request.Dispose();
            }
        }
        catch (Exception)
        {
        }

        return FetchResult.Failed;
    }

    private void ForgetToken()
    {
        notices.Reset();
        config.Token = null;
        config.Save(configPath);
        accountName = null;
    }

    private async Task SignOutAsync()
    {
        // busy also blocks sign-in and refresh while this runs; without a token there is nothing
        // to sign out.
        if (busy || !HasToken)
        {
            return;
        }

        busy = true;

        try
        {
            await StopCaptureAsync();

            try
            {
                // The DELETE's status is ignored and any exception swallowed, so the local
                // sign-out below happens regardless.
                HttpRequestMessage request = new(HttpMethod.Delete, ApiBase() + "/me");

                try
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
                    HttpResponseMessage response = await ApiHttp.SendAsync(request);
                    response.Dispose();
                }
                finally
                {
                    request.Dispose();
                }
            }
            catch (Exception) { /* сервер недоступен — локально всё равно выходим */ }

            ForgetToken();
            lastStats = null;
            // Unlike RevokeAsync, errorKind is cleared, so the sign-in page shows no error after a
            // voluntary sign-out.
            errorKind = null;
            view = "signin";
        }
        finally
        {
            busy = false;
            PushState(false);
        }
    }
}
