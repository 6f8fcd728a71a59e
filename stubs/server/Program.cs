// Stand-in for the product's server, for runs and tests on this machine: it is not the real
// service. HTTP on 127.0.0.1 with pairing (a plain sign-in stand-in with a page to approve or deny
// a code), the account (/me), /sync from a JSON file, notices, the ingest endpoint that unpacks and
// prints each batch, the update feed for a file named on the command line, and the site's pages.
// Answers to /me, /sync and /notices are encrypted with the caller's token as the program expects.
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed record IngestBatch(long Seq, JsonObject Envelope, List<JsonObject> Records);

public readonly record struct Reply(int Status, byte[] Body, string Type)
{
    public Reply(int status, string text, string type) : this(status, Encoding.UTF8.GetBytes(text), type) { }
}

public sealed class ServerStandIn : IDisposable
{
    private sealed class Pairing
    {
        public required string Id, Code;
        public required DateTime Expires;
        public string Status = "pending";
        public string? Token;
    }

    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private readonly Dictionary<string, Pairing> pairings = new();
    private readonly Dictionary<string, string> tokens = new(); // token -> account name
    private readonly List<JsonNode> notices = new();
    private readonly string syncFile;
    private readonly int pairSeconds;

    /// <summary>Batches accepted at the ingest endpoint, in order.</summary>
    public List<IngestBatch> Batches { get; } = new();

    /// <summary>The program file offered by the update feed, and its notes.</summary>
    public string? UpdateFile { get; set; }
    public string UpdateNotes { get; set; } = "Исправления и улучшения.";

    /// <summary>The version the feed announces; by default the file's own assembly version.</summary>
    public string? UpdateVersion { get; set; }

    public string BaseUrl { get; }

