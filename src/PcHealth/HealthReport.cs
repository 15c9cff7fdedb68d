/*
 * Turns a HealthSnapshot and optional sensor readings into a severity-sorted findings list, a
 * 0–100 score, on-screen info groups and a plain-text report. Every sensor lookup goes through Of,
 * which yields an empty sequence when sensors is null, so sensor-based findings and rows are
 * simply left out rather than failing. Hardware names from sensors are matched to Windows device
 * names with Similar. Groups calls Evaluate once per disk to colour that disk's item, and Text
 * combines Score, the given findings and Groups into one string. The only shared state is the
 * read-only tr-TR culture.
 */
using System.IO;
using System.Text;

namespace Zenmetix.App.Modules.PcHealth;

/// <summary>Ölçümü sorunlara çevirir; puanı ve okunur raporu hesaplar.</summary>
public static class HealthReport
{
    /// <summary>
    /// Central sensor filter: a null sensor file gives an empty sequence, and readings whose value
    /// is null or NaN are dropped before the caller's filter runs, so callers can select r.Value
    /// and compare it without re-checking.
    /// </summary>
    private static IEnumerable<SensorReading> Of(SensorFile? sensors, Func<SensorReading, bool> filter) =>
        sensors?.Readings.Where(r => r.Value is { } value && !float.IsNaN(value) && filter(r)) ?? [];

    /// <summary>Paket sıcaklığı yoksa (AMD'de olabilir) tüm çekirdeklerin en sıcağı.</summary>
    public static float? CpuTemperature(SensorFile? sensors)
    {
        // Only positive CPU temperatures are kept. Among them, the first reading in file order
        // whose name is one of the package-style names wins.
        var temps = Of(sensors, r => r.HardwareType == "Cpu" && r.Type == "Temperature" && r.Value > 0).ToList();
        var pkg = temps.FirstOrDefault(r => r.Name is "CPU Package" or "Core (Tctl/Tdie)" or "Core (Tctl)" or "Core Max")?.Value;
        // Falls back to the hottest remaining reading. Max over nullable floats returns null for
        // an empty list, so no CPU temperature yields null instead of throwing.
        return pkg ?? temps.Select(r => r.Value).Max();
    }

    /// <summary>
    /// Keeps readings from any hardware type beginning with "Gpu" whose hardware name loosely
    /// matches the Windows adapter name, so each adapter in Groups gets only its own sensors.
    /// </summary>
    public static IEnumerable<SensorReading> GpuReadings(SensorFile? sensors, string gpuName) =>
        Of(sensors, r => r.HardwareType.StartsWith("Gpu", StringComparison.Ordinal) && Similar(r.Hardware, gpuName));

    /// <summary>
    /// Takes the maximum of core and hot-spot temperatures across all GPUs together, not per
    /// adapter. It returns null when no such positive reading exists.
    /// </summary>
    public static float? GpuTemperature(SensorFile? sensors) =>
        Of(sensors, r => r.HardwareType.StartsWith("Gpu", StringComparison.Ordinal) && r.Type == "Temperature" &&
            r.Name is "GPU Core" or "GPU Hot Spot" && r.Value > 0).Select(r => r.Value).Max();

    /// <summary>
    /// An empty model is rejected up front because Similar would otherwise match every storage
    /// device: any string contains the empty string.
    /// </summary>
    public static IEnumerable<SensorReading> DiskReadings(SensorFile? sensors, string? model) =>
        string.IsNullOrEmpty(model) ? Enumerable.Empty<SensorReading>()
            : Of(sensors, r => r.HardwareType == "Storage" && Similar(r.Hardware, model));

    /// <summary>
    /// Tries the names in the given priority order and returns the value of the first name that has
    /// a reading. Within one name, the first matching reading is used. It returns null when none
    /// match.
    /// </summary>
    private static float? Named(IEnumerable<SensorReading> readings, params string[] names) =>
        names.Select(n => readings.FirstOrDefault(r => r.Name == n)?.Value).FirstOrDefault(v => v is not null);

    /// <summary>NVMe'de sensör 2-3 tane ("Temperature", "Temperature #2") — ilki ve asıl olanı.</summary>
    public static float? DiskTemperature(IReadOnlyList<SensorReading> readings)
    {
        // A missing or non-positive named temperature falls through to the lowest positive
        // temperature reading that is not a limit value. For example, Composite 0 with sensors of
        // 45 and 52 gives 45.
        var t = Named(readings, "Composite Temperature", "Temperature");
        return t is not null and > 0 ? t :
            readings.Where(r => r.Type == "Temperature" && r.Value > 0 && !IsThreshold(r)).Select(r => r.Value).Min();
    }

    /// <summary>
    /// Case-insensitive name check used to keep warning, critical and threshold limits from being
    /// taken as the disk's current temperature.
    /// </summary>
    private static bool IsThreshold(SensorReading r) =>
        r.Name.Contains("Warning", StringComparison.OrdinalIgnoreCase) || r.Name.Contains("Critical", StringComparison.OrdinalIgnoreCase)
        || r.Name.Contains("Threshold", StringComparison.OrdinalIgnoreCase);

