/*
 * Two JSON record shapes for System.Text.Json. Each attribute fixes the key written to and read
 * from JSON, so the wire format follows the attributes, not the C# property names.
 */
using System.Text.Json.Serialization;

namespace Companion;

// ─── API models ─────────────────────────────────────────────────────────

internal sealed class LogEnvelope
{
    /// <summary>
    /// If the JSON omits these keys, Batch stays 1 and Host stays an empty string, because init
    /// defaults remain unless a key overrides them.
    /// </summary>
    [JsonPropertyName("batch")] public int Batch { get; init; } = 1;
    [JsonPropertyName("host")] public string Host { get; init; } = "";
    [JsonPropertyName("machine")] public string? Machine { get; init; }
    [JsonPropertyName("seq")] public long Seq { get; init; }
    [JsonPropertyName("session")] public long Session { get; init; }
    [JsonPropertyName("rev")] public int? Rev { get; init; }
    [JsonPropertyName("ts")] public long Ts { get; init; }
    [JsonPropertyName("min_payload")] public int MinPayload { get; init; }
}

internal sealed class CompactRecord
{
    [JsonPropertyName("t")] public long Timestamp { get; init; }
    [JsonPropertyName("s")] public int StreamId { get; init; }
    [JsonPropertyName("k")] public string Kind { get; init; } = "";
    /// <summary>
    /// A JSON number outside 0 to 65535 cannot fit a ushort, so deserializing it fails instead of
    /// truncating.
    /// </summary>
    [JsonPropertyName("o")] public ushort? Opcode { get; init; }
    [JsonPropertyName("n")] public int? Parameter { get; init; }
    [JsonPropertyName("d")] public string Payload { get; init; } = "";
    [JsonPropertyName("a")] public string? Host { get; init; }
    [JsonPropertyName("w")] public int? WorldId { get; init; }
}
