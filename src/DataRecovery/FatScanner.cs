/*
 * Recovers deleted entries from a FAT12, FAT16 or FAT32 volume. TryCreate checks the boot sector,
 * and the constructor derives the layout offsets from it. Scan loads the first FAT into _fat,
 * walks the directory tree breadth-first from the root, and reports deleted files with a nonzero
 * size to the sink. Live folders are read by following their FAT chain; deleted folders are read
 * as contiguous clusters because their chain is gone. A deleted file is assumed to fill
 * consecutive clusters from its first one, and its state depends on how many of those the FAT now
 * marks as allocated.
 */
using System.Text;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>
/// FAT12 / FAT16 / FAT32. Kökten başlayarak tüm klasörler dolaşılır. Silinmiş
/// (0xE5) kayıtların verisinin ilk kümeden başlayıp ardışık olduğu varsayılır.
/// Bu kümelerin FAT'te hâlâ boş olup olmadığına bakılarak durumları belirlenir.
/// </summary>
internal sealed class FatScanner : FileSystemScanner
{
    private readonly int _bytesPerSector;
    /// <summary>
    /// Bytes per cluster, not a cluster number.
    /// </summary>
    private readonly long _cluster;
    private readonly int _type;                // 12/16/32
    /// <summary>
    /// Byte offset of the first FAT copy and byte size of one copy.
    /// </summary>
    private readonly long _fatOffset, _fatBytes;
    /// <summary>
    /// Start of the fixed root directory area after all FAT copies; on FAT32 there are no root
    /// entries, so this equals _dataOffset.
    /// </summary>
    private readonly long _rootOffset;
    private readonly int _rootEntries;
    private readonly long _dataOffset;
    /// <summary>
    /// Number of data clusters; valid cluster numbers run from 2 to _clusterCount + 1.
    /// </summary>
    private readonly long _clusterCount;
    /// <summary>
    /// Starting cluster of the FAT32 root directory, 0 on FAT12/16.
    /// </summary>
    private readonly uint _rootCluster;
    /// <summary>
    /// Copy of the first FAT, empty until Scan reads it; FreeRanges yields nothing before then.
    /// </summary>
    private byte[] _fat = [];

    private FatScanner(IVolumeReader volume, byte[] boot) : base(volume)
    {
        _bytesPerSector = Le.U16(boot, 11);
        int sectorsPerCluster = boot[13];
        int reserved = Le.U16(boot, 14);
        int fats = boot[16];
        _rootEntries = Le.U16(boot, 17);
        // Uses the 16-bit field when it is nonzero and falls back to the 32-bit field otherwise;
        // the next line does the same for sectors per FAT.
        long total = Le.U16(boot, 19) > 0 ? Le.U16(boot, 19) : Le.U32(boot, 32);
        long fatSectors = Le.U16(boot, 22) > 0 ? Le.U16(boot, 22) : Le.U32(boot, 36);
        // Root size rounded up to whole sectors, e.g. 224 entries of 32 bytes on 512-byte sectors
        // give (7168 + 511) / 512 = 14.
        long rootSectors = (_rootEntries * 32L + _bytesPerSector - 1) / _bytesPerSector;
        _cluster = (long)_bytesPerSector * sectorsPerCluster;
        _fatOffset = reserved * (long)_bytesPerSector;
        _fatBytes = fatSectors * _bytesPerSector;
        _rootOffset = _fatOffset + fats * _fatBytes;
        _dataOffset = _rootOffset + rootSectors * _bytesPerSector;
        // Counts only the data area, so the type chosen below depends on this cluster count alone.
        _clusterCount = (total - reserved - fats * fatSectors - rootSectors) / sectorsPerCluster;

        // Tür kuralı Microsoft'un kendi kuralı: küme sayısına göre.
        _type = _clusterCount < 4085 ? 12 : _clusterCount < 65525 ? 16 : 32;
        // Offset 44 holds the root cluster only in the FAT32 boot record, so it is read only for
        // that type.
        _rootCluster = (uint)(_type == 32 ? Le.U32(boot, 44) : 0);
    }

