using System.Runtime.InteropServices;

namespace Companion;

/// Всё приложение (то есть логика) без окна: один класс, чтобы форма просто
/// передавала сюда команды из страницы и получала обратно одно состояние.
public sealed partial class ClientController : IAsyncDisposable
{
    /// <summary>
    /// Checked from Tick against lastUpdateCheck, which starts at its default value, so the first
    /// tick always checks.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Downloads get their own client with a 10 second timeout; update checks and the Npcap
    /// installer both go through it.
    /// </summary>
    private static readonly HttpClient DownloadHttp = SyncTransport.WithUserAgent(new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10),
    });

    /// <summary>
    /// API client for pairing, /me, /sync, notices and sign-out.
    /// </summary>
    private static readonly HttpClient ApiHttp = SyncTransport.CreateClient(TimeSpan.FromSeconds(10));

    /// <summary>Варианты молчания объявлений, в минутах.</summary>
    public static readonly int[] MuteOptionsMinutes = { 30, 60, 120, 300, 1440 };

    /// <summary>Сайт в браузер: API-адрес ingest.* отрезается до собственного домена.</summary>
    private const string DefaultSite = "https://privirex.example";

    /// <summary>Если ApiBase нет ни в каком конфиге — ходим сюда.</summary>
    private const string DefaultApiBase = "https://ingest.privirex.example";
    private const string NpcapDownloadUrl = "https://npcap.com/#download";

    // Доступность сервера: столько неудач подряд — и страница показывает «offline».
    private const int OfflineFailStreak = 3;

    private readonly string configPath;
    /// <summary>
    /// One capture session for the whole lifetime of the controller; Start and StopAsync are called
    /// on this same instance again and again.
    /// </summary>
    private readonly CaptureSession capture = new();
    private Privirex.Config config;
    private string view = "signin"; // вид приложения — его собирает BuildState(), и страница отрисовывается по нему целиком
    private string? accountName;    // имя аккаунта; null — ещё не знаем
    /// <summary>
    /// Set by handlers and kept until the next sign-in or refresh clears it. BuildState adds
    /// "offline" on its own only while capture runs and this is null.
    /// </summary>
    private string? errorKind;      // беда для страницы: offline / denied / expired / revoked / npcap
    /// <summary>
    /// Cleared when a batch is accepted or capture stops.
    /// </summary>
    private bool serverUnreachable; // /me не ответил, но токен на месте: держим последний показ и молчаливо ждём связь
    /// <summary>
    /// Guards RefreshStatusAsync and SignOutAsync against running twice. SignInAsync also refuses
    /// while it is set.
    /// </summary>
    private bool busy;              // ждём ответ сервера на вход/выход: такую кнопку ещё раз не жмут
    private DateTimeOffset runningSince;    // когда стрим запустился
    private EngineStats? lastStats;         // последняя статистика: когда стрим встал — помним, что там было
    private PairingApi.PairingStart? pairing; // текущая заявка в браузере: показываем код
    private DateTimeOffset pairingExpiresAt;  // когда она протухнет
    private CancellationTokenSource? pairingCts; // отменяет опрос заявки
    private Bootstrapper.UpdateInfo? pendingUpdate; // найденное обновление; null — предлагать нечего
    private int? updateProgress;    // доля скачивания обновления
    private string? updateError;    // беда при обновлении; null — обновляемся штатно или обходимся без обновления
    private string? dismissedUpdateVersion; // версия, от которой отказались «позже»
    private DateTimeOffset lastUpdateCheck; // когда проверили в прошлый раз
    private string? npcapStatus;    // состояние Npcap: downloading / ready / installing / failed
    private int? npcapProgress;     // доля скачивания установщика Npcap
    private string? npcapInstallerPath; // готовый установщик
    /// <summary>
    /// Starts empty, so the first PushState always sends unless BuildState produces an empty
    /// string.
    /// </summary>
    private string lastStateJson = ""; // последнее состояние, ушедшее странице
    /// <summary>
    /// Used only while the engine has no ClientRev to report.
    /// </summary>
    private readonly Lazy<int?> bundledRevision = new(RevisionReader.ReadRevision); // ревизия игры, пока движок её не знает — считаем один раз
    private readonly NoticeService notices = new(); // тихие объявления

    /// <summary>Новое состояние для страницы, JSON целиком.</summary>
    public event Action<string>? StateChanged;

    /// <summary>Готовое объявление и адрес страницы событий: окно решает, всплывёт ли уведомление Windows.</summary>
    public event Action<NoticeService.Notice, string>? NoticeDue;

    /// <summary>До какого момента объявления молчат; null — молчание не выбирали.</summary>
    public DateTimeOffset? NoticesMutedUntil => notices.MutedUntil;

    public DateTimeOffset ServerNow => notices.Now;

    public ClientController(string configPath)
    {
        this.configPath = configPath;
        config = Privirex.Config.Load(configPath);
    }

    public bool Running => capture.Running;

    /// <summary>
    /// Update check, Npcap download and status refresh run in the background. When there is no
    /// token, the page gets the sign-in state at once.
    /// </summary>
    public void Start()
    {
        _ = CheckUpdateAsync();
        if (!NpcapSetup.IsNpcapInstalled())
        {
            _ = DownloadNpcapAsync();
        }
        if (HasToken)
        {
            _ = RefreshStatusAsync();
        }
        else
        {
            PushState(false);
        }
    }

    private void OnUpdateProgress(int percent)
    {
        // A report still queued when the download ended (failed: null, finished: 100) is dropped.
        if (updateProgress is null or 100)
        {
            return;
        }

        // With 99 as the cap, the bar shows 100 only when ApplyUpdateAsync sets it after the
        // download has finished.
        updateProgress = Math.Min(percent, 99); // 99, не 100: до переподмены процесса
        PushState(false);
    }

    private void OnNpcapProgress(int percent)
    {
        npcapProgress = percent;
        PushState(false);
    }

    /// <summary>
    /// Unknown commands are ignored.
    /// </summary>
    public void HandleCommand(string command)
    {
        switch (command)
        {
            case "ui.ready":
                // The page has just loaded and has seen nothing yet, so the state is sent even if
                // it matches the last one.
                PushState(true);
                break;
            case "signin.start":
                _ = SignInAsync();
                break;
            case "signin.cancel":
                // The pairing poll ends with OperationCanceledException, and SignInAsync then puts
                // the view back to "signin".
                pairingCts?.Cancel();
                break;
            case "signin.logout":
                _ = SignOutAsync();
                break;
            case "pairing.copy":
                CopyPairingCode();
                break;
            case "pairing.open":
                if (pairing != null)
                {
                    OpenUrl(BuildVerificationUrl(pairing));
                }
                break;
            case "run.start":
                // With a token this starts capture, or asks for a sync if capture is already
                // running.
                if (HasToken)
                {
                    _ = RefreshStatusAsync();
                }
                else
                {
                    _ = SignInAsync(); // без привязки стрим всё равно не запустить
                }
                break;
            case "run.stop":
                _ = StopRunAsync();
                break;
            case "update.accept":
                _ = ApplyUpdateAsync();
                break;
            case "update.later":
                // This version will not be offered again by CheckUpdateAsync during this run,
                // though a newer one will.
                dismissedUpdateVersion = pendingUpdate?.Version;
                pendingUpdate = null;
                PushState(false);
                break;
            case "open.site":
                OpenUrl(SiteBase());
                break;
            case "open.my":
                OpenUrl(SiteBase() + "/my");
                break;
            case "open.events":
                OpenUrl(SiteBase() + "/events");
                break;
            case "open.disclaimer":
                OpenUrl(SiteBase() + "/about?disclaimer=1");
                break;
            case "open.npcap":
                OpenUrl(NpcapDownloadUrl);
                break;
            case "npcap.install":
                _ = InstallNpcapAsync();
                break;
            case "notices.unmute":
                notices.Unmute();
                PushState(false);
                break;
            default:
                // Only minute counts from MuteOptionsMinutes are accepted, for example
                // "notices.mute.60". A count like "notices.mute.45" is ignored.
                if (command.StartsWith("notices.mute.", StringComparison.Ordinal)
                    && int.TryParse(command["notices.mute.".Length..], out int n) && MuteOptionsMinutes.Contains(n))
                {
                    notices.Mute(TimeSpan.FromMinutes(n)); // вне наборов страницы команда просто не срабатывает
                    PushState(false);
                }
                break;
        }
    }

    /// <summary>Тик таймера из окна.</summary>
    public void Tick()
    {
        if (capture.Running)
        {
            WorldRegistry.ScanLogs();
            EngineStats stats = capture.GetStats();
            if (stats.Unauthorized)
            {
                // The server rejected the token during upload. The rest of the tick is skipped
                // because the token is about to be dropped.
                _ = RevokeAsync();
                return;
            }
            // Первый принятый батч: связь с сервером вернулась — перепроверяем ключ.
            if (serverUnreachable && stats.BatchesSent > 0)
            {
                serverUnreachable = false;
                _ = CheckRevokedAsync();
            }
        }
        if (DateTimeOffset.UtcNow - lastUpdateCheck > UpdateCheckInterval)
        {
            _ = CheckUpdateAsync();
        }
        // While the token is revoked, notices are neither fetched nor raised.
        if (HasToken && errorKind != "revoked")
        {
            if (notices.RefreshDue)
            {
                _ = notices.FetchAsync(ApiHttp, ApiBase(), config.Token);
            }
            foreach (NoticeService.Notice notice in notices.TakeNewNotices())
            {
                NoticeDue?.Invoke(notice, SiteBase() + "/events");
            }
        }
        PushState(false);
    }

    private void CopyPairingCode()
    {
        if (pairing == null)
        {
            return;
        }

        try
        {
            Clipboard.SetText(pairing.Code);
        }
        catch (ExternalException)
        {
            // Буфер обмена занят — переживём: код всё равно виден.
        }
    }

    private static string BuildVerificationUrl(PairingApi.PairingStart start)
    {
        return start.VerificationUrl + "?code=" + Uri.EscapeDataString(start.Code);
    }

    private async Task SignInAsync()
    {
        // Only one pairing at a time, and none while a refresh or sign-out is running.
        if (pairingCts != null || busy)
        {
            return;
        }
        if (capture.Running)
        {
            await StopCaptureAsync();
        }

        // Old errors and the old account name are cleared so the page does not show them during
        // the new pairing.
        errorKind = null;
        accountName = null;
        CancellationTokenSource cts = new();
        pairingCts = cts;
        PairingApi.PollResult result;

        try
        {
            try
            {
                PairingApi api = new(ApiHttp, ApiBase(), SiteBase());
                PairingApi.PairingStart start = await api.RequestPairingAsync(config, cts.Token);
                pairing = start;
                pairingExpiresAt = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn);
                view = "pairing";
                PushState(false);
                OpenUrl(BuildVerificationUrl(start));

                result = await api.WaitForApprovalAsync(start, cts.Token);

                if (result.Approved)
                {
                    view = "checking";
                }
                else
                {
                    errorKind = result.Status == "denied" ? "denied" : "expired";
                    view = "signin";
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                view = "signin";
                return;
            }
            catch (Exception)
            {
                errorKind = "offline";
                view = "signin";
                return;
            }
        }
        finally
        {
            // Runs on every path, including the early returns. After this, SignInAsync can be
            // started again.
            pairing = null;
            pairingCts = null;
            cts.Dispose();
            PushState(false);
        }

        if (!result.Approved)
        {
            return;
        }

        config.Token = result.Token;
        config.Save(configPath);
        // Read back from disk so the working config matches what was saved.
        config = Privirex.Config.Load(configPath);
        await RefreshStatusAsync();
    }

    private async Task RefreshStatusAsync()
    {
        if (capture.Running)
        {
            // Capture is already running, so the session is asked to sync. View and account are
            // left as they are.
            capture.RequestSync();
            return;
        }
        if (busy)
        {
            return;
        }

        busy = true;
        try
        {
            errorKind = null;
            view = "checking";
            PushState(false);

            FetchResult result = await FetchAccountAsync();
            if (result == FetchResult.Unauthorized)
            {
                // The token is dropped only on 401. Other failures keep the token and start
                // capture with serverUnreachable set.
                ForgetToken();
                errorKind = "revoked";
                view = "signin";
                return;
            }

            serverUnreachable = result == FetchResult.Failed;
            // Runs before capture starts, so capture.Start gets the refreshed worlds and opcode
            // sets.
            await SyncServersAsync();

            if (!NpcapSetup.IsNpcapInstalled())
            {
                errorKind = "npcap";
                view = "stopped";
                // The download starts only if none is running, ready or failed; a failed one waits
                // for the user to retry.
                if (npcapStatus == null)
                {
                    _ = DownloadNpcapAsync();
                }
            }
            else
            {
                try
                {
                    capture.Start(config);
                    runningSince = DateTimeOffset.UtcNow;
                    lastStats = null;
                    view = "running";
                }
                catch (Exception)
                {
                    errorKind = "npcap";
                    view = "stopped";
                }
            }

            if (result == FetchResult.Success)
            {
                // Updates are checked only when the server answered normally.
                _ = CheckUpdateAsync();
            }
        }
        finally
        {
            busy = false;
            PushState(false);
        }
    }

    private async Task DownloadNpcapAsync()
    {
        // "failed" or null lets the download run again.
        if (npcapStatus is "downloading" or "ready" or "installing")
        {
            return;
        }

        npcapStatus = "downloading";
        npcapProgress = 0;
        PushState(false);

        try
        {
            Progress<int> progress = new(OnNpcapProgress);
            npcapInstallerPath = await NpcapSetup.DownloadInstallerAsync(DownloadHttp, progress, default);
            npcapStatus = "ready";
        }
        catch (Exception)
        {
            npcapStatus = "failed";
        }

        // Progress is cleared on success and on failure alike.
        npcapProgress = null;
        PushState(false);
    }

    private async Task InstallNpcapAsync()
    {
        if (npcapStatus == "installing")
        {
            return;
        }

        // The installer is downloaded again when it is missing, was never fetched, or its file has
        // been deleted.
        if (!(npcapStatus == "ready" && npcapInstallerPath != null && File.Exists(npcapInstallerPath)))
        {
            npcapStatus = null;
            await DownloadNpcapAsync();
            if (npcapStatus != "ready" || npcapInstallerPath == null)
            {
                return;
            }
        }

        npcapStatus = "installing";
        PushState(false);
        try
        {
            await NpcapSetup.RunInstallerAsync(npcapInstallerPath, default);
        }
        catch (Exception)
        {
            // On failure the installer is kept so the user can try installing again.
            npcapStatus = "ready";
            PushState(false);
            return;
        }

        // The exit of the installer is not trusted; Npcap is checked again, and if it is still
        // missing the status goes back to ready.
        if (NpcapSetup.IsNpcapInstalled())
        {
            npcapStatus = null;
            npcapInstallerPath = null;
            errorKind = null;
            PushState(false);
            if (HasToken)
            {
                // Now that Npcap is present, this starts capture for a signed-in user.
                await RefreshStatusAsync();
            }
        }
        else
        {
            npcapStatus = "ready";
            PushState(false);
        }
    }

    /// <summary>
    /// The whole state is rebuilt and compared as a JSON string. Only a real change, or force,
    /// reaches StateChanged.
    /// </summary>
    private void PushState(bool force = false)
    {
        string json = BuildState().ToJsonString(); // если ничего не изменилось, странице читать нечего
        if (!force && json == lastStateJson)
        {
            return;
        }

        lastStateJson = json;
        StateChanged?.Invoke(json);
    }

    private bool HasToken => !string.IsNullOrWhiteSpace(config.Token);
}
