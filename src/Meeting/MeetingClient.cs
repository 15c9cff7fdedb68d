/*
 * Keeps a calendar event's video meeting in step with a meeting server over HTTP, and fetches join
 * and mute data for it. SyncAsync updates the stored meeting with PUT when it lives on the current
 * server and falls back to POST when the server answers 404. After a POST it writes the new id,
 * server and URL back onto the event. CancelAsync sends DELETE and then clears the event's id and
 * URL. ConnectAsync and MuteAsync take the server, id and key from the event's meeting link and
 * post the user's own addresses. Most calls go through Request and SendAsync on one shared
 * HttpClient, which turn network failures and non-success statuses into MeetingServerException.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Reflection;
using Zenmetix.App.Modules.Calendar;
using Zenmetix.App.Modules.Mail;

namespace Zenmetix.App.Modules.Meeting;

/// Zenmetix toplantı sunucusunun istemcisi: toplantıyı oluşturur / düzenler / iptal
/// eder, katılma bilgisini getirir. Etkinlik düzenlemesi, etkinliği oluşturan
/// sunucudaki aynı toplantıyı günceller; toplantı orada bulunamazsa yenisi
/// oluşturulur.
public static class MeetingClient
{
    /// <summary>
    /// One client is shared by all calls. Its 20-second timeout shows up as TaskCanceledException,
    /// which SendAsync turns into MeetingServerException.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    /// Zenmetix kurulum dosyasının indirme bağlantısı.
    public const string DownloadUrl = "https://quaviria.com/zenmetix/ZenmetixApp-win-Setup.exe";

    public static string Server
    {
        get
        {
            // Resolved on every read: the environment variable first, then assembly metadata, then
            // the built-in default. The trailing slash is trimmed so that joining it with
            // "/api/..." paths gives a single slash.
            var env = Environment.GetEnvironmentVariable("ZENMETIX_MEETING_SERVER");
            if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/');
            var configured = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "ZenmetixMeetingServer")?.Value;
            return (configured ?? "https://toplanti.quaviria.com").TrimEnd('/');
        }
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so JSON such as "id" and
    /// "url" fills CreatedDto.Id and CreatedDto.Url.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Only the part before the first '+' is sent, so any build suffix is dropped. The value is
        // "0" when the attribute is missing.
        var version = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0";
        http.DefaultRequestHeaders.Add("X-Zenmetix-Surum", version);
        return http;
    }

    // ---------------- API ----------------

    public static async Task SyncAsync(CalendarEvent e)
    {
        // Turning video off on an event that already has a meeting cancels that meeting.
        if (!e.VideoMeeting)
        {
            if (e.ZenmetixMeetingId.Length > 0) await CancelAsync(e);
            return;
        }

        // The property names are the JSON field names the server receives. All-day events send
        // local midnight of the start date and ICalendar.AllDayEnd as the end; other events send
        // their own Start and End offsets.
        var body = new
        {
            baslik = e.Title.Length > 0 ? e.Title : "Toplantı",
            baslangicUtc = e.AllDay ? new DateTimeOffset(e.Start.LocalDateTime.Date) : e.Start,
            bitisUtc = e.AllDay ? new DateTimeOffset(ICalendar.AllDayEnd(e)) : e.End,
            duzenleyenEposta = e.OrganizerEmail,
            duzenleyenAd = e.OrganizerName,
            katilimcilar = e.Attendees.Select(a => new { eposta = a.Email, ad = a.Name }).ToList(),
        };

        // Kayıtlı toplantı hâlâ bu sunucudaysa günceller; artık bulunmuyorsa (başka
        // sunucuya taşındı, süresi doldu) yenisi oluşturulur. Kimlik ve anahtar
        // toplantı bağlantısından (/t/{kimlik}?k={anahtar}) okunur.
        if (e.ZenmetixMeetingId.Length > 0 && SameServer(e))
        {
            // A URL that does not parse as a meeting link skips the update and leads to a new
            // meeting.
            var link = MeetingLinks.Parse(e.MeetingUrl);
            if (link is not null)
            {
                try
                {
                    await SendAsync<object>(HttpMethod.Put, "/api/toplantilar/" + Uri.EscapeDataString(link.Id), body, link.Key);
                    return;
                }
                catch (MeetingServerException ex) when (ex.NotFound)
                {
                    // Başa döner: yeni toplantı oluşturulur.
                }
            }
        }

        // Reached when there is no id, the id belongs to another server, the link does not parse,
        // or PUT returned 404. Any other PUT error propagates instead.
        var created = await SendAsync<CreatedDto>(HttpMethod.Post, "/api/toplantilar", body, null);
        e.ZenmetixMeetingId = created.Id;
        // Recording the server lets SameServer and KnownLink accept this meeting later, even if
        // Server changes.
        e.ZenmetixMeetingServer = Server;
        e.MeetingUrl = created.Url;
    }

    public static async Task CancelAsync(CalendarEvent e)
    {
        if (e.ZenmetixMeetingId.Length == 0) return;
        // A meeting on another server is not deleted there; only the local fields are cleared.
        if (SameServer(e))
        {
            var link = MeetingLinks.Parse(e.MeetingUrl);
            if (link is not null)
            {
                try
                {
                    using var request = Request(HttpMethod.Delete, "/api/toplantilar/" + Uri.EscapeDataString(link.Id), null, link.Key);
                    // The DELETE is sent directly rather than through SendAsync, so a non-success
                    // status is ignored instead of thrown.
                    request.Headers.Add("X-Zenmetix-Eposta", e.OrganizerEmail);
                    using var response = await Http.SendAsync(request);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    // Ağ yoksa da yerel kayıt temizlenir.
                }
            }
        }

        // ZenmetixMeetingServer is kept. Once the id is empty, SyncAsync posts a new meeting the
        // next time.
        e.ZenmetixMeetingId = "";
        e.MeetingUrl = "";
    }

    /// Toplantıya katılma bilgisi (WebSocket adresi).
    public static async Task<JoinInfo> ConnectAsync(CalendarEvent e)
    {
        // KnownLink throws before the address check when the link is missing or its server is not
        // recognised.
        var link = KnownLink(e);
        var emails = MyEmails(e);
        if (emails.Count == 0)
        {
            throw new MeetingServerException("Toplantıya katılmak için E-posta bölümünde davetin geldiği hesabı ekleyin.");
        }

        // Sent to the server named in the link, which may differ from Server. Here the key travels
        // in the body rather than in the header.
        return await SendAsync<JoinInfo>(
            HttpMethod.Post,
            "/api/toplantilar/" + Uri.EscapeDataString(link.Id) + "/baglan",
            new { anahtar = link.Key, epostalar = emails },
            null,
            link.Server);
    }

    /// Katılımcının sesini kapatır; sunucunun bildirdiği sessize alınan sayısını
    /// (bildirmezse 0) verir.
    public static async Task<int> MuteAsync(CalendarEvent e, string? identity)
    {
        var link = KnownLink(e);
        // A null identity is sent as a JSON null in "kim".
        var response = await SendAsync<JsonElement>(
            HttpMethod.Post,
            "/api/toplantilar/" + Uri.EscapeDataString(link.Id) + "/sessize",
            new { anahtar = link.Key, epostalar = MyEmails(e), kim = identity },
            null,
            link.Server);
        // GetInt32 throws if the server sends "muted" as a non-integer. A 204 answer has no body
        // (default element), which reads as 0.
        return response.ValueKind == JsonValueKind.Object && response.TryGetProperty("muted", out var n) ? n.GetInt32() : 0;
    }

    /// Sohbet hesabının e-postası; toplantı katılımında kendi e-postalarıma eklenir.
    public static string? ChatEmail { get; set; }

    /// Toplantıdaki kendi e-posta adreslerim: düzenleyiciysem düzenleyici adresi,
    /// ardından etkinliğin hesabı, diğer hesaplar ve en sonda sohbet e-postası.
    private static List<string> MyEmails(CalendarEvent e)
    {
        // The event's own account comes first, then all accounts, with the organizer address
        // prepended only when IsOrganizer is true. Entries without '@', including the empty
        // placeholders, are dropped, and Distinct ignores case and keeps first occurrences.
        // Example: organizer "A@x", accounts [b@y (the event's), a@x], no chat email → ["A@x",
        // "b@y"].
        var accounts = MailService.Shared.Accounts.ToList();
        return accounts.Where(a => a.Id == e.AccountId).Concat(accounts).Select(a => a.Email)
            .Prepend(e.IsOrganizer ? e.OrganizerEmail : "")
            .Append(ChatEmail ?? "")
            .Where(m => m.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// An event with no recorded server counts as being on the current server.
    /// </summary>
    private static bool SameServer(CalendarEvent e) =>
        e.ZenmetixMeetingServer.Length == 0 ||
        string.Equals(e.ZenmetixMeetingServer.TrimEnd('/'), Server, StringComparison.OrdinalIgnoreCase);

    /// Toplantı bağlantısını verir; bağlantı yapılandırılmış sunucuya ya da
    /// toplantının bu uygulamayla oluşturulduğu sunucuya ait olmalıdır.
    private static ZenmetixMeetingLink KnownLink(CalendarEvent e)
    {
        var link = MeetingLinks.Parse(e.MeetingUrl)
            ?? throw new MeetingServerException("Bu toplantının görüntülü toplantı bağlantısı yok.");
        // link.Server is scheme plus authority only, so the link matches only when Server or the
        // recorded server is exactly that, apart from case and a trailing slash.
        var known = string.Equals(link.Server, Server, StringComparison.OrdinalIgnoreCase)
            || (e.ZenmetixMeetingId.Length > 0 && e.ZenmetixMeetingServer.Length > 0
                && string.Equals(link.Server, e.ZenmetixMeetingServer.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        if (!known)
        {
            throw new MeetingServerException("Bu toplantı bağlantısı tanınan bir toplantı sunucusuna ait değil.");
        }

        return link;
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, object? body, string? key, string? server = null)
    {
        // An explicit server overrides the configured Server.
        var request = new HttpRequestMessage(method, (server ?? Server).TrimEnd('/') + path);
        if (key != null) request.Headers.Add("X-Zenmetix-Anahtar", key);
        if (body != null) request.Content = JsonContent.Create(body, options: Json);
        return request;
    }

    private static async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, string? key, string? server = null)
    {
        using var request = Request(method, path, body, key, server);
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new MeetingServerException("Toplantı sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edip yeniden deneyin.");
        }

        using (response)
        {
            // NotFound lets SyncAsync tell a missing meeting apart from other failures.
            if (!response.IsSuccessStatusCode)
            {
                throw new MeetingServerException(await ErrorText(response))
                {
                    NotFound = response.StatusCode == System.Net.HttpStatusCode.NotFound
                };
            }

            // A 204 returns default(T): null for the DTOs, and an undefined JsonElement for
            // MuteAsync, which then reads as 0.
            return response.StatusCode == System.Net.HttpStatusCode.NoContent
                ? default
                : await response.Content.ReadFromJsonAsync<T>(Json);
        }
    }

    /// <summary>
    /// Shape of the create response. Url becomes the event's MeetingUrl, and the id and key are
    /// parsed from it later.
    /// </summary>
    private sealed record CreatedDto(string Id, string Key, string Url);

    private static async Task<string> ErrorText(HttpResponseMessage response)
    {
        try
        {
            // Uses the server's "error" string when it is present and non-empty. Otherwise it
            // falls back to a message carrying the numeric status, such as 500.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } message)
            {
                return message;
            }
        }
        catch (JsonException)
        {
            // Sunucu JSON dışı yanıt verdiyse genel mesaj kullanılır.
        }

        return $"Toplantı sunucusu hata verdi ({(int)response.StatusCode}).";
    }
}

/// <summary>
/// Carries a user-facing message. NotFound is set only by SendAsync, for a 404, and stays false for
/// errors thrown locally.
/// </summary>
public sealed class MeetingServerException : Exception
{
    public MeetingServerException(string message) : base(message)
    {
    }

    public bool NotFound { get; init; }
}
