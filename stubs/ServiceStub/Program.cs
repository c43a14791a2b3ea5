// Stand-in for the pNCA service, for running the tray by hand: it listens on 127.0.0.1, speaks the
// tray's IPC framing, answers the tray's client messages and sends service messages typed on the
// console. Start it with: dotnet run --project stubs/ServiceStub [PORT]   (default port 47111)

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using tray.Commands;

static class Program
{
    const int DefaultPort = 47111;
    const int HeaderSize = 12;

    static readonly object WriteLock = new();
    static TcpClient? _tray;
    static GatewayState _state = GatewayState.GATEWAY_STANDBY;
    static string? _config;

    static int Main(string[] args)
    {
        int port = DefaultPort;
        if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
        {
            Console.Error.WriteLine("usage: ServiceStub [PORT]   (default " + DefaultPort + ")");
            return 1;
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"pNCA stub listening on 127.0.0.1:{port}");
        new Thread(ReadConsole) { IsBackground = true }.Start();

        while (true)
        {
            using TcpClient client = listener.AcceptTcpClient();
            Console.WriteLine("tray connected");
            lock (WriteLock) _tray = client;
            try
            {
                Serve(client.GetStream());
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException)
            {
                Console.WriteLine("connection error: " + ex.Message);
            }
            lock (WriteLock) _tray = null;
            Console.WriteLine("tray disconnected");
        }
    }

    static void Serve(NetworkStream stream)
    {
        byte[] header = new byte[HeaderSize];
        while (stream.ReadAtLeast(header, HeaderSize, throwOnEndOfStream: false) == HeaderSize)
        {
            uint signature = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0));
            int type = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
            if (signature != IpcProtocol.SIGNATURE)
                throw new InvalidDataException($"bad signature 0x{signature:X8}");