    /// <summary>Kalan ömür — NVMe'de doğrudan, SATA SSD'de kullanılan ömürden türetilir.</summary>
    public static float? DiskLife(IReadOnlyList<SensorReading> readings) =>
        Named(readings, "Life", "Remaining Life") ?? (Named(readings, "Percentage Used") is { } used ? Math.Max(0, 100 - used) : (float?)null);

    /// <summary>
    /// Decimal thousands, not 1024: 1500 gives "1.5 TB" and 999 gives "999 GB".
    /// </summary>
    private static string Gigabytes(float gb) => gb >= 1000 ? $"{gb / 1000:0.#} TB" : $"{gb:0} GB";

    /// <summary>
    /// Symmetric loose name match used to pair sensor hardware names with Windows device names. A
    /// substring match in either direction succeeds at once.
    /// </summary>
    private static bool Similar(string a, string b)
    {
        if (a.Contains(b, StringComparison.OrdinalIgnoreCase) || b.Contains(a, StringComparison.OrdinalIgnoreCase)) return true;
        // Aygıt adı ile Windows adı aynı değil: "KINGSTON SNVS1000GTM" ile "Kingston NV3" — ortaklar: "kingston", "ssd".
        var words = a.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 3).ToList();
        // Only words of a with three or more letters are tried against b. At least two must
        // appear, and at least half once a has four or more. For example, "Samsung SSD 970 EVO
        // Plus" against "Samsung 970 EVO SSD" has 4 of 5 words present, which passes the required
        // 2.
        return words.Count != 0 && words.Count(w => b.Contains(w, StringComparison.OrdinalIgnoreCase)) >= Math.Max(2, words.Count / 2);
    }

    /// <summary>Ölçüm + açıklayıcı kayıtlardan sorun listesi (önce ağır olanlar).</summary>
    public static List<Finding> Evaluate(HealthSnapshot s, SensorFile? sensors = null)
    {
        // Every check appends through the local add helper. The list is only reordered at the end.
        var findings = new List<Finding>();
        void add(Severity severity, string area, string text, string advice) => findings.Add(new Finding(severity, area, text, advice));

        // — Diskler —
        foreach (var d in s.Disks)
        {
            // A disk without a model name gets an empty label in finding texts.
            var name = d.Model is { Length: > 0 } m ? m : "";
            if (d.Health == "Sağlıksız")
                add(Severity.Danger, "Disk", $"{name}: Windows bu diski sağlıksız olarak bildiriyor.", "Disk arızalanmak üzere olabilir. Hemen yedek alın ve diski değiştirin.");
            else if (d.Health == "Uyarı")
                add(Severity.Warning, "Disk", $"{name}: Windows bu disk için uyarı veriyor.", "Önemli dosyalarınızın yedeğini alın; diskin ayrıntılarına bakın.");

            // Sensor readings paired with this disk by model name. The list is empty when sensors
            // were not read or no storage device matches.
            var readings = DiskReadings(sensors, d.Model).ToList();
            // Named returns "Life" or "Remaining Life" ahead of "Percentage Used", so the value
            // found here may be either remaining life or used life.
            if (Named(readings, "Life", "Remaining Life", "Percentage Used") is { } life)
            {
                // If the value equals the remaining-life lookup, it is already remaining life.
                // Otherwise it is percentage used and is inverted. For example, 80% used gives 20
                // remaining, which is a Warning (≤25); 8% remaining is a Danger (≤10).
                float remain = life == Named(readings, "Life", "Remaining Life") ? life : Math.Max(0, 100 - life);
                if (remain <= 10) add(Severity.Danger, "Disk", $"{name}: kalan ömür %{remain:0}.", "Disk ömrünün sonuna yaklaştı. Yedek alın ve değiştirin.");
                else if (remain <= 25) add(Severity.Warning, "Disk", $"{name}: kalan ömür %{remain:0}.", "Düzenli yedek alın; değiştirmeyi planlayın.");
            }
            // Spare is compared to the drive's own reported threshold, or to 10 when none is
            // reported. A spare of 10 against a threshold of 10 already counts as Danger.
            if (Named(readings, "Available Spare") is { } spare && spare <= (Named(readings, "Available Spare Threshold") ?? 10))
                add(Severity.Danger, "Disk", $"{name}: yedek alan %{spare:0}'a düşmüş.", "SSD bozulmaya başlamış olabilir. Hemen yedek alın.");
            if (DiskTemperature(readings) is { } temp)
            {
                float danger = Named(readings, "Critical Temperature") is { } crit and > 0 ? crit - 2 : (d.Kind == "HDD" ? 60 : 75);
                // The warning line sits 5 °C below a drive-reported warning limit, or is 50 for
                // HDD and 65 otherwise. Danger is tested first, so one temperature never yields
                // both findings.
                float warn = Named(readings, "Warning Temperature") is { } warnT and > 0 ? warnT - 5 : (d.Kind == "HDD" ? 50 : 65);
                if (temp >= danger) add(Severity.Danger, "Disk", $"{name}: sıcaklık {temp:0} °C.", "Disk çok ısınıyor. Kasanın havalandırmasını ve fanları kontrol edin.");
                else if (temp >= warn) add(Severity.Warning, "Disk", $"{name}: sıcaklık {temp:0} °C.", "Disk sıcak çalışıyor; havalandırmayı kontrol edin.");
            }

            // Dolu alan — sıfır kapasiteli sürücü (ör. bağlı olmayan kart okuyucu) atlanır.
            foreach (var v in d.Volumes.Where(v => v.Size > 0))
            {
                // Free space as a percentage of the volume. For example, 20 GB free of 500 GB is
                // 4%, which is a Danger; 40 GB free is 8%, which is a Warning.
                double pct = 100.0 * v.Free / v.Size;
                if (pct < 5) add(Severity.Danger, "Disk", $"{v.Letter} sürücüsünde yer kalmadı ({HealthCollector.Size(v.Free)} boş, %{pct:0}).",
                    "Gereksiz dosyaları silin ya da Disk Temizleme'yi çalıştırın; Windows ve programlar yer olmadan düzgün çalışmaz.");
                else if (pct < 10) add(Severity.Warning, "Disk", $"{v.Letter} sürücüsü dolmak üzere ({HealthCollector.Size(v.Free)} boş, %{pct:0}).",
                    "Gereksiz dosyaları silin ya da başka bir diske taşıyın.");
            }
            // The first two characters of the system directory's root (for example "C:") are
            // compared, ignoring case, with each volume letter of an HDD to tell whether Windows
            // runs from it.
            if (d.Kind == "HDD" && d.Volumes.Any(v => v.Letter.Equals(Path.GetPathRoot(Environment.SystemDirectory)?[..2], StringComparison.OrdinalIgnoreCase)))
                add(Severity.Info, "Disk", $"Windows klasik (HDD) diskte kurulu: {name}.", "SSD'ye geçmek bilgisayarı belirgin şekilde hızlandırır.");
        }

        // — Sıcaklıklar (CPU: ≥95 kırmızı, ≥85 sarı) —
        if (CpuTemperature(sensors) is { } cpu)
        {
            // CPU thresholds: 95 °C or more is Danger, 85–94 is Warning. Groups colours the CPU
            // item with the same limits.
            if (cpu >= 95) add(Severity.Danger, "İşlemci", $"İşlemci sıcaklığı {cpu:0} °C.", "İşlemci aşırı ısınıyor. Fanları ve tozu temizletin; termal macun yenilenmeli olabilir.");
            else if (cpu >= 85) add(Severity.Warning, "İşlemci", $"İşlemci sıcaklığı {cpu:0} °C.", "İşlemci sıcak çalışıyor; fanların ve havalandırma deliklerinin temiz olduğundan emin olun.");
        }
        if (GpuTemperature(sensors) is { } gpu)
        {
            // GPU thresholds are lower than the CPU's: 92 °C or more is Danger, 84 or more is
            // Warning, applied to the hottest GPU reading.
            if (gpu >= 92) add(Severity.Danger, "Ekran kartı", $"Ekran kartı sıcaklığı {gpu:0} °C.", "Ekran kartı aşırı ısınıyor. Fanlarını ve kasayı temizletin.");
            else if (gpu >= 84) add(Severity.Warning, "Ekran kartı", $"Ekran kartı sıcaklığı {gpu:0} °C.", "Ekran kartı sıcak çalışıyor; havalandırmayı kontrol edin.");
        }

        // — Pil, bellek —
        if (s.BatteryHealth is { } bh)
        {
            // Battery health below 60% is Danger and 60–79 is Warning. The Pil group in Groups
            // uses the same cut-offs.
            if (bh < 60) add(Severity.Danger, "Pil", $"Pil sağlığı %{bh:0}: pil fabrika kapasitesinin yarısına yaklaşmış.", "Pil kısa sürede bitiyorsa değiştirilmesi gerekir.");
            else if (bh < 80) add(Severity.Warning, "Pil", $"Pil sağlığı %{bh:0}.", "Pil yıpranmış; şarj süresi kısalmış olabilir.");
        }
        if (s.TotalMemory > 0)
        {
            // Used memory share from total minus available. For example, 16 GiB total with 1.2 GiB
            // available gives about 92.5%, which adds a Warning.
            double pct = 100.0 * (s.TotalMemory - s.AvailableMemory) / s.TotalMemory;
            if (pct >= 90) add(Severity.Warning, "Bellek", $"Belleğin %{pct:0}'ı kullanılıyor.", "Kullanmadığınız programları kapatın; sürekli böyleyse bellek eklemek bilgisayarı hızlandırır.");
            // This is independent of the usage check, so a single snapshot can add both. The limit
            // is 7.5 GiB, so a machine reporting 7.6 GiB raises no Info.
            if (s.TotalMemory < 7.5 * 1073741824) add(Severity.Info, "Bellek", $"Toplam bellek {HealthCollector.Size((long)s.TotalMemory)}.", "Günümüz Windows ve tarayıcıları için 8 GB ve üstü önerilir.");
        }

        // — Sorun kayıtları (Windows günlüğü + çökme kayıtları) —
        var counts = s.Events.GroupBy(e => e.Kind).ToDictionary(g => g.Key, g => g.Count());
        // Event kinds that never occurred count as 0, so the checks below skip them.
        int Count(string kind) => counts.GetValueOrDefault(kind);

        // Hardware error records escalate to Danger from 5 records. Disk errors escalate from 10
        // and blue screens from 3; file-system corruption always stays a Warning.
        if (Count("Donanım hatası") is { } hw and > 0) add(hw >= 5 ? Severity.Danger : Severity.Warning, "Sorun kayıtları",
            $"Son 30 günde {hw} donanım hatası (WHEA) kaydı var.",
            "İşlemci, bellek ya da anakarttan gelen hata. Sürüyorsa bellek testi (Windows Bellek Tanılama) yapın, BIOS'u güncelleyin.");
        if (Count("Disk hatası") is { } dh and > 0) add(dh >= 10 ? Severity.Danger : Severity.Warning, "Sorun kayıtları",
            $"Son 30 günde {dh} disk hatası kaydı var.",
            "Diskte okuma/yazma sorunu var. Yedek alın; kabloları (masaüstünde) ve disk sağlığını kontrol edin.");
        if (Count("Dosya sistemi bozulması") is { } fs and > 0) add(Severity.Warning, "Sorun kayıtları",
            $"Son 30 günde {fs} dosya sistemi bozulması kaydı var.",
            "Diskte hata denetimi yapın (sürücüye sağ tık → Özellikler → Araçlar → Denetle).");
        if (Count("Mavi ekran") is { } bsod and > 0) add(bsod >= 3 ? Severity.Danger : Severity.Warning, "Sorun kayıtları",
            $"Son 30 günde {bsod} kez mavi ekran (sistem çökmesi) oldu.",
            "Sürücüleri ve Windows'u güncelleyin; sürüyorsa bellek ve disk denetlenmeli.");
        // Fewer than three unexpected shutdowns raise nothing at all.
        if (Count("Beklenmedik kapanma") is { } kp and >= 3) add(Severity.Warning, "Sorun kayıtları",
            $"Son 30 günde {kp} kez bilgisayar beklenmedik şekilde kapandı.",
            "Elektrik kesintisi, güç kaynağı ya da aşırı ısınma olabilir; sıcaklıkları kontrol edin.");

        // Uptime over 14 days adds an Info finding with the whole number of days.
        if (s.LastBoot is { } boot && DateTime.Now - boot > TimeSpan.FromDays(14))
            add(Severity.Info, "Windows", $"Bilgisayar {(int)(DateTime.Now - boot).TotalDays} gündür yeniden başlatılmadı.",
                "Ara sıra yeniden başlatmak güncellemelerin tamamlanmasını ve bilgisayarın rahatlamasını sağlar.");

        // — Ekran kartı sürücüsü eskimiş —
        foreach (var g in s.Gpus.Where(g => g.Date is { } gd && DateTime.Now - gd > TimeSpan.FromDays(730)))
            add(Severity.Info, "Ekran kartı", $"{g.Name} sürücüsü eski ({g.Date:dd.MM.yyyy}).",
                "Üreticinin sitesinden (ya da Windows Update'ten) güncel sürücüyü kurun.");

        // Sorted so higher Severity values come first. LINQ ordering is stable, so findings of
        // equal severity keep the order in which they were added.
        return findings.OrderByDescending(f => f.Severity).ToList();
    }

    /// <summary>0–100 sağlık puanı: tehlike −30, dikkat −10, bilgi −2.</summary>
    public static int Score(IEnumerable<Finding> findings) =>
        Math.Clamp(100 - findings.Sum(f => f.Severity switch { Severity.Danger => 30, Severity.Warning => 10, Severity.Info => 2, _ => 0 }), 0, 100);

    /// <summary>
    /// Score bands: 85 and above is "İyi", 60–84 is "Orta", below 60 is "Kötü". For example, one
    /// Danger, two Warnings and one Info cost 52 points, leaving 48, which is "Kötü". Four Dangers
    /// would reach −20, which Score clamps to 0.
    /// </summary>
    public static string ScoreText(int score) => score >= 85 ? "İyi" : score >= 60 ? "Orta" : "Kötü";

    /// <summary>
    /// Used for dates, thousands separators and upper-casing titles, so for example 8760 hours
    /// prints as "8.760".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Dates from 1980 or earlier become an empty string, and Clean then removes that row.
    /// </summary>
    private static string Date(DateTime? date) => date is { Year: > 1980 } d ? d.ToString("dd.MM.yyyy", Turkish) : "";

    /// <summary>Sensör birimlerini Türkçeye çevirir.</summary>
    private static string Value(SensorReading r) => r.Type switch
    {
        "Temperature" => $"{r.Value:0} °C",
        "Load" or "Level" => $"%{r.Value:0}",
        "Fan" => $"{r.Value:0} dev/dk",
        "Clock" => $"{r.Value:0} MHz",
        "Power" => $"{r.Value:0.#} W",
        "Voltage" => $"{r.Value:0.000} V",
        "Data" => $"{r.Value:0.#} GB",
        "SmallData" => $"{r.Value:0} MB",
        "Throughput" => $"{r.Value / 1024 / 1024:0.#} MB/sn",
        "Control" => $"%{r.Value:0}",
        _ => $"{r.Value:0.##}",
    };

    /// <summary>
    /// Shows the two largest units only. For example, 1 day 3 hours gives "1 gün 3 saat", and 90
    /// minutes gives "1 saat 30 dakika".
    /// </summary>
    private static string Duration(TimeSpan span) =>
        span.TotalDays >= 1 ? $"{(int)span.TotalDays} gün {span.Hours} saat"
        : span.TotalHours >= 1 ? $"{span.Hours} saat {span.Minutes} dakika"
        : $"{span.Minutes} dakika";

    /// <summary>Sensör adları Türkçeleştirilir.</summary>
    private static string SensorName(SensorReading r) => r.Name switch
    {
        "CPU Package" => "İşlemci (paket) sıcaklığı",
        "Core (Tctl)" or "Core (Tctl/Tdie)" => "İşlemci sıcaklığı",
        "Core Max" => "En sıcak çekirdek",
        "Core Average" => "Çekirdeklerin ortalaması",
        "CPU Total" => "Toplam yük",
        "GPU Core" => r.Type switch { "Temperature" => "Çekirdek sıcaklığı", "Load" => "Yük", "Clock" => "Çekirdek hızı", _ => "Çekirdek" },
        "GPU Hot Spot" => "En sıcak nokta",
        "GPU Memory" => r.Type == "Load" ? "Bellek yükü" : "Bellek",
        "Temperature" or "Composite Temperature" => "Sıcaklık",
        "Percentage Used" => "Kullanılan ömür",
        "Remaining Life" => "Kalan ömür",
        "Available Spare" => "Yedek alan",
        "Available Spare Threshold" => "Yedek alan eşiği",
        "Host Writes" or "Data Written" or "Total Bytes Written" => "Yazılan veri",
        "Total Bytes Read" or "Data Read" or "Host Reads" => "Okunan veri",
        "Used Space" => "Dolu alan",
        "Read Activity" => "Okuma etkinliği",
        "Write Activity" => "Yazma etkinliği",
        "Total Activity" => "Toplam etkinlik",
        "Read Rate" => "Okuma hızı",
        "Write Rate" => "Yazma hızı",
        _ => r.Name,
    };

    /// <summary>Ekranda gösterilen ayrıntılar.
    /// <paramref name="sensors"/> ölçüm için açılmadıysa sensör grupları hiç konmaz.</summary>
    public static List<InfoGroup> Groups(HealthSnapshot s, SensorFile? sensors, double? cpuUsage = null)
    {
        // Groups are added in a fixed display order. Empty ones are removed at the end.
        var groups = new List<InfoGroup>();

        // — Genel bakış —
        var system = new List<(string, string)> { ("Bilgisayar", $"{s.Manufacturer} {s.Model}".Trim()), ("Bilgisayar adı", s.ComputerName), ("Windows", s.Windows) };
        if (s.InstallDate is { } inst) system.Add(("Windows kurulumu", Date(inst)));
        if (s.LastBoot is { } booted) system.Add(("Açık kalma süresi", Duration(DateTime.Now - booted)));
        system.Add(("Anakart", s.Motherboard));
        system.Add(("BIOS", s.Bios + (s.BiosDate is { } biosDate ? $" ({Date(biosDate)})" : "")));
        // Clean drops rows whose value is blank, so missing manufacturer, BIOS or install data
        // leave no empty lines.
        groups.Add(new("Genel bakış", "\uE7F8", [new("Bilgisayar", Clean(system))]));

        // — İşlemci —
        var cpu = new List<(string, string)>
        {
            ("Model", s.Cpu),
            ("Çekirdek / iş parçacığı", s.Cores > 0 ? $"{s.Cores} / {s.Threads}" : ""),
            ("En yüksek hız", s.MaxClockMhz > 0 ? $"{s.MaxClockMhz / 1000.0:0.0#} GHz" : ""),
            ("Önbellek", s.CpuCache),
            ("Sanallaştırma", s.Virtualization is { } virtualization ? (virtualization ? "Açık" : "Kapalı (BIOS'tan açılabilir)") : ""),
        };
        // Usage is only known when the caller passes it. Text passes null, so the printed report
        // has no usage row.
        if (cpuUsage is { } use) cpu.Add(("Kullanım", $"%{use:0}"));
        var cpuTemperature = CpuTemperature(sensors);
        if (cpuTemperature is { } cpuTemp) cpu.Add(("Sıcaklık", $"{cpuTemp:0} °C"));
        // The CPU package power reading is formatted through Value, which gives watts with one
        // decimal.
        if (Of(sensors, r => r.HardwareType == "Cpu" && r.Type == "Power" && r.Name == "CPU Package").FirstOrDefault() is { } pkgPower)
            cpu.Add(("Güç tüketimi", Value(pkgPower)));
        // The heading marks an unread CPU model. The item colour uses the same 95/85 °C limits as
        // Evaluate.
        groups.Add(new("İşlemci", "\uE950", [new(s.Cpu.Length > 0 ? "İşlemci" : "İşlemci (okunamadı)", Clean(cpu),
            cpuTemperature is >= 95 ? Severity.Danger : cpuTemperature is >= 85 ? Severity.Warning : Severity.Good)]));

        // — Bellek —
        List<InfoItem> memItems = [];
        if (s.TotalMemory > 0)
        {
            // Both used and the percentage are derived from total minus available memory.
            long used = (long)s.TotalMemory - s.AvailableMemory;
            double pct = 100.0 * used / s.TotalMemory;
            // The slot row caps the filled count at the slot count. For example, 4 slots with 2
            // modules gives "4 yuvanın 2 tanesi dolu (2 boş)".
            int fitted = s.MemoryModules.Count;
            memItems.Add(new("Toplam", Clean(
            [
                ("Toplam", HealthCollector.Size((long)s.TotalMemory)),
                ("Kullanılan", $"{HealthCollector.Size(used)} (%{pct:0})"),
                ("Yuvalar", s.MemorySlots > 0 ? $"{s.MemorySlots} yuvanın {Math.Min(fitted, s.MemorySlots)} tanesi dolu" + (s.MemorySlots > fitted ? $" ({s.MemorySlots - fitted} boş)" : "") : ""),
                ("Tür ve hız", s.MemoryModules.FirstOrDefault() is var m ? $"{m.Type} {m.SpeedMhz} MT/s".Trim() : ""),
            ]), pct >= 90 ? Severity.Warning : Severity.Good));
        }
        // One row per module keyed by slot. Size, type and speed, manufacturer and part number are
        // joined with " · ", and empty parts are skipped.
        if (s.MemoryModules.Count > 0)
            memItems.Add(new("Modüller", s.MemoryModules.Select(m => ((string, string))(m.Slot,
                string.Join(" · ", new[] { $"{HealthCollector.Size(m.Size)} {m.Type} {(m.SpeedMhz > 0 ? $"{m.SpeedMhz} MT/s" : "")}".Trim(), m.Manufacturer, m.PartNumber }.Where(x => x.Length > 0))))
                .ToList()));
        groups.Add(new("Bellek (RAM)", "\uE964", memItems));

        // — Diskler —
        var disks = new List<InfoItem>();
        // Each disk becomes one item whose rows are ordered Windows data first, then sensor
        // values, then volumes, serial number and firmware.
        foreach (var d in s.Disks)
        {
            var rows = new List<(string, string)>
            {
                ("Tür", $"{d.Kind} {d.Bus}".Trim()),
                ("Kapasite", HealthCollector.Size(d.Size)),
                ("Sağlık (Windows)", d.Health),
                ("Durum", d.Operational),
            };
            var readings = DiskReadings(sensors, d.Model).ToList();
            if (DiskTemperature(readings) is { } t2) rows.Add(("Sıcaklık", $"{t2:0} °C"));
            if (DiskLife(readings) is { } life) rows.Add(("Kalan ömür", $"%{life:0}"));
            if (Named(readings, "Available Spare") is { } spare) rows.Add(("Yedek alan", $"%{spare:0}"));
            if (Named(readings, "Data Written", "Total Bytes Written", "Host Writes") is { } wrote) rows.Add(("Yazılan veri", Gigabytes(wrote)));
            if (Named(readings, "Data Read", "Total Bytes Read", "Host Reads") is { } read2) rows.Add(("Okunan veri", Gigabytes(read2)));
            // Power-on hours are shown with a Turkish thousands separator, plus whole days: 8760
            // hours shows as "8.760 saat (365 gün)".
            if (Named(readings, "Power On Hours") is { } hours) rows.Add(("Çalışma süresi", $"{hours.ToString("N0", Turkish)} saat ({hours / 24:0} gün)"));
            if (Named(readings, "Power On Count", "Power Cycle Count") is { } cy) rows.Add(("Açılma sayısı", cy.ToString("N0", Turkish)));
            foreach (var v in d.Volumes)
            {
                // A zero-size volume shows 0% free instead of dividing by zero.
                double pct = v.Size > 0 ? 100.0 * v.Free / v.Size : 0;
                rows.Add(($"Sürücü {v.Letter}" + (v.Label.Length > 0 ? $" ({v.Label})" : ""), $"{HealthCollector.Size(v.Free)} boş / {HealthCollector.Size(v.Size)} (%{pct:0} boş)"));
            }
            rows.Add(("Seri no", d.Serial));
            rows.Add(("Yazılım sürümü", d.Firmware));
            // The starting colour comes from Windows' own health text.
            var severity = d.Health == "Sağlıksız" ? Severity.Danger : d.Health == "Uyarı" ? Severity.Warning : Severity.Good;
            // Disk olağan dışıysa satır bulguların rengine de boyanır.
            var diskFindings = Evaluate(new HealthSnapshot { Disks = [d] }, sensors).Where(f => f.Area == "Disk").ToList();
            // A Danger finding always overrides the colour, but a Warning only raises a Good disk.
            // Info findings do not affect the colour.
            if (diskFindings.Any(f => f.Severity == Severity.Danger)) severity = Severity.Danger;
            else if (severity == Severity.Good && diskFindings.Any(f => f.Severity == Severity.Warning)) severity = Severity.Warning;
            // The note explains missing sensor rows: a hint when sensors were not read at all, a
            // different text when they were read but none matched this disk, and no note
            // otherwise.
            disks.Add(new InfoItem($"Disk {d.Number}: {d.Model}", Clean(rows), severity,
                sensors is null ? "Sıcaklık ve kalan ömür için \"Sıcaklıklar ve disk ayrıntıları\"na basın."
                : readings.Count == 0 ? "Bu disk ayrıntı bilgisi vermiyor (ör. USB disk)." : null));
        }
        groups.Add(new("Diskler", "\uEDA2", disks));

        // — Ekran kartı —
        var gpus = new List<InfoItem>();
        foreach (var g in s.Gpus)
        {
            // The date suffix is only added when the driver date exists. Blank rows are removed by
            // Clean below.
            var rows = new List<(string, string)> { ("Bellek", g.VramBytes > 0 ? HealthCollector.Size(g.VramBytes) : ""), ("Sürücü", g.DriverVersion + (g.Date is { } gd ? $" ({Date(gd)})" : "")), ("Ekran", g.Mode) };
            var readings = GpuReadings(sensors, g.Name).ToList();
            // Core and hot-spot temperatures are listed in sensor order, with Turkish names from
            // SensorName.
            foreach (var r in readings.Where(r => r.Type == "Temperature" && (r.Name is "GPU Core" or "GPU Hot Spot") && r.Value > 0))
                rows.Add((SensorName(r), Value(r)));
            // The first load reading named either "GPU Core" or "D3D 3D" is taken, whichever comes
            // first in the readings.
            if (readings.FirstOrDefault(r => r.Type == "Load" && r.Name is "GPU Core" or "D3D 3D") is { } load) rows.Add(("Yük", Value(load)));
            if (readings.FirstOrDefault(r => r.Type == "Clock" && r.Name == "GPU Core" && r.Value > 0) is { } clock) rows.Add(("Çekirdek hızı", Value(clock)));
            foreach (var f in readings.Where(r => r.Type == "Fan")) rows.Add(("Fan", Value(f)));
            // Power readings of 0.5 W or less are ignored, so an idle near-zero value adds no row.
            if (readings.FirstOrDefault(r => r.Type == "Power" && r.Name is "GPU Package" or "GPU Power" && r.Value > .5) is { } power) rows.Add(("Güç tüketimi", Value(power)));
            gpus.Add(new(g.Name, Clean(rows)));
        }
        groups.Add(new("Ekran kartı", "\uE7F4", gpus));

        // — Sıcaklıklar ve fanlar (ölçüm açıldığında) —
        if (sensors is not null)
        {
            // Board, embedded controller and cooler sensors, kept only when positive, feed both
            // the fan list and the board temperature list.
            var onBoard = Of(sensors, r => r.HardwareType is "Motherboard" or "SuperIO" or "EmbeddedController" or "Cooler" && r.Type is "Temperature" or "Fan" && r.Value > 0).ToList();
            var fans = onBoard.Where(r => r.Type == "Fan").Select(r => ((string, string))(r.Name, Value(r))).ToList();
            var temps = onBoard.Where(r => r.Type == "Temperature").Select(r => ((string, string))(r.Name, Value(r))).ToList();
            // Per-core CPU temperatures, without names containing "Distance". The replacements run
            // from longest prefix to shortest so "P-Core #3" becomes "Performans çekirdeği 3" and
            // not "P-Çekirdek 3".
            var cores = Of(sensors, r => r.HardwareType == "Cpu" && r.Type == "Temperature" && r.Value > 0 && !r.Name.Contains("Distance", StringComparison.Ordinal) &&
                (r.Name.StartsWith("CPU Core #", StringComparison.Ordinal) || r.Name.StartsWith("P-Core #", StringComparison.Ordinal)
                    || r.Name.StartsWith("E-Core #", StringComparison.Ordinal) || r.Name.StartsWith("Core #", StringComparison.Ordinal)))
                .Select(r => ((string, string))(r.Name.Replace("CPU Core #", "Çekirdek ").Replace("P-Core #", "Performans çekirdeği ")
                    .Replace("E-Core #", "Verimli çekirdek ").Replace("Core #", "Çekirdek "), Value(r))).ToList();
            List<InfoItem> items = [];
            if (fans.Count > 0) items.Add(new("Fanlar", fans));
            if (temps.Count > 0) items.Add(new("Anakart sıcaklıkları", temps));
            if (cores.Count > 0) items.Add(new("Çekirdek sıcaklıkları", cores));
            // When nothing was found, a placeholder item keeps the group visible. Its note depends
            // on whether the sensor driver is reported as installed.
            if (items.Count == 0)
                items.Add(new("Fanlar", [], Severity.Info,
                    sensors.DriverInstalled
                        ? "Bu bilgisayar fan hızı bildirmiyor (dizüstülerde sık görülür)."
                        : "İşlemci sıcaklığı ve fanlar için PawnIO sürücüsü gerekir (bkz. üstteki uyarı)."));
            groups.Add(new("Sıcaklıklar ve fanlar", "\uE9CA", items));
        }

        // — Pil —
        if (s.Battery is { } b)
        {
            var rows = new List<(string, string)>
            {
                ("Durum", b.Status),
                ("Şarj", b.ChargePercent is { } ch ? $"%{ch}" : ""),
                ("Pil sağlığı", s.BatteryHealth is { } h ? $"%{h:0}" : ""),
                ("Fabrika kapasitesi", b.DesignMilliwattHours is { } d2 ? $"{d2 / 1000.0:0.0} Wh" : ""),
                ("Şimdiki tam kapasite", b.FullMilliwattHours is { } f ? $"{f / 1000.0:0.0} Wh" : ""),
                ("Şarj döngüsü", b.CycleCount is { } cc and > 0 ? cc.ToString(Turkish) : ""),
                ("Kimya", b.Chemistry ?? ""),
            };
            // The 60/80 battery health limits match Evaluate. A missing health value leaves the
            // item Good.
            var severity = s.BatteryHealth is { } bh && bh < 60 ? Severity.Danger : s.BatteryHealth is { } b2 && b2 < 80 ? Severity.Warning : Severity.Good;
            groups.Add(new("Pil", "\uE83F", [new(b.Name is { Length: > 0 } bn ? bn : "Pil", Clean(rows), severity)]));
        }

        // — Ağ —
        groups.Add(new("Ağ", "\uE968", s.Networks.Select(n => new InfoItem(n.Adapter, Clean(
        [
            ("Bağlantı", n.Type),
            ("Kart", n.Name),
            ("Hız", n.Speed > 0 ? n.Speed >= 1_000_000_000 ? $"{n.Speed / 1e9:0.#} Gbit/sn" : $"{n.Speed / 1e6:0} Mbit/sn" : ""),
            ("IP adresi", n.Ip),
            ("MAC adresi", n.Mac),
        ]))).ToList()));

        // — Sorun kayıtları — (kayıt yoksa bu da boyanır: temiz bilgisayar görünür)
        var events = s.Events.GroupBy(e => e.Kind).OrderByDescending(g => g.Count()).ToList();
        // Event kinds are listed by frequency, each with its latest time. No events gives a single
        // Good row. Hardware, disk or blue-screen kinds raise the item to Warning, and any other
        // kinds give Info.
        List<InfoItem> eventItems =
        [
            new("Son 30 gün", events.Count == 0 ? [("Sonuç", "Donanımla ilgili sorun kaydı yok")]
                : events.Select(g => ((string, string))(g.Key, $"{g.Count()} kez (son: {g.Max(e => e.Time):dd.MM.yyyy HH:mm})")).ToList(),
            events.Count == 0 ? Severity.Good : events.Any(g => g.Key is "Donanım hatası" or "Disk hatası" or "Mavi ekran") ? Severity.Warning : Severity.Info),
        ];
        // The first ten events in list order are shown. Messages longer than 140 characters are
        // cut with an ellipsis, and an empty message is replaced by the source and ID.
        if (s.Events.Count > 0)
            eventItems.Add(new("Son kayıtlar", s.Events.Take(10).Select(e => ((string, string))($"{e.Time:dd.MM.yyyy HH:mm}", e.Kind + (e.Message.Length > 0 ? ": " + (e.Message.Length > 140 ? e.Message[..140] + "…" : e.Message) : $" ({e.Source} {e.Id})"))).ToList(), Severity.Info));
        groups.Add(new("Sorun kayıtları", "\uE7BA", eventItems));

        // Groups with no items, such as a machine with no GPU or no network adapter, are left out.
        return groups.Where(g => g.Items.Count > 0).ToList();
    }

    /// <summary>
    /// Removes rows whose value is null, empty or whitespace, so optional fields can be built as
    /// empty strings and dropped here.
    /// </summary>
    private static List<(string, string)> Clean(IEnumerable<(string, string)> rows) => rows.Where(r => !string.IsNullOrWhiteSpace(r.Item2)).ToList();

    /// <summary>Metin raporu — puan, bulgular, ayrıntılar.</summary>
    public static string Text(HealthSnapshot s, SensorFile? sensors, IReadOnlyList<Finding> findings)
    {
        var sb = new StringBuilder();
        // The score is computed from the findings passed in, not re-evaluated, so it matches the
        // BULGULAR list printed below.
        int score = Score(findings);
        sb.AppendLine("ZENMETIX — BİLGİSAYAR SAĞLIĞI RAPORU");
        sb.AppendLine($"{s.ComputerName} · {s.Taken:dd.MM.yyyy HH:mm}");
        sb.AppendLine($"Sağlık puanı: {score} / 100 ({ScoreText(score)})");
        sb.AppendLine();

        sb.AppendLine("BULGULAR");
        if (findings.Count == 0) sb.AppendLine("  Sorun bulunmadı.");
        foreach (var f in findings)
        {
            // Tags are padded to the same width so the area texts line up in the printed report.
            var tag = f.Severity switch { Severity.Danger => "[TEHLİKE]", Severity.Warning => "[DİKKAT] ", _ => "[BİLGİ]  " };
            sb.AppendLine($"  {tag} {f.Area}: {f.Text}");
            sb.AppendLine($"           → {f.Advice}");
        }

        // The same groups as the screen are printed, built without CPU usage.
        foreach (var g in Groups(s, sensors, null))
        {
            sb.AppendLine();
            // Turkish upper-casing turns a dotted i into İ, so titles such as "Bellek (RAM)" print
            // correctly.
            sb.AppendLine(g.Title.ToUpper(Turkish));
            foreach (var item in g.Items)
            {
                sb.AppendLine($"  {item.Heading}");
                foreach (var (Key, Value) in item.Rows)
                    sb.AppendLine($"    {Key + ":",-26} {Value}");
                if (item.Note is { } note) sb.AppendLine($"    ({note})");
            }
        }
        return sb.ToString();
    }
}
