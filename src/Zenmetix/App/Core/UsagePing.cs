using System.Net.Http;

namespace Zenmetix.App.Core;

/// <summary>
/// Kurulu sürümün güncelleme sunucusuna kısa bir "çalışıyor" bildirimi. Zamanlayıcıdan çağrılır;
/// hiçbir koşulda istisna fırlatmaz.
/// </summary>
public static class UsagePing
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task SendAsync(string updateUrl, string version)
    {
        try
        {
            var url = updateUrl.TrimEnd('/') + "/ping?surum=" + Uri.EscapeDataString(version);
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
        }
        catch (Exception) { }   // bildirim gitmezse bir sonrakinde gider
    }
}
