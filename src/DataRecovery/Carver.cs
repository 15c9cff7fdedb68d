/*
 * Finds files on a raw volume by their leading bytes, without using any file system records. Scan
 * merges the requested extents into read chunks and reads each chunk in 4 MiB buffers. It passes
 * every sector start to Match, which checks format signatures and calls a per-format measuring
 * method that walks the format's own structure through the cached Source reader. Each measured
 * length becomes a FoundFile sent to the sink, and scanning resumes at the first sector after that
 * file. Names are numbered per category by a counter that lives as long as the Carver instance, so
 * repeated Scan calls keep counting.
 */
using System.IO;
using System.Text;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>
/// Diskin ham yüzeyini tarar ve dosya içeriklerini imzalarıyla tanır. Yalnız verilen aralıklar taranır;
/// her bulgunun uzunluğu biçimin kendi yapısından ölçülür.
/// </summary>
internal sealed class Carver(IVolumeReader volume)
{
    /// <summary>Dosyaların diskte hizalandığı en küçük birim.</summary>
    private const int Sector = 512;

    private readonly IVolumeReader _volume = volume;
    /// <summary>
    /// Separate 1 MiB window cache used by the measuring methods, so their random reads leave the
    /// scan buffer filled in Scan untouched.
    /// </summary>
    private readonly Source _source = new(volume);

    /// <summary>Resim biçimleri için kabul edilen en büyük boyut.</summary>
    private const long MaxImage = 100L << 20;

    /// <summary>Sonu imzayla doğrulanamayan biçimlerde aranacak en uzun mesafe.</summary>
    private const long Unconfirmed = 64L << 20;

    /// <summary>Her ad grubuna verilen sıra numarası.</summary>
    private readonly Dictionary<string, int> _counters = [];

    /// <summary>
    /// Verilen aralıkları sektör sektör tarar, bulunanları <paramref name="sink"/>'e akıtır. Birbirine yakın aralıklar
    /// tek okumada birleştirilir; bulunan dosyanın gövdesi atlanır.
    /// </summary>
    public void Scan(IReadOnlyList<Extent> ranges, IScanSink sink, double progressStart = 0, double progressEnd = 1)
    {
        var cancel = sink.Cancellation;
        var chunks = Merge(ranges);
        // Clamped to at least 1 so the progress fraction never divides by zero when every range is
        // empty.
        long total = Math.Max(1, chunks.Sum(w => w.End - w.Start));
        long done = 0;
        var buffer = new byte[4 << 20];  // 4 MiB
        var lastReport = DateTime.MinValue;
        int count = 0;

        foreach (var (chunkStart, chunkEnd, accepted) in chunks)
        {
            int next = 0;
            // Rounds the chunk start up to a sector boundary, so 1000 becomes 1024, because files
            // are only looked for at sector starts; the chunk end is also cut at the volume length
            // below.
            long pos = (chunkStart + Sector - 1) / Sector * Sector;
            long end = Math.Min(chunkEnd, _volume.Length);
            while (pos < end)
            {
                cancel.ThrowIfCancellationRequested();
                int len = (int)Math.Min((long)buffer.Length, end - pos);
                _volume.Read(pos, buffer.AsSpan(0, len));

                long skipTo = -1;
                // Stops 32 bytes before the buffer end because Match needs a full 32-byte head to
                // test signatures and header fields.
                for (int i = 0; i + 32 <= len; i += Sector)
                {
                    long at = pos + i;
                    while (next < accepted.Count && accepted[next].Offset + accepted[next].Length <= at) next++;
                    if (next >= accepted.Count || at < accepted[next].Offset) continue;  // kabul edilmeyen parça
                    // Match returns null when no signature fits or the length cannot be measured;
                    // the pattern unpacks both fields of Hit.
                    if (Match(buffer.AsSpan(i, 32), at) is not ({ } found, { } extension)) continue;

                    count++;
                    sink.Found(new FoundFile
                    {
                        Name = NextName(extension),
                        Folder = @"Derin tarama\" + FolderOf(extension),
                        Size = found,
                        State = RecoverState.Unknown,
                        Source = FoundSource.Carved,
                        Extents = [new Extent(at, found)],
                    });

                    // Rounds the end of the found file up to the next sector: a 1000-byte file at
                    // 1024 gives 2048, so scanning resumes right after its body instead of
                    // matching signatures inside it.
                    long after = (at + found + Sector - 1) / Sector * Sector;
                    if (after >= pos + len) { skipTo = after; break; }  // dosya buffer'ı geçti
                    // Setting i one sector short makes the loop's i += Sector land exactly on
                    // after; with pos 0 and after 2048, i becomes 1536 and then 2048.
                    i = (int)(after - pos) - Sector;  // for artışıyla sektör sınırına dön
                }

                // After a file that runs past the buffer, the next read starts at skipTo, capped
                // at the chunk end; skipped body bytes count as done so progress still reaches the
                // total.
                long advance = skipTo > 0 ? Math.Min(skipTo, end) - pos : len;
                done += advance;
                pos += advance;

                // Progress is reported at most about every 300 ms; the first pass always reports
                // because lastReport starts at DateTime.MinValue.
                if (DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(300))
                {
                    lastReport = DateTime.UtcNow;
                    // The fraction is mapped into the caller's progressStart to progressEnd band,
                    // so this scan can be one phase of a larger progress bar.
                    double fraction = (double)Math.Min(done, total) / total;
                    sink.Progress(progressStart + (progressEnd - progressStart) * fraction,
                        $"Derin tarama: {fraction:P0} · {Remote.Files.Bytes.Format(done)} / {Remote.Files.Bytes.Format(total)} · {count:N0} dosya bulundu");
                }
            }
        }
    }

