using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Privirex;

/// <summary>
/// Everything zalnezo needs to know, loaded from `.zalnezo` in %LOCALAPPDATA%\PrivirexGG.
/// </summary>
public sealed class Config
{
	/// <summary>Configuration lives in %LOCALAPPDATA%\PrivirexGG\.</summary>
	public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneZo");

	/// <summary>The config file zalnezo reads: %LOCALAPPDATA%\PrivirexGG\.zalnezo</summary>
	public static readonly string DefaultPath = Path.Combine(Dir, ".zalnezo");
	public const string FileName = ".zalnezo";

	/// <summary>Where zalnezo logs errors.</summary>
	public static readonly string ErrorLogPath = Path.Combine(Dir, "privirex-error.log");

	/// <summary>
	/// Both fields are volatile because the sets may be swapped while other threads read them.
	/// Readers take the reference once and use that snapshot.
	/// </summary>
	private volatile IReadOnlyDictionary<int, string>? _worlds;
	private volatile ISet<ushort>? _allowed;

	// ---- the settings .zalnezo can override ----------
	// .zalnezo is JSON; every key is optional and anything missing keeps its default.
	// endpoint: where batches and API calls go.
	public string Endpoint { get; set; } = "https://ingest.privirex.example";

	public string? Token { get; set; }
	/// <summary>
	/// This is null until Finish runs, and it stays null when Endpoint is not a valid http(s) URL.
	/// </summary>
	[JsonIgnore] public string? ApiBase { get; private set; } // Endpoint normalized to scheme://host[:port]
	[JsonIgnore] public string? IngestUrl => ApiBase is null ? null : ApiBase + "/";

	[JsonIgnore] public string Filter => "tcp and port 1239"; // the exchange is TCP/1239

	// Server-side ports of the captured traffic.
	[JsonIgnore] public int[] ServerPorts => [1239];
	[JsonIgnore] public HashSet<int> ServerPortSet { get; private set; } = [];

	// world id -> a readable label, or null when none is known.
	[JsonIgnore]
	public IReadOnlyDictionary<int, string>? Worlds
	{
		get => _worlds;
		set => _worlds = value;
	}

	/// <summary>The label for world id <paramref name="id"/>, or null if unknown.</summary>
	public string? GetWorldName(int id) => _worlds != null && _worlds.TryGetValue(id, out var w) ? w : null;

	// Which capture interfaces zalnezo listens on. Empty = the default set.
	[JsonIgnore] public string[] Devices => [];

	// ---- the things you should never need to touch (code defaults) ---------
	[JsonIgnore] public int MinPayload => 12;                 // below this, the segment carries no data

	// Opcodes that are never sent.
	[JsonIgnore] public HashSet<ushort> BlockedOpcodeSet { get; private set; } = [];

	/// <summary>Blocked opcodes as written (hex or decimal).</summary>
	[JsonIgnore] public string[] BlockOpcodes => ["0x02CB"];

	// How often zalnezo sends whatever it has captured (seconds).
	[JsonIgnore] public int FlushSeconds { get; } = 5;

	// Upper bound for a batch before it flushes early.
	[JsonIgnore] public int MaxBatchBytes { get; } = 1_000_000;

	// Identity of this machine.
	[JsonIgnore] public string Hostname { get; private set; } = Environment.MachineName;
	[JsonIgnore] public string MachineId { get; private set; } = "";

	// When the ingest endpoint is unreachable, batches are saved under
	// %LOCALAPPDATA%\PrivirexGG\spool\ and re-sent later.
	[JsonIgnore] public string SpoolDir => Path.Combine(Dir, "spool");
	[JsonIgnore] public int SpoolRetrySeconds { get; } = 30;

	/// <summary>
	/// Packet types zalnezo will forward.
	/// </summary>
	[JsonIgnore]
	public ISet<ushort>? AllowedOpcodes
	{
		get => _allowed;
		set => _allowed = value;
	}

	/// <summary>Accepts 0x1234, 0X1234, 4660, whatever. Bad input → null.</summary>
	public static ushort? ParseOpcode(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return null;
		s = s.Trim();
		try
		{
			// Decimal input goes through ushort.Parse, so values above 65535 or negative ones are
			// treated as bad input and return null.
			return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				? Convert.ToUInt16(s[2..], 16)
				: ushort.Parse(s);
		}
		catch (Exception ex) when (ex is FormatException or OverflowException) { return null; }
	}

	/// <summary>Writes this config to <paramref name="path"/> (creates the folder).</summary>
	public void Save(string path)
	{
		// Null values such as an unset Token are left out of the written file. JsonIgnore
		// properties are never written.
		var opts = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
		var dir = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
		File.WriteAllText(path, JsonSerializer.Serialize(this, opts));
	}

