using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenmetix.App.Modules.Chat;

/// <summary>
/// Manages a secure chat connection and automatically reconnects when the connection is lost.
/// </summary>
public sealed class ChatConnection : IAsyncDisposable
{
    private readonly AccountClient _account;
    private ClientWebSocket? _socket;
    private Task? _loop;
    private bool _ready;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>Gets or sets a value indicating whether the current user is invisible.</summary>
    public Func<bool> Invisible { get; set; } = () => false;

    /// <summary>
    /// Initializes a new instance of <see cref="ChatConnection"/>.
    /// </summary>
    /// <param name="account">The account service.</param>
    public ChatConnection(AccountClient account)
    {
        _account = account;
    }

    /// <summary>
    /// Raised when a message is received from the server.
    /// </summary>
    public event Action<JsonObject>? Received;

    /// <summary>
    /// Raised when the connection state changes.
    /// </summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>
    /// Gets a value indicating whether the connection is currently open.
    /// </summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>
    /// Starts the connection and reconnection loop.
    /// </summary>
    public void Start()
    {
        // Calling Start again while the loop exists does nothing.
        _loop ??= Task.Run(RunAsync);
    }

    /// <summary>
    /// Sends a message to the server.
    /// </summary>
    /// <param name="message">The message payload.</param>
    public Task SendAsync(JsonObject message)
    {
        return SendRawAsync(message.ToJsonString());
    }

    /// <summary>
    /// Opens a secondary channel for file transfer.
    /// </summary>
    /// <param name="request">The transfer request identifier.</param>
    /// <param name="sending">True if sending, false if receiving.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The opened web socket.</returns>
    public async Task<ClientWebSocket> OpenTransferAsync(string request, bool sending, CancellationToken ct)
    {
        (string token, string url) = await _account.ChatTicketAsync();

        // An environment variable may override the chat address; the transfer route is derived from it.
        string? reachable = Environment.GetEnvironmentVariable("ZENMETIX_CHAT_URL");
        if (reachable is { Length: > 0 })
        {
            url = reachable;
        }

        // The transfer route replaces the "/sohbet/ws" segment. If the address lacks that segment,
        // it is used unchanged.
        string transfer = url.Replace("/sohbet/ws", "/sohbet/aktar");

        ClientWebSocket socket = new();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        // Receiving channels add "son=1" after the direction value; sending channels do not.
        await socket.ConnectAsync(new Uri($"{transfer}?bilet={Uri.EscapeDataString(token)}&istek={Uri.EscapeDataString(request)}&yon={(sending ? "gonder" : "al&son=1")}"), ct);
        return socket;
    }

    /// <summary>
    /// Acknowledges receipt of an event.
    /// </summary>
    /// <param name="seq">The sequence number.</param>
    public Task AckAsync(long seq)
    {
        return SendAsync(new JsonObject { ["t"] = "ack", ["sira"] = seq });
    }