    /// <summary>Aralarındaki boşluk bundan küçük olan aralıklar tek parçada taranır.</summary>
    private const long Gap = 1 << 20;

    /// <summary>Aralıkları sıralar ve yakın olanları tek parçada toplar; parçanın içinde yalnız kabul edilen aralıklar taranır.</summary>
    private static List<(long Start, long End, List<Extent> Accepted)> Merge(IReadOnlyList<Extent> ranges)
    {
        var chunks = new List<(long Start, long End, List<Extent> Accepted)>();
        // Empty ranges are dropped and the rest sorted by offset, which the accepted cursor in
        // Scan depends on.
        foreach (var range in ranges.Where(r => r.Length > 0).OrderBy(r => r.Offset))
        {
            long end = range.Offset + range.Length;
            // Overlapping ranges give a negative gap and are merged too; ranges [0,4096) and
            // [8192,12288) are 4096 apart, so they become one chunk 0..12288 with both accepted,
            // and the bytes between them are read but not matched.
            if (chunks.Count > 0 && range.Offset - chunks[^1].End < Gap)
            {
                var last = chunks[^1];
                last.Accepted.Add(range);
                // The tuple is replaced because a value tuple in a list cannot be changed in
                // place; Max keeps the end when a later range lies inside an earlier one.
                chunks[^1] = (last.Start, Math.Max(last.End, end), last.Accepted);
            }
            else
            {
                chunks.Add((range.Offset, end, [range]));
            }
        }
        return chunks;
    }

    /// <summary>Türün grubuna göre sıra numaralı bir ad verir.</summary>
    private string NextName(string extension)
    {
        string group = FoundFile.CategoryOf(extension) switch
        {
            FileCategory.Image => "Resim",
            FileCategory.Document => "Belge",
            FileCategory.Video => "Video",
            FileCategory.Music => "Ses",
            FileCategory.Archive => "Arsiv",
            _ => "Dosya",
        };
        // The counter is per group, not per extension, so .jpg and .png share the Resim sequence:
        // the first two images found become Resim_00001.jpg and Resim_00002.png.
        _counters[group] = _counters.GetValueOrDefault(group) + 1;
        return $"{group}_{_counters[group]:D5}{extension}";
    }

