using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Autosaves unsaved documents so a crash, a power cut or a lost connection cannot lose
/// work. Snapshots go to a separate recovery folder — never into the document's own
/// location — and are thrown away the moment the document is saved or closed. After an
/// unclean exit the next launch can bring the leftovers back; deliberate discards leave
/// nothing behind.
/// </summary>
public sealed class AutoRecovery
{
    /// <summary>Where the leftovers live — under the configured documents root, or else in
    /// the local application data folder.</summary>
    private static readonly string Folder =
        Environment.GetEnvironmentVariable("ZENMETIX_DOCUMENTS_ROOT") is { Length: > 0 } root
            ? System.IO.Path.Combine(root, "Kurtarma")
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenmetix", "Kurtarma");

    /// <summary>Checks for unsaved changes every two minutes, and every few seconds while
    /// a snapshot is waiting for someone to stop typing.</summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(2) };

    /// <summary>Each document's <see cref="EditorTab.ChangeStamp"/> as of its last snapshot.</summary>
    private readonly Dictionary<Guid, int> _written = [];

    private readonly Func<IEnumerable<EditorTab>> _tabs;

    /// <summary>Snapshot work serialized on one queue, so a discard can never be overtaken
    /// by a snapshot still in flight and resurrect a document that was just thrown away.</summary>
    private Task _pending = Task.CompletedTask;

    /// <summary>A failed background write makes the next pass write every snapshot again.</summary>
    private volatile bool _writeFailed;

    public AutoRecovery(Func<IEnumerable<EditorTab>> tabs)
    {
        _tabs = tabs;

        _timer.Tick += (_, _) =>
        {
            // Only dirty documents whose stamp differs from the last snapshot count, or any dirty one
            // after a failed write; a clean tab never triggers a write, and a tab never snapshotted counts as new.
            if (!_tabs().Any(t => t.IsDirty && (_writeFailed || !_written.TryGetValue(t.RecoveryId, out int c) || c != t.ChangeStamp)))
            {
                _timer.Interval = TimeSpan.FromMinutes(2);
                return;                              // nothing new to protect
            }
            // While input came less than three seconds ago, the pass backs off to a five-second
            // interval instead of the usual two minutes.
            if (IdleTime() < TimeSpan.FromSeconds(3))
            {
                // Writing a document is a noticeable stall, and a snapshot that lands
                // between two keystrokes is a stall someone feels. It is retried soon after.
                _timer.Interval = TimeSpan.FromSeconds(5);
                return;
            }
            _timer.Interval = TimeSpan.FromMinutes(2);
            SaveAll();
        };
        _timer.Start();
    }