    /// <summary>
    /// Rejects a sector that lacks the 0x55AA signature or has an unsupported sector size, a
    /// sectors-per-cluster value that is zero or not a power of two, zero reserved sectors, a FAT
    /// count other than 1 or 2, or a zero FAT size. These checks keep the constructor's divisions
    /// nonzero.
    /// </summary>
    public static FatScanner? TryCreate(IVolumeReader volume, byte[] boot)
    {
        int bytesPerSector = Le.U16(boot, 11);
        int sectorsPerCluster = boot[13];
        if (boot[510] != 0x55 || boot[511] != 0xAA
            || bytesPerSector is not (512 or 1024 or 2048 or 4096)
            || sectorsPerCluster == 0 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0
            || Le.U16(boot, 14) == 0 || boot[16] is not (1 or 2)
            || (Le.U16(boot, 22) == 0 && Le.U32(boot, 36) == 0))
            return null;

        var s = new FatScanner(volume, boot);
        // A cluster count of zero or less means the boot sector sizes do not fit together, so the
        // sector is not treated as FAT.
        return s._clusterCount <= 0 ? null : s;
    }

    public override string Name => "FAT" + _type;
    public override long ClusterSize => _cluster;

    /// <summary>
    /// Data clusters are numbered from 2, so cluster 2 starts at _dataOffset and cluster 5 at
    /// _dataOffset + 3 * _cluster.
    /// </summary>
    private long ClusterOffset(long cluster) => _dataOffset + (cluster - 2) * _cluster;
    private bool ValidCluster(long cluster) => cluster is >= 2 && cluster < _clusterCount + 2;

    /// <summary>Sonraki küme; küme boşsa 0 döner.</summary>
    private uint Next(long cluster)
    {
        switch (_type)
        {
            case 12:
                // FAT12 packs two 12-bit entries into three bytes: entry 4 starts at byte 6 and
                // takes the low 12 bits of the word there, while entry 5 starts at byte 7 and
                // takes its high 12 bits.
                long at = cluster + cluster / 2;
                // Entries beyond the loaded FAT read as end-of-chain rather than free, so such
                // clusters count as used and chains stop there.
                if (at + 1 >= _fat.Length) return 0xFFFu;
                int v = _fat[at] | _fat[at + 1] << 8;
                return (cluster & 1) == 0 ? (uint)(v & 0xFFF) : (uint)(v >> 4);
            case 16:
                // FAT16 entries are plain 16-bit words at byte cluster * 2.
                return cluster * 2 + 1 >= _fat.Length ? 0xFFFFu : Le.U16(_fat, (int)(cluster * 2));
            default:
                // FAT32 kelimenin en üst 4 bitini ayırır.
                return cluster * 4 + 3 >= _fat.Length ? 0x0FFFFFFFu : Le.U32(_fat, (int)(cluster * 4)) & 0x0FFFFFFFu;
        }
    }

    /// <summary>
    /// A FAT entry of 0 marks a free cluster; any other value counts as allocated.
    /// </summary>
    private bool Used(long cluster) => Next(cluster) != 0;

    /// <summary>
    /// True for end-of-chain markers of the active width and for 0 or 1, which cannot name a next
    /// cluster; on FAT16, for example, 0xFFF8 and above end the chain.
    /// </summary>
    private bool IsEnd(uint next) => _type switch
    {
        12 => next >= 0xFF8,
        16 => next >= 0xFFF8,
        _ => next >= 0x0FFFFFF8,
    } || next < 2;

    /// <summary>
    /// Follows the FAT from first and reads the clusters in chain order into one buffer. The seen
    /// set stops a looping chain, and the 4096-cluster cap bounds the buffer. An invalid first
    /// cluster yields an empty array.
    /// </summary>
    private byte[] ReadChain(long first)
    {
        var list = new List<long>();
        var seen = new HashSet<long>();
        long c = first;
        while (ValidCluster(c) && seen.Add(c) && list.Count < 4096)
        {
            list.Add(c);
            uint next = Next(c);
            if (IsEnd(next)) break;
            c = next;
        }

        var bytes = new byte[list.Count * _cluster];
        // Each cluster is read from its own data-area offset, so the chain need not be contiguous
        // on disk.
        for (int i = 0; i < list.Count; i++)
            Volume.Read(ClusterOffset(list[i]), bytes.AsSpan((int)(i * _cluster), (int)_cluster));
        return bytes;
    }

    /// <summary>
    /// Zinciri bulunamayan silinmiş klasör, ilk kümesinden başlayarak ardışık
    /// kümelerden düz dosya gibi okunur; dolu bir kümede ya da kayıtların bittiği
    /// kümede durulur.
    /// </summary>
    private byte[] ReadDeletedDirectory(long first)
    {
        var chunks = new List<byte[]>();
        for (long c = first; ValidCluster(c) && chunks.Count < 64; c++)
        {
            // The first cluster is read even if it is now allocated, since the entry points there;
            // a later allocated cluster is taken to belong to another file and ends the read.
            if (c != first && Used(c)) break;
            var chunk = new byte[_cluster];
            Volume.Read(ClusterOffset(c), chunk);
            chunks.Add(chunk);
            bool last = false;
            // An entry starting with 0 marks the end of a directory, so this cluster is the last
            // one holding entries.
            for (int i = 0; i < chunk.Length; i += 32) if (chunk[i] == 0) last = true;
            if (last) break;
        }
        return chunks.SelectMany(p => p).ToArray();
    }