    /// <summary>Bulunanlar ağacında dosya türünün düştüğü klasör.</summary>
    private static string FolderOf(string extension) => FoundFile.CategoryOf(extension) switch
    {
        FileCategory.Image => "Resimler",
        FileCategory.Document => "Belgeler",
        FileCategory.Video => "Videolar",
        FileCategory.Music => "Müzik",
        FileCategory.Archive => "Arşivler",
        _ => "Diğer",
    };

    /// <summary>Sektör başını imzalarla karşılaştırır; tanınan biçimin gerçek uzunluğu ayrıca ölçülür.</summary>
    private Hit? Match(ReadOnlySpan<byte> head, long offset)
    {
        try
        {
            // Cases whose when guard fails fall out of the switch to the ftyp check below, as do
            // first bytes with no case.
            switch (head[0])  // ilk bayta göre ayır
            {
                case 0xFF when head[1] == 0xD8 && head[2] == 0xFF:
                    return Found(Jpeg(offset), ".jpg");
                case 0x89 when head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47 && head[4] == 13 && head[5] == 10 && head[6] == 26 && head[7] == 10:
                    return Found(Png(offset), ".png");
                case (byte)'%' when head.StartsWith("%PDF-"u8):
                    return Found(Pdf(offset), ".pdf");
                case 0x50 when head[1] == 0x4B && head[2] == 3 && head[3] == 4:
                    return Zip(offset);  // docx/xlsx/pptx da aynı kapıdan girer
                case (byte)'I' when head[1] == (byte)'D' && head[2] == (byte)'3' && head[3] is >= 2 and <= 4:  // etiketli mp3
                    return Found(Mp3(offset), ".mp3");
                case (byte)'R' when head.StartsWith("RIFF"u8):
                    return Riff(offset, head);
                case (byte)'G' when head.StartsWith("GIF87a"u8) || head.StartsWith("GIF89a"u8):
                    return Found(Gif(offset), ".gif");
                case (byte)'B' when head[1] == (byte)'M':
                    return Found(Bmp(offset, head), ".bmp");
            }
            // MP4-family files carry their signature at offset 4, after the first box size, so
            // they are checked whatever the first byte is.
            if (head[4] == (byte)'f' && head[5] == (byte)'t' && head[6] == (byte)'y' && head[7] == (byte)'p')
                return Mp4(offset, head);
        }
        catch (InvalidDataException) { }  // okuma birimin dışına taştı; bulguyu reddet
        return null;
    }

    /// <summary>Ölçülemeyen uzunluk bulgu sayılmaz.</summary>
    private static Hit? Found(long length, string extension) =>
        length > 0 ? new Hit(length, extension) : null;

    /// <summary>SOI'dan başlayıp işaretleri ve taranan veriyi izleyerek EOI'ya kadar uzunluğu ölçer.</summary>
    private long Jpeg(long start)
    {
        // Skips the two-byte SOI that Match already checked; every loop turn must then stand on a
        // 0xFF marker prefix, otherwise the data is rejected.
        long p = start + 2;
        bool scanned = false;

        while (p - start < Unconfirmed)
        {
            if (_source.Byte(p) != 0xFF) return -1;
            while (_source.Byte(p) == 0xFF) p++;
            int marker = _source.Byte(p++);

            if (marker == 0xD9) return scanned ? p - start : -1;  // EOI
            if (marker is >= 0xD0 and <= 0xD7 or 0x01) continue;  // uzunluksuz işaretler
            // 0x00 is not a marker and a second SOI means another image began, so both reject the
            // candidate.
            if (marker is 0x00 or 0xD8) return -1;

            // The segment length counts its own two bytes, so adding it moves p onto the next
            // marker prefix.
            int length = _source.U16Be(p);
            if (length < 2) return -1;
            p += length;

            // SOS'tan sonra entropi kodlu veri gelir
            if (marker == 0xDA)
            {
                scanned = true;
                while (true)
                {
                    // In entropy-coded data only a 0xFF followed by a byte other than 00, a
                    // restart marker or another 0xFF ends the scan; the loop leaves p on that 0xFF
                    // so the outer loop reads the marker.
                    p = _source.IndexOf(0xFF, p, start + Unconfirmed);
                    if (p < 0) return -1;
                    int stat = _source.Byte(p + 1);  // 00 = kaçış, D0..D7 yeniden başlatma işareti
                    if (stat != 0 && stat is < 0xD0 or > 0xD7 and not 0xFF) break;
                    // A 0xFF followed by 0xFF advances one byte so the second 0xFF is tested as a
                    // possible marker prefix.
                    p += stat == 0xFF ? 1 : 2;
                }
            }
        }
        return -1;
    }

