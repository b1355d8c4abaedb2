// Stand-in for the Discord client's local IPC endpoint, for the tests: Discord is a host program
// that these machines lack. It listens on the Unix socket discord-ipc-0 in a folder that the test
// names as XDG_RUNTIME_DIR, answers the handshake with a READY event and each command with a reply,
// and records the activities it is sent. It shows nothing and talks to no Discord server.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraveLix.Stubs;

public sealed class DiscordIpcStandIn : IDisposable
{
    private const int Handshake = 0, Frame = 1, Ping = 3, Pong = 4;
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly List<JsonNode?> _activities = [];
    private readonly string _path;

    public DiscordIpcStandIn(string runtimeDirectory)
    {
        _path = Path.Combine(runtimeDirectory, "discord-ipc-0");
        File.Delete(_path);
        _listener.Bind(new UnixDomainSocketEndPoint(_path));
        _listener.Listen();
        _ = AcceptAsync();
    }

    /// <summary>The activity of every SET_ACTIVITY received, in order; null where it cleared the presence.</summary>
    public IReadOnlyList<JsonNode?> Activities
    {
        get { lock (_activities) return [.. _activities]; }
    }

    public async Task<IReadOnlyList<JsonNode?>> WaitForActivitiesAsync(int count)
    {
        for (var waited = 0; waited < 10_000; waited += 20)
        {
            if (Activities is { } activities && activities.Count >= count)
                return activities;
            await Task.Delay(20);
        }
        throw new TimeoutException($"The stand-in received {Activities.Count} of {count} activities.");
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptAsync());
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // The stand-in was disposed.
        }
    }

    private async Task ServeAsync(Socket socket)
    {
        await using var stream = new NetworkStream(socket, ownsSocket: true);
        var header = new byte[8];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                await stream.ReadExactlyAsync(body);
                var message = JsonNode.Parse(body);
                switch (BinaryPrimitives.ReadInt32LittleEndian(header))
                {
                    case Handshake:
                        await SendAsync(stream, Frame, new JsonObject
                        {
                            ["cmd"] = "DISPATCH",
                            ["evt"] = "READY",
                            ["data"] = new JsonObject
                            {
                                ["v"] = 1,
                                ["config"] = new JsonObject { ["cdn_host"] = "localhost", ["api_endpoint"] = "//localhost/api", ["environment"] = "stand-in" },
                                ["user"] = new JsonObject { ["id"] = "1", ["username"] = "stand-in" }
                            }
                        });
                        break;
                    case Frame:
                        var activity = message?["args"]?["activity"];
                        if ((string?)message?["cmd"] == "SET_ACTIVITY")
                            lock (_activities) _activities.Add(activity?.DeepClone());
                        await SendAsync(stream, Frame, new JsonObject
                        {
                            ["cmd"] = message?["cmd"]?.DeepClone(),
                            ["nonce"] = message?["nonce"]?.DeepClone(),
                            ["evt"] = null,
                            ["data"] = activity?.DeepClone()
                        });
                        break;
                    case Ping:
                        await SendAsync(stream, Pong, message);
                        break;
                    default:
                        // Close: the client says goodbye.
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException or JsonException)
        {
            // The client went away.
        }
    }

    private static async Task SendAsync(Stream stream, int opcode, JsonNode? message)
    {
        var body = Encoding.UTF8.GetBytes(message?.ToJsonString() ?? "null");
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
    }

    public void Dispose()
    {
        _listener.Dispose();
        File.Delete(_path);
    }
}
