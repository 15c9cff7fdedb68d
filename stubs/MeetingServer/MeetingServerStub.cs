// Stand-in for the Zenmetix meeting server (the product's own backend, which can't be had here).
// It keeps rooms in memory and answers the calls MeetingClient makes: create, update, cancel, join
// and mute. There is no media: the join answer's WebSocket address points at this stand-in and
// nothing serves it. Other endpoints of the same server are added in further partial files
// through RegisterExtraRoutes.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenmetix.Stubs.MeetingServer;

public sealed partial class MeetingServerStub : IDisposable
{
    /// <summary>A handler gets the request, its body as JSON (null when empty) and the route's groups.</summary>
    public delegate Task RouteHandler(HttpListenerContext context, JsonNode? body, Match match);

    private sealed record Route(string Method, Regex Path, RouteHandler Handler);

    public sealed class Room
    {
        public string Id { get; init; } = "";
        public string Key { get; init; } = "";
        public JsonObject Details { get; set; } = new();
        /// <summary>Joined participants: identity → e-mail.</summary>
        public Dictionary<string, string> Joined { get; } = new();
        public HashSet<string> Muted { get; } = new();
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly List<Route> _routes = new();
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Rooms by id; tests read them to check what the client sent.</summary>
    public Dictionary<string, Room> Rooms { get; } = new();

    /// <summary>Base address without a trailing slash, e.g. http://127.0.0.1:54321.</summary>
    public string BaseUrl { get; }

    /// <summary>The last value of the X-Zenmetix-Surum header.</summary>
    public string? LastVersionHeader { get; private set; }