    /// <summary>Parçaları izleyerek IEND'e kadar uzunluğu ölçer.</summary>
    private long Png(long start)
    {
        // Skips the 8-byte signature; each chunk needs a length within MaxImage and a four-letter
        // type, and the returned length includes the whole IEND chunk.
        long p = start + 8;
        while (p - start < MaxImage)
        {
            long length = _source.U32Be(p);
            if (length > MaxImage || !Letters(p + 4, 4)) return -1;
            bool last = _source.Byte(p + 4) == 'I' && _source.Byte(p + 5) == 'E' && _source.Byte(p + 6) == 'N' && _source.Byte(p + 7) == 'D';
            p += 12 + length;  // uzunluk + tür + CRC
            if (last) return p - start;
        }
        return -1;
    }

    /// <summary>Blokları ve veri alt bloklarını izleyerek sondaki 0x3B'ye kadar uzunluğu ölçer.</summary>
    private long Gif(long start)
    {
        // Skips the 6-byte header and the 7-byte logical screen descriptor; the descriptor's
        // packed field is at offset 10.
        long p = start + 13;
        int packed = _source.Byte(start + 10);
        // A set top bit means a global color table of 3 × 2^(n+1) bytes follows, n being the low
        // three bits; n = 7 gives 3 << 8 = 768 bytes.
        if ((packed & 0x80) != 0) p += 3L << ((packed & 7) + 1);

        while (p - start < MaxImage)
        {
            int block = _source.Byte(p++);
            if (block == 0x3B) return p - start;  // dosya sonu
            if (block == 0x21) p++;  // uzantı yalnız etikettir, uzunluk veri alt bloklarındadır
            else if (block == 0x2C)
            {
                // The image descriptor's packed field sits 8 bytes after the separator; its local
                // color table is sized like the global one.
                int local = _source.Byte(p + 8);
                p += 9;
                if ((local & 0x80) != 0) p += 3L << ((local & 7) + 1);
                p++;  // LZW en küçük kod boyutu
            }
            else return -1;

            // Extensions and image data both end with a chain of length-prefixed sub-blocks closed
            // by a zero byte; the MaxImage check stops a runaway chain.
            while (true)
            {
                int sub = _source.Byte(p++);
                if (sub == 0) break;  // veri alt bloklarının sonu
                p += sub;
                if (p - start > MaxImage) return -1;
            }
        }
        return -1;
    }

    /// <summary>İki baytlık sihir zayıf olduğundan başlıktaki boyutlar ve bilgi başlığı uzunluğu da denetlenir.</summary>
    private long Bmp(long start, ReadOnlySpan<byte> head)
    {
        // Header fields come from the 32-byte head: total file size at 2, a reserved field at 6
        // that must be zero, pixel data offset at 10 and info header size at 14.
        long file = Le.U32(head, 2);
        long pixels = Le.U32(head, 10);
        long info = Le.U32(head, 14);
        bool header = info is 12 or 40 or 52 or 56 or 108 or 124;
        // The pixel offset must lie inside the file and the info header size must be one of the
        // listed values; the returned length is the header's own file size, not a measured one.
        if (!(file > 54 && file < MaxImage && Le.U32(head, 6) == 0 && pixels >= 26 && pixels < file && header))
            return -1;
        return file;
    }

