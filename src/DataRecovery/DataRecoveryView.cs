/*
 * Lets the user pick a source, either the Recycle Bin or a drive, and then find, filter, preview
 * and get back deleted files. Bin entries come from RecycleBin and are restored or copied item by
 * item. Drive scans run through a lazily created RecoveryClient, which delivers file batches on
 * another thread into a locked buffer. A 700 ms timer merges that buffer into the master list on
 * the UI thread. RefreshList rebuilds the visible collection from the master list using the
 * current filters and sort order. Recovery, scanning and preview all read the shared `_work`,
 * `_resultsVolume` and `_binShown` state, and `_work` being non-null is what marks the view as
 * busy.
 */
using Zenmetix.App.Core;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>
/// Silinmiş dosyaları bulup kurtarır: Geri Dönüşüm Kutusu'ndaki öğeleri geri getirir ya da kopyalar;
/// disklerde hızlı tarama (dosya tablosundan, adlarıyla) ve derin tarama (içeriklerinden) yapar,
/// bulunanları başka bir diske kaydeder.
/// </summary>
public sealed class DataRecoveryView : UserControl
{
    // Önizleme için okunacak en fazla dosya boyutu.
    private const long PreviewLimit = 40L * 1024 * 1024;

    private static readonly Brush Accent = Frozen(Color.FromRgb(0x00, 0x67, 0xC0));
    private static readonly Brush Muted = Frozen(Color.FromRgb(0x66, 0x66, 0x66));
    private static readonly Brush Line = Frozen(Color.FromRgb(0xDD, 0xDD, 0xDD));
    private static readonly Brush Back = Frozen(Color.FromRgb(0xF3, 0xF4, 0xF6));
    private static readonly Brush WarningBack = Frozen(Color.FromRgb(0xFF, 0xF4, 0xCE));
    private static readonly Brush InfoBack = Frozen(Color.FromRgb(0xE8, 0xF1, 0xFB));
    private static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// A frozen brush is immutable and can be shared across threads. That lets these static brushes
    /// serve every instance of the view.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private readonly IModuleHost _host;
    private readonly ListBox _sources;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly Border _notice;
    private readonly TextBlock _noticeText;
    private readonly StackPanel _actions;
    private readonly Button _quick, _deep, _stop, _refreshBin, _recover, _restore, _copy;
    private readonly ProgressBar _progress;
    private readonly TextBlock _progressText;
    private readonly TextBox _search;
    private readonly ComboBox _typeFilter;
    private readonly ComboBox _stateFilter;
    private readonly TextBlock _count;
    private readonly ListView _list;
    private readonly ContentControl _preview;
    private readonly TextBlock _empty;
    /// <summary>
    /// All three timers are debouncers or batchers. Each restarts or ticks on the UI thread, so
    /// their handlers can touch controls directly.
    /// </summary>
    private readonly DispatcherTimer _mergeTimer, _previewTimer, _searchTimer;

    /// <summary>
    /// Created on the first scan and reused for later scans, reads and previews. Shutdown disposes
    /// it and sets it back to null.
    /// </summary>
    private RecoveryClient? _client;
    /// <summary>
    /// Master list for the current source. Scans and bin loads replace it with a new list. Only
    /// MergeIncoming appends to it in place.
    /// </summary>
    private List<FoundFile> _all = [];
    /// <summary>
    /// Filled from the scan's batch callback off the UI thread. Every read and write happens inside
    /// lock(_incoming).
    /// </summary>
    private readonly List<FoundFile> _incoming = [];      // uyarı iş parçacığında
    /// <summary>
    /// The collection bound to the list view. MergeIncoming appends to it directly so arriving scan
    /// results appear without a full rebuild.
    /// </summary>
    private ObservableCollection<FoundFile> _shown = [];
    /// <summary>
    /// Filter predicate captured by the last RefreshList, including that moment's search text and
    /// combo indexes. MergeIncoming reuses it so new batches are filtered the same way.
    /// </summary>
    private Func<FoundFile, bool> _matches = _ => true;
    /// <summary>
    /// Set when a rebuild was skipped because the view was hidden. While it is set, MergeIncoming
    /// stops appending to `_shown`, and the next visible RefreshList clears it.
    /// </summary>
    private bool _refreshPending;
    /// <summary>
    /// True while RefreshList reassigns ItemsSource and re-adds the selection. The SelectionChanged
    /// handler then ignores those events.
    /// </summary>
    private bool _restoringSelection;
    /// <summary>
    /// Drive letter, without the colon, whose scan results fill `_all`. It is null for the Recycle
    /// Bin or before any scan, and Recover and scan-based previews need it.
    /// </summary>
    private string? _resultsVolume;                       // sonuçların geldiği disk
    private bool _binShown = true;
    private DriveEntry? _drive;
    /// <summary>
    /// Non-null while a scan or recovery runs, and this doubles as the busy flag. The Stop button
    /// cancels it, and the running method disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _work;
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// An empty key means the default ordering in RefreshList: newest deletion or modification
    /// first.
    /// </summary>
    private string _sortKey = "";
    private bool _sortDescending = true;
    private bool _loaded;
    /// <summary>
    /// Increasing id given to each found file. RefreshList uses it to reselect the same items after
    /// a rebuild and to break ties in the default sort.
    /// </summary>
    private int _nextId;

