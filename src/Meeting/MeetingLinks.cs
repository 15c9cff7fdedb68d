using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;

namespace Zenmetix.App.Modules.Meeting;

/// Toplantı bağlantılarını anlayan yardımcı. Zenmetix'nun kendi bağlantısı
/// (/t/{id}?k={anahtar}) → uygulama içi toplantı penceresi; Teams, Zoom, Meet ve
/// Webex bağlantısı → masaüstü uygulaması ya da tarayıcı.
/// Zenmetix bağlantısı olmayan toplantılar için konum ve notlardaki harici adres bulunur.
public static partial class MeetingLinks
{
    public static bool Has(Calendar.CalendarEvent e) => For(e) is not null;

    public static string? For(Calendar.CalendarEvent e)
    {
        // A link on a Zenmetix meeting server wins; otherwise the first recognised provider link is
        // searched in the meeting URL, then the location, then the notes.
        return Parse(e.MeetingUrl) is not null ? e.MeetingUrl : FindExternal(e.MeetingUrl, e.Location, e.Notes);
    }

    public static ZenmetixMeetingLink? Parse(string url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Both path id and key query must match, so a Zenmetix path without ?k= of at least 16
        // characters is not treated as a Zenmetix link.
        var path = ZenmetixPath().Match(uri.AbsolutePath);
        var key = KeyQuery().Match(uri.Query);
        return path.Success && key.Success
            ? new ZenmetixMeetingLink(uri.Scheme + "://" + uri.Authority, path.Groups[1].Value, key.Groups[1].Value)
            : null;
    }

    private static string? FindExternal(params string?[] texts)
    {
        foreach (var text in texts)
        {
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            foreach (Match match in UrlPattern().Matches(text))
            {
                var candidate = match.Value.TrimEnd('.', ',', ';', ')', ']', '>', '"', '\'');
                // Only hosts that Kind recognises count, so the first unrelated web address in the
                // notes is skipped rather than returned.
                if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && Kind(uri.Host) is not null)
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// Bağlantının sağlayıcı türü (tanınmıyorsa null).
    private static string? Kind(string host) => host.ToLowerInvariant() switch
    {
        "teams.microsoft.com" or "teams.live.com" => "teams",
        "zoom.us" => "zoom",
        "meet.google.com" => "meet",
        var h when h.EndsWith(".zoom.us") => "zoom",
        var h when h.EndsWith(".webex.com") => "webex",
        _ => null,
    };

    public static Task JoinAsync(Calendar.CalendarEvent e)
    {
        // Zenmetix links open in the in-app window and never reach the shell.
        if (Parse(e.MeetingUrl) is not null)
        {
            MeetingWindow.Open(e);
            return Task.CompletedTask;
        }

        if (For(e) is { } external)
        {
            OpenExternal(external);
        }

        return Task.CompletedTask;
    }

    /// Toplantı bağlantısını tarayıcı yerine masaüstü uygulamasında açar. Zoom'da
    /// isimsiz katılımcı için adım adım sayfa yönlendirmeleri yerine doğrudan
    /// uygulamanın kendi katılma adresi (zoommtg://) kullanılır; kurulu değilse
    /// bağlantı tarayıcıda açılır. Teams'te web bağlantısı (teams.microsoft.com)
    /// kurulu masaüstü uygulamasına (msteams:) çevrilir.
    public static void OpenExternal(string url)
    {
        var target = url;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            switch (Kind(uri.Host))
            {
                // Only the teams.microsoft.com host is rewritten; teams.live.com links keep their
                // web address and go to the browser.
                case "teams" when uri.Host.Equals("teams.microsoft.com", StringComparison.OrdinalIgnoreCase) && HasProtocol("msteams"):
                    target = "msteams:" + uri.PathAndQuery;
                    break;
                // Without a 9 to 12 digit id under /j/ or /w/, the Zoom link is opened unchanged.
                case "zoom" when HasProtocol("zoommtg") && ZoomMeeting().Match(uri.AbsolutePath) is { Success: true } zoomMeeting:
                {
                    var password = PasswordQuery().Match(uri.Query);
                    // The password is copied as it appears in the query, without decoding, so an
                    // encoded value stays encoded in the zoommtg address.
                    var pwd = password is not null && password.Success ? "&pwd=" + password.Groups[1].Value : "";
                    target = "zoommtg://zoom.us/join?action=join&confno=" + zoomMeeting.Groups[1].Value + pwd;
                    break;
                }
            }
        }

        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // If the app address fails to launch, the untouched original link is tried once before
            // the user is told.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Toplantı bağlantısı açılamadı: " + ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// Sistemde yüklü masaüstü uygulamasının tanımlı adres şeması olup olmadığını söyler.
    private static bool HasProtocol(string scheme)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(scheme);
            // A scheme counts as installed only when its key carries the "URL Protocol" value, not
            // just when the key exists.
            return key?.GetValue("URL Protocol") is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [GeneratedRegex(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();

    /// <summary>
    /// At least 8 id characters and an optional trailing slash, nothing else in the path.
    /// </summary>
    [GeneratedRegex(@"^/t/([A-Za-z0-9_-]{8,})/?$")]
    private static partial Regex ZenmetixPath();

    [GeneratedRegex(@"[?&]k=([A-Za-z0-9_-]{16,})")]
    private static partial Regex KeyQuery();

    /// Zoom toplantı bağlantısının toplantı kimliğini verir (/j/… ya da /w/… yolu).
    [GeneratedRegex(@"^/[jw]/(\d{9,12})")]
    private static partial Regex ZoomMeeting();

    /// Zoom toplantı bağlantısındaki katılma parolasını verir.
    [GeneratedRegex(@"[?&]pwd=([^&]+)")]
    private static partial Regex PasswordQuery();
}

public sealed record ZenmetixMeetingLink(string Server, string Id, string Key);
