/*
 * Splits each stream's bytes into frames laid out as a two-byte little-endian length, a 0xDD
 * marker, a type byte and a body, then decodes each body by its type and hands on the frames that
 * pass the filters. Feed works on a StreamState made by CreateStreamState. It calls HandleFrame
 * for every whole frame and keeps a trailing partial frame for the next call. HandleFrame reads
 * the opcode, inflates the body, or unmasks it and checks it against its checksum, depending on
 * the type. Emit then applies the size and opcode filters before it writes a CapturedFrame to the
 * sink. The class-level counters add up what every stream records.
 */
using Privirex;
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Companion
{
	/// <summary>
	/// Режет поток на кадры <c>[u16 длина][DD][тип][тело]</c>, распаковывает
	/// и проверяет их, отбирает по коду операции и передаёт дальше.
	/// </summary>
	public sealed class FrameReassembler
	{
		/// <summary>
		/// Upper limit of 4 MiB for one stream's buffer; data that would exceed it causes the bytes
		/// already buffered to be discarded.
		/// </summary>
		private const int MaxBufferSize = 4194304;
		private readonly Config _config;
		private readonly IBufferSink _sink;

		/// <summary>Все разобранные кадры.</summary>
		public long framesParsed;

		/// <summary>Пропущенные байты, не похожие на заголовок кадра.</summary>
		public long bytesSkipped;

		/// <summary>Кадры с неверной контрольной суммой.</summary>
		public long signatureFailures;

		/// <summary>Кадры, которые не удалось распаковать.</summary>
		public long decompressFailures;

		/// <summary>Переданные дальше кадры.</summary>
		public long framesEmitted;

		/// <summary>Отсечены фильтром.</summary>
		public long framesFiltered;

		public FrameReassembler(Config config, IBufferSink sink)
		{
			_config = config;
			_sink = sink;
		}

		/// <summary>Состояние одного потока: накопленные байты и счётчики.</summary>
		public sealed class StreamState
		{
			public required int StreamId;
			public required string key;
			/// <summary>Отправитель без получателя.</summary>
			public required string host;
			/// <summary>
			/// Number of valid bytes at the start of buffer; any bytes after that are stale.
			/// </summary>
			public int filled;
			public long framesParsed;
			public long bytesSkipped;
			public long signatureFailures;
			public long drops;

			public void RecordDrop() => drops++;

			/// <summary>
			/// Starts at 64 KiB and only ever grows.
			/// </summary>
			public byte[] buffer = new byte[65536];
		}

		public StreamState CreateStreamState(int streamId, string flow)
		{
			int arrow = flow.IndexOf('>');
			return new StreamState
			{
				StreamId = streamId,
				key = flow,
				host = arrow > 0 ? flow.Substring(0, arrow) : flow,
			};
		}

		/// <summary>
		/// Дописывает данные в буфер потока и отдаёт все целые кадры.
		/// Неполный кадр в конце ждёт следующих данных.
		/// </summary>
		public void Feed(StreamState state, ReadOnlySpan<byte> data, long timestamp)
		{
			// The buffer grows only when the new data doesn't fit. If the total would pass
			// MaxBufferSize, the buffered bytes are counted as skipped and only the new data is
			// kept. The new size is the larger of double the old size and the size needed; for
			// example filled 60000 plus 10000 new bytes in a 65536-byte buffer gives 131072.
			if (state.filled + data.Length > state.buffer.Length)
			{
				if (state.filled + data.Length > MaxBufferSize)
				{
					state.bytesSkipped += state.filled;
					bytesSkipped += state.filled;
					state.filled = 0;
				}
				Array.Resize(ref state.buffer, Math.Max(state.buffer.Length * 2, state.filled + data.Length));
			}
			data.CopyTo(state.buffer.AsSpan(state.filled));
			state.filled += data.Length;

			int i = 0;
			// Four bytes is the smallest header: two length bytes, the marker and the type.
			while (state.filled - i >= 4)
			{
				Span<byte> frame = state.buffer.AsSpan(i, state.filled - i);
				ushort len = BinaryPrimitives.ReadUInt16LittleEndian(frame);
				// Without the marker, or with a length too short to cover the marker and type,
				// this is not a frame start, so the scan moves on one byte to find the next frame.
				if (frame[2] != 0xDD || len < 2)
				{
					// Не заголовок кадра: сдвигаемся на один байт.
					i++;
					state.bytesSkipped++;
					bytesSkipped++;
				}
				else
				{
					// The frame is incomplete, so the bytes from i onward wait for the next Feed;
					// for example a len of 10 needs 12 bytes from i.
					if (2 + len > frame.Length)
						break;
					byte type = frame[3];
					Span<byte> body = frame.Slice(4, len - 2);
					HandleFrame(state, type, body, timestamp);
					state.framesParsed++;
					framesParsed++;
					// The next frame starts after the two length bytes plus len bytes, so a len of
					// 10 moves i forward by 12.
					i += 2 + len;
				}
			}

			if (i > 0)
			{
				// Moves the unconsumed tail to the front, so that filled again counts from index
				// zero.
				Buffer.BlockCopy(state.buffer, i, state.buffer, 0, state.filled - i);
				state.filled -= i;
			}
		}

		private void HandleFrame(StreamState state, byte type, ReadOnlySpan<byte> body, long timestamp)
		{
			switch (type)
			{
			// Type 1 skips the first two body bytes, reads the opcode from bytes 2-3 and takes the
			// payload from byte 4.
			case 0x01:
				if (body.Length >= 4)
				{
					Emit(state, "DD01", BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(2)), null, body.Slice(4), timestamp);
					return;
				}
				break;
			case 0x02:
				if (body.Length >= 2)
				{
					Emit(state, "DD02", BinaryPrimitives.ReadUInt16LittleEndian(body), null, body.Slice(2), timestamp);
					return;
				}
				break;
			case 0x04:
				// Сжатое тело после двухбайтного параметра.
				if (body.Length > 2)
				{
					// This value goes on as Parameter, not as the opcode, so the block list never
					// applies to it.
					ushort parameter = BinaryPrimitives.ReadUInt16LittleEndian(body);
					byte[] raw;
					// A body that fails to inflate is counted and dropped without reaching Emit.
					try { raw = Inflate(body.Slice(2)); }
					catch (Exception) { decompressFailures++; return; }
					Emit(state, "DD04", null, parameter, raw, timestamp);
					return;
				}
				break;
			case 0x05:
			{
				// Замаскированное тело, первый байт — контрольная сумма остатка.
				if (body.Length >= 4)
				{
					var work = Decode(body);
					if (work[0] != Checksum(work.AsSpan(1)))
					{
						state.signatureFailures++;
						signatureFailures++;
						return;
					}
					// The opcode comes from bytes 2-3 of the unmasked body, and the payload starts
					// at byte 4.
					Emit(state, "DD05", BinaryPrimitives.ReadUInt16LittleEndian(work.AsSpan(2)), null, work.AsSpan(4), timestamp);
					return;
				}
				break;
			}
			}
			// Unknown types, and known types too short for their layout, go on whole with no
			// opcode; IsAllowed drops them when an allow list is set.
			Emit(state, $"DD{type:X2}", null, null, body, timestamp);
		}

		private void Emit(StreamState state, string kind, ushort? opcode, int? parameter, ReadOnlySpan<byte> payload, long timestamp)
		{
			// Frames shorter than MinPayload are counted as filtered, the same as rejected
			// opcodes.
			if (payload.Length < _config.MinPayload || !IsAllowed(kind, opcode))
			{
				framesFiltered++;
				return;
			}
			framesEmitted++;
			// The payload is copied because the span points into the stream buffer, which Feed
			// shifts and reuses.
			_sink.Write(new CapturedFrame(timestamp, state.StreamId, kind, opcode, parameter, payload.ToArray(), state.host, WorldRegistry.GetKnownWorldId(StripPort(state.host))));
		}

		public static string StripPort(string host)
		{
			int colon = host.LastIndexOf(':');
			if (colon <= 0)
				return host;
			return host.Substring(0, colon);
		}

		/// <summary>
		/// Заблокированные коды отсекаются всегда. Если задан список разрешённых,
		/// кадр без кода проходит только как <c>DD04</c>.
		/// </summary>
		private bool IsAllowed(string kind, ushort? opcode)
		{
			// The block list is checked first, so a blocked opcode is rejected even when it is
			// also in the allow list.
			if (opcode.HasValue && _config.BlockedOpcodeSet.Contains(opcode.Value))
				return false;
			ISet<ushort> allow = _config.AllowedOpcodes;
			if (allow is null)
				return true;
			if (!opcode.HasValue)
				return kind == "DD04";
			return allow.Contains(opcode.Value);
		}

		/// <summary>
		/// Advances the key state and takes one key byte from it; a zero result is replaced, so no
		/// body byte is ever XORed with zero.
		/// </summary>
		private static byte NextKeyByte(ref uint key)
		{
			key += 3132373u;
			byte value = (byte)(key >> 16 & 247u);
			return value != 0 ? value : (byte)254;
		}

		/// <summary>Снимает маску с тела кадра.</summary>
		public static byte[] Decode(ReadOnlySpan<byte> body)
		{
			var plain = new byte[body.Length];
			// The key is seeded from the body length only, so equal-length bodies start from the
			// same key state.
			uint key = (uint)(body.Length ^ 0x1F2175A0);
			int wholeWords = 4 * (body.Length / 4);
			// Bytes in whole four-byte words are unmasked from the last byte back to the first,
			// then the leftover tail bytes go forward. For a length of 6 the order is 3, 2, 1, 0,
			// then 4, 5, with one key byte for each.
			for (int i = wholeWords - 1; i >= 0; i--) plain[i] = (byte)(body[i] ^ NextKeyByte(ref key));
			for (int i = wholeWords; i < body.Length; i++) plain[i] = (byte)(body[i] ^ NextKeyByte(ref key));
			return plain;
		}

		public static byte Checksum(ReadOnlySpan<byte> data)
		{
			uint hash = 0;
			// The hash multiplies by 19 and adds each byte, and overflow of the uint wraps. For
			// example bytes {1, 2} give 1 and then 1*19+2 = 21, and the result is its low byte.
			foreach (var b in data) hash = hash * 19 + b;
			return (byte)hash;
		}

		private static byte[] Inflate(ReadOnlySpan<byte> body)
		{
			// DeflateStream reads raw deflate data, so the body is expected to have no zlib or
			// gzip header.
			using var source = new MemoryStream(body.ToArray());
			using var stream = new DeflateStream(source, CompressionMode.Decompress);
			using var copy = new MemoryStream();
			stream.CopyTo(copy);
			return copy.ToArray();
		}
	}
}
