// Stand-in for the Minecraft server that the home page pings: a Server List Ping answerer on
// 127.0.0.1 (ephemeral port) that reads the handshake, answers the status request with the players,
// version and description given to it, and echoes the ping.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace MelleTec.Stubs;

public sealed class ServerPingStub : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly byte[] _statusJson;

    public int Port { get; }

    /// <param name="description">The MOTD as the server sends it: a string or a chat component object.</param>
    public ServerPingStub(int playersOnline, int playersMax, string versionName, object description)
    {
        _statusJson = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = new { name = versionName, protocol = 767 },
            players = new { max = playersMax, online = playersOnline },
            description,
        });
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // stopped
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var handshake = new MemoryStream(await ReadPacketAsync(stream));
                // Handshake: id 0, protocol version, server address, port, next state (1 = status).
                if (ReadVarInt(handshake) != 0) return;
                ReadVarInt(handshake);
                var addressLength = ReadVarInt(handshake);
                handshake.Position += addressLength + 2;
                if (ReadVarInt(handshake) != 1) return;

                while (true)
                {
                    var packet = await ReadPacketAsync(stream);
                    if (packet is [0x00])
                    {
                        var reply = new MemoryStream();
                        WriteVarInt(reply, 0x00);
                        WriteVarInt(reply, _statusJson.Length);
                        reply.Write(_statusJson);
                        await WritePacketAsync(stream, reply.ToArray());
                    }
                    else if (packet.Length == 9 && packet[0] == 0x01)
                    {
                        await WritePacketAsync(stream, packet); // pong carries the same payload
                        return;
                    }
                    else return;
                }
            }
            catch (Exception) // the client went away or sent something else
            {
            }
        }
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream)
    {
        int length = 0, shift = 0;
        var one = new byte[1];
        do
        {
            await stream.ReadExactlyAsync(one);
            length |= (one[0] & 0x7F) << shift;
            shift += 7;
        } while ((one[0] & 0x80) != 0 && shift < 35);
        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet);
        return packet;
    }

    private static async Task WritePacketAsync(NetworkStream stream, byte[] packet)
    {
        var framed = new MemoryStream();
        WriteVarInt(framed, packet.Length);
        framed.Write(packet);
        await stream.WriteAsync(framed.ToArray());
    }

    private static int ReadVarInt(Stream s)
    {
        int value = 0, shift = 0, b;
        do
        {
            b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            value |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0 && shift < 35);
        return value;
    }

    private static void WriteVarInt(Stream s, int value)
    {
        var v = (uint)value;
        for (; v >= 0x80; v >>= 7) s.WriteByte((byte)(v | 0x80));
        s.WriteByte((byte)v);
    }

    public void Dispose() => _listener.Stop();
}
