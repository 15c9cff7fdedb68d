/*
 * Compares a local folder with a remote folder and lists the files that should be copied in the
 * chosen direction, so the user can tick which ones to transfer. CompareAsync builds two
 * dictionaries keyed by the forward-slash relative path. LocalFiles fills one from disk on a
 * worker thread, and CollectRemoteAsync fills the other through the injected listing callback. The
 * source side is then walked, and each missing or differing file becomes a Difference row wrapping
 * a TransferItem. After the dialog closes, the caller reads Selected. Rows are only valid for the
 * direction and options used to build them, so changing direction empties the list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>
/// Folder comparison and bulk transfer. One direction decides which side wins — that is what
/// a synchronisation is — and everything new or different on that side is listed for approval.
/// </summary>
public sealed class SyncWindow : Window
{
    private readonly string _localRoot, _remoteRoot;
    /// <summary>
    /// Lists one remote folder; it is called once per folder visited, so a recursive comparison
    /// issues one call per subdirectory.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<List<FileEntry>>> _listRemote;
    private readonly ObservableCollection<Difference> _differences;
    private readonly RadioButton _upload, _download;
    private readonly CheckBox _recursive, _byDate;
    private readonly TextBlock _summary;
    private readonly Button _apply, _compare;
    /// <summary>
    /// Token source of the comparison in progress, or null when none is running.
    /// </summary>
    private CancellationTokenSource? _running;

    public SyncWindow(string localRoot, string remoteRoot, Func<string, CancellationToken, Task<List<FileEntry>>> listRemote)
    {
        _localRoot = localRoot;
        _remoteRoot = remoteRoot;
        _listRemote = listRemote;
        _differences = [];

        Title = "Klasör eşitle";
        Width = 860;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _upload = new RadioButton { Content = "Sunucuya gönder: bu bilgisayardaki yeni ve değişen dosyalar", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
        _download = new RadioButton { Content = "Buraya al: sunucudaki yeni ve değişen dosyalar", Margin = new Thickness(0, 2, 0, 2) };
        _recursive = new CheckBox { Content = "Alt klasörler de", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        _byDate = new CheckBox { Content = "Boyutu aynı olsa da kaynaktaki daha yeniyse aktar", IsChecked = true, Margin = new Thickness(0, 2, 0, 0) };
        _summary = new TextBlock { Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap };
        _apply = new Button { Content = "Aktar", Width = 110, IsDefault = true, IsEnabled = false };
        _compare = new Button { Content = "Karşılaştır", Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

        var list = new ListView { ItemsSource = _differences, Margin = new Thickness(0, 4, 0, 0) };
        var grid = new GridView();
        // The checkbox column is parsed from XAML so it can bind two-way to Difference.Include,
        // which lets ticking a row change what Selected returns.
        grid.Columns.Add(new GridViewColumn { Width = 34, CellTemplate = (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><CheckBox IsChecked=\"{Binding Include, Mode=TwoWay}\" /></DataTemplate>") });
        grid.Columns.Add(new GridViewColumn { Header = "Dosya", Width = 330, DisplayMemberBinding = new Binding(nameof(Difference.Relative)) });
        grid.Columns.Add(new GridViewColumn { Header = "Neden", Width = 140, DisplayMemberBinding = new Binding(nameof(Difference.Reason)) });
        grid.Columns.Add(new GridViewColumn { Header = "Bu bilgisayar", Width = 150, DisplayMemberBinding = new Binding(nameof(Difference.LocalText)) });
        grid.Columns.Add(new GridViewColumn { Header = "Sunucu", Width = 150, DisplayMemberBinding = new Binding(nameof(Difference.RemoteText)) });
        list.View = grid;

        _compare.Click += async (_, _) => await CompareAsync();
        // Rows built for one direction are wrong for the other, so either radio button becoming
        // checked discards them.
        _upload.Checked += (_, _) => Clear();
        _download.Checked += (_, _) => Clear();
        // The dialog result is true only when at least one row is still ticked.
        _apply.Click += (_, _) => { DialogResult = _differences.Any(d => d.Include); };

        var roots = new StackPanel();
        roots.Children.Add(new TextBlock { Text = $"Bu bilgisayar:  {localRoot}\nSunucu:  {remoteRoot}", Margin = new Thickness(0, 0, 0, 8) });
        roots.Children.Add(_upload);
        roots.Children.Add(_download);
        roots.Children.Add(_recursive);
        roots.Children.Add(_byDate);
        roots.Children.Add(_compare);
        roots.Children.Add(_summary);

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.Add(_apply);
        bar.Children.Add(new Button { Content = "Kapat", Width = 90, Margin = new Thickness(8, 0, 0, 0), IsCancel = true });

        var dock = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(roots, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(roots);
        dock.Children.Add(bar);
        dock.Children.Add(list);
        Content = dock;

        // Closing the window cancels any comparison still running.
        Closed += (_, _) => _running?.Cancel();
    }

    /// <summary>What to transfer; empty when nothing was approved.</summary>
    public IEnumerable<TransferItem> Selected => _differences.Where(d => d.Include).Select(d => d.Transfer);

    public IEnumerable<string> RemoteFoldersToCreate => [];

    private void Clear()
    {
        _differences.Clear();
        _apply.IsEnabled = false;
        _summary.Text = "";
    }

    /// <summary>
    /// Reads the option checkboxes once at the start, so changing them mid-run affects only the
    /// next comparison.
    /// </summary>
    private async Task CompareAsync()
    {
        // Cancels an earlier comparison that is still running; it ends quietly through the
        // OperationCanceledException catch below.
        _running?.Cancel();
        var cancel = new CancellationTokenSource();
        _running = cancel;
        Clear();
        _compare.IsEnabled = false;
        _summary.Text = "Karşılaştırılıyor…";
        try
        {
            bool recursive = _recursive.IsChecked == true;
            // The token is passed to Task.Run only; once started, the local scan runs to
            // completion.
            var local = await Task.Run(() => LocalFiles(_localRoot, recursive), cancel.Token);
            // Both dictionaries ignore case, so "A.txt" locally and "a.txt" remotely count as the
            // same file.
            var remote = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            await CollectRemoteAsync(_remoteRoot, "", recursive, remote, cancel.Token);

            bool upload = _upload.IsChecked == true;
            bool byDate = _byDate.IsChecked == true;
            var source = upload ? local : remote;
            var target = upload ? remote : local;
            // Files that exist only on the target are counted for the summary but are never
            // deleted or listed.
            int extra = target.Keys.Count(k => !source.ContainsKey(k));

            foreach (var (path, file) in source.OrderBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                target.TryGetValue(path, out var other);
                // A file is listed when it is missing on the target, when its size differs, or,
                // with the date option on, when the source copy is more than two minutes newer.
                // For example, a source at 10:05 and a target at 10:02 is listed, while 10:03
                // against 10:02 is not.
                string? reason = other is null ? "Yeni"
                    : other.Size != file.Size ? "Boyutu farklı"
                    : byDate && file.Modified is { } m && other.Modified is { } o && m - o > TimeSpan.FromMinutes(2) ? "Kaynaktaki daha yeni"
                    : null;
                if (reason is null)
                    continue;
                // Both sides are looked up again so the two info columns always show local and
                // remote, whatever the direction.
                local.TryGetValue(path, out var here);
                remote.TryGetValue(path, out var there);
                string localPath = Path.Combine(_localRoot, path.Replace('/', Path.DirectorySeparatorChar));
                // Skips any relative path that would resolve outside the local root, such as a
                // remote name containing "..".
                if (!IsUnderRoot(_localRoot, localPath))
                    continue;
                string remotePath = RemotePath.Combine(_remoteRoot, path);
                var item = upload ? new TransferItem(TransferDirection.Upload, localPath, remotePath, file.Size)
                                  : new TransferItem(TransferDirection.Download, localPath, remotePath, file.Size);
                _differences.Add(new Difference(path, reason, Describe(here), Describe(there), item));
            }

            _summary.Text = _differences.Count == 0
                ? "Fark yok: " + (upload ? "sunucu güncel." : "bu bilgisayardaki klasör güncel.")
                : $"{_differences.Count} dosya aktarılacak ({Bytes.Format(_differences.Sum(d => d.Transfer.Size))})."
                  + (extra > 0 ? $"  Hedefte kaynakta olmayan {extra} dosya var; bunlara dokunulmaz." : "");
            _apply.IsEnabled = _differences.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _summary.Text = "Karşılaştırılamadı: " + TransferQueue.Friendly(ex);
        }
        finally
        {
            _compare.IsEnabled = true;
            // Clears the field only if no newer comparison has already replaced this token source.
            if (ReferenceEquals(_running, cancel)) _running = null;
            cancel.Dispose();
        }
    }

    private static string Describe(FileEntry? e) => e is null ? "—" : e.SizeText + "  " + e.ModifiedText;

    private static bool IsUnderRoot(string root, string path)
    {
        // An empty root or path is treated as the current directory.
        string full = Path.GetFullPath(root.Length == 0 ? "." : root);
        string relative = Path.GetRelativePath(full, Path.GetFullPath(path.Length == 0 ? "." : path));
        // Rejects the root itself ("."), any path that climbs out of it through "..", and a rooted
        // result, which occurs when the path is on another drive.
        return relative != "." && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    private static Dictionary<string, FileEntry> LocalFiles(string root, bool recursive)
    {
        var result = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        // Hidden and system files are left out, and folders that cannot be read are skipped rather
        // than throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
        foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", options))
            result[Path.GetRelativePath(root, file.FullName).Replace('\\', '/')] =
                new FileEntry(file.Name, file.FullName, false, file.Length, file.LastWriteTime);
        return result;
    }

    /// <summary>
    /// Recurses depth-first, passing down the relative prefix. A file at "a/b/c.txt" arrives here
    /// with prefix "a/b".
    /// </summary>
    private async Task CollectRemoteAsync(string folder, string prefix, bool recursive, Dictionary<string, FileEntry> result, CancellationToken ct)
    {
        foreach (var entry in await _listRemote(folder, ct))
        {
            string relative = prefix.Length == 0 ? entry.Name : prefix + "/" + entry.Name;
            if (!entry.IsDirectory)
                result[relative] = entry;
            else if (recursive && !entry.IsLink)
                await CollectRemoteAsync(entry.FullPath, relative, recursive, result, ct);
        }
        // Runs after each folder's listing finishes, so the text shows a running count of remote
        // files while the scan is still going.
        _summary.Text = $"Karşılaştırılıyor… sunucuda {result.Count} dosya";
    }

    /// <summary>
    /// Row model for the list. Include starts true, so every difference is approved until the user
    /// unticks it.
    /// </summary>
    public sealed class Difference(string relative, string reason, string localText, string remoteText, TransferItem transfer) : INotifyPropertyChanged
    {
        private bool _include = true;
        public string Relative { get; } = relative;
        public string Reason { get; } = reason;
        public string LocalText { get; } = localText;
        public string RemoteText { get; } = remoteText;
        public TransferItem Transfer { get; } = transfer;
        /// <summary>
        /// Raises the notification on every set, even when the value is unchanged.
        /// </summary>
        public bool Include { get => _include; set { _include = value; PropertyChanged?.Invoke(this, new(nameof(Include))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
