using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Companion;

/// <summary>
/// Maps each game server IP to a world ID, learned from the ArcheAge client logs:
///   - log header    "connection requested to: &lt;ip&gt;:&lt;port&gt;"   (connect IP/port)
///   - later in log  "Show current world Id[&lt;id&gt;]"                 (the IP's world)
/// A small JSON cache keeps what has been learned.
/// </summary>
public static class WorldRegistry
{
    private static readonly ConcurrentDictionary<string, int> _known = new(); // ip -> world
    private static long _lastScanTick;

    private static readonly Regex ConnReqPattern = new(@"connection requested to:\s*(\d+\.\d+\.\d+\.\d+):\d+");

    private static readonly Regex WorldIdPattern = new(@"Show current world Id\[(\d+)\]");

    static string StorePath => Path.Combine(Privirex.Config.Dir, "worlds.json");

    public static int? GetKnownWorldId(string ip) =>
        _known.TryGetValue(ip, out var w) ? w : null;

    public static IReadOnlyDictionary<string, int> Known => _known;

    public static void Load()
    {
        try
        {
            if (!File.Exists(StorePath))
                return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(StorePath));
            if (loaded != null)
                foreach (var (k, v) in loaded)
                    _known[k] = v;
        }
        catch (Exception) { /* corrupt cache: just rebuild it */ }
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Privirex.Config.Dir);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(_known.ToDictionary(kv => kv.Key, kv => kv.Value)));
        }
        catch (Exception) { }
    }

    // parse state carried between lines / across calls
    static readonly Dictionary<string, LogFileState> _files = new();
    static readonly object _scanLock = new();
    static readonly TimeSpan _scanRecentAge = TimeSpan.FromHours(12);

    class LogFileState
    {
        public long ReadOffset;
        public string PartialLine = "";
        public string? PendingWorld;
    }

    // Only recently written log files are read, continuing from where the last scan stopped.
    public static void ScanLogs()
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        // Calls within two seconds of the last scan return at once. This check runs outside the
        // lock, so two threads can both get past it.
        if (now - _lastScanTick < 2000)
            return;
        _lastScanTick = now;

        lock (_scanLock)
        {
            foreach (var dir in EnumerateLogDirs())
            {
                FileInfo[] logs;
                try { logs = new DirectoryInfo(dir).GetFiles("ArcheAge*.log"); }
                catch (Exception) { continue; }
                foreach (var f in logs)
                {
                    if (DateTime.UtcNow - f.LastWriteTimeUtc > _scanRecentAge)
                        continue;
                    ScanFile(f);
                }
            }
        }
    }

    static void ScanFile(FileInfo fi)
    {
        if (!_files.TryGetValue(fi.FullName, out var st))
            _files[fi.FullName] = st = new LogFileState();
        try
        {
            using var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than the saved offset was truncated or replaced, so reading restarts
            // from the top and the old partial line is discarded.
            if (fs.Length < st.ReadOffset)
            {
                st.ReadOffset = 0;
                st.PartialLine = "";
            }
            if (fs.Length == st.ReadOffset)
                return;

            fs.Seek(st.ReadOffset, SeekOrigin.Begin);
            using var sr = new StreamReader(fs);
            // The text left unfinished by the previous read is put in front, so a line split
            // across two scans is parsed as one line.
            var data = st.PartialLine + sr.ReadToEnd();
            // The offset is set to where the read stopped, so bytes written after it are read on
            // the next scan.
            st.ReadOffset = fs.Position;

            var lines = data.Split('\n');
            // The last piece has no newline after it yet, so it is kept for the next scan. For
            // "a\nb" that is "b"; for "a\n" it is "".
            st.PartialLine = lines[^1];
            for (int i = 0; i < lines.Length - 1; i++)
                ParseLine(st, lines[i]);
        }
        catch (IOException) { }
    }

    static void ParseLine(LogFileState st, string line)
    {
        var m = ConnReqPattern.Match(line);
        if (m.Success)
        {
            // A new connect line replaces any earlier IP that never got a world line, so each
            // world ID goes to the most recent connect.
            st.PendingWorld = m.Groups[1].Value;
            return;
        }
        if (st.PendingWorld == null)
            return;

        var w = WorldIdPattern.Match(line);
        if (!w.Success || !int.TryParse(w.Groups[1].Value, out int world))
            return;

        string ip = st.PendingWorld;
        // Cleared so that a second world line without a new connect cannot be credited to the same
        // IP.
        st.PendingWorld = null;
        // The file is written only when the mapping is new or changed, so repeated sessions on one
        // world cause no writes.
        if (!_known.TryGetValue(ip, out var prev) || prev != world)
        {
            _known[ip] = world;
            Save();
        }
    }

    static IEnumerable<string> EnumerateLogDirs()
    {
        // the client may have My Documents under OneDrive, or plain Documents
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ArcheAge"),
            Path.Combine(userProfile, "OneDrive", "Documents", "ArcheAge"),
            Path.Combine(userProfile, "Documents", "ArcheAge"),
        }.Distinct().Where(Directory.Exists);
    }
}
