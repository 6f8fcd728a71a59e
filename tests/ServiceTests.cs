using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Companion;
using Microsoft.Win32;
using Privirex;

public class ServiceTests
{
    [Fact]
    public async Task UpdateIsOfferedWhenNewerNotAgainAfterLaterAndABrokenDownloadIsRefused()
    {
        using var server = StandIns.Server();
        // A 200000-byte file of 'u' characters is served as the update download.
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, Encoding.UTF8.GetBytes(new string('u', 200000)));
        server.UpdateFile = file;
        // The feed first advertises the running version itself, so the check at the next assertion
        // must not count it as newer.
        server.UpdateVersion = Bootstrapper.Current.ToString(3);
        Environment.SetEnvironmentVariable(Bootstrapper.FeedVariable, server.BaseUrl + "/update.json");
        try
        {
            Assert.False(Bootstrapper.IsNewer((await new Bootstrapper(StandIns.Http).CheckAsync(default))!));
            // Settings carry no token.
            await using var app = new Driven(StandIns.Settings(server.BaseUrl, null));
            // Raised before Start so the first check there sees 9.0.0.
            server.UpdateVersion = "9.0.0";
            app.Start();
            app.Until(s => (string?)s["update"]?["version"] == "9.0.0");
            app.HandleCommand("update.later");
            // "update.later" drops the offer, and this waits until the state shows none.
            app.Until(s => s["update"] == null);
            // Start checks again, as the timer does every six hours.
            app.Start();
            // Gives the repeated check time to finish; 9.0.0 must stay hidden after it was
            // postponed.
            Thread.Sleep(1500);
            Assert.Null(app.State!["update"]);

            // A version above the postponed one is offered again.
            server.UpdateVersion = "9.1.0";
            app.Start();
            app.Until(s => (string?)s["update"]?["version"] == "9.1.0");
            // The served bytes are replaced after 9.1.0 was offered, and the test expects the
            // download to be refused as damaged.
            File.WriteAllBytes(file, Encoding.UTF8.GetBytes(new string('x', 200000)));
            app.HandleCommand("update.accept");
            var state = app.Until(s => s["update"]?["error"] != null);
            Assert.Equal("файл обновления повреждён — скачай новую версию с сайта", (string?)state["update"]!["error"]);
            // A failed download also clears the progress field.
            Assert.Null(state["update"]!["progress"]);
            // Download reports still queued when it failed do not bring the progress back.
            Assert.Throws<TimeoutException>(() => app.Until(s => s["update"]!["progress"] != null, seconds: 1));
            // No installer named after the refused version is left in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "privirex-9.1.0.exe")));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Bootstrapper.FeedVariable, null);
        }
    }

    [Fact]
    public async Task DueNoticePopsUpNextIsShownAndMuteIsKept()
    {
        using var server = StandIns.Server();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Each notice puts 900 s between "at" and "start". Siege is already due (at = now - 5).
        // Raid is due in an hour and is asserted as the next notice with a lead of 15 minutes.
        foreach (var notice in new[]
        {
            new JsonObject { ["id"] = "siege", ["title"] = "Осада", ["body"] = "Осада через 15 минут", ["at"] = now - 5, ["start"] = now + 895 },
            new JsonObject { ["id"] = "raid", ["title"] = "Рейд", ["at"] = now + 3600, ["start"] = now + 4500 },
        })
            await StandIns.Http.PostAsync(server.BaseUrl + "/notices", new StringContent(notice.ToJsonString()));
        await using var app = new Driven(StandIns.Settings(server.BaseUrl, await StandIns.SignIn(server)));
        var due = new List<(NoticeService.Notice Notice, string Url)>();
        app.Controller.NoticeDue += (notice, url) => due.Add((notice, url));
        // A mute persists across NoticeService instances, so any earlier mute is cleared before
        // the due notice is expected.
        app.HandleCommand("notices.unmute");

        // tick: true runs Controller.Tick on every poll, as the window's timer would.
        var state = app.Until(s => s["notices"]!["next"] != null && due.Count > 0, tick: true);
        Assert.Equal(("Осада", server.BaseUrl + "/events"), (Assert.Single(due).Notice.Title, due[0].Url));
        Assert.Equal(("Рейд", 15), ((string?)state["notices"]!["next"]!["name"], (int?)state["notices"]!["next"]!["lead"]));

        // A 60-minute mute must end between 59 and 60 minutes from now.
        app.HandleCommand("notices.mute.60");
        var muted = DateTimeOffset.Parse((string)app.State!["notices"]!["mutedUntil"]!);
        Assert.InRange(muted - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(60));
        // A shorter mute requested while a longer one runs leaves mutedUntil unchanged.
        app.HandleCommand("notices.mute.45");
        Assert.Equal(muted, DateTimeOffset.Parse((string)app.State!["notices"]!["mutedUntil"]!));
        // A fresh NoticeService reads the same end time, so the mute is stored.
        Assert.Equal(muted, new NoticeService().MutedUntil);
        app.HandleCommand("notices.unmute");
        Assert.Null(app.State!["notices"]!["mutedUntil"]);
        Assert.Null(new NoticeService().MutedUntil);
    }

    [Fact]
    public async Task MissingNpcapStopsCaptureAndInstallArgumentChecksIt()
    {
        // The built executable runs under mono with --install-npcap and must exit with code 0
        // within 60 seconds.
        using (var install = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "privirex.exe")}\" --install-npcap") { UseShellExecute = false })!)
        {
            Assert.True(install.WaitForExit(60000));
            Assert.Equal(0, install.ExitCode);
        }

        using var server = StandIns.Server();
        // Makes the client report Npcap as missing, so capture has to fail even where Npcap is
        // installed.
        Environment.SetEnvironmentVariable(NpcapSetup.FakeMissingVariable, "1");
        try
        {
            await using var app = new Driven(StandIns.Settings(server.BaseUrl, await StandIns.SignIn(server)));
            app.Start();
            // Allows 90 seconds for the Npcap status to reach "failed".
            var state = app.Until(s => (string?)s["error"]?["kind"] == "npcap" && (string?)s["npcap"]?["status"] == "failed", 90);
            Assert.Equal("stopped", (string?)state["view"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable(NpcapSetup.FakeMissingVariable, null);
        }
    }

    [Fact]
    public void AutostartInstalledVersionLegacySettingsAndErrorLog()
    {
        AppSetup.Autostart = true;
        Assert.True(AppSetup.Autostart);
        AppSetup.Autostart = false;
        Assert.False(AppSetup.Autostart);

        const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{A0509A75-AF6C-4BAA-914C-EFC548A1501C}_is1";
        using (var key = Registry.CurrentUser.CreateSubKey(uninstall))
        {
            // The install location is the directory of the running test process.
            key.SetValue("InstallLocation", Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!);
            key.SetValue("DisplayVersion", "0.9.0");
        }
        // The stored "0.9.0" should be replaced by the running version in three parts.
        AppSetup.SyncDisplayVersion();
        using (var key = Registry.CurrentUser.OpenSubKey(uninstall))
            Assert.Equal(Bootstrapper.Current.ToString(3), key!.GetValue("DisplayVersion"));
        Registry.CurrentUser.DeleteSubKeyTree(uninstall);

        string legacy = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(legacy, Config.FileName), "{\"endpoint\": \"http://127.0.0.1:9\"}");
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(legacy, "spool")).FullName, "legacy-1.ndjson.gz"), [1]);
        string dest = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), Config.FileName);
        string cwd = Environment.CurrentDirectory;
        // Migration reads the legacy settings from the working directory, which is restored in the
        // finally block even if it throws.
        Environment.CurrentDirectory = legacy;
        try { Config.MigrateFromLegacyLocation(dest); }
        finally { Environment.CurrentDirectory = cwd; }
        Assert.Equal("http://127.0.0.1:9", Config.Load(dest).Endpoint);
        Assert.False(File.Exists(Path.Combine(legacy, Config.FileName)));
        // Spool files move into the current data folder's spool directory.
        string moved = Path.Combine(Config.Dir, "spool", "legacy-1.ndjson.gz");
        Assert.True(File.Exists(moved));
        File.Delete(moved);

        Program.LogException(new InvalidOperationException("запись в журнал ошибок"));
        Assert.Contains("запись в журнал ошибок", File.ReadAllText(Config.ErrorLogPath));
    }
}
