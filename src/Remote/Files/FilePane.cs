/*
 * A two-column file browser pane that lists one folder, either from a remote server or from the
 * local disk, and supports sorting, filtering, keyboard navigation and drag-and-drop. The caller
 * supplies two functions: `_lister` reads a folder and `_parent` finds a folder's parent. The
 * local versions are `ListLocal` and `LocalParent`. `NavigateAsync` calls the lister, then `Fill`
 * wraps the results in a fresh `ListCollectionView`, whose filter and `Sorter` read the pane's
 * live filter text and sort fields. Drag-and-drop between panes carries a `PaneDrag` holding the
 * source pane, so a pane rejects drops of its own items.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MColor = System.Windows.Media.Color;
using System.Windows.Markup;

namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>
/// Gezgin sekmesinin iki tarafından biri. Uzak panel sunucudan, yerel panel
/// diskten besleniyor; görünüm, sıralama ve klavye davranışı ikisinde de
/// birebir aynı.
/// </summary>
internal sealed class FilePane : DockPanel
{
    /// <summary>
    /// Custom clipboard format for drags between panes. Only a `PaneDrag` payload is stored under
    /// it.
    /// </summary>
    const string DragFormat = "Zenmetix.Dosyalar";
    static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    readonly ListView _list;
    readonly TextBox _path, _filter;
    readonly TextBlock _summary;
    /// <summary>
    /// Receives the path and a token, and returns that folder's entries. The remote or local
    /// reading is entirely up to the caller.
    /// </summary>
    readonly Func<string, CancellationToken, Task<List<FileEntry>>> _lister;
    readonly Func<string, string> _parent;
    string _sortBy = "Name";
    bool _ascending = true;
    Point _dragStart;
    /// <summary>
    /// Token source of the load in flight, or null when idle. A new navigation cancels the previous
    /// one through it.
    /// </summary>
    CancellationTokenSource? _loading;
    ObservableCollection<FileEntry> _items = new();
    /// <summary>
    /// Replaced on every `Fill`, so the filter and header handlers always act on the view of the
    /// current listing.
    /// </summary>
    ListCollectionView _view = null!;

    public bool IsRemote { get; }
    public string CurrentPath { get; private set; } = "";
    public ListView List => _list;
    public IReadOnlyList<FileEntry> SelectedItems => _list.SelectedItems.Cast<FileEntry>().ToList();
    public IEnumerable<FileEntry> Items => _items;

    public event Action<FileEntry>? Activated;
    public event Action<List<FileEntry>, string>? DroppedFromPane;
    public event Action<string[], string>? DroppedFromExplorer;
    public event Action<string>? Message;

    /// <param name="lister">Dizini okuyan iş.</param>
    /// <param name="parent">Bir klasörün üstü.</param>
    public FilePane(bool isRemote, string placeholder,
        Func<string, CancellationToken, Task<List<FileEntry>>> lister,
        Func<string, string> parent)
    {
        IsRemote = isRemote;
        _lister = lister;
        _parent = parent;

        // The caller supplies `parent`, which lets `UpAsync` work for both remote and local path
        // formats.
        var up = SmallButton("\uE74A", "Üst klasör (Backspace)", () => _ = UpAsync());
        var refresh = SmallButton("\uE72C", "Yenile (F5)", () => _ = RefreshAsync());
        _path = Shell.Field(placeholder);

        _filter = new TextBox
        {
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Dosya ara",
        };
        var filterHost = new Grid();
        filterHost.Children.Add(_filter);
        var filterHint = new TextBlock
        {
            Text = "Ara",
            Foreground = Shell.Gray,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Visibility = Visibility.Visible,
        };
        filterHost.Children.Add(filterHint);
        // Shows the "Ara" hint only while the filter box is empty. The hint ignores hits, so
        // clicks still reach the text box.
        _filter.TextChanged += (_, _) => filterHint.Visibility =
            _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _filter.Width = 160;
        // Re-runs the view filter on each keystroke, then recounts the summary, because it only
        // counts the items that are still visible.
        _filter.TextChanged += (_, _) =>
        {
            _view.Refresh();
            UpdateSummary();
        };

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (UIElement b in new UIElement[] { up, refresh, filterHost })
            DockPanel.SetDock(b, Dock.Left);
        toolbar.Children.Add(up);
        toolbar.Children.Add(refresh);
        toolbar.Children.Add(filterHost);
        toolbar.Children.Add(new TextBlock
        {
            Text = " ",
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Shell.Gray
        });
        toolbar.Children.Add(_path);
        SetDock(toolbar, Dock.Top);
        Children.Add(toolbar);

        _summary = new TextBlock
        {
            Foreground = Shell.Gray,
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0)
        };
        SetDock(_summary, Dock.Bottom);
        Children.Add(_summary);

        _list = new ListView
        {
            BorderBrush = Shell.Border,
            Background = Brushes.White,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
        };
        // Overrides the selection highlight brush inside this list only.
        _list.Resources.Add(SystemColors.HighlightBrushKey, new SolidColorBrush(MColor.FromRgb(0xD6, 0xE4, 0xF5)));
        _list.BorderThickness = new Thickness(1);
        var grid = new GridView();
        grid.Columns.Add(Column("Ad", "Name", 300, nameTemplate: true));
        grid.Columns.Add(Column("Boyut", "Size", 88, right: true));
        grid.Columns.Add(Column("Bilgi", "TypeText", 88));
        grid.Columns.Add(Column("İzinler", "Permissions", 70, sortBy: "Permissions"));
        _list.View = grid;
        // Header clicks bubble up from the column headers as a routed event, so one handler on the
        // list covers every column.
        _list.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(HeaderClicked));
        // Sets `_view` before any handler can use it. The field starts as `null!`, so a filter
        // change before this call would fail.
        Fill(_items);

        Children.Add(_list);

        var mouse = ScrollBarVisibility.Auto;
        ScrollViewer.SetVerticalScrollBarVisibility(_list, mouse);
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
        _list.MouseDoubleClick += (_, e) =>
        {
            // Double-clicking a folder opens it in this pane. A file is handed to the `Activated`
            // subscribers. Clicks on empty space resolve to no entry and are ignored.
            if (ItemAt(e.OriginalSource) is { } entry)
                if (entry.IsDirectory) _ = NavigateAsync(entry.FullPath);
                else Activated?.Invoke(entry);
        };
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && SelectedItems.FirstOrDefault() is { } entry)
            {
                if (entry.IsDirectory) _ = NavigateAsync(entry.FullPath);
                else Activated?.Invoke(entry);
                e.Handled = true;
            }
            else if (e.Key == Key.Back) { _ = UpAsync(); e.Handled = true; }
        };
        // Handled on the pane, so F5 works whether focus is in the list, the path box or the
        // filter.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F5) { _ = RefreshAsync(); e.Handled = true; }
        };

        // Sürüklemeye mouse-down'da değil, yeterince oynadığını gördüğümüzde başlıyoruz;
        // yoksa tek tıklama dahi sürükleme olarak yorumlanıyor ve çift tık bozuluyordu.
        _list.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(null);
        _list.PreviewMouseMove += StartDrag;

        _list.AllowDrop = true;
        _list.DragOver += (_, e) =>
        {
            // `&&` binds tighter than `||`. A drop is accepted if it is a pane drag from another
            // pane, or if it is files from Explorer landing on the remote pane. Anything else
            // shows no drop effect.
            e.Effects = e.Data.GetData(DragFormat) is PaneDrag { } pane && pane.Source != this
                || e.Data.GetDataPresent(DataFormats.FileDrop) && IsRemote
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        };
        _list.Drop += (_, e) =>
        {
            // Bıraktığımız yer, bıraktığımız panel değil —
            // klasörün üstüne bırakıldıysa oraya iniyor.
            var target = ItemAt(e.OriginalSource)?.IsDirectory == true
                ? ItemAt(e.OriginalSource)!.FullPath : CurrentPath;
            // A pane drag from this same pane is not forwarded. Explorer files are forwarded only
            // on the remote side, matching the DragOver rule.
            if (e.Data.GetData(DragFormat) is PaneDrag { } pane && pane.Source != this)
                DroppedFromPane?.Invoke(pane.Items, target);
            else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && IsRemote)
                DroppedFromExplorer?.Invoke(paths, target);
        };

        _path.KeyDown += (_, e) =>
        {
            // Pressing Enter navigates to the typed path. If it fails, `NavigateAsync` puts back
            // the last good path.
            if (e.Key == Key.Enter) _ = NavigateAsync(_path.Text.Trim());
        };
    }

    /// <summary>
    /// Yolu okuyup listeyi dolduruyor; açılamazsa yol kutusu önceki
    /// klasörü göstermeye dönüyor.
    /// </summary>
    public async Task NavigateAsync(string path)
    {
        // Cancels any earlier load so that only the newest request fills the list.
        _loading?.Cancel();
        var cancel = _loading = new CancellationTokenSource();
        _summary.Text = "Yükleniyor…";
        try
        {
            var entries = await _lister(path, cancel.Token);
            // A newer navigation may have cancelled this one while the lister ran. In that case
            // its results are dropped.
            if (cancel.IsCancellationRequested) return;
            CurrentPath = path;
            _path.Text = path.Length == 0 ? "Bu bilgisayar" : path;
            // Clears the filter, so the new folder is not shown already filtered by the previous
            // search text.
            _filter.Text = "";
            Fill(entries);
            UpdateSummary();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On failure, `CurrentPath` is unchanged. An empty local path is shown as the "Bu
            // bilgisayar" label instead of a blank box.
            _path.Text = CurrentPath.Length == 0 && !IsRemote ? "Bu bilgisayar" : CurrentPath;
            UpdateSummary();
            Message?.Invoke($"{path} açılamadı: {TransferQueue.Friendly(ex)}");
        }
        finally { if (ReferenceEquals(_loading, cancel)) _loading = null; cancel.Dispose(); }
    }

    public Task RefreshAsync() => NavigateAsync(CurrentPath);

    /// <summary>
    /// There is nothing above an empty path (the local drive list) or the remote root "/". Example:
    /// on "/" this returns at once without a request.
    /// </summary>
    public Task UpAsync() => CurrentPath is { Length: > 0 } p && p != "/"
        ? NavigateAsync(_parent(p))
        : Task.CompletedTask;

    /// <summary>Arama sonucunu liste olarak gösterir — düzenlenebilir bir yol değil o.</summary>
    public void ShowResults(string title, IEnumerable<FileEntry> results)
    {
        // Leaves `CurrentPath` as it was, so Refresh and Up still act on the last real folder.
        Fill(results);
        _path.Text = title;
        UpdateSummary();
    }

    void Fill(IEnumerable<FileEntry> entries)
    {
        // Builds a new collection and view every time instead of changing the old one, which drops
        // the old sort and filter state.
        _items = new ObservableCollection<FileEntry>(entries);
        _view = CreateView(_items);
        _list.ItemsSource = _view;
    }

    // Sıralama ve filtre görünüme yazılıyor.
    ListCollectionView CreateView(ObservableCollection<FileEntry> items)
    {
        var view = new ListCollectionView(items);
        // Setting the sort and filter inside `DeferRefresh` makes the view refresh once when the
        // block ends, not once per property.
        using (view.DeferRefresh())
        {
            view.CustomSort = new Sorter(this);
            view.Filter = o => o is FileEntry e && Matches(e);
        }
        return view;
    }

    /// <summary>
    /// The length check uses the raw text, but the search uses trimmed text. A filter of only
    /// spaces trims to "", which every name contains, so everything matches.
    /// </summary>
    bool Matches(FileEntry e) => _filter.Text.Length == 0
        || e.Name.Contains(_filter.Text.Trim(), StringComparison.CurrentCultureIgnoreCase);

    void UpdateSummary()
    {
        // Enumerating the view yields only the entries that pass the filter. Example: 2 folders
        // and 3 files of 1, 2 and 3 KB give "2 klasör, 3 dosya" plus the formatted total of those
        // 3 files.
        var entries = _view.Cast<FileEntry>().ToList();
        var dirs = entries.Count(e => e.IsDirectory);
        var files = entries.Count - dirs;
        _summary.Text = $"{dirs} klasör, {files} dosya" +
            (files > 0 ? "  ·  " + Bytes.Format(entries.Where(e => !e.IsDirectory).Sum(e => e.Size)) : "");
    }

    /// <summary>
    /// Walks up from the clicked visual element to its `ListViewItem`. It returns null for headers,
    /// scroll bars and empty space.
    /// </summary>
    FileEntry? ItemAt(object source) =>
        ItemsControl.ContainerFromElement(_list, source as DependencyObject) is ListViewItem { DataContext: FileEntry entry }
            ? entry
            : null;

    void StartDrag(object sender, MouseEventArgs e)
    {
        // Fires on every mouse move, so it leaves early unless the left button is down and
        // something is selected.
        if (e.LeftButton != MouseButtonState.Pressed || _list.SelectedItems.Count == 0) return;
        var moved = e.GetPosition(null) - _dragStart;
        // The drag starts only after the pointer has moved past the system drag threshold from the
        // press point stored in `PreviewMouseLeftButtonDown`.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // The drag must begin over an item. Drive entries can't be dragged.
        if (ItemAt(e.OriginalSource) == null || SelectedItems.Any(i => i.IsDrive)) return;
        // Copies the selection into a list at the moment the drag starts, so later selection
        // changes don't affect what is dropped.
        DragDrop.DoDragDrop(_list, new DataObject(DragFormat, new PaneDrag(this, SelectedItems.ToList())),
            DragDropEffects.Copy);
    }

    static Button SmallButton(string glyph, string tip, Action action)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 12 },
            ToolTip = tip,
            Padding = new Thickness(7, 3, 7, 3),
            Margin = new Thickness(0, 0, 4, 0),
            Focusable = false,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        b.Click += (_, _) => action();
        return b;
    }

    GridViewColumn Column(string header, string property, double width,
        bool right = false, bool nameTemplate = false, string? sortBy = null)
    {
        // The name column stacks a glyph, the name and a second line for `Location`. A trigger
        // collapses that line when `Location` is an empty string.
        var content = nameTemplate
            ? "<StackPanel Orientation=\"Horizontal\" VerticalAlignment=\"Center\">\n" +
              "  <TextBlock Text=\"{Binding Glyph}\" FontFamily=\"Segoe Fluent Icons, Segoe MDL2 Assets\" Foreground=\"#C08A00\" Margin=\"0,0,6,0\" VerticalAlignment=\"Center\" />\n" +
              "  <StackPanel VerticalAlignment=\"Center\"><TextBlock Text=\"{Binding Name}\" TextTrimming=\"CharacterEllipsis\" />\n" +
              "  <TextBlock Text=\"{Binding Location}\" Foreground=\"#888\" FontSize=\"10\" TextTrimming=\"CharacterEllipsis\">\n" +
              "    <TextBlock.Style><Style TargetType=\"TextBlock\"><Style.Triggers>\n" +
              "      <DataTrigger Binding=\"{Binding Location}\" Value=\"\"><Setter Property=\"Visibility\" Value=\"Collapsed\" /></DataTrigger>\n" +
              "    </Style.Triggers></Style></TextBlock.Style>\n" +
              "  </TextBlock></StackPanel>\n" +
              "</StackPanel>"
            : $"<TextBlock Text=\"{{Binding {property}}}\" {(right ? "TextAlignment=\"Right\"" : "")} TextTrimming=\"CharacterEllipsis\" />";
        // Parsed XAML needs the presentation namespace declared on the root, or `XamlReader` can't
        // resolve the element names.
        var template = (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + content + "</DataTemplate>");
        return new GridViewColumn
        {
            Header = new GridViewColumnHeader
            {
                Content = header,
                Tag = sortBy ?? property,
                HorizontalContentAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            },
            CellTemplate = template,
            Width = width,
        };
    }

    void HeaderClicked(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is GridViewColumnHeader { Tag: string by })
        {
            // Clicking the active column flips the direction. Clicking a new column starts
            // ascending.
            _ascending = _sortBy == by ? !_ascending : true;
            _sortBy = by;
            _view.Refresh();
        }
    }

    /// <summary>
    /// Yol boşsa hazır disklerin listesini döndürür.
    /// </summary>
    public static Task<List<FileEntry>> ListLocal(string path, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // An empty path means the drive list. Only ready drives appear, labelled with their
            // letter plus the volume label, or a type name when the label is empty.
            if (path.Length == 0)
                return DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new FileEntry(
                        d.Name.TrimEnd('\\') + " " + (d.VolumeLabel.Length > 0 ? d.VolumeLabel : DriveName(d.DriveType)),
                        d.RootDirectory.FullName, true, 0, null, "", -1, false)
                { IsDrive = true }).ToList();
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Klasör bulunamadı.");
            var result = new List<FileEntry>();
            // Skips entries that can't be read and system-attributed entries, instead of failing
            // the whole listing.
            foreach (var item in dir.EnumerateFileSystemInfos("*",
                         new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System }))
            {
                // Checked once per entry, so a long enumeration stops soon after a newer
                // navigation cancels it.
                ct.ThrowIfCancellationRequested();
                result.Add(item is DirectoryInfo d
                    ? new FileEntry(d.Name, d.FullName, true, 0, d.LastWriteTime, "", -1, d.LinkTarget != null)
                    : new FileEntry(item.Name, item.FullName, false, ((FileInfo)item).Length, item.LastWriteTime, "", -1, false));
            }
            return result;
        }, ct);
    }

    static string DriveName(DriveType type) => type switch
    {
        DriveType.Removable => "Çıkarılabilir disk",
        DriveType.Network => "Ağ sürücüsü",
        DriveType.CDRom => "CD/DVD",
        _ => "Yerel disk",
    };

    public static string LocalParent(string path)
    {
        var parent = Path.GetDirectoryName(path.TrimEnd('\\'));
        // Example: "C:\Users\" trims to "C:\Users" and its parent is "C:\". For "C:\" the trimmed
        // "C:" is only 2 characters, so the result is "", which lists the drives.
        return parent is { Length: > 0 } && path.TrimEnd('\\').Length > 2 ? parent : "";
    }

    /// <summary>
    /// Compares entries for the view using the pane's current `_sortBy` and `_ascending`, read at
    /// each refresh.
    /// </summary>
    sealed class Sorter : IComparer
    {
        readonly FilePane pane;
        public Sorter(FilePane pane) => this.pane = pane;

        public int Compare(object? x, object? y)
        {
            if (x is not FileEntry a || y is not FileEntry b) return 0;
            // Returned before the direction is applied, so folders stay above files in both
            // ascending and descending order.
            if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
            var c = pane._sortBy switch
            {
                "Size" => a.Size.CompareTo(b.Size),
                "Modified" => Nullable.Compare(a.Modified, b.Modified),
                "TypeText" => string.Compare(a.TypeText, b.TypeText, StringComparison.CurrentCultureIgnoreCase),
                "Permissions" => string.CompareOrdinal(a.Permissions, b.Permissions),
                _ => 0,
            };
            // Ties, and the "Name" key (which falls into the default 0), are decided by a
            // culture-aware, case-insensitive name comparison.
            if (c == 0) c = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            return pane._ascending ? c : -c;
        }
    }
}