    /// <summary>Writes a snapshot of every dirty document that has not been snapshotted in
    /// its current state. The document is serialized on the UI thread; the files are
    /// written on a background queue.</summary>
    public void SaveAll()
    {
        // The flag is cleared before writing, so a second failure during this pass sets it again
        // and the pass after tries once more.
        if (_writeFailed)
        {
            _writeFailed = false;
            // Forgetting every stamp makes each dirty document look new, so all snapshots are
            // rewritten, not just the one that failed.
            _written.Clear();                        // a failed disk may have come back
        }

        // The tab list is copied first so the loop does not depend on the live collection while
        // serializing.
        foreach (EditorTab tab in _tabs().ToList())
        {
            if (!tab.IsDirty || (_written.TryGetValue(tab.RecoveryId, out int stamp) && stamp == tab.ChangeStamp))
            {
                continue;
            }
            // Serialization reads the FlowDocument, so it happens here on the UI thread; only the
            // finished bytes travel to the queue.
            byte[] docx;
            try { docx = Documents.DocxWriter.ToBytes(tab.Editor.Document); }
            catch (Exception) { continue; }          // a document that cannot be serialized is skipped

            // The id and the JSON are captured now, because the tab may change or close before the
            // queued write runs.
            var id = tab.RecoveryId;
            string json = JsonSerializer.Serialize(
                new Info(tab.RecoveredName ?? tab.Name.TrimEnd(' ', '•'), tab.Path, DateTime.Now, Environment.ProcessId));
            // The stamp is recorded before the write lands, so a timer tick in between does not
            // queue the same state twice; a failure is covered by the flag instead.
            _written[id] = tab.ChangeStamp;          // skip it until the work has landed
            Enqueue(() =>
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    string file = FileOf(id, ".docx");
                    // Writing to a temporary name and then moving it means a crash mid-write
                    // leaves the previous snapshot intact rather than a truncated one.
                    File.WriteAllBytes(file + ".tmp", docx);
                    File.Move(file + ".tmp", file, overwrite: true);
                    // The record is written after the document, and Leftovers skips a record whose
                    // document is missing, so a half-written pair is never offered.
                    File.WriteAllText(FileOf(id, ".json"), json);
                }
                catch (Exception)
                {
                    _writeFailed = true;             // retried from the next pass
                }
            });
        }
    }

    /// <summary>Queues one piece of work behind everything already queued, so the two files
    /// of a snapshot always land as a pair and can never interleave with a deletion.</summary>
    private void Enqueue(Action work)
    {
        // Each continuation runs whether or not the previous one faulted, so a failing item never
        // blocks later work, deletions included.
        _pending = _pending.ContinueWith(_ => work(), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>Removes a document's snapshot once it has been saved or deliberately discarded.</summary>
    public void Forget(EditorTab tab)
    {
        // Dropping the stamp means that if the tab is still open and edited again, the next pass
        // snapshots it afresh.
        _written.Remove(tab.RecoveryId);
        var id = tab.RecoveryId;
        Enqueue(() => Delete(id));               // queued, so it cannot delete before the snapshot lands
    }

    /// <summary>Removes every remaining snapshot — called only when nothing is open any more.</summary>
    public void ForgetAll()
    {
        foreach (EditorTab tab in _tabs().ToList())
        {
            Forget(tab);
        }
        // Clean shutdown: make the queued deletions land before the process ends.
        try { _pending.Wait(); } catch (AggregateException) { }
    }

    private static void Delete(Guid id)
    {
        foreach (string ext in (string[])[".docx", ".json", ".docx.tmp"])
        {
            // A missing file is not an error for File.Delete; only locked or denied files are
            // swallowed, so one stuck file does not stop the others.
            try { File.Delete(FileOf(id, ext)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Snapshots left by a previous run that did not shut down in an orderly way.</summary>
    public static List<(string Name, string? Path, DateTime Time, string Docx)> Leftovers()
    {
        var found = new List<(string, string?, DateTime, string)>();
        if (!Directory.Exists(Folder))
        {
            return found;
        }
        // The record drives discovery; a stray document file without its record is never offered.
        foreach (string json in Directory.GetFiles(Folder, "*.json"))
        {
            try
            {
                var info = JsonSerializer.Deserialize<Info>(File.ReadAllText(json));
                string docx = Path.ChangeExtension(json, ".docx");
                // A snapshot whose writing process is still alive belongs to another open instance
                // and is left alone.
                if (info == null || !File.Exists(docx) || IsRunning(info.ProcessId))
                {
                    continue;                         // still open, or incomplete
                }
                found.Add((info.Name, info.Path, info.Time, docx));
            }
            catch (Exception) { }                     // a broken record cannot be restored anyway
        }
        return found;
    }

    /// <summary>Deletes a snapshot and its record — done once recovery has been decided on.</summary>
    public static void DeleteLeftover(string docx)
    {
        foreach (string file in (string[])[docx, Path.ChangeExtension(docx, ".json")])
        {
            try { File.Delete(file); } catch (IOException) { }
        }
    }

    private static bool IsRunning(int processId)
    {
        // A process id can be reused, and this run's own snapshots must never be treated as left
        // behind.
        if (processId == Environment.ProcessId)
        {
            return false;                             // our own snapshots are never "leftovers"
        }
        try
        {
            using Process p = Process.GetProcessById(processId);
            // The name check guards against an unrelated process that has since taken over the old
            // id.
            return !p.HasExited && p.ProcessName.Contains("Zenmetix", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;                             // no such process — the previous run has ended
        }
    }

    private static string FileOf(Guid id, string extension) =>
        System.IO.Path.Combine(Folder, id.ToString("N") + extension);

    /// <summary>Time since the last input of any kind (keyboard, mouse, touch or pen) —
    /// the signal an autosave needs in order not to fire in the middle of a burst of typing.</summary>
    private static TimeSpan IdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both tick counts wrap every 49.7 days; unsigned subtraction still gives the right gap,
        // e.g. 5 − 4294967291 wraps to 10 ms. If the call fails the idle time counts as unlimited,
        // so the snapshot is not delayed.
        return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount) - info.Time) : TimeSpan.MaxValue;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    private sealed record Info(string Name, string? Path, DateTime Time, int ProcessId);
}
