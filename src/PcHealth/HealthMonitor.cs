using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.PcHealth;

/// <summary>
/// Oturum boyunca arka planda çalışan sağlık izleme. Sağlık ölçümünü arada bir tazeler
/// (en çok 20 saatte bir) ve daha önce BİLDİRİLMEMİŞ engelleyici bulguları bildirir.
/// KULLANICIYA DAİR HİÇBİR ŞEY GÖNDERİLMEZ — sonuç yerel bildirimle gider.
/// </summary>
public sealed class HealthMonitor
{
    // Durum klasörü: ZENMETIX_HEALTH_ROOT ile değiştirilebilir (boşsa varsayılan klasör).
    private static string Root =>
        Environment.GetEnvironmentVariable("ZENMETIX_HEALTH_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Saglik");

    private static string StateFile => Path.Combine(Root, "izleme.json");

    private readonly Action<IReadOnlyList<Finding>> _notify;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(3) };
    private bool _running;

    public HealthMonitor(Action<IReadOnlyList<Finding>> notify)
    {
        _notify = notify;
        _timer.Tick += async (_, _) =>
        {
            // The first tick fires 3 minutes after Start, then the interval becomes one hour for
            // every later tick.
            _timer.Interval = TimeSpan.FromHours(1); // ilk kontrol 3 dk sonra, sonra saatte bir
            await CheckIfDueAsync();
        };
    }

    public void Start() => _timer.Start();

    public async Task CheckIfDueAsync(bool force = false)
    {
        // A plain flag is enough here because the timer ticks on the dispatcher thread; the await
        // below lets another tick or call arrive while a check is running.
        if (_running)
            return; // çakışan ölçüm yok
        var state = Load();
        // A missing or unreadable state file counts as due, and force skips only the 20-hour wait,
        // never the running guard.
        if (!force && state is not null && DateTime.Now - state.LastCheck < TimeSpan.FromHours(20))
            return; // son 20 saatte zaten bakıldı
        _running = true;
        try
        {
            // Yalnız engelleyici bulgular dikkate alınır.
            var blockers = (await Task.Run(() => HealthReport.Evaluate(HealthCollector.Collect())))
                .Where(f => f.Severity >= Severity.Danger).ToList();
            // Keys are deduplicated so two blockers that differ only in their digits are stored
            // once; the stored list is replaced on every run, not merged.
            var keys = blockers.Select(Key).Distinct().ToList();
            // A finding counts as new when its key was not stored last time; with no readable
            // state file, every blocker is new and gets reported.
            var fresh = blockers.Where(f => state is null || !state.Keys.Contains(Key(f))).ToList();
            // Saving happens before the notify call, so a throwing callback is swallowed below and
            // the same findings are not repeated on the next run.
            Save(new State(DateTime.Now, keys)); // çözülen bulgular listeden düşer
            // Yalnız yeni bulgular bildirilir.
            if (fresh.Count > 0)
                _notify(fresh);
        }
        catch (Exception) { /* arka plan ölçümü sessiz */ }
        finally { _running = false; }
    }

    /// <summary>Yeni blokajı seçmek için anahtar: rakamlar maskelenir (111 °C → 112 °C aynı bulgu).</summary>
    public static string Key(Finding finding) =>
        $"{finding.Severity}|{finding.Area}|{System.Text.RegularExpressions.Regex.Replace(finding.Text, @"[\d.,]+", "#")}";

    private static State? Load()
    {
        try
        {
            return File.Exists(StateFile)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile))
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or corrupt state file acts like no state, which leads to a full check
            // and notification.
            return null;
        }
    }

    private static void Save(State state)
    {
        try
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // kalıcılık en iyi çaba
        }
    }

    private sealed record State(DateTime LastCheck, List<string> Keys);
}