    public override void Scan(IScanSink sink)
    {
        var cancel = sink.Cancellation;
        sink.Progress(0, "Dosya tablosu (FAT) okunuyor…");
        // Only the first FAT copy is loaded, capped at 1 GiB so the array length fits in an int.
        _fat = new byte[Math.Min(_fatBytes, 1L << 30)];
        Volume.Read(_fatOffset, _fat);

        // Each item carries a directory's raw bytes, its path, and whether it lies inside a
        // deleted folder.
        var queue = new Queue<(byte[] dir, string folder, bool dead)>();
        // Start clusters of folders already queued, so a folder reached twice or through a cycle
        // in corrupted entries is scanned once.
        var done = new HashSet<long>();
        // Kök FAT32'de bir zincirden oluşur; FAT12/16'da (sabit alan) bitişiğinde.
        if (_type == 32)
        {
            done.Add(_rootCluster);
            queue.Enqueue((ReadChain(_rootCluster), "", false));
        }
        else
        {
            // The FAT12/16 root is a fixed area of _rootEntries 32-byte entries right after the
            // FATs.
            var sector = new byte[_rootEntries * 32];
            Volume.Read(_rootOffset, sector);
            queue.Enqueue((sector, "", false));
        }

        int visited = 0;
        while (queue.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            var (dir, folder, dead) = queue.Dequeue();
            sink.Progress(Math.Min(0.95, visited++ / (double)(visited + queue.Count + 1)), $"Klasörler taranıyor… ({visited:N0})");

            var lfn = new List<string>();
            // -1 means no fragment seen yet, since a checksum byte is always 0 to 255.
            int lfnChecksum = -1;

            for (int o = 0; o + 32 <= dir.Length; o += 32)
            {
                var e = dir.AsSpan(o, 32);
                if (e[0] == 0) break;                       // buradan sonrası yok
                byte attr = e[11];

                if (attr == 0x0F)                           // uzun ad parçası
                {
                    // Each fragment holds 13 UTF-16 characters spread over fields at offsets 1, 14
                    // and 28, 26 bytes in all.
                    var chars = new byte[26];
                    e.Slice(1, 10).CopyTo(chars);
                    e.Slice(14, 12).CopyTo(chars.AsSpan(10));
                    e.Slice(28, 4).CopyTo(chars.AsSpan(22));
                    string part = Encoding.Unicode.GetString(chars);
                    int end = part.IndexOf('\0');
                    // A different checksum byte means the fragment belongs to another entry, so
                    // earlier fragments are dropped.
                    if (lfnChecksum != e[13]) lfn.Clear();
                    lfnChecksum = e[13];
                    // Fragments are stored last part first before their short entry, so inserting
                    // at the front rebuilds the name in order.
                    lfn.Insert(0, end < 0 ? part : part[..end]);
                    continue;
                }

                // Uzun ad yalnızca parçaların denetim toplamı kısa adla uyuşuyorsa kullanılır.
                string fullName = lfn.Count > 0 && ChecksumMatches(e, lfnChecksum, e[0] == 0xE5)
                    ? string.Concat(lfn).Replace("\uFFFF", "") : "";
                // Fragments apply only to the entry right after them.
                lfn.Clear(); lfnChecksum = -1;

                if (e[0] == '.' || (attr & 0x08) != 0) continue;  // . / .. / birim

                // FAT32 keeps the high 16 bits of the first cluster at offset 20, e.g. high 0x0001
                // and low 0x0002 give cluster 0x10002; FAT12/16 use only the low word.
                long cluster = (_type == 32 ? (long)Le.U16(e, 20) << 16 : 0) | Le.U16(e, 26);
                string fallback = ShortName(e);
                // The long name is used only when its checksum matched; otherwise the 8.3 name is
                // used.
                string name = CleanName(fullName.Length > 0 ? fullName : fallback);
                if (name.Length == 0) continue;

                bool deletedHere = e[0] == 0xE5 || dead;    // klasör silinmişse içindekiler de öyle
                string path = Combine(folder, name);

                if ((attr & 0x10) != 0)                      // klasör
                {
                    if (!ValidCluster(cluster) || !done.Add(cluster)) continue;
                    // A deleted folder's chain is gone from the FAT, so it is read as contiguous
                    // clusters instead.
                    queue.Enqueue((deletedHere ? ReadDeletedDirectory(cluster) : ReadChain(cluster), path, deletedHere));
                    continue;
                }
                if (!deletedHere) continue;                 // diğerlerini zaten normal okuyacaktık

                uint size = Le.U32(e, 28);
                // Zero-size entries have no data to recover.
                if (size == 0) continue;

                var f = new FoundFile
                {
                    Name = name, Folder = folder, Size = size, Source = FoundSource.Deleted,
                    Modified = Le.Dos(Le.U16(e, 24), Le.U16(e, 22)),
                };
                // Cluster count rounded up, e.g. 5000 bytes with 4096-byte clusters gives 2.
                long clusterBytes = (size + _cluster - 1) / _cluster;
                // The assumed contiguous run must fit inside the data area; otherwise the data
                // cannot be placed and the state is Unknown.
                if (!ValidCluster(cluster) || cluster + clusterBytes > _clusterCount + 2)
                {
                    f.State = RecoverState.Unknown;
                    f.Note = "verisinin yeri bilinmiyor";
                }
                else
                {
                    long used = 0;
                    // Counts clusters of the run that the FAT now marks as allocated; 1 of 2, for
                    // example, gives Partial in StateOf.
                    for (long c = cluster; c < cluster + clusterBytes; c++)
                        if (Used(c)) used++;
                    f.State = StateOf(used, clusterBytes);
                    // One extent covers the whole run, so its length is a whole number of clusters
                    // and can exceed Size.
                    f.Extents.Add(new Extent(ClusterOffset(cluster), clusterBytes * _cluster));
                }
                sink.Found(f);
            }
        }
    }

