using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Zenmetix.App.Modules.PcHealth;

/// <summary>
/// Yönetici olarak başlatılan donanım okuyucusu: okuma işareti taze kaldıkça
/// sensörleri iki saniyede bir dosyaya yazar.
/// </summary>
public static class SensorHost
{
    public const string Argument = "--saglik-algilayici";
    private static readonly TimeSpan IdleAfter = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan IdleExit = TimeSpan.FromMinutes(15);

    public static int Run(string outputFile, int parentProcessId)
    {
        var computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMotherboardEnabled = true,
            IsStorageEnabled = true,
            IsMemoryEnabled = true,
            IsControllerEnabled = true,
            IsBatteryEnabled = false,
            IsNetworkEnabled = false
        };

        string? error = null;
        var hasDriver = false;
        try { hasDriver = PawnIo.IsInstalled; } catch (Exception) { }
        // A failed Open is recorded rather than thrown, so snapshots still carry the error to the
        // reader.
        try { computer.Open(); }
        catch (Exception exception) { error = exception.Message; }

        try
        {
            while (IsAlive(parentProcessId))
            {
                var markerFile = outputFile + ".okundu";
                // The client deletes the marker when it stops, so a missing marker ends the helper
                // at once.
                if (!File.Exists(markerFile)) return 0;

                // Okuyan on beş dakikadır yoksa sürücüyü de bırakır.
                var markerAge = DateTime.Now - File.GetLastWriteTime(markerFile);
                if (markerAge > IdleExit) return 0;
                // A marker older than six seconds means the reader has paused; the helper idles
                // without reading sensors but keeps the driver open until fifteen minutes pass.
                if (markerAge > IdleAfter)
                {
                    // Okuyan yokken sensörleri okumaz; son yazılan dosya
                    // olduğu gibi kalır.
                    Thread.Sleep(2000);
                    continue;
                }

                var readings = new List<SensorReading>();
                try
                {
                    foreach (var hardware in computer.Hardware)
                        Collect(hardware, readings);
                }
                catch (Exception exception)
                {
                    // An error from one pass stays in every later snapshot, because it is never
                    // reset to null.
                    error = exception.Message;
                }

                Write(outputFile, new SensorFile(DateTime.Now, hasDriver, error, readings));
                Thread.Sleep(2000);
            }
            return 0;
        }
        finally
        {
            try { computer.Close(); } catch (Exception) { }
            // Cleanup runs on every exit path, including parent death, so no stale snapshot or
            // partial temp file is left behind.
            foreach (var t in new[] { outputFile, outputFile + ".tmp" })
            {
                try { File.Delete(t); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Recurses into sub-hardware, so every reading is listed flat with the name and type of the
    /// hardware that owns it.
    /// </summary>
    private static void Collect(IHardware hardware, List<SensorReading> readings)
    {
        hardware.Update();
        foreach (var sensor in hardware.Sensors)
            readings.Add(new(hardware.Name, hardware.HardwareType.ToString(), sensor.Name,
                sensor.SensorType.ToString(), sensor.Value, sensor.Max));
        foreach (var sub in hardware.SubHardware)
            Collect(sub, readings);
    }

    internal static bool IsAlive(int processId)
    {
        try
        {
            using var parent = Process.GetProcessById(processId);
            return !parent.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static void Write(string file, SensorFile data)
    {
        var temporary = file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(data));
        // Writing to a temp file and then moving it over the target means a reader never sees a
        // half-written JSON file.
        // If the reader holds the file open right now, this snapshot is skipped; the next pass
        // writes a fresh one.
        try { File.Move(temporary, file, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

// Complete immutable Health snapshots made crossing the process boundary.
public sealed record SensorReading(
    string Hardware,
    string HardwareType,
    string Name,
    string Type,
    float? Value,
    float? Max);

public sealed record SensorFile(
    DateTime Time,
    bool DriverInstalled,
    string? Error,
    IReadOnlyList<SensorReading> Readings);
