/*
 * Resolves an update feed address from three sources, then drives Velopack's UpdateManager in
 * three ways. At startup it installs an update and restarts. From the command line it checks
 * without any interface and returns an exit code. In the background a timer downloads updates,
 * which are then installed after the process exits. Start creates the shared _manager that
 * CheckAsync and CanCheck read, while UpdateOnStartupAsync and RunFromCommandLineAsync each build
 * their own manager. Every status change goes through SetStatus so StatusChanged listeners see the
 * new text, and diagnostics are appended to a log file.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Velopack;

namespace Zenmetix.App.Core;

/// <summary>
/// Otomatik güncelleme (Velopack).
///
/// Güncelleme adresi sırasıyla (ilk dolu olan): ortam değişkeni ZENMETIX_UPDATE_URL,
/// LocalApplicationData altındaki Zenmetix\update.json dosyası, derleme zamanındaki ZenmetixUpdateUrl özniteliği.
/// Kurulu olmayan (geliştirme) sürümde devre dışı kalır.
/// </summary>
public static class AppUpdater
{
    /// <summary>İlk denetim: uygulama açıldıktan sonra, belge penceresiyle çakışmasın diye.</summary>
    static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Start's tick handler switches the timer to this interval after the first tick, so later
    /// checks repeat every four hours.
    /// </summary>
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    /// <summary>Açılış denetimi takılmasın diye süre sınırı.</summary>
    static readonly TimeSpan StartupCheckTimeout = TimeSpan.FromSeconds(6);

    static readonly DispatcherTimer Timer = new();
    /// <summary>
    /// Version already downloaded and scheduled to install at exit; null until a background check
    /// downloads one.
    /// </summary>
    static string? _pendingVersion;
    /// <summary>
    /// Guards CheckAsync against overlapping runs, for example a check requested from the settings
    /// panel while a timer tick is still awaiting.
    /// </summary>
    static bool _checking;

    /// <summary>Ayarlar panelindeki kısa durum açıklaması, her değişiklikte haber verir.</summary>
    public static event EventHandler? StatusChanged;
    public static string Status { get; private set; } = "Güncelleme denetlenmedi.";

    /// <summary>Kurulu, güncellenebilir bir Zenmetix var mı.</summary>
    public static bool CanCheck => _manager is { IsInstalled: true };

    /// <summary>
    /// Prefers the installed Velopack version; otherwise uses the informational version with build
    /// metadata after '+' dropped, so "1.4.0+abc" becomes "1.4.0", or "?" when the attribute is
    /// absent.
    /// </summary>
    public static string CurrentVersion =>
        _manager?.CurrentVersion?.ToString() ??
        (System.Reflection.Assembly.GetExecutingAssembly()
             .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
             .InformationalVersion.Split('+')[0] ?? "?");

    public static string? UpdateUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("ZENMETIX_UPDATE_URL");
            // A non-empty variable wins; an empty one falls through to the file.
            if (env is { Length: > 0 }) return env;

            try
            {
                var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "update.json");
                if (File.Exists(file))
                {
                    // Expects an object with a string "url"; a non-object root or a non-string
                    // value makes TryGetProperty or GetString throw InvalidOperationException,
                    // which is caught below and logged.
                    var json = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                    if (json.TryGetProperty("url", out var u) && u.GetString() is { Length: > 0 } url) return url;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
            {
                Log($"update.json okunamadı: {ex.Message}");
            }

            // Last resort is the AssemblyMetadata entry keyed ZenmetixUpdateUrl; an empty value
            // becomes null, which every caller treats as updates being off.
            var compiled = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "ZenmetixUpdateUrl")?.Value;
            return string.IsNullOrEmpty(compiled) ? null : compiled;
        }
    }

    public static void Start()
    {
        var url = UpdateUrl;
        if (url is null)
        {
            SetStatus("Güncelleme adresi ayarlanmamış; otomatik güncelleme kapalı.");
            return;
        }

        // If the constructor throws, _manager stays null, so CanCheck is false and CheckAsync does
        // nothing.
        try { _manager = new UpdateManager(url); }
        catch (Exception ex) { SetStatus($"Güncelleme başlatılamadı: {ex.Message}"); return; }

        if (!_manager.IsInstalled)
        {
            SetStatus("Geliştirme sürümü: otomatik güncelleme yalnızca kurulu Zenmetix'da çalışır.");
            return;
        }

        SetStatus("Güncel.");
        // The first tick comes 20 seconds after Start; the handler then resets the interval for
        // the following ticks.
        Timer.Interval = FirstCheckDelay;
        Timer.Tick += async (_, _) =>
        {
            Timer.Interval = CheckInterval;
            await CheckAsync();
            // Runs after every check, whether the check found, downloaded or failed; CheckAsync
            // catches its own exceptions, so this line is still reached after a failed check.
            await UsagePing.SendAsync(url, CurrentVersion);
        };
        Timer.Start();
    }

    /// <summary>Açılışta, ana pencere hazır olmadan bir güncelleme denetlenir ve varsa indirilip kurulur,
    /// ardından uygulama yeniden başlatılır.
    /// Denetim zaman aşımına uğrar ya da başarısız olursa false döner, uygulama normal açılır ve zamanlayıcı
    /// ilk denetimi yapar.</summary>
    public static async Task<bool> UpdateOnStartupAsync()
    {
        var url = UpdateUrl;
        if (url is null) return false;

        UpdateWindow? window = null;
        try
        {
            // A local manager is used instead of _manager, so this works before Start has run.
            var manager = new UpdateManager(url);
            if (!manager.IsInstalled) return false;

            var check = manager.CheckForUpdatesAsync();
            // Races the check against a 6-second delay; if the delay finishes first, the check is
            // abandoned and false lets startup continue.
            if (await Task.WhenAny(check, Task.Delay(StartupCheckTimeout)) != check)
            {
                Log("açılış: sunucu zamanında yanıt vermedi, sonra denenecek");
                return false;
            }

            var info = await check;
            // Null means no newer release is available.
            if (info is null) return false;

            var version = info.TargetFullRelease.Version.ToString();
            window = new UpdateWindow(version);
            window.Show();

            // Progress is marshalled to the window's dispatcher with BeginInvoke before the window
            // is updated.
            await manager.DownloadUpdatesAsync(
                info,
                p => window.Dispatcher.BeginInvoke(() => window.SetProgress(p)),
                default);
            window.SetInstalling();

            Log($"açılış: {manager.CurrentVersion} -> {version} indirildi, kurulup yeniden başlatılıyor");
            // Güncelleyici işi bitirip Zenmetix'yu kendisi yeniden başlatır; bu uygulama artık çıkabilir.
            manager.ApplyUpdatesAndRestart(info.TargetFullRelease);
            // True tells the caller not to continue normal startup.
            return true;
        }
        catch (Exception ex)
        {
            Log($"açılış güncellemesi hatası: {ex}");
            // The window is still null when the failure happened before a newer release was found.
            window?.Close();
            // Ağ yoksa ya da sunucu indirmede düşerse uygulama normal açılır; toparlaması da burada olsun.
            return false;
        }
    }

    /// <summary>Komut satırından: denetler, varsa indirir ve bu süreç çıkınca sessizce kurulmasını sağlar.
    /// Arayüz yoktur. Çıkış durumları: 0 indirildi ve kuruluyor, 1 güncel, 2 güncelleme adresi yok ya da kurulu
    /// değil, 3 hata.</summary>
    public static async Task<int> RunFromCommandLineAsync()
    {
        try
        {
            var url = UpdateUrl;
            if (url is null) { Log("komut satırı: güncelleme adresi yok"); return 2; }

            var manager = new UpdateManager(url);
            if (!manager.IsInstalled) { Log("komut satırı: kurulu değil"); return 2; }

            var info = await manager.CheckForUpdatesAsync();
            if (info is null) { Log($"komut satırı: güncel ({manager.CurrentVersion})"); return 1; }

            await manager.DownloadUpdatesAsync(info);
            // Installation is only scheduled for after this process exits, so exit code 0 means
            // downloaded, not yet installed.
            manager.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: true);
            Log($"komut satırı: {manager.CurrentVersion} -> {info.TargetFullRelease.Version} indirildi, kuruluyor");
            return 0;
        }
        catch (Exception ex)
        {
            Log($"komut satırı hatası: {ex}");
            return 3;
        }
    }

    static UpdateManager? _manager;

    public static async Task CheckAsync()
    {
        // The flag is cleared in finally, so a failed check never blocks later ones.
        if (_manager is not { IsInstalled: true } || _checking) return;
        _checking = true;
        try
        {
            SetStatus("Güncelleme denetleniyor…");
            var info = await _manager.CheckForUpdatesAsync();
            if (info is null)
            {
                // Once a version has been downloaded, the pending message is kept instead of
                // reporting up to date.
                SetStatus(_pendingVersion is null ? $"Güncel (son denetim {DateTime.Now:HH:mm})." : PendingText());
                return;
            }

            var version = info.TargetFullRelease.Version.ToString();
            // The same release was already downloaded and scheduled, so it is not fetched again.
            if (version == _pendingVersion) { SetStatus(PendingText()); return; }

            SetStatus($"Sürüm {version} indiriliyor…");
            // The progress value is shown as a percentage, so 42 appears as "%42".
            await _manager.DownloadUpdatesAsync(info, p => SetStatus($"Sürüm {version} indiriliyor… %{p}"));

            // _pendingVersion is set only after scheduling succeeds; if scheduling throws, the
            // next check retries the download.
            _manager.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: true);
            _pendingVersion = version;
            Log($"{version} indirildi, çıkışta uygulanacak");
            SetStatus(PendingText());
        }
        catch (Exception ex)
        {
            Log($"denetim hatası: {ex}");
            SetStatus($"Güncelleme denetlenemedi ({DateTime.Now:HH:mm}): {ex.Message}");
        }
        finally
        {
            _checking = false;
        }
    }

    static string PendingText() => $"Sürüm {_pendingVersion} indirildi; Zenmetix kapatılınca kurulacak.";

    /// <summary>
    /// Raises the event with a null sender on whatever thread calls it; there is no dispatcher
    /// marshalling here.
    /// </summary>
    static void SetStatus(string text)
    {
        Status = text;
        StatusChanged?.Invoke(null, EventArgs.Empty);
    }

    static void Log(string text)
    {
        try
        {
            var env = Environment.GetEnvironmentVariable("ZENMETIX_UPDATE_LOG");
            // ZENMETIX_UPDATE_LOG overrides the default update.log location under
            // LocalApplicationData.
            var file = env is { Length: > 0 }
                ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "update.log");
            // Creates the target folder on first use, since AppendAllText does not create
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
        }
        catch (IOException) { }
    }
}
