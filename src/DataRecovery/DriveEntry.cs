/*
 * Builds the list of local fixed and removable drives with a single drive letter. Drives whose
 * format is NTFS, a FAT variant, RAW or unreadable are kept, and every other format is skipped.
 * Load runs one WMI lookup first. That lookup joins partitions to physical disks by disk number,
 * so each drive letter gets a media type and a bus name. Each drive becomes a DriveEntry record,
 * whose computed properties give the display text. If WMI fails, media and bus stay empty and the
 * drives are still listed.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Sm = System.Management;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>Lists NTFS/FAT drives, including unreadable ones. Medya tipi (SSD/HDD)
/// ve veri yolu (NVMe/SATA/USB) için WMI'dan bakar; başarısızsa boş kalır.</summary>
public sealed record DriveEntry(string Letter, string Label, string Format, long Size,
                                bool Removable, string Media, string Bus)
{
    /// <summary>
    /// True only when MediaByLetter reported "SSD", which happens for MediaType 4 or for an NVMe
    /// bus with an unrecognised media type.
    /// </summary>
    public bool IsSsd => Media == "SSD";
    /// <summary>
    /// An empty format means the drive was not ready or threw while Load read it.
    /// </summary>
    public bool IsRaw => Format is "" or "RAW";

    /// <summary>
    /// Example: letter "E", empty label, removable gives "E: Çıkarılabilir disk".
    /// </summary>
    public string Title => $"{Letter}: {(Label.Length > 0 ? Label : Removable ? "Çıkarılabilir disk" : "Yerel Disk")}";
    /// <summary>
    /// Empty parts are dropped before joining, so a not-ready drive with no WMI data shows only the
    /// RAW text.
    /// </summary>
    public string Detail => string.Join(" · ", new[]
    {
        IsRaw ? "Biçimlendirilmemiş / bozuk" : Format,
        Size > 0 ? Zenmetix.App.Modules.Remote.Files.Bytes.Format(Size) : "",
        Media.Length > 0 ? Media : Removable ? "USB / kart" : "",
        Bus,
    }.Where(s => s.Length > 0));
    /// <summary>
    /// The `is` pattern binds tighter than `||`, so the first glyph is used for any removable drive
    /// or for a USB, SD or MMC bus.
    /// </summary>
    public string Glyph => Removable || Bus is "USB" or "SD" or "MMC" ? "\uE88E" : "\uEDA2";
}

public static class DriveList
{
    /// <summary>Sabit ve çıkarılabilir sürücüler: NTFS/FAT/exFAT olanlar ve okunamayanlar (RAW).</summary>
    public static List<DriveEntry> Load()
    {
        // WMI is queried once before the loop, so each drive needs only a dictionary lookup.
        var media = MediaByLetter();
        var list = new List<DriveEntry>();
        foreach (var d in DriveInfo.GetDrives())
        {
            if (d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
            // "C:\" becomes "C"; a name that is not a single ASCII letter is skipped on the next
            // line.
            var letter = d.Name.TrimEnd('\\', '/', ':');
            if (letter.Length != 1 || !char.IsAsciiLetter(letter[0])) continue;
            // The defaults stay empty or zero for a drive that is not ready, so it is still listed
            // as unreadable.
            string format = "", label = "";
            long size = 0;
            try
            {
                if (d.IsReady)
                {
                    format = d.DriveFormat;
                    label = d.VolumeLabel;
                    size = d.TotalSize;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { format = ""; }
            if (format is not ("" or "RAW" or "NTFS" or "FAT" or "FAT32" or "exFAT")) continue;
            var upper = char.ToUpperInvariant(letter[0]);
            // A letter with no WMI match gets empty media and bus.
            var (m, bus) = media.TryGetValue(upper, out var mb) ? mb : ("", "");
            list.Add(new DriveEntry(upper.ToString(), label, format, size, d.DriveType == DriveType.Removable, m, bus));
        }
        return list;
    }

    /// <summary>Harf→(medya, bus) haritası. WMI'da harf Partition üzerinde, fiziksel ayrıntı
    /// PhysicalDisk üzerinde — aradaki Disk Numarası bağlar.</summary>
    static Dictionary<char, (string Media, string Bus)> MediaByLetter()
    {
        var result = new Dictionary<char, (string, string)>();
        try
        {
            var scope = new ManagementScope(@"root\Microsoft\Windows\Storage");
            var phys = new Dictionary<int, (string, string)>();
            using (var s = new Sm.ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT DeviceId, MediaType, BusType FROM MSFT_PhysicalDisk")))
            using (var col = s.Get())
                foreach (var o in col.Cast<ManagementBaseObject>())
                    using (o)
                    {
                        // DeviceId is the key that partitions refer to through DiskNumber; a
                        // non-numeric id is skipped.
                        if (!int.TryParse(o["DeviceId"]?.ToString(), out var num)) continue;
                        var bus = Convert.ToInt32(o["BusType"] ?? 0);
                        // Known media types win; otherwise an NVMe bus is taken as SSD and
                        // anything else stays empty.
                        var media = Convert.ToInt32(o["MediaType"] ?? 0) switch
                        { 3 => "HDD", 4 => "SSD", _ => bus == 0x11 ? "SSD" : "" };
                        var via = bus switch // 0x11=NVMe, 0x7=USB, 0xB=SATA, 0xC=SD, 0xD=MMC
                        { 0x11 => "NVMe", 0xB => "SATA", 0x7 => "USB", 0xC => "SD", 0xD => "MMC", 0xE => "Sanal", _ => "" };
                        phys[num] = (media, via);
                    }
            using (var s = new Sm.ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT DiskNumber, DriveLetter FROM MSFT_Partition")))
            using (var col = s.Get())
                foreach (var o in col.Cast<ManagementBaseObject>())
                    using (o)
                    {
                        // DriveLetter may arrive as a char or as another type; a null becomes
                        // '\0', which fails IsLetter, so partitions without a letter are ignored.
                        var letter = o["DriveLetter"] is char c ? c : Convert.ToChar(o["DriveLetter"] ?? '\0');
                        if (char.IsLetter(letter) &&
                            phys.TryGetValue(Convert.ToInt32(o["DiskNumber"] ?? -1), out var mb))
                            result[char.ToUpperInvariant(letter)] = mb;
                    }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
            or InvalidCastException or FormatException or COMException) { /* medya bilinmesin */ }
        return result;
    }
}