    /// <summary>
    /// Executes the main connection and reconnection loop.
    /// </summary>
    private async Task RunAsync()
    {
        // This is the first reconnect pause in seconds. It also applies after a failed ticket
        // request or connect, because connectedAt stays null.
        int delaySeconds = 2;
        while (!_stop.IsCancellationRequested)
        {
            // A session is considered healthy if it remains open for a sufficient duration; only immediate disconnects increase the waiting time.
            DateTime? connectedAt = null;
            // Readiness is tracked per attempt so a previous session's "hazir" cannot reset the
            // pause.
            _ready = false;

            try
            {
                (string token, string url) = await _account.ChatTicketAsync();
                string? reachable = Environment.GetEnvironmentVariable("ZENMETIX_CHAT_URL");
                if (reachable is { Length: > 0 })
                {
                    url = reachable;
                }

                using ClientWebSocket socket = new();

                // Invisible users connect with "gorunmez=1".
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                await socket.ConnectAsync(new Uri(url + $"?bilet={Uri.EscapeDataString(token)}" + (Invisible() ? "&gorunmez=1" : "")), _stop.Token);

                // Publishing the socket lets SendRawAsync reach it. The using declaration disposes
                // it when this attempt ends.
                _socket = socket;
                connectedAt = DateTime.UtcNow;
                ConnectionChanged?.Invoke(true);

                // A server close or a lost socket returns or throws here, and the loop then
                // reconnects after the pause.
                await ReceiveLoopAsync(socket);
                // Normal close: reconnect.
            }
            catch (AccountException account) when (account.Status == HttpStatusCode.Unauthorized)
            {
                // Unauthorized: stop reconnecting.
                break;
            }
            catch (Exception)
            {
                // Ignore failures and retry.
            }
            finally
            {
                // ConnectionChanged(false) is raised only if ConnectionChanged(true) was raised
                // earlier for this attempt. A failed connect raises neither.
                if (_socket != null)
                {
                    _socket = null;
                    ConnectionChanged?.Invoke(false);
                }
            }

            // Cancellation from DisposeAsync ends the loop without a further delay.
            if (_stop.IsCancellationRequested)
            {
                break;
            }

            // If the session was healthy (was ready or lasted long enough), start with a low delay; otherwise, wait longer.
            if (connectedAt is { } at && (_ready || DateTime.UtcNow - at >= TimeSpan.FromSeconds(30)))
            {
                delaySeconds = 2;
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), _stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The pause doubles after each attempt and is capped at 60 seconds: 2, 4, 8, 16, 32,
            // 60, 60.
            delaySeconds = Math.Min(delaySeconds * 2, 60);
        }
    }

    /// <summary>
    /// Processes incoming messages from the server.
    /// </summary>
    /// <param name="socket">The socket to receive messages from.</param>
    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        byte[] buffer = new byte[16 * 1024];
        using MemoryStream message = new();
        while (socket.State == WebSocketState.Open && !_stop.IsCancellationRequested)
        {
            // The stream is reused for every message. Its length is reset so each message holds
            // only its own frames.
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, _stop.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame ends this session, and RunAsync then reconnects.
                    return;
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            try
            {
                // Valid JSON that is not an object is ignored without raising Received.
                if (JsonNode.Parse(message.ToArray()) is JsonObject payload)
                {
                    // "hazir" marks the session as ready.
                    if (payload["t"] is JsonValue tag && tag.TryGetValue(out string? name) && name == "hazir")
                    {
                        _ready = true;
                    }

                    // Handlers run on the loop's thread-pool thread, not the WPF UI thread.
                    Received?.Invoke(payload);
                }
            }
            catch (JsonException)
            {
                // Do not stop the loop for a single invalid frame.
            }
        }
    }

    /// <summary>
    /// Sends a raw string message to the server.
    /// </summary>
    /// <param name="json">The JSON payload to send.</param>
    private async Task SendRawAsync(string json)
    {
        // A local copy is taken because the loop may set _socket to null at any time.
        ClientWebSocket? socket = _socket;
        if (socket?.State != WebSocketState.Open)
        {
            // While disconnected the message is dropped, not queued.
            return;
        }

        // ClientWebSocket allows only one send at a time, so concurrent callers are serialized
        // here.
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, _stop.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // A failed send on a lost connection is dropped; the receive loop handles reconnection.
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Repeated calls return at once, so the token source is disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The token is cancelled first, so the receive loop and any pending delay stop instead of
        // reconnecting.
        _stop.Cancel();
        ClientWebSocket? socket = _socket;
        if (socket?.State == WebSocketState.Open)
        {
            try
            {
                // Only the output side is closed, so the pending receive can still complete with
                // the server's reply.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception)
            {
                // The connection will be disposed.
            }
        }

        if (_loop != null)
        {
            try
            {
                // The loop is awaited so that it has stopped using the token source before it is
                // disposed.
                await _loop;
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        _stop.Dispose();
    }
}
