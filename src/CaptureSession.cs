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
	public sealed class CaptureSession : IAsyncDisposable
	{
		/// <summary>
		/// The last stage of the chain, and the only stage that is released on stop or on a failed
		/// start.
		/// </summary>
		private TelemetryUploader _uploader;
		private FrameReassembler _frameReassembler;
		private StreamReassembler _streamReassembler;
		private TcpPacketHandler _tcpHandler;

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
		public void Start(Config config)
		{
			// A second Start while running returns with no change, so adapters are never opened
			// twice.
			if (Running) return;

			Config = config;
			ClientRev = RevisionReader.ReadRevision();

			WorldRegistry.Load();
			WorldRegistry.ScanLogs();

			_uploader = new TelemetryUploader(config, ClientRev);
			_frameReassembler = new FrameReassembler(config, _uploader);
			_streamReassembler = new StreamReassembler(_frameReassembler);
			// Built last because it wraps the other stages; the arrival handler reaches the whole
			// chain through this field.
			_tcpHandler = new TcpPacketHandler(config, _streamReassembler);

			foreach (var device in CaptureDeviceList.Instance)
			{
				// An empty device list means every adapter is opened; otherwise only adapters
				// whose names exactly match a listed name are opened.
				if (config.Devices.Length != 0 && !config.Devices.Contains(device.Name))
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

					device.Filter = config.Filter;
					// The handler is attached before StartCapture, so no early packet arrives
					// without it.
					device.OnPacketArrival += OnPacketArrival;
					device.StartCapture();
					// Only adapters that started are added to the list, so StopAsync closes only
					// these.
					_devices.Add(device);
				}
				catch (Exception)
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
				if (_uploader != null)
					_uploader.DisposeAsync().AsTask().GetAwaiter().GetResult();
				_uploader = null;
				throw new InvalidOperationException(
					"Не удалось открыть ни одного адаптера. Установлен ли Npcap?");
			}

			Running = true;
		}

		/// <summary>Каждый пришедший пакет сразу передаётся обработчику TCP.</summary>
		private void OnPacketArrival(object sender, PacketCapture e)
		{
			// The field is read once into a local, so the null check and the call use the same
			// instance.
			var tcpHandler = _tcpHandler;
			if (tcpHandler == null) return;

			// Adapters raise arrivals on their own threads; the lock makes the single chain handle
			// one packet at a time.
			lock (tcpHandler)
			{
				tcpHandler.HandlePacket(e.GetPacket());
			}
		}

		/// <summary>Счётчики захвата, разбора кадров и выгрузки.</summary>
		public EngineStats GetStats()
		{
			// Before Start every counter reads zero, and Queued instead counts the spooled batches
			// found through the saved Config.
			return new EngineStats(
				_tcpHandler?.PacketCount ?? 0,
				_tcpHandler?.ServerPacketCount ?? 0,
				_streamReassembler?.StreamCount ?? 0,
				_frameReassembler?.framesParsed ?? 0,
				_frameReassembler?.framesEmitted ?? 0,
				_frameReassembler?.framesFiltered ?? 0,
				_uploader?.UploadedBatches ?? 0,
				_uploader?.UploadedBytes ?? 0,
				_uploader?.SpooledBatches ?? 0,
				_uploader?.FailedUploads ?? 0,
				_uploader?.Pending ?? 0,
				ClientRev,
				_uploader?.Queued ?? (Config != null ? TelemetryUploader.CountSpooled(Config) : 0),
				_uploader?.ConsecutiveFailures ?? 0,
				_uploader?.AuthRejected ?? false,
				_uploader?.GetActiveWorldNames(),
				DescribeStreams().Item1,
				DescribeStreams().Item2);
		}

		private (string, bool) DescribeStreams()
		{
			return _uploader?.DescribeActiveStreams() ?? (null, false);
		}

		/// <summary>Будит повторную отправку отложенных пакетов.</summary>
		public void RequestSync() => _uploader?.SignalSpool();

		/// <summary>Останавливает захват и закрывает выгрузку.</summary>
		public async Task StopAsync()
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
				catch (Exception)
				{
					// Устройство уже закрыто, просто забываем его
				}
			}

			_devices.Clear();

			if (_uploader != null)
			{
				// The uploader is disposed only after every adapter has stopped capturing.
				await _uploader.DisposeAsync();
				_uploader = null;
			}
		}

		public async ValueTask DisposeAsync()
		{
			await StopAsync();
		}
	}
}
