// Stand-in for the product's own account and chat backend, which can't be had. It keeps its state
// in memory and listens on 127.0.0.1 only: the account REST API (/api/hesap/...), the chat hub
// WebSocket (/sohbet/ws) and the file-transfer socket (/sohbet/aktar). Written from the client's
// calls in src/Chat; no mail is sent: verification codes are kept for Code() and the log.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenmetix.Stubs.ChatServer;

public sealed partial class ChatServer : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
    private Task _loop = Task.CompletedTask;
    private long _nextId = 1;

    private ChatServer(int port, Action<string>? log)
    {
        Port = port;
        _log = log ?? (_ => { });
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>Base address for ZENMETIX_ACCOUNT_URL.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>The hub address handed out with every chat ticket.</summary>
    public string HubUrl => $"ws://127.0.0.1:{Port}/sohbet/ws";

    /// <summary>Starts the server; port 0 picks a free loopback port.</summary>
    public static ChatServer Start(int port = 0, Action<string>? log = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var server = new ChatServer(port, log);
        server._listener.Start();
        server._loop = Task.Run(server.AcceptLoopAsync);
        return server;
    }

    /// <summary>The last code sent to an address for "verify" or "reset" (stands in for the mail).</summary>
    public string? Code(string email, string purpose)
    {
        lock (_gate) return _codes.TryGetValue((Normalize(email), purpose), out var code) ? code : null;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        try
        {
            if (path == "/sohbet/ws" && context.Request.IsWebSocketRequest) await HubAsync(context);
            else if (path == "/sohbet/aktar" && context.Request.IsWebSocketRequest) await TransferAsync(context);
            else if (path.StartsWith("/resim/", StringComparison.Ordinal)) ServePicture(context, path["/resim/".Length..]);
            else if (path.StartsWith("/api/hesap/", StringComparison.Ordinal)) await ApiAsync(context, path["/api/hesap/".Length..]);
            else Reply(context, 404, new JsonObject { ["message"] = "Bulunamadı." });
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException or System.Net.WebSockets.WebSocketException)
        {
            // The client went away.
        }
    }

    private static void Reply(HttpListenerContext context, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private void ServePicture(HttpListenerContext context, string key)
    {
        (byte[] Data, string Type) picture;
        lock (_gate)
        {
            if (!_pictures.TryGetValue(key, out picture))
            {
                Reply(context, 404, new JsonObject { ["message"] = "Resim yok." });
                return;
            }
        }
        context.Response.ContentType = picture.Type;
        context.Response.ContentLength64 = picture.Data.Length;
        context.Response.OutputStream.Write(picture.Data);
        context.Response.Close();
    }

    private static string Normalize(string email) => email.Trim().ToLowerInvariant();

    private string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        _listener.Close();
        try { await _loop; } catch (Exception) { }
        List<Session> sessions;
        lock (_gate) sessions = [.. _sessions];
        foreach (var session in sessions) session.Socket.Abort();
    }
}
