/*
 * Tests here cover the PC health report, its monitor keys and the sensor helper loop.
 * HealthReportTests builds HealthSnapshot and SensorFile values from small helpers, by default a
 * 16 GiB machine with one healthy SSD holding one volume. The tests check what
 * HealthReport.Evaluate finds, in what order, and how Score, ScoreText, Groups and Text present
 * the findings. SensorHostTests runs SensorHost.Run with a temporary output file and a read marker
 * file, then checks that it writes a snapshot while the marker exists and removes its file when it
 * ends.
 */
using System.Text.Json;
using Zenmetix.App.Modules.PcHealth;

namespace Zenmetix.Tests;

public class HealthReportTests
{
    /// <summary>
    /// 2^30 bytes; every memory and disk size in the snapshots is built from this constant.
    /// </summary>
    private const long GiB = 1L << 30;

    private static SensorReading Cpu(string name, float value) => new("Intel Core i7", "Cpu", name, "Temperature", value, value);

    private static SensorReading Disk(string name, string type, float value) => new("Samsung SSD 980 PRO 1TB", "Storage", name, type, value, value);

    private static SensorFile Sensors(params SensorReading[] readings) => new(DateTime.Now, true, null, readings);

    /// <summary>
    /// The defaults describe a healthy machine: 8 of 16 GiB memory available, 300 of 1000 GiB free
    /// on D:, no battery and no events, so each test changes only what it checks.
    /// </summary>
    private static HealthSnapshot Machine(string health = "Sağlıklı", long total = 16 * GiB, long available = 8 * GiB, long free = 300 * GiB,
        string kind = "SSD", BatteryInfo? battery = null, IReadOnlyList<HealthEvent>? events = null) => new()
    {
        TotalMemory = total,
        AvailableMemory = available,
        Battery = battery,
        Events = events ?? [],
        Disks = [new DiskInfo(0, "Samsung SSD 980 PRO", kind, "NVMe", 1000 * GiB, health, "Çalışıyor", "S1", "5B2", [new VolumeInfo("D:", "Veri", "NTFS", 1000 * GiB, free)])],
    };

    [Fact]
    public void FailingMachineGetsItsFindingsScoreAndReport()
    {
        // The snapshot has 4 GiB total with a quarter GiB available, 30 of 1000 GiB free (3%) and
        // the disk in a warning state.
        var snapshot = Machine(health: "Uyarı", total: 4 * GiB, available: GiB / 4 , free: 30 * GiB);
        var sensors = Sensors(Cpu("CPU Package", 96), Cpu("CPU Core #1", 90), Disk("Percentage Used", "Level", 92), Disk("Composite Temperature", "Temperature", 41));

        var findings = HealthReport.Evaluate(snapshot, sensors);
        // Findings are ordered by severity with Danger first, and within one severity in the order
        // listed here.
        Assert.Equal(
            [(Severity.Danger, "Disk"), (Severity.Danger, "Disk"), (Severity.Danger, "İşlemci"), (Severity.Warning, "Disk"), (Severity.Warning, "Bellek"), (Severity.Info, "Bellek")],
            findings.Select(f => (f.Severity, f.Area)));
        // A "Percentage Used" of 92 is reported as 100 − 92 = 8% of life left.
        Assert.Contains("kalan ömür %8", findings[0].Text);
        Assert.Contains("D: sürücüsünde yer kalmadı", findings[1].Text);
        // With three Danger findings the score comes out as 0.
        Assert.Equal(0, HealthReport.Score(findings));

        var text = HealthReport.Text(snapshot, sensors, findings);
        Assert.Contains("Sağlık puanı: 0 / 100 (Kötü)", text);
        Assert.Contains("[TEHLİKE] İşlemci: İşlemci sıcaklığı 96 °C.", text);

        // Sağlıklı makinede bulgu yok, puan tam.
        var healthy = HealthReport.Evaluate(Machine(), Sensors(Cpu("CPU Package", 55)));
        Assert.Empty(healthy);
        // Text accepts null sensors.
        Assert.Contains("Sorun bulunmadı.", HealthReport.Text(Machine(), null, healthy));
    }

