/*
 * Puts each TCP flow's segments back in sequence order before they reach the frame reassembler.
 * A flow is keyed "src:port>dst:port" and gets one FrameReassembler.StreamState. Bytes already fed
 * are never fed again, so retransmissions and the same segment captured on two adapters are cut
 * to what is new. Segments ahead of the expected sequence wait within a bound; past it the gap is
 * recorded as a drop and the stream goes on from the held data.
 */
namespace Companion
{
	/// <summary>Сборка TCP-потоков по номерам последовательности.</summary>
	public sealed class StreamReassembler
	{
		private const int MaxHeldBytes = 1 << 20;
		private const int MaxHeldSegments = 256;
		private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

		private sealed class Flow
		{
			public required FrameReassembler.StreamState State;
			public uint Next;
			public DateTime LastSeen;
			public readonly List<KeyValuePair<uint, byte[]>> Held = new();
			public int HeldBytes;
		}

		private readonly FrameReassembler _frames;
		private readonly Dictionary<string, Flow> _flows = new();
		private int _nextId;
		private DateTime _lastSweep;

		public StreamReassembler(FrameReassembler frames) => _frames = frames;

		/// <summary>Потоки, которые сейчас собираются.</summary>
		public int StreamCount => _flows.Count;

		public void Push(string flow, uint seq, ReadOnlySpan<byte> payload, DateTime now, long ms)
		{
			if (now - _lastSweep > IdleTimeout)
			{
				_lastSweep = now;
				foreach (var key in _flows.Where(f => now - f.Value.LastSeen > IdleTimeout).Select(f => f.Key).ToList())
					_flows.Remove(key);
			}

			if (!_flows.TryGetValue(flow, out var f))
			{
				// The first segment seen sets where the stream starts.
				_flows[flow] = f = new Flow { State = _frames.CreateStreamState(++_nextId, flow), Next = seq };
			}
			f.LastSeen = now;

			// Distances are taken modulo 2^32, so sequence numbers that wrap still compare right.
			int ahead = unchecked((int)(seq - f.Next));
			if (ahead > 0)
			{
				f.Held.Add(new KeyValuePair<uint, byte[]>(seq, payload.ToArray()));
				f.HeldBytes += payload.Length;
				if (f.HeldBytes <= MaxHeldBytes && f.Held.Count <= MaxHeldSegments)
					return;
				// The gap was not filled in time: the bytes it held are lost, so is the frame
				// they cut, and the stream goes on from the earliest held segment.
				f.State.RecordDrop();
				f.State.filled = 0;
				f.Next = f.Held.OrderBy(h => unchecked((int)(h.Key - f.Next))).First().Key;
			}
			else
			{
				FeedNew(f, seq, payload, ms);
			}

			// Held segments that now follow are fed in order.
			for (int i = 0; i < f.Held.Count;)
			{
				var held = f.Held[i];
				if (unchecked((int)(held.Key - f.Next)) > 0)
				{
					i++;
					continue;
				}
				f.Held.RemoveAt(i);
				f.HeldBytes -= held.Value.Length;
				FeedNew(f, held.Key, held.Value, ms);
				i = 0;
			}
		}

		/// <summary>Feeds the part of a segment at or before the expected sequence that was not seen yet.</summary>
		private void FeedNew(Flow f, uint seq, ReadOnlySpan<byte> payload, long ms)
		{
			int seen = unchecked((int)(f.Next - seq));
			if (seen >= payload.Length)
				return;
			_frames.Feed(f.State, payload.Slice(seen), ms);
			f.Next = unchecked(seq + (uint)payload.Length);
		}
	}
}