    public DataRecoveryView(IModuleHost host)
    {
        _host = host;
        Background = Back;
        _quick = ActionButton("\uE721", "Hızlı tarama", "Silinen dosyaları dosya tablosundan bulur (adları ve klasörleriyle). Birkaç saniye ile birkaç dakika sürer.", () => Scan(false), primary: true);
        _deep = ActionButton("\uE9F5", "Derin tarama", "Biçimlendirilmiş ya da bozuk disklerde de dosyaları içeriklerinden tanır (resim, belge, video, müzik). Uzun sürer; adlar bulunamaz.", () => Scan(true));
        // Cancelling the token ends a scan with OperationCanceledException. Files already merged
        // stay in the list.
        _stop = ActionButton("\uE71A", "Durdur", "Süren işi durdurur; o ana kadar bulunanlar kalır", () => _work?.Cancel());
        _refreshBin = ActionButton("\uE72C", "Yenile", "Geri Dönüşüm Kutusu'nu yeniden okur", LoadBin);
        _recover = ActionButton("\uE896", "Seçilenleri kurtar…", "Seçilen dosyaları başka bir diskteki klasöre kaydeder", Recover, primary: true);
        _restore = ActionButton("\uE7A7", "Geri getir", "Seçilenleri silindikleri yere geri taşır", RestoreBin, primary: true);
        _copy = ActionButton("\uE74E", "Başka yere kaydet…", "Seçilenlerin bir kopyasını seçtiğiniz klasöre kaydeder (kutudan çıkarmadan)", CopyBin);
        // Stays hidden until UpdateButtons sees `_work` set.
        _stop.Visibility = Visibility.Collapsed;

        // Sol: taranacak sürücü / kaynak
        _sources = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
        // The template is parsed from XAML at runtime and binds to the Glyph, Title and Detail
        // properties of SourceItem.
        _sources.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("""
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <Grid Margin="4,6,4,6">
                <Grid.ColumnDefinitions><ColumnDefinition Width="30"/><ColumnDefinition Width="*"/></Grid.ColumnDefinitions>
                <TextBlock Text="{Binding Glyph}" FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" FontSize="18" Foreground="#0067C0" VerticalAlignment="Center"/>
                <StackPanel Grid.Column="1">
                  <TextBlock Text="{Binding Title}" FontWeight="SemiBold" TextTrimming="CharacterEllipsis"/>
                  <TextBlock Text="{Binding Detail}" Foreground="#666666" FontSize="11" TextTrimming="CharacterEllipsis"/>
                </StackPanel>
              </Grid>
            </DataTemplate>
            """);
        _sources.SelectionChanged += (_, _) => SourceChanged();

        var rescan = new Button
        {
            Content = "Sürücüleri yenile",
            Margin = new Thickness(12, 6, 12, 12),
            Padding = new Thickness(8, 3, 8, 3),
            Cursor = Cursors.Hand,
            ToolTip = "Yeni takılan USB bellek ya da hafıza kartı listede görünsün"
        };
        // LoadSources rebuilds the list and tries to reselect the same drive letter. This button
        // stays enabled during a scan.
        rescan.Click += (_, _) => LoadSources();
        var left = new DockPanel { Background = Brushes.White };
        var sourcesTitle = new TextBlock { Text = "Nereden kurtarılsın?", FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 14, 12, 6) };
        DockPanel.SetDock(sourcesTitle, Dock.Top);
        // A DockPanel's last child fills the remaining space. Adding the title and button first
        // leaves the middle to the source list.
        DockPanel.SetDock(rescan, Dock.Bottom);
        left.Children.Add(sourcesTitle);
        left.Children.Add(rescan);
        left.Children.Add(_sources);

