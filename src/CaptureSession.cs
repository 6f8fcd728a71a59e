/*
 * Starts and stops live capture on network adapters and feeds each packet through a fixed chain:
 * TCP packet handler, stream reassembler, frame reassembler, then telemetry uploader. Start builds
 * the chain from the uploader inward, because each stage takes the next one in its constructor,
 * and only then opens the adapters. Packets from the capture threads reach the chain under a lock
 * on the TCP handler. StopAsync closes the adapters before it disposes the uploader. Statistics
 * read each stage's counters and fall back to zero when no stage has been built.
 */
using Privirex;
using System;
using System.Collections.Generic;
using SharpPcap;

namespace Companion
{
	/// <summary>
	/// Сеанс захвата: открывает адаптеры и ведёт пакеты через сборку потоков
	/// и разбор кадров к выгрузке.
	/// </summary>
	public sealed class CaptureSession : System.IAsyncDisposable
	{
		/// <summary>
		/// The last stage of the chain, and the only stage that is released on stop or on a failed
		/// start.
		/// </summary>
		private TelemetryUploader _buffer;
		private FrameReassembler _handler;
		private StreamReassembler _assembler;
		private TcpPacketHandler _writer;

		private readonly List<ILiveDevice> _devices = new List<ILiveDevice>();

		/// <summary>Захват уже идёт.</summary>
		public bool Running { get; private set; }

		/// <summary>Версия клиента, с которой идёт захват.</summary>
		public int? ClientRev { get; private set; }

		public Config Config { get; private set; }

		/// <summary>
		/// Стартует захват: сначала создает конвейер, затем открывает адаптеры.
		/// Если адаптеры не выбраны, берутся все доступные.
		/// </summary>
		public void Start(Config p)
		{
			// A second Start while running returns with no change, so adapters are never opened
			// twice.
			if (Running) return;

			Config = p;
			ClientRev = RevisionReader.ReadRevision();

			WorldRegistry.Load();
			WorldRegistry.ScanLogs();

			_buffer = new TelemetryUploader(p, ClientRev);
			_handler = new FrameReassembler(p, _buffer);
			_assembler = new StreamReassembler(_handler);
			// Built last because it wraps the other stages; the arrival handler reaches the whole
			// chain through this field.
			_writer = new TcpPacketHandler(p, _assembler);

			foreach (var device in CaptureDeviceList.Instance)
			{
				// An empty device list means every adapter is opened; otherwise only adapters
				// whose names exactly match a listed name are opened.
				if (p.Devices.Length != 0 && !p.Devices.Contains(device.Name))
					continue;

				try
				{
					// Mode None sets no device mode flags, and ReadTimeout of 500 ms limits how
					// long one read waits.
					device.Open(new DeviceConfiguration
					{
						Mode = DeviceModes.None,
						ReadTimeout = 500,
					});

					device.Filter = p.Filter;
					// The handler is attached before StartCapture, so no early packet arrives
					// without it.
					device.OnPacketArrival += new PacketArrivalEventHandler(this.OnPacketArrival);
					device.StartCapture();
					// Only adapters that started are added to the list, so StopAsync closes only
					// these.
					_devices.Add(device);
				}
				catch (System.Exception)
				{
					// Только этот адаптер выходит из списка, остальные продолжают работу;
					// открытый адаптер закрывается, с ним снимается и обработчик
					device.Close();
				}
			}

			if (_devices.Count == 0)
			{
				// With no adapter open, the uploader built above is disposed before the throw, and
				// Running stays false, so Start can be called again.
				if (_buffer != null)
					_buffer.DisposeAsync().AsTask().GetAwaiter().GetResult();
				_buffer = null;
				throw new System.InvalidOperationException(
					"Не удалось открыть ни одного адаптера. Установлен ли Npcap?");
			}

			Running = true;
		}

		/// <summary>Каждый пришедший пакет сразу передаётся обработчику TCP.</summary>
		private void OnPacketArrival(object p, PacketCapture q)
		{
			// The field is read once into a local, so the null check and the call use the same
			// instance.
			var writer = _writer;
			if (writer == null) return;

			// Adapters raise arrivals on their own threads; the lock makes the single chain handle
			// one packet at a time.
			lock (writer)
			{
				writer.HandlePacket(q.GetPacket());
			}
		}

		/// <summary>Счётчики захвата, разбора кадров и выгрузки.</summary>
		public EngineStats GetStats()
		{
			// Before Start every counter reads zero, and Queued instead counts the spooled batches
			// found through the saved Config.
			return new EngineStats(
				_writer?.PacketCount ?? 0,
				_writer?.ServerPacketCount ?? 0,
				_assembler?.StreamCount ?? 0,
				_handler?.framesParsed ?? 0,
				_handler?.framesEmitted ?? 0,
				_handler?.framesFiltered ?? 0,
				_buffer?.UploadedBatches ?? 0,
				_buffer?.UploadedBytes ?? 0,
				_buffer?.SpooledBatches ?? 0,
				_buffer?.FailedUploads ?? 0,
				_buffer?.Pending ?? 0,
				ClientRev,
				_buffer?.Queued ?? (Config != null ? TelemetryUploader.CountSpooled(Config) : 0),
				_buffer?.ConsecutiveFailures ?? 0,
				_buffer?.AuthRejected ?? false,
				_buffer?.GetActiveWorldNames(),
				DescribeStreams().Item1,
				DescribeStreams().Item2);
		}

		private System.ValueTuple<string, bool> DescribeStreams()
		{
			return _buffer?.DescribeActiveStreams() ?? new System.ValueTuple<string, bool>(null, false);
		}

		/// <summary>Будит повторную отправку отложенных пакетов.</summary>
		public void RequestSync() => _buffer?.SignalSpool();

		/// <summary>Останавливает захват и закрывает выгрузку.</summary>
		public async System.Threading.Tasks.Task StopAsync()
		{
			if (!Running) return;
			// Running is cleared first, so a repeated call returns at once.
			Running = false;

			foreach (var device in _devices)
			{
				try
				{
					// A failure on one adapter is caught, so the remaining adapters still stop and
					// close.
					device.StopCapture();
					device.Close();
				}
				catch (System.Exception)
				{
					// Устройство уже закрыто, просто забываем его
				}
			}

			_devices.Clear();

			if (_buffer != null)
			{
				// The uploader is disposed only after every adapter has stopped capturing.
				await _buffer.DisposeAsync();
				_buffer = null;
			}
		}

		public async System.Threading.Tasks.ValueTask DisposeAsync()
		{
			await StopAsync();
		}
	}
}