    /// <summary>Ardışık %%EOF işaretlerini sonuncusuna kadar izler; arada yeni bir PDF başı ya da uzun boşluk görülürse durur.</summary>
    private long Pdf(long start)
    {
        // Without a size hint the search for %%EOF is bounded by Unconfirmed.
        long cap = Unconfirmed;

        // Linearized PDF'de /L anahtarı dosyanın tam boyunu söyler
        string hint = _source.Ascii(start, (int)Math.Min(1024, _volume.Length - start));
        // Only the first 1024 bytes, fewer near the volume end, are searched for a linearization
        // dictionary.
        int marker = hint.IndexOf("/Linearized", StringComparison.Ordinal);
        int key = marker < 0 ? -1 : hint.IndexOf("/L ", marker, StringComparison.Ordinal);
        if (key >= 0)
        {
            int stop = key + 3;
            while (stop < hint.Length && char.IsAsciiDigit(hint[stop])) stop++;
            // The hint only widens the cap, adding 1 MiB of slack and staying within 500 MiB; /L
            // 80000000 gives a cap of 81048576.
            if (long.TryParse(hint.AsSpan(key + 3, stop - key - 3), out long linear) && linear > cap)
                cap = Math.Min(linear + (1L << 20), 500L << 20);
        }

        long eof = start + 5, end = -1;
        byte[] marker1 = "%%EOF"u8.ToArray();
        while (eof - start < cap)
        {
            long at = _source.IndexOf(marker1, eof, start + cap);
            // A later %%EOF belongs to the same file, as after incremental updates, unless it lies
            // more than 4 MiB past the previous end or a sector-aligned %PDF- appears between
            // them.
            if (at < 0 || end > 0 && (at - end > 4L << 20 || _source.IndexOfAligned("%PDF-"u8, end, at, Sector) >= 0)) break;
            end = at + 5;
            // A CR, LF or CRLF right after the marker is counted in the length.
            if (_source.Byte(end) == '\r') end++;
            if (_source.Byte(end) == '\n') end++;
            eof = end;
        }
        return end < 0 ? -1 : end - start;
    }

    /// <summary>ZIP'in sonunu merkezî dizinin bitiş kaydıyla bulur; kaydın gösterdiği dizin konumu başlangıçla tutmalıdır.</summary>
    /// <remarks>
    /// Yerel üyeler zinciri önce izlenir; zincir merkezî dizine varırsa bitiş kaydı oradan aranır, varmazsa
    /// zincirin ulaştığı yerden sonra sınırlı bir mesafe taranır.
    /// </remarks>
    private Hit? Zip(long start)
    {
        byte[] end = "PK\u0005\u0006"u8.ToArray();

        long p = start;
        try
        {
            // Walks local file headers of 30 fixed bytes plus name (length at 26), extra field
            // (length at 28) and compressed data (size at 18); the member and 2 GiB limits bound
            // the walk.
            for (int member = 0; member < 200_000 && p - start < 2L << 30 && _source.U32Le(p) == 0x04034B50; member++)
            {
                int flags = _source.U16Le(p + 6);
                long size = _source.U32Le(p + 18);
                long skip = size == 0 && (flags & 8) != 0 || size == 0xFFFFFFFF ? -1 : 30 + _source.U16Le(p + 26) + _source.U16Le(p + 28) + size;
                if (skip < 0) break;  // veri tanımlayıcı / ZIP64: boyut yerel başlıkta yok
                p += skip;
            }
        }
        catch (InvalidDataException) { }

        // A read past the volume end only ends the walk, leaving p at the last header reached;
        // chained means the walk stopped exactly on a central directory header.
        bool chained = p > start && p - start < 2L << 30 && p + 4 <= _source.Length && _source.U32Le(p) == 0x02014B50;
        // Without a chain, the search goes at most Unconfirmed past where the walk stopped, within
        // 2 GiB of the start.
        long limit = chained ? 2L << 30 : Math.Min(2L << 30, Math.Min(p, start + (2L << 30)) - start + Unconfirmed);
        long at = chained ? p : start + 4;
        while (at - start < limit)
        {
            long found = _source.IndexOf(end, at, start + limit);
            if (found < 0) break;
            // The end record holds the central directory size at 12 and its offset at 16, both
            // relative to the archive start.
            long size = _source.U32Le(found + 12), offset = _source.U32Le(found + 16);
            if (found - start == offset + size)  // iç içe arşivlerin bitiş kayıtları bu denetimden geçmez
                return new Hit(found + 22 + _source.U16Le(found + 20) - start, ZipKind(start + offset, size));
            at = found + 4;
        }
        return null;
    }