        _title = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold };
        _subtitle = new TextBlock { Foreground = Muted, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
        // `_noticeText` is assigned inside the initializer so ShowNotice can change only the text
        // while the Border keeps the styling.
        _notice = new Border { Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 10, 0, 0), CornerRadius = new CornerRadius(4), Visibility = Visibility.Collapsed, Child = _noticeText = new TextBlock { TextWrapping = TextWrapping.Wrap } };

        _actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Top };
        DockPanel.SetDock(_actions, Dock.Right);
        _progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 10, 0, 2), Visibility = Visibility.Collapsed };
        _progressText = new TextBlock { Foreground = Muted, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };

        var header = new Border
        {
            Background = Brushes.White,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14, 20, 12),
            Child = new StackPanel
            {
                Children =
                {
                    new DockPanel
                    {
                        // `_actions` is docked right and comes first, so the title and subtitle
                        // stack fills whatever width the buttons leave.
                        Children = { _actions, new StackPanel { Children = { _title, _subtitle } } }
                    },
                    _notice,
                    _progress,
                    _progressText
                }
            }
        };

        // Filtreler ve liste
        _search = new TextBox { Width = 220, Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        var searchBox = new Grid();
        searchBox.Children.Add(_search);
        // Placeholder text overlaid on the search box in the same Grid cell. It is not
        // hit-testable, so clicks still reach the TextBox.
        searchBox.Children.Add(new TextBlock { Text = "Ad ya da klasörde ara…", Foreground = Brushes.Gray, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, IsHitTestVisible = false });
        // Index 1 is the placeholder because it was the second child added.
        var hint = (TextBlock)searchBox.Children[1];
        // Every keystroke restarts the 300 ms timer. Typing "abc" quickly causes one rebuild, 300
        // ms after the last key.
        _search.TextChanged += (_, _) => { hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _searchTimer.Stop(); _searchTimer.Start(); };
        _typeFilter = new ComboBox { Width = 130, Margin = new Thickness(8, 0, 0, 0) };
        // RefreshList matches index n against FileCategory value n - 1, with index 0 meaning all.
        // This list's order must follow the numeric order of FileCategory.
        foreach (var name in new[] { "Tüm türler", "Resimler", "Belgeler", "Videolar", "Müzik", "Arşivler", "Diğer" })
        {
            _typeFilter.Items.Add(name);
        }
        _typeFilter.SelectedIndex = 0;
        _stateFilter = new ComboBox { Width = 190, Margin = new Thickness(8, 0, 0, 0) };
        // Index 0 hides Overwritten files, index 1 keeps only Good ones, and index 2 shows
        // everything.
        foreach (var name in new[] { "Kurtarılabilir olanlar", "Yalnızca sağlam olanlar", "Hepsi (üzerine yazılanlar dahil)" })
        {
            _stateFilter.Items.Add(name);
        }
        _stateFilter.SelectedIndex = 0;
        _count = new TextBlock { Foreground = Muted, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var filters = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(20, 10, 20, 8) };
        filters.Children.Add(searchBox);
        filters.Children.Add(_typeFilter);
        filters.Children.Add(_stateFilter);
        filters.Children.Add(_count);
        // Combo changes rebuild at once. Only text search is debounced.
        _typeFilter.SelectionChanged += (_, _) => RefreshList();
        _stateFilter.SelectionChanged += (_, _) => RefreshList();
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); RefreshList(); };

        _list = new ListView { BorderThickness = new Thickness(0), SelectionMode = SelectionMode.Extended };
        var cols = new GridView();
        // The second argument is the sort key the header click stores and RefreshList switches on.
        cols.Columns.Add(Column("Ad", "Name", 210, """
            <StackPanel Orientation="Horizontal">
              <TextBlock Text="{Binding Glyph}" FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" Foreground="#0067C0" Margin="0,0,6,0" VerticalAlignment="Center"/>
              <TextBlock Text="{Binding Name}" TextTrimming="CharacterEllipsis"/>
            </StackPanel>
            """));
        cols.Columns.Add(Column("Durum", "State", 150, """<TextBlock Text="{Binding StateText}" Foreground="{Binding StateColor}" FontWeight="SemiBold"/>"""));
        cols.Columns.Add(Column("Boyut", "Size", 72, """<TextBlock Text="{Binding SizeText}" HorizontalAlignment="Right"/>"""));
        cols.Columns.Add(Column("Değiştirilme", "Modified", 108, """<TextBlock Text="{Binding ModifiedText}"/>"""));
        cols.Columns.Add(Column("Silinme", "Deleted", 108, """<TextBlock Text="{Binding DeletedText}"/>"""));
        cols.Columns.Add(Column("Klasör", "Folder", 280, """<TextBlock Text="{Binding Folder}" Foreground="#555555" TextTrimming="CharacterEllipsis" ToolTip="{Binding Folder}"/>"""));
        _list.View = cols;
        // Recycling virtualization creates containers only for visible rows. This keeps scans with
        // many thousands of results responsive.
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        // A user selection refreshes the buttons and restarts the preview debounce, so fast
        // arrow-key movement loads only the final item.
        _list.SelectionChanged += (_, _) => { if (!_restoringSelection) { UpdateButtons(); _previewTimer.Stop(); _previewTimer.Start(); } };
        // Only double-clicks that land inside a row open the larger preview. Clicks on headers or
        // empty space are ignored.
        _list.MouseDoubleClick += (_, e) => { if (ItemsControl.ContainerFromElement(_list, (DependencyObject)e.OriginalSource) is ListViewItem) OpenPreviewLarge(); };

        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); ShowPreview(); };

        // Önizleme paneli (sağ)
        _preview = new ContentControl();
        var previewBorder = new Border
        {
            Width = 280,
            Background = Brushes.White,
            BorderBrush = Line,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _preview, Padding = new Thickness(14) }
        };
        DockPanel.SetDock(previewBorder, Dock.Right);

        // Shares a Grid cell with the list and shows over it whenever no rows are shown.
        // UpdateCount sets its text.
        _empty = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(40), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, MaxWidth = 520 };

        var middle = new Grid
        {
            Children = { _list, _empty }
        };
        // The preview pane is docked right, and the list border, added last, fills the rest.
        var center = new DockPanel
        {
            Children = { previewBorder, new Border { Background = Brushes.White, Child = middle } }
        };
        var bottom = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Children = { _copy, _restore, _recover }
        };
        var footer = new Border
        {
            Background = Brushes.White,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 8, 16, 8),
            Child = bottom
        };
        var right = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(filters, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        right.Children.Add(header);
        right.Children.Add(filters);
        right.Children.Add(footer);
        right.Children.Add(center);

        // Fixed 260 px source column on the left, with the star column taking the remaining width.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var leftBorder = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = left };
        Grid.SetColumn(right, 1);
        root.Children.Add(leftBorder);
        root.Children.Add(right);
        Content = root;

        // Batches that arrive during a scan are buffered and added at most once per 700 ms tick,
        // not one by one.
        _mergeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _mergeTimer.Tick += (_, _) => MergeIncoming();

        // The first time the view becomes visible, drives are loaded once. On later shows it runs
        // any rebuild that was deferred while hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && !_loaded)
            {
                _loaded = true;
                LoadSources();
            }
            else if (IsVisible && _refreshPending)
            {
                RefreshList();
            }
        };

        // The preview pane starts with the usage hint until something is selected.
        ShowPreviewHint();
    }

    /// <summary>
    /// Builds a sortable column whose header stores its sort key. The cell template XAML is wrapped
    /// in a DataTemplate and parsed at runtime.
    /// </summary>
    private GridViewColumn Column(string title, string key, double width, string cell)
    {
        var header = new GridViewColumnHeader { Content = title, Tag = key, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(6, 3, 6, 3) };
        header.Click += (_, _) =>
        {
            // Clicking the active column flips direction. A new column starts descending for Size,
            // Modified and Deleted, and ascending otherwise. For example, Size gives descending,
            // Size again gives ascending, then Name gives ascending.
            _sortDescending = _sortKey == key ? !_sortDescending : key is "Size" or "Modified" or "Deleted";
            _sortKey = key;
            RefreshList();
        };
        return new GridViewColumn
        {
            Header = header,
            Width = width,
            CellTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse($"""<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">{cell}</DataTemplate>""")
        };
    }

    /// <summary>
    /// Builds an icon-and-text button that runs the given action on click. Primary buttons use the
    /// accent fill.
    /// </summary>
    private static Button ActionButton(string glyph, string text, string tip, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center },
                    new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0) }
                }
            },
            ToolTip = tip,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        if (primary)
        {
            button.Background = Accent;
            button.Foreground = Brushes.White;
            button.BorderBrush = Accent;
            // White text on a disabled button's default look would be hard to read, so disabled
            // primary buttons switch to gray.
            button.IsEnabledChanged += (_, _) => button.Foreground = button.IsEnabled ? Brushes.White : Brushes.Gray;
        }
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Reloads the source list on the thread pool and keeps the current selection when the same
    /// drive letter is still present.
    /// </summary>
    private async void LoadSources()
    {
        // Captured before ItemsSource is replaced, because replacing it clears the selection.
        var selectedLetter = (_sources.SelectedItem as SourceItem)?.Drive?.Letter;
        List<DriveEntry> drives;
        // If the drive listing fails, only the Recycle Bin entry remains and the error goes to the
        // status bar.
        try { drives = await Task.Run(DriveList.Load); }
        catch (Exception ex) { drives = []; _host.SetStatus("Sürücüler okunamadı: " + ex.Message); }

        // The Recycle Bin entry is always first and is the only one with a null Drive.
        // SourceChanged uses that null to tell it apart.
        var items = new List<SourceItem>
        {
            new("\uE74D", "Geri Dönüşüm Kutusu", "Yönetici izni gerekmez", null)
        };
        items.AddRange(drives.Select(d => new SourceItem(d.Glyph, d.Title, d.Detail, d)));
        _sources.ItemsSource = items;
        // Setting SelectedItem raises SelectionChanged, so SourceChanged runs from here too. If
        // the old letter is gone, the Recycle Bin is selected.
        _sources.SelectedItem = items.FirstOrDefault(i => i.Drive?.Letter is { } letter && letter == selectedLetter) ?? items[0];
    }

    /// <summary>
    /// Switches the header, notice and list between the Recycle Bin and a drive, then refreshes the
    /// buttons for that mode.
    /// </summary>
    private void SourceChanged()
    {
        if (_sources.SelectedItem is not SourceItem source)
        {
            return;
        }
        if (source.Drive is null)
        {
            _binShown = true;
            _drive = null;
            _title.Text = "Geri Dönüşüm Kutusu";
            _subtitle.Text = "Sildiğiniz dosyalar önce buraya gelir. Seçip \"Geri getir\" deyince silindikleri yere dönerler.";
            ShowNotice(null, null);
            // The bin is reread each time it is selected. LoadBin replaces `_all`, so earlier scan
            // results are dropped unless a job is running.
            LoadBin();
        }
        else
        {
            _binShown = false;
            _drive = source.Drive;
            _title.Text = source.Drive.Title;
            _subtitle.Text = source.Drive.IsRaw
                ? "Windows bu diski okuyamıyor (biçimlendirilmemiş ya da bozuk). Derin tarama dosyaları içeriklerinden bulur."
                : "Hızlı tarama silinen dosyaları adları ve klasörleriyle bulur. Disk biçimlendirildiyse ya da hızlı taramada çıkmadıysa derin taramayı deneyin.";
            // SSDs get the warning background and other drives the info background. Either way the
            // notice text comes from DriveNotice.
            ShowNotice(DriveNotice(source.Drive), source.Drive.IsSsd ? WarningBack : InfoBack);
            // Sadece henüz tarama yapılmamış ya da başka disk seçilmişse sonuçları temizle
            if (_resultsVolume != source.Drive.Letter && _work is null)
            {
                _all = [];
                _resultsVolume = null;
            }
            // With results kept or cleared, the list is rebuilt for the new source either way.
            RefreshList();
        }
        UpdateButtons();
    }

    /// <summary>
    /// Builds the drive warning: a TRIM caution for SSDs or a do-not-write-here tip otherwise,
    /// always followed by the admin-permission note.
    /// </summary>
    private static string DriveNotice(DriveEntry drive)
    {
        var notice = new System.Text.StringBuilder();
        if (drive.IsSsd)
        {
            notice.Append(
                "Bu disk SSD. Windows silinen dosyaların yerini kısa sürede tamamen temizler (TRIM); bu yüzden SSD'de silinen dosyalar çoğu zaman kurtarılamaz. Önce Geri Dönüşüm Kutusu'na bakın. ");
        }
        else
        {
            notice.Append("Kurtarma şansını artırmak için bu diske yeni dosya kaydetmeyin; kurtarılan dosyaları başka bir diske kaydedin. ");
        }
        notice.Append("Diski taramak için Windows yönetici izni ister.");
        return notice.ToString();
    }

    /// <summary>
    /// Null text hides the banner. A null background falls back to the info colour.
    /// </summary>
    private void ShowNotice(string? text, Brush? background)
    {
        _notice.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        _noticeText.Text = text ?? "";
        _notice.Background = background ?? InfoBack;
    }

    /// <summary>
    /// Reads the Recycle Bin off the UI thread and turns each entry into a FoundFile marked Good
    /// with its bin item attached.
    /// </summary>
    private async void LoadBin()
    {
        if (_work is not null)
        {
            return; // tarama sonuçlarını yenileme ile silme
        }
        _empty.Text = "Geri Dönüşüm Kutusu okunuyor…";
        _empty.Visibility = Visibility.Visible;
        List<RecycleBinItem> items;
        // On failure the list becomes empty and the exception message goes to the status bar.
        try { items = await Task.Run(() => RecycleBin.Load()); }
        catch (Exception ex) { items = []; _host.SetStatus("Geri Dönüşüm Kutusu okunamadı: " + ex.Message); }
        // Checked after the await because the user may have picked a drive while the bin was
        // loading. That load is then discarded.
        if (!_binShown)
        {
            return; // yüklenirken başka kaynak seçildiyse
        }
        _all = items.Select(i => new FoundFile
        {
            Id = ++_nextId,
            Name = Path.GetFileName(i.OriginalPath),
            Folder = Path.GetDirectoryName(i.OriginalPath) ?? "",
            Size = i.Size,
            Deleted = i.Deleted,
            State = RecoverState.Good,
            Source = FoundSource.RecycleBin,
            BinItem = i
        }).ToList();
        // No scan volume applies to bin results, so Recover stays disabled and previews read the
        // bin's data files.
        _resultsVolume = null;
        RefreshList();
    }

    /// <summary>
    /// A snapshot, so later list rebuilds do not change a loop already running over it.
    /// </summary>
    private List<FoundFile> Selected() => [.. _list.SelectedItems.Cast<FoundFile>()];

    /// <summary>
    /// Restores each selected bin item to its original place, one at a time. IO and access errors
    /// are collected, and any other exception ends the loop.
    /// </summary>
    private void RestoreBin()
    {
        var items = Selected().Where(f => f.BinItem is not null).ToList();
        if (items.Count == 0)
        {
            return;
        }
        var done = 0;
        var errors = new List<string>();
        // Holds the path returned by the most recent successful restore. Report offers its folder,
        // and the detailed message is used when exactly one item succeeded.
        string? firstPath = null;
        foreach (var file in items)
        {
            try
            {
                firstPath = RecycleBin.Restore(file.BinItem!);
                done++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"{file.Name}: {ex.Message}");
            }
        }
        // Runs asynchronously, so the bin reload continues while Report's message box is open.
        LoadBin(); // kutu yeniden okunsun (geri getirilenler listeden düşsün)
        Report(done, errors,
            done == 1 && firstPath is not null
                ? $"\"{Path.GetFileName(firstPath)}\" silindiği yere geri getirildi:\n{Path.GetDirectoryName(firstPath)}"
                : $"{done} öğe silindiği yere geri getirildi.",
            firstPath is null ? null : Path.GetDirectoryName(firstPath));
    }

    /// <summary>
    /// Copies the selected bin items into a chosen folder and leaves them in the bin. Cancelling
    /// the folder dialog does nothing.
    /// </summary>
    private void CopyBin()
    {
        var items = Selected().Where(f => f.BinItem is not null).ToList();
        if (items.Count == 0)
        {
            return;
        }
        var folder = PickFolder("Kopyaların kaydedileceği klasörü seçin");
        if (folder is null)
        {
            return;
        }
        var done = 0;
        var errors = new List<string>();
        foreach (var file in items)
        {
            try
            {
                RecycleBin.CopyTo(file.BinItem!, folder);
                done++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"{file.Name}: {ex.Message}");
            }
        }
        Report(done, errors, $"{done} öğenin kopyası kaydedildi.", folder);
    }

    /// <summary>
    /// Shows the outcome in the status bar and a message box. The folder is offered for opening
    /// only when one is given and at least one item succeeded.
    /// </summary>
    private void Report(int done, List<string> errors, string message, string? folder)
    {
        // At most eight error lines are listed. With 11 errors the box shows 8 lines, then an
        // ellipsis.
        var text = errors.Count == 0
            ? message
            : $"{message}\n\n{errors.Count} öğe yapılamadı:\n{string.Join("\n", errors.Take(8))}{(errors.Count > 8 ? "\n…" : "")}";
        // On success the status bar gets only the first line of the message, so multi-line texts
        // stay single-line there.
        _host.SetStatus(errors.Count == 0 ? message.Split('\n')[0] : $"{done} tamam, {errors.Count} hata");
        if (folder is not null && done > 0)
        {
            if (MessageBox.Show(_host.Window, text + "\n\nKlasör açılsın mı?", "Veri Kurtarma",
                    MessageBoxButton.YesNo, errors.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                OpenFolder(folder);
            }
        }
        else
        {
            MessageBox.Show(_host.Window, text, "Veri Kurtarma", MessageBoxButton.OK,
                errors.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the folder in Explorer. Any failure is silently ignored because this is only a
    /// convenience.
    /// </summary>
    private static void OpenFolder(string folder)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true })?.Dispose(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns the chosen folder path, or null if the dialog was cancelled.
    /// </summary>
    private string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(_host.Window) == true ? dialog.FolderName : null;
    }

    // ---------- tarama ----------

    private async void Scan(bool deep)
    {
        // Only one job at a time. A scan also needs a drive, not the bin.
        if (_drive is null || _work is not null)
        {
            return;
        }
        if (deep && MessageBox.Show(_host.Window,
                "Derin tarama diskin boş alanını baştan sona okur; büyük disklerde saatler sürebilir. Bulunan dosyaların adları ve klasörleri bilinmez; türlerine göre (Resim_00001.jpg gibi) adlandırılır.\n\nBaşlatılsın mı?",
                "Derin tarama", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            return;
        }

        // Captured so the rest of the method keeps working on this drive even if `_drive` changes
        // during the awaits.
        var drive = _drive;
        _client ??= new RecoveryClient();
        _work = new CancellationTokenSource();
        _all = [];
        lock (_incoming)
        {
            _incoming.Clear();
        }
        // Set before any results arrive, so the list and buttons treat this drive's results as
        // current from the start.
        _resultsVolume = drive.Letter;
        SetBusy(true, deep ? "Derin tarama başlıyor… (Windows izin isteyebilir)" : "Tarama başlıyor… (Windows izin isteyebilir)");
        RefreshList();
        // From here on, batches are merged every 700 ms until the timer stops after the scan.
        _mergeTimer.Start();

        string summary;
        try
        {
            var mode = await _client.ScanAsync(drive.Letter + ":", deep,
                files =>
                {
                    // This callback runs off the UI thread, so it only buffers under the lock.
                    // MergeIncoming does the UI work.
                    lock (_incoming)
                    {
                        _incoming.AddRange(files);
                    }
                },
                (fraction, text, found) => Dispatcher.BeginInvoke(() =>
                {
                    if (_work is null)
                    {
                        return;
                    }
                    _progress.IsIndeterminate = false;
                    _progress.Value = fraction;
                    // The found count is appended unless the client's own text already mentions
                    // found files. For example, 1234 found appends " · 1,234 dosya bulundu" in the
                    // current culture's digit grouping.
                    _progressText.Text = text + (found > 0 && !text.Contains("bulundu") ? $" · {found:N0} dosya bulundu" : "");
                }),
                _work.Token, drive.IsSsd);

            // The last batches may arrive after the final timer tick, so they are merged before
            // the totals are counted.
            MergeIncoming();
            var recoverable = _all.Count(f => f.State != RecoverState.Overwritten);
            summary = $"Tarama bitti ({mode}): {_all.Count:N0} silinmiş dosya bulundu, {recoverable:N0} tanesi kurtarılabilir.";
            // When nothing is recoverable, the summary adds a hint: TRIM for SSDs, or a suggestion
            // to try deep scan after a quick scan.
            if (recoverable == 0)
            {
                summary += drive.IsSsd
                    ? " Bu disk SSD: Windows silinen dosyaların verisini temizlemiş (TRIM); adları duruyor ama içleri boş."
                    : (deep ? "" : " Derin taramayı deneyebilirsiniz.");
            }
        }
        catch (ElevationDeclinedException)
        {
            summary = "Diski taramak için Windows'un yönetici izni gerekiyor. İzin verilmediği için tarama yapılamadı.";
        }
        catch (OperationCanceledException)
        {
            MergeIncoming();
            summary = $"Tarama durduruldu; o ana kadar bulunan {_all.Count:N0} dosya listede.";
        }
        catch (Exception ex)
        {
            MergeIncoming();
            summary = "Tarama yapılamadı: " + ex.Message;
        }
        // `_work` is cleared before SetBusy, because UpdateButtons reads it to decide whether the
        // view is still busy.
        _mergeTimer.Stop();
        _work.Dispose();
        _work = null;
        SetBusy(false, summary);
        _host.SetStatus(summary);
        RefreshList();
    }

    /// <summary>
    /// Moves buffered scan results into `_all`, and into `_shown` when they pass the current
    /// filter, on the UI thread.
    /// </summary>
    private void MergeIncoming()
    {
        List<FoundFile> batch;
        lock (_incoming)
        {
            // The lock covers only the swap, so the scan thread is blocked for a copy and a Clear,
            // not for the UI work below.
            if (_incoming.Count == 0)
            {
                return;
            }
            batch = [.. _incoming];
            _incoming.Clear();
        }
        foreach (var file in batch)
        {
            // Ids are assigned here on the UI thread, so `_nextId` is only ever touched from one
            // thread.
            file.Id = ++_nextId;
        }
        _all.AddRange(batch);
        // While hidden, or once a rebuild is pending, appending to `_shown` would go against a
        // stale filter. A full RefreshList is deferred instead.
        if (_refreshPending || !IsVisible)
        {
            _refreshPending = true;
            return;
        }
        // New matches go to the end in arrival order, not in sort order. They are sorted into
        // place on the next RefreshList.
        foreach (var file in batch)
        {
            if (_matches(file))
            {
                _shown.Add(file);
            }
        }
        UpdateCount();
    }

    /// <summary>
    /// Starts the progress bar as indeterminate until the first progress callback. The source list
    /// is locked so the user cannot switch drives mid-job.
    /// </summary>
    private void SetBusy(bool busy, string text)
    {
        _progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _progress.IsIndeterminate = busy;
        _progressText.Text = text;
        _progressText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _sources.IsEnabled = !busy;
        UpdateButtons();
    }

    /// <summary>
    /// Rebuilds the header action strip for the current mode and sets each button's enabled state
    /// from the selection, busy flag and scan volume.
    /// </summary>
    private void UpdateButtons()
    {
        var busy = _work is not null;
        // Cleared and refilled each time so bin mode shows Refresh and drive mode shows Quick and
        // Deep, in a fixed order followed by Stop.
        _actions.Children.Clear();
        if (_binShown)
        {
            _actions.Children.Add(_refreshBin);
        }
        else
        {
            _actions.Children.Add(_quick);
            _actions.Children.Add(_deep);
        }
        _actions.Children.Add(_stop);
        _stop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _quick.IsEnabled = _deep.IsEnabled = !busy && _drive is not null;
        // Raw drives have no readable file table, so only deep scan is offered.
        _quick.Visibility = _drive?.IsRaw == true ? Visibility.Collapsed : Visibility.Visible;

        var selected = _list.SelectedItems.Count;
        _restore.Visibility = _copy.Visibility = _binShown ? Visibility.Visible : Visibility.Collapsed;
        _recover.Visibility = _binShown ? Visibility.Collapsed : Visibility.Visible;
        _restore.IsEnabled = _copy.IsEnabled = selected > 0 && !busy;
        // Recover also needs scan results to read from. Without a scanned volume there is nothing
        // to recover from.
        _recover.IsEnabled = selected > 0 && !busy && _resultsVolume is not null;
    }

    /// <summary>
    /// Rebuilds the visible list from `_all` with the current search, type and state filters and
    /// sort, keeping the previous selection where possible.
    /// </summary>
    private void RefreshList()
    {
        if (!IsVisible)
        {
            // Sets `_refreshPending` so the rebuild runs once when the view becomes visible again.
            _refreshPending = true; // görünür olunca bir kez yenilenir (gizliyken her kayıt listeyi yeniden kurmasın)
            return;
        }
        _refreshPending = false;
        // A debounced search tick would only repeat the rebuild being done now.
        _searchTimer.Stop();
        var query = _search.Text.Trim();
        var type = _typeFilter.SelectedIndex;
        var state = _stateFilter.SelectedIndex;
        // The predicate captures this moment's query and indexes, so it stays consistent for later
        // MergeIncoming calls until the next rebuild.
        _matches = f =>
            (query.Length == 0 || f.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || f.Folder.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            && (type <= 0 || (int)f.Category == type - 1)
            && state switch
            {
                0 => f.State != RecoverState.Overwritten,
                1 => f.State == RecoverState.Good,
                _ => true
            };

        IEnumerable<FoundFile> ordered = _all.Where(_matches);
        // Null dates sort as DateTime.MinValue, so undated files come last when descending. The
        // default sort uses the deletion time, then the modification time, with ties kept in
        // discovery order by Id.
        ordered = _sortKey switch
        {
            "Name" => Order(ordered, f => f.Name),
            "Folder" => Order(ordered, f => f.Folder),
            "Size" => Order(ordered, f => f.Size),
            "Modified" => Order(ordered, f => f.Modified ?? DateTime.MinValue),
            "Deleted" => Order(ordered, f => f.Deleted ?? DateTime.MinValue),
            "State" => Order(ordered, f => f.State),
            _ => ordered.OrderByDescending(f => f.Deleted ?? f.Modified ?? DateTime.MinValue).ThenBy(f => f.Id)
        };
        // Selection is remembered by Id because the rebuilt collection holds the same objects but
        // new containers.
        var wanted = _list.SelectedItems.Cast<FoundFile>().Select(f => f.Id).ToHashSet();
        _shown = new ObservableCollection<FoundFile>(ordered);
        _restoringSelection = true; // listeyi elle kurarken seçim olayları yeniden döngüye sokmasın
        try
        {
            _list.ItemsSource = _shown;
            // Reselection is skipped for 2000 or more items, since adding each one to
            // SelectedItems individually would be slow.
            if (wanted.Count > 0 && wanted.Count < 2000)
            {
                foreach (var file in _shown)
                {
                    if (wanted.Contains(file.Id))
                    {
                        _list.SelectedItems.Add(file);
                    }
                }
            }
        }
        finally
        {
            _restoringSelection = false;
        }

        // The preview is rescheduled because the selected item may have changed or dropped out of
        // the filter.
        _previewTimer.Stop();
        _previewTimer.Start();

        UpdateCount();
        UpdateButtons();
    }

    /// <summary>
    /// Updates the "shown / hidden by filter" count and picks the empty-list message for the
    /// current state.
    /// </summary>
    private void UpdateCount()
    {
        var shown = _shown.Count;
        var hidden = _all.Count - shown;
        // For example, 120 results with 100 passing the filters gives "100 dosya (20 tanesi
        // süzgeçte gizli)". The text is blank when there are no results at all.
        _count.Text = _all.Count == 0 ? "" : $"{shown:N0} dosya" + (hidden > 0 ? $" ({hidden:N0} tanesi süzgeçte gizli)" : "");
        _empty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The messages are checked in order: scanning, filtered out, empty bin, scan found
        // nothing, and finally the prompt to start a quick scan.
        _empty.Text = _work is not null
            ? "Taranıyor… Bulunanlar burada görünecek."
            : _all.Count > 0
                ? "Süzgeçlere uyan dosya yok."
                : _binShown ? "Geri Dönüşüm Kutusu boş." : _resultsVolume is not null ? "Bu taramada silinmiş dosya bulunamadı." : "Silinen dosyaları bulmak için yukarıdan \"Hızlı tarama\"yı başlatın.";
    }

    /// <summary>
    /// Sorts by one key in the direction chosen by the header clicks. LINQ ordering is stable, so
    /// equal keys keep their previous relative order.
    /// </summary>
    private IEnumerable<FoundFile> Order<T>(IEnumerable<FoundFile> items, Func<FoundFile, T> key)
        => _sortDescending ? items.OrderByDescending(key) : items.OrderBy(key);

    // ---------- kurtarma ----------

    private async void Recover()
    {
        var selected = Selected();
        // Needs scan results from a volume and an existing client. Bin items go through RestoreBin
        // and CopyBin instead.
        if (selected.Count == 0 || _resultsVolume is not { } volume || _client is null || _work is not null)
        {
            return;
        }
        var target = PickFolder("Kurtarılan dosyaların kaydedileceği klasörü seçin (başka bir disk)");
        if (target is null)
        {
            return;
        }
        // Path.GetPathRoot("D:\\Out") is "D:\\", and trimming it leaves "D". That is compared
        // case-insensitively with the scanned letter, so any folder on the scanned drive is
        // refused.
        if (string.Equals(Path.GetPathRoot(target)?.TrimEnd('\\', ':'), volume, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(_host.Window, $"Kurtarılan dosyalar taranan diske ({volume}:) kaydedilemez: yazılan her dosya henüz kurtarılmamış verinin üzerine gelebilir.\n\nBaşka bir disk, USB bellek ya da harici disk seçin.",
                "Veri Kurtarma", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var overwritten = selected.Count(f => f.State == RecoverState.Overwritten);
        // If any overwritten files are selected, the user must confirm, because their data will
        // come out corrupted.
        if (overwritten > 0 && MessageBox.Show(_host.Window,
                "Seçilenlerden bazılarının üzerine yeni veri yazılmış; bunlar bozuk çıkacaktır. Yine de kurtarılsın mı?",
                "Veri Kurtarma", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Minute-level timestamp, so recoveries started in the same minute use the same folder
        // name.
        var folder = Path.Combine(target, $"Zenmetix Kurtarılanlar {DateTime.Now:yyyy-MM-dd HH.mm}");
        _work = new CancellationTokenSource();
        SetBusy(true, "Kurtarılıyor…");
        // A real percentage is known here, so the indeterminate animation from SetBusy is turned
        // off.
        _progress.IsIndeterminate = false;
        var done = 0;
        var errors = new List<string>();
        try
        {
            for (var i = 0; i < selected.Count; i++)
            {
                _work.Token.ThrowIfCancellationRequested();
                var file = selected[i];
                // The fraction counts files started, not bytes. With 4 files the bar goes 0, 0.25,
                // 0.5, 0.75.
                _progress.Value = (double)i / selected.Count;
                _progressText.Text = $"Kurtarılıyor {i + 1:N0} / {selected.Count:N0}: {file.Name}";
                // Each file keeps its original folder structure under the recovery folder, via
                // RelativeFolder.
                var path = RecycleBin.UniquePath(Path.Combine(folder, RelativeFolder(file.Folder), file.Name));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // CreateNew fails instead of overwriting if the path already exists. The 64
                    // KiB buffer batches the client's writes.
                    await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
                    {
                        // long.MaxValue means no size cap, unlike previews, which pass a limit.
                        await _client.ReadAsync(volume + ":", file, output, long.MaxValue, _work.Token);
                    }
                    // Only the modification time is restored, and only when the scan found one.
                    if (file.Modified is { } modified)
                    {
                        File.SetLastWriteTime(path, modified);
                    }
                    done++;
                }
                catch (OperationCanceledException)
                {
                    // Partial output is removed so a truncated file is not left behind, then the
                    // cancellation goes on to the outer catch.
                    TryDelete(path);
                    throw;
                }
                catch (ElevationDeclinedException)
                {
                    TryDelete(path);
                    errors.Add("Windows yönetici izni verilmedi.");
                    // Without admin permission no later file can be read either, so the loop
                    // stops.
                    break;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    // Other listed failures affect only this file. It is recorded and the loop
                    // moves on.
                    TryDelete(path);
                    errors.Add($"{file.Name}: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            errors.Add("Durduruldu; kalan dosyalar kurtarılmadı.");
        }
        finally
        {
            // Runs on success, cancellation or any escaping exception, so the busy state is always
            // cleared.
            _work.Dispose();
            _work = null;
            SetBusy(false, "");
        }
        Report(done, errors, $"{done:N0} dosya kurtarıldı:\n{folder}", done > 0 ? folder : null);
    }

    /// <summary>
    /// Turns an original folder path into a safe relative path. For example, "C:\\Users\\A\\Docs"
    /// becomes "C\\Users\\A\\Docs", and each segment's invalid file name characters become '_'.
    /// </summary>
    private static string RelativeFolder(string folder)
    {
        // Trailing dots and spaces are trimmed and empty segments are dropped, since Windows
        // folder names cannot end with a dot or space.
        var parts = folder.Replace(":", "").TrimStart('\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => string.Concat(p.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim().TrimEnd('.'))
            .Where(p => p.Length > 0);
        var path = string.Join("\\", parts);
        // Capped at 180 characters to leave room for the target path and file name. The cut can
        // fall in the middle of a segment.
        return path.Length > 180 ? path[..180] : path;
    }

    /// <summary>
    /// Best-effort cleanup of a partial file. IO and access errors are swallowed so the original
    /// error is the one reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void ShowPreviewHint()
    {
        _preview.Content = new TextBlock
        {
            Text = "Bir dosya seçince önizlemesi burada görünür (resimler ve metin dosyaları).",
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Shows the selected file's details and, for small images and text files, a content preview
    /// loaded asynchronously and dropped if the selection changes.
    /// </summary>
    private async void ShowPreview()
    {
        // Any preview still loading is cancelled so its result cannot replace a newer one.
        _previewCts?.Cancel();
        _previewCts = null;
        // The preview needs exactly one selected item. With several selected, their count and
        // total size are shown instead.
        if (_list.SelectedItems is not { Count: 1 } || _list.SelectedItem is not FoundFile file)
        {
            if (_list.SelectedItems.Count > 1)
            {
                _preview.Content = new TextBlock
                {
                    Text = $"{_list.SelectedItems.Count:N0} dosya seçili · {Remote.Files.Bytes.Format(_list.SelectedItems.Cast<FoundFile>().Sum(f => f.Size))}",
                    TextWrapping = TextWrapping.Wrap
                };
            }
            else
            {
                ShowPreviewHint();
            }
            return;
        }

        var info = Info(file);
        var panel = new StackPanel();
        _preview.Content = panel;
        var image = file.Category == FileCategory.Image
            && file.Extension is not (".heic" or ".raw" or ".cr2" or ".nef" or ".arw" or ".dng"); // önizlemede açılamayan biçimler
        var text = FoundFile.IsText(file.Extension);
        // Bin items are read from their data file. Scan results need the client and the scanned
        // volume.
        var canRecover = file.BinItem is not null || (_client is not null && _resultsVolume is not null);
        // Folders, files over the limit and unsupported types show only the info panel.
        if (!((image || text) && canRecover && file.Size <= PreviewLimit && !(file.BinItem?.IsFolder ?? false)))
        {
            panel.Children.Add(info);
            return;
        }

        // The placeholder sits at index 0, where ReplaceFirst later swaps in the preview or an
        // error.
        panel.Children.Add(new TextBlock { Text = "Önizleme yükleniyor…", Foreground = Muted, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(info);
        var cts = _previewCts = new CancellationTokenSource();
        try
        {
            // Text previews read only the first 64 KiB. Images read up to the 40 MiB limit.
            var data = await ReadForPreview(file, text ? 65536 : PreviewLimit, cts.Token);
            if (cts.IsCancellationRequested)
            {
                return;
            }
            FrameworkElement element;
            if (image)
            {
                // Decoding runs on the thread pool. OnLoad reads the stream fully during EndInit,
                // and Freeze lets the bitmap be used on the UI thread.
                var bitmap = await Task.Run(() =>
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    // Decoding at 540 px wide keeps memory low for large photos while staying
                    // sharp in the 280 px pane.
                    img.DecodePixelWidth = 540;
                    img.StreamSource = new MemoryStream(data);
                    img.EndInit();
                    img.Freeze();
                    return img;
                });
                element = new Image { Source = bitmap, MaxHeight = 360, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            }
            else
            {
                element = new TextBox
                {
                    Text = System.Text.Encoding.UTF8.GetString(data),
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 360,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    BorderBrush = Line
                };
            }
            // Checked again because the selection may have changed while the image was decoding.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            ReplaceFirst(panel, element);
            element.Margin = new Thickness(0, 0, 0, 12);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not ElevationDeclinedException)
        {
            if (!cts.IsCancellationRequested)
            {
                ReplaceFirst(panel, new TextBlock { Text = "Önizleme gösterilemiyor; dosya bozuk ya da parçalı olabilir. Yine de kurtarmayı deneyebilirsiniz.", Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            }
        }
        catch (ElevationDeclinedException)
        {
            ReplaceFirst(panel, new TextBlock { Text = "Önizleme için Windows yönetici izni gerekiyor.", Foreground = Muted, TextWrapping = TextWrapping.Wrap });
        }
    }

    /// <summary>
    /// Replaces the placeholder at index 0 and keeps the info panel below it.
    /// </summary>
    private static void ReplaceFirst(Panel panel, UIElement element)
    {
        panel.Children.RemoveAt(0);
        panel.Children.Insert(0, element);
    }

    /// <summary>
    /// Returns up to max bytes of a file's content, from the bin's data file or through the client
    /// for scan results.
    /// </summary>
    private async Task<byte[]> ReadForPreview(FoundFile file, long max, CancellationToken ct)
    {
        if (file.BinItem is { } item)
        {
            return await Task.Run(() =>
            {
                // For example, a 10 KiB text file with max = 65536 gives a 10,240-byte buffer. The
                // token only stops the task before it starts.
                using var stream = File.OpenRead(item.DataPath);
                var buffer = new byte[Math.Min(stream.Length, max)];
                stream.ReadExactly(buffer);
                return buffer;
            }, ct);
        }
        if (_client is null || _resultsVolume is null)
        {
            // No scan source is available. ShowPreview's general catch turns this into the "cannot
            // preview" message.
            throw new InvalidOperationException();
        }
        using var memory = new MemoryStream();
        await _client.ReadAsync(_resultsVolume + ":", file, memory, max, ct);
        return memory.ToArray();
    }

    /// <summary>
    /// Builds the details block: name, labelled rows and a note about recovery chances based on
    /// where and how the file was found.
    /// </summary>
    private static StackPanel Info(FoundFile file)
    {
        var panel = new StackPanel();
        void Row(string label, string value)
        {
            // Empty values such as an unknown date are skipped, so there is no label without a
            // value.
            if (value.Length == 0)
            {
                return;
            }
            panel.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
        }
        panel.Children.Add(new TextBlock { Text = file.Name, FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        Row("Klasör", file.Folder);
        Row("Boyut", file.SizeText);
        Row("Değiştirilme", file.ModifiedText);
        Row("Silinme", file.DeletedText);
        Row("Durum", file.StateText);
        // Bin and deep-scan items get a note based on how they were found. Quick-scan items are
        // described by how much of their data is overwritten.
        var how = file.Source switch
        {
            FoundSource.RecycleBin => "\"Geri getir\" silindiği yere taşır.",
            FoundSource.Carved => "Derin taramada içeriğinden bulundu; adı ve klasörü bilinmiyor. Diskte parçalıysa açılmayabilir.",
            _ => file.State switch
            {
                RecoverState.Good => "Verisinin üzerine yazılmamış; büyük olasılıkla sağlam kurtarılır.",
                RecoverState.Partial => "Verisinin bir kısmının üzerine yeni dosya yazılmış; kısmen bozuk çıkabilir.",
                RecoverState.Overwritten => "Verisinin yerine yeni dosya yazılmış; kurtarılsa da bozuk çıkar.",
                _ => "Durumu kesin bilinemiyor; kurtarıp açmayı deneyin."
            }
        };
        panel.Children.Add(new TextBlock { Text = how, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        return panel;
    }

    /// <summary>
    /// On double-click, a bin file is opened with its default program. For anything else the inline
    /// preview is reloaded.
    /// </summary>
    private void OpenPreviewLarge()
    {
        if (_list.SelectedItem is not FoundFile file)
        {
            return;
        }
        if (file.BinItem is { IsFolder: false } item)
        {
            // Geçici kopyadan açmak kutudaki dosyaya dokunmaz
            try
            {
                // A fixed temp folder with overwrite enabled, so reopening the same name replaces
                // the earlier copy.
                var dir = Path.Combine(Path.GetTempPath(), "Zenmetix-Kurtarma");
                Directory.CreateDirectory(dir);
                var copy = Path.Combine(dir, Path.GetFileName(item.OriginalPath));
                File.Copy(item.DataPath, copy, overwrite: true);
                Process.Start(new ProcessStartInfo(copy) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
            {
                _host.SetStatus("Açılamadı: " + ex.Message);
            }
        }
        else
        {
            ShowPreview();
        }
    }

    /// <summary>
    /// List entry for the source list. A null Drive means the Recycle Bin.
    /// </summary>
    private sealed record SourceItem(string Glyph, string Title, string Detail, DriveEntry? Drive);

    /// <summary>
    /// Lets the host check whether a scan or recovery is still running, for example before closing.
    /// </summary>
    public bool IsBusy => _work is not null;

    /// <summary>
    /// Cancels running work and previews, stops all three timers and releases the client. The next
    /// scan creates a new one.
    /// </summary>
    public void Shutdown()
    {
        _work?.Cancel();
        _previewCts?.Cancel();
        _mergeTimer.Stop();
        _previewTimer.Stop();
        _searchTimer.Stop();
        _client?.Dispose();
        _client = null;
    }
}
