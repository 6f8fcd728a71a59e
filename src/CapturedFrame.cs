namespace Companion {
    public sealed record CapturedFrame(long Timestamp, int StreamId, string Kind, ushort? Opcode, int? Parameter, byte[] Payload, string Host, int? WorldId);
}
