/*
 * Runs queued file uploads and downloads through a small pool of connected file clients. Add and
 * Retry put waiting items into a FIFO queue and call Pump, which starts RunAsync for each item
 * while fewer than MaxParallel are running. RunAsync rents a client, checks whether the target
 * already exists, applies or asks for an overwrite choice, and transfers. Its finally block
 * returns the client, trims finished history, raises Finished and calls Pump again, so each
 * completion pulls in the next item. The counters, the idle client stack and the folder cache are
 * shared across all runs and are changed without locks.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>
/// Sıralı dosya transferleri kuyruğu. Aynı anda en çok <see cref="MaxParallel"/> transfer çalışır.
///
/// İstemciler paylaşılır: en çok <see cref="MaxParallel"/> sayıda açık oturum tutulur, boşta
/// kalanlar bir dakika sonra kapanır.
///
/// Her öğe kendi istemcisini alır: FTP oturumu iş parçacığı-güvenli değildir, paylaşılsa iki
/// dosya bir yanıtı çalar.
/// </summary>
public sealed class TransferQueue : IDisposable
{
    /// <summary>
    /// Caps both the transfers running at once (checked in Pump) and the idle clients kept in the
    /// pool (checked in Return).
    /// </summary>
    public const int MaxParallel = 2;

    public ObservableCollection<TransferItem> Items { get; } = new();

    // Boşta istemciler; hepsi aynı sunucuya bağlı, aynı kimlik doğrulaması yapılmıştır.
    // MaxParallel'den fazlasını tutmanın anlamı yok — öyle bir istemci dönüş havuzu doluyken
    // Dispose'lanır.
    private readonly Stack<IFileClient> _idleClients = new();
    /// <summary>
    /// Started only when the queue goes idle with pooled clients, and stopped whenever a transfer
    /// starts. One tick closes every idle client.
    /// </summary>
    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromMinutes(1) };

    // Beklemedeki öğe sayısı; Items her seferinde taranmasın diye ayrı tutulur.
    private int _waitingCount;
    /// <summary>
    /// Incremented in Pump before RunAsync starts and decremented in RunAsync's finally, so it
    /// counts transfers in flight.
    /// </summary>
    private int _running;
    /// <summary>
    /// Remote folders already known to exist, kept across transfers so EnsureRemoteFolderAsync can
    /// skip the Stat call. Nothing clears it.
    /// </summary>
    private readonly HashSet<string> _createdFolders = new();
    // Biten öğeler sırayla; geçmiş sınırı aşınca en eskisi Items'tan atılır.
    private readonly Queue<TransferItem> _finished = new();
    /// <summary>
    /// Can still hold items cancelled after they were queued. Pump drops them by checking State.
    /// </summary>
    private readonly Queue<TransferItem> _waiting = new();
    /// <summary>
    /// Set when the user picks "apply to all". Add resets it, so each new batch asks again.
    /// </summary>
    private OverwriteChoice? _choiceForAll;
    private readonly IFileClientFactory _factory;
    private readonly Func<TransferItem, FileEntry, Task<(OverwriteChoice Choice, bool ApplyToAll)>> _askOverwrite;
    public event Action<TransferItem>? Finished;
    /// <summary>Kuyruk tamamen boşaldığında.</summary>
    public event Action? Idle;
    public bool IsBusy => _running > 0 || _waitingCount > 0;

    /// <summary>Tutulan dosya oturumu sayısı.</summary>
    public int OpenClients => _idleClients.Count + _running;

    public TransferQueue(IFileClientFactory factory, Func<TransferItem, FileEntry, Task<(OverwriteChoice, bool)>> askOverwrite)
    {
        _factory = factory;
        _askOverwrite = askOverwrite;
        _idleTimer.Tick += (_, _) => CloseIdleClients();
    }

    public void Add(IEnumerable<TransferItem> items)
    {
        foreach (var item in items)
        {
            Items.Add(item);
            Enqueue(item);
        }

        // Reset after queuing, so an earlier batch's blanket answer does not carry into this one.
        _choiceForAll = null;
        Pump();
    }

    // Öğe yalnızca gerçekten beklemedeyse sayılır.
    private void Enqueue(TransferItem item)
    {
        // Items added in any other state appear in Items but are never run.
        if (item.State != TransferState.Waiting) return;
        _waiting.Enqueue(item);
        _waitingCount++;
    }

    /// <summary>Beklemedeki bir öğeyi de çalışanı da iptal eder.</summary>
    public void Cancel(TransferItem item)
    {
        // A waiting item is marked cancelled and uncounted but stays in _waiting, and Pump later
        // discards it. A running item keeps its state here, and RunAsync sets Cancelled once the
        // token fires.
        if (item.State == TransferState.Waiting)
        {
            item.State = TransferState.Cancelled;
            _waitingCount--;
        }

        // Null for waiting items. For running items it is the source RunAsync created.
        item.Cancel?.Cancel();
    }

    public void CancelAll()
    {
        foreach (var item in Items.ToList())
            if (item.State is TransferState.Waiting or TransferState.Running)
                Cancel(item);
    }

    /// <summary>İptal edilen ya da başarısız olan işleri yeniden kuyruğa alır.</summary>
    public void Retry()
    {
        foreach (var item in Items)
            if (item.State is TransferState.Cancelled or TransferState.Failed)
            {
                item.State = TransferState.Waiting;
                item.Message = "";
                Enqueue(item);
            }

        Pump();
    }

    /// <summary>Çalışmayan ve beklemede olmayan tüm öğeleri listeden kaldırır.</summary>
    public void ClearFinished()
    {
        // Remove itself filters out running and waiting items, so passing the whole list clears
        // only the rest.
        Remove(Items.ToList());
    }

    public void Remove(IEnumerable<TransferItem> items)
    {
        foreach (var item in items.ToList())
            if (item.State is not (TransferState.Running or TransferState.Waiting))
                Items.Remove(item);
    }

    private void Pump()
    {
        // Stops on disposal or when all slots are busy. Remaining items start later, when a
        // finishing RunAsync calls Pump.
        while (!_disposed && _running < MaxParallel && _waiting.TryDequeue(out var item))
        {
            if (item.State != TransferState.Waiting) continue;

            _waitingCount--;
            item.State = TransferState.Running;
            _running++;
            // Keeps the timer from closing idle clients that this run is about to rent.
            _idleTimer.Stop();
            _ = RunAsync(item);
        }
    }

    private async Task RunAsync(TransferItem item)
    {
        IFileClient? client = null;
        using var cts = new CancellationTokenSource();
        // Published so Cancel can reach a running item. It is cleared in finally before the using
        // statement disposes the source.
        item.Cancel = cts;

        try
        {
            client = await RentAsync(cts.Token);
            var ct = cts.Token;
            long resumeFrom = 0;

            // The target side: the local file for a download, the remote entry for an upload. Null
            // means nothing is there yet.
            var existing = item.Direction == TransferDirection.Download
                ? File.Exists(item.LocalPath) ? Local(item.LocalPath) : null
                : await client.StatAsync(item.RemotePath, ct);

            // A directory at the target path does not trigger the overwrite prompt.
            if (existing is not null && !existing.IsDirectory)
            {
                var choice = _choiceForAll ?? await AskAsync(item, existing);
                switch (choice)
                {
                    case OverwriteChoice.Skip:
                        item.State = TransferState.Skipped;
                        return;
                    case OverwriteChoice.OverwriteIfNewer:
                        // Reads the source side's timestamp. Example: source modified at 10:00,
                        // target at 10:05, so 10:00 <= 10:05 and the item is skipped. If either
                        // timestamp is missing, the transfer goes ahead.
                        var source = item.Direction == TransferDirection.Upload
                            ? Local(item.LocalPath)
                            : await client.StatAsync(item.RemotePath, ct);
                        if (source?.Modified is { } src && existing.Modified is { } dst && src <= dst)
                        {
                            item.State = TransferState.Skipped;
                            item.Message = "Hedefteki daha yeni";
                            return;
                        }
                        break;
                    case OverwriteChoice.Resume:
                        // Example: target holds 400 of 1000 bytes, so the transfer resumes at 400.
                        // A target of 1000 bytes or more restarts from 0.
                        resumeFrom = existing.Size < item.Size ? existing.Size : 0;
                        break;
                    case OverwriteChoice.Rename:
                        if (item.Direction == TransferDirection.Download)
                            item.LocalPath = FreeLocalName(item.LocalPath);
                        else
                            item.RemotePath = await FreeRemoteNameAsync(client, item.RemotePath, ct);
                        break;
                }
            }

            var progress = new Progress<TransferProgress>(p =>
            {
                item.Transferred = p.Transferred;
                item.Speed = p.BytesPerSecond;
            });
            // Progress starts at the resume offset, so the displayed amount does not jump back to
            // zero.
            item.Transferred = resumeFrom;

            if (item.Direction == TransferDirection.Download)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath)!);
                await client.DownloadAsync(item.RemotePath, item.LocalPath, resumeFrom, progress, ct);
            }
            else
            {
                // Creates any missing parent folders before the upload, using the cache in
                // _createdFolders.
                await EnsureRemoteFolderAsync(client, RemotePath.Parent(item.RemotePath), ct);
                await client.UploadAsync(item.LocalPath, item.RemotePath, resumeFrom, progress, ct);
            }

            // Forced to the full size, since the last progress report may arrive late or stop
            // short.
            item.Transferred = item.Size;
            item.State = TransferState.Done;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as a client fault, so the client still goes back to the
            // pool.
            item.State = TransferState.Cancelled;
        }
        catch (Exception ex)
        {
            item.Message = Friendly(ex);
            item.State = TransferState.Failed;
            // Hata veren oturum havuza geri verilmez.
            client?.Dispose();
            client = null;
        }
        finally
        {
            // Runs for success, skip, cancel and failure alike, including the early returns above.
            item.Cancel = null;
            item.Speed = 0;
            if (client is not null) Return(client);
            _running--;
            TrimFinished(item);
            Finished?.Invoke(item);
            // Fills the freed slot before the idle check, so Idle fires only when nothing new
            // started.
            Pump();
            if (_running == 0 && _waitingCount == 0)
            {
                if (_idleClients.Count > 0 && !_disposed)
                    _idleTimer.Start();

                Idle?.Invoke();
            }
        }
    }

    // Items'ta tutulacak biten öğe sayısı sınırı.
    public const int KeepFinished = 1000;

    private void TrimFinished(TransferItem item)
    {
        // Only Done and Skipped items count toward the history limit. Failed and cancelled items
        // stay in Items until removed.
        if (item.State is not (TransferState.Done or TransferState.Skipped)) return;

        _finished.Enqueue(item);
        while (_finished.Count > KeepFinished)
        {
            var oldest = _finished.Dequeue();
            // Removes the oldest only if it is still Done or Skipped. An item the user already
            // removed is a no-op for Items.Remove.
            if (oldest.State is TransferState.Done or TransferState.Skipped)
                Items.Remove(oldest);
        }
    }

    private async Task<OverwriteChoice> AskAsync(TransferItem item, FileEntry existing)
    {
        var (choice, applyToAll) = await _askOverwrite(item, existing);
        // Later items in the batch skip the prompt through _choiceForAll.
        if (applyToAll) _choiceForAll = choice;

        return choice;
    }

    private static FileEntry Local(string path)
    {
        var info = new FileInfo(path);
        return new FileEntry(info.Name, info.FullName, false, info.Length, info.LastWriteTime);
    }

    private static string FreeLocalName(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        // Example: "report.txt" becomes "report (1).txt", then "report (2).txt", until a name is
        // free. The loop has no upper bound.
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(folder, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private static async Task<string> FreeRemoteNameAsync(IFileClient client, string path,
        CancellationToken ct)
    {
        var folder = RemotePath.Parent(path);
        var name = Path.GetFileNameWithoutExtension(RemotePath.Name(path));
        var ext = Path.GetExtension(RemotePath.Name(path));

        for (var i = 1; ; i++)
        {
            var candidate = RemotePath.Combine(folder, $"{name} ({i}){ext}");
            // A null Stat result means the name is free on the server.
            if (await client.StatAsync(candidate, ct) is null) return candidate;
        }
    }

    private async Task EnsureRemoteFolderAsync(IFileClient client, string folder,
        CancellationToken ct)
    {
        // Root and empty paths end the recursion, and cached folders skip the server round trip.
        if (folder is "/" or "" || _createdFolders.Contains(folder)) return;

        if (await client.StatAsync(folder, ct) is null)
        {
            // Parents are ensured first, so folders are created top-down.
            await EnsureRemoteFolderAsync(client, RemotePath.Parent(folder), ct);
            await client.CreateDirectoryAsync(folder, ct);
        }
        _createdFolders.Add(folder);
    }

    /// <summary>
    /// An IOException that wraps another exception shows the inner message, otherwise the
    /// exception's own message.
    /// </summary>
    internal static string Friendly(Exception ex) =>
        (ex is IOException { InnerException: { } inner } ? inner : ex).Message;

    private async Task<IFileClient> RentAsync(CancellationToken ct)
    {
        // Reuses the most recently returned client first. Disconnected ones are disposed and
        // skipped.
        while (_idleClients.TryPop(out var client))
        {
            if (client.IsConnected) return client;
            client.Dispose();
        }

        var fresh = _factory.Create();
        try
        {
            await fresh.ConnectAsync(ct);
            return fresh;
        }
        catch
        {
            // A client that failed to connect is disposed before the error reaches RunAsync's
            // catch.
            fresh.Dispose();
            throw;
        }
    }

    private void Return(IFileClient client)
    {
        // After disposal, or once MaxParallel clients are idle, returned clients are closed
        // instead of pooled.
        if (_disposed || _idleClients.Count >= MaxParallel)
        {
            client.Dispose();
            return;
        }
        _idleClients.Push(client);
    }

    private void CloseIdleClients()
    {
        _idleTimer.Stop();
        while (_idleClients.TryPop(out var client))
            client.Dispose();
    }

    public void Dispose()
    {
        // Set first so Pump starts nothing new and clients from still-running transfers are
        // disposed in Return instead of being pooled.
        _disposed = true;
        CancelAll();
        CloseIdleClients();
    }

    private bool _disposed;
}
