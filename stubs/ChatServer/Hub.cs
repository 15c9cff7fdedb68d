// Stand-in for the chat hub (/sohbet/ws) and the file-transfer socket (/sohbet/aktar): numbered
// event queues per device until acked, echo to the sender's sessions, presence, typing, read
// receipts, deletes, directory refresh nudges, group tickets and the pairing of file transfers.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenmetix.Stubs.ChatServer;

public sealed partial class ChatServer
{
    private sealed class Session
    {
        public readonly Device Device;
        public readonly WebSocket Socket;
        private readonly System.Threading.Channels.Channel<byte[]> _outbox = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();

        public Session(Device device, WebSocket socket)
        {
            Device = device;
            Socket = socket;
            // One writer per socket keeps the frames in the order they were pushed.
            _ = Task.Run(async () =>
            {
                await foreach (var bytes in _outbox.Reader.ReadAllAsync())
                {
                    try { await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
                    catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
                }
            });
        }

        public void Push(JsonObject frame) => _outbox.Writer.TryWrite(Encoding.UTF8.GetBytes(frame.ToJsonString()));
        public void Close() => _outbox.Writer.TryComplete();
        public bool Invisible;
        public HashSet<long> Watch = [];
        public long Account => Device.Account;
    }

    private sealed class FileRequest
    {
        public required Session Requester;
        public int Asked;
        public int Refused;
    }

    private sealed class Transfer
    {
        public WebSocket? Sender;
        public WebSocket? Receiver;
        public readonly TaskCompletionSource SenderCame = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource ReceiverCame = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly List<Session> _sessions = [];
    private readonly Dictionary<string, FileRequest> _fileRequests = [];
    private readonly Dictionary<string, Transfer> _transfers = [];
    private readonly Dictionary<string, string> _messageTimes = [];

    /// <summary>Consumes a chat ticket; null when unknown or expired.</summary>
    private Device? TakeTicket(string? ticket)
    {
        lock (_gate)
        {
            if (ticket is null || !_tickets.Remove(ticket, out var t) || t.Expires < DateTime.UtcNow) return null;
            return _devices.GetValueOrDefault(t.Device);
        }
    }

