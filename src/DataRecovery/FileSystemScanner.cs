/*
 * Provides the shared base for volume scanners and picks one by the 8-byte OEM name in the boot
 * sector, falling back to the FAT boot-sector checks for any other name. It also supplies helpers
 * for subclasses: mapping used and total cluster counts to a RecoverState, finding free runs and
 * counting set bits in an allocation bitmap, and replacing characters that are not allowed in file
 * names. The bitmap helpers treat bit i as bit i & 7 of byte i >> 3 and scan whole 64-bit words
 * where they can.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>
/// NTFS ve FAT/exFAT okuyucuları arasındaki ortak taban. Boot sektörü dosya
/// sisteminin kendi kimliğidir; $Bitmap / FAT da serbest alanı bildirir.
/// </summary>
internal abstract class FileSystemScanner(IVolumeReader volume)
{
    protected IVolumeReader Volume { get; } = volume;

    public abstract string Name { get; }
    public abstract long ClusterSize { get; }

    /// <summary>Birimi tarar, bulunanları <paramref name="sink"/>'e verir.</summary>
    public abstract void Scan(IScanSink sink);

    /// <summary>Birimdeki boş (ayrılmamış) alanlar.</summary>
    public abstract IEnumerable<Extent> FreeRanges();

    /// <summary>
    /// Returns null when neither OEM name matches and the FAT checks reject the sector.
    /// </summary>
    public static FileSystemScanner? Detect(IVolumeReader volume)
    {
        var boot = new byte[512];
        volume.Read(0, boot);
        string oem = Encoding.ASCII.GetString(boot, 3, 8);
        if (oem == "NTFS    ") return new NtfsScanner(volume, boot);
        if (oem == "EXFAT   ") return new ExFatScanner(volume, boot);
        return FatScanner.TryCreate(volume, boot);
    }

    /// <summary>
    /// An empty range or no touched clusters counts as Good, all clusters touched as Overwritten,
    /// and 1 of 2 as Partial.
    /// </summary>
    protected static RecoverState StateOf(long used, long total)
        => total == 0 ? RecoverState.Good
         : used == 0 ? RecoverState.Good
         : used >= total ? RecoverState.Overwritten
         : RecoverState.Partial;

    /// <summary>
    /// Bitmap'teki boş (0) bit dizileri; bitler 64 bitlik sözcükler hâlinde
    /// hızlıca geçilir.
    /// </summary>
    protected static IEnumerable<(long Start, long Length)> FreeRuns(byte[] bitmap, long count)
    {
        // Bits past the end of the array are never read, even when count is larger.
        long valid = Math.Min(count, bitmap.Length * 8L);
        for (long i = 0; i < valid;)
        {
            // Each run starts at the next clear bit and ends at the next set bit or the limit.
            long found = NextBit(bitmap, i, valid, false);
            if (found >= valid) break;
            long stop = NextBit(bitmap, found, valid, true);
            yield return (found, stop - found);
            i = stop;
        }
    }

    private static long NextBit(byte[] bitmap, long from, long to, bool set)
    {
        // Trailing bytes that do not fill a word are left out of the word view; the word loop only
        // reads words wholly below to, which is at most bitmap.Length * 8.
        var words = MemoryMarshal.Cast<byte, ulong>(bitmap.AsSpan(0, bitmap.Length & ~7));
        long i = from;
        // Steps bit by bit up to a 64-bit boundary so the word loop can index whole words.
        while (i < to && (i & 63) != 0)
        {
            if (Bit(bitmap, i) == set) return i;
            i++;
        }
        while (i + 64 <= to)
        {
            ulong w = words[(int)(i >> 6)];
            // Inverting lets a clear-bit search use the same trailing-zero count; word bit k
            // matches bitmap bit i + k under little-endian byte order.
            if (!set) w = ~w;
            if (w != 0) return i + BitOperations.TrailingZeroCount(w);
            i += 64;
        }
        while (i < to)
        {
            if (Bit(bitmap, i) == set) return i;
            i++;
        }
        // Returning to means no matching bit; FreeRuns treats it as the end of the range.
        return to;
    }

    /// <summary>
    /// Counts set bits in first to first + count, also counting clusters outside the bitmap or
    /// beyond limit; e.g. first = 98 and count = 5 with 100 valid bits count bits 98 and 99 plus 3
    /// outside.
    /// </summary>
    protected static long CountUsed(byte[] bitmap, long limit, long first, long count)
    {
        long end = first + count;
        long maxBits = Math.Min(limit, bitmap.Length * 8L);
        // Bitmap dışında kalan kümeler dolu sayılır.
        long outside = 0;
        // A negative start adds its part below 0, e.g. first = -2 and count = 5 add 2 and then
        // count bits 0 to 2.
        if (first < 0) { outside += Math.Min(end, 0) - first; first = 0; }
        if (end > maxBits) { outside += end - Math.Max(first, maxBits); end = maxBits; }
        if (first >= end) return outside;

        var words = MemoryMarshal.Cast<byte, ulong>(bitmap.AsSpan(0, bitmap.Length & ~7));
        long n = first, used = 0;
        while (n < end && (n & 63) != 0) { if (Bit(bitmap, n)) used++; n++; }
        while (n + 64 <= end) { used += BitOperations.PopCount(words[(int)(n >> 6)]); n += 64; }
        while (n < end) { if (Bit(bitmap, n)) used++; n++; }
        return used + outside;
    }

    private static bool Bit(byte[] bitmap, long bit)
        => (bitmap[bit >> 3] & (1 << (int)(bit & 7))) != 0;

    /// <summary>Dosya adındaki geçersiz karakterler '_' ile değiştirilir.</summary>
    protected static string CleanName(string name)
    {
        // Control characters and characters not allowed in Windows file names become '_';
        // surrounding white space is then trimmed, so an all-space name comes back empty.
        var sb = new StringBuilder(name.Length);
        foreach (char ch in name)
            sb.Append(ch < ' ' || "<>:\"/\\|?*".Contains(ch) ? '_' : ch);
        return sb.ToString().Trim();
    }
}
