/*
 * Scans an exFAT volume for deleted files. The constructor derives the geometry from boot-sector
 * fields. Scan loads the FAT, reads the root folder, finds the allocation bitmap there and then
 * walks the folders breadth first. For each deleted file entry it reports a FoundFile with the
 * file's cluster runs as extents. Scan must run before FreeRanges, because the bitmap is only
 * loaded during Scan. Without a bitmap, every cluster counts as used and no free ranges are
 * produced.
 */
using System.IO;
using System.Text;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>exFAT: boot'taki BPB'den kesim, FAT'tan zincir çözümü.</summary>
internal sealed class ExFatScanner : FileSystemScanner
{
    private readonly long _cluster, _fatOffset, _fatBytes, _heapOffset, _clusterCount;
    private readonly uint _rootCluster;
    private byte[]? _bitmap;
    private byte[] _fat = [];

    public ExFatScanner(IVolumeReader volume, byte[] boot) : base(volume)
    {
        var shift = boot[108];
        var driveShift = boot[109];
        // The shift must be 9 to 12, and the two shifts together at most 25, so a cluster is at
        // most 32 MiB. Example: 9 and 3 give 512-byte sectors and 4096-byte clusters.
        if (shift is < 9 or > 12 || driveShift > 25 - shift)
            throw new InvalidDataException("exFAT başlangıç kesimi bozuk.");
        long sector = 1L << shift;
        _cluster = sector << driveShift;
        _fatOffset = Le.U32(boot, 80) * sector;
        _fatBytes = Le.U32(boot, 84) * sector;
        _heapOffset = Le.U32(boot, 88) * sector;
        _clusterCount = Le.U32(boot, 92);
        _rootCluster = Le.U32(boot, 96);
    }

    public override string Name => "exFAT";
    public override long ClusterSize => _cluster;

    /// <summary>
    /// Cluster numbering starts at 2, so cluster 2 is at the heap start.
    /// </summary>
    private long ClusterOffset(long cluster) => _heapOffset + (cluster - 2) * _cluster;
    private bool ValidCluster(long cluster) => cluster >= 2 && cluster < _clusterCount + 2;

    private uint Next(long cluster)
    {
        // A cluster past the loaded FAT returns uint.MaxValue, which makes Clusters stop the
        // chain.
        if (cluster * 4 + 3 >= _fat.Length) return uint.MaxValue;
        return Le.U32(_fat, (int)(cluster * 4));
    }

    /// <summary>
    /// Bitmap bit 0 stands for cluster 2, hence first - 2.
    /// </summary>
    private long UsedIn(long first, long count)
        => _bitmap is null ? count : CountUsed(_bitmap, _clusterCount, first - 2, count);

    /// <summary>Bir kökenin kümeleri (NoFatChain veya FAT zinciri).</summary>
    private List<long> Clusters(long first, long bytes, bool contiguous)
    {
        // Rounds up with a minimum of 1. Example: 10000 bytes with 4096-byte clusters gives 3, and
        // 0 bytes gives 1.
        long maxClusters = Math.Max(1, (bytes + _cluster - 1) / _cluster);
        var result = new List<long>();
        if (contiguous)
        {
            for (long c = first; c < first + maxClusters && ValidCluster(c); c++) result.Add(c);
            return result;
        }
        HashSet<long> seen = [];
        // The seen set stops looping chains, and the count cap stops over-long ones.
        for (long c = first; ValidCluster(c) && seen.Add(c) && result.Count < maxClusters;)
        {
            result.Add(c);
            var next = Next(c);
            if (next is < 2 or > 0xFFFFFFF6) break;
            c = next;
        }
        return result;
    }

    private byte[] ReadClusters(List<long> clusters, long limit)
    {
        // The buffer is capped at limit, so the last cluster read may be partial.
        var buffer = new byte[Math.Min(clusters.Count * _cluster, limit)];
        for (int i = 0; i < clusters.Count && i * _cluster < buffer.Length; i++)
            Volume.Read(ClusterOffset(clusters[i]),
                buffer.AsSpan((int)(i * _cluster),
                              (int)Math.Min(_cluster, buffer.Length - i * _cluster)));
        return buffer;
    }

