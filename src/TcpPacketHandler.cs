/*
 * Each captured frame is stripped of its link-layer header, then only IPv4 TCP segments from a
 * configured server port that carry payload are passed to the stream reassembler. The reassembler
 * receives a flow key, the sequence number, the payload and a capture time. PacketCount counts
 * every frame handled, while ServerPacketCount counts only segments pushed on.
 */
namespace Companion;

using System.Buffers.Binary;
using PacketDotNet;
using Privirex;
using SharpPcap;

// Разбор захваченных кадров: TCP-сегменты IPv4 с серверных портов уходят на сборку потока
public sealed class TcpPacketHandler
{
    private readonly Config config;
    private readonly StreamReassembler reassembler;
    public long PacketCount, ServerPacketCount;

    public TcpPacketHandler(Config config, StreamReassembler reassembler) { this.config = config; this.reassembler = reassembler; }

    public void HandlePacket(RawCapture packet)
    {
        PacketCount++;
        ReadOnlySpan<byte> data = packet.Data;
        int off;
        switch (packet.LinkLayerType)
        {
            case LinkLayers.Ethernet:
                if (data.Length < 14) return;
                ushort etherType = BinaryPrimitives.ReadUInt16BigEndian(data[12..]);
                off = 14;
                // VLAN-тегированный Ethernet
                if (etherType == 0x8100)
                {
                    // A VLAN tag adds 4 bytes, so the real EtherType follows at 16 and IP begins
                    // at 18.
                    etherType = BinaryPrimitives.ReadUInt16BigEndian(data[16..]);
                    off = 18;
                }
                if (etherType != 0x0800) return;
                break;
            case LinkLayers.Null:
                // Loopback frames start with a 4-byte address-family header.
                off = 4;
                break;
            case LinkLayers.Raw:
            case LinkLayers.RawLegacy:
                off = 0;
                break;
            case LinkLayers.LinuxSll:
                // The Linux cooked-capture header is 16 bytes.
                off = 16;
                break;
            default:
                return;
        }
        if (data.Length < off + 20) return;
        ReadOnlySpan<byte> ip = data[off..];
        if ((ip[0] >> 4) != 4 || ip[9] != 6) return;
        // IHL counts 32-bit words, so a first byte of 0x45 gives 20 bytes.
        int ihl = (ip[0] & 0xF) * 4;
        ushort declared = BinaryPrimitives.ReadUInt16BigEndian(ip[2..]);
        int ipLen = Math.Min(declared, ip.Length);               // паддинг канала не в счёт
        // The IP header plus a minimal 20-byte TCP header must fit before ports and offsets are
        // read.
        if (ipLen < ihl + 20) return;
        ReadOnlySpan<byte> tcp = ip[ihl..ipLen];
        ushort srcPort = BinaryPrimitives.ReadUInt16BigEndian(tcp);
        ushort dstPort = BinaryPrimitives.ReadUInt16BigEndian(tcp[2..]);
        if (!config.ServerPortSet.Contains(srcPort)) return;     // только трафик от сервера
        uint seq = BinaryPrimitives.ReadUInt32BigEndian(tcp[4..]);
        // The data offset is in 32-bit words: 0x50 gives 20, and 0x80 gives 32 with options.
        int dataOff = (tcp[12] >> 4) * 4;
        if (dataOff < 20 || dataOff > tcp.Length) return;
        ReadOnlySpan<byte> payload = tcp[dataOff..];
        if (payload.Length == 0) return;                         // пустой сегмент
        ServerPacketCount++;
        var src = new System.Net.IPAddress(ip.Slice(12, 4).ToArray());
        var dst = new System.Net.IPAddress(ip.Slice(16, 4).ToArray());
        string flow = $"{src}:{srcPort}>{dst}:{dstPort}";
        // Capture time in milliseconds: 10 s and 500000 µs give 10500.
        long ms = (long)packet.Timeval.Seconds * 1000L + (long)packet.Timeval.MicroSeconds / 1000;
        reassembler.Push(flow, seq, payload, DateTime.UtcNow, ms);
    }
}
