using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json.Nodes;
using Companion;
using StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>What the tests share: the stand-ins of stubs/ on this machine, started in this process.</summary>
internal static class StandIns
{
    public static readonly HttpClient Http = new();
    public static readonly ushort[] GameOpcodes = [0x0101, 0x0102, 0x0203];

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void KeepSettingsApart()
    {
        // Settings, spool, world cache and mute file of this run go to a folder of its own.
        string dir = Path.Combine(Path.GetTempPath(), "privirex-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(dir).FullName);
    }

    public static ServerStandIn Server(int pairSeconds = 300)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new ServerStandIn(port, Path.Combine(AppContext.BaseDirectory, "sync.json"), pairSeconds);
        server.Start();
        return server;
    }

    /// <summary>A settings file of its own, as .zalnezo is written.</summary>
    public static string Settings(string endpoint, string? token)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        string path = Path.Combine(dir, ".zalnezo");
        File.WriteAllText(path, new JsonObject { ["endpoint"] = endpoint, ["token"] = token }.ToJsonString());
        return path;
    }

    /// <summary>Pairs on the stand-in as a user approving the code on the site would; returns the token.</summary>
    public static async Task<string> SignIn(ServerStandIn server, string name = "Тестер")
    {
        var start = JsonNode.Parse(await (await Http.PostAsync(server.BaseUrl + "/pair", new StringContent("{}"))).Content.ReadAsStringAsync())!;
        await Answer(server, (string)start["code"]!, approve: true, name);
        return (string)JsonNode.Parse(await Http.GetStringAsync(server.BaseUrl + "/pair/" + start["id"]))!["token"]!;
    }

    public static Task<HttpResponseMessage> Answer(ServerStandIn server, string code, bool approve, string name = "Тестер") =>
        Http.PostAsync(server.BaseUrl + (approve ? "/pair/approve" : "/pair/deny"),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["name"] = name }));

    public static string Text(JsonNode record) => Encoding.UTF8.GetString(Convert.FromBase64String((string)record["d"]!));

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(50))
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
    }
}

/// <summary>
/// A controller on a thread of its own, ticked as the window's timer ticks it. Its calls,
/// continuations and progress reports run there one after another in the order they were queued,
/// as on the window's message loop; State is the last state it pushed.
/// </summary>
internal sealed class Driven : SynchronizationContext, IAsyncDisposable
{
    private readonly BlockingCollection<Action> queue = new();
    public ClientController Controller = null!;
    public volatile JsonNode? State;

    public Driven(string settings)
    {
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (Action action in queue.GetConsumingEnumerable()) action();
        }) { IsBackground = true }.Start();
        Run(() => Controller = new ClientController(settings));
        Controller.StateChanged += json => State = JsonNode.Parse(json);
    }

    public override void Post(SendOrPostCallback callback, object? state) => queue.Add(() => callback(state));

    /// <summary>Runs on the controller's thread and waits for it.</summary>
    public void Run(Action action)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        queue.Add(() =>
        {
            try { action(); } catch (Exception e) { error = e; }
            done.Set();
        });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public void Start() => Run(Controller.Start);

    public void HandleCommand(string command) => Run(() => Controller.HandleCommand(command));

    public JsonNode Until(Func<JsonNode, bool> condition, int seconds = 20, bool tick = false)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(100))
        {
            if (tick) Run(Controller.Tick);
            if (State is JsonNode state && condition(state)) return state;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("state: " + State?.ToJsonString());
        }
    }

    public ValueTask DisposeAsync()
    {
        ValueTask disposing = default;
        Run(() => disposing = Controller.DisposeAsync());
        return disposing;
    }
}
