// Stand-in for the game, for runs and tests on this machine: not the real game. Its server side
// listens on 127.0.0.1:1239 and, once its own client side connects, sends frames of types 01, 02,
// 04 (raw deflate) and 05 (masked) with the opcodes of the server stand-in's allow list and one
// that the program blocks. It also writes the game client's log, the revision and the world of
// the connection, under ~/Documents/ArcheAge.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Companion;

namespace StandIn;

public static class GameStandIn
{
    public const int Port = 1239;
    public const ushort BlockedOpcode = 0x02CB;
    private static readonly byte[] Types = [0x01, 0x02, 0x04, 0x05];

    public static int Main(string[] args)
    {
        string Arg(string name, string fallback) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        using var sync = JsonDocument.Parse(File.ReadAllText(Arg("--sync", Path.Combine("stubs", "server", "sync.json"))));
        var allow = TelemetryUploader.ParseOpcodeSet(sync.RootElement.GetProperty("allow"))!.Where(o => o != BlockedOpcode).ToArray();
        int world = int.Parse(Arg("--world", sync.RootElement.GetProperty("servers")[0].GetProperty("id").GetInt32().ToString()));
        string log = WriteLog(int.Parse(Arg("--revision", "8121")), world);
        Console.WriteLine($"game log {log}, world {world}");
        int rounds = int.Parse(Arg("--rounds", "0"));
        Run(allow, rounds, int.Parse(Arg("--interval", "1000")));
        return 0;
    }

    /// <summary>The client's log as the game writes it: the revision near the top, then the connection and its world.</summary>
    public static string WriteLog(int revision, int world)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "ArcheAge");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "ArcheAge.log");
        File.WriteAllText(path, $"ArcheAge client log\nRevision: {revision}\nconnection requested to: 127.0.0.1:{Port}\nShow current world Id[{world}]\n");
        return path;
    }

    /// <summary>Sends rounds of frames (0: until stopped): one of each type, the opcodes in turn, then the blocked one.</summary>
    public static void Run(ushort[] opcodes, int rounds, int intervalMs)
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, Port);
        using var server = listener.AcceptTcpClient();
        listener.Stop();
        var stream = server.GetStream();
        _ = Task.Run(() => client.GetStream().CopyTo(Stream.Null));
        for (int round = 1; rounds == 0 || round <= rounds; round++)
        {
            foreach (byte[] frame in Round(opcodes, round))
                stream.Write(frame, 0, frame.Length);
            Console.WriteLine($"round {round}: {Types.Length + 1} frames");
            Thread.Sleep(intervalMs);
        }
    }

    public static IEnumerable<byte[]> Round(ushort[] opcodes, int round)
    {
        for (int i = 0; i < Types.Length; i++)
        {
            ushort opcode = opcodes[(round + i) % opcodes.Length];
            yield return Frame(Types[i], opcode, Encoding.UTF8.GetBytes($"round {round} opcode 0x{opcode:X4}"));
        }
        yield return Frame(0x02, BlockedOpcode, Encoding.UTF8.GetBytes($"round {round} blocked opcode"));
    }

    /// <summary>[u16 length][DD][type][body]; for type 04 the opcode goes as the parameter.</summary>
    public static byte[] Frame(byte type, ushort opcode, byte[] payload)
    {
        byte[] op = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(op, opcode);
        byte[] body = type switch
        {
            0x01 => [0, 0, .. op, .. payload],
            0x04 => [.. op, .. Deflate(payload)],
            0x05 => Mask([0, 0, .. op, .. payload]),
            _ => [.. op, .. payload],
        };
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)(body.Length + 2));
        frame[2] = 0xDD;
        frame[3] = type;
        body.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>The first byte is the checksum of the rest; the whole body is then masked.</summary>
    private static byte[] Mask(byte[] work)
    {
        work[0] = FrameReassembler.Checksum(work.AsSpan(1));
        return FrameReassembler.Decode(work);
    }

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionMode.Compress))
            deflate.Write(data, 0, data.Length);
        return output.ToArray();
    }
}
