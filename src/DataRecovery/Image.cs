/*
 * Provides two IVolumeReader sources for the recovery code: RawVolume reads a whole drive letter
 * through a device handle, and ImageVolume reads a disk image file or a byte window within it.
 * Both expose Length and a Read(offset, buffer) that first zeroes the buffer and then fills only
 * the part inside Length, so callers get zeros past the end instead of an error. RawVolume widens
 * unaligned requests to 4096-byte boundaries through a pooled buffer and turns unreadable sectors
 * into zeros. Le holds the little- and big-endian field readers and the FILETIME and FAT timestamp
 * converters, used for example by RecycleBinItem.ParseInfo.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>Ham bölüm (\\.\C:) — 4 KiB hizalı okumalar</summary>
public sealed class RawVolume : IVolumeReader
{
    /// <summary>
    /// Every raw read starts on a multiple of this size and covers whole multiples of it; it is
    /// also the block zeroed and skipped when a read fails.
    /// </summary>
    private const int Align = 4096; // fiziksel sektörlü (4Kn) disklerde de güvenli olan tavan
    private readonly SafeFileHandle _handle;

    public long Length { get; }

    /// <summary>
    /// Only the first character of letter is used, upper-cased into a device path; on any failure
    /// no handle is kept and a Win32Exception carries the system error code.
    /// </summary>
    public RawVolume(string letter)
    {
        if (letter.Length < 1 || !char.IsAsciiLetter(letter[0])) throw new ArgumentException("Geçersiz sürücü.", nameof(letter));
        _handle = CreateFile($@"\\.\{char.ToUpperInvariant(letter[0])}:", 0x8000_0000, 3, nint.Zero, 3, 0, nint.Zero);
        if (_handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Disk açılamadı");
        // The control query writes its result into the 8-byte size, which becomes Length; the
        // error code is captured before Dispose so closing the handle cannot overwrite it.
        if (!DeviceIoControl(_handle, 0x0007_405C, nint.Zero, 0, out var size, 8, out _, nint.Zero))
        {
            var error = Marshal.GetLastWin32Error();
            _handle.Dispose();
            throw new Win32Exception(error, "Diskin boyutu okunamadı");
        }
        Length = size;
    }

    /// <summary>
    /// Clamps the request to Length, so a read that crosses the end fills only the leading part,
    /// and a read at or beyond the end or at a negative offset leaves buffer all zeros.
    /// </summary>
    public void Read(long offset, Span<byte> buffer)
    {
        buffer.Clear();
        var end = Math.Min(offset + buffer.Length, Length);
        if (offset < 0 || offset >= end) return;
        // start rounds offset down and span rounds end up to the 4096 grid; for example offset
        // 5000 with a 3000-byte buffer gives end 8000, start 4096 and span 8192, so 4096 bytes are
        // read at 4096 and the 3000 bytes from index 904 are copied out.
        var start = offset / Align * Align;
        var span = (end + Align - 1) / Align * Align;
        if (start == offset && (end - offset) % Align == 0)
        {
            // Zaten hizalı: doğrudan, ara tampon olmadan
            ReadExact(offset, buffer[..(int)(end - offset)]);
            return;
        }
        // The pool may return a larger array, so only its first span - start bytes are read and
        // used.
        var rented = ArrayPool<byte>.Shared.Rent((int)(span - start));
        try
        {
            ReadExact(start, ((Span<byte>)rented).Slice(0, (int)(span - start)));
            ((Span<byte>)rented).Slice((int)(offset - start), (int)(end - offset)).CopyTo(buffer);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Loops because one read may return fewer bytes than asked; a zero or negative count stops the
    /// loop with the rest of target left as it was.
    /// </summary>
    private void ReadExact(long offset, Span<byte> target)
    {
        while (target.Length > 0)
        {
            int n;
            try
            {
                n = RandomAccess.Read(_handle, target, offset);
            }
            catch (IOException)
            {
                // Bozuk sektör: 4 KiB'lık alanı sıfırla ve atla
                var skip = Math.Min(target.Length, Align);
                // Skipping a fixed block keeps offset on the 4096 grid when offset and the target
                // length started on it, so the next attempt reads the following aligned block.
                target[..skip].Clear();
                target = target[skip..];
                offset += skip;
                continue;
            }
            if (n <= 0) break;
            target = target[n..];
            offset += n;
        }
    }

    public void Dispose() => _handle.Dispose();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize, out long output, int outputSize, out int returned, nint overlapped);
}

/// <summary>Disk görüntüsü dosyası veya bunun bir aralığı</summary>
public sealed class ImageVolume : IVolumeReader
{
    private readonly FileStream _file;
    /// <summary>
    /// File position that maps to offset 0 of this volume.
    /// </summary>
    private long _start;

    /// <summary>
    /// A negative length makes the volume run from start to the current end of the file; the 1-byte
    /// FileStream buffer fits reads that go through RandomAccess with explicit positions.
    /// </summary>
    public ImageVolume(string path, long start = 0, long length = -1)
    {
        _start = start;
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.RandomAccess);
        Length = length >= 0 ? length : new FileInfo(path).Length - _start;
    }

    public long Length { get; }

    public void Read(long offset, Span<byte> buffer)
    {
        buffer.Clear();
        // len limits the read to the bytes left before Length; only one RandomAccess.Read is
        // issued, so a short read leaves the tail of buffer zero.
        var len = Math.Min(buffer.Length, Length - offset);
        if (offset < 0 || len <= 0) return;
        RandomAccess.Read(_file.SafeFileHandle, buffer[..(int)len], _start + offset);
    }

    public void Dispose() => _file.Dispose();
}

/// <summary>Ayrıştırıcıların ortak küçük okuyucuları (little- ve big-endian)</summary>
internal static class Le
{
    public static ushort U16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);
    public static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
    public static long I64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt64LittleEndian(b[at..]);
    public static ulong U64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b[at..]);
    public static ushort U16Be(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16BigEndian(b[at..]);
    public static uint U32Be(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b[at..]);
    public static ulong U64Be(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt64BigEndian(b[at..]);

    /// <summary>Windows FILETIME → yerel zaman (sıfır veya ayrıştırılamayan değerlerde null)</summary>
    public static DateTime? FileTime(long value)
    {
        // Values at or below zero and values beyond the largest DateTime give null instead of an
        // exception.
        if (value <= 0 || value > DateTime.MaxValue.ToFileTimeUtc()) return null;
        try { return DateTime.FromFileTimeUtc(value).ToLocalTime(); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>FAT dosya zamanı → yerel zaman (geçersiz değer null)</summary>
    public static DateTime? Dos(ushort date, ushort time)
    {
        // FAT packs the date as 7 bits of years since 1980, 4 bits of month and 5 of day, and the
        // time as 5 bits of hour, 6 of minute and 5 of two-second units, so a stored 29 gives 58
        // seconds.
        var year = 1980 + (date >> 9);
        var month = (date >> 5) & 0xF;
        var day = date & 0x1F;
        var hour = time >> 11;
        var minute = (time >> 5) & 0x3F;
        var second = (time & 0x1F) * 2;
        // Impossible values such as month 0 or day 31 in a 30-day month give null; DaysInMonth
        // comes last so it only sees a month already known to lie in 1 to 12.
        if (month is < 1 or > 12 || day is < 1 or > 31 || hour > 23 || minute > 59 || second > 59 || day > DateTime.DaysInMonth(year, month)) return null;
        return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
    }
}