            byte[] payload = new byte[length];
            stream.ReadExactly(payload);
            HandleClientMessage((ClientMessage)type, ReadString(payload));
        }
    }

    // The tray sends either no payload or a uint byte length followed by UTF-8 bytes.
    static string ReadString(byte[] payload)
    {
        if (payload.Length < 4)
            return "";
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        return length <= payload.Length - 4 ? Encoding.UTF8.GetString(payload, 4, (int)length) : "";
    }

    static void HandleClientMessage(ClientMessage message, string text)
    {
        Console.WriteLine(text.Length > 0 ? $"<- {message}: {text}" : $"<- {message}");
        switch (message)
        {
            case ClientMessage.GET_STATUS:
                SendState(_state);
                break;
            case ClientMessage.NCX_AUTH_CONFIG_IN_JSON:
                _config = text;
                SendState(GatewayState.GATEWAY_INACTIVE);
                SendState(GatewayState.GATEWAY_ACTIVE);
                SendConnectedIp();
                break;
            case ClientMessage.NCX_AUTH_CONFIG_DISCONNECTED:
                _config = text;
                SendState(GatewayState.GATEWAY_IDLED);
                break;
            case ClientMessage.CONNECT_CLIENT:
                if (_config != null)
                {
                    SendState(GatewayState.GATEWAY_ACTIVE);
                    SendConnectedIp();
                }
                else
                {
                    SendState(GatewayState.GATEWAY_AWAITING_CONFIG);
                    SendString(MessageType.TRAY_COMMAND, "get_config");
                }
                break;
            case ClientMessage.DISCONNECT_CLIENT:
                SendState(GatewayState.GATEWAY_IDLED);
                break;
            case ClientMessage.LOGOUT_USER:
                _config = null;
                SendState(GatewayState.GATEWAY_STANDBY);
                break;
            case ClientMessage.DELETE_LOGS:
                DeleteLogs(text);
                SendString(MessageType.TRAY_COMMAND, "clear_logs_complete");
                break;
            case ClientMessage.SET_DIAGNOSTIC_DATA:
            case ClientMessage.TRAY_COMMAND_RESPONSE:
                break; // the payload was printed above
            default:
                Console.WriteLine($"   unknown client message {(int)message}, ignored");
                break;
        }
    }

    static void SendConnectedIp()
    {
        string? ip = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(_config ?? "");
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ncxsg_ip", out JsonElement value)
                && value.ValueKind == JsonValueKind.String)
                ip = value.GetString();
        }
        catch (JsonException)
        {
        }

        if (ip == null)
            Console.WriteLine("   config has no ncxsg_ip string, SET_CONNECTED_IP not sent");
        else
            SendString(MessageType.SET_CONNECTED_IP, ip);
    }

    static void DeleteLogs(string folder)
    {
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            Console.WriteLine($"   log folder '{folder}' not found");
            return;
        }
        foreach (string file in Directory.GetFiles(folder, "*.log"))
        {
            try
            {
                File.Delete(file);
                Console.WriteLine("   deleted " + file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"   could not delete {file}: {ex.Message}");
            }
        }
    }

    static void ReadConsole()
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
                continue;
            string[] parts = line.Split(' ', 2);
            string verb = parts[0];
            string arg = parts.Length > 1 ? parts[1].Trim() : "";

            if (verb == "state" && int.TryParse(arg, out int state))
                SendState((GatewayState)state);
            else if (verb == "command" && arg.Length > 0)
                SendString(MessageType.TRAY_COMMAND, arg);
            else if (verb == "diag" && arg.Length > 0)
                SendString(MessageType.DIAGNOSTIC_DATA, arg);
            else if (verb == "osquery" && arg.Length > 0)
                SendString(MessageType.GET_OSQUERY_RESULTS, arg);
            else if (verb == "ip" && arg.Length > 0)
                SendString(MessageType.SET_CONNECTED_IP, arg);
            else if (verb == "message" && arg.Length > 0)
                SendBalloon(arg);
            else if (verb == "close" && arg.Length == 0)
                CloseTray();
            else
                Console.WriteLine("usage: state N | command NAME | diag LEVEL | osquery JSON | ip ADDRESS | message TITLE|BODY | close");
        }
        Console.WriteLine("console input ended; still serving");
    }

    static void SendState(GatewayState state)
    {
        _state = state;
        byte[] payload = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(payload, (int)state);
        Send(MessageType.GATEWAY_STATE, payload, $"{state} ({(int)state})");
    }

    static void SendString(MessageType type, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        byte[] payload = new byte[4 + bytes.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)bytes.Length);
        bytes.CopyTo(payload, 4);
        Send(type, payload, text);
    }

    static void SendBalloon(string titleAndBody)
    {
        string[] parts = titleAndBody.Split('|', 2);
        byte[] title = Encoding.UTF8.GetBytes(parts[0]);
        byte[] body = Encoding.UTF8.GetBytes(parts.Length > 1 ? parts[1] : "");
        byte[] payload = new byte[16 + title.Length + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(0), (uint)title.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4), (uint)body.Length);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(8), 0);     // message type
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(12), 5000); // timeout in ms
        title.CopyTo(payload, 16);
        body.CopyTo(payload, 16 + title.Length);
        Send(MessageType.DISPLAY_BALLOON_MESSAGE, payload, titleAndBody);
    }

    static void CloseTray()
    {
        lock (WriteLock)
        {
            if (Send(MessageType.SERVER_CLOSED_SOCKET, [], ""))
                _tray?.Client.Shutdown(SocketShutdown.Both);
        }
    }

    // Writes one frame: a 12-byte little-endian header (signature, type, payload length), then the payload.
    static bool Send(MessageType type, byte[] payload, string detail)
    {
        byte[] frame = new byte[HeaderSize + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0), IpcProtocol.SIGNATURE);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), (int)type);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8), (uint)payload.Length);
        payload.CopyTo(frame, HeaderSize);

        lock (WriteLock)
        {
            if (_tray == null)
            {
                Console.WriteLine($"   no tray connected, {type} not sent");
                return false;
            }
            try
            {
                _tray.GetStream().Write(frame);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                Console.WriteLine($"   {type} not sent: {ex.Message}");
                return false;
            }
        }
        Console.WriteLine($"-> {type} {detail}".TrimEnd());
        return true;
    }
}
