/*
 * Runs inside the elevated helper process. It connects to the application's pipe, receives scan,
 * read and cancel frames on one loop, and answers each request with frames carrying the same id.
 * Each scan or read runs on its own thread-pool task, with a cancellation source stored under its
 * id, so a Cancel frame can stop one request while the others continue. A scan uses a file-system
 * table scan, a carving pass over free space, or both, and reports through Sink, which batches
 * found files and throttles progress. RecoveryPipe frames each message as a 9-byte header (id,
 * kind, payload length) followed by the payload.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>
/// Yönetici olarak başlatılan tarama süreci (--veri-kurtarma PIPE PID): birimi ham okur,
/// tarama ve okuma isteklerini borudan alır. Boru kapanınca ya da uygulama ölünce çıkar.
/// </summary>
public static class RecoveryHost
{
    public const string Argument = "--veri-kurtarma";

    /// <summary>
    /// Returns 1 if the application's pipe cannot be reached within 30 seconds; otherwise it
    /// returns 0 after the pipe closes.
    /// </summary>
    public static int Run(string pipeName, int parentProcessId)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { pipe.Connect(30000); }
        catch (Exception ex) when (ex is TimeoutException or IOException) { return 1; }

        var channel = new RecoveryPipe(pipe);
        // Cancellation sources of the requests now running, keyed by request id; each task removes
        // and disposes its own entry.
        var running = new ConcurrentDictionary<int, CancellationTokenSource>();
        // Uygulama ölürse boru kapatılır; okuma döngüsü de böylece biter.
        using var watch = new Timer(_ => { if (!PcHealth.SensorHost.IsAlive(parentProcessId)) pipe.Dispose(); }, null, 2000, 2000);
        try
        {
            // Receive is synchronous and is called only on this thread, so frames always have a
            // single reader.
            while (channel.Receive() is { } frame)
            {
                if (frame.Kind == RecoveryPipe.Cancel)
                {
                    // İstek tam o an bitip kaynağını atmış olabilir: geç gelen durdurma yok sayılır.
                    try { if (running.TryGetValue(frame.Id, out var c)) c.Cancel(); }
                    catch (ObjectDisposedException) { }
                    continue;
                }
                var cts = new CancellationTokenSource();
                // Stored before the task starts, so a Cancel frame that arrives just after the
                // request can find it.
                running[frame.Id] = cts;
                _ = Task.Run(() =>
                {
                    try
                    {
                        // Any kind other than Scan reaches this point as a read request, since
                        // Cancel is handled above.
                        if (frame.Kind == RecoveryPipe.Scan)
                        {
                            var request = JsonSerializer.Deserialize<ScanRequest>(frame.Payload)!;
                            var mode = Scan(request, new Sink(channel, frame.Id, cts.Token));
                            channel.Send(frame.Id, RecoveryPipe.Done, mode);
                        }
                        else
                        {
                            var request = JsonSerializer.Deserialize<ReadRequest>(frame.Payload)!;
                            Read(request, channel, frame.Id, cts.Token);
                            channel.Send(frame.Id, RecoveryPipe.Done, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception type selects the reply kind, and the client maps it back.
                        // Cancelled cancels the task, Denied becomes UnauthorizedAccessException
                        // and every other kind becomes IOException, with the exception message as
                        // the text.
                        var kind = ex switch
                        {
                            OperationCanceledException => RecoveryPipe.Cancelled,
                            UnauthorizedAccessException => RecoveryPipe.Denied,
                            _ => RecoveryPipe.Failed,
                        };
                        try { channel.Send(frame.Id, kind, ex.Message); }
                        catch (Exception) { /* boru kapandı */ }
                    }
                    finally
                    {
                        running.TryRemove(frame.Id, out _);
                        cts.Dispose();
                    }
                });
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or EndOfStreamException) { }
        // After the pipe ends, every request still running is cancelled, because its replies can
        // no longer be delivered.
        foreach (var c in running.Values)
        {
            try { c.Cancel(); } catch (ObjectDisposedException) { }
        }
        return 0;
    }

    /// <summary>"D:" gibi bir sürücü ham bölüm olarak, başka her şey disk görüntüsü dosyası olarak açılır.</summary>
    internal static IVolumeReader Open(string volume)
        => volume.Length == 2 && volume[1] == ':' && char.IsAsciiLetter(volume[0])
            ? new RawVolume(volume)
            : new ImageVolume(volume);

    internal static string Scan(ScanRequest request, Sink sink)
    {
        using var volume = Open(request.Volume);
        FileSystemScanner? scanner;
        // An unrecognised file system raises InvalidDataException and leaves scanner null, and
        // only a deep scan accepts that.
        try { scanner = FileSystemScanner.Detect(volume); }
        catch (InvalidDataException) { scanner = null; }

        // Only on SSDs does Sink read the first bytes of each deleted file to look for TRIM-zeroed
        // data.
        if (request.IsSsd) sink.TrimCheck = volume;
        string mode;
        if (!request.Deep)
        {
            if (scanner is null)
                throw new InvalidOperationException("Dosya sistemi tanınmadı (RAW). Derin taramayı deneyin.");
            scanner.Scan(sink);
            mode = scanner.Name;
        }
        else
        {
            // Önce tablo taranır: serbest alan (FAT/bitmap) ancak bundan sonra bilinir.
            List<Extent> free;
            if (scanner is not null)
            {
                // In a deep scan with a known file system, the table scan's progress maps to 0 to
                // 0.3, and the carver reports from 0.3 to 1. For example, a table-scan fraction of
                // 0.5 is sent as 0.15. Without a file system, carving covers the whole volume and
                // starts from 0.
                sink.Scale = 0.3;
                scanner.Scan(sink);
                sink.Scale = 1;
                free = scanner.FreeRanges().ToList();
                mode = scanner.Name + " + derin tarama";
            }
            else
            {
                free = [new Extent(0, volume.Length)];
                mode = "derin tarama";
            }
            new Carver(volume).Scan(free, sink, scanner is null ? 0 : 0.3, 1);
        }
        // Sends the files still held in the batch before the caller sends Done.
        sink.Flush();
        return mode;
    }

    /// <summary>Bulunan dosyanın baytları: parçalar sırayla, boyutta durarak (seyrek parça sıfır).</summary>
    internal static void Read(ReadRequest request, RecoveryPipe channel, int id, CancellationToken ct)
    {
        using var volume = Open(request.Volume);
        // Stops at the smaller of file size and Max. With Size 5,000,000, Max 1,500,000 and a long
        // first extent, the 1,048,576-byte buffer sends 1,048,576 bytes and then 451,424 bytes;
        // after that, left is 0 and later extents send nothing.
        var left = Math.Min(request.Size, request.Max);
        var buffer = new byte[1 << 20];
        foreach (var extent in request.Extents)
        {
            var at = 0L;
            while (left > 0 && at < extent.Length)
            {
                ct.ThrowIfCancellationRequested();
                // Each chunk is bounded by the buffer, the bytes still owed and the part of this
                // extent that remains.
                var n = (int)Math.Min(buffer.Length, Math.Min(left, extent.Length - at));
                // A negative offset marks a sparse extent, which is sent as zeros without reading
                // the volume.
                if (extent.Offset < 0) Array.Clear(buffer, 0, n);
                else volume.Read(extent.Offset + at, buffer.AsSpan(0, n));
                channel.Send(id, RecoveryPipe.Data, buffer.AsSpan(0, n));
                at += n;
                left -= n;
            }
        }
    }

    /// <summary>Bulunanları toplar, borudan küme küme gönderir; ilerlemeyi iletir.</summary>
    internal sealed class Sink(RecoveryPipe channel, int id, CancellationToken cancellation) : IScanSink
    {
        /// <summary>
        /// Found files not yet sent; each flush sends them together as one Files frame.
        /// </summary>
        private readonly List<FoundFile> _pending = [];
        /// <summary>
        /// Reused buffer for the TRIM probe, so at most 64 KiB of each file is checked.
        /// </summary>
        private readonly byte[] _probe = new byte[64 * 1024];
        private int _found;
        private long _lastFlush = Environment.TickCount64;
        private long _lastProgress;

        /// <summary>Tablo taramasının derin taramadaki payı (tarayıcı kesri bununla çarpılır).</summary>
        public double Scale { get; set; } = 1;

        /// <summary>SSD'de bulunanların verisine bakılacak birim; yoksa bakılmaz.</summary>
        public IVolumeReader? TrimCheck { get; set; }

        public CancellationToken Cancellation => cancellation;

        public void Progress(double fraction, string text)
        {
            var now = Environment.TickCount64;
            // Progress is sent at most once every 200 ms, and calls in between are dropped.
            if (now - _lastProgress < 200) return;
            _lastProgress = now;
            channel.Send(id, RecoveryPipe.Progress,
                JsonSerializer.Serialize(new ProgressMessage(fraction * Scale, text, _found)));
        }

        public void Found(FoundFile file)
        {
            if (TrimCheck is { } volume) MarkTrimmed(volume, file);
            _found++;
            _pending.Add(file);
            // A batch is flushed at 500 files or once more than 300 ms have passed since the last
            // flush. This time check runs only when a file is found, so the final Flush in Scan
            // sends whatever remains.
            if (_pending.Count >= 500 || Environment.TickCount64 - _lastFlush > 300)
                Flush();
        }

        /// <summary>
        /// SSD'de Windows silinen kümeleri TRIM ile sıfırlar: verisi sıfırlardan ibaret dosya
        /// "üzerine yazılmış" sayılır (adı durur, içi boştur).
        /// </summary>
        private void MarkTrimmed(IVolumeReader volume, FoundFile f)
        {
            // Only deleted files that are not already overwritten, not resident and not empty are
            // probed.
            if (f.Source != FoundSource.Deleted || f.State == RecoverState.Overwritten || f.Resident is not null || f.Size == 0) return;
            // Probes the first extent with a non-negative offset; a zero Length, checked next,
            // means there is nothing to read.
            var first = f.Extents.FirstOrDefault(e => e.Offset >= 0);
            if (first.Length == 0) return;
            var n = (int)Math.Min(_probe.Length, Math.Min(first.Length, f.Size));
            volume.Read(first.Offset, _probe.AsSpan(0, n));
            // An all-zero probe marks the file as overwritten with the note TRIM; any nonzero byte
            // leaves the file unchanged.
            if (!_probe.AsSpan(0, n).ContainsAnyExcept((byte)0))
            {
                f.State = RecoverState.Overwritten;
                f.Note = "TRIM";
            }
        }

        public void Flush()
        {
            // The timer restarts even when nothing is pending.
            _lastFlush = Environment.TickCount64;
            if (_pending.Count == 0) return;
            // The files are converted before the list is cleared, so the same list collects the
            // next batch.
            var batch = _pending.Select(FoundData.From).ToList();
            _pending.Clear();
            channel.Send(id, RecoveryPipe.Files, JsonSerializer.Serialize(batch));
        }
    }
}