    private async Task HubAsync(HttpListenerContext context)
    {
        var device = TakeTicket(context.Request.QueryString["bilet"]);
        if (device is null)
        {
            Reply(context, 401, new JsonObject { ["message"] = "Geçersiz bilet." });
            return;
        }
        var socket = (await context.AcceptWebSocketAsync(null, 64 * 1024, TimeSpan.FromSeconds(25))).WebSocket;
        var session = new Session(device, socket) { Invisible = context.Request.QueryString["gorunmez"] == "1" };
        List<(long Seq, JsonObject Data)> queued;
        lock (_gate)
        {
            var wasOnline = Online(device.Account);
            _sessions.Add(session);
            queued = [.. device.Queue];
            if (!wasOnline && Online(device.Account)) PresenceChanged(device.Account, true);
        }
        session.Push(new JsonObject { ["t"] = "hazir" });
        foreach (var (seq, data) in queued)
            session.Push(new JsonObject { ["t"] = "olay", ["sira"] = seq, ["veri"] = data.DeepClone() });

        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open && !_stop.IsCancellationRequested)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, _stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                JsonObject? frame = null;
                try { frame = JsonNode.Parse(message.ToArray()) as JsonObject; }
                catch (System.Text.Json.JsonException) { }
                if (frame is not null) OnFrame(session, frame);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_gate)
            {
                var wasOnline = Online(device.Account);
                _sessions.Remove(session);
                if (wasOnline && !Online(device.Account)) PresenceChanged(device.Account, false);
            }
            session.Close();
        }
    }

    private static long Long(JsonObject frame, string name) =>
        frame[name] is JsonValue v && v.TryGetValue(out long l) ? l : 0;

    private static string Text(JsonObject frame, string name) =>
        frame[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private void OnFrame(Session session, JsonObject frame)
    {
        lock (_gate)
        {
            var me = session.Account;
            if (!_accounts.TryGetValue(me, out var account) || !_devices.ContainsKey(session.Device.Id))
            {
                session.Socket.Abort();
                return;
            }
            var group = Long(frame, "grup");
            var to = Long(frame, "kime");
            // A group frame with a stale ticket is refused; the client refreshes and resends.
            bool GroupOk()
            {
                if (ValidTicket(group, me, frame["grup_bilet"]?.ToString())) return true;
                Push(session, new JsonObject { ["t"] = "hata", ["grup"] = group, ["ileti"] = "Grup bilgisi eskimiş." });
                return false;
            }
            List<long> Members() => _groups[group].Members.Select(m => m.Account).ToList();
            JsonObject Event(string kind)
            {
                var data = new JsonObject
                {
                    ["tur"] = kind,
                    ["kimden"] = new JsonObject { ["id"] = account.Id, ["ad"] = account.Name, ["eposta"] = account.Email },
                };
                if (group > 0) data["grup"] = group;
                else data["kime"] = to;
                return data;
            }

            switch (Text(frame, "t"))
            {
                case "ack":
                    session.Device.Queue.RemoveAll(e => e.Seq == Long(frame, "sira"));
                    break;
                case "gorunurluk":
                    var wasOnline = Online(me);
                    session.Invisible = frame["gorunmez"]?.GetValue<bool>() == true;
                    if (wasOnline != Online(me)) PresenceChanged(me, !wasOnline);
                    break;
                case "mesaj":
                {
                    var id = Text(frame, "id");
                    var text = Text(frame, "metin");
                    if (id.Length == 0 || text.Length > 8000) break;
                    if (group > 0 ? !GroupOk() : !_accounts.ContainsKey(to)) break;
                    var data = Event("mesaj");
                    data["id"] = id;
                    data["metin"] = text;
                    // A resent message keeps the time of its first delivery.
                    if (!_messageTimes.TryGetValue(me + ":" + id, out var time))
                        _messageTimes[me + ":" + id] = time = DateTimeOffset.UtcNow.ToString("O");
                    data["zaman"] = time;
                    if (frame["ek"] is JsonObject attachment) data["ek"] = attachment.DeepClone();
                    if (frame["anilan"] is JsonArray mentioned) data["anilan"] = mentioned.DeepClone();
                    foreach (var target in group > 0 ? Members() : [to, me]) Deliver(target, data);
                    break;
                }
                case "okundu":
                {
                    var data = Event("okundu");
                    data["kadar"] = Text(frame, "kadar");
                    if (group > 0)
                    {
                        if (!GroupOk()) break;
                        var members = Members();
                        var senders = (frame["gonderenler"] as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue(out long l) ? l : 0)
                            .Where(members.Contains).Take(100);
                        foreach (var target in senders.Append(me).Distinct()) Deliver(target, data);
                    }
                    else if (_accounts.ContainsKey(to)) foreach (var target in new[] { to, me }.Distinct()) Deliver(target, data);
                    break;
                }
                case "sil":
                {
                    var data = Event("sil");
                    data["id"] = Text(frame, "id");
                    var everyone = frame["herkes"]?.GetValue<bool>() == true;
                    data["herkes"] = everyone;
                    var targets = new HashSet<long> { me };
                    if (everyone && group > 0 && GroupOk()) targets.UnionWith(Members());
                    else if (everyone && group == 0 && _accounts.ContainsKey(to)) targets.Add(to);
                    foreach (var target in targets) Deliver(target, data);
                    break;
                }
                case "sohbet-sil":
                    Deliver(me, Event("sohbet-sil"));
                    break;
                case "yaziyor":
                {
                    var notice = new JsonObject { ["t"] = "yaziyor", ["kimden"] = me };
                    if (group > 0) notice["grup"] = group;
                    var targets = group > 0 ? (ValidTicket(group, me, frame["grup_bilet"]?.ToString()) ? Members() : []) : [to];
                    foreach (var s in _sessions.Where(s => targets.Contains(s.Account) && s.Account != me)) Push(s, notice);
                    break;
                }
                case "izle":
                    session.Watch = (frame["kisiler"] as JsonArray ?? []).Take(2000)
                        .Select(n => n is JsonValue v && v.TryGetValue(out long l) ? l : 0).ToHashSet();
                    var states = new JsonObject();
                    foreach (var id in session.Watch.Where(_accounts.ContainsKey)) states[id.ToString()] = Online(id);
                    Push(session, new JsonObject { ["t"] = "durumlar", ["kisiler"] = states });
                    break;
                case "yenile":
                    var nudged = (frame["kime"] as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue(out long l) ? l : 0).ToHashSet();
                    foreach (var s in _sessions.Where(s => nudged.Contains(s.Account))) Push(s, new JsonObject { ["t"] = "yenile" });
                    break;
                case "dosya-iste":
                {
                    var request = Text(frame, "istek");
                    var owners = _sessions.Where(s => s.Account == Long(frame, "sahip") && s != session).ToList();
                    if (owners.Count == 0)
                    {
                        Push(session, new JsonObject { ["t"] = "dosya-hata", ["istek"] = request, ["ileti"] = "Dosyayı gönderen şu an çevrimiçi değil. Gönderen çevrimiçiyken yeniden deneyin." });
                        break;
                    }
                    _fileRequests[request] = new FileRequest { Requester = session, Asked = owners.Count };
                    foreach (var owner in owners)
                        Push(owner, new JsonObject { ["t"] = "dosya-iste", ["isteyen"] = me, ["dosya"] = Text(frame, "dosya"), ["istek"] = request });
                    break;
                }
                case "dosya-yok":
                {
                    var request = Text(frame, "istek");
                    if (_fileRequests.TryGetValue(request, out var pending) && ++pending.Refused >= pending.Asked)
                    {
                        _fileRequests.Remove(request);
                        Push(pending.Requester, new JsonObject { ["t"] = "dosya-hata", ["istek"] = request, ["ileti"] = "Dosya gönderenin bilgisayarında bulunamadı." });
                    }
                    break;
                }
            }
        }
    }

    /// <summary>Queues an event for every device of the account and sends it to the online ones.</summary>
    private void Deliver(long account, JsonObject data)
    {
        foreach (var device in _devices.Values.Where(d => d.Account == account))
        {
            var seq = ++device.NextSeq;
            var copy = (JsonObject)data.DeepClone();
            device.Queue.Add((seq, copy));
            foreach (var s in _sessions.Where(s => s.Device == device))
                Push(s, new JsonObject { ["t"] = "olay", ["sira"] = seq, ["veri"] = copy.DeepClone() });
        }
    }

    private bool Online(long account) => _sessions.Any(s => s.Account == account && !s.Invisible);

    private void PresenceChanged(long account, bool online)
    {
        foreach (var s in _sessions.Where(s => s.Watch.Contains(account)))
            Push(s, new JsonObject { ["t"] = "durum", ["hesap"] = account, ["cevrimici"] = online });
    }

    /// <summary>Sends without waiting (called under the lock).</summary>
    private static void Push(Session session, JsonObject frame) => session.Push(frame);

    // -- dosya aktarımı ---------------------------------------------------------

    private async Task TransferAsync(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        var request = query["istek"] ?? "";
        var sending = query["yon"] == "gonder";
        if (TakeTicket(query["bilet"]) is null || request.Length == 0)
        {
            Reply(context, 401, new JsonObject { ["message"] = "Geçersiz bilet." });
            return;
        }
        var socket = (await context.AcceptWebSocketAsync(null, 64 * 1024, TimeSpan.FromSeconds(25))).WebSocket;
        Transfer transfer;
        lock (_gate)
        {
            if (!_transfers.TryGetValue(request, out transfer!)) _transfers[request] = transfer = new Transfer();
            if (sending) transfer.Sender = socket; else transfer.Receiver = socket;
        }
        (sending ? transfer.SenderCame : transfer.ReceiverCame).TrySetResult();
        try
        {
            if (!sending)
            {
                // Without the owner the receiver is told why and let go.
                if (await Task.WhenAny(transfer.SenderCame.Task, Task.Delay(TimeSpan.FromSeconds(30))) != transfer.SenderCame.Task)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Gönderen yanıt vermedi", CancellationToken.None);
                    return;
                }
                await Task.WhenAny(transfer.Done.Task, Task.Delay(TimeSpan.FromMinutes(30)));
                return;
            }
            if (await Task.WhenAny(transfer.ReceiverCame.Task, Task.Delay(TimeSpan.FromSeconds(60))) != transfer.ReceiverCame.Task)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Alıcı gelmedi", CancellationToken.None);
                return;
            }
            var receiver = transfer.Receiver!;
            await socket.SendAsync(Encoding.UTF8.GetBytes("{\"t\":\"basla\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var frame = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (frame.MessageType == WebSocketMessageType.Close)
                {
                    await receiver.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                await receiver.SendAsync(buffer.AsMemory(0, frame.Count), frame.MessageType, frame.EndOfMessage, CancellationToken.None);
            }
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            var other = sending ? transfer.Receiver : transfer.Sender;
            other?.Abort();
        }
        finally
        {
            if (sending)
            {
                transfer.Done.TrySetResult();
                lock (_gate) _transfers.Remove(request);
            }
        }
    }
}