    /// <summary>Merkezî dizindeki yollara bakarak Office belgelerini düz ZIP'ten ayırır.</summary>
    private string ZipKind(long directory, long size)
    {
        // At most 4 MiB of the directory and 4000 entries are read.
        long p = directory, stop = directory + Math.Min(size, 4L << 20);
        for (int member = 0; member < 4000 && p + 46 < stop && _source.U32Le(p) == 0x02014B50; member++)
        {
            int name = _source.U16Le(p + 28);
            // Only the first 64 characters of each path are read, enough for the prefixes tested;
            // the first matching entry decides.
            string path = _source.Ascii(p + 46, Math.Min(name, 64));
            if (path.StartsWith("word/", StringComparison.Ordinal)) return ".docx";
            if (path.StartsWith("xl/", StringComparison.Ordinal)) return ".xlsx";
            if (path.StartsWith("ppt/", StringComparison.Ordinal)) return ".pptx";
            // Each central directory entry is 46 fixed bytes plus name, extra field (length at 30)
            // and comment (length at 32).
            p += 46 + name + _source.U16Le(p + 30) + _source.U16Le(p + 32);
        }
        return ".zip";
    }

    /// <summary>Üst düzey kutuları izler; ilk kutunun boyutu makul olmalı, hem moov hem mdat bulunmalıdır.</summary>
    private Hit? Mp4(long start, ReadOnlySpan<byte> head)
    {
        long first = Le.U32Be(head, 0);
        // The first box, taken from the head, must be 16 to 512 bytes long.
        if (first is < 16 or > 512) return null;

        long p = start;
        bool moov = false, mdat = false;
        // 68_719_476_736 is 64 GiB; the walk also stops before a box header that would pass the
        // volume end.
        while (p - start < 68_719_476_736 && p + 8 <= _source.Length)
        {
            long box = _source.U32Be(p);
            string type = _source.Ascii(p + 4, 4);
            // The first unknown type ends the walk, which is how the end of the file is found.
            if (!Mp4Boxes.Contains(type)) break;
            // Size 1 means a 64-bit size follows the type field.
            if (box == 1) box = (long)_source.U64Be(p + 8);
            // Sizes under 8 stop the walk, so p always moves forward.
            if (box < 8) break;

            moov |= type == "moov";
            mdat |= type == "mdat";
            p += box;
        }

        if (!moov || !mdat) return null;

        // The brand stored right after the ftyp type picks the extension.
        string brand = Encoding.ASCII.GetString(head.Slice(8, 4));
        string extension = brand switch
        {
            "qt  " => ".mov",
            "M4A " => ".m4a",
            _ when brand.StartsWith("3g", StringComparison.Ordinal) => ".3gp",
            _ => ".mp4",
        };
        // The last box may claim to run past the volume end, so the length is cut at the volume.
        return new Hit(Math.Min(p, _source.Length) - start, extension);
    }