    public MeetingServerStub(int port = 0)
    {
        // Port 0 picks a free port: try random ones until the listener starts.
        for (var attempt = 0; ; attempt++)
        {
            var p = port > 0 ? port : Random.Shared.Next(20000, 60000);
            _listener.Prefixes.Clear();
            _listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try { _listener.Start(); BaseUrl = $"http://127.0.0.1:{p}"; break; }
            catch (HttpListenerException) when (port == 0 && attempt < 20) { }
        }
        Map("POST", @"^/api/toplantilar$", CreateAsync);
        Map("PUT", @"^/api/toplantilar/([^/]+)$", UpdateAsync);
        Map("DELETE", @"^/api/toplantilar/([^/]+)$", CancelAsync);
        Map("POST", @"^/api/toplantilar/([^/]+)/baglan$", JoinAsync);
        Map("POST", @"^/api/toplantilar/([^/]+)/sessize$", MuteAsync);
        RegisterExtraRoutes();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Implemented by other parts of this class to add their endpoints with <see cref="Map"/>.</summary>
    partial void RegisterExtraRoutes();

    public void Map(string method, string pathPattern, RouteHandler handler)
        => _routes.Add(new Route(method, new Regex(pathPattern), handler));

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            LastVersionHeader = context.Request.Headers["X-Zenmetix-Surum"] ?? LastVersionHeader;
            var path = context.Request.Url!.AbsolutePath;
            var route = _routes.FirstOrDefault(r => r.Method == context.Request.HttpMethod && r.Path.IsMatch(path));
            if (route is null) { await ErrorAsync(context, 404, "Bulunamadı."); return; }
            JsonNode? body = null;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                var text = await reader.ReadToEndAsync();
                if (text.Length > 0)
                {
                    try { body = JsonNode.Parse(text); }
                    catch (JsonException) { await ErrorAsync(context, 400, "Geçersiz JSON."); return; }
                }
            }
            await route.Handler(context, body, route.Path.Match(path));
        }
        catch (Exception ex)
        {
            try { await ErrorAsync(context, 500, ex.Message); } catch (Exception) { }
        }
    }

    public static async Task WriteJsonAsync(HttpListenerContext context, int status, object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public static Task ErrorAsync(HttpListenerContext context, int status, string message, string? code = null)
        => WriteJsonAsync(context, status, code is null ? new { error = message } : new { error = message, kod = code });

    private static string Token(int bytes)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private object Created(Room room) => new { id = room.Id, key = room.Key, url = $"{BaseUrl}/t/{room.Id}?k={room.Key}" };

    /// <summary>The room of the path, checked against the key in the header or the body; null when an error was sent.</summary>
    private async Task<Room?> RoomAsync(HttpListenerContext context, Match match, string? key)
    {
        Room? room;
        lock (Rooms) Rooms.TryGetValue(Uri.UnescapeDataString(match.Groups[1].Value), out room);
        if (room is null) { await ErrorAsync(context, 404, "Toplantı bulunamadı."); return null; }
        if (key != room.Key) { await ErrorAsync(context, 403, "Toplantı anahtarı geçersiz."); return null; }
        return room;
    }

    private static string? Missing(JsonNode? body)
    {
        if (body is not JsonObject o) return "Toplantı bilgisi eksik.";
        foreach (var name in new[] { "baslik", "baslangicUtc", "bitisUtc", "duzenleyenEposta" })
            if (o[name] is null) return $"'{name}' eksik.";
        return DateTimeOffset.TryParse(o["bitisUtc"]!.ToString(), out var end)
            && DateTimeOffset.TryParse(o["baslangicUtc"]!.ToString(), out var start) && end > start
            ? null : "Bitiş başlangıçtan sonra olmalı.";
    }

    private async Task CreateAsync(HttpListenerContext context, JsonNode? body, Match match)
    {
        if (Missing(body) is { } problem) { await ErrorAsync(context, 400, problem); return; }
        var room = new Room { Id = Token(9), Key = Token(18), Details = (JsonObject)body! };
        lock (Rooms) Rooms[room.Id] = room;
        await WriteJsonAsync(context, 201, Created(room));
    }

    private async Task UpdateAsync(HttpListenerContext context, JsonNode? body, Match match)
    {
        if (await RoomAsync(context, match, context.Request.Headers["X-Zenmetix-Anahtar"]) is not { } room) return;
        if (Missing(body) is { } problem) { await ErrorAsync(context, 400, problem); return; }
        room.Details = (JsonObject)body!;
        await WriteJsonAsync(context, 200, Created(room));
    }

    private async Task CancelAsync(HttpListenerContext context, JsonNode? body, Match match)
    {
        if (await RoomAsync(context, match, context.Request.Headers["X-Zenmetix-Anahtar"]) is not { } room) return;
        var organizer = room.Details["duzenleyenEposta"]?.ToString() ?? "";
        if (!string.Equals(context.Request.Headers["X-Zenmetix-Eposta"], organizer, StringComparison.OrdinalIgnoreCase))
        {
            await ErrorAsync(context, 403, "Toplantıyı yalnızca düzenleyen iptal edebilir.");
            return;
        }
        lock (Rooms) Rooms.Remove(room.Id);
        context.Response.StatusCode = 204;
        context.Response.Close();
    }

    /// <summary>The first of the caller's addresses that the room knows, and whether it is the organizer's.</summary>
    private static (string? Email, bool Organizer) Who(Room room, JsonNode? body)
    {
        var organizer = room.Details["duzenleyenEposta"]?.ToString() ?? "";
        var invited = (room.Details["katilimcilar"] as JsonArray ?? new JsonArray())
            .Select(a => a?["eposta"]?.ToString() ?? "").Append(organizer);
        var mine = (body?["epostalar"] as JsonArray ?? new JsonArray()).Select(e => e?.ToString() ?? "");
        var email = mine.FirstOrDefault(m => invited.Contains(m, StringComparer.OrdinalIgnoreCase));
        return (email, email is not null && email.Equals(organizer, StringComparison.OrdinalIgnoreCase));
    }

    private async Task JoinAsync(HttpListenerContext context, JsonNode? body, Match match)
    {
        if (await RoomAsync(context, match, body?["anahtar"]?.ToString()) is not { } room) return;
        var (email, organizer) = Who(room, body);
        if (email is null) { await ErrorAsync(context, 403, "Bu toplantıya davet edilmediniz."); return; }
        var end = DateTimeOffset.TryParse(room.Details["bitisUtc"]?.ToString(), out var e) ? e : DateTimeOffset.UtcNow;
        var identity = "k-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())))[..12].ToLowerInvariant();
        var name = (room.Details["katilimcilar"] as JsonArray ?? new JsonArray())
            .FirstOrDefault(a => string.Equals(a?["eposta"]?.ToString(), email, StringComparison.OrdinalIgnoreCase))?["ad"]?.ToString();
        if (organizer) name = room.Details["duzenleyenAd"]?.ToString();
        lock (room) room.Joined[identity] = email;
        await WriteJsonAsync(context, 200, new
        {
            url = BaseUrl.Replace("http", "ws") + "/medya/" + room.Id,
            token = Token(24),
            identity,
            name = string.IsNullOrWhiteSpace(name) ? email : name,
            organizer,
            title = room.Details["baslik"]?.ToString() ?? "",
            remainingSeconds = Math.Max(0, (long)(end - DateTimeOffset.UtcNow).TotalSeconds),
            maxParticipants = 20,
        });
    }

    private async Task MuteAsync(HttpListenerContext context, JsonNode? body, Match match)
    {
        if (await RoomAsync(context, match, body?["anahtar"]?.ToString()) is not { } room) return;
        var (email, organizer) = Who(room, body);
        if (!organizer) { await ErrorAsync(context, 403, "Yalnızca düzenleyen sessize alabilir."); return; }
        var who = body?["kim"]?.GetValueKind() == JsonValueKind.String ? body["kim"]!.ToString() : null;
        int muted;
        lock (room)
        {
            // Everyone but the caller, or the one named participant, if joined and not muted yet.
            var targets = room.Joined.Where(p => who is null ? !p.Value.Equals(email, StringComparison.OrdinalIgnoreCase) : p.Key == who)
                .Select(p => p.Key).ToList();
            muted = targets.Count(room.Muted.Add);
        }
        await WriteJsonAsync(context, 200, new { muted });
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
    }
}
