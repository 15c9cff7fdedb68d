using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Zenmetix.App.Core;

/// <summary>
/// Yakalanmayan hatalari rapor sunucusuna raporlar.
///
/// Temel ilkeler:
///  - Raporlayicidaki hatalar tamamen yutulur; kullanici yalnizca kendi hatasini gorur.
///  - Rapor once <see cref="Env.HataRaporu"/> klasorune yazilir, sonra gonderilir. Gonderilemeyen
///    raporlar kuyrukta kalir ve sonraki denemede gider. Kuyruk 30 kayitla sinirli tutulur ki uzun
///    suren sorunlarda disk dolmasin.
///  - Stack trace'teki *.cs yollari yalnizca dosya adina indirilir; diger yollar, e-posta, kullanici
///    ve makine adi maskelenir.
///  - Iptal (<see cref="OperationCanceledException"/>) hata degil, vazgecmedir; raporlanmaz.
/// </summary>
public static partial class CrashReporter
{
    private const string DefaultUrl = "https://crash.example/api/hata-raporu";
    private const int MaxQueued = 30;

    private static readonly string Folder = Env.HataRaporu;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private static int _sending;
    private static bool? _enabled;

    /// <summary>Hata aninda etkin olan modul; rapora yazilir.</summary>
    public static string? CurrentModule { get; set; }

