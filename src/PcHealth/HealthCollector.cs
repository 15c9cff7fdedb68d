/*
 * Builds a one-time hardware and Windows report and returns it as a HealthSnapshot. Collect reads
 * each group through a local guard that turns any exception into an error line and a fallback
 * value, so one failing source leaves the others intact. The sources are WMI queries, the
 * registry, GlobalMemoryStatusEx, a powercfg battery report, the network interface list and the
 * System event log. WMI results are copied into dictionary-backed WmiRow objects by All, and the
 * Str, Int, Long and Date readers turn missing or badly typed fields into empty, zero or null
 * values. CpuUsage is separate: it keeps the previous GetSystemTimes sample in a static field and
 * needs two calls before it yields a percentage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace Zenmetix.App.Modules.PcHealth;

/// <summary>
/// Donanım ve işletim sistemi özeti. WMI sınıfları Windows ile birlikte gelir — indirme yok.
/// Her grup ayrı ayrı toplanır; birinin başarısızlığı (örn. depolama alt sistemi olmayan makine)
/// tüm raporu boşa çıkarmasın diye.
/// </summary>
public static class HealthCollector
{
    /// <summary>
    /// Used only by Size, so sizes get the Turkish comma decimal separator, for example "1,5 KB".
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// includeBattery false skips the battery group, and with it the powercfg run, leaving Battery
    /// null. eventDays is passed to Events as the lookback window in days.
    /// </summary>
    public static HealthSnapshot Collect(bool includeBattery = true, int eventDays = 30)
    {
        // Shared by every Guarded call and handed to the snapshot as Errors, so the caller sees
        // which groups failed, in the order they were attempted.
        var errors = new List<string>();

        // Her grup yalıtılmıştır; hata Errors listesine yazılır ve varsayılan değer kullanılır.
        T Guarded<T>(string what, Func<T> read, T fallback)
        {
            // Every exception type is caught. The message is prefixed with the group label, for
            // example "BIOS: " followed by the exception text.
            try { return read(); }
            catch (Exception ex)
            {
                errors.Add(what + ": " + ex.Message);
                return fallback;
            }
        }

        // These single-row queries give null on failure or when the class has no instances. The
        // readers below accept a null row and return empty values, so the snapshot still builds.
        var computer = Guarded("Bilgisayar", () => First("SELECT Manufacturer, Model FROM Win32_ComputerSystem"), null);
        var os = Guarded("Windows", () => First("SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime, InstallDate FROM Win32_OperatingSystem"), null);
        var bios = Guarded("BIOS", () => First("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"), null);
        var board = Guarded("Anakart", () => First("SELECT Manufacturer, Product FROM Win32_BaseBoard"), null);
        var cpu = Guarded("İşlemci", () => First("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, VirtualizationFirmwareEnabled FROM Win32_Processor"), null);
        // Zero totals mean unavailable either way: the guard falls back to them, and MemoryStatus
        // returns them itself when the API call reports failure.
        var memory = Guarded("Bellek", MemoryStatus, (Total: 0L, Available: 0L));
        // The pattern `as string ?? ""` turns a missing key, a missing value or a non-string value
        // into an empty string.
        var windows = Guarded("Windows sürümü", () => Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "") as string ?? "", "");

        // If DisplayVersion is empty, the format leaves two spaces between the caption and the
        // parenthesis. Replace collapses them into one, and Trim removes edge spaces.
        var caption = os is null ? "" : $"{Str(os, "Caption")} {windows} ({Str(os, "OSArchitecture")}, yapı {Str(os, "BuildNumber")})".Replace("  ", " ").Trim();

        // Cache sizes are treated as kilobytes, hence the multiplication by 1024. A zero or
        // missing size drops that entry. For example, L2 1024 and L3 0 give Size(1048576) = "1
        // MB", so CpuCache is "L2 1 MB".
        var l2 = Int(cpu, "L2CacheSize");
        var l3 = Int(cpu, "L3CacheSize");
        // MemorySlots sums MemoryDevices over every memory array row. The list groups fall back to
        // empty lists, and Virtualization is null when there is no CPU row or the value is not a
        // bool.
        return new HealthSnapshot
        {
            Manufacturer = Str(computer, "Manufacturer"),
            Model = Str(computer, "Model"),
            Windows = caption,
            LastBoot = Date(os, "LastBootUpTime"),
            InstallDate = Date(os, "InstallDate"),
            Bios = bios is null ? "" : $"{Str(bios, "Manufacturer")} {Str(bios, "SMBIOSBIOSVersion")}".Trim(),
            BiosDate = Date(bios, "ReleaseDate"),
            Motherboard = board is null ? "" : $"{Str(board, "Manufacturer")} {Str(board, "Product")}".Trim(),
            Cpu = Str(cpu, "Name").Trim(),
            Cores = Int(cpu, "NumberOfCores"),
            Threads = Int(cpu, "NumberOfLogicalProcessors"),
            MaxClockMhz = Int(cpu, "MaxClockSpeed"),
            CpuCache = string.Join(", ", new[] { l2 > 0 ? "L2 " + Size(l2 * 1024L) : "", l3 > 0 ? "L3 " + Size(l3 * 1024L) : "" }.Where(s => s.Length > 0)),
            Virtualization = cpu?["VirtualizationFirmwareEnabled"] as bool?,
            TotalMemory = memory.Total,
            AvailableMemory = memory.Available,
            MemorySlots = Guarded("Bellek yuvaları", () => All(
                "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Sum(m => Int(m, "MemoryDevices")), 0),
            MemoryModules = Guarded("Bellek modülleri", MemoryModules, new List<(string, long, int, string, string, string)>()),
            Disks = Guarded("Diskler", Disks, new List<DiskInfo>()),
            Gpus = Guarded("Ekran kartı", Gpus, new List<(string, long, string, DateTime?, string)>()),
            Battery = includeBattery ? Guarded("Pil", Battery, null) : null,
            Networks = Guarded("Ağ", Networks, new List<(string, string, string, long, string, string)>()),
            Events = Guarded("Olay günlüğü", () => Events(eventDays), new List<HealthEvent>()),
            Errors = errors
        };
    }

    /// <summary>WMI sonucunun sözlük kopyası; COM nesnesi atıldıktan sonra da okunabilir,
    /// olmayan alan null döner.</summary>
    private sealed class WmiRow(Dictionary<string, object?> values)
    {
        /// <summary>
        /// Lookups ignore case because All builds the dictionary with OrdinalIgnoreCase. An unknown
        /// name gives null instead of throwing, which the Str, Int, Long and Date readers rely on.
        /// </summary>
        public object? this[string name] => values.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Runs a WMI query in the given namespace, by default root\cimv2. It copies every property of
    /// every result into a plain dictionary, so rows stay readable after the WMI objects are
    /// disposed.
    /// </summary>
    private static List<WmiRow> All(string query, string scope = @"root\cimv2")
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        // Limits how long a slow provider can stall the report. A timeout surfaces as an
        // exception, which the caller's guard records.
        searcher.Options.Timeout = TimeSpan.FromSeconds(20);
        using var results = searcher.Get();
        var rows = new List<WmiRow>();
        foreach (ManagementBaseObject r in results)
        {
            // Each result object is disposed as soon as its properties have been copied.
            using (r)
            {
                var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyData p in r.Properties)
                {
                    dict[p.Name] = p.Value;
                }
                rows.Add(new WmiRow(dict));
            }
        }
        return rows;
    }

    /// <summary>
    /// Gives null when there are no instances. With several instances, for example two processors,
    /// only the first row is reported.
    /// </summary>
    private static WmiRow? First(string query) => All(query).FirstOrDefault();

    // Boş ya da beklenmedik tipte gelen alanlarda çökmeyen güvenli okuyucular.
    private static string Str(WmiRow? o, string name)
    {
        // Returns the trimmed text form of the value, or "" for a null row, a missing field or a
        // null value.
        try { return o?[name]?.ToString()?.Trim() ?? ""; }
        catch (ManagementException) { return ""; }
    }

    private static int Int(WmiRow? o, string name)
    {
        // Convert.ToInt32 accepts boxed numeric types and numeric strings. Non-numeric or
        // out-of-range values give 0, so 0 stands for both missing and unreadable.
        try { return o?[name] is { } v ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 0; }
        catch (Exception ex) when (ex is ManagementException or FormatException or InvalidCastException or OverflowException) { return 0; }
    }

    private static long Long(WmiRow? o, string name)
    {
        // Same rules as Int, but with a 64-bit range for capacities and sizes that can exceed int.
        try { return o?[name] is { } v ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0L; }
        catch (Exception ex) when (ex is ManagementException or FormatException or InvalidCastException or OverflowException) { return 0L; }
    }

    private static DateTime? Date(WmiRow? o, string name)
    {
        // WMI dates arrive as DMTF text. Anything shorter than 14 characters cannot hold the full
        // date and time part, so it is rejected before conversion.
        var text = Str(o, name);
        if (text.Length < 14) return null;
        try { return ManagementDateTimeConverter.ToDateTime(text); }
        catch (Exception ex) when (ex is ArgumentException or FormatException) { return null; }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached. Whole numbers are shown for
    /// bytes and for values of 100 or more; otherwise one decimal is kept. Examples: 500 gives "500
    /// B", 1536 gives "1,5 KB", and 150·1024³ gives "150 GB".
    /// </summary>
    public static string Size(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int unit = 0;
        // The loop body is empty because the division and the unit step both happen in the
        // iterator section.
        for (; value >= 1024 && unit < units.Length - 1; value /= 1024, unit++) { }
        return value.ToString(value >= 100 || unit == 0 ? "0" : "0.#", Turkish) + " " + units[unit];
    }

    #region Bellek

    /// <summary>
    /// The field order and types must follow the native memory status structure exactly, because it
    /// is filled by reference through P/Invoke.
    /// </summary>
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    public static (long Total, long Available) MemoryStatus()
    {
        // Length must carry the structure size before the call, or the API rejects the request.
        var status = new MemoryStatusEx { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MemoryStatusEx>() };
        // A false return yields (0, 0) without throwing, so the guard records no error for this
        // case.
        if (!GlobalMemoryStatusEx(ref status)) return (0, 0);
        // The unsigned byte counts are cast to long for the snapshot fields.
        return ((long)status.TotalPhys, (long)status.AvailPhys);
    }

    /// <summary>Takılı bellek modülleri Win32_PhysicalMemory'den okunur. Üretici ve parça numarası
    /// gibi alanlar "NULL" / "Undefined" / "Unknown" / "0000" ile dolu gelebilir; bunlar boş metne çevrilir.</summary>
    private static List<(string Socket, long Capacity, int SpeedMhz, string Type, string Manufacturer, string PartNumber)> MemoryModules() =>
        All("SELECT BankLabel, DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory")
            .Select(m =>
            {
                // The socket name comes from DeviceLocator.
                var socket = Str(m, "DeviceLocator");
                // The configured clock is preferred. The rated Speed is used only when the
                // configured value is zero or missing.
                var speed = Int(m, "ConfiguredClockSpeed");
                if (speed <= 0) speed = Int(m, "Speed");
                // Known SMBIOS memory type codes map to DDR generation names, and any other code
                // gives "".
                var type = Int(m, "SMBIOSMemoryType") switch
                {
                    20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4",
                    27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4",
                    34 => "DDR5", 35 => "LPDDR5",
                    _ => ""
                };
                return (socket, Long(m, "Capacity"), speed, type, CleanPlaceholder(Str(m, "Manufacturer")), CleanPlaceholder(Str(m, "PartNumber")));
            }).ToList();

    /// <summary>
    /// The match is exact and case-sensitive: "Unknown" becomes "", while "unknown" is kept.
    /// </summary>
    internal static string CleanPlaceholder(string s) => s is "NULL" or "Undefined" or "Unknown" or "0000" ? "" : s;

    #endregion

    #region Diskler

    /// <summary>Volume (harf) ile donanım diskini MSFT_Partition bölüm–disk haritasıyla eşleştir
    /// (Windows 8+ Storage ad alanı).</summary>
    private static List<DiskInfo> Disks()
    {
        // Disk numarası ve sürücü harfi çiftleri
        var partitions = All("SELECT DiskNumber, DriveLetter FROM MSFT_Partition", @"root\Microsoft\Windows\Storage");
        // DriveLetter can arrive as a char, where '\0' means no letter, or as text. The Where
        // keeps only single letters, so partitions without a drive letter drop out.
        var letters = partitions
            .Select(p => (Disk: Int(p, "DiskNumber"), Letter: p["DriveLetter"] is char ch && ch != '\0' ? ch.ToString() : Str(p, "DriveLetter")))
            .Where(p => p.Letter.Length == 1 && char.IsLetter(p.Letter[0]))
            .ToList();

        // Fiziksel diskler NVMe dahil Storage ad alanından okunur.
        var physical = All("SELECT DeviceId, FriendlyName, MediaType, BusType, Size, HealthStatus, OperationalStatus, SerialNumber, FirmwareVersion FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage");

        var disks = new List<DiskInfo>();
        foreach (var p in physical)
        {
            // DeviceId is parsed as the disk number, or -1 if it is not numeric. Such a disk
            // matches no partition, so it has no volumes, and it sorts first.
            var number = int.TryParse(Str(p, "DeviceId"), out var id) ? id : -1;
            var bus = Int(p, "BusType");
            // Media codes 3, 4 and 5 map directly. An unknown media type on bus 17 is reported as
            // SSD. For example, MediaType 0 with BusType 17 gives media "SSD" and bus "NVMe".
            var media = Int(p, "MediaType") switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => bus == 17 ? "SSD" : "Bilinmiyor" };
            var busName = bus switch { 17 => "NVMe", 11 => "SATA", 7 => "USB", 8 => "RAID", 10 => "SAS", 3 => "ATA", 12 => "SD", 13 => "MMC", 14 => "Sanal", 15 => "Dosya", _ => "" };
            // Any health code other than 0, 1 or 2 is shown as unknown.
            var health = Int(p, "HealthStatus") switch { 0 => "Sağlıklı", 1 => "Uyarı", 2 => "Sağlıksız", _ => "Bilinmiyor" };
            // Each code in the array is translated. Duplicates are removed after translation, and
            // a value that is not a ushort array gives "".
            var operational = p["OperationalStatus"] is ushort[] codes
                ? string.Join(", ", codes.Select(OperationalText).Distinct())
                : "";

            // Picks the volumes whose partition DiskNumber equals this disk's number. Volume
            // returns null for not-ready or inaccessible drives, OfType drops those, and the rest
            // are sorted by letter.
            var volumes = letters.Where(v => v.Disk == number)
                .Select(v => Volume(v.Letter)).OfType<VolumeInfo>().OrderBy(v => v.Letter).ToList();

            // The serial number is stripped of leading and trailing dots and spaces.
            disks.Add(new DiskInfo(
                number,
                Str(p, "FriendlyName"),
                media,
                busName,
                Long(p, "Size"),
                health,
                operational,
                Str(p, "SerialNumber").Trim('.', ' '),
                Str(p, "FirmwareVersion"),
                volumes));
        }
        // The disks are ordered by disk number, so the -1 entries come first.
        return disks.OrderBy(d => d.Number).ToList();
    }

    /// <summary>Depolama durumu kodlarını okunabilir metne çevirir.</summary>
    private static string OperationalText(ushort code) => code switch
    {
        2 => "Çalışıyor",
        3 => "Bozulmuş",
        5 => "Kestirilen arıza",
        6 => "Hata",
        10 => "Durdu",
        11 => "Hizmette",
        53264 => "Çevrimiçi",
        53265 => "Kuyruk dışı",
        53266 => "Çevrimdışı",
        53268 => "Parçalı",
        53269 => "Bağlantı yok",
        _ => code.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Opens the root of the letter, for example "D:\". A drive that is not ready, or that throws
    /// an I/O, access or argument error, gives null, and its volume is simply omitted.
    /// </summary>
    private static VolumeInfo? Volume(string letter)
    {
        try
        {
            var drive = new DriveInfo(letter + @":\");
            if (!drive.IsReady) return null;
            return new VolumeInfo(letter + ":", drive.VolumeLabel, drive.DriveFormat, drive.TotalSize, drive.AvailableFreeSpace);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    #endregion

    #region Ekran kartı

    /// <summary>
    /// Joins WMI video controllers with the 64-bit memory sizes from the registry, matched by
    /// adapter name.
    /// </summary>
    private static List<(string Name, long MemoryBytes, string Driver, DateTime? DriverDate, string Resolution)> Gpus()
    {
        // WMI'nin AdapterRAM'i 32bitlik — 4 GB üzerindeki kartlarda taşıyor.
        var memory = GpuMemoryFromRegistry();
        // Adapters whose name contains "Remote Display" are left out, ignoring case.
        return All("SELECT Name, AdapterRAM, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController")
            .Where(v => !Str(v, "Name").Contains("Remote Display", StringComparison.OrdinalIgnoreCase))
            .Select(v =>
            {
                var name = Str(v, "Name");
                // The registry size is used when present and positive. Otherwise AdapterRAM is
                // truncated to its low 32 bits and read as unsigned, so -1 becomes 4294967295.
                var vram = memory.TryGetValue(name, out var qw) && qw > 0 ? qw : (long)(uint)Long(v, "AdapterRAM");
                var w = Int(v, "CurrentHorizontalResolution");
                var h = Int(v, "CurrentVerticalResolution");
                var hz = Int(v, "CurrentRefreshRate");
                // The text looks like "1920 × 1080, 60 Hz", without the refresh part when the rate
                // is zero. A width of zero gives "".
                var res = w > 0 ? $"{w} × {h}" + (hz > 0 ? $", {hz} Hz" : "") : "";
                return (name, vram, Str(v, "DriverVersion"), Date(v, "DriverDate"), res);
            }).ToList();
    }

    /// <summary>Tüm ekran kartlarının 64 bitlik belleğini Registry'den oku, kartın adıyla eşle.</summary>
    private static Dictionary<string, long> GpuMemoryFromRegistry()
    {
        // Keys are DriverDesc texts compared case-insensitively, matching the WMI Name lookup in
        // Gpus.
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var name in root?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // Only subkeys whose names are all digits, such as "0000", are read as adapter
                // entries.
                if (!name.All(char.IsDigit)) continue;
                using var key = root!.OpenSubKey(name);
                if (key?.GetValue("DriverDesc") is not string desc) continue;
                // A QWORD is used as-is, and binary data of 8 bytes or more is read as Int64.
                // Binary data of 4 to 7 bytes is read as UInt32, a DWORD is reinterpreted as
                // unsigned, and anything else gives 0.
                var value = key.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long l => l,
                    byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
                    byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
                    int i => (uint)i,
                    _ => 0
                };
                // Non-positive sizes are skipped. A later subkey with the same description
                // overwrites an earlier one.
                if (value > 0) result[desc] = value;
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        // The catch sits outside the loop, so entries read before an access or I/O failure are
        // still returned.
        return result;
    }

    #endregion

    #region Pil

    /// <summary>
    /// Returns null when Win32_Battery has no instance, so powercfg runs only on machines that
    /// report a battery.
    /// </summary>
    private static BatteryInfo? Battery()
    {
        var w = All("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery").FirstOrDefault();
        if (w is null) return null;

        int chargePercent = Int(w, "EstimatedChargeRemaining");
        // Status codes 6 to 9 are all treated as charging. Unlisted codes give "".
        string? status = Int(w, "BatteryStatus") switch
        {
            1 => "Pilden çalışıyor",
            2 => "Prize takılı",
            3 => "Tam dolu",
            4 => "Düşük",
            5 => "Kritik",
            6 or 7 or 8 or 9 => "Şarj oluyor",
            _ => ""
        };

        // The process ID in the file name keeps separate processes from writing to the same
        // temporary report.
        var path = Path.Combine(Path.GetTempPath(), $"zenmetix-pil-{Environment.ProcessId}.xml");
        try
        {
            // powercfg writes the battery report as XML to the temporary path without showing a
            // window.
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powercfg", $"/batteryreport /xml /output \"{path}\"")
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Waits at most 15 seconds and continues either way. A report that was not written
                // is caught by the File.Exists check below.
                p?.WaitForExit(15_000);
            }

            // Without a report, capacities, cycle count, chemistry and id are null, but the charge
            // and status from WMI are kept.
            if (!File.Exists(path)) return new BatteryInfo(null, null, null, chargePercent, status, null, null);

            var doc = System.Xml.Linq.XDocument.Load(path);
            // Elements are matched by local name, ignoring the XML namespace. Only the first
            // Battery element is used.
            var bat = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Battery");
            static int? Child(System.Xml.Linq.XElement? b, string name)
            {
                var text = b?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
                // Gives null when the element is missing or its text is not an integer.
                return text is not null && int.TryParse(text, out var v) ? v : null;
            }
            static string? Txt(System.Xml.Linq.XElement? b, string name)
                => b?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value?.Trim();

            return new BatteryInfo(
                Child(bat, "DesignCapacity"),
                Child(bat, "FullChargeCapacity"),
                Child(bat, "CycleCount"),
                chargePercent,
                status,
                Txt(bat, "Chemistry"),
                Txt(bat, "Id"));
        }
        finally
        {
            // Geçici raporu her durumda sil.
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    #endregion

    #region Ağ

    /// <summary>
    /// Keeps interfaces that are up and are neither loopback nor tunnel. The final Where on Item6,
    /// the IPv4 text, drops interfaces without an IPv4 address.
    /// </summary>
    private static List<(string Name, string Description, string Type, long Speed, string Mac, string Ipv4)> Networks() =>
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        && n.NetworkInterfaceType is not System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                            and not System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
            .Select(n =>
            {
                // Wi-Fi and the three Ethernet variants get Turkish labels. Any other type keeps
                // its enum name.
                var type = n.NetworkInterfaceType switch
                {
                    System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => "Kablosuz (Wi-Fi)",
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                        or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT
                        or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet => "Kablolu (Ethernet)",
                    var t => t.ToString()
                };
                // Several IPv4 addresses are joined with ", ".
                var ipv4 = string.Join(", ", n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString()));
                // Each byte becomes two uppercase hex digits joined by '-'. An interface with no
                // physical address gives "".
                var mac = string.Join("-", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                // Speed is passed through as reported by NetworkInterface.Speed.
                return (n.Name, n.Description, type, n.Speed, mac, ipv4);
            })
            .Where(n => n.Item6.Length > 0)
            .ToList();

    #endregion

    #region Olay günlüğü

    /// <summary>Sistem günlüğünden son günlerdeki donanım hatası (WHEA), beklenmedik kapanma,
    /// mavi ekran, dosya sistemi ve disk hatası kayıtları; en yeniden eskiye, en çok 500 kayıt.</summary>
    public static List<HealthEvent> Events(int days)
    {
        // Converts the window to milliseconds, the unit timediff compares against. For example, 30
        // days gives 2,592,000,000.
        var hours = (long)TimeSpan.FromDays(days).TotalMilliseconds;
        // Matches records within the window from the listed provider and event ID pairs. Every
        // WHEA-Logger record is included, whatever its ID.
        var xpath = $@"*[System[TimeCreated[timediff(@SystemTime) <= {hours}] and (
            Provider[@Name='Microsoft-Windows-WHEA-Logger'] or
            (Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or
            (Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001) or
            (Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)) or
            (Provider[@Name='Microsoft-Windows-Ntfs'] and EventID=55) or
            (Provider[@Name='stornvme'] and (EventID=11 or EventID=129)) or
            (Provider[@Name='storahci'] and EventID=129))]]";

        var result = new List<HealthEvent>();
        var query = new System.Diagnostics.Eventing.Reader.EventLogQuery(
            "System", System.Diagnostics.Eventing.Reader.PathType.LogName, xpath) { ReverseDirection = true };
        using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
        for (var record = reader.ReadEvent(); record is not null && result.Count < 500; record = reader.ReadEvent())
        {
            using (record)
            {
                var provider = record.ProviderName ?? "";
                var id = record.Id;
                // Labels come from the provider alone. disk, stornvme and storahci all fall to the
                // disk error label.
                var type = provider switch
                {
                    "Microsoft-Windows-WHEA-Logger" => "Donanım hatası",
                    "Microsoft-Windows-Kernel-Power" => "Beklenmedik kapanma",
                    "Microsoft-Windows-WER-SystemErrorReporting" => "Mavi ekran",
                    "Microsoft-Windows-Ntfs" => "Dosya sistemi bozulması",
                    _ => "Disk hatası"
                };
                string description;
                // A description that cannot be formatted becomes "", and the event is still
                // listed.
                try { description = record.FormatDescription() ?? ""; }
                catch (System.Diagnostics.Eventing.Reader.EventLogException) { description = ""; }
                description = description.Replace("\r", " ").Replace("\n", " ").Trim();
                // Line breaks become spaces so the text stays on one line. A 450-character
                // description becomes its first 300 characters plus "…".
                if (description.Length > 300) description = description[..300] + "…";
                // A record without TimeCreated is stored with DateTime.MinValue.
                result.Add(new HealthEvent(record.TimeCreated ?? DateTime.MinValue, type, provider, id, description));
            }
        }
        return result;
    }

    #endregion

    #region İşlemci kullanımı

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>
    /// A single static baseline shared by every caller: each call replaces it, so the interval runs
    /// from the previous call by anyone.
    /// </summary>
    private static (long Idle, long Total)? _lastTimes;

    /// <summary>Boşta geçen süreyi iki ölçüm arasındaki toplam sürenin oranıyla hesapla.
    /// İlk çağrıda anlamlı bir delta oluşmadığından null.</summary>
    public static double? CpuUsage()
    {
        // If the native call fails, null is returned and the baseline is left unchanged.
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        var total = kernel + user; // kernel, boşta geçen zamanı içerir

        var previous = _lastTimes;
        _lastTimes = (idle, total);
        // The first call, or a sample where total time did not advance, stores the baseline and
        // returns null.
        if (previous is not { } last || total - last.Total <= 0) return null;
        // Usage is one minus the idle share of the elapsed time. Example: previous (idle 1000,
        // total 4000) and current (1600, 5000) give 1 − 600/1000 = 40%, clamped to 0–100.
        return Math.Clamp(100.0 * (1.0 - (double)(idle - last.Idle) / (total - last.Total)), 0, 100);
    }

    #endregion
}