	/// <summary>
	/// Copies a settings file dropped in the app folder (the legacy location) into
	/// %LOCALAPPDATA%\PrivirexGG, and moves any legacy spool files along with it.
	/// </summary>
	public static void MigrateFromLegacyLocation(string dest)
	{
		try
		{
			// An existing file at dest always wins, and nothing is migrated or overwritten.
			if (File.Exists(dest)) return;

			foreach (var dir in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory }.Distinct())
			{
				var legacy = Path.Combine(dir, FileName);
				// This skips the case where the app folder or working directory already is the
				// config folder, so the file is not copied onto itself and then deleted.
				if (!File.Exists(legacy) || string.Equals(Path.GetFullPath(legacy), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
					continue;

				Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
				File.Copy(legacy, dest, overwrite: true);
				try { File.Delete(legacy); } catch (Exception) { } // safe to remove the old copy once the new one is in place

				var legacySpool = Path.Combine(dir, "spool");
				if (Directory.Exists(legacySpool))
				{
					var newSpool = Path.Combine(Config.Dir, "spool");
					Directory.CreateDirectory(newSpool);
					// Only *.ndjson.gz files are moved. A non-recursive delete fails if anything
					// else is left, and the folder then stays.
					foreach (var f in Directory.GetFiles(legacySpool, "*.ndjson.gz"))
						try { File.Move(f, Path.Combine(newSpool, Path.GetFileName(f)), overwrite: true); } catch (Exception) { }
					try { Directory.Delete(legacySpool, recursive: false); } catch (Exception) { }
				}
				// Only the first folder that holds a legacy file is migrated.
				break;
			}
		}
		catch (Exception) { }
	}

	/// <summary>A config with every default, finished as if loaded.</summary>
	public static Config CreateDefault()
	{
		return Finish(new Config());
	}

	/// <param name="path">Explicit settings file.</param>
	/// <returns>Complete config (never null).</returns>
	public static Config Load(string path)
	{
		var options = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true,
			ReadCommentHandling = JsonCommentHandling.Skip,
			AllowTrailingCommas = true,
		};

		// A missing file or a JSON literal null both give a default Config. Both paths still go
		// through Finish.
		var cfg = File.Exists(path)
			? JsonSerializer.Deserialize<Config>(File.ReadAllText(path), options) ?? new Config()
			: new Config();

		return Finish(cfg);
	}

	/// <summary>
	/// Finish fills the working sets and identity fields that are marked JsonIgnore, so it must run
	/// on every Config before use.
	/// </summary>
	private static Config Finish(Config cfg)
	{
		// blockOpcodes fills the working HashSet. Hex ("0x02CB") or bare decimal ("715") both come back as the same ushort.
		foreach (var s in cfg.BlockOpcodes)
		{
			var t = s.Trim();
			// Convert.ToUInt16 with base 16 accepts a leading "0x", so the prefix is not stripped
			// here. "0x02CB" and "715" both give 715.
			var v = t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				? Convert.ToUInt16(t, 16)
				: Convert.ToUInt16(t, 10);
			cfg.BlockedOpcodeSet.Add(v);
		}
		cfg.ServerPortSet = [.. cfg.ServerPorts];
		cfg.Hostname = NormalizedDeviceName(Environment.MachineName, "pc");
		cfg.MachineId = ReadMachineId();
		// `endpoint` is normalized to scheme://host[:port]; an invalid one is left as written.
		cfg.ApiBase = NormalizeBase(cfg.Endpoint);
		// Endpoint is overwritten only when it is a valid http(s) URL. Otherwise it stays as
		// written, and ApiBase and IngestUrl are null.
		if (cfg.ApiBase is not null) cfg.Endpoint = cfg.ApiBase;
		return cfg;
	}

	/// <summary>scheme://host[:port], no path — or null if it isn't a valid http(s) url.</summary>
	private static string? NormalizeBase(string? url)
	{
		if (string.IsNullOrWhiteSpace(url)) return null;
		if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)) return null;
		return u.IsDefaultPort ? u.Scheme + "://" + u.Host : $"{u.Scheme}://{u.Host}:{u.Port}";
	}

	/// <summary>
	/// A stable, machine-unique identity — Windows' own MachineGuid. Falls back to
	/// a hash of the machine name + user name if the registry read fails.
	/// </summary>
	private static string ReadMachineId()
	{
		try
		{
			// The 64-bit registry view is opened explicitly so a 32-bit process reads the same
			// MachineGuid as a 64-bit one, not a redirected copy.
			using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
									 .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
			if (key?.GetValue("MachineGuid") is string guid && guid.Trim().Length > 0) return guid.Trim();
		}
		catch (Exception) { }
		// The user name is part of the fallback, so two accounts on one machine get different ids
		// when the registry read fails.
		var fallback = Environment.MachineName + "|" + Environment.UserName;
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fallback));
		// SHA-256 gives 64 hex digits; the first 32 are kept and lowercased, so the fallback has
		// the same length on every machine.
		return Convert.ToHexString(hash)[..32].ToLowerInvariant();
	}

	private static string NormalizedDeviceName(string raw, string fallback)
	{
		// Only letters, digits, '-' and '_' survive, so "MY PC.local" becomes "MYPClocal". An
		// empty result falls back to the given name, and the result is capped at 64 characters.
		var s = new string(raw.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
		return s.Length > 0 ? s[..Math.Min(s.Length, 64)] : fallback;
	}
}