    public ServerStandIn(int port, string syncFile, int pairSeconds = 300)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        this.syncFile = syncFile;
        this.pairSeconds = pairSeconds;
        listener.Prefixes.Add(BaseUrl + "/");
    }

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Dispose() => listener.Close();

    public static int Main(string[] args)
    {
        string Arg(string name, string fallback) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var server = new ServerStandIn(int.Parse(Arg("--port", "8790")),
            Arg("--sync", Path.Combine(AppContext.BaseDirectory, "sync.json")), int.Parse(Arg("--pair-seconds", "300")))
        {
            UpdateFile = Arg("--update", "") is { Length: > 0 } update ? Path.GetFullPath(update) : null,
        };
        server.UpdateNotes = Arg("--notes", server.UpdateNotes);
        server.UpdateVersion = Arg("--update-version", "") is { Length: > 0 } version ? version : null;
        server.Start();
        Console.WriteLine($"server stand-in on {server.BaseUrl}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string path = request.Url!.AbsolutePath.TrimEnd('/');
            string method = request.HttpMethod;
            Reply reply = (method, path) switch
            {
                ("POST", "/pair") => StartPairing(),
                ("GET", "/pair") => Page("Вход в компаньон", PairingPage(request.QueryString["code"] ?? "")),
                ("POST", "/pair/approve" or "/pair/deny") => Answer(ReadForm(request), approve: path == "/pair/approve"),
                ("GET", _) when path.StartsWith("/pair/", StringComparison.Ordinal) => PollPairing(path.Substring(6)),
                ("GET", "/me") => WithAccount(request, (token, name) => Encrypted(token, new JsonObject { ["user"] = new JsonObject { ["name"] = name } })),
                ("DELETE", "/me") => WithAccount(request, (token, _) => { lock (gate) tokens.Remove(token); return new(204, "", "text/plain"); }),
                ("GET", "/sync") => WithAccount(request, (token, _) => Sync(token, request.QueryString["rev"])),
                ("GET", "/notices") => WithAccount(request, (token, _) => Notices(token)),
                ("POST", "/notices") => AddNotice(request),
                ("POST", "") => WithAccount(request, (_, _) => Ingest(request)),
                ("GET", "/update.json") => Feed(),
                ("GET", "/download/privirex.exe") when UpdateFile != null => new(200, File.ReadAllBytes(UpdateFile), "application/octet-stream"),
                ("GET", "/my" or "/events" or "/about") => Page("Privirex", $"<p>Страница {path} сайта.</p>"),
                _ => new(404, "not found", "text/plain"),
            };
            response.StatusCode = reply.Status;
            response.ContentType = reply.Type;
            response.ContentLength64 = reply.Body.Length;
            response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{request.HttpMethod} {request.Url}: {ex.Message}");
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private Reply StartPairing()
    {
        var pairing = new Pairing
        {
            Id = Guid.NewGuid().ToString("N"),
            Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(),
            Expires = DateTime.UtcNow.AddSeconds(pairSeconds),
        };
        lock (gate) pairings[pairing.Id] = pairing;
        Console.WriteLine($"pairing code {pairing.Code}: {BaseUrl}/pair?code={pairing.Code}");
        return Json(new JsonObject { ["id"] = pairing.Id, ["code"] = pairing.Code, ["expires_in"] = pairSeconds, ["interval"] = 1 });
    }

    private Reply PollPairing(string id)
    {
        lock (gate)
        {
            if (!pairings.TryGetValue(id, out var pairing)) return new(404, "unknown pairing", "text/plain");
            if (pairing.Status == "pending" && DateTime.UtcNow > pairing.Expires) pairing.Status = "expired";
            return Json(new JsonObject { ["status"] = pairing.Status, ["token"] = pairing.Token });
        }
    }

    private Reply Answer(System.Collections.Specialized.NameValueCollection form, bool approve)
    {
        string? code = form["code"], name = form["name"];
        lock (gate)
        {
            var pairing = pairings.Values.FirstOrDefault(p => p.Code == code && p.Status == "pending" && DateTime.UtcNow <= p.Expires);
            if (pairing == null) return Page("Вход в компаньон", "<p>Код не найден или истёк.</p>");
            pairing.Status = approve ? "approved" : "denied";
            if (approve)
            {
                pairing.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                tokens[pairing.Token] = string.IsNullOrWhiteSpace(name) ? "Игрок" : name!;
            }
        }
        Console.WriteLine($"pairing code {code} {(approve ? "approved" : "denied")}");
        return Page("Вход в компаньон", approve ? "<p>Вход подтверждён.</p>" : "<p>Вход отклонён.</p>");
    }

    private static string PairingPage(string code)
    {
        string encoded = WebUtility.HtmlEncode(code);
        return $"<p>Код: <b>{encoded}</b></p>"
            + $"<form method=post action=/pair/approve><input type=hidden name=code value=\"{encoded}\">Имя: <input name=name value=Игрок> <button>Подтвердить</button></form>"
            + $"<form method=post action=/pair/deny><input type=hidden name=code value=\"{encoded}\"><button>Отклонить</button></form>";
    }

    private Reply WithAccount(HttpListenerRequest request, Func<string, string, Reply> handler)
    {
        string? header = request.Headers["Authorization"];
        string? token = header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
        string? name;
        lock (gate) name = token != null && tokens.TryGetValue(token, out var n) ? n : null;
        return name == null ? new Reply(401, "unauthorized", "text/plain") : handler(token!, name);
    }

    private Reply Sync(string token, string? rev)
    {
        var sync = JsonNode.Parse(File.ReadAllText(syncFile))!;
        Console.WriteLine($"sync rev={rev ?? "-"}");
        return Encrypted(token, new JsonObject { ["servers"] = sync["servers"]?.DeepClone(), ["allow"] = sync["allow"]?.DeepClone(), ["block"] = sync["block"]?.DeepClone() });
    }

    private Reply Notices(string token)
    {
        lock (gate)
            return Encrypted(token, new JsonObject
            {
                ["now"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["notices"] = new JsonArray(notices.Select(n => n.DeepClone()).ToArray()),
            });
    }

    private Reply AddNotice(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        if (JsonNode.Parse(reader.ReadToEnd()) is not JsonObject notice || notice["id"] == null || notice["title"] == null || notice["at"] == null)
            return new(400, "a notice needs id, title and at", "text/plain");
        lock (gate) notices.Add(notice);
        Console.WriteLine($"notice {notice["id"]} at {notice["at"]}");
        return new(201, "", "text/plain");
    }

    private Reply Ingest(HttpListenerRequest request)
    {
        Stream input = request.InputStream;
        if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            input = new GZipStream(input, CompressionMode.Decompress);
        string[] lines;
        using (var reader = new StreamReader(input, Encoding.UTF8))
            lines = reader.ReadToEnd().Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || JsonNode.Parse(lines[0]) is not JsonObject envelope
            || (int?)envelope["batch"] != 1 || envelope["seq"] == null || envelope["session"] == null)
            return new(400, "bad envelope", "text/plain");
        var records = lines.Skip(1).Select(l => (JsonObject)JsonNode.Parse(l)!).ToList();
        var batch = new IngestBatch((long)envelope["seq"]!, envelope, records);
        lock (gate) Batches.Add(batch);
        string kinds = string.Join(",", records.GroupBy(r => (string?)r["k"]).Select(g => $"{g.Key}:{g.Count()}"));
        string opcodes = string.Join(",", records.Select(r => (int?)r["o"]).OfType<int>().Distinct().Select(o => $"0x{o:X4}"));
        Console.WriteLine($"batch seq={batch.Seq} rev={envelope["rev"]} records={records.Count} kinds={kinds} opcodes={opcodes}");
        return new(200, "{}", "application/json");
    }

    private Reply Feed()
    {
        if (UpdateFile == null || !File.Exists(UpdateFile)) return new(404, "no update", "text/plain");
        using var sha = SHA256.Create();
        using var file = File.OpenRead(UpdateFile);
        return Json(new JsonObject
        {
            ["version"] = UpdateVersion ?? AssemblyName.GetAssemblyName(UpdateFile).Version!.ToString(3),
            ["notes"] = UpdateNotes,
            ["url"] = BaseUrl + "/download/privirex.exe",
            ["sha256"] = Convert.ToHexString(sha.ComputeHash(file)).ToLowerInvariant(),
        });
    }

    private static Reply Json(JsonNode node) => new(200, node.ToJsonString(), "application/json");

    private static Reply Page(string title, string body) =>
        new(200, $"<!doctype html><meta charset=utf-8><title>{title}</title><h1>{title}</h1>{body}", "text/html; charset=utf-8");

    /// <summary>base64 of a random IV and AES-256-CBC of the JSON, keyed by SHA-256 of the token.</summary>
    public static Reply Encrypted(string token, JsonNode node)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        aes.GenerateIV();
        byte[] plain = Encoding.UTF8.GetBytes(node.ToJsonString());
        using var encryptor = aes.CreateEncryptor();
        return new(200, Convert.ToBase64String([.. aes.IV, .. encryptor.TransformFinalBlock(plain, 0, plain.Length)]), "text/plain");
    }

    private static System.Collections.Specialized.NameValueCollection ReadForm(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        return System.Web.HttpUtility.ParseQueryString(text.Length > 0 ? text : request.Url!.Query);
    }
}
