/*
 * Hosts a two-pane database workspace. The left pane is a tree of saved connections whose
 * databases, object folders, objects and columns load lazily, each only when its parent is first
 * expanded. The right pane holds query tabs, table-data tabs and a query-history tab. Connections
 * and history are read from DbStore when the control is built. One DbMetadata per connection Id is
 * kept in a cache and shared by the tree and every tab of that connection. Each executed query is
 * added to the front of the history, which is then written by a chain of background saves.
 * DisposeAllAsync waits for the last of those saves, then disposes the tabs and the cached
 * metadata.
 */
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// "Veritabanı" sekmesinin kökü: SQL Server / MySQL / PostgreSQL / SQLite'ta SQL çalıştırma,
/// tablo verisi düzenleme, nesne gezgini. Sorgu geçmişi dosyaya yazılır.
/// </summary>
public sealed class DatabaseView : UserControl
{
    /// <summary>Excel'de aç → dosya yolu.</summary>
    public Action<string>? OpenInSpreadsheet { get; set; }

    /// <summary>Açık sekmelerin etiketleri.</summary>
    public IEnumerable<object?> OpenTabs => _tabs.Items.OfType<TabItem>().Select(t => t.Tag);
    /// <summary>
    /// Freezing makes a brush read-only, so these static brushes can be shared by every instance
    /// and every element without change tracking.
    /// </summary>
    private static SolidColorBrush Frozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }
    private static readonly Brush Bar = Frozen(Color.FromRgb(247, 247, 247));
    private static readonly Brush Line = Frozen(Color.FromRgb(221, 221, 221));
    private static readonly Brush Muted = Frozen(Color.FromRgb(119, 119, 119));
    /// <summary>
    /// WPF treats the comma list as a fallback chain: the second icon font is used when the first
    /// is not installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly Brush SqlServerColor = Frozen(Color.FromRgb(196, 43, 28));
    private static readonly Brush MySqlColor = Frozen(Color.FromRgb(0, 117, 143));
    private static readonly Brush PostgreSqlColor = Frozen(Color.FromRgb(51, 103, 145));
    private static readonly Brush SqliteColor = Frozen(Color.FromRgb(16, 124, 65));

    /// <summary>
    /// Builds a flat icon button. Focusable is false so a click does not take keyboard focus away
    /// from, for example, the SQL editor.
    /// </summary>
    private static Button Glyph(string glyph, string tip, Action action)
    {
        Button button = new()
        {
            Content = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            Width = 30,
            Height = 28,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tip
        };
        // The click handler ignores its sender and arguments and simply runs the given action.
        button.Click += (_, _) => action();
        return button;
    }

    private readonly TreeView _tree;
    private readonly TabControl _tabs;
    private readonly TextBlock _empty;
    /// <summary>
    /// Keyed by connection Id and filled on demand by MetadataFor. EditConnectionAsync removes and
    /// disposes an entry; DisposeAllAsync disposes all of them at shutdown.
    /// </summary>
    private readonly Dictionary<string, DbMetadata> _metadata = [];
    /// <summary>
    /// Every change to this list is written through DbStore.SaveConnections and followed by
    /// BuildTree, so the file and the tree stay in step with it.
    /// </summary>
    private List<DbConnectionInfo> _connections;
    /// <summary>
    /// Newest entry first; the Executed handler in NewQuery trims it to MaxHistory.
    /// </summary>
    private readonly List<QueryHistoryEntry> _history;
    private const int MaxHistory = 500;
    /// <summary>
    /// Tail of a chain of history saves. Each new save is queued as a continuation of this task, so
    /// writes run one at a time and in order. It starts completed so the first save runs at once.
    /// </summary>
    private Task _historySave = Task.CompletedTask;

    public DatabaseView()
    {
        _tree = new TreeView { BorderThickness = new Thickness(0), Padding = new Thickness(2, 4, 2, 4) };
        _tabs = new TabControl { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0) };
        _empty = new TextBlock
        {
            Text = "Soldan bir bağlantı seçip \"Yeni SQL\" deyin ya da bir tabloya çift tıklayın.\n" +
                   "Bağlantı yoksa + ile ekleyin.",
            Foreground = Muted, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // Both lists are loaded synchronously while the control is being built, before the tree
        // exists.
        _connections = DbStore.LoadConnections();
        _history = DbStore.LoadHistory();

        // ── Sol panel: bağlantılar + nesne gezgini + araçlar ────────────────────
        WrapPanel tools = new() { Margin = new Thickness(4) };
        // The returned task is discarded: the dialog runs modally, and nothing here waits for it.
        tools.Children.Add(Glyph("\uE710", "Yeni bağlantı", () => _ = AddConnectionAsync()));
        tools.Children.Add(Glyph("\uE8A5", "Yeni SQL (Ctrl+N)", () => NewQuery()));
        // SelectedConnection falls back to the first saved connection, so with nothing selected
        // this edits the first connection in list order.
        tools.Children.Add(Glyph("\uE70F", "Bağlantıyı düzenle", () => { if (SelectedConnection is { } info) _ = EditConnectionAsync(info); }));
        tools.Children.Add(Glyph("\uE74D", "Bağlantıyı sil", () => { if (SelectedConnection is { } info) DeleteConnection(info); }));
        tools.Children.Add(Glyph("\uE72C", "Yenile", RefreshSelected));
        tools.Children.Add(Glyph("\uE81C", "Sorgu geçmişi", () => ShowHistory()));

        // Recycling virtualization reuses item containers, which keeps large object lists
        // responsive.
        VirtualizingPanel.SetIsVirtualizing(_tree, true);
        VirtualizingPanel.SetVirtualizationMode(_tree, VirtualizationMode.Recycling);
        // A single shared menu whose items BuildTreeMenu clears and refills each time it opens.
        _tree.ContextMenu = new ContextMenu();
        _tree.ContextMenuOpening += (_, e) => BuildTreeMenu(e);

        // Düğümlere yalnız genişletilince içerik yüklenir.
        _tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(async (_, e) =>
        {
            // Expanded bubbles up from nested items, so OriginalSource identifies the item that
            // actually expanded. Loading runs only when that item's sole child is a LeafNode
            // placeholder, so an item that has already loaded does not reload on re-expand. An
            // empty folder's "(yok)" row is also a LeafNode, so that folder does reload.
            if (e.OriginalSource is TreeViewItem item && item.Items.Count == 1 && item.Items[0] is TreeViewItem child && child.Tag is LeafNode)
                await LoadChildrenAsync(item);
        }));
        // FindItem resolves the innermost TreeViewItem under the mouse. The event is marked
        // handled only for object items, so other items keep the TreeView's default double-click
        // behaviour.
        _tree.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && FindItem(source) is { } item)
            {
                OnDoubleClick(item);
                e.Handled = item.Tag is ObjectNode;
            }
        };

        // The toolbar is docked to the top; the tree, added last, fills the rest because
        // LastChildFill defaults to true.
        DockPanel left = new();
        Border toolsBorder = new() { Background = Bar, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = tools };
        DockPanel.SetDock(toolsBorder, Dock.Top);
        left.Children.Add(toolsBorder);
        left.Children.Add(_tree);

        // ── Sağ: sekmeler + boş yazı ────────────────────────────────────────────
        Grid right = new();
        // The hint text and the tab control share one grid cell; at any time only one of them is
        // visible.
        right.Children.Add(_empty);
        right.Children.Add(_tabs);
        // A safety net for the empty hint; AddTab and CloseTabAsync also set both visibilities
        // directly.
        _tabs.SelectionChanged += (_, _) => _empty.Visibility = _tabs.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Three columns: the tree (270 wide, at least 160), a 5-wide splitter, and the star-sized
        // tab area (at least 300).
        Grid root = new() { ColumnDefinitions = { new() { Width = new GridLength(270), MinWidth = 160 }, new() { Width = new GridLength(5) }, new() { MinWidth = 300 } } };
        root.Children.Add(left);
        GridSplitter splitter = new() { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Line };
        Grid.SetColumn(splitter, 1);
        root.Children.Add(splitter);
        Grid.SetColumn(right, 2);
        root.Children.Add(right);

        Content = root;
        Background = Brushes.White;
        // The tab control stays collapsed until AddTab shows it.
        _tabs.Visibility = Visibility.Collapsed;
        BuildTree();
    }

    /// <summary>
    /// Walks from the selected item up through parent containers; the walk stops at the TreeView
    /// itself, which is not a TreeViewItem. It returns the first connection found. When the
    /// selection is empty or sits above any connection, for example on a group folder, it falls
    /// back to the first saved connection, or null when none exist.
    /// </summary>
    private DbConnectionInfo? SelectedConnection
    {
        get
        {
            for (var item = _tree.SelectedItem as TreeViewItem; item is not null;
                 item = ItemsControl.ItemsControlFromItemContainer(item) as TreeViewItem)
                if (item.Tag is ConnectionNode n) return n.Info;
            return _connections.FirstOrDefault();
        }
    }

    /// <summary>
    /// Same upward walk, looking for a database node. The result is null when the selection is on
    /// or above a connection, and always null for SQLite, whose folders hang directly under the
    /// connection without a database node.
    /// </summary>
    private string? SelectedDatabase
    {
        get
        {
            for (var item = _tree.SelectedItem as TreeViewItem; item is not null;
                 item = ItemsControl.ItemsControlFromItemContainer(item) as TreeViewItem)
                if (item.Tag is DatabaseNode n) return n.Database;
            return null;
        }
    }

    /// <summary>
    /// These records are the Tag of each tree item and mark its level. LoadChildrenAsync,
    /// RefreshSelected and the context menu all switch on them.
    /// </summary>
    private sealed record ConnectionNode(DbConnectionInfo Info);
    private sealed record DatabaseNode(DbConnectionInfo Info, string Database);
    private sealed record FolderNode(DbConnectionInfo Info, string Database, DbObjectKind Kind);
    private sealed record ObjectNode(DbConnectionInfo Info, string Database, DbObjectRef Object);
    /// <summary>
    /// Marks a lazy-load placeholder, and also the "(yok)" row of an empty folder.
    /// </summary>
    private sealed record LeafNode;      // tembel yükleme yer tutucu
    /// <summary>
    /// Tag of the history tab, used both to find that tab and to refresh it.
    /// </summary>
    private sealed record HistoryMarker; // açık sorgu geçmişi sekmesi

    /// <summary>Bağlantı başına meta veri önbelleği; aynı bağlantının sekmeleri paylaşır.</summary>
    public DbMetadata MetadataFor(DbConnectionInfo info)
        => _metadata.TryGetValue(info.Id, out DbMetadata? found) ? found : _metadata[info.Id] = new DbMetadata(info);

    // ── Ağaç ───────────────────────────────────────────────────────────────────

    private static FrameworkElement Header(string glyph, string text, Brush? color = null, string? detail = null)
    {
        // Layout: the icon glyph, the main text, then an optional muted detail in a smaller font,
        // preceded by two spaces.
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = 12, Foreground = color ?? Muted,
            Margin = new Thickness(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        if (detail is not null)
            panel.Children.Add(new TextBlock { Text = "  " + detail, Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Any kind other than the three listed, SQLite included, gets the SQLite colour.
    /// </summary>
    private static Brush KindColor(DbKind kind) => kind switch
    {
        DbKind.SqlServer => SqlServerColor,
        DbKind.MySql => MySqlColor,
        DbKind.PostgreSql => PostgreSqlColor,
        _ => SqliteColor
    };

    /// <summary>
    /// Rebuilds the whole tree from _connections, so expansion state and every loaded child are
    /// discarded.
    /// </summary>
    private void BuildTree()
    {
        _tree.Items.Clear();
        // With no connections the tree holds a single add item. Both selecting it and
        // double-clicking it open the add dialog.
        if (_connections.Count == 0)
        {
            TreeViewItem addNew = new() { Header = Header("\uE710", "Bağlantı ekle…", Brushes.SteelBlue) };
            addNew.MouseDoubleClick += (_, _) => _ = AddConnectionAsync();
            addNew.Selected += (_, _) => _ = AddConnectionAsync();
            _tree.Items.Add(addNew);
            return;
        }
        // Bağlantılar klasör adına göre gruplanır; tek klasör varsa klasör düğümü atlanır.
        bool grouped = _connections.Select(c => c.FolderName).Distinct().Count() > 1;
        // Groups are sorted by folder name and connections by display name, both with the current
        // culture's string comparison.
        foreach (IGrouping<string, DbConnectionInfo> folder in _connections
                     .GroupBy(c => c.FolderName)
                     .OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            ItemCollection target = _tree.Items;
            if (grouped)
            {
                TreeViewItem folderItem = new() { Header = Header("\uE8B7", folder.Key), IsExpanded = true };
                _tree.Items.Add(folderItem);
                target = folderItem.Items;
            }
            foreach (DbConnectionInfo info in folder.OrderBy(c => c.DisplayName, StringComparer.CurrentCulture))
                target.Add(Lazy(Header("\uE1DB", info.DisplayName, KindColor(info.Kind), info.KindText), new ConnectionNode(info)));
        }
    }

    /// <summary>
    /// The single placeholder child makes the expander arrow appear, and it is the signal the
    /// Expanded handler uses to start loading.
    /// </summary>
    private static TreeViewItem Lazy(object header, object tag)
    {
        TreeViewItem item = new() { Header = header, Tag = tag };
        item.Items.Add(new TreeViewItem { Header = Header("\uE895", "Yükleniyor…"), Tag = new LeafNode() });
        return item;
    }

    /// <summary>
    /// Climbs visual parents from the hit element and returns the nearest TreeViewItem, or null
    /// when the click was outside any item.
    /// </summary>
    private static TreeViewItem? FindItem(DependencyObject d)
    {
        for (DependencyObject? c = d; c is not null; c = VisualTreeHelper.GetParent(c))
            if (c is TreeViewItem item) return item;
        return null;
    }

    private async Task LoadChildrenAsync(TreeViewItem item)
    {
        // The placeholder is removed before loading. A failure further down replaces any partial
        // children with one error row.
        item.Items.Clear();
        try
        {
            switch (item.Tag)
            {
                case ConnectionNode { Info: var info }:
                {
                    DbMetadata metadata = MetadataFor(info);
                    List<string> databases = await metadata.DatabasesAsync();
                    // LastConnected is set only after DatabasesAsync returns without throwing.
                    info.LastConnected = DateTime.Now;
                    // SQLite has no database level: the "main" objects are loaded and the folders
                    // are attached straight to the connection item.
                    if (info.Kind == DbKind.Sqlite)
                    {
                        await metadata.ObjectsAsync("main");
                        AddFolders(item, info, "main");
                        break;
                    }
                    foreach (string db in databases)
                        item.Items.Add(Lazy(Header("\uE1D3", db, KindColor(info.Kind)), new DatabaseNode(info, db)));
                    break;
                }
                case DatabaseNode { Info: var info, Database: var db }:
                    // The objects must be loaded first, because AddFolders counts them
                    // synchronously through CachedObjects.
                    await MetadataFor(info).ObjectsAsync(db);
                    AddFolders(item, info, db);
                    break;
                case FolderNode { Info: var info, Database: var db, Kind: var kind }:
                    foreach (DbObjectRef o in (await MetadataFor(info).ObjectsAsync(db)).Where(o => o.Kind == kind))
                    {
                        string icon = o.Kind == DbObjectKind.Table ? "\uE80A" : o.Kind == DbObjectKind.View ? "\uE890" : "\uE943";
                        // Tables and views get a lazy placeholder so their columns can be expanded
                        // later; procedures and functions become plain leaves without an expander.
                        TreeViewItem child = o.Kind is DbObjectKind.Table or DbObjectKind.View
                            ? Lazy(Header(icon, o.Display), new ObjectNode(info, db, o))   // sütunları sonra
                            : new TreeViewItem { Header = Header(icon, o.Display), Tag = new ObjectNode(info, db, o) };
                        item.Items.Add(child);
                    }
                    // An empty folder shows "(yok)" tagged as LeafNode, which matches the Expanded
                    // handler's test, so re-expanding that folder loads it again.
                    if (item.Items.Count == 0)
                        item.Items.Add(new TreeViewItem { Header = new TextBlock { Text = "(yok)", Foreground = Muted }, Tag = new LeafNode() });
                    break;
                case ObjectNode { Info: var info, Database: var db, Object: var o }:
                    // Primary-key columns get their own glyph and a goldenrod colour. The detail
                    // shows the type, plus a "boş olamaz" suffix when the column is not nullable.
                    foreach (DbColumn c in await MetadataFor(info).ColumnsAsync(db, o))
                        item.Items.Add(new TreeViewItem
                        {
                            Header = Header(c.PrimaryKey ? "\uE8D7" : "\uE8A9", c.Name, c.PrimaryKey ? Brushes.Goldenrod : null,
                                            c.Type + (c.Nullable ? "" : " · boş olamaz")),
                            Tag = c
                        });
                    break;
            }
        }
        catch (Exception ex)
        {
            // The error row has no Tag, so collapsing and re-expanding does not retry; Yenile
            // (RefreshSelected) puts a placeholder back and retries the load.
            item.Items.Clear();
            item.Items.Add(new TreeViewItem { Header = new TextBlock { Text = "Bağlanılamadı: " + ex.Message, Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 } });
        }
    }

    /// <summary>
    /// Adds folders in a fixed order. Tables and views always appear, even at count 0; procedures
    /// and functions appear only when present. Example: 3 tables, no views, no procedures, 2
    /// functions gives Tablolar 3, Görünümler 0, Fonksiyonlar 2.
    /// </summary>
    private void AddFolders(TreeViewItem parent, DbConnectionInfo info, string db)
    {
        IReadOnlyList<DbObjectRef> objects = MetadataFor(info).CachedObjects(db);
        foreach ((DbObjectKind kind, string label) in
                 new[] { (DbObjectKind.Table, "Tablolar"), (DbObjectKind.View, "Görünümler"), (DbObjectKind.Procedure, "Saklı yordamlar"), (DbObjectKind.Function, "Fonksiyonlar") })
        {
            int count = objects.Count(o => o.Kind == kind);
            if (count == 0 && kind is not (DbObjectKind.Table or DbObjectKind.View)) continue;
            parent.Items.Add(Lazy(Header("\uE8B7", label, null, count.ToString()), new FolderNode(info, db, kind)));
        }
    }

    /// <summary>
    /// Tables and views open as editable data tabs; any other object opens its definition script in
    /// a new SQL tab.
    /// </summary>
    private void OnDoubleClick(TreeViewItem item)
    {
        if (item.Tag is not ObjectNode { Info: var info, Database: var db, Object: var o }) return;
        if (o is { Kind: DbObjectKind.Table or DbObjectKind.View }) OpenData(info, db, o);
        else _ = OpenScriptAsync(info, db, o);
    }

    /// <summary>
    /// With no selection, every cache is invalidated and the tree is rebuilt. Otherwise only the
    /// selected connection, or the selected node's whole database, is invalidated. The item is then
    /// collapsed, given a fresh placeholder and expanded again. Collapsing first matters: setting
    /// IsExpanded to true on an already expanded item raises no Expanded event, so nothing would
    /// reload.
    /// </summary>
    private void RefreshSelected()
    {
        if (_tree.SelectedItem is not TreeViewItem item)
        {
            foreach (DbMetadata m in _metadata.Values) m.Invalidate();
            BuildTree();
            return;
        }
        switch (item.Tag)
        {
            case ConnectionNode { Info: var info }: MetadataFor(info).Invalidate(); break;
            case DatabaseNode { Info: var info, Database: var db }: MetadataFor(info).Invalidate(db); break;
            case FolderNode { Info: var info, Database: var db }: MetadataFor(info).Invalidate(db); break;
            case ObjectNode { Info: var info, Database: var db }: MetadataFor(info).Invalidate(db); break;
            // Column rows, group folders and error rows have nothing to refresh, so the method
            // returns without changing them.
            default: return;
        }
        item.IsExpanded = false;
        item.Items.Clear();
        item.Items.Add(new TreeViewItem { Header = Header("\uE895", "Yükleniyor…"), Tag = new LeafNode() });
        item.IsExpanded = true;
    }

    private static MenuItem Item(string header, Action action)
    {
        MenuItem item = new() { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Starts at the item under the mouse and walks up its parents until one adds menu entries. A
    /// right-click on a column therefore shows its table's menu, and one on a SQLite folder shows
    /// the connection menu. If nothing qualifies, for example on a group folder, the event is
    /// marked handled so an empty menu does not open.
    /// </summary>
    private void BuildTreeMenu(ContextMenuEventArgs e)
    {
        ContextMenu menu = _tree.ContextMenu!;
        menu.Items.Clear();
        TreeViewItem? item = e.OriginalSource is DependencyObject d ? FindItem(d) : null;
        for (; item is not null && menu.Items.Count == 0; item = ItemsControl.ItemsControlFromItemContainer(item) as TreeViewItem)
            switch (item.Tag)
            {
                case ConnectionNode { Info: var info }:
                    ConnectionMenu(menu, info);
                    break;
                case DatabaseNode { Info: var info, Database: var db }:
                    menu.Items.Add(Item("Yeni SQL", () => NewQuery(info, db)));
                    break;
                case ObjectNode { Info: var info, Database: var db, Object: var o }:
                    ObjectMenu(menu, info, db, o);
                    break;
            }
        if (menu.Items.Count == 0) e.Handled = true;
    }

    private void ConnectionMenu(ContextMenu menu, DbConnectionInfo info)
    {
        menu.Items.Add(Item("Yeni SQL", () => NewQuery(info)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Düzenle…", () => _ = EditConnectionAsync(info)));
        menu.Items.Add(Item("Kopyasını oluştur", () => DuplicateConnection(info)));
        menu.Items.Add(Item("Sil", () => DeleteConnection(info)));
    }

    private void ObjectMenu(ContextMenu menu, DbConnectionInfo info, string db, DbObjectRef o)
    {
        // The dialect supplies kind-specific SQL text and quoting for the entries below.
        DbDialect dialect = DbDialect.For(info.Kind);
        if (o.Kind is DbObjectKind.Table or DbObjectKind.View)
        {
            // Opens a new tab with a top-1000 SELECT and runs it at once.
            menu.Items.Add(Item("İlk 1000 satır", () => _ = RunNewQueryAsync(info, db, dialect.SelectTop(o, 1000))));
            menu.Items.Add(Item("Veriyi düzenle", () => OpenData(info, db, o)));
            menu.Items.Add(Item("SELECT yaz", () => _ = WriteSelectAsync(info, db, o)));
        }
        menu.Items.Add(Item(o.Kind == DbObjectKind.Table ? "CREATE betiğini göster" : "Tanımını göster", () => _ = OpenScriptAsync(info, db, o)));
        menu.Items.Add(new Separator());
        // Clipboard.SetText throws COMException when another process is holding the clipboard; the
        // copy then fails silently.
        menu.Items.Add(Item("Adını kopyala", () => { try { Clipboard.SetText(dialect.QualifiedName(o)); } catch (COMException) { } }));
    }

    // ── Bağlantılar ────────────────────────────────────────────────────────────

    /// <summary>Oturum kaydı için açık SQL sekmeleri: bağlantı kimliği, veritabanı ve metin.</summary>
    public IEnumerable<(string ConnectionId, string Database, string Sql)> QueryTabs()
        => _tabs.Items.OfType<TabItem>().Select(t => t.Tag).OfType<QueryTab>().Select(q => (q.Info.Id, q.Database, q.Editor.Text));
    /// <summary>
    /// Set to true here whenever a query tab is opened, edited, switched to another database or
    /// closed; nothing in this class sets it back to false.
    /// </summary>
    public bool SessionDirty { get; set; }
    /// <summary>
    /// Returns null when no saved connection has this Id.
    /// </summary>
    public DbConnectionInfo? ConnectionById(string id) => _connections.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// The new connection is kept only when the modal dialog returns true. The closing await only
    /// makes the method awaitable; all the work is synchronous.
    /// </summary>
    public async Task AddConnectionAsync()
    {
        DbConnectionDialog dialog = new(null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        _connections.Add(dialog.Result!);
        DbStore.SaveConnections(_connections);
        BuildTree();
        await Task.CompletedTask;
    }

    private async Task EditConnectionAsync(DbConnectionInfo info)
    {
        DbConnectionDialog dialog = new(info) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // The edited connection replaces the entry that has the same Id, at the same position in
        // the list.
        var index = _connections.FindIndex(c => c.Id == info.Id);
        _connections[index] = dialog.Result!;
        DbStore.SaveConnections(_connections);
        // The cached metadata is removed and disposed so the next MetadataFor call builds a new
        // DbMetadata from the edited settings.
        if (_metadata.Remove(info.Id, out DbMetadata? old)) await old.DisposeAsync();
        BuildTree();
    }

    private void DeleteConnection(DbConnectionInfo info)
    {
        if (MessageBox.Show(Window.GetWindow(this), $"\"{info.DisplayName}\" bağlantısı silinsin mi? (Veritabanına dokunulmaz.)",
                            "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Removes every saved entry with this Id, then saves and rebuilds the tree.
        _connections.RemoveAll(c => c.Id == info.Id);
        DbStore.SaveConnections(_connections);
        BuildTree();
    }

    private void DuplicateConnection(DbConnectionInfo info)
    {
        // The copy gets a new Id ("N" format: 32 hex digits, no hyphens), so it also gets its own
        // metadata cache entry and its own history identity.
        DbConnectionInfo copy = info.Clone();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name = info.DisplayName + " (kopya)";
        _connections.Add(copy);
        DbStore.SaveConnections(_connections);
        BuildTree();
    }

    // ── Sekmeler ───────────────────────────────────────────────────────────────

    /// <summary>Yeni SQL sekmesi açar; bağlantı yoksa bağlantı ekleme penceresi açılır.</summary>
    public QueryTab NewQuery(DbConnectionInfo? info = null, string? database = null, string sql = "")
    {
        // If no connection is given, the selected connection is used. If none exists at all, the
        // add dialog opens and null is returned despite the declared type, so callers must check
        // for null.
        info ??= SelectedConnection;
        if (info is null) { _ = AddConnectionAsync(); return null!; }
        // A database is inherited from the tree only when the tab is for the selected connection,
        // so a tab on another connection never gets that connection's database.
        QueryTab tab = new(MetadataFor(info), database ?? (info == SelectedConnection ? SelectedDatabase : null), sql)
        {
            OpenInSpreadsheet = path => OpenInSpreadsheet?.Invoke(path)
        };
        tab.Executed += (_, entry) =>
        {
            // Newest entry first. With 501 entries, RemoveRange(500, 1) drops the single oldest
            // one.
            _history.Insert(0, entry);
            if (_history.Count > MaxHistory) _history.RemoveRange(MaxHistory, _history.Count - MaxHistory);
            // Arka planda ve sıralı yazılır.
            var snapshot = _history.ToList();
            // ContinueWith runs the save on the thread pool after the previous save; with default
            // options it runs even if the previous save faulted, so one failed write does not stop
            // later ones.
            _historySave = _historySave.ContinueWith(_ => DbStore.SaveHistory(snapshot), TaskScheduler.Default);
            // If the history tab is open, it is rebound to a fresh copy, because its list shows a
            // copy and not the live list.
            if (_tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag is HistoryMarker) is { Content: ListView list })
                list.ItemsSource = _history.ToList();
        };
        // AddTab stores the title TextBlock in the header panel's Tag; the DatabaseChanged handler
        // relies on that layout to rename the tab.
        TabItem item = AddTab(tab, tab.Title, tab.View, KindColor(info.Kind));
        tab.DatabaseChanged += (_, _) =>
        {
            ((TextBlock)((StackPanel)item.Header).Tag).Text = tab.Title;
            SessionDirty = true;
        };
        tab.Editor.TextChanged += (_, _) => SessionDirty = true;
        SessionDirty = true;
        // Focus is deferred to Input priority, so pending layout and Loaded work for the new tab
        // run first.
        Dispatcher.BeginInvoke(() => tab.Editor.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        return tab;
    }

    private async Task RunNewQueryAsync(DbConnectionInfo info, string db, string sql)
    {
        QueryTab tab = NewQuery(info, db, sql);
        // Null means no connection existed and the add dialog was shown instead, so there is
        // nothing to run.
        if (tab is not null) await tab.RunAsync(true);
    }

    /// <summary>
    /// Builds a SELECT from the dialect-quoted column names joined by a comma, a newline and seven
    /// spaces, so each name lines up under the first one after "SELECT ". Any failure, or an empty
    /// column list, leaves "*". WHERE 1 = 1 lets the user add conditions that each start with AND.
    /// </summary>
    private async Task WriteSelectAsync(DbConnectionInfo info, string db, DbObjectRef o)
    {
        DbDialect dialect = DbDialect.For(info.Kind);
        string columns = "*";
        try
        {
            var cols = await MetadataFor(info).ColumnsAsync(db, o);
            if (cols.Count > 0)
                columns = string.Join(",\n       ", cols.Select(c => dialect.Quote(c.Name)));
        }
        catch { /* sütun okunamadı; yıldız kalır */ }
        NewQuery(info, db, $"SELECT {columns}\nFROM {dialect.QualifiedName(o)}\nWHERE 1 = 1\n");
    }

    private async Task OpenScriptAsync(DbConnectionInfo info, string db, DbObjectRef o)
    {
        string text;
        // A failed lookup becomes an SQL comment in the new tab instead of an exception.
        try { text = await MetadataFor(info).CreateScriptAsync(db, o); }
        catch (Exception ex) { text = "-- Betik alınamadı: " + ex.Message; }
        NewQuery(info, db, text + "\n");
    }

    public void OpenData(DbConnectionInfo info, string db, DbObjectRef o)
    {
        // An open data tab is reused when its connection Id, database and object all match; the
        // object is compared with ==.
        TabItem? existing = _tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag is TableDataTab d && d.Info.Id == info.Id && d.Database == db && d.Table == o);
        if (existing is not null) { _tabs.SelectedItem = existing; return; }
        TableDataTab tab = new(MetadataFor(info), db, o);
        AddTab(tab, tab.Title, tab.View, KindColor(info.Kind));
    }

    /// <summary>Sorgu geçmişi sekmesini açar ya da öne getirir.</summary>
    private void ShowHistory()
    {
        // Açıksa yenisini açma, üstüne gel.
        if (_tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag is HistoryMarker) is { } existing)
        {
            // The history tab is only brought to the front; no second one is created.
            _tabs.SelectedItem = existing;
            return;
        }
        // Geçmiş tüm bağlantıları kapsar; çift tıklanan kayıt kendi bağlantısında açılır.
        ListView list = new() { ItemsSource = _history.ToList(), BorderThickness = new Thickness(0) };
        GridViewColumn Column(string header, string path, double width)
            => new() { Header = header, Width = width, DisplayMemberBinding = new System.Windows.Data.Binding(path) };
        GridView grid = new();
        grid.Columns.Add(Column("Zaman", nameof(QueryHistoryEntry.TimeText), 110));
        grid.Columns.Add(Column("Bağlantı", nameof(QueryHistoryEntry.Connection), 140));
        grid.Columns.Add(Column("Veritabanı", nameof(QueryHistoryEntry.Database), 120));
        grid.Columns.Add(Column("Sonuç", nameof(QueryHistoryEntry.ResultText), 120));
        grid.Columns.Add(Column("Sorgu", nameof(QueryHistoryEntry.Summary), 700));
        list.View = grid;
        list.ToolTip = "Çift tıklayınca sorgu yeni bir SQL sekmesinde açılır";
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is not QueryHistoryEntry entry) return;
            // The entry's connection is matched by display name, so with duplicate names the first
            // match wins. With no match, SelectedConnection is used, which falls back to the first
            // connection; if there are no connections at all, nothing opens.
            DbConnectionInfo info = _connections.FirstOrDefault(c => c.DisplayName == entry.Connection) ?? SelectedConnection!;
            // An empty database text is passed as null so that NewQuery can fall back to the
            // selected database.
            if (info is not null) NewQuery(info, entry.Database.Length > 0 ? entry.Database : null, entry.Sql);
        };
        AddTab(new HistoryMarker(), "Sorgu geçmişi", list, Muted);
    }

    /// <summary>
    /// The header is a coloured strip, the title (trimmed with an ellipsis beyond 240), and a close
    /// button. The header's Tag keeps the title TextBlock so NewQuery can rename the tab later. A
    /// middle click on the header also closes it.
    /// </summary>
    private TabItem AddTab(object tag, string title, FrameworkElement content, Brush color)
    {
        TextBlock titleBlock = new() { Text = title, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis };
        Button close = new()
        {
            Content = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 9,
            Width = 18, Height = 18, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = false,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Kapat (Ctrl+W)"
        };
        Border marker = new() { Width = 3, Background = color, Margin = new Thickness(0, 1, 6, 1) };
        StackPanel header = new() { Orientation = Orientation.Horizontal, Tag = titleBlock };
        header.Children.Add(marker);
        header.Children.Add(titleBlock);
        header.Children.Add(close);

        TabItem item = new() { Header = header, Content = content, Tag = tag };
        close.Click += (_, _) => _ = CloseTabAsync(item);
        header.MouseUp += (_, e) => { if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) _ = CloseTabAsync(item); };
        _tabs.Items.Add(item);
        _tabs.SelectedItem = item;
        _tabs.Visibility = Visibility.Visible;
        _empty.Visibility = Visibility.Collapsed;
        return item;
    }

    /// <summary>
    /// Closes the given tab, or the selected one. A data tab with pending changes is saved first;
    /// if SaveAsync returns false, the tab stays open. The tab is removed before it is disposed,
    /// and disposing its IAsyncDisposable tag closes that tab's connection.
    /// </summary>
    public async Task CloseTabAsync(TabItem? item = null)
    {
        item ??= _tabs.SelectedItem as TabItem;
        if (item is null) return;
        if (item.Tag is TableDataTab data && data.CommitAndCheckChanges()
            && !await data.SaveAsync()) return;
        _tabs.Items.Remove(item);
        if (item.Tag is QueryTab) SessionDirty = true;
        if (item.Tag is IAsyncDisposable d) await d.DisposeAsync();   // bağlantıyı kapat
        if (_tabs.Items.Count == 0)
        {
            _tabs.Visibility = Visibility.Collapsed;
            _empty.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Sıradaki/önceki sekmeye geç.</summary>
    public void CycleTab(int direction)
    {
        // With fewer than two tabs there is nothing to cycle to.
        if (_tabs.Items.Count < 2) return;
        // Adding Count keeps the index non-negative for a direction of -1. Example: 3 tabs at
        // index 0 with direction -1 gives (0 - 1 + 3) % 3 = 2, wrapping to the last tab.
        _tabs.SelectedIndex = (_tabs.SelectedIndex + direction + _tabs.Items.Count) % _tabs.Items.Count;
    }

    /// <summary>Pencere kapanırken: kaydedilmemiş değişiklik varsa önce kaydedilir. False → kapatma iptal.</summary>
    public bool ConfirmClose()
    {
        // Collects the data tabs that still have pending edits after CommitAndCheckChanges; with
        // none, the window may close.
        List<TableDataTab> dirty = _tabs.Items.OfType<TabItem>().Select(t => t.Tag).OfType<TableDataTab>().Where(t => t.CommitAndCheckChanges()).ToList();
        if (dirty.Count == 0) return true;
        // Önce kaydedilir; tümü başarılıysa pencere kapatılır.
        _ = SaveThenCloseAsync(dirty, Window.GetWindow(this)!);
        return false;
    }

    private static async Task SaveThenCloseAsync(List<TableDataTab> dirty, Window window)
    {
        foreach (TableDataTab t in dirty)
            if (!await t.SaveAsync()) return;
        window.Close();
    }

    // ── Kapanış ────────────────────────────────────────────────────────────────

    public async Task DisposeAllAsync()
    {
        // Waits for the last queued history write and swallows any error from it; tabs are then
        // disposed from a copy of the tab list, and finally every cached metadata object.
        try { await _historySave; } catch { }   // son kaydı beklet
        foreach (TabItem tab in _tabs.Items.OfType<TabItem>().ToList())
            if (tab.Tag is IAsyncDisposable d) await d.DisposeAsync();
        foreach (DbMetadata m in _metadata.Values) await m.DisposeAsync();
    }
}
