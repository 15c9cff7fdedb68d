/*
 * Exercises the data-recovery scanner and reader against disk images built inside each test: FAT12
 * with mtools, NTFS with mkntfs and ntfscp, exFAT with mkfs.exfat, and images with no file system.
 * Where a tool cannot leave a deleted entry behind, the test patches the image bytes itself,
 * clearing an NTFS record's in-use bit or writing exFAT directory entries by hand. Every test
 * reuses one client for several scans and reads, checking detected mode, names, folders, states
 * and the exact bytes returned. Each test instance owns a temporary folder that Dispose deletes
 * with its contents.
 */
using System.Diagnostics;
using System.Text;
using Zenmetix.App.Modules.DataRecovery;

namespace Zenmetix.Tests;

/// <summary>
/// Disk görüntüleri testte Debian araçlarıyla yapılır (dosfstools, mtools, exfatprogs, ntfs-3g;
/// ci/remote-health.sh kurar). Tarama ve okuma, programdaki gibi RecoveryClient → boru →
/// RecoveryHost yoluyla gider; yardımcı süreç yerine bu süreçte bir iş parçacığında çalışır.
/// </summary>
public sealed class DataRecoveryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenmetix-kurtarma-").FullName;

    /// <summary>
    /// Registers the code-page encodings that .NET does not include by default, making them
    /// available to Encoding.GetEncoding in the whole test process.
    /// </summary>
    static DataRecoveryTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The client hands the launcher a pipe name, and RecoveryHost.Run serves it on a background
    /// thread with this process as its parent. Because the thread is a background thread, a host
    /// that never returns cannot keep the test run alive.
    /// </summary>
    private static RecoveryClient Client() =>
        new(pipe => new Thread(() => RecoveryHost.Run(pipe, Environment.ProcessId)) { IsBackground = true }.Start());

    /// <summary>
    /// Runs an external disk tool and fails the test with the command line and its combined output
    /// if the exit code is not zero.
    /// </summary>
    private static void Tool(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        // Tells mtools to skip its geometry sanity checks on the image file.
        info.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{file} {string.Join(' ', args)}: {error}");
    }

    /// <summary>Carver'ın baştan sona izleyebildiği en küçük JPEG: başlık, tarama verisi, EOI.</summary>
    private static byte[] Jpeg(int scanBytes)
    {
        // SOI marker, then an APP0 segment whose length 0x0010 = 16 covers its two length bytes,
        // "JFIF\0" and the nine zero bytes that follow.
        var data = new List<byte> { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10 };
        data.AddRange("JFIF\0"u8.ToArray());
        data.AddRange(new byte[9]);
        data.AddRange([0xFF, 0xDA, 0x00, 0x08, 1, 1, 0, 0, 63, 0]);
        // i * 31 % 255 stays within 0–254, so the scan data never holds 0xFF and no marker can end
        // it early. With the FF D9 end marker, Jpeg(9000) is 6 + 5 + 9 + 10 + 9000 + 2 = 9032
        // bytes.
        data.AddRange(Enumerable.Range(0, scanBytes).Select(i => (byte)(i * 31 % 255)));
        data.AddRange([0xFF, 0xD9]);
        return data.ToArray();
    }

    private static async Task<(string Mode, List<FoundFile> Files)> ScanAsync(RecoveryClient client, string image, bool deep, bool ssd = false)
    {
        var files = new List<FoundFile>();
        // Batches may arrive off the test thread, so they are appended under a lock. Progress is
        // ignored, and the returned string names the detected file system and scan kind.
        var mode = await client.ScanAsync(image, deep, batch => { lock (files) files.AddRange(batch); }, (_, _, _) => { }, CancellationToken.None, ssd);
        return (mode, files);
    }

    private static async Task<byte[]> ReadAsync(RecoveryClient client, string image, FoundFile file)
    {
        using var memory = new MemoryStream();
        await client.ReadAsync(image, file, memory, long.MaxValue, CancellationToken.None);
        return memory.ToArray();
    }

    [Fact]
    public async Task FatImageGivesBackDeletedFilesByNameAndByContent()
    {
        var image = Path.Combine(_dir, "fat.img");
        // -C creates the image file itself, here 4096 one-KiB blocks; the scan is expected to
        // report FAT12 for it.
        Tool("mkfs.vfat", "-C", "-n", "TEST", image, "4096");
        var note = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Silinen belge satırı ğüşiöç\n", 300)));
        var photo = Jpeg(9000);
        File.WriteAllBytes(Path.Combine(_dir, "note.txt"), note);
        File.WriteAllBytes(Path.Combine(_dir, "photo.jpg"), photo);
        File.WriteAllText(Path.Combine(_dir, "kalan.txt"), "duruyor");
        Tool("mmd", "-i", image, "::Belgeler");
        // The long name with spaces and Turkish letters needs long-file-name entries, so matching
        // this exact name shows those entries were read back after deletion.
        Tool("mcopy", "-i", image, Path.Combine(_dir, "note.txt"), "::Belgeler/Uzun Dosya Adı Örneği.txt");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "photo.jpg"), "::photo.jpg");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "kalan.txt"), "::kalan.txt");
        Tool("mdel", "-i", image, "::Belgeler/Uzun Dosya Adı Örneği.txt", "::photo.jpg");

        using var client = Client();
        var (mode, files) = await ScanAsync(client, image, deep: false);
        Assert.Equal("FAT12", mode);
        Assert.DoesNotContain(files, f => f.Name.Contains("kalan", StringComparison.OrdinalIgnoreCase));
        var found = Assert.Single(files, f => f.Name == "Uzun Dosya Adı Örneği.txt");
        // The expected Folder is the parent directory's name, and Size is the byte length the file
        // had before deletion.
        Assert.Equal(("Belgeler", RecoverState.Good, FoundSource.Deleted, (long)note.Length), (found.Folder, found.State, found.Source, found.Size));
        Assert.Equal(note, await ReadAsync(client, image, found));
        var deletedPhoto = Assert.Single(files, f => f.Extension == ".jpg");
        Assert.Equal(photo, await ReadAsync(client, image, deletedPhoto));

        // Derin tarama boş alanı içeriğe göre tarar: JPEG imzasıyla ve tam boyuyla bulunur.
        var (deepMode, deepFiles) = await ScanAsync(client, image, deep: true);
        Assert.Equal("FAT12 + derin tarama", deepMode);
        // Exactly one carved result is expected, the JPEG, under a generated name and with its
        // full 9032-byte length.
        var carved = Assert.Single(deepFiles, f => f.Source == FoundSource.Carved);
        Assert.Equal(("Resim_00001.jpg", (long)photo.Length), (carved.Name, carved.Size));
        Assert.Equal(photo, await ReadAsync(client, image, carved));

        // SSD'de TRIM ile sıfırlanmış verinin dosyası "üzerine yazılmış" sayılır.
        using (var stream = new FileStream(image, FileMode.Open, FileAccess.Write))
            foreach (var extent in found.Extents)
            {
                stream.Position = extent.Offset;
                stream.Write(new byte[extent.Length]);
            }
        var (_, ssdFiles) = await ScanAsync(client, image, deep: false, ssd: true);
        var trimmed = Assert.Single(ssdFiles, f => f.Name == found.Name);
        Assert.Equal((RecoverState.Overwritten, "TRIM"), (trimmed.State, trimmed.Note));
        // The untouched deleted photo must stay Good, so only the zeroed data is marked
        // Overwritten.
        Assert.Equal(RecoverState.Good, Assert.Single(ssdFiles, f => f.Extension == ".jpg").State);
    }

    /// <summary>A 16 MB NTFS image holding one 40 000-byte file whose MFT record has its in-use
    /// bit cleared in <c>Bytes</c>; the caller writes the bytes back.</summary>
    private (string Image, byte[] Data, byte[] Bytes, int Mft, int Record) NtfsImageWithDeletedRecord(string imageName, string fileName)
    {
        var image = Path.Combine(_dir, imageName);
        // A 16 MiB file for mkntfs; -F allows formatting a regular file and -Q makes it a quick
        // format.
        using (var f = File.Create(image)) f.SetLength(16 << 20);
        Tool("mkntfs", "-F", "-Q", "-q", image);
        // The values i % 251 make misplaced or missing clusters show up as a content mismatch.
        var data = Enumerable.Range(0, 40_000).Select(i => (byte)(i % 251)).ToArray();
        var source = Path.ChangeExtension(image, ".bin");
        File.WriteAllBytes(source, data);
        Tool("ntfscp", "-f", image, source, fileName);

        // Dosyanın MFT kaydında "kullanımda" bitini temizle (Windows silince olduğu gibi).
        var bytes = File.ReadAllBytes(image);
        // Cluster size from the NTFS boot sector is bytes per sector (0x0B) × sectors per cluster
        // (0x0D). The MFT's starting cluster at 0x30 times that size gives the MFT's byte offset.
        var cluster = BitConverter.ToUInt16(bytes, 0x0B) * bytes[0x0D];
        var mft = (int)(BitConverter.ToInt64(bytes, 0x30) * cluster);
        var name = Encoding.Unicode.GetBytes(fileName);
        // Searches the first 256 MFT records, taken as 1024 bytes each, for the one containing the
        // UTF-16 file name.
        var record = Enumerable.Range(0, 256).Select(i => mft + i * 1024).First(r => bytes.AsSpan(r, 1024).IndexOf(name) >= 0);
        // Bit 0 of the record flags at 0x16 is the in-use bit; clearing it marks the record
        // deleted while its attributes stay intact.
        bytes[record + 0x16] &= 0xFE;
        return (image, data, bytes, mft, record);
    }

    [Fact]
    public async Task NtfsImageListsARecordMarkedDeletedAndReadsItsClusters()
    {
        var (image, data, bytes, _, _) = NtfsImageWithDeletedRecord("nt.img", "Silinecek kayıt.bin");
        File.WriteAllBytes(image, bytes);

        using var client = Client();
        var (mode, files) = await ScanAsync(client, image, deep: false);
        Assert.Equal("NTFS", mode);
        var found = Assert.Single(files, f => f.Name == "Silinecek kayıt.bin");
        // The file was copied into the root, so its Folder is empty.
        Assert.Equal(("", (long)data.Length), (found.Folder, found.Size));
        // Kümeleri hâlâ dolu görünür ($Bitmap), yine de okunabilir.
        Assert.Equal(data, await ReadAsync(client, image, found));
    }

    [Fact]
    public async Task NtfsDeletedFileWithLaterRunsInAnExtensionRecordIsReadWhole()
    {
        var (image, data, bytes, mft, record) = NtfsImageWithDeletedRecord("parcali.img", "Parçalı.bin");
        // Silinmiş kaydın ilk kümesi asıl kayıtta kalır, kalan kümeler boş bir önceki kayda
        // (uzantı kaydı, VCN 1'den) taşınır.
        var extension = record - 1024;
        Array.Copy(bytes, record, bytes, extension, 1024);
        BitConverter.GetBytes((long)(record - mft) / 1024).CopyTo(bytes, extension + 0x20);
        // Finds the $DATA attribute (type 0x80) in record r: it starts at the first-attribute
        // offset stored at 0x14 and steps over each attribute by the length stored 4 bytes into
        // it.
        int Data(int r)
        {
            var a = r + BitConverter.ToUInt16(bytes, r + 0x14);
            while (BitConverter.ToUInt32(bytes, a) != 0x80) a += BitConverter.ToInt32(bytes, a + 4);
            return a;
        }
        // The copied $DATA attribute's starting VCN, 16 bytes into it, becomes 1, so the copy
        // describes the file from its second cluster on.
        BitConverter.GetBytes(1L).CopyTo(bytes, Data(extension) + 16);
        var head = Data(record);
        // Data runs start at the offset stored 32 bytes into the non-resident attribute; moved is
        // the same position inside the extension copy.
        int runs = head + BitConverter.ToUInt16(bytes, head + 32), moved = runs - record + extension;
        Assert.Equal(0x01, bytes[runs] & 0x0F); // tek baytlık uzunluk
        // The high nibble of the run header gives how many bytes hold the run's starting cluster,
        // read here little-endian into lcn.
        int lcnBytes = bytes[runs] >> 4;
        long lcn = 0;
        for (var i = lcnBytes - 1; i >= 0; i--) lcn = lcn << 8 | bytes[runs + 2 + i];
        // The base run is cut to one cluster, so only the file's first cluster stays in the base
        // record.
        bytes[runs + 1] = 1;
        // The extension's run length L becomes L − 1, so the two runs together still cover every
        // cluster.
        bytes[moved + 1]--;
        // Writes lcn + 1 in the same number of little-endian bytes, so the extension's run starts
        // right after the cluster kept in the base record.
        for (var i = 0; i < lcnBytes; i++) bytes[moved + 2 + i] = (byte)(lcn + 1 >> 8 * i);
        File.WriteAllBytes(image, bytes);

        using var client = Client();
        var (_, files) = await ScanAsync(client, image, deep: false);
        var found = Assert.Single(files, f => f.Name == "Parçalı.bin");
        // Getting all 40 000 bytes back requires following the runs held in the extension record.
        Assert.Equal(data, await ReadAsync(client, image, found));
    }

    [Fact]
    public async Task ExFatDeletedFileInAFolderComesBackWithItsNameAndBytes()
    {
        var image = Path.Combine(_dir, "exsil.img");
        using (var f = File.Create(image)) f.SetLength(16 << 20);
        Tool("mkfs.exfat", image);
        // Elle yazılan kayıtlar: kökte "Belgeler" klasörü, içinde silinmiş (0x05) "rapor.txt";
        // ikisi de FAT zinciri olmadan (NoFatChain) heap'in son kümelerinde.
        var bytes = File.ReadAllBytes(image);
        // These are exFAT boot sector fields: sector-size shift at 108, sectors-per-cluster shift
        // at 109, heap offset in sectors at 88 and cluster count at 92. For example, shifts of 9
        // and 3 give 512-byte sectors and 4096-byte clusters.
        var sector = 1 << bytes[108];
        var cluster = sector << bytes[109];
        long heap = BitConverter.ToUInt32(bytes, 88) * (long)sector;
        var count = BitConverter.ToUInt32(bytes, 92);
        // Cluster numbering starts at 2, so cluster c lies (c − 2) clusters into the heap.
        long Offset(long c) => heap + (c - 2) * cluster;
        var data = Enumerable.Range(0, cluster + 100).Select(i => (byte)(i % 253)).ToArray();
        // Valid clusters run from 2 to count + 1. The folder at count − 1 and the file's two
        // clusters, count and count + 1, are therefore the heap's last three.
        uint folder = count - 1, first = count;   // dosya first ve first+1 kümelerinde
        // Writes one entry set: a file entry at at, a stream extension at at + 32 and a name entry
        // at at + 64. The in-use bit 0x80 of type carries into the secondary types, so 0x85 yields
        // 0xC0 and 0xC1, while 0x05 yields 0x40 and 0x41.
        void Set(long at, byte type, string name, uint firstCluster, long length, ushort attributes)
        {
            bytes[at] = type;
            bytes[at + 1] = 2;   // ikincil kayıt sayısı: akış + ad
            BitConverter.GetBytes(attributes).CopyTo(bytes, at + 4);
            bytes[at + 32] = (byte)(type & 0x80 | 0x40);
            // Secondary flags 0x03 set allocation-possible and NoFatChain, so the clusters are
            // read as one contiguous run without consulting the FAT.
            bytes[at + 33] = 0x03;
            bytes[at + 35] = (byte)name.Length;
            // The first cluster sits at byte 20 and the data length at byte 24 of the stream
            // extension; the name characters begin 2 bytes into the name entry.
            BitConverter.GetBytes(firstCluster).CopyTo(bytes, at + 52);
            BitConverter.GetBytes(length).CopyTo(bytes, at + 56);
            bytes[at + 64] = (byte)(type & 0x80 | 0x41);
            Encoding.Unicode.GetBytes(name).CopyTo(bytes, at + 66);
        }
        // The root directory's first cluster comes from offset 96; the loop steps 32 bytes at a
        // time to the first unused entry (type 0) to add the folder there.
        var root = Offset(BitConverter.ToUInt32(bytes, 96));
        while (bytes[root] != 0) root += 32;
        Set(root, 0x85, "Belgeler", folder, cluster, 0x10);
        Set(Offset(folder), 0x05, "rapor.txt", first, data.Length, 0x20);
        data.CopyTo(bytes, Offset(first));
        File.WriteAllBytes(image, bytes);

        using var client = Client();
        var (mode, files) = await ScanAsync(client, image, deep: false);
        Assert.Equal("exFAT", mode);
        // Only the deleted file is expected in the results, not the live folder holding it.
        var found = Assert.Single(files);
        Assert.Equal(("rapor.txt", "Belgeler", RecoverState.Good, (long)data.Length), (found.Name, found.Folder, found.State, found.Size));
        Assert.Equal(data, await ReadAsync(client, image, found));
    }

    [Fact]
    public async Task ExFatFreeSpaceIsCarvedAndRawImagesNeedADeepScan()
    {
        var image = Path.Combine(_dir, "ex.img");
        using (var f = File.Create(image)) f.SetLength(16 << 20);
        Tool("mkfs.exfat", image);
        // Boş alana bir PDF yerleştir (biçimlendirilmiş birimin son megabaytı kullanılmıyor).
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj <<>> endobj\ntrailer <<>>\n%%EOF\n");
        using (var stream = new FileStream(image, FileMode.Open, FileAccess.Write))
        {
            stream.Position = 15 << 20;
            stream.Write(pdf);
        }

        using var client = Client();
        var (mode, files) = await ScanAsync(client, image, deep: true);
        Assert.Equal("exFAT + derin tarama", mode);
        var carved = Assert.Single(files, f => f.Extension == ".pdf");
        Assert.Equal(pdf, await ReadAsync(client, image, carved));

        // Dosya sistemi olmayan görüntü: hızlı tarama anlaşılır bir hatayla reddedilir, derin tarama hepsini okur.
        var raw = Path.Combine(_dir, "raw.img");
        var rawBytes = new byte[1 << 20];
        // The PDF is placed 64 KiB into a 1 MiB zero-filled image with no file system, and the
        // deep scan must report it at exactly that offset.
        pdf.CopyTo(rawBytes, 64 * 1024);
        File.WriteAllBytes(raw, rawBytes);
        var error = await Assert.ThrowsAsync<IOException>(() => ScanAsync(client, raw, deep: false));
        Assert.Contains("Derin taramayı", error.Message);
        var (rawMode, rawFiles) = await ScanAsync(client, raw, deep: true);
        Assert.Equal("derin tarama", rawMode);
        Assert.Equal(64 * 1024, Assert.Single(rawFiles).Extents[0].Offset);
    }

    [Fact]
    public async Task StoppedScanEndsAsCancelledAndTheClientKeepsWorking()
    {
        var image = Path.Combine(_dir, "buyuk.img");
        using (var f = File.Create(image)) f.SetLength(256 << 20);
        using var client = Client();
        using var stop = new CancellationTokenSource();
        // The first progress callback cancels the token, so the scan of the 256 MiB image ends
        // early.
        var scan = client.ScanAsync(image, true, _ => { }, (_, _, _) => stop.Cancel(), stop.Token, false);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);

        // Aynı yardımcı sonraki istekleri de karşılar.
        var small = new FoundFile { Name = "a.bin", Size = 3, Extents = [new Extent(-1, 4096)] };
        // The image holds only zeros, so three zero bytes come back if the same host still answers
        // after the cancelled scan.
        Assert.Equal(new byte[3], await ReadAsync(client, image, small));
    }

    [Fact]
    public async Task HelperLeavesWhenThePipeClosesOrTheAppIsGone()
    {
        // In the first pass this process is the parent and the test closes the pipe. In the
        // second, int.MaxValue is a parent id expected to match no running process, so the host
        // must stop on its own.
        foreach (var parent in new[] { Environment.ProcessId, int.MaxValue })
        {
            var name = "zenmetix-test-" + Guid.NewGuid().ToString("N");
            using var pipe = new System.IO.Pipes.NamedPipeServerStream(name, System.IO.Pipes.PipeDirection.InOut, 1,
                System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
            var helper = Task.Run(() => RecoveryHost.Run(name, parent));
            await pipe.WaitForConnectionAsync();
            // Uygulama açıksa boru kapanınca, uygulama yoksa kendiliğinden biter.
            if (parent == Environment.ProcessId) pipe.Dispose();
            // In both cases Run must return 0 within ten seconds.
            Assert.Equal(0, await helper.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }

    [Fact]
    public void RecycleBinInfoFilesOfBothVersionsAreParsed()
    {
        // One deletion time is given in UTC, and ParseInfo must return it converted to local time.
        var time = new DateTime(2024, 5, 17, 9, 30, 0, DateTimeKind.Utc);
        var path = @"C:\Users\ayse\Belgeler\rapor.docx";

        var v2 = new List<byte>();
        // Version 2 layout: version, original size, deletion time as a FILETIME, the path length
        // in characters including the null as a 32-bit int, then the UTF-16 path.
        v2.AddRange(BitConverter.GetBytes(2L));
        v2.AddRange(BitConverter.GetBytes(12345L));
        v2.AddRange(BitConverter.GetBytes(time.ToFileTimeUtc()));
        v2.AddRange(BitConverter.GetBytes(path.Length + 1));
        v2.AddRange(Encoding.Unicode.GetBytes(path + "\0"));
        var parsed = RecycleBinItem.ParseInfo(v2.ToArray());
        Assert.Equal((path, 12345L, time.ToLocalTime()), parsed);

        // Version 1 has a fixed 544-byte layout: the same three 8-byte fields, then the UTF-16
        // path from offset 24 in a 520-byte field.
        var v1 = new byte[544];
        BitConverter.GetBytes(1L).CopyTo(v1, 0);
        BitConverter.GetBytes(99L).CopyTo(v1, 8);
        BitConverter.GetBytes(time.ToFileTimeUtc()).CopyTo(v1, 16);
        Encoding.Unicode.GetBytes(path).CopyTo(v1, 24);
        Assert.Equal(path, RecycleBinItem.ParseInfo(v1)!.Value.Path);

        // Boyu tutmayan ya da bilinmeyen sürüm reddedilir.
        Assert.Null(RecycleBinItem.ParseInfo(v2.Take(40).ToArray()));
        BitConverter.GetBytes(3L).CopyTo(v1, 0);
        Assert.Null(RecycleBinItem.ParseInfo(v1));
    }
}