/// <summary>
/// JSON payload of a Scan frame.
/// </summary>
internal sealed record ScanRequest(string Volume, bool Deep, bool IsSsd);

/// <summary>
/// JSON payload of a Read frame; Max caps the bytes sent even when Size is larger.
/// </summary>
internal sealed record ReadRequest(string Volume, List<Extent> Extents, long Size, long Max);

/// <summary>
/// JSON payload of a Progress frame; Found is the running count of files found so far in this scan.
/// </summary>
internal sealed record ProgressMessage(double Fraction, string Text, int Found);

/// <summary>Borudan geçen bulunan dosya (görünüme ait alanlar olmadan).</summary>
internal sealed record FoundData(string Name, string Folder, long Size, DateTime? Modified, DateTime? Deleted,
    RecoverState State, FoundSource Source, string Note, List<Extent> Extents, byte[]? Resident)
{
    /// <summary>
    /// Copies each field one to one; Extents and Resident are reference types, so the lists and
    /// arrays are shared.
    /// </summary>
    public static FoundData From(FoundFile f)
        => new(f.Name, f.Folder, f.Size, f.Modified, f.Deleted, f.State, f.Source, f.Note, f.Extents, f.Resident);

    public FoundFile ToFile() => new()
    {
        Name = Name, Folder = Folder, Size = Size, Modified = Modified, Deleted = Deleted,
        State = State, Source = Source, Note = Note, Extents = Extents, Resident = Resident,
    };
}

