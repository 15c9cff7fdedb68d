/*
 * Talks to the server's AI assistant over HTTP: a status query and a streamed chat whose reply
 * arrives as one JSON object per line. Both calls go through one shared HttpClient that carries
 * the app version header, and each request gets this instance's device header from Request.
 * Transport failures become AssistantOffline, and non-success responses become
 * AssistantServerException carrying the server's error text and, for chat, its code and upgrade
 * URL. ChatAsync parses each line with Parse and ends cleanly only after a "bitti" event.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Zenmetix.App.Modules.Meeting;

namespace Zenmetix.App.Modules.Assistant;

/// <summary>
/// Sunucunun YZ asistanına bağlantı — sohbet cevabı bir akış halinde gelir.
/// </summary>
public sealed class AssistantClient
{
    /// <summary>
    /// One client for all instances, so connections are pooled; per-call limits come from
    /// cancellation tokens, not from HttpClient.Timeout.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for the request body and the
    /// status reply.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Set once in the constructor and sent on every request built by Request.
    /// </summary>
    private string _deviceId;

    public AssistantClient(string deviceId)
    {
        _deviceId = deviceId;
    }

    private static HttpClient CreateHttp()
    {
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
        var client = new HttpClient(handler)
        {
            // Akış olayların aralarında uzun sessiz kalabilir; bağlantı koparsa olay döngüsü biter.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // Keeps only the part of the informational version before the first '+', so "1.4.0+abc" is
        // sent as "1.4.0"; with no attribute the header is "0".
        var sürüm = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0";
        client.DefaultRequestHeaders.Add("X-Zenmetix-Surum", sürüm);
        return client;
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        // MeetingClient.Server is the base address, so path must start with "/".
        var request = new HttpRequestMessage(method, MeetingClient.Server + path);
        request.Headers.Add("X-Zenmetix-Cihaz", _deviceId);
        return request;
    }

    /// <summary>
    /// Sunucudaki asistanın durumunu sorar.
    /// </summary>
    public async Task<AssistantStatus> StatusAsync(CancellationToken cancellation = default)
    {
        using var request = Request(HttpMethod.Get, "/api/asistan/durum");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // A 20-second limit applies to this call only, since the shared client has no timeout
            // of its own.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var response = await Http.SendAsync(request, timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(timeout.Token);
                // Thrown inside the try, but the catch filter below matches neither this type nor
                // it, so it reaches the caller unchanged.
                throw new AssistantServerException(ErrorText(body, response.StatusCode));
            }
            return await response.Content.ReadFromJsonAsync<AssistantStatus>(Json, timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            // A timeout or network failure becomes AssistantOffline, while cancellation by the
            // caller's own token still surfaces as OperationCanceledException.
            throw new AssistantOffline();
        }
    }

    /// <summary>
    /// Sohbeti yollar ve cevabı akış halinde olay olay döndürür.
    /// </summary>
    public async IAsyncEnumerable<AssistantEvent> ChatAsync(
        IEnumerable<ChatTurn> messages, string model,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation)
    {
        using var request = Request(HttpMethod.Post, "/api/asistan/sohbet");
        request.Content = JsonContent.Create(new
        {
            model,
            messages = messages.Select(m => new { role = m.Role, content = m.Content }),
        }, options: Json);

        HttpResponseMessage response;
        try
        {
            // Başlıklar gelene kadar bekler; akış bağlantısı açık kalır.
            response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        }
        catch (HttpRequestException)
        {
            // Only connection failures map to offline here; cancellation by the caller propagates
            // as usual.
            throw new AssistantOffline();
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellation);
                // Reads the body once and takes the error text, "kod" and "url" from it, so the
                // caller can tell a quota stop and offer the upgrade link.
                throw new AssistantServerException(ErrorText(body, response.StatusCode), ErrorCode(body), ErrorCode(body, "url"));
            }

            var stream = await response.Content.ReadAsStreamAsync(cancellation);
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            var completed = false;
            while (true)
            {
                string? line;
                try
                {
                    line = await reader.ReadLineAsync(cancellation);
                }
                catch (IOException) when (!cancellation.IsCancellationRequested)
                {
                    // A read error that is not the caller's cancellation is treated like a dropped
                    // connection.
                    throw new AssistantServerException("Bağlantı koptu. Cevap tamamlanamadı.");
                }
                if (line is null)
                {
                    // End of stream is a normal finish only after a "bitti" event; otherwise the
                    // reply is incomplete and an error is thrown.
                    if (completed) break;
                    throw new AssistantServerException("Bağlantı koptu. Cevap tamamlanamadı.");
                }
                if (line.Length == 0) continue;
                var asistanOlayı = Parse(line);
                if (asistanOlayı is null) continue;
                // A "hata" event is the server's refusal in mid-stream.
                if (asistanOlayı.Type == "hata") throw new AssistantServerException(asistanOlayı.Text);
                // The "bitti" event is still yielded to the caller before the loop stops, so
                // consumers see the completion itself.
                if (asistanOlayı.Type is "bitti") completed = true;
                yield return asistanOlayı;
                if (completed) break;
            }
        }
    }

    private static AssistantEvent? Parse(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            var type = root.TryGetProperty("t", out var t) ? t.GetString() ?? "" : "";
            var data = root.TryGetProperty("d", out var d) ? d.GetString() ?? "" : "";
            // The count comes from "n", falls back to "kalan", else 0; for example
            // {"t":"x","kalan":5} yields type "x", empty text, count 5 and an empty Tool.
            var n = root.TryGetProperty("n", out var ni) ? ni.GetInt32()
                : root.TryGetProperty("kalan", out var ki) ? ki.GetInt32() : 0;
            // Lines with no type or of type "bekle" produce no event, and ChatAsync skips them.
            return type.Length == 0 || type == "bekle" ? null
                : new AssistantEvent(type, data, n) { Tool = root.TryGetProperty("ad", out var a) ? a.GetString() ?? "" : "" };
        }
        catch (JsonException)
        {
            // A line that is not JSON is dropped rather than ending the stream.
            return null;
        }
    }

    /// <summary>
    /// Returns an empty string when the body is not JSON or has no "kod" (or the named field).
    /// </summary>
    private static string ErrorCode(string body, string name = "kod")
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty(name, out var code) ? code.GetString() ?? "" : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Prefers a non-empty string "error" from a JSON body; otherwise 404 gives the not-installed
    /// text and any other status gives the generic text with its number, such as 500.
    /// </summary>
    private static string ErrorText(string body, System.Net.HttpStatusCode status)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var e))
            {
                var text = e.GetString();
                if (!string.IsNullOrEmpty(text)) return text;
            }
        }
        catch (JsonException)
        {
        }
        return status == System.Net.HttpStatusCode.NotFound
            ? "Asistan sunucuda henüz kurulu değil."
            : $"Asistan sunucusu hata verdi ({(int)status}).";
    }
}

/// <summary>Sunucu bir YZ hatası verdi (örn. günlük sınır).</summary>
public class AssistantServerException : Exception
{
    public AssistantServerException(string message, string code = "", string upgradeUrl = "") : base(message)
    {
        Code = code;
        UpgradeUrl = upgradeUrl;
    }

    public string Code { get; }

    /// <summary>Kota dolduğunda sunucunun verdiği yükseltme adresi ("url").</summary>
    public string UpgradeUrl { get; }

    /// <summary>
    /// Maps the server code to a category; AssistantOffline has an empty code and so reports Other.
    /// </summary>
    public AssistantError Why => Code switch { "kota" => AssistantError.Quota, "yetkisiz" => AssistantError.Unauthorized, _ => AssistantError.Other };
}

/// <summary>Asistan sunucusuna ulaşılamadı.</summary>
public sealed class AssistantOffline() : AssistantServerException("Asistan sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edin.");
