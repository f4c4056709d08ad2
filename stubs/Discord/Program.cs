// Stand-in for the Discord desktop client, which this machine lacks. It serves the local RPC socket
// ($XDG_RUNTIME_DIR/discord-ipc-0, else /tmp) to one client at a time, answers the handshake with
// READY and PING with PONG, and prints one "ACTIVITY <json>" line for each SET_ACTIVITY.
// Frames: int32 LE opcode, int32 LE length, UTF-8 JSON.
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var folder = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } runtimeDir ? runtimeDir : "/tmp";
var socketPath = Path.Combine(folder, "discord-ipc-0");
var printOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
File.Delete(socketPath);

using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
listener.Bind(new UnixDomainSocketEndPoint(socketPath));
listener.Listen(1);
Console.WriteLine($"LISTENING {socketPath}");

while (true)
{
    using var client = listener.Accept();
    using var stream = new NetworkStream(client);
    Console.WriteLine("CONNECTED");
    try
    {
        Serve(stream);
    }
    catch (Exception ex) when (ex is IOException or EndOfStreamException or JsonException)
    {
    }

    Console.WriteLine("DISCONNECTED");
}

void Serve(Stream stream)
{
    var header = new byte[8];
    while (true)
    {
        stream.ReadExactly(header);
        var body = new byte[BitConverter.ToInt32(header, 4)];
        stream.ReadExactly(body);
        var message = JsonNode.Parse(body);

        switch (BitConverter.ToInt32(header, 0))
        {
            case 0:
                Send(stream, 1, new JsonObject
                {
                    ["cmd"] = "DISPATCH",
                    ["evt"] = "READY",
                    ["data"] = new JsonObject
                    {
                        ["v"] = 1,
                        ["user"] = new JsonObject { ["id"] = "100000000000000001", ["username"] = "standin", ["discriminator"] = "0" }
                    }
                });
                break;
            case 1:
                // Any frame with opcode 1 is handled as SET_ACTIVITY whatever its cmd; Discord
                // itself acts on cmd and answers other commands, such as SUBSCRIBE, differently.
                var activity = message?["args"]?["activity"];
                Console.WriteLine("ACTIVITY " + (activity?.ToJsonString(printOptions) ?? "null"));
                Send(stream, 1, new JsonObject
                {
                    ["cmd"] = message?["cmd"]?.DeepClone(),
                    ["nonce"] = message?["nonce"]?.DeepClone(),
                    ["evt"] = null,
                    ["data"] = activity?.DeepClone()
                });
                break;
            case 2:
                return;
            case 3:
                Send(stream, 4, message);
                break;
        }
    }
}

static void Send(Stream stream, int opcode, JsonNode? message)
{
    var body = Encoding.UTF8.GetBytes(message?.ToJsonString() ?? "{}");
    stream.Write(BitConverter.GetBytes(opcode));
    stream.Write(BitConverter.GetBytes(body.Length));
    stream.Write(body);
    stream.Flush();
}
