// Stand-in for the assistant endpoints of the same Zenmetix server (an AI service is not rebuilt):
// GET /api/asistan/durum answers the models and the device's remaining daily messages, and
// POST /api/asistan/sohbet streams a plain reply computed from the request, one JSON object a
// line, ending with "bitti". Refusals use the codes the client reads: "yetkisiz" and "kota".
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenmetix.Stubs.MeetingServer;

public sealed partial class MeetingServerStub
{
    private static readonly Regex DeviceId = new("^[0-9a-f]{32}$", RegexOptions.IgnoreCase);
    private readonly Dictionary<string, int> _assistantUsed = new();

    /// <summary>Daily messages per device; a test may lower it to reach the quota.</summary>
    public int AssistantDailyLimit { get; set; } = 50;

    /// <summary>Longest accepted message; a longer one is refused in the stream with "hata".</summary>
    public int AssistantLongestMessage { get; set; } = 4000;

    partial void RegisterExtraRoutes()
    {
        Map("GET", @"^/api/asistan/durum$", AssistantStatusAsync);
        Map("POST", @"^/api/asistan/sohbet$", AssistantChatAsync);
    }

    private static readonly (string Id, string Name)[] AssistantModels = [("genel", "Genel"), ("kisa", "Kısa yanıt")];

    private string? Device(HttpListenerContext context) =>
        context.Request.Headers["X-Zenmetix-Cihaz"] is { } id && DeviceId.IsMatch(id) ? id.ToLowerInvariant() : null;

    private int Remaining(string device)
    {
        lock (_assistantUsed) return Math.Max(0, AssistantDailyLimit - _assistantUsed.GetValueOrDefault(device));
    }

    private async Task AssistantStatusAsync(HttpListenerContext context, JsonNode? body, Match match)
    {
        if (Device(context) is not { } device) { await ErrorAsync(context, 401, "Bu cihaz tanınmadı.", "yetkisiz"); return; }
        await WriteJsonAsync(context, 200, new
        {
            acik = true,
            modeller = AssistantModels.Select(m => new { id = m.Id, ad = m.Name }),
            gunluk = AssistantDailyLimit,
            kalan = Remaining(device),
            enUzunMesaj = AssistantLongestMessage,
            claude = (object?)null,
        });
    }

    private async Task AssistantChatAsync(HttpListenerContext context, JsonNode? body, Match match)
    {
        if (Device(context) is not { } device) { await ErrorAsync(context, 401, "Bu cihaz tanınmadı.", "yetkisiz"); return; }
        var model = body?["model"]?.GetValueKind() == JsonValueKind.String ? body["model"]!.ToString() : "";
        if (model.Length > 0 && AssistantModels.All(m => m.Id != model)) { await ErrorAsync(context, 400, "Bilinmeyen model."); return; }
        var turns = (body?["messages"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(t => (Role: t["role"]?.ToString() ?? "", Content: t["content"]?.ToString() ?? "")).ToList();
        if (turns.Count == 0 || turns[^1].Role != "user") { await ErrorAsync(context, 400, "Son mesaj kullanıcının olmalı."); return; }
        if (Remaining(device) == 0)
        {
            // The refusal also carries the upgrade address the view shows.
            await WriteJsonAsync(context, 429, new { error = "Bugünkü mesaj hakkınız doldu.", kod = "kota", url = BaseUrl + "/yukselt" });
            return;
        }
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/x-ndjson; charset=utf-8";
        context.Response.SendChunked = true;
        var output = context.Response.OutputStream;
        async Task Line(object value)
        {
            await output.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value) + "\n"));
            await output.FlushAsync();
        }
        try
        {
            await Line(new { t = "bekle" });
            var question = turns[^1].Content.Trim();
            if (question.Length > AssistantLongestMessage)
            {
                await Line(new { t = "hata", d = $"Mesaj çok uzun (en fazla {AssistantLongestMessage} karakter)." });
                return;
            }
            int left;
            lock (_assistantUsed) { _assistantUsed[device] = _assistantUsed.GetValueOrDefault(device) + 1; left = Remaining(device); }
            var words = question.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            await Line(new { t = "arac", ad = "sayac", d = $"{words.Length} kelime, {question.Length} karakter" });
            var reply = model == "kisa"
                ? $"Mesajınız {words.Length} kelime."
                : $"Mesajınızı aldım: \"{question}\". {words.Length} kelime ve {question.Length} karakter; konuşmada {turns.Count(t => t.Role == "user")} soru var.";
            foreach (var piece in Regex.Split(reply, @"(?<=\s)"))
                if (piece.Length > 0) await Line(new { t = "metin", d = piece });
            await Line(new { t = "bitti", kalan = left });
        }
        finally { context.Response.Close(); }
    }
}
