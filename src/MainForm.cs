/*
 * Builds one scrolling window of Windows Forms panels plus a tray icon around a ClientController.
 * The controller sends its whole state as JSON through StateChanged. OnStateChanged parses that
 * JSON on the UI thread and sets the text and visibility of every panel from it, so the window
 * keeps almost no state of its own. Every button carries a command string that goes straight back
 * to HandleCommand. A one-second timer drives controller.Tick, and the Shown event sends
 * "ui.ready". NoticeDue shows a tray balloon, and clicking the balloon opens the events page.
 */
using System.Text.Json.Nodes;

namespace Companion;

/// <summary>
/// Главное окно: страница из обычных элементов Windows Forms. Каждое состояние контроллера
/// перерисовывает её целиком, кнопки передают команды обратно в контроллер.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Maps the controller's error kind to a sentence. OnStateChanged shows any kind not listed
    /// here as its raw text.
    /// </summary>
    private static readonly Dictionary<string, string> ErrorTexts = new()
    {
        ["offline"] = "Нет связи с сервером: данные копятся и уйдут, когда связь вернётся.",
        ["denied"] = "Вход отклонён на сайте.",
        ["expired"] = "Код входа истёк, начни вход заново.",
        ["revoked"] = "Ключ отозван, войди снова.",
        ["npcap"] = "Не найден Npcap: без него захват не работает.",
    };

    /// <summary>
    /// Texts for the npcap "status" values. A status not listed here leaves the Npcap line empty.
    /// </summary>
    private static readonly Dictionary<string, string> NpcapTexts = new()
    {
        ["downloading"] = "Скачиваем установщик Npcap…",
        ["ready"] = "Установщик Npcap готов.",
        ["installing"] = "Ставим Npcap…",
        ["failed"] = "Не получилось скачать Npcap.",
    };

    private readonly ClientController controller;
    /// <summary>
    /// This is a Windows Forms timer, so controller.Tick runs on the UI thread once a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    /// <summary>
    /// The icon is visible from construction, so it exists even when the window starts hidden.
    /// OnFormClosed hides it before disposing it, so it does not stay in the tray after exit.
    /// </summary>
    private readonly NotifyIcon tray = new() { Icon = SystemIcons.Application, Text = "Компаньон Privirex", Visible = true };
    /// <summary>
    /// SetVisibleCore clears this flag the first time it runs, so only the first show is
    /// suppressed.
    /// </summary>
    private bool startHidden;
    /// <summary>
    /// Events page of the latest notice balloon. A balloon click opens it, and each new notice
    /// replaces it.
    /// </summary>
    private string? noticeUrl;

    /// <summary>
    /// Each label and panel is built once here. OnStateChanged later changes only their text,
    /// visibility and enabled state.
    /// </summary>
    private readonly Label header = Caption(), account = Caption(), error = Caption(), pairingCode = Caption(), pairingExpires = Caption(),
        runningInfo = Caption(), updateText = Caption(), updateError = Caption(), npcapText = Caption(), noticeNext = Caption(), noticeMuted = Caption();
    private readonly FlowLayoutPanel signinPanel = Row(), pairingPanel = Row(), checkingPanel = Row(), runningPanel = Row(),
        updatePanel = Row(), npcapPanel = Row(), noticesPanel = Row(), mutePanel = Row();
    private readonly ProgressBar updateProgress = new() { Width = 300 }, npcapProgress = new() { Width = 300 };
    /// <summary>
    /// These are assigned in the constructor from Command, so each state can show, hide, enable or
    /// disable them.
    /// </summary>
    private readonly Button runStart, runStop, updateAccept, updateLater, unmute;
    private readonly CheckBox autostart = new() { Text = "Запускать вместе с Windows", AutoSize = true };

    public MainForm(ClientController controller, bool startHidden)
    {
        this.controller = controller;
        this.startHidden = startHidden;
        Text = "Компаньон Privirex";
        ClientSize = new Size(560, 620);
        header.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
        error.ForeColor = updateError.ForeColor = Color.Firebrick;
        pairingCode.Font = new Font(FontFamily.GenericMonospace, 20, FontStyle.Bold);

        // Each button's command string is passed to the controller unchanged.
        signinPanel.Controls.AddRange([Caption("Войди, чтобы компаньон начал работу."), Command("Войти", "signin.start")]);
        pairingPanel.Controls.AddRange([Caption("Подтверди вход на сайте, код:"), pairingCode, pairingExpires,
            Command("Скопировать код", "pairing.copy"), Command("Открыть страницу", "pairing.open"), Command("Отмена", "signin.cancel")]);
        checkingPanel.Controls.Add(Caption("Проверяем вход…"));
        runningPanel.Controls.AddRange([runningInfo, runStart = Command("Запустить", "run.start"),
            runStop = Command("Остановить", "run.stop"), Command("Выйти", "signin.logout")]);
        updatePanel.Controls.AddRange([updateText, updateProgress, updateError,
            updateAccept = Command("Обновить", "update.accept"), updateLater = Command("Позже", "update.later")]);
        npcapPanel.Controls.AddRange([npcapText, npcapProgress, Command("Установить Npcap", "npcap.install"), Command("Скачать вручную", "open.npcap")]);
        mutePanel.FlowDirection = FlowDirection.LeftToRight;
        // Label chosen by size: under 60 is shown in minutes, under 1440 in whole hours, otherwise
        // the one-day label. For example, 30 gives "30 мин", 120 gives "2 ч" and 1440 gives
        // "сутки". The command always carries the minutes, such as "notices.mute.120".
        foreach (int minutes in ClientController.MuteOptionsMinutes)
            mutePanel.Controls.Add(Command(minutes < 60 ? $"{minutes} мин" : minutes < 1440 ? $"{minutes / 60} ч" : "сутки", "notices.mute." + minutes));
        noticesPanel.Controls.AddRange([noticeNext, noticeMuted, unmute = Command("Включить объявления", "notices.unmute"),
            Caption("Не беспокоить:"), mutePanel]);
        var links = Row();
        links.FlowDirection = FlowDirection.LeftToRight;
        links.Controls.AddRange([Command("Сайт", "open.site"), Command("Мой кабинет", "open.my"),
            Command("События", "open.events"), Command("Дисклеймер", "open.disclaimer")]);

        // All panels stack top-down in this order. AutoScroll lets the page scroll when the
        // visible panels outgrow the 560×620 client area.
        var page = Row();
        page.Dock = DockStyle.Fill;
        page.AutoScroll = true;
        page.Padding = new Padding(12);
        page.Controls.AddRange([header, account, error, signinPanel, pairingPanel, checkingPanel, runningPanel,
            npcapPanel, updatePanel, noticesPanel, autostart, links]);
        Controls.Add(page);

        // The initial value is set before the handler is attached, so loading it does not write it
        // back to AppSetup. Later changes go straight to AppSetup.Autostart, bypassing the
        // controller.
        autostart.Checked = AppSetup.Autostart;
        autostart.CheckedChanged += (_, _) => AppSetup.Autostart = autostart.Checked;
        // Any mouse click on the tray icon restores and activates the window.
        tray.MouseClick += (_, _) => ShowWindow();
        tray.BalloonTipClicked += (_, _) =>
        {
            if (noticeUrl != null) ClientController.OpenUrl(noticeUrl);
        };
        timer.Tick += (_, _) => controller.Tick();
        timer.Start();
        controller.StateChanged += OnStateChanged;
        controller.NoticeDue += OnNoticeDue;
        Shown += (_, _) => controller.HandleCommand("ui.ready");
    }

    /// <summary>
    /// A maximum width of 520 with height 0 makes long text wrap inside the page instead of
    /// widening it.
    /// </summary>
    private static Label Caption(string text = "") => new() { Text = text, AutoSize = true, MaximumSize = new Size(520, 0) };

    private static FlowLayoutPanel Row() => new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };

    /// <summary>
    /// The button's Name is the command string, and a click sends that same string to the
    /// controller.
    /// </summary>
    private Button Command(string text, string command)
    {
        var button = new Button { Text = text, Name = command, AutoSize = true };
        button.Click += (_, _) => controller.HandleCommand(command);
        return button;
    }

    private void OnStateChanged(string json)
    {
        // StateChanged can be raised off the UI thread. BeginInvoke queues the same JSON onto the
        // UI thread and returns without waiting.
        if (InvokeRequired)
        {
            BeginInvoke(new Action<string>(OnStateChanged), json);
            return;
        }
        // "view", "version" and "notices" must be present. The other sections are optional, and
        // when one is missing its controls are blanked or hidden.
        JsonNode state = JsonNode.Parse(json)!;
        string view = (string)state["view"]!;
        header.Text = $"Компаньон Privirex {state["version"]}";
        string? name = (string?)state["account"]?["name"];
        account.Text = name != null ? "Аккаунт: " + name : "";
        string? kind = (string?)state["error"]?["kind"];
        // A listed kind shows its sentence, so "offline" gives the no-connection text. An unlisted
        // kind such as "timeout" is shown as "timeout".
        error.Text = kind == null ? "" : ErrorTexts.TryGetValue(kind, out var message) ? message : kind;
        account.Visible = name != null;
        error.Visible = kind != null;

        signinPanel.Visible = view == "signin";
        pairingPanel.Visible = view == "pairing";
        checkingPanel.Visible = view == "checking";
        // "running" and "stopped" share one panel. The Start and Stop button visibility below
        // decides which button appears.
        runningPanel.Visible = view is "running" or "stopped";
        pairingCode.Text = (string?)state["pairing"]?["code"] ?? "";
        // The expiry is parsed as a date-time and shown in local time as HH:mm:ss.
        pairingExpires.Text = state["pairing"]?["expiresAt"] is JsonNode expires
            ? $"Код действует до {DateTimeOffset.Parse((string)expires!).ToLocalTime():HH:mm:ss}" : "";

        // runningInfo is rewritten only when a "running" section exists. Otherwise it keeps its
        // previous text.
        if (state["running"] is JsonNode running)
        {
            string? since = (string?)running["since"];
            string[] characters = state["characters"]?.AsArray().Select(c => (string)c!).ToArray() ?? [];
            // Builds five lines: capture start time (or "stopped"), counters, game revision,
            // server with the unknown-world mark, and worlds. Inside "running", the sentBytes,
            // sendErrors, queued and unknownServer values must be present, because they are cast
            // directly.
            runningInfo.Text = string.Join(Environment.NewLine,
                since != null ? $"Захват идёт с {DateTimeOffset.Parse(since).ToLocalTime():HH:mm:ss}" : "Захват остановлен",
                $"Отправлено: {(long)running["sentBytes"]!} байт, ошибок отправки: {(long)running["sendErrors"]!}, в очереди: {(int)running["queued"]!}",
                $"Ревизия игры: {running["gameRevision"]?.ToString() ?? "—"}",
                $"Сервер: {(string?)running["server"] ?? "—"}" + ((bool)running["unknownServer"]! ? " (мир не из списка)" : ""),
                $"Миры в игре: {(characters.Length > 0 ? string.Join(", ", characters) : "—")}");
        }
        runStart.Visible = view == "stopped";
        runStop.Visible = view == "running";

        JsonNode? update = state["update"];
        updatePanel.Visible = update != null;
        // A progress value means a download is under way. The bar then shows it (for example, 40
        // fills the bar to 40) and both buttons are disabled, so neither can be pressed again
        // mid-download.
        int? progress = (int?)update?["progress"];
        updateText.Text = update != null ? $"Доступна версия {update["version"]}. {update["notes"]}" : "";
        updateProgress.Visible = progress != null;
        updateProgress.Value = progress ?? 0;
        updateError.Text = (string?)update?["error"] ?? "";
        updateError.Visible = updateError.Text.Length > 0;
        updateAccept.Enabled = updateLater.Enabled = progress == null;

        JsonNode? npcap = state["npcap"];
        // The Npcap panel also appears when the error kind is "npcap" and the state has no npcap
        // section, so the install and manual download buttons stay reachable.
        npcapPanel.Visible = npcap != null || kind == "npcap";
        string? npcapStatus = (string?)npcap?["status"];
        npcapText.Text = npcapStatus != null && NpcapTexts.TryGetValue(npcapStatus, out var status) ? status : "";
        npcapProgress.Visible = npcap?["progress"] != null;
        npcapProgress.Value = (int?)npcap?["progress"] ?? 0;

        JsonNode notices = state["notices"]!;
        string? mutedUntil = (string?)notices["mutedUntil"];
        JsonNode? next = notices["next"];
        noticeNext.Text = next != null
            ? $"Скоро: {next["name"]} в {DateTimeOffset.Parse((string)next["start"]!).ToLocalTime():HH:mm} (напомним за {next["lead"]} мин)"
            : "Ближайших событий нет.";
        // The mute end is shown in local time as dd.MM HH:mm. The unmute button is visible only
        // while mutedUntil is set.
        noticeMuted.Text = mutedUntil != null ? $"Объявления молчат до {DateTimeOffset.Parse(mutedUntil).ToLocalTime():dd.MM HH:mm}" : "";
        noticeMuted.Visible = unmute.Visible = mutedUntil != null;
    }

    private void OnNoticeDue(NoticeService.Notice notice, string eventsUrl)
    {
        noticeUrl = eventsUrl;
        // The balloon is requested for 10 seconds. When the notice body is empty, the notice name
        // is used as the text.
        tray.ShowBalloonTip(10000, notice.Title, notice.Body.Length > 0 ? notice.Body : notice.Name, ToolTipIcon.Info);
    }

    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void SetVisibleCore(bool value)
    {
        // С --tray окно при запуске не показывается: остаётся значок в трее.
        if (startHidden)
        {
            // The flag is cleared first so later Show calls, such as a tray click, display
            // normally. The handle is still created so that BeginInvoke in OnStateChanged works
            // while the window has never been shown.
            startHidden = false;
            value = false;
            if (!IsHandleCreated) CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The timer is stopped and the icon hidden before the controller is disposed, so no more
        // ticks reach it.
        timer.Stop();
        tray.Visible = false;
        // DisposeAsync runs on a pool thread while the UI thread blocks waiting for it. Because it
        // runs on a pool thread, its continuations do not need the blocked UI thread, which would
        // deadlock.
        Task.Run(() => controller.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        tray.Dispose();
        base.OnFormClosed(e);
    }
}