    [Fact]
    public void TemperatureLimitsFollowTheSensorsOwnThresholds()
    {
        // Because findings are sorted worst first, the first one's severity is the worst; the
        // result is null when there are no findings.
        Severity? Worst(SensorFile sensors, string kind = "SSD") => HealthReport.Evaluate(Machine(kind: kind), sensors).Select(f => (Severity?)f.Severity).FirstOrDefault();

        // 85 °C on the package already gives a warning, while 84 gives nothing.
        Assert.Equal(Severity.Warning, Worst(Sensors(Cpu("CPU Package", 85))));
        Assert.Null(Worst(Sensors(Cpu("CPU Package", 84))));
        // Paket sensörü yoksa en sıcak çekirdek; AMD'nin Tctl'i paket yerine geçer.
        Assert.Equal(Severity.Danger, Worst(Sensors(Cpu("CPU Core #1", 70), Cpu("CPU Core #2", 95))));
        // Tctl at 80 °C takes the package's place, so the 99 °C core is ignored and nothing is
        // reported.
        Assert.Null(Worst(Sensors(Cpu("Core (Tctl/Tdie)", 80), Cpu("CPU Core #2", 99))));
        Assert.Equal(Severity.Danger, Worst(Sensors(new SensorReading("RTX", "GpuNvidia", "GPU Hot Spot", "Temperature", 92, 92))));

        // Diskin bildirdiği kritik sınırın 2 °C altı tehlike, uyarı sınırının 5 °C altı dikkat.
        Assert.Equal(Severity.Danger, Worst(Sensors(Disk("Temperature", "Temperature", 68), Disk("Critical Temperature", "Temperature", 70))));
        Assert.Equal(Severity.Warning, Worst(Sensors(Disk("Temperature", "Temperature", 55), Disk("Warning Temperature", "Temperature", 60))));
        // Sınır bildirmeyen HDD'de 60/50 °C.
        Assert.Equal(Severity.Danger, Worst(Sensors(Disk("Temperature", "Temperature", 60)), "HDD"));
        // The same 60 °C on the default SSD gives no finding.
        Assert.Null(Worst(Sensors(Disk("Temperature", "Temperature", 60))));
        // Available spare at 9 is below the drive's own threshold of 10, which gives Danger.
        Assert.Equal(Severity.Danger, Worst(Sensors(Disk("Available Spare", "Level", 9), Disk("Available Spare Threshold", "Level", 10))));
        Assert.Equal(Severity.Warning, Worst(Sensors(Disk("Remaining Life", "Level", 25))));
    }

    [Fact]
    public void DisksGetOnlyTheirOwnReadingsAndFindings()
    {
        // Adı okunamayan disk başka diskin ömrünü almaz; sıcak işlemci disk satırlarını boyamaz.
        var snapshot = new HealthSnapshot { Disks = [.. Machine().Disks, new DiskInfo(1, "", "SSD", "USB", 500 * GiB, "Sağlıklı", "Çalışıyor", "", "", [])] };
        var sensors = Sensors(Cpu("CPU Package", 96), Disk("Percentage Used", "Level", 92));

        // Only one life finding appears, so the 92% reading goes to the named disk and not to the
        // nameless one as well.
        Assert.Single(HealthReport.Evaluate(snapshot, sensors), f => f.Text.Contains("kalan ömür"));
        var disks = HealthReport.Groups(snapshot, sensors).Single(g => g.Title == "Diskler").Items;
        // Disks are listed in snapshot order: the first is Danger from its life reading and the
        // second is Good, while the hot CPU changes neither.
        Assert.Equal([Severity.Danger, Severity.Good], disks.Select(d => d.Status));
    }

