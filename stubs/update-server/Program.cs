// Stand-in for the update and report server, which can't be had. On http://127.0.0.1:PORT it answers
// GET /software/MD-Editor with {"version", "releaseNotes"} from its arguments and takes
// POST /software/MD-Editor/report, printing each body it logs. Point the program at it with
// MDEDITOR_UPDATE_SERVER=http://127.0.0.1:PORT.
//   dotnet run --project stubs/update-server -- --port 5080 --version 1.2.0 --notes "What's new"
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace UpdateServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        var port = int.Parse(Arg("--port", "5080"));
        new UpdateServerStub(Arg("--version", "1.0.0"), Arg("--notes", "")).Start(port);
        Console.WriteLine($"Update server stand-in on http://127.0.0.1:{port} (Ctrl+C stops it)");
        await Task.Delay(Timeout.Infinite);
    }
}

/// <summary>The server itself, which tests start in-process.</summary>
public sealed class UpdateServerStub(string version, string releaseNotes)
{
    private TcpListener? _listener;

    /// <summary>Report bodies in the order they came.</summary>
    public ConcurrentQueue<string> Reports { get; } = new();

    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync(_listener);
    }

    public void Stop() => _listener?.Stop();

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    /// <summary>One request per connection, answered with "Connection: close".</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var data = new List<byte>();
            var buffer = new byte[4096];
            int headEnd;
            while ((headEnd = IndexOfBlankLine(data)) < 0)
            {
                var n = await stream.ReadAsync(buffer);
                if (n == 0) return;
                data.AddRange(buffer.AsSpan(0, n));
            }
            var head = Encoding.ASCII.GetString(data.ToArray(), 0, headEnd).Split("\r\n");
            var requestLine = head[0].Split(' ');
            var length = head.Skip(1)
                .Where(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(h => int.Parse(h["Content-Length:".Length..].Trim()))
                .FirstOrDefault();
            var bodyStart = headEnd + 4;
            while (data.Count < bodyStart + length)
            {
                var n = await stream.ReadAsync(buffer);
                if (n == 0) return;
                data.AddRange(buffer.AsSpan(0, n));
            }
            var body = Encoding.UTF8.GetString(data.ToArray(), bodyStart, length);
            Console.WriteLine($"{requestLine[0]} {requestLine[1]}");

            var route = (requestLine[0], requestLine[1]);
            var (status, json) = ("200 OK", "");
            if (route == ("GET", "/software/MD-Editor"))
                json = JsonSerializer.Serialize(new { version, releaseNotes });
            else if (route == ("POST", "/software/MD-Editor/report"))
            {
                Reports.Enqueue(body);
                Console.WriteLine(body);
            }
            else status = "404 Not Found";
            var bytes = Encoding.UTF8.GetBytes(json);
            var header = $"HTTP/1.1 {status}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
            await stream.WriteAsync(bytes);
        }
        catch (IOException) { }
    }

    private static int IndexOfBlankLine(List<byte> data)
    {
        for (var i = 0; i + 3 < data.Count; i++)
            if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n') return i;
        return -1;
    }
}