    /// <summary>ID3v2 etiketini atlar, MPEG Layer III karelerini sayar; sondaki ID3v1 etiketi de eklenir.</summary>
    private long Mp3(long start)
    {
        long bodyLength = 0;
        // The ID3v2 size is four bytes of 7 bits each; 00 00 02 01 gives 2 × 128 + 1 = 257, and
        // any byte with the top bit set rejects the tag.
        for (int i = 0; i < 4; i++)
        {
            int b = _source.Byte(start + 6 + i);
            if (b >= 0x80) return -1;
            bodyLength = bodyLength << 7 | (uint)b;
        }

        long p = start + 10 + bodyLength + ((_source.Byte(start + 5) & 0x10) != 0 ? 10 : 0);  // bayrak bit 4: 10 baytlık alt bilgi
        int frames = 0;

        while (p - start < 200L << 20)
        {
            int b1 = _source.Byte(p + 1), b2 = _source.Byte(p + 2);
            if (_source.Byte(p) != 0xFF || (b1 & 0xE0) != 0xE0 || (b1 >> 1 & 3) != 1) break;  // kare eşlemesi ve Layer III

            // Version 3 is MPEG-1, 2 is MPEG-2 and 0 is MPEG-2.5; version 1, bitrate index 15 and
            // sampling index 3 are reserved, and index 0 has no fixed frame length.
            int version = b1 >> 3 & 3;
            int rate = b2 >> 4;
            int sampling = b2 >> 2 & 3;
            if (version == 1 || rate is 0 or 15 || sampling == 3) break;

            int[] rates = version == 3 ? [44100, 48000, 32000] : version == 2 ? [22050, 24000, 16000] : [11025, 12000, 8000];
            int kbps = (version == 3 ? Mpeg1Rates : Mpeg2Rates)[rate] * 1000;
            // Frame length is 144 (72 for MPEG-2 and 2.5) × bitrate / sample rate plus the padding
            // bit: MPEG-1 at 128 kbps and 44100 Hz gives 144 × 128000 / 44100 = 417 bytes.
            int stride = (version == 3 ? 144 : 72) * kbps / rates[sampling] + (b2 >> 1 & 1);
            if (stride < 24) break;

            p += stride;
            frames++;
        }
        // Fewer than 10 consecutive frames are taken as a chance match and rejected.
        if (frames < 10) return -1;

        // sondaki 128 baytlık ID3v1 etiketi
        if (_source.Byte(p) == 'T' && _source.Byte(p + 1) == 'A' && _source.Byte(p + 2) == 'G') p += 128;
        return p - start;
    }

    /// <summary>RIFF başlığındaki boyutu, form türü bilinen ve birime sığan dosyalarda kabul eder.</summary>
    private Hit? Riff(long start, ReadOnlySpan<byte> head)
    {
        // The size field excludes the 8-byte RIFF ID and size field, so they are added back.
        long length = Le.U32(head, 4) + 8;
        string form = Encoding.ASCII.GetString(head.Slice(8, 4));
        string? extension = form switch { "WAVE" => ".wav", "AVI " => ".avi", "WEBP" => ".webp", _ => null };

        // Accepted only for the three listed form types, at least 44 bytes long and lying wholly
        // within the volume.
        return extension is not null && length >= 44 && start + length <= _source.Length ? new Hit(length, extension) : null;
    }

