using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelleTec.Services;

/// <summary>服务器状态查询结果。</summary>
public class ServerStatus
{
    public bool Online { get; init; }
    public long LatencyMs { get; init; }
    /// <summary>在线人数（未知为 -1）。</summary>
    public int PlayersOnline { get; init; } = -1;
    public int PlayersMax { get; init; } = -1;
    /// <summary>纯文本 MOTD（已去掉 § 格式码）。</summary>
    public string Motd { get; init; } = "";
    public string VersionName { get; init; } = "";
}

/// <summary>Minecraft 服务器状态查询（Server List Ping）。</summary>
public partial class ServerStatusService
{
    public static ServerStatusService Instance { get; } = new();

    /// <summary>查询服务器状态；连不上、超时或不是 Minecraft 服务器时返回离线，不抛异常。</summary>
    public async Task<ServerStatus> QueryAsync(string host, int port)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token);
            var stream = client.GetStream();

            // Handshake: protocol -1 (any version), the address as given, next state 1 (status);
            // then the empty status request.
            var handshake = new MemoryStream();
            WriteVarInt(handshake, 0x00);
            WriteVarInt(handshake, -1);
            var hostBytes = Encoding.UTF8.GetBytes(host);
            WriteVarInt(handshake, hostBytes.Length);
            handshake.Write(hostBytes);
            handshake.Write([(byte)(port >> 8), (byte)port]);
            WriteVarInt(handshake, 1);
            await SendPacketAsync(stream, handshake.ToArray(), cts.Token);
            await SendPacketAsync(stream, [0x00], cts.Token);

            var response = await ReadPacketAsync(stream, cts.Token);
            var body = new MemoryStream(response);
            if (await ReadVarIntAsync(body, cts.Token) != 0x00) return new ServerStatus();
            var json = new byte[await ReadVarIntAsync(body, cts.Token)];
            body.ReadExactly(json);

            // Ping with a payload the server echoes back; the round trip is the latency.
            var ping = new byte[9];
            ping[0] = 0x01;
            BitConverter.TryWriteBytes(ping.AsSpan(1), Environment.TickCount64);
            var sw = Stopwatch.StartNew();
            await SendPacketAsync(stream, ping, cts.Token);
            var pong = await ReadPacketAsync(stream, cts.Token);
            var latency = sw.ElapsedMilliseconds;
            if (!pong.AsSpan().SequenceEqual(ping)) return new ServerStatus();

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var players = root.TryGetProperty("players", out var p) ? p : default;
            return new ServerStatus
            {
                Online = true,
                LatencyMs = latency,
                PlayersOnline = GetInt(players, "online"),
                PlayersMax = GetInt(players, "max"),
                Motd = root.TryGetProperty("description", out var d) ? FormatCode().Replace(FlattenText(d), "").Trim() : "",
                VersionName = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Object
                              && v.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
            };
        }
        catch (Exception)
        {
            return new ServerStatus();
        }
    }

    private static int GetInt(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var e) && e.TryGetInt32(out var i) ? i : -1;

    /// <summary>聊天组件（字符串，或带 text / extra 的对象、数组）展开为纯文本。</summary>
    private static string FlattenText(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Array => string.Concat(e.EnumerateArray().Select(FlattenText)),
        JsonValueKind.Object => (e.TryGetProperty("text", out var t) ? FlattenText(t) : "")
                                + (e.TryGetProperty("extra", out var x) ? FlattenText(x) : ""),
        _ => "",
    };

    [GeneratedRegex("§.?")]
    private static partial Regex FormatCode();

    private static async Task SendPacketAsync(NetworkStream stream, byte[] packet, CancellationToken ct)
    {
        var framed = new MemoryStream();
        WriteVarInt(framed, packet.Length);
        framed.Write(packet);
        await stream.WriteAsync(framed.ToArray(), ct);
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream, CancellationToken ct)
    {
        var length = await ReadVarIntAsync(stream, ct);
        // A status reply is at most a few tens of KB; a larger or negative length is not a Minecraft server.
        if (length <= 0 || length > 1 << 21) throw new InvalidDataException();
        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet, ct);
        return packet;
    }

    private static async Task<int> ReadVarIntAsync(Stream s, CancellationToken ct)
    {
        int value = 0, shift = 0;
        var one = new byte[1];
        do
        {
            if (shift > 28) throw new InvalidDataException();
            await s.ReadExactlyAsync(one, ct);
            value |= (one[0] & 0x7F) << shift;
            shift += 7;
        } while ((one[0] & 0x80) != 0);
        return value;
    }

    private static void WriteVarInt(Stream s, int value)
    {
        var v = (uint)value;
        while (v >= 0x80)
        {
            s.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        s.WriteByte((byte)v);
    }
}