    public override void Scan(IScanSink sink)
    {
        var token = sink.Cancellation;
        sink.Progress(0.00, "Dosya tablosu (FAT) okunuyor…");
        // The FAT is capped at 1 GiB; lookups past it end chains.
        _fat = new byte[Math.Min(_fatBytes, 1L << 30)];
        Volume.Read(_fatOffset, _fat);
        var root = ReadClusters(Clusters(_rootCluster, 8 << 20, false), 8 << 20);
        // Bitmap kök dizindeki özel bir kayıtta bulunur (önden gelir).
        for (int p = 0; p + 32 <= root.Length; p += 32)
        {
            if (root[p] == 0) break;
            if (root[p] == 0x81)
            {
                long first = Le.U32(root, p + 20);
                long bytes = (long)Le.U64(root, p + 24);
                // An implausible bitmap size leaves _bitmap null.
                if (bytes <= 0 || bytes >= 1L << 30) break;
                _bitmap = ReadClusters(Clusters(first, bytes, false), bytes);
                break;
            }
        }

        Queue<(byte[] Dir, string Path, bool AllocFree)> folders = new();
        // The root is pre-marked so that a folder pointing back to it is not queued again.
        HashSet<long> visited = [_rootCluster];
        folders.Enqueue((root, "", false));
        int count = 0;
        while (folders.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var (dir, path, parentFree) = folders.Dequeue();
            // count++ yields the old value, while the denominator sees the new one. Example: count
            // 4 with 5 queued gives 4/11 ≈ 0.36, and progress is capped at 0.95.
            sink.Progress(Math.Min(0.95, (double)count++ / (count + folders.Count + 1)),
                          $"Klasörler taranıyor… ({count:N0})");
            for (int p = 0; p + 32 <= dir.Length; p += 32)
            {
                byte type = dir[p];
                if (type == 0x00) break;
                if ((type & 0x7F) != 0x05) continue; // 0x05=silinmiş dosya kaydı, 0x85=kullanımda
                int rest = dir[p + 1];
                // rest counts the secondary entries; at least two are needed, and the whole set
                // must fit in the buffer.
                if (rest < 2 || p + 32 * (rest + 1) > dir.Length) continue;
                // Despite the name, live is true for entries whose in-use bit is clear or whose
                // parent folder came from such an entry.
                bool live = (type & 0x80) == 0 | parentFree;
                ushort attributes = Le.U16(dir, p + 4);
                var modified = ExFatTime(Le.U32(dir, p + 12));

                int s = p + 32;
                // The first secondary entry must be type 0x40, ignoring the in-use bit, or the set
                // is skipped.
                if ((dir[s] & 0x7F) != 0x40) continue;
                bool contiguous = (dir[s + 1] & 0x02) != 0;
                int nameLength = dir[s + 3];
                long first = Le.U32(dir, s + 20);
                long size = (long)Le.U64(dir, s + 24);

                // Ad kayıtları (0x41): her biri 15 BMP karakter (UTF-16 LE).
                StringBuilder name = new();
                for (int n = 2; n <= rest && name.Length < nameLength; n++)
                {
                    int np = p + 32 * n;
                    if ((dir[np] & 0x7F) != 0x41) break;
                    name.Append(Encoding.Unicode.GetString(dir, np + 2, 30));
                }
                // Name entries are padded to 15 characters each. Example: nameLength 20 reads two
                // entries, 30 characters, cut to 20.
                var fullName = name.ToString()[..Math.Min(name.Length, nameLength)];
                string fileName = CleanName(fullName);
                // This is done before the empty-name check, so skipped sets still advance past
                // their secondaries.
                p += 32 * rest; // kayıt takımının ikincil kayıtlarını atla
                if (fileName.Length == 0) continue;

                if ((attributes & 0x10) != 0) // klasör
                {
                    if (ValidCluster(first) && visited.Add(first))
                    {
                        // Folders with live set are read as one contiguous run instead of
                        // following the FAT.
                        var cl = Clusters(first, Math.Max(size, _cluster), contiguous || live);
                        folders.Enqueue((ReadClusters(cl, 8 << 20), Combine(path, fileName), live));
                    }
                    continue;
                }
                // Only entries with live set and non-zero size are reported.
                if (!live || size == 0) continue;

                FoundFile found = new()
                    { Name = fileName, Folder = path, Size = size, Modified = modified, Source = FoundSource.Deleted };
                long usedClusters = (size + _cluster - 1) / _cluster;
                if (!ValidCluster(first))
                {
                    found.State = RecoverState.Unknown;
                    found.Note = "verisinin yeri bilinmiyor";
                    sink.Found(found);
                    continue;
                }
                // NoFatChain ise bitişik; FAT zinciri kısa kalırsa bitişik varsayılır.
                var chain = contiguous ? Clusters(first, size, true) : Clusters(first, size, false);
                // If the FAT chain is shorter than the size needs, a contiguous run from the first
                // cluster is tried instead.
                if (chain.Count < usedClusters) chain = Clusters(first, size, true);

                long used = 0;
                long start = -1, run = 0;
                foreach (var cluster in chain)
                {
                    // Consecutive clusters merge into one extent. Example: chain 10,11,12,20 gives
                    // runs (10,3) and (20,1).
                    if (run > 0 && cluster == start + run) { run++; continue; }
                    if (run > 0) { used += UsedIn(start, run); found.Extents.Add(new(ClusterOffset(start), run * _cluster)); }
                    start = cluster;
                    run = 1;
                }
                if (run > 0) { used += UsedIn(start, run); found.Extents.Add(new(ClusterOffset(start), run * _cluster)); }
                // A chain still too short marks the file Partial; otherwise StateOf judges the
                // bitmap-used count against the needed count.
                found.State = chain.Count < usedClusters ? RecoverState.Partial : StateOf(used, usedClusters);
                sink.Found(found);
            }
        }
    }

    private static DateTime? ExFatTime(uint v) => Le.Dos((ushort)(v >> 16), (ushort)(v & 0xFFFF));
    private static string Combine(string folder, string name) => folder.Length == 0 ? name : folder + "\\" + name;

    public override IEnumerable<Extent> FreeRanges()
    {
        if (_bitmap is null) yield break;
        // Bitmap indices are shifted by 2 back to cluster numbers.
        foreach (var (first, count) in FreeRuns(_bitmap, _clusterCount))
            yield return new(ClusterOffset(first + 2), count * _cluster);
    }
}
