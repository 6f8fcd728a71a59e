using System.Net;
using System.Net.Http.Headers;
using Companion;
using Privirex;
using StandIn;

public class AccountTests
{
    [Fact]
    public async Task PairingIsDeniedExpiresIsCancelledAndApproved()
    {
        using var server = StandIns.Server(pairSeconds: 3);
        string settings = StandIns.Settings(server.BaseUrl, null);
        await using var app = new Driven(settings);
        app.Start();
        app.Until(s => (string?)s["view"] == "signin");
        string Pair()
        {
            app.HandleCommand("signin.start");
            return (string)app.Until(s => s["pairing"]?["code"] != null)["pairing"]!["code"]!;
        }

        await StandIns.Answer(server, Pair(), approve: false);
        app.Until(s => (string?)s["error"]?["kind"] == "denied" && (string?)s["view"] == "signin");

        Pair();
        app.Until(s => (string?)s["error"]?["kind"] == "expired" && (string?)s["view"] == "signin");

        Pair();
        app.HandleCommand("signin.cancel");
        app.Until(s => (string?)s["view"] == "signin" && s["error"] == null);

        await StandIns.Answer(server, Pair(), approve: true, name: "Тестер");
        var state = app.Until(s => s["account"]?["name"] != null && (string?)s["view"] is "running" or "stopped");
        Assert.Equal("Тестер", (string?)state["account"]!["name"]);
        Assert.True((string?)state["view"] == "running" || (string?)state["error"]?["kind"] == "npcap");
        Assert.NotNull(Config.Load(settings).Token);
    }

    [Fact]
    public async Task RevokedTokenIsDroppedAtStart()
    {
        using var server = StandIns.Server();
        string settings = StandIns.Settings(server.BaseUrl, "revoked-token");
        await using var app = new Driven(settings);
        app.Start();
        var state = app.Until(s => (string?)s["error"]?["kind"] == "revoked");
        Assert.Equal("signin", (string?)state["view"]);
        Assert.Null(Config.Load(settings).Token);
    }

    [Fact]
    public async Task SignedInRunCapturesTheGameThenStopsAndSignsOut()
    {
        using var server = StandIns.Server();
        string token = await StandIns.SignIn(server, "Тестер");
        GameStandIn.WriteLog(8121, 12);
        await using var app = new Driven(StandIns.Settings(server.BaseUrl, token));
        app.Start();
        var state = app.Until(s => (string?)s["view"] == "running");
        Assert.Equal("Тестер", (string?)state["account"]!["name"]);

        var game = Task.Run(() => GameStandIn.Run(StandIns.GameOpcodes, rounds: 40, intervalMs: 250));
        state = app.Until(s => (long?)s["running"]?["sentBytes"] > 0 && (string?)s["running"]?["server"] == "Ифнир", 30, tick: true);
        Assert.Equal(8121, (int?)state["running"]!["gameRevision"]);
        Assert.Contains("Ифнир", state["characters"]!.AsArray().Select(c => (string?)c));
        var records = server.Batches.SelectMany(b => b.Records).ToList();
        Assert.Equal(["DD01", "DD02", "DD04", "DD05"], records.Select(r => (string?)r["k"]).Distinct().OrderBy(k => k));
        Assert.DoesNotContain(records, r => (int?)r["o"] == GameStandIn.BlockedOpcode);
        Assert.All(server.Batches, b => Assert.Equal(8121, (int?)b.Envelope["rev"]));

        app.HandleCommand("run.stop");
        state = app.Until(s => (string?)s["view"] == "stopped");
        Assert.Null(state["running"]!["since"]);
        Assert.True((long?)state["running"]!["sentBytes"] > 0);

        app.HandleCommand("signin.logout");
        app.Until(s => (string?)s["view"] == "signin" && s["account"] == null);
        using var me = new HttpRequestMessage(HttpMethod.Get, server.BaseUrl + "/me");
        me.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await StandIns.Http.SendAsync(me)).StatusCode);
        await game;
    }
}
