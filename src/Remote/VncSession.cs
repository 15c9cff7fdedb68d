/*
 * Shows a VNC screen through the page's noVNC client, which needs a WebSocket, so the session
 * opens a VncBridge: a loopback listener on a system-chosen port whose URL carries a random token.
 * On the page's "hazir" message the session creates a new bridge and posts its URL and
 * credentials. Later messages report the connection, the desktop name, credential requests and
 * disconnects. The bridge accepts one browser connection, performs the WebSocket handshake by
 * hand, connects to the device's VNC port and copies bytes both ways until either side stops or
 * Dispose cancels it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zenmetix.App.Modules.Remote;

/// <summary>
/// VNC oturumu — ekran sayfadaki noVNC istemcisiyle çizilir.
///
/// noVNC bir web soketi ister; bu yüzden yerel bir köprü (<see cref="VncBridge"/>) açılır ve
/// sayfanın web soketi üzerinden gelen veriler cihazın VNC portuna aktarılır.
/// </summary>
public sealed class VncSession : WebRemoteSession
{
    private readonly string _password;
    /// <summary>
    /// Returns null when no credentials are given, which ends the session.
    /// </summary>
    private readonly Func<(string User, string Password)?> _askCredentials;
    private VncBridge? _bridge;

    public VncSession(RemoteConnection connection, string password,
                      Func<(string User, string Password)?> askCredentials)
        : base(connection, "vnc")
    {
        _password = password;
        _askCredentials = askCredentials;
    }

    protected override void HandleMessage(string type, JsonElement message)
    {
        switch (type)
        {
            case "hazir":
                try
                {
                    // A repeated "hazir" disposes the previous bridge first, so its listener and
                    // transfers stop.
                    _bridge?.Dispose();
                    _bridge = new VncBridge(Connection.Host.Trim(), Connection.EffectivePort);
                    OnStatus("Bağlanıyor…");
                    Post(new
                    {
                        t = "vnc",
                        url = _bridge.Url,
                        kullanici = Connection.UserName,
                        sifre = _password,
                        salt = false,
                    });
                }
                catch (Exception exception)
                {
                    // If the listener cannot start, the session ends before the page receives any
                    // URL.
                    OnDisconnected("VNC köprüsü açılamadı: " + exception.Message);
                }
                break;

            case "baglandi":
                // Connected state comes only from the page's report, not from the bridge.
                IsConnected = true;
                OnStatus("Bağlandı");
                break;

            case "ad":
                if (message.TryGetProperty("d", out var name))
                    OnStatus("Bağlandı · " + name.GetString());
                break;

            case "sifre-iste":
                // Runs synchronously on the thread that delivers page messages and waits for the
                // user's answer.
                var credentials = _askCredentials();
                if (credentials is { } c)
                    Post(new { t = "kimlik", kullanici = c.User, sifre = c.Password });
                else
                    OnDisconnected("Şifre girilmediği için bağlanılmadı.");
                break;

            case "koptu":
                // A missing "mesaj" property or a null string both give an empty reason.
                OnDisconnected(message.TryGetProperty("mesaj", out var reason) ? reason.GetString() ?? "" : "");
                break;
        }
    }

    /// <summary>
    /// Ctrl+Alt+Del yerel klavyeden uzak cihaza iletilemez; sayfa bunu uzak tarafa ayrıca gönderir.
    /// </summary>
    public void SendCtrlAltDel() => Post(new { t = "ctrl-alt-del" });

    /// <summary>
    /// Posts the Windows clipboard text to the page. If another application holds the clipboard,
    /// the COMException is swallowed and nothing is sent.
    /// </summary>
    public void PasteClipboard()
    {
        try
        {
            if (System.Windows.Clipboard.ContainsText())
                Post(new { t = "yapistir", d = System.Windows.Clipboard.GetText() });
        }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    public override void Dispose()
    {
        // Disposing the bridge cancels its transfers before the web view goes away.
        Disposed = true;
        _bridge?.Dispose();
        base.Dispose();
    }
}

public sealed class VncBridge : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Port 0 lets the system choose a free port, and loopback keeps the listener off external
    /// interfaces.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters. A request whose path does not carry them
    /// gets a 404.
    /// </summary>
    private readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    private readonly CancellationTokenSource _cancel = new();

    public VncBridge(string host, int port)
    {
        _host = host;
        _port = port;
        // A backlog of 1 is enough, because only one connection is ever accepted.
        _listener.Start(1);
        // The URL uses the port the system actually assigned.
        Url = $"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{_token}";
        _ = Task.Run(AcceptAsync);
    }

    public string Url { get; }

    /// <summary>
    /// Tek bir tarayıcı bağlantısı kabul edilir, el sıkışmadan sonra VNC sunucusuna bağlanılır
    /// ve iki yön arasında veri aktarılır.
    /// </summary>
    private async Task AcceptAsync()
    {
        try
        {
            // The listener stops right after the first accept, so later connection attempts are
            // refused.
            using var browser = await _listener.AcceptTcpClientAsync(_cancel.Token);
            _listener.Stop();
            var stream = browser.GetStream();
            var protocol = await HandshakeAsync(stream);
            // Null means the browser closed early or was already answered with a 404.
            if (protocol == null)
                return;
            using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
            {
                IsServer = true,
                // Onaylanan alt protokol, el sıkışmada bildirilenle aynı olmalı.
                SubProtocol = protocol.Length > 0 ? protocol : null,
                // Boşta kalan bağlantının kesilmemesi için düzenli yoklama.
                KeepAliveInterval = TimeSpan.FromSeconds(30),
            });

            using var server = new TcpClient();
            try
            {
                await server.ConnectAsync(_host, _port, _cancel.Token);
            }
            catch (Exception)
            {
                // The page sees EndpointUnavailable when the device's port cannot be reached.
                await socket.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "baglanilamadi", CancellationToken.None);
                return;
            }
            var vnc = server.GetStream();

            var up = PumpAsync(socket, vnc);
            var down = PumpAsync(vnc, socket);
            // The first pump to finish ends the bridge; the other is left to cancellation and the
            // using disposals.
            await Task.WhenAny(up, down);
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
            catch (Exception) { }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Web soketi el sıkışması elle yapılır: istek yolu köprünün rastgele belirtecini içermeli,
    /// Sec-WebSocket-Accept RFC 6455'e göre SHA-1 ile hesaplanır. Alt protokol yalnızca tarayıcı
    /// <c>binary</c> önerdiyse onaylanır.
    /// </summary>
    private async Task<string?> HandshakeAsync(NetworkStream stream)
    {
        var request = await ReadHeadersAsync(stream);
        if (request == null)
            return null;

        // The fixed GUID that RFC 6455 appends to the client's key.
        const string magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        var lines = Encoding.ASCII.GetString(request).Split("\r\n");
        // Every line after the request line that contains a colon becomes a header, matched
        // without regard to case. A repeated header name makes ToDictionary throw, and the outer
        // catch in AcceptAsync ends the bridge.
        var headers = System.Linq.Enumerable.ToDictionary(
            System.Linq.Enumerable.Where(System.Linq.Enumerable.Skip(lines, 1), l => l.Contains(':')),
            l => l[..l.IndexOf(':')].Trim(),
            l => l[(l.IndexOf(':') + 1)..].Trim(),
            StringComparer.OrdinalIgnoreCase);

        // The request line must start with "GET /" plus the token plus a space, so a path with a
        // query string or trailing slash after the token is rejected.
        if (!lines[0].StartsWith("GET /" + _token + " ", StringComparison.Ordinal) ||
            !headers.TryGetValue("Sec-WebSocket-Key", out var webKey))
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n"));
            return null;
        }

        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(webKey + magic)));
        // An offer of "base64, binary" yields "binary"; an offer of "base64" alone yields "" and
        // no protocol header.
        var protocol = headers.TryGetValue("Sec-WebSocket-Protocol", out var offered)
            && offered.Split(',').Select(p => p.Trim()).Contains("binary")
                ? "binary" : "";

        var response = "HTTP/1.1 101 Switching Protocols\r\n"
                     + "Upgrade: websocket\r\nConnection: Upgrade\r\n"
                     + "Sec-WebSocket-Accept: " + accept + "\r\n"
                     + (protocol.Length > 0 ? "Sec-WebSocket-Protocol: " + protocol + "\r\n" : "")
                     + "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
        return protocol;
    }

    private async Task<byte[]?> ReadHeadersAsync(NetworkStream stream)
    {
        var buffer = new byte[8192];
        var length = 0;
        // Reads until a blank line ends the headers or 8192 bytes are in. A full buffer is
        // returned as it stands, and a closed connection gives null.
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), _cancel.Token);
            if (read == 0)
                return null;
            length += read;
            // The whole buffer is rescanned after each read, so a terminator split across two
            // reads is still found.
            if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n"))
                return buffer[..length];
        }
        return buffer[..length];
    }

    private async Task PumpAsync(WebSocket from, NetworkStream to)
    {
        var buffer = new byte[65536];
        while (!_cancel.IsCancellationRequested)
        {
            // A message larger than 64 KiB arrives over several receives, and each part is
            // forwarded as it comes.
            var result = await from.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token);
            if (result.MessageType == WebSocketMessageType.Close)
                return;
            await to.WriteAsync(buffer.AsMemory(0, result.Count), _cancel.Token);
        }
    }

    private async Task PumpAsync(NetworkStream from, WebSocket to)
    {
        var buffer = new byte[65536];
        while (!_cancel.IsCancellationRequested)
        {
            var read = await from.ReadAsync(buffer, _cancel.Token);
            if (read == 0)
                return;
            // Each TCP read is sent as one complete binary message.
            await to.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, _cancel.Token);
        }
    }

    public void Dispose()
    {
        // Cancelling stops a pending accept, connect or pump. The listener is stopped here as well
        // in case no browser ever connected.
        _cancel.Cancel();
        try { _listener.Stop(); } catch (Exception) { }
    }
}