    [Fact]
    public void BatteryEventsAndScoreBands()
    {
        Severity? Worst(HealthSnapshot s) => HealthReport.Evaluate(s).Select(f => (Severity?)f.Severity).FirstOrDefault();
        // Only the second value varies: with the first fixed at 50000, 29000 gives Danger, 39000
        // Warning and 60000 nothing.
        BatteryInfo Battery(int full) => new(50000, full, 300, 80, "Şarj oluyor", "Li-ion", "Pil");
        HealthEvent Event(string kind) => new(DateTime.Now, kind, "Sistem", 41, "");

        Assert.Equal(Severity.Danger, Worst(Machine(battery: Battery(29000))));
        Assert.Equal(Severity.Warning, Worst(Machine(battery: Battery(39000))));
        Assert.Null(Worst(Machine(battery: Battery(60000))));
        // Five hardware-error events give Danger and four give a Warning.
        Assert.Equal(Severity.Danger, Worst(Machine(events: Enumerable.Repeat(Event("Donanım hatası"), 5).ToList())));
        Assert.Equal(Severity.Warning, Worst(Machine(events: Enumerable.Repeat(Event("Donanım hatası"), 4).ToList())));
        // İki beklenmedik kapanma henüz bulgu değil, üçüncüsü dikkat.
        Assert.Null(Worst(Machine(events: Enumerable.Repeat(Event("Beklenmedik kapanma"), 2).ToList())));
        Assert.Equal(Severity.Warning, Worst(Machine(events: Enumerable.Repeat(Event("Beklenmedik kapanma"), 3).ToList())));

        // At the edges, 85 gives İyi, 84 and 60 give Orta, and 59 gives Kötü.
        Assert.Equal(("İyi", "Orta", "Orta", "Kötü"), (HealthReport.ScoreText(85), HealthReport.ScoreText(84), HealthReport.ScoreText(60), HealthReport.ScoreText(59)));
    }

    [Fact]
    public void MonitorKeysIgnoreChangingNumbers()
    {
        var hot = new Finding(Severity.Danger, "İşlemci", "İşlemci sıcaklığı 96 °C.", "");
        // The key must ignore the number in the text, so a changed temperature is the same
        // finding, but it must depend on Area.
        Assert.Equal(HealthMonitor.Key(hot), HealthMonitor.Key(hot with { Text = "İşlemci sıcaklığı 101 °C." }));
        Assert.NotEqual(HealthMonitor.Key(hot), HealthMonitor.Key(hot with { Area = "Ekran kartı" }));
    }
}

public class SensorHostTests
{
    [Fact]
    public void HelperWritesSnapshotsWhileReadAndLeavesWhenTheMarkerGoes()
    {
        // Each run uses a new folder, so the output file starts out absent.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "algilayici.json");
        var marker = file + ".okundu";
        // The marker must exist before Run starts, because the helper keeps writing snapshots only
        // while it is there.
        File.WriteAllText(marker, "");
        var exit = -1;
        // Run blocks until the helper ends, so it runs on its own thread, with this process's id
        // as the parent it watches.
        var helper = new Thread(() => exit = SensorHost.Run(file, Environment.ProcessId));
        helper.Start();

        var deadline = DateTime.Now.AddSeconds(20);
        while (!File.Exists(file) && DateTime.Now < deadline) Thread.Sleep(100);
        var snapshot = JsonSerializer.Deserialize<SensorFile>(File.ReadAllText(file))!;
        // Yerine geçen kitaplık donanım bildirmez: sürücü yok, okuma listesi boş.
        Assert.False(snapshot.DriverInstalled);
        Assert.Null(snapshot.Error);
        Assert.Empty(snapshot.Readings);

        // Deleting the marker tells the helper to stop; it must return 0 within ten seconds and
        // remove its output file.
        File.Delete(marker);
        Assert.True(helper.Join(TimeSpan.FromSeconds(10)));
        Assert.Equal(0, exit);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void HelperEndsAtOnceWhenTheParentIsGone()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "algilayici.json");
        File.WriteAllText(file + ".okundu", "");
        // No running process has the id int.MaxValue, so Run must return 0 at once and leave no
        // file, even though the marker exists.
        Assert.Equal(0, SensorHost.Run(file, int.MaxValue));
        Assert.False(File.Exists(file));
    }
}