    /// <summary>Rapor gonderimi acik mi. Kapatildiginda rapor klasorune bir not dosyasi yazilir.</summary>
    public static bool Enabled
    {
        // The setting is read from the marker file once and cached; after that the setter is the
        // only thing that changes it.
        get => _enabled ??= !File.Exists(Path.Combine(Folder, "gonderme"));
        set
        {
            _enabled = value;
            try
            {
                // If the marker file cannot be written, the choice holds only for this process and
                // is lost on the next start.
                Directory.CreateDirectory(Folder);
                var file = Path.Combine(Folder, "gonderme");
                if (value) File.Delete(file);
                else File.WriteAllText(file, "Hata raporları gönderilmiyor.");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Without the environment variable and outside the installed folder this is null, so
    /// SendPendingAsync sends nothing and reports just build up on disk.
    /// </summary>
    private static string? Url =>
        Environment.GetEnvironmentVariable("ZENMETIX_CRASH_URL") is { Length: > 0 } env
            ? env
            : IsInstalledCopy ? DefaultUrl : null;

    /// <summary>
    /// Varsayilan hedef yalnizca kurulu kopyada kullanilir; ZENMETIX_CRASH_URL her zaman onceliklidir.
    /// </summary>
    internal static bool IsInstalledCopy =>
        Environment.ProcessPath is { } path &&
        path.Contains("\\ZenmetixApp\\current\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Istisnayi rapor kuyruguna yazar ve gonderimi baslatir. Hicbir kosulda istisna firlatmaz.
    /// </summary>
    public static void Record(Exception exception)
    {
        try
        {
            if (exception is OperationCanceledException) return;

            var report = Build(exception);
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // The file name is the first 16 hex characters of the signature, so repeats of the
                // same error map to one file and raise its count instead of adding new ones.
                var path = Path.Combine(Folder, report.imza[..16] + ".json");
                // Ayni hata tekrar ettiginde adet artirilir; surum degisince sayac sifirlanir,
                // yeni surumdeki bir imzaya eski surumun tekrarlari karismaz.
                if (File.Exists(path))
                {
                    var queued = JsonSerializer.Deserialize<Report>(File.ReadAllText(path));
                    // A record from another version, or one that fails to parse, is overwritten
                    // with the count back at 1; the count is capped at 1000.
                    if (queued is not null && queued.surum == report.surum)
                        report = report with { adet = Math.Min(1000, queued.adet + 1) };
                }
                File.WriteAllText(path, JsonSerializer.Serialize(report, Json));
                TrimQueue();
            }
            _ = SendPendingAsync();
        }
        catch (Exception)
        {
            // Hata raporlayici hicbir kosulda kullanici hatasini gizlememeli/yeni hata da dogurmamali.
        }
    }

    /// <summary>Kuyruktaki raporlari gonderir. Gonderilenler silinir, gonderilemeyenler kalir.</summary>
    public static async Task SendPendingAsync()
    {
        var url = Url;
        // Exchange makes sure only one send loop runs; a second caller returns at once instead of
        // waiting, and the finally block always releases the flag.
        if (url is null || !Enabled || Interlocked.Exchange(ref _sending, 1) == 1) return;
        try
        {
            // Dosya okuma/silme islemleri <see cref="Record"/> ile paylasilir; listeleme ve okuma
            // kilitle yapilir, agla gonderme kilidin disinda kalir ki gonderim (10 sn zaman asimi)
            // yazmayi bloklamasin.
            string[] pending;
            lock (Gate)
                pending = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json") : Array.Empty<string>();
            foreach (var file in pending)
            {
                string body;
                lock (Gate)
                {
                    if (!File.Exists(file)) continue;
                    body = File.ReadAllText(file);
                }

                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                request.Headers.Accept.ParseAdd("application/json");
                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                var code = (int)response.StatusCode;
                // 429 (hiz siniri) ve 5xx gecici sorunlardir; kuyrugu silme, sonraki girisimde dene.
                if (code == 429 || code >= 500) return;
                lock (Gate)
                    if (File.Exists(file) && File.ReadAllText(file) == body)
                        File.Delete(file);
            }
        }
        catch (Exception)
        {
            // Gonderilemeyen rapor dosyada kalir.
        }
        finally
        {
            Interlocked.Exchange(ref _sending, 0);
        }
    }

    /// <summary>Acilis isini geciktirmemek icin gonderimi 30 sn sonra baslatir.</summary>
    public static void SendLater() =>
        Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => SendPendingAsync(),
            TaskScheduler.Default);

    /// <summary>En eski raporlar silinir; 30'dan fazla rapor kuyrukta tutulmaz.</summary>
    private static void TrimQueue()
    {
        // Sorting by last write time keeps the 30 most recently written reports; a repeated error
        // is rewritten, so it moves to the front and is kept.
        foreach (var extra in new DirectoryInfo(Folder).GetFiles("*.json")
            .OrderByDescending(f => f.LastWriteTimeUtc).Skip(MaxQueued))
            extra.Delete();
    }

    // ---------------------------------------------------------------
    //  Rapor
    // ---------------------------------------------------------------

    internal static Report Build(Exception exception)
    {
        // An AggregateException holding exactly one inner exception is reported as that inner one;
        // with zero or several inner exceptions the wrapper itself is kept.
        var unwrapped = exception is AggregateException { InnerExceptions: [var single] }
            ? single
            : exception;
        var type = unwrapped.GetType().FullName ?? unwrapped.GetType().Name;
        var message = Clean(unwrapped.Message);
        var stack = Clean(unwrapped.ToString());
        // The stack is cut after Clean, so the masking runs on the full text before it is
        // shortened to 20000 characters.
        if (stack.Length > 20000) stack = stack[..20000];
        if (message.Length > 2000) message = message[..2000];

        return new Report(
            surum: Truncate(AppUpdater.CurrentVersion, 32),
            isletim_sistemi: Truncate($"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} " +
                                      $"{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}", 120),
            modul: Truncate(CurrentModule, 60),
            tur: Truncate(type, 200),
            ileti: message,
            yigin: stack,
            imza: Signature(unwrapped),
            kurulum: InstallId(),
            adet: 1,
            zaman: DateTimeOffset.Now.ToString("o"));
    }

    /// <summary>Imza: istisna turu + yol kismi atilmis yigin satirlari + ic istisna turu. Mesaj disarida.</summary>
    internal static string Signature(Exception exception)
    {
        var sb = new StringBuilder(exception.GetType().FullName);
        foreach (var raw in (exception.StackTrace ?? "").Split('\n'))
        {
            var frame = raw.Trim();
            // " in <yol>:line N" kismi atilir; imza kurulum yolundan bagimsiz kalir.
            var x = frame.IndexOf(" in ", StringComparison.Ordinal);
            // x > 0 keeps a line that starts with " in " whole; it only cuts a suffix after the
            // method name.
            if (x > 0) frame = frame[..x];
            sb.Append('|').Append(frame);
        }
        // Ic istisnanin yalnizca turu eklenir; mesaj imzaya girmez.
        if (exception.InnerException is { } inner)
            sb.Append($"|iç:{inner.GetType().FullName}");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Stack trace icindeki dosya yollari, e-posta ve Windows hesap/PC adi disari cikmaz.
    /// </summary>
    internal static string Clean(string text)
    {
        text = SourcePath().Replace(text, m =>
            $" in {Path.GetFileName(m.Groups[1].Value)}{m.Groups[2].Value}");
        text = WindowsPath().Replace(text, m => "<yol>" + SafeExtension(m.Value));
        text = UncPath().Replace(text, "<ağ yolu>");
        text = Email().Replace(text, "<e-posta>");
        // Names shorter than 3 characters are skipped, since masking them would also mangle
        // ordinary words in the text.
        foreach (var secret in new[] { Environment.UserName, Environment.MachineName })
            if (secret.Length >= 3)
                text = Regex.Replace(text, Regex.Escape(secret), "<ad>", RegexOptions.IgnoreCase);
        return text;
    }

    private static string SafeExtension(string path)
    {
        var ext = Path.GetExtension(path.TrimEnd('\'', '"', '.', ',', ')'));
        // Only an extension of 1 to 5 letters or digits is kept after "<yol>", so a file's type
        // survives while the rest of the path is dropped.
        return ext.Length is > 1 and <= 6 && ext[1..].All(char.IsLetterOrDigit) ? ext : "";
    }

    private static string? Truncate(string? text, int max) =>
        text is not null && text.Length > max ? text[..max] : text;

    private static string InstallId()
    {
        var file = Path.Combine(Folder, "kurulum");
        try
        {
            if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var existing))
                return existing.ToString();
            Directory.CreateDirectory(Folder);
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(file, id);
            return id;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // When the id file cannot be read or written, the report still goes out with the empty
            // GUID instead of failing.
            return Guid.Empty.ToString();
        }
    }

    [GeneratedRegex(@" in ([A-Za-z]:\\[^\r\n]*?\.cs)(:line \d+|:satır \d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex SourcePath();

    [GeneratedRegex(@"[A-Za-z]:\\[^\r\n'""<>|*?]*", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPath();

    [GeneratedRegex(@"\\\\[^\s'""<>|]+", RegexOptions.CultureInvariant)]
    private static partial Regex UncPath();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    /// <summary>Sunucuya gonderilen rapor; alan adlari JSON anahtarlaridir.</summary>
    internal sealed record Report(string surum, string isletim_sistemi, string modul, string tur,
        string ileti, string yigin, string imza, string kurulum, int adet, string zaman);
}