/// <summary>
/// Boru üzerindeki çerçeve: istek kimliği, tür, uzunluk ve içerik. Yazmalar kilitle sıralanır,
/// böylece aynı anda süren tarama ve okuma çerçeveleri karışmaz.
/// </summary>
internal sealed class RecoveryPipe(Stream stream)
{
    // İstemciden: tarama, okuma, durdurma. Yardımcıdan: bulunanlar, ilerleme, veri, bitti, hatalar.
    public const byte Scan = 1, Read = 2, Cancel = 3;
    /// <summary>
    /// Kinds sent by the helper. Done, Failed, Denied and Cancelled end a request, while the other
    /// kinds can repeat.
    /// </summary>
    public const byte Files = 10, Progress = 11, Data = 12, Done = 13, Failed = 14, Denied = 15, Cancelled = 16;

    private readonly object _write = new();
    /// <summary>
    /// Header buffer reused by Receive and ReceiveAsync, which is why only one reader may call them
    /// at a time.
    /// </summary>
    private readonly byte[] _header = new byte[9];

    public sealed record Frame(int Id, byte Kind, byte[] Payload)
    {
        public string Text => System.Text.Encoding.UTF8.GetString(Payload);
    }

    public void Send(int id, byte kind, string text) => Send(id, kind, System.Text.Encoding.UTF8.GetBytes(text));