    /// <summary>Verilen baytların hepsi Latin harfi mi.</summary>
    private bool Letters(long p, int count)
    {
        for (int i = 0; i < count; i++)
        {
            int c = _source.Byte(p + i);
            // A read past the volume throws, which ends the measurement in Match's catch.
            if (c is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z'))) return false;
        }
        return true;
    }

    /// <summary>
    /// Top-level box types accepted by Mp4; the walk ends at the first type not listed.
    /// </summary>
    private static readonly HashSet<string> Mp4Boxes =
        ["ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "pdin", "moof", "mfra", "meta", "styp", "sidx", "pnot", "junk", "prfl", "PICT"];

    /// <summary>
    /// Bitrates in kbps, indexed by the header's 4-bit bitrate field; indexes 0 and 15 are rejected
    /// before lookup.
    /// </summary>
    private static readonly int[] Mpeg1Rates = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mpeg2Rates = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];

    /// <summary>Tanınan bir dosyanın uzunluğu ve uzantısı.</summary>
    private readonly record struct Hit(long Length, string Extension);

    /// <summary>Birimi 1 MiB'lık pencerelerle okuyan bayt kaynağı; birim dışına okuma <see cref="InvalidDataException"/> atar.</summary>
    private sealed class Source(IVolumeReader volume)
    {
        /// <summary>
        /// Windows start on a sector boundary and cover 1 MiB from there.
        /// </summary>
        private const int Block = 1 << 20;

        private readonly byte[] _buffer = new byte[Block];
        /// <summary>
        /// -1 marks an empty window, forcing the first Ensure to read.
        /// </summary>
        private long _start = -1;

        public long Length => volume.Length;

        private void Ensure(long p)
        {
            if (_start >= 0 && p >= _start && p < _start + Block) return;
            // The window starts at p's sector, so p is at most 511 bytes into it and the rest of
            // the window lies ahead.
            _start = p / Sector * Sector;
            volume.Read(_start, _buffer);
        }

        public int Byte(long p)
        {
            // Out-of-range reads throw InvalidDataException, which Match and Zip catch to reject a
            // candidate or end a walk.
            if (p < 0 || p >= Length) throw new InvalidDataException();
            Ensure(p);
            return _buffer[p - _start];
        }

        public int U16Be(long p) => Byte(p) << 8 | Byte(p + 1);

        /// <summary>
        /// Kept as long so values of 2^31 and above stay positive.
        /// </summary>
        public long U32Be(long p) => (long)U16Be(p) << 16 | (uint)U16Be(p + 2);

        /// <summary>
        /// Built in long and reinterpreted as ulong, so a size with the top bit set comes out as a
        /// large unsigned value.
        /// </summary>
        public ulong U64Be(long p) => (ulong)(U32Be(p) << 32 | U32Be(p + 4));

        public int U16Le(long p) => Byte(p) | Byte(p + 1) << 8;

        public long U32Le(long p) => (uint)U16Le(p) | (long)U16Le(p + 2) << 16;

        public string Ascii(long p, int count)
        {
            var chars = new char[count];
            for (int i = 0; i < count; i++) chars[i] = (char)Byte(p + i);
            return new string(chars);
        }

        public long IndexOf(byte value, long from, long to)
        {
            // The end is exclusive and cut at the volume length; the search runs window by window
            // and returns an absolute position or -1.
            to = Math.Min(to, Length);
            long p = from;
            while (p < to)
            {
                Ensure(p);
                int offset = (int)(p - _start);
                int count = (int)Math.Min((long)(Block - offset), to - p);
                int hit = _buffer.AsSpan(offset, count).IndexOf(value);
                if (hit >= 0) return p + hit;
                p += count;
            }
            return -1;
        }

        public long IndexOf(ReadOnlySpan<byte> pattern, long from, long to)
        {
            to = Math.Min(to, Length);
            long p = from;
            while (p < to)
            {
                Ensure(p);
                if (Block - (p - _start) < pattern.Length) { _start = -1; Ensure(p); }  // desen pencerenin sonuna taşıyor
                int offset = (int)(p - _start);
                int count = (int)Math.Min((long)(Block - offset), to - p);
                int hit = _buffer.AsSpan(offset, count).IndexOf(pattern);
                if (hit >= 0) return p + hit;
                // Steps back by the pattern length minus one so a match straddling two windows is
                // found in the next round; Max keeps p moving when count is short.
                p += Math.Max(1, count - pattern.Length + 1);
            }
            return -1;
        }

        public long IndexOfAligned(ReadOnlySpan<byte> pattern, long from, long to, int alignment)
        {
            // Only multiples of alignment at or after from are tested, and the whole pattern must
            // fit before to.
            for (long p = (from + alignment - 1) / alignment * alignment; p + pattern.Length <= Math.Min(to, Length); p += alignment)
            {
                bool match = true;
                for (int i = 0; i < pattern.Length & match; i++)
                    match = Byte(p + i) == pattern[i];
                if (match) return p;
            }
            return -1;
        }
    }
}
