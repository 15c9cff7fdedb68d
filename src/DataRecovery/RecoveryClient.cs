/*
 * Runs data-recovery scans and reads through a helper process that is started elevated and answers
 * over a named pipe. The first request creates a uniquely named pipe server, launches the helper
 * with that name and waits for it to connect. Later requests reuse the same channel while the pipe
 * stays connected. Each request gets a fresh integer id and a Pending entry, and one background
 * read loop routes incoming frames by that id: a terminal frame completes the request, and any
 * other frame goes to the request's callback. Cancelling a request sends a Cancel frame carrying
 * the same id.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>Kullanıcı Windows'un yönetici izni sorusuna "Hayır" dedi.</summary>
public sealed class ElevationDeclinedException : Exception
{
    public ElevationDeclinedException() : base("Windows yönetici izni verilmedi.") { }

    public ElevationDeclinedException(string message) : base(message) { }
}

/// <summary>
/// Yönetici olarak çalışan tarama sürecinin (RecoveryHost) uygulamadaki ucu. Süreç ilk istekte
/// bir kez başlatılır ve oturum boyunca kullanılır; tarama sürerken okuma da yapılabilir
/// (istekler kimlikle ayrılır). Dispose süreci bitirir.
/// </summary>
public sealed class RecoveryClient : IDisposable
{
    /// <summary>
    /// Launches the helper when given the pipe name; the public constructor supplies StartElevated.
    /// </summary>
    private readonly Action<string> _startHost;
    /// <summary>
    /// Serialises ConnectAsync so that concurrent first requests start only one helper and one
    /// pipe.
    /// </summary>
    private readonly SemaphoreSlim _connecting = new(1, 1);
    /// <summary>
    /// Requests in flight, keyed by the id sent in their frames; the read loop looks them up here,
    /// and RequestAsync removes each entry when its request finishes.
    /// </summary>
    private readonly ConcurrentDictionary<int, Pending> _pending = new();
    private NamedPipeServerStream? _pipe;
    private RecoveryPipe? _channel;
    /// <summary>
    /// Incremented atomically for each request, so ids start at 1.
    /// </summary>
    private int _nextId;
    private bool _disposed;

    public RecoveryClient() : this(StartElevated) { }

    /// <param name="startHost">Boru adını alıp yardımcı süreci başlatan.</param>
    internal RecoveryClient(Action<string> startHost) => _startHost = startHost;

    /// <summary>
    /// Birimi tarar (<paramref name="volume"/> "D:" ya da bir disk görüntüsünün yolu). Bulunanlar
    /// küme küme, ilerleme ara ara gelir (herhangi bir iş parçacığından). Dönen metin tarama
    /// biçimidir ("NTFS + derin tarama" gibi).
    /// </summary>
    public async Task<string> ScanAsync(string volume, bool deep, Action<IEnumerable<FoundFile>> onFiles,
        Action<double, string, int> onProgress, CancellationToken ct, bool isSsd)
    {
        // Files frames carry a JSON list of FoundData, which is turned into FoundFile objects
        // before the callback runs. Progress frames carry the fraction, the text and the found
        // count. Any other non-terminal kind is ignored.
        var pending = new Pending
        {
            OnFrame = frame =>
            {
                if (frame.Kind == RecoveryPipe.Files)
                    onFiles(JsonSerializer.Deserialize<List<FoundData>>(frame.Payload)!.Select(d => d.ToFile()).ToList());
                else if (frame.Kind == RecoveryPipe.Progress &&
                         JsonSerializer.Deserialize<ProgressMessage>(frame.Payload) is { } p)
                    onProgress(p.Fraction, p.Text, p.Found);
                return Task.CompletedTask;
            },
        };
        return await RequestAsync(RecoveryPipe.Scan, JsonSerializer.Serialize(new ScanRequest(volume, deep, isSsd)), pending, ct);
    }

    /// <summary>Bulunan dosyanın en çok <paramref name="maxBytes"/> baytını <paramref name="output"/>'a yazar.</summary>
    public async Task ReadAsync(string volume, FoundFile file, Stream output, long maxBytes, CancellationToken ct)
    {
        // The bytes written never exceed the file size or the caller's cap; a 10 MB file with
        // maxBytes of 1 MB yields at most 1 MB.
        var length = Math.Min(file.Size, maxBytes);
        if (file.Resident is { } resident)
        {
            // Küçük dosya tarama sırasında belleğe alınmış: yardımcıya gerek yok.
            await output.WriteAsync(resident.AsMemory(0, (int)Math.Min(resident.Length, length)), ct);
            return;
        }
        // Data frames are written to output in the order they arrive; the read loop awaits each
        // write before it reads the next frame, so writes never overlap.
        var pending = new Pending
        {
            OnFrame = frame => frame.Kind == RecoveryPipe.Data
                ? output.WriteAsync(frame.Payload, ct).AsTask()
                : Task.CompletedTask,
        };
        await RequestAsync(RecoveryPipe.Read,
            JsonSerializer.Serialize(new ReadRequest(volume, file.Extents, file.Size, maxBytes)), pending, ct);
    }

    private async Task<string> RequestAsync(byte kind, string request, Pending pending, CancellationToken ct)
    {
        // Checked before connecting, so an already cancelled token does not launch the helper.
        ct.ThrowIfCancellationRequested();
        var channel = await ConnectAsync(ct);
        var id = Interlocked.Increment(ref _nextId);
        // Registered before the request is sent, so a reply that arrives at once still finds its
        // entry.
        _pending[id] = pending;
        try
        {
            channel.Send(id, kind, request);
            // Cancellation does not end the task directly. It asks the helper to stop, and the
            // task ends when the helper answers with Cancelled or Done.
            using (ct.Register(() =>
                   {
                       try { channel.Send(id, RecoveryPipe.Cancel, ""); }
                       catch (Exception) { /* boru kapanmış */ }
                   }))
            {
                var result = await pending.Result.Task;
                // Durdurma, yardımcı bitirmek üzereyken gelmiş olabilir: istek yine durdurulmuş sayılır.
                ct.ThrowIfCancellationRequested();
                return result;
            }
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task<RecoveryPipe> ConnectAsync(CancellationToken ct)
    {
        await _connecting.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The channel is reused only while the pipe is still connected; otherwise the old pipe
            // is disposed and a new helper is started.
            if (_channel is not null && _pipe is { IsConnected: true })
                return _channel;
            _pipe?.Dispose();
            // A new GUID-based name is created for each helper, and the server allows one client
            // instance.
            var name = "zenmetix-kurtarma-" + Guid.NewGuid().ToString("N");
            _pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                _startHost(name);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED: yönetici izni sorusu reddedildi.
                _pipe.Dispose();
                _pipe = null;
                throw new ElevationDeclinedException();
            }
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The helper has two minutes to connect. A timeout becomes an IOException, while a
                // cancellation by the caller propagates as OperationCanceledException.
                wait.CancelAfter(TimeSpan.FromMinutes(2));
                try { await _pipe.WaitForConnectionAsync(wait.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new IOException("Tarama süreci başlatılamadı.");
                }
            }
            _channel = new RecoveryPipe(_pipe);
            // The loop is started without being awaited; it reads from this pipe until the pipe
            // closes.
            _ = ReadLoopAsync(_pipe, _channel);
            return _channel;
        }
        finally
        {
            _connecting.Release();
        }
    }

    /// <summary>Yardımcıdan gelen çerçeveleri isteklerine dağıtır; boru kapanınca bekleyenler hata alır.</summary>
    private async Task ReadLoopAsync(NamedPipeServerStream pipe, RecoveryPipe channel)
    {
        try
        {
            while (await channel.ReceiveAsync() is { } frame)
            {
                // Frames for ids that are no longer pending are dropped.
                if (!_pending.TryGetValue(frame.Id, out var pending)) continue;
                try
                {
                    switch (frame.Kind)
                    {
                        // Done, Cancelled, Denied and Failed end the request; because TrySet is
                        // used, a second terminal frame has no effect.
                        case RecoveryPipe.Done: pending.Result.TrySetResult(frame.Text); break;
                        case RecoveryPipe.Cancelled: pending.Result.TrySetCanceled(); break;
                        case RecoveryPipe.Denied: pending.Result.TrySetException(new UnauthorizedAccessException(frame.Text)); break;
                        case RecoveryPipe.Failed: pending.Result.TrySetException(new IOException(frame.Text)); break;
                        default: await pending.OnFrame(frame); break;
                    }
                }
                catch (Exception ex)
                {
                    // Çıktıya yazılamadı ya da geri çağırma hata verdi: istek bu hatayla biter.
                    pending.Result.TrySetException(ex);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        // When the pipe closes, every request still pending faults with IOException, so no caller
        // waiting on Result hangs.
        pipe.Dispose();
        foreach (var p in _pending.Values)
            p.Result.TrySetException(new IOException("Tarama süreci kapandı."));
    }

    private static void StartElevated(string pipe)
    {
        // Relaunches the current executable with the helper argument, the pipe name and this
        // process id. The runas verb requests elevation, and a refusal surfaces as the
        // Win32Exception that ConnectAsync catches.
        using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"{RecoveryHost.Argument} {pipe} {Environment.ProcessId}")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    public void Dispose()
    {
        // Once this flag is set, later ConnectAsync calls throw ObjectDisposedException. Closing
        // the pipe also ends the read loop, which then faults the pending requests.
        _disposed = true;
        // Boru kapanınca yardımcı süreç kendiliğinden çıkar.
        _pipe?.Dispose();
        _pipe = null;
        _channel = null;
    }

    private sealed class Pending
    {
        /// <summary>
        /// Continuations run asynchronously, so completing this from the read loop does not run the
        /// waiting request's code on the loop itself.
        /// </summary>
        public TaskCompletionSource<string> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public required Func<RecoveryPipe.Frame, Task> OnFrame { get; init; }
    }
}
