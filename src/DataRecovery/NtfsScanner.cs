/*
 * Lists deleted files on an NTFS volume by reading the master file table directly, without going
 * through the operating system's file API. The constructor validates the boot sector and derives
 * the geometry. Scan must run before FreeRanges, because Scan is what loads the MFT run list and
 * the cluster bitmap. Scan reads every MFT record in large batches. Each record is parsed into a
 * single reused Record object and then sorted into directories, continuation parts or deleted-file
 * candidates. Afterwards it rebuilds folder paths, applies Recycle Bin metadata and maps each
 * file's clusters into extents before reporting it to the sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>
/// NTFS ile biçimlenmiş birimlerde silinen dosyaları dosya sisteminin
/// kendi yapısından, yani ana dosya tablosundan (MFT) okur.
///
/// Silme, NTFS'te dosyanın yalnızca kayıt tablosundaki "aktif" işaretini
/// kaldırmaktan ibarettir; kaydın üzerindeki dosya adı ve boyut olduğu
/// gibi kalır. Burada önce kayıt okunur, sonra o kaydın işaret ettiği
/// kümeler yalnızca kapladıkları kadar alınır.
///
/// Çok parçalı dosyaların devam kayıtlarındaki parçalar da asıl kayda
/// bağlanarak birleştirilir.
///
/// bkz. https://learn.microsoft.com/windows/win32/devnotes/master-file-table
/// </summary>
internal sealed class NtfsScanner : FileSystemScanner
{
    private const long RootRecord = 5; // kök dizin (".")

    /// <summary>
    /// Bytes per cluster, computed as sector size times sectors per cluster.
    /// </summary>
    private readonly long _cluster;
    private readonly long _mftLcn;
    /// <summary>
    /// Size in bytes of one MFT record, decoded from the boot sector.
    /// </summary>
    private readonly int _recordSize;
    private readonly long _totalClusters;
    /// <summary>
    /// Byte length of the MFT, taken from record 0 when Scan starts.
    /// </summary>
    private long _mftSize;
    private byte[]? _bitmap;   // küme ayırma haritası ($Bitmap)
    /// <summary>
    /// Stays empty until Scan loads it, so ReadMft called before Scan only zeroes its buffer.
    /// </summary>
    private List<(long Lcn, long Length)> _mftRuns = new();

    /// <summary>
    /// Reads the geometry from the boot sector and throws InvalidDataException when any value is
    /// outside the accepted ranges.
    /// </summary>
    public NtfsScanner(IVolumeReader volume, byte[] boot) : base(volume)
    {
        int sectorSize = Le.U16(boot, 0x0B);
        // A byte above 0x80 is a negative power of two, so 0xF4 gives 1 << (256 - 244) = 4096
        // sectors per cluster.
        int sectorsPerCluster = (int)(boot[0x0D] > 0x80 ? 1 << 0x100 - boot[0x0D] : boot[0x0D]);
        _cluster = (long)sectorSize * sectorsPerCluster;
        _mftLcn = Le.I64(boot, 0x30);
        sbyte recSize = (sbyte)boot[0x40];
        // A positive value counts clusters, so 1 with 4096-byte clusters gives 4096 bytes; a
        // negative value is a power of two, so 0xF6 (-10) gives 1 << 10 = 1024 bytes.
        _recordSize = recSize > 0 ? (int)(recSize * _cluster) : 1 << -recSize;
        // Total sectors divided by sectors per cluster; the zero check prevents division by zero.
        _totalClusters = sectorsPerCluster == 0 ? 0 : Le.I64(boot, 0x28) / sectorsPerCluster;
        // Sector size must be 256 to 4096 bytes and record size 256 bytes to 64 KiB, and the MFT
        // cannot start at cluster 0.
        if (sectorSize is < 0x100 or > 0x1000 || _cluster == 0 || _recordSize is < 0x100 or > 0x10000 || _mftLcn <= 0)
        {
            throw new InvalidDataException("NTFS başlangıç kesimi bozuk.");
        }
    }

    public override string Name => "NTFS";
    public override long ClusterSize => _cluster;

    /// <summary>
    /// Her 512 baytlık kesimin son iki baytını USA listesindeki özgün
    /// değerlerle yerlerine koyar. Eşleşmiyorsa kayıt bozuk demektir, atlanır.
    /// </summary>
    private static bool Fixup(Span<byte> record)
    {
        int usaOffset = Le.U16(record, 0x04);
        int usaCount = Le.U16(record, 0x06);
        // Fails when the array is empty or extends past the record.
        if (usaCount == 0 || usaOffset + (usaCount * 2) > record.Length) return false;
        ushort check = Le.U16(record, usaOffset);
        // Entry 0 is the check value and entry i restores sector i; a 1024-byte record with
        // usaCount 3 has its bytes at 510 and 1022 checked and replaced.
        for (int i = 1; i < usaCount; i++)
        {
            int end = (i * 512) - 2;
            // Sectors that lie beyond a short record are left unchecked.
            if (end + 2 > record.Length) break;
            if (Le.U16(record, end) != check) return false;
            record[end] = record[usaOffset + (2 * i)];
            record[end + 1] = record[usaOffset + (2 * i) + 1];
        }
        return true;
    }

    /// <summary>
    /// Kayıttaki öznitelikler tek tek gezilir. <paramref name="wantData"/>
    /// <c>false</c> ise veri özniteliğine hiç bakılmaz; tarama bunu
    /// yalnızca silinmiş kayıtlar için <c>true</c> verir.
    /// </summary>
    private static bool Parse(Span<byte> span, Record r, bool wantData)
    {
        // Record is reused for every MFT entry, so it is cleared first; without this a failed
        // parse would keep the previous record's values.
        r.Reset();
        // Requires the "FILE" signature and a successful fixup; Fixup changes the span in place.
        if (span.Length < 0x30 || span[0] != 'F' || span[1] != 'I' || span[2] != 'L' || span[3] != 'E' || !Fixup(span)) return false;
        var b = (ReadOnlySpan<byte>)span;
        ushort flags = Le.U16(b, 0x16);
        r.InUse = (flags & 1) != 0;
        r.IsDirectory = (flags & 2) != 0;
        r.Sequence = Le.U16(b, 0x10);
        // The upper 16 bits hold a sequence number; a nonzero result marks this record as a
        // continuation of that base record.
        r.BaseRecord = Le.I64(b, 0x20) & 0xFFFFFFFFFFFF; // alt 48 bit kayıt numarasıdır

        // The offset of the first attribute is at 0x14, and each step adds the attribute's own
        // length.
        int attr = Le.U16(b, 0x14);
        while (attr + 16 <= b.Length)
        {
            uint type = Le.U32(b, attr);
            if (type == 0xFFFFFFFF) break;
            int length = (int)Le.U32(b, attr + 4);
            // A length below 16 or one that runs past the record ends the walk, which keeps bad
            // records from looping or reading out of bounds.
            if (length < 16 || attr + length > b.Length) break;
            ReadOnlySpan<byte> a = b.Slice(attr, length);
            bool nonResident = a[8] != 0;
            int nameLen = a[9];

            switch (type)
            {
                case 0x10 when !nonResident && length >= 24:  // $STANDARD_INFORMATION -> değiştirilme
                    {
                        int o = Le.U16(a, 20);
                        // The modification time is stored 8 bytes into the resident value.
                        if (o + 16 <= length) r.Modified = Le.I64(a, o + 8);
                        break;
                    }
                case 0x20:                                    // $ATTRIBUTE_LIST -> bu dosyanın öznitelikleri birden çok kayda yayılmış
                    r.HasAttributeList = true;
                    break;
                case 0x30 when !nonResident && length >= 24:  // $FILE_NAME
                    {
                        int o = Le.U16(a, 20);
                        if (o + 66 <= length && a[o + 64] is { } nl && o + 66 + (nl * 2) <= length)
                        {
                            // When a file has several names, the highest-ranked one wins, and a
                            // later name of equal rank does not replace an earlier one.
                            int rank = a[o + 65] switch { 1 or 3 => 3, 0 => 2, _ => 1 }; // DOS adı en az tercih edilir
                            if (rank > r.NameRank)
                            {
                                r.NameRank = rank;
                                r.Name = System.Text.Encoding.Unicode.GetString(a.Slice(o + 66, nl * 2));
                                ulong pr = Le.U64(a, o);
                                r.ParentRecord = (long)pr & 0xFFFFFFFFFFFF;
                                r.ParentSequence = (ushort)(pr >> 48);
                                // The time from the file name is used only if no standard
                                // information time has been set.
                                if (r.Modified == 0) r.Modified = Le.I64(a, o + 16);
                            }
                        }
                        break;
                    }
                // Only the first unnamed data attribute is read, so named streams and repeated
                // data attributes are ignored.
                case 0x80 when nameLen == 0 && wantData && !r.HasData: // $DATA, adsız olanı asıl veridir
                    r.HasData = true;
                    if (nonResident)
                    {
                        if (length >= 64)
                        {
                            r.DataFlags = Le.U16(a, 12);
                            // The starting VCN is nonzero when this attribute holds a later part
                            // of a fragmented file.
                            r.StartVcn = Le.I64(a, 16);
                            r.Size = Le.I64(a, 48);
                            int ro = Le.U16(a, 32);
                            // The run list begins at the offset stored at 32 in the attribute;
                            // when that offset is outside the attribute, the runs stay null.
                            r.Runs = ro < length ? DecodeRuns(a.Slice(ro)) : null;
                        }
                    }
                    else
                    {
                        int vlen = (int)Le.U32(a, 16);
                        int vo = Le.U16(a, 20);
                        if (vo + vlen <= length)
                        {
                            r.Size = vlen;
                            r.Resident = a.Slice(vo, vlen).ToArray(); // okuma arabelleği yeniden kullanılır, kopyalanır
                        }
                    }
                    break;
            }
            attr += length;
        }
        return true;
    }

    /// <summary>
    /// NTFS'in çalıştırma listesi biçimi: her çalıştırma küme sayısı ve bir
    /// önceki çalıştırmaya göre küme farkıyla tanımlanır (delta kodlama);
    /// seyrek çalıştırmalarda küme farkı yoktur, bunlar -1 ile işaretlenir.
    /// </summary>
    internal static List<(long Lcn, long Length)> DecodeRuns(ReadOnlySpan<byte> s)
    {
        var result = new List<(long, long)>();
        long lcn = 0;
        int i = 0;
        while (i < s.Length && s[i] != 0)
        {
            byte header = s[i];
            int lenBytes = header & 0x0F;
            int offBytes = header >> 4;
            // Stops on a zero length field, a field wider than 8 bytes, or bytes that run past the
            // span.
            if (lenBytes is 0 or > 8 || offBytes > 8 || i + 1 + lenBytes + offBytes > s.Length) break;
            long length = 0;
            for (int j = 0; j < lenBytes; j++) length |= (long)s[i + 1 + j] << (8 * j);
            if (offBytes == 0)
            {
                // Sparse runs do not change lcn, so the next delta still counts from the last real
                // run.
                result.Add((-1, length));
            }
            else
            {
                long offset = 0;
                for (int j = 0; j < offBytes; j++) offset |= (long)s[i + 1 + lenBytes + j] << (8 * j);
                // Sign-extends using the top bit of the last offset byte, so a one-byte offset of
                // 0xF0 becomes -16.
                if (offBytes < 8 && (s[i + lenBytes + offBytes] & 0x80) != 0) offset |= -1L << (8 * offBytes); // negatif delta
                // Each offset is relative to the previous run, so header 0x21 followed by 18 34 56
                // adds 0x5634 and covers 0x18 clusters.
                lcn += offset;
                result.Add((lcn, length));
            }
            i += 1 + lenBytes + offBytes;
        }
        return result;
    }

    /// <summary>
    /// Converts a byte position in the MFT's logical layout into physical reads over _mftRuns. With
    /// 4096-byte clusters and runs (100,8) and (500,8), position 40960 lands 8192 bytes into the
    /// second run.
    /// </summary>
    private void ReadMft(long position, Span<byte> buffer)
    {
        long vcn = 0;
        foreach (var (lcn, length) in _mftRuns)
        {
            long bytes = length * _cluster;
            long start = vcn * _cluster;
            vcn += length;
            // The VCN is advanced before this check so that start stays correct for every run.
            if (buffer.Length == 0) return;
            if (position < start + bytes)
            {
                long skip = position - start;
                int chunk = (int)Math.Min(buffer.Length, bytes - skip);
                if (lcn < 0) buffer[..chunk].Clear(); // seyrek: düz sıfır
                else Volume.Read((lcn * _cluster) + skip, buffer[..chunk]);
                buffer = buffer[chunk..];
                position += chunk;
            }
        }
        // Whatever part of the buffer lies past the last run is returned as zeros.
        buffer.Clear();
    }

    /// <summary>
    /// Verilen küme aralıklarındaki veriyi (örneğin $Bitmap içeriği)
    /// <paramref name="size"/> bayta kadar okur; seyrek aralıklar sıfır kalır.
    /// </summary>
    private byte[] ReadRuns(List<(long Lcn, long Length)> runs, long size)
    {
        // Sparse runs, and any space the runs fail to cover, stay zero in the new array.
        var result = new byte[size];
        long done = 0;
        foreach (var (lcn, length) in runs)
        {
            if (done >= size) break;
            // The int cast is within range because Scan only calls this for sizes below 2^31.
            int chunk = (int)Math.Min(length * _cluster, size - done);
            if (lcn >= 0) Volume.Read(lcn * _cluster, result.AsSpan((int)done, chunk));
            done += chunk;
        }
        return result;
    }

    public override void Scan(IScanSink sink)
    {
        CancellationToken ct = sink.Cancellation;
        var record = new byte[_recordSize];
        var parsed = new Record();

        // MFT'nin kendisi de bir dosyadır; parçalarını MFT'nin 0. kaydından öğreniriz.
        Volume.Read(_mftLcn * _cluster, record);
        // Record 0 describes the MFT itself, and without its runs no other record can be located.
        if (!Parse(record, parsed, true) || parsed.Runs is null || parsed.Size <= 0)
        {
            throw new InvalidDataException("NTFS dosya tablosu (MFT) okunamadı.");
        }
        _mftRuns = parsed.Runs;
        _mftSize = parsed.Size;

        // Kayıt 6: $Bitmap, küme ayırma haritası.
        ReadMft(6 * (long)_recordSize, record);
        // The size limit keeps the bitmap within one byte array; when it cannot be read, _bitmap
        // stays null and FreeRanges returns nothing.
        if (Parse(record, parsed, true) && parsed.Runs is not null && parsed.Size is > 0 and < 1L << 31)
            _bitmap = ReadRuns(parsed.Runs, parsed.Size);

        var directories = new Dictionary<long, DirEntry>();
        var candidates = new List<Candidate>();
        // Çok parçalı dosyaların devam kayıtlarındaki veri parçaları,
        // asıl kayıt numarasına göre toplanır.
        var continued = new Dictionary<long, List<(long VcnStart, long Size, List<(long Lcn, long Length)> Runs)>>();

        // Integer division drops any partial record at the end.
        long records = _mftSize / _recordSize;
        // Reads about 4 MiB per batch, so 1024-byte records give 4096 records per read.
        int perChunk = Math.Max(1, (4 << 20) / _recordSize);
        var chunk = new byte[perChunk * _recordSize];
        for (long base0 = 0; base0 < records; base0 += perChunk)
        {
            ct.ThrowIfCancellationRequested();
            int n = (int)Math.Min(perChunk, records - base0);
            ReadMft(base0 * _recordSize, chunk.AsSpan(0, n * _recordSize));
            for (int i = 0; i < n; i++)
            {
                long index = base0 + i;
                Span<byte> span = chunk.AsSpan(i * _recordSize, _recordSize);
                // Bit 0 of the raw flags is clear for deleted records, so data attributes are
                // decoded only for those.
                if (span[0] != 'F' || !Parse(span, parsed, (span[0x16] & 1) == 0)) continue;
                if (parsed.BaseRecord != 0)
                {
                    if (!parsed.InUse && parsed.HasData && parsed.Runs is not null)
                    {
                        if (!continued.TryGetValue(parsed.BaseRecord, out var parts))
                            continued[parsed.BaseRecord] = parts = new();
                        // The real file length is kept only for the part that starts at VCN 0;
                        // other parts store -1.
                        parts.Add((parsed.StartVcn, parsed.StartVcn == 0 ? parsed.Size : -1, parsed.Runs));
                    }
                    continue;
                }
                if (parsed.Name is null) continue;
                if (parsed.IsDirectory)
                {
                    // Directories are stored whether deleted or not, because PathOf needs live
                    // parents as well.
                    directories[index] = new DirEntry(parsed.Name, parsed.ParentRecord, parsed.ParentSequence, parsed.Sequence, parsed.InUse);
                    continue;
                }
                if (parsed.InUse || index < 16) continue; // ilk 16 kayıt sistem dosyalarına ayrılmıştır
                candidates.Add(new Candidate
                {
                    Index = index,
                    Name = parsed.Name,
                    Parent = parsed.ParentRecord,
                    ParentSequence = parsed.ParentSequence,
                    Size = parsed.StartVcn == 0 ? parsed.Size : 0, // gerçek uzunluk yalnızca ilk parçanın kaydında vardır
                    Modified = parsed.Modified,
                    DataFlags = parsed.DataFlags,
                    HasData = parsed.HasData,
                    HasAttributeList = parsed.HasAttributeList,
                    Resident = parsed.Resident,
                    Runs = parsed.StartVcn == 0 ? parsed.Runs : null,
                });
            }
            sink.Progress((base0 + n) / (double)records, $"Dosya tablosu okunuyor… ({base0 + n:N0} / {records:N0} kayıt)");
        }

        // Geri dönüşüm kutusundaki $I dosyaları, aynı adlı $R öğesinin
        // özgün yolunu ve silinme zamanını tutar.
        var binNames = new Dictionary<string, (string Original, DateTime Time)>(StringComparer.OrdinalIgnoreCase);
        foreach (Candidate c in candidates)
        {
            if (!c.Name.StartsWith("$I", StringComparison.OrdinalIgnoreCase) || c.Resident is not { } rz) continue;
            // The key is the name without its "$I" prefix, which pairs it with the "$R" entry that
            // has the same suffix.
            if (RecycleBinItem.ParseInfo(rz) is (var orig, _, var time)) binNames[c.Name[2..]] = (orig, time);
        }

        var paths = new Dictionary<long, string>();
        // Builds a folder path by walking parent references recursively and caching each result in
        // paths. The depth limit stops reference cycles; an unknown parent yields the placeholder
        // folder, which is not cached.
        string PathOf(long index, ushort sequence, int depth)
        {
            if (index == RootRecord) return "";
            if (depth > 64 || !directories.TryGetValue(index, out DirEntry d) ||
                (d.Sequence != sequence && (d.InUse || d.Sequence != sequence + 1)))
                return "(Klasörü bilinmeyenler)";
            if (paths.TryGetValue(index, out string? known)) return known;
            // A Recycle Bin "$R" folder is replaced by its recorded original path, and its parents
            // are not walked.
            string p = d.Name.StartsWith("$R", StringComparison.OrdinalIgnoreCase) && binNames.TryGetValue(d.Name[2..], out var trashed)
                ? trashed.Original // geri dönüşüm kutusundaki esas yol
                : Combine(PathOf(d.Parent, d.ParentSequence, depth + 1), CleanName(d.Name));
            paths[index] = p;
            return p;
        }

        int tick = 0;
        foreach (Candidate c in candidates)
        {
            if (++tick % 4096 == 0) ct.ThrowIfCancellationRequested();
            // "$I" info files that were parsed are not reported, since their content is already
            // attached to the matching "$R" item.
            if (c.Name.StartsWith("$I", StringComparison.OrdinalIgnoreCase) && binNames.ContainsKey(c.Name[2..])) continue;

            var found = new FoundFile
            {
                Name = CleanName(c.Name),
                Folder = PathOf(c.Parent, c.ParentSequence, 0),
                Size = c.Size,
                Modified = Le.FileTime(c.Modified),
                Source = FoundSource.Deleted,
            };
            if (c.Name.StartsWith("$R", StringComparison.OrdinalIgnoreCase) && binNames.TryGetValue(c.Name[2..], out var gone)) // geri dönüşüm kutusu öğesi: özgün ad ve klasör
            {
                found.Name = Path.GetFileName(gone.Original);
                found.Folder = Path.GetDirectoryName(gone.Original) ?? "";
                found.Deleted = gone.Time;
            }

            List<(long Lcn, long Length)>? runs = c.Runs;
            if (continued.TryGetValue(c.Index, out var parts))
            {
                // Continuation parts are joined in VCN order, after any runs of the base record.
                // Their run lists are decoded separately, so each list's first LCN is absolute.
                var joined = parts.OrderBy(p => p.VcnStart).SelectMany(p => p.Runs).ToList();
                // When the base record has no runs of its own, the length comes from the
                // continuation starting at VCN 0; if there is none it is 0, and the file is
                // skipped below.
                if (runs is null) found.Size = parts.Where(p => p.VcnStart == 0).Select(p => p.Size).FirstOrDefault();
                runs = runs is null ? joined : runs.Concat(joined).ToList();
            }

            // Data stored inside the record is complete, so it is always marked Good.
            if (c.Resident is { } small)
            {
                found.Resident = small;
                found.State = RecoverState.Good;
            }
            else if (runs is not null && found.Size > 0)
            {
                // The number of clusters is rounded up, so 10000 bytes with 4096-byte clusters
                // needs 3.
                long used = 0, covered = 0, needed = (found.Size + _cluster - 1) / _cluster;
                foreach (var (start, length) in runs)
                {
                    if (covered >= needed) break;
                    long take = Math.Min(length, needed - covered);
                    found.Extents.Add(new Extent(start < 0 ? -1 : start * _cluster, take * _cluster));
                    // Without a bitmap every cluster taken counts as used; otherwise CountUsed on
                    // the bitmap decides the count.
                    if (start >= 0) used += _bitmap is null ? take : CountUsed(_bitmap, _totalClusters, start, take);
                    covered += take;
                }
                // A file with fewer covered clusters than needed is Partial; otherwise StateOf
                // compares the used count with the non-sparse cluster total.
                found.State = covered < needed ? RecoverState.Partial : StateOf(used, runs.Where(x => x.Lcn >= 0).Sum(x => Math.Min(x.Length, needed)));
                if (covered < needed) found.Note = "eksik parça";
            }
            else if (found.Size == 0)
            {
                continue; // 0 baytlık dosyanın kurtarılacak içeriği yok
            }
            else
            {
                found.State = RecoverState.Unknown;
                found.Note = c.HasAttributeList ? "parçaları bulunamadı" : "verisi bulunamadı";
            }
            // These checks run last, so compression or encryption overrides any state set above,
            // including Good for resident data.
            if ((c.DataFlags & 0x0001) != 0) { found.State = RecoverState.Unknown; found.Note = "NTFS sıkıştırmalı, açılamayabilir"; }
            else if ((c.DataFlags & 0x4000) != 0) { found.State = RecoverState.Unknown; found.Note = "şifreli (EFS)"; }
            sink.Found(found);
        }
    }

    /// <summary>
    /// Paths use backslashes, and an empty folder (the root) gives just the name.
    /// </summary>
    private static string Combine(string folder, string name) => folder.Length == 0 ? name : folder + "\\" + name;

    /// <summary>
    /// Converts the cluster runs from FreeRuns into byte extents; this is empty until Scan has
    /// loaded the bitmap.
    /// </summary>
    public override IEnumerable<Extent> FreeRanges()
    {
        if (_bitmap is null) yield break;
        foreach (var (start, length) in FreeRuns(_bitmap, _totalClusters)) yield return new Extent(start * _cluster, length * _cluster);
    }

    /// <summary>
    /// Scratch state for one parsed record; Scan reuses a single instance for every record.
    /// </summary>
    private sealed class Record
    {
        public bool InUse, IsDirectory;
        public ushort Sequence;
        public long BaseRecord;
        public string? Name;
        public int NameRank;
        public long ParentRecord;
        public ushort ParentSequence;
        public long Modified;
        public bool HasData, HasAttributeList;
        public long Size, StartVcn;
        public ushort DataFlags;
        public byte[]? Resident;
        public List<(long Lcn, long Length)>? Runs;

        public void Reset()
        {
            InUse = IsDirectory = HasData = HasAttributeList = false;
            Sequence = 0;
            BaseRecord = ParentRecord = Modified = Size = StartVcn = 0;
            ParentSequence = DataFlags = 0; Name = null; NameRank = 0; Resident = null; Runs = null;
        }
    }

    /// <summary>
    /// Sequence and InUse are used by PathOf to check whether a stored parent reference still
    /// points to this directory.
    /// </summary>
    private sealed record DirEntry(string Name, long Parent, ushort ParentSequence, ushort Sequence, bool InUse);

    /// <summary>Tablo okunduktan sonra işlenecek silinmiş dosya adayı.</summary>
    private sealed class Candidate
    {
        /// <summary>
        /// Index is the MFT record number, which is used to look up continuation parts by their
        /// base record.
        /// </summary>
        public long Index, Parent, Size, Modified;
        public ushort ParentSequence, DataFlags;
        public bool HasData, HasAttributeList;
        public byte[]? Resident;
        public List<(long, long)>? Runs;
        public string Name = "";
    }
}
