/*
 * The last stage of the capture chain. Frames become compact records in the current batch; a timer
 * sends the batch every FlushSeconds, and a batch that passes MaxBatchBytes goes at once. A batch
 * is an envelope line and one line per record, gzip-compressed, posted to the ingest address with
 * the token. A refused or failed batch is spooled to disk and sent again later, oldest first.
 */
using Privirex;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Companion
{
	/// <summary>Выгрузка кадров пачками на сервер, с отложенной отправкой при сбоях.</summary>
	public sealed class TelemetryUploader : IBufferSink, IAsyncDisposable
	{
		/// <summary>
		/// Age limit for the worlds that GetActiveWorldNames reports.
		/// </summary>
		private static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(1);

		private readonly Config _config;
		private readonly int? _clientRev;
		/// <summary>
		/// Session id is the start time in milliseconds. It goes into every envelope and every
		/// spool file name, so batches from different runs never share a file name even though seq
		/// restarts at 1.
		/// </summary>
		private readonly long _session = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		private readonly HttpClient _http = SyncTransport.CreateClient(TimeSpan.FromSeconds(30));
		private readonly System.Threading.Timer _timer;
		/// <summary>
		/// Allows one flush at a time. Timer, full-batch and spool-signal triggers all wait here,
		/// so batches are taken, numbered and sent one after another.
		/// </summary>
		private readonly SemaphoreSlim _sending = new(1, 1);
		/// <summary>
		/// Guards _batch, Pending, _newest and _activeWorlds, which Write changes on the capture
		/// thread.
		/// </summary>
		private readonly object _gate = new();
		private readonly StringBuilder _batch = new();
		private readonly Dictionary<int, DateTime> _activeWorlds = new();
		private long _seq;
		/// <summary>
		/// Starts at construction time, so the first timed spool retry waits SpoolRetrySeconds
		/// unless SignalSpool comes first.
		/// </summary>
		private DateTime _lastSpoolTry = DateTime.UtcNow;
		private bool _spoolSignalled;
		private CapturedFrame? _newest;

		/// <summary>
		/// UploadedBytes counts gzip-compressed body bytes.
		/// </summary>
		public long UploadedBatches, UploadedBytes, SpooledBatches, FailedUploads;
		public int Pending, Queued, ConsecutiveFailures;
		/// <summary>
		/// Set by SendAsync on a 401, and nothing in this class resets it. Once it is set, Write
		/// drops frames and FlushAsync returns without sending.
		/// </summary>
		public volatile bool AuthRejected;

		public TelemetryUploader(Config config, int? clientRev)
		{
			_config = config;
			_clientRev = clientRev;
			// Queued starts with the spool files already on disk.
			Queued = CountSpooled(config);
			// The first tick comes one FlushSeconds after construction and then repeats every
			// FlushSeconds. The flush task is not awaited.
			_timer = new System.Threading.Timer(_ => _ = FlushAsync(), null, TimeSpan.FromSeconds(config.FlushSeconds), TimeSpan.FromSeconds(config.FlushSeconds));
		}

		public void Write(CapturedFrame frame)
		{
			if (AuthRejected) return;
			string line = JsonSerializer.Serialize(new CompactRecord
			{
				Timestamp = frame.Timestamp,
				StreamId = frame.StreamId,
				Kind = frame.Kind,
				Opcode = frame.Opcode,
				Parameter = frame.Parameter,
				Payload = Convert.ToBase64String(frame.Payload),
				Host = frame.Host,
				WorldId = frame.WorldId,
			});
			bool full;
			lock (_gate)
			{
				_batch.Append(line).Append('\n');
				Pending++;
				_newest = frame;
				if (frame.WorldId is int world) _activeWorlds[world] = DateTime.UtcNow;
				// The limit is compared with the character count of the uncompressed record text,
				// not with gzip bytes. The flush runs on the thread pool, so Write does not wait
				// for the network.
				full = _batch.Length > _config.MaxBatchBytes;
			}
			if (full) _ = Task.Run(FlushAsync);
		}

		/// <summary>Будит повторную отправку отложенных пачек.</summary>
		public void SignalSpool()
		{
			// Makes the next flush resend the spool even if SpoolRetrySeconds has not passed.
			_spoolSignalled = true;
			_ = Task.Run(FlushAsync);
		}

		private async Task FlushAsync()
		{
			await _sending.WaitAsync();
			try
			{
				if (AuthRejected) return;
				var batch = TakeBatch();
				if (batch != null)
				{
					var status = await SendAsync(batch.Value.Body);
					// A 2xx counts as sent. No response, or any other status except 401, spools
					// the batch. A batch refused with 401 is dropped, since sending stops anyway.
					if (IsSuccess(status)) Sent(batch.Value.Body.Length);
					else if (status != HttpStatusCode.Unauthorized) Spool(batch.Value.Seq, batch.Value.Body);
				}
				// The spool retry runs after every flush that is signalled or comes
				// SpoolRetrySeconds after the last retry, even when the new batch was just
				// spooled.
				if (_spoolSignalled || DateTime.UtcNow - _lastSpoolTry > TimeSpan.FromSeconds(_config.SpoolRetrySeconds))
					await ResendSpoolAsync();
			}
			finally
			{
				_sending.Release();
			}
		}

		private (long Seq, byte[] Body)? TakeBatch()
		{
			string records;
			lock (_gate)
			{
				// With no frames, no batch is built or numbered, but the spool retry below still
				// runs.
				if (Pending == 0) return null;
				records = _batch.ToString();
				_batch.Clear();
				Pending = 0;
			}
			// Incremented outside _gate but always under _sending, so batches are numbered 1, 2, 3
			// in send order.
			long seq = ++_seq;
			string envelope = JsonSerializer.Serialize(new LogEnvelope
			{
				Host = _config.Hostname,
				Machine = _config.MachineId,
				Seq = seq,
				Session = _session,
				Rev = _clientRev,
				Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				MinPayload = _config.MinPayload,
			});
			using var buffer = new MemoryStream();
			using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal))
			{
				// The body is the envelope line followed by the records, each ending in a newline.
				byte[] text = Encoding.UTF8.GetBytes(envelope + "\n" + records);
				gzip.Write(text, 0, text.Length);
			}
			// The gzip stream is disposed before ToArray so its final block and trailer are in the
			// buffer.
			return (seq, buffer.ToArray());
		}

		/// <summary>The server's answer, or null when none came; a 401 stops all sending.</summary>
		private async Task<HttpStatusCode?> SendAsync(byte[] body)
		{
			try
			{
				using var content = new ByteArrayContent(body);
				content.Headers.ContentType = new MediaTypeHeaderValue("application/x-ndjson");
				content.Headers.ContentEncoding.Add("gzip");
				using var request = new HttpRequestMessage(HttpMethod.Post, _config.IngestUrl) { Content = content };
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.Token);
				using var response = await _http.SendAsync(request);
				if (response.StatusCode == HttpStatusCode.Unauthorized) AuthRejected = true;
				return response.StatusCode;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Only 200–299 counts as success, and a null status (no response) counts as failure.
		/// </summary>
		private static bool IsSuccess(HttpStatusCode? status) => status is >= (HttpStatusCode)200 and <= (HttpStatusCode)299;

		private void Sent(int bytes)
		{
			UploadedBatches++;
			UploadedBytes += bytes;
			ConsecutiveFailures = 0;
		}

		private void Spool(long seq, byte[] body)
		{
			FailedUploads++;
			ConsecutiveFailures++;
			try
			{
				Directory.CreateDirectory(_config.SpoolDir);
				File.WriteAllBytes(Path.Combine(_config.SpoolDir, $"{_session}-{seq}.ndjson.gz"), body);
				SpooledBatches++;
			}
			catch (Exception) { }
			Queued = CountSpooled(_config);
		}

		private async Task ResendSpoolAsync()
		{
			_spoolSignalled = false;
			_lastSpoolTry = DateTime.UtcNow;
			if (!Directory.Exists(_config.SpoolDir)) return;
			// Files are resent oldest first by write time, with the name breaking ties.
			var files = new DirectoryInfo(_config.SpoolDir).GetFiles("*.ndjson.gz")
				.OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal);
			foreach (var file in files)
			{
				byte[] body;
				try { body = File.ReadAllBytes(file.FullName); }
				catch (Exception) { continue; }
				var status = await SendAsync(body);
				if (!IsSuccess(status))
				{
					if (status != HttpStatusCode.Unauthorized)
					{
						FailedUploads++;
						ConsecutiveFailures++;
					}
					// Stops at the first failure, and the rest wait for the next retry. A 401 is
					// not counted as a failure, since AuthRejected is already set.
					break;
				}
				Sent(body.Length);
				// If deletion fails, the file stays and is sent again on a later retry.
				try { file.Delete(); } catch (Exception) { }
			}
			Queued = CountSpooled(_config);
		}

		public async ValueTask DisposeAsync()
		{
			// The timer is disposed first so it starts no new flush. The final flush then sends or
			// spools whatever is pending before the client is disposed.
			_timer.Dispose();
			await FlushAsync();
			_http.Dispose();
		}

		/// <summary>Отложенные пачки на диске.</summary>
		public static int CountSpooled(Config config) =>
			Directory.Exists(config.SpoolDir) ? Directory.GetFiles(config.SpoolDir, "*.ndjson.gz").Length : 0;

		/// <summary>Миры из /sync: [{"id": 1, "name": "…"}]; null, если это не массив.</summary>
		public static IReadOnlyDictionary<int, string>? ParseWorlds(JsonElement servers)
		{
			if (servers.ValueKind != JsonValueKind.Array) return null;
			var worlds = new Dictionary<int, string>();
			foreach (var server in servers.EnumerateArray())
			{
				// Elements that are not objects, or lack an int "id" or a string "name", are
				// skipped. If an id repeats, the later name wins.
				if (server.ValueKind == JsonValueKind.Object
					&& server.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out int n)
					&& server.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
					worlds[n] = name.GetString()!;
			}
			return worlds;
		}

		/// <summary>Коды операций числами или строками ("0x02CB", "715"); null, если это не массив.</summary>
		public static HashSet<ushort>? ParseOpcodeSet(JsonElement codes)
		{
			if (codes.ValueKind != JsonValueKind.Array) return null;
			var set = new HashSet<ushort>();
			foreach (var code in codes.EnumerateArray())
			{
				// A number is kept only if it fits a ushort: 715 is kept, 70000 is skipped.
				// Strings go to Config.ParseOpcode, and other kinds are skipped.
				ushort? value = code.ValueKind == JsonValueKind.Number
					? code.TryGetUInt16(out ushort n) ? n : null
					: code.ValueKind == JsonValueKind.String ? Config.ParseOpcode(code.GetString()) : null;
				if (value.HasValue) set.Add(value.Value);
			}
			return set;
		}

		/// <summary>Имена миров, кадры которых приходили за последнюю минуту.</summary>
		public string[] GetActiveWorldNames()
		{
			lock (_gate)
			{
				// Old entries are filtered out here but never removed from the dictionary. Worlds
				// with no name from GetWorldName are left out by OfType<string>.
				return _activeWorlds.Where(w => DateTime.UtcNow - w.Value < ActiveWindow)
					.Select(w => _config.GetWorldName(w.Key)).OfType<string>().ToArray();
			}
		}

		/// <summary>Сервер самого нового кадра: имя его мира, иначе адрес; true — мир не из списка.</summary>
		public (string?, bool) DescribeActiveStreams()
		{
			CapturedFrame? newest;
			lock (_gate) newest = _newest;
			if (newest == null) return (null, false);
			string? world = newest.WorldId is int id ? _config.GetWorldName(id) : null;
			// For a frame with a WorldId whose name is known, returns (name, false). With no
			// WorldId or no known name, returns (Host, true).
			return (world ?? newest.Host, world == null);
		}
	}
}