    public void Send(int id, byte kind, ReadOnlySpan<byte> payload)
    {
        // Header layout: bytes 0 to 3 hold the id, byte 4 the kind and bytes 5 to 8 the payload
        // length, all in BitConverter's machine byte order.
        var header = new byte[9];
        BitConverter.TryWriteBytes(header.AsSpan(0, 4), id);
        header[4] = kind;
        BitConverter.TryWriteBytes(header.AsSpan(5, 4), payload.Length);
        // The header, the payload and the flush happen under one lock, so frames from concurrent
        // requests never interleave.
        lock (_write)
        {
            stream.Write(header);
            stream.Write(payload);
            stream.Flush();
        }
    }

    /// <summary>Sonraki çerçeve; boru kapandıysa null. Yalnız tek bir okuyucu çağırır.</summary>
    public Frame? Receive()
    {
        if (!Fill(_header)) return null;
        // The payload length comes from bytes 5 to 8; a length of zero gives an empty payload, for
        // which Fill returns true at once.
        var payload = new byte[BitConverter.ToInt32(_header, 5)];
        if (!Fill(payload)) return null;
        return new Frame(BitConverter.ToInt32(_header, 0), _header[4], payload);
    }

    public async Task<Frame?> ReceiveAsync()
    {
        if (!await FillAsync(_header)) return null;
        var payload = new byte[BitConverter.ToInt32(_header, 5)];
        if (!await FillAsync(payload)) return null;
        return new Frame(BitConverter.ToInt32(_header, 0), _header[4], payload);
    }

    private bool Fill(byte[] buffer)
    {
        for (var at = 0; at < buffer.Length;)
        {
            var n = stream.Read(buffer, at, buffer.Length - at);
            // A read of 0 bytes means the other end closed; a frame cut short returns null, just
            // as a clean close does.
            if (n <= 0) return false;
            at += n;
        }
        return true;
    }

    private async Task<bool> FillAsync(byte[] buffer)
    {
        for (var at = 0; at < buffer.Length;)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(at));
            if (n <= 0) return false;
            at += n;
        }
        return true;
    }
}
