namespace Companion;

/// <summary>Snapshot of the capture engine's counters.</summary>
public readonly record struct EngineStats(
	long Packets, long ServerSegments, int Streams, long Frames,
	long Forwarded, long Filtered, long BatchesSent, long BytesSent,
	long BatchesSpooled, long SendErrors, int Pending,
	int? ClientRev, int Queued, int FailStreak, bool Unauthorized,
	string[] Playing, string Server, bool UnknownServer);