    /// <summary>
    /// Uzun ad parçalarının denetim toplamı kısa adla uyuşuyor mu? Silinmiş
    /// kayıtta ilk bayt bilinmediğinden bütün değerler denenir.
    /// </summary>
    private static bool ChecksumMatches(ReadOnlySpan<byte> e, int expected, bool firstUnknown)
    {
        // Computes the 8.3 short-name checksum by rotating right one bit and adding the next name
        // byte, over all 11 bytes. A deleted entry's first byte was replaced by 0xE5, so all 256
        // first bytes are tried and any match is accepted.
        for (int first = firstUnknown ? 0 : e[0]; first <= (firstUnknown ? 255 : e[0]); first++)
        {
            byte check = 0;
            for (int i = 0; i < 11; i++)
                check = (byte)(((check & 1) << 7) + (check >> 1) + (i == 0 ? first : e[i]));
            if (check == expected) return true;
        }
        return false;
    }

    /// <summary>8.3 kısa ad; silinmiş kayıtta bilinmeyen ilk harf yerine '_' konur.</summary>
    private static string ShortName(ReadOnlySpan<byte> e)
    {
        var raw = new byte[11];
        e.Slice(0, 11).CopyTo(raw);
        if (raw[0] == 0xE5) raw[0] = (byte)'_';
        else if (raw[0] == 0x05) raw[0] = 0xE5;        // gerçek adı 0xE5 ile başlayan nadir durum

        // On .NET Core this code page is available only after CodePagesEncodingProvider has been
        // registered.
        var cp = Encoding.GetEncoding(857);             // Türkçe klasik FAT kodlaması
        // Name and extension are space-padded fields of 8 and 3 bytes; the dot is added only when
        // an extension remains after trimming.
        string name = cp.GetString(raw, 0, 8).TrimEnd();
        string ext = cp.GetString(raw, 8, 3).TrimEnd();
        return ext.Length > 0 ? name + "." + ext : name;
    }

    /// <summary>
    /// Paths are built with backslashes regardless of platform.
    /// </summary>
    private static string Combine(string folder, string name)
        => folder.Length == 0 ? name : folder + "\\" + name;

    /// <summary>
    /// Merges runs of free FAT entries into byte extents; free clusters 10 to 12 followed by used
    /// 13, for example, give one extent at ClusterOffset(10) of 3 clusters.
    /// </summary>
    public override IEnumerable<Extent> FreeRanges()
    {
        if (_fat.Length == 0) yield break;
        long start = -1, end = 2 + _clusterCount;
        for (long c = 2; c < end; c++)
        {
            if (Next(c) == 0) { if (start < 0) start = c; }
            else if (start >= 0) { yield return new Extent(ClusterOffset(start), (c - start) * _cluster); start = -1; }
        }
        // Closes a free run that reaches the last cluster.
        if (start >= 0) yield return new Extent(ClusterOffset(start), (end - start) * _cluster);
    }
}
