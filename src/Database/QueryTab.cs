/*
 * Builds a single SQL query tab entirely in code: a toolbar, an AvalonEdit editor, a splitter and
 * a results tab control, all backed by a private DbSession opened on the connection that
 * DbMetadata describes. To run a query, SqlToRun picks the text and RunAsync opens the session or
 * switches it to the chosen database. RunAsync then executes on the thread pool under a
 * cancellation token, and ShowOutcome rebuilds the result tabs before the database picker is
 * resynced and Executed is raised. Typing and Ctrl+Space drive ShowCompletion, which mixes
 * keywords, cached objects and columns of tables found by the alias regex. Exports copy the result
 * view on the UI thread and write it in the background.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// Bir sorgu sekmesi: SQL düzenleyicisi (<see cref="Editor"/>), sonuç sekmeleri ve
/// <see cref="Info"/> bağlantısına açılan kendi oturumu.
/// </summary>
public sealed partial class QueryTab : IAsyncDisposable
{
    /// <summary>
    /// Shared metadata source for this tab: it supplies the connection info, the quoting dialect,
    /// and the database, object and column lists used by the picker and by completion.
    /// </summary>
    private readonly DbMetadata _metadata;
    /// <summary>
    /// Created in the constructor and disposed in DisposeAsync; every run, database switch and
    /// cancel goes through this one session.
    /// </summary>
    private readonly DbSession _session;
    private readonly ComboBox _database = new() { Width = 180, Margin = new Thickness(6, 0, 0, 0) };
    private readonly ComboBox _limit = new() { Width = 90, Margin = new Thickness(6, 0, 0, 0) };
    private readonly Button _run, _runAll, _stop;
    private readonly TextBlock _status = new() { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly TabControl _results = new() { BorderThickness = new Thickness(0, 1, 0, 0) };
    private readonly TextBox _messages = new()
    {
        IsReadOnly = true, FontFamily = new FontFamily("Cascadia Mono, Consolas"), TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, BorderThickness = new Thickness(0), Padding = new Thickness(6)
    };
    /// <summary>
    /// Non-null only between the start of RunAsync and its finally block; IsRunning is derived from
    /// it, and Stop and DisposeAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// The completion window that is currently open, cleared by its Closed handler; ShowCompletion
    /// opens no second window while this is set.
    /// </summary>
    private CompletionWindow? _completion;
    /// <summary>
    /// Set while code itself assigns the picker's ItemsSource or SelectedItem, so the
    /// SelectionChanged handler ignores those changes and does not switch the session or raise
    /// DatabaseChanged a second time.
    /// </summary>
    private bool _changingDatabase;
    /// <summary>
    /// Position of the last limit entry; MaxRows maps it to int.MaxValue through its default arm.
    /// </summary>
    private const int AllRowsIndex = 4;

    public QueryTab(DbMetadata metadata, string? database, string initialSql = "")
    {
        _metadata = metadata;
        _session = new DbSession(metadata.Info);
        // IdleClosed may be raised off the UI thread, so the status text is updated through the
        // dispatcher.
        _session.IdleClosed += minutes => _status.Dispatcher.BeginInvoke(() => _status.Text = $"Bağlantı {minutes} dk kullanılmadığı için kapatıldı; sonraki işlemde kendiliğinden yeniden açılır.");
        Editor = new ICSharpCode.AvalonEdit.TextEditor
        {
            ShowLineNumbers = true, FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
            FontSize = 14, SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL"),
            LineNumbersForeground = new SolidColorBrush(Color.FromRgb(138, 138, 138)), Text = initialSql
        };
        Editor.Options.HighlightCurrentLine = true;
        Editor.Options.ConvertTabsToSpaces = true;
        Editor.Options.IndentationSize = 4;
        Editor.TextArea.TextView.CurrentLineBackground = new SolidColorBrush(Color.FromArgb(20, 0, 103, 192));
        Editor.TextArea.TextEntered += Editor_TextEntered;
        // While a completion window is open, a typed character that is not a letter, digit or
        // underscore (a space, comma or parenthesis) commits the selected item before the
        // character is inserted; letters keep filtering the list instead.
        Editor.TextArea.TextEntering += (_, e) =>
        {
            if (e.Text.Length > 0 && _completion != null && !char.IsLetterOrDigit(e.Text[0]) && e.Text[0] != '_')
                _completion.CompletionList.RequestInsertion(e);
        };
        Editor.PreviewKeyDown += Editor_PreviewKeyDown;
        // Ctrl+wheel zooms one point per notch, clamped to 8..40, so scrolling up at 40 stays at
        // 40; the event is marked handled so the editor does not also scroll.
        Editor.PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            Editor.FontSize = Math.Clamp(Editor.FontSize + (e.Delta > 0 ? 1 : -1), 8, 40);
            e.Handled = true;
        };

        _run = ToolButton("\uE768", "Çalıştır", "Seçili kısmı ya da imlecin bulunduğu sorguyu çalıştırır (F5, Ctrl+Enter)", () => RunAsync(false));
        _runAll = ToolButton("\uE8B3", "Tümünü çalıştır", "Düzenleyicideki bütün sorguları sırayla çalıştırır (Ctrl+Shift+Enter)", () => RunAsync(true));
        _stop = ToolButton("\uE71A", "Durdur", "Çalışan sorguyu durdurur", Stop);
        _stop.IsEnabled = false;

        _limit.ItemsSource = new[] { "100 satır", "1.000 satır", "10.000 satır", "100.000 satır", "Tümü" };
        // Index 1 means 1000 rows per result by default, as mapped in MaxRows.
        _limit.SelectedIndex = 1;
        _limit.ToolTip = "Bir sonuçtan en fazla kaç satır getirilsin";
        // Tümü bilerek en sonda: seçince sayfadaki her satır Zenmetix'nun belleğine geliyor, çok
        // büyük bir tabloda bu uygulamanın kendisini dondurabilir. Önce sorar.
        int previousLimit = _limit.SelectedIndex;
        _limit.SelectionChanged += (_, _) =>
        {
            if (_limit.SelectedIndex == AllRowsIndex && previousLimit != AllRowsIndex && MessageBox.Show(
                    Window.GetWindow(View), "Sonuçtaki bütün satırlar getirilecek. Çok büyük tablolarda bu, belleği doldurup Zenmetix'yu yavaşlatabilir.\n\nDevam edilsin mi?",
                    "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                // Restoring the index re-enters this handler with a non-All index, which only
                // records it as previousLimit again.
                _limit.SelectedIndex = previousLimit;
                return;
            }
            previousLimit = _limit.SelectedIndex;
        };

        _database.ToolTip = "Sorgunun çalışacağı veritabanı";
        // A user pick updates Database, notifies the main window and warms the object cache. It
        // switches the session only if one is already open; a closed session is later opened
        // directly on Database by RunAsync.
        _database.SelectionChanged += async (_, _) =>
        {
            if (_changingDatabase || _database.SelectedItem is not string selectedDatabase) return;
            Database = selectedDatabase;
            DatabaseChanged?.Invoke(this, EventArgs.Empty);
            // Fire-and-forget: PreloadAsync swallows its own errors.
            _ = PreloadAsync();
            if (_session.IsOpen)
            {
                try { await _session.UseDatabaseAsync(selectedDatabase); }
                catch (Exception ex) { _status.Text = "Veritabanı değiştirilemedi: " + ex.Message; }
            }
        };

        // A null database becomes empty here; InitializeAsync then replaces an empty value with
        // the server default.
        Database = database ?? "";

        var bar = new DockPanel { Margin = new Thickness(6, 4, 6, 4), LastChildFill = false };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(_run);
        left.Children.Add(_runAll);
        left.Children.Add(_stop);
        left.Children.Add(new TextBlock { Text = "Veritabanı:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) });
        left.Children.Add(_database);
        left.Children.Add(_limit);
        left.Children.Add(_status);
        bar.Children.Add(left);

        // The messages tab is always the last tab; ShowOutcome inserts result tabs before it and
        // removes them by index.
        _results.Items.Add(new TabItem { Header = "İletiler", Content = _messages });

        // Row layout: toolbar (auto), editor (4*), a 5 px splitter, results (5*); both resizable
        // rows keep at least 60 px.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star), MinHeight = 60 });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star), MinHeight = 60 });
        grid.Children.Add(new Border { Background = Bar, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = bar });
        Grid.SetRow(Editor, 1); grid.Children.Add(Editor);
        var splitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 5, Background = Line, ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(splitter, 2); grid.Children.Add(splitter);
        Grid.SetRow(_results, 3); grid.Children.Add(_results);
        View = grid;

        // Not awaited; InitializeAsync reports its own failures in the status text.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets the static brushes below be shared by every
    /// tab.
    /// </summary>
    static SolidColorBrush Frozen(Color color)
    {
        var b = new SolidColorBrush(color);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Used for every N0 count and duration shown, giving a dot as thousands separator, for example
    /// 12345 becomes "12.345".
    /// </summary>
    static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    static readonly Brush Muted = Frozen(Color.FromRgb(102, 102, 102));
    static readonly Brush Bar = Frozen(Color.FromRgb(247, 247, 247));
    static readonly Brush Line = Frozen(Color.FromRgb(221, 221, 221));

    public ICSharpCode.AvalonEdit.TextEditor Editor { get; }
    public FrameworkElement View { get; }
    public DbConnectionInfo Info => _metadata.Info;
    public string Database { get; private set; }
    public bool IsRunning => _running != null;
    /// <summary>
    /// For Sqlite the title has no database suffix, matching the picker being disabled for that
    /// kind.
    /// </summary>
    public string Title => Info.DisplayName + (Database.Length > 0 && Info.Kind != DbKind.Sqlite ? " · " + Database : "");
    public event EventHandler<QueryHistoryEntry>? Executed;
    /// <summary>Sorgunun veritabanı değişince ana pencere sekme ikonunu günceller.</summary>
    public event EventHandler? DatabaseChanged;

    /// <summary>Geçici bir xlsx dosyasına aktarılmış sonucu tablo düzenleyicide açar (ana pencere bağlar).</summary>
    public Action<string>? OpenInSpreadsheet { get; set; }

    // Bir buton yalnız bir yere konabilir (mantıksal ağaca tek kez girer), bu yüzden her kullanım için el yapımı (özel çerçeve) üretilir.
    static Button ToolButton(string glyph, string text, string tip, Action action)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = content, ToolTip = tip, Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 4, 0), Focusable = false, Cursor = Cursors.Hand
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Order matters: the database list and a default name are loaded first, then the picker is
    /// filled under the _changingDatabase flag, and only after that are the tab icon refreshed and
    /// the object cache warmed. The name is matched case-insensitively; if nothing matches,
    /// SelectedItem stays null. Any failure here, including a failed connection, ends up in the
    /// status text.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            var databases = await _metadata.DatabasesAsync();
            if (Database.Length == 0) Database = await _metadata.DefaultDatabaseAsync();
            _changingDatabase = true;
            _database.ItemsSource = databases;
            _database.SelectedItem = databases.FirstOrDefault(d => d.Equals(Database, StringComparison.OrdinalIgnoreCase));
            _changingDatabase = false;
            _database.IsEnabled = Info.Kind != DbKind.Sqlite;
            DatabaseChanged?.Invoke(this, EventArgs.Empty);
            await PreloadAsync();
        }
        catch (Exception ex)
        {
            _status.Text = "Bağlanılamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Warms the metadata cache so that CachedObjects in ShowCompletion has tables to offer; on
    /// failure completion simply works without the object list.
    /// </summary>
    private async Task PreloadAsync()
    {
        try { if (Database.Length > 0) await _metadata.ObjectsAsync(Database); }
        catch (Exception) { /* tamamlama listesi olmadan da çalışılır */ }
    }

    /// <summary>
    /// Modifiers are compared with ==, so Ctrl+Shift+Enter does not also trigger the Ctrl+Enter
    /// branch. Escape is taken only while a query runs; otherwise it reaches the editor, for
    /// example to close a completion window.
    /// </summary>
    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        if (e.Key == Key.F5 || (e.Key == Key.Enter && mods == ModifierKeys.Control))
        {
            _ = RunAsync(false);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && mods == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            _ = RunAsync(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Space && mods == ModifierKeys.Control)
        {
            ShowCompletion(explicitRequest: true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && IsRunning)
        {
            Stop();
            e.Handled = true;
        }
    }

    /// <summary>Ne çalıştırılacağı: seçim varsa onu, değilse o an imlecin bulunduğu sorguyu, ikisi için de Tümünü çalıştır.</summary>
    public string SqlToRun(bool all)
    {
        if (all) return Editor.Text;
        if (Editor.SelectionLength > 0) return Editor.SelectedText;
        string text = Editor.Text;
        int caret = Editor.CaretOffset;
        // Each statement carries start, end and text; the caret belongs to a statement when it
        // lies between its start and one past its end, so a caret just after the last character
        // still counts.
        var statements = SqlSplitter.Statements(text);
        var current = statements.FirstOrDefault(s => caret >= s.start && caret <= s.end + 1);
        // Fallback for a caret past the end of any statement, such as on trailing empty lines: the
        // last statement that ends before the caret is used. If none qualifies, the default tuple
        // has null text and nothing is run.
        if (current.text == null) current = statements.LastOrDefault(s => s.end <= caret);
        if (current.text == null) return "";
        // The end offset is clamped to the text length before slicing.
        var sql = text[current.start..Math.Min(current.end, text.Length)];
        // Sorgu boş satırlarla bölünmüşse yalnız imlecin bulunduğu parça çalıştırılır.
        if (BlankLines().Split(sql).Length == 1) return current.text;
        // Walks the blank-line separators, and the first one ending beyond the caret closes the
        // chunk. Example: for "SELECT 1\n\nSELECT 2" the separator is at index 8 with length 2, so
        // caret 3 returns "SELECT 1" and caret 12 returns "SELECT 2". A caret on the separator
        // goes with the chunk before it.
        int caretInSql = caret - current.start;
        int pos = 0;
        foreach (var blank in BlankLines().EnumerateMatches(sql))
        {
            if (caretInSql < blank.Index + blank.Length)
            {
                return sql[pos..blank.Index].Trim();
            }
            pos = blank.Index + blank.Length;
        }
        return sql[pos..].Trim();
    }

    /// <summary>
    /// Matches a line break followed by one or more lines that are empty or hold only spaces or
    /// tabs, that is at least one blank line.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:\r?\n[ \t]*)+\r?\n")]
    private static partial System.Text.RegularExpressions.Regex BlankLines();

    /// <summary>
    /// Maps the limit picker to a row cap: 100, 1000, 10000, 100000, or int.MaxValue for the last
    /// entry.
    /// </summary>
    int MaxRows => _limit.SelectedIndex switch { 0 => 100, 1 => 1000, 2 => 10000, 3 => 100000, _ => int.MaxValue };

    public async Task RunAsync(bool all)
    {
        // Only one query runs per tab at a time; a second F5 during a run is ignored.
        if (IsRunning) return;
        var sql = SqlToRun(all).Trim();
        if (sql.Length == 0)
        {
            _status.Text = "Çalıştırılacak sorgu yok.";
            return;
        }

        _running = new CancellationTokenSource();
        _run.IsEnabled = _runAll.IsEnabled = false;
        _stop.IsEnabled = true;
        _status.Text = "Çalışıyor…";
        var started = DateTime.Now;
        // The DispatcherTimer ticks on the UI thread, so it can write the elapsed seconds to the
        // status text directly every 200 ms.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) => _status.Text = $"Çalışıyor… {(DateTime.Now - started).TotalSeconds:0.0} sn";
        timer.Start();

        ExecutionOutcome outcome;
        try
        {
            // Ağ gecikmesi ölçülmesin diye bağlantıyı ölçümden önce kendimiz kuruyoruz.
            if (!_session.IsOpen)
                await _session.OpenAsync(Database.Length > 0 && Info.Kind != DbKind.Sqlite ? Database : null, _running.Token);
            // Açık bağlantı başka bir veritabanındaysa önce seçili veritabanına geçilir;
            // yoksa nitelenmemiş tablo adları bağlantının o anki veritabanına göre çözülür.
            else if (Database.Length > 0 && Info.Kind != DbKind.Sqlite && _session.Database != Database)
                await _session.UseDatabaseAsync(Database, _running.Token);
            // The limit is read here on the UI thread because the ComboBox cannot be touched from
            // the thread-pool lambda below.
            int maxRows = MaxRows;
            // Execution runs on the thread pool to keep the editor responsive; the token lets Stop
            // interrupt it.
            outcome = await Task.Run(() => _session.ExecuteAsync(sql, maxRows, _running.Token));
        }
        catch (Exception ex)
        {
            // Failures from opening, switching or executing all become an outcome, so ShowOutcome
            // and history handle errors the same way; a cancellation shows as stopped.
            outcome = new ExecutionOutcome { Error = ex is OperationCanceledException ? "Durduruldu." : ex.Message };
        }
        finally
        {
            // Runs even after errors, so the buttons are always re-enabled and _running is
            // cleared, allowing a new run.
            timer.Stop();
            _running.Dispose();
            _running = null;
            _run.IsEnabled = _runAll.IsEnabled = true;
            _stop.IsEnabled = false;
        }

        ShowOutcome(outcome);
        // USE/GO ile sunucu tarafında başka bir veritabanına geçilmiş olabilir; seçici de buna göre güncellensin.
        if (_session.Database.Length > 0 && !_session.Database.Equals(Database, StringComparison.OrdinalIgnoreCase) && Info.Kind != DbKind.Sqlite)
        {
            Database = _session.Database;
            _changingDatabase = true;
            _database.SelectedItem = (_database.ItemsSource as IEnumerable<string>)?.FirstOrDefault(d => d.Equals(Database, StringComparison.OrdinalIgnoreCase));
            _changingDatabase = false;
            DatabaseChanged?.Invoke(this, EventArgs.Empty);
        }
        // Şemayı değiştiren sorgulardan sonra tamamlama listesi yenilensin.
        if (System.Text.RegularExpressions.Regex.IsMatch(sql, @"\b(CREATE|ALTER|DROP|RENAME)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            _metadata.Invalidate(Database);
        // Raised for every run, including failed and cancelled ones, with the error text carried
        // in the entry.
        Executed?.Invoke(this, new QueryHistoryEntry(DateTime.Now, Info.DisplayName, Database, sql, outcome.TotalRows, outcome.Milliseconds, outcome.Error));
    }

    /// <summary>
    /// Cancels both the token, which covers the open, switch and execute awaits, and the session
    /// itself. The status changes to stopping right away; RunAsync later sets the final text.
    /// </summary>
    public void Stop()
    {
        _running?.Cancel();
        _session.Cancel();
        _status.Text = "Durduruluyor…";
    }

    private void ShowOutcome(ExecutionOutcome outcome)
    {
        while (_results.Items.Count > 1) _results.Items.RemoveAt(0);
        int index = 0;
        // Only results that carry a table get a tab; the header shows the row count plus "+" when
        // the result was cut off, for example "Sonuç 2 (1.000+)".
        foreach (var result in outcome.Results.Where(r => r.Table != null))
        {
            index++;
            var table = result.Table!;
            string header = $"Sonuç {index} ({table.Rows.Count.ToString("N0", Turkish)}{(result.Truncated ? "+" : "")})";
            _results.Items.Insert(index - 1, new TabItem { Header = header, Content = ResultView(table, result.Truncated) });
        }
        var messages = new List<string>();
        messages.AddRange(outcome.Messages);
        if (outcome.Error != null) messages.Add("HATA: " + outcome.Error);
        messages.Add("Süre: " + outcome.Milliseconds.ToString("N0", Turkish) + " ms");
        _messages.Text = string.Join(Environment.NewLine, messages);
        _messages.Foreground = outcome.Error != null ? Brushes.Firebrick : Brushes.Black;
        // An error or a run with no tables selects the messages tab (last); otherwise the first
        // result is shown.
        _results.SelectedIndex = outcome.Error != null || index == 0 ? _results.Items.Count - 1 : 0;

        // Total rows across all returned tables, shown in the status only when at least one result
        // tab exists.
        int rows = outcome.Results.Sum(r => r.Table?.Rows.Count ?? 0);
        _status.Text = outcome.Error != null ? "Hata" :
            outcome.Cancelled ? "Durduruldu" :
            (index > 0 ? rows.ToString("N0", Turkish) + " satır · " : "Tamamlandı · ") + outcome.Milliseconds.ToString("N0", Turkish) + " ms";
    }

    private FrameworkElement ResultView(System.Data.DataTable table, bool truncated)
    {
        Button Small(string text, string tip, Action action)
        {
            var b = new Button { Content = text, ToolTip = tip, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 4, 0), Focusable = false };
            b.Click += (_, _) => action();
            return b;
        }
        // Each result tab gets its own grid plus a button row for exports, since WPF controls can
        // sit in only one place in the tree.
        var resultGrid = ResultGrid.Create(table, false, null);
        var exports = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 4, 3) };
        exports.Children.Add(Small("Excel'e aktar…", "Sonucu .xlsx dosyasına kaydeder", () => ExportAsync(table, xlsx: true)));
        exports.Children.Add(Small("CSV'ye aktar…", "Sonucu .csv dosyasına kaydeder (Türkçe Excel'in açacağı biçimde)", () => ExportAsync(table, xlsx: false)));
        exports.Children.Add(Small("Tabloda aç", "Sonucu Zenmetix'nun Tablo Düzenle bölümünde açar", () => OpenAsSpreadsheetAsync(table)));
        if (truncated)
        {
            var info = new TextBlock
            {
                Text = "İlk " + table.Rows.Count.ToString("N0", Turkish) + " satır gösteriliyor; tümü için üstten satır sınırını değiştirin.",
                Foreground = Brushes.DarkOrange, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
            };
            exports.Children.Add(info);
        }
        var panel = new DockPanel();
        DockPanel.SetDock(exports, Dock.Top);
        panel.Children.Add(exports);
        panel.Children.Add(resultGrid);
        return panel;
    }

    /// <summary>
    /// Shared by ExportAsync and OpenAsSpreadsheetAsync, so at most one export runs at a time; the
    /// second request returns silently.
    /// </summary>
    private bool _exporting;

    /// <summary>Sonucu dosyaya yazar; yalnız getirilmiş satırlar yazılır.</summary>
    private async Task ExportAsync(System.Data.DataTable table, bool xlsx)
    {
        if (_exporting) return;
        // The suggested name carries a minute-level timestamp, for example sorgu-20240101-0930.csv
        // in that pattern.
        var dialogBox = new Microsoft.Win32.SaveFileDialog
        {
            Filter = xlsx ? "Excel kitabı (*.xlsx)|*.xlsx" : "CSV (*.csv)|*.csv",
            FileName = $"sorgu-{DateTime.Now:yyyyMMdd-HHmm}" + (xlsx ? ".xlsx" : ".csv")
        };
        // ShowDialog returns a nullable bool; only an explicit true continues to the export.
        if (dialogBox.ShowDialog(Window.GetWindow(View)) != true) return;
        string path = dialogBox.FileName;
        try
        {
            // The callback runs on the thread pool and receives the copy made in RunExportAsync
            // rather than the live table.
            await RunExportAsync(table, xlsx ? "Excel'e aktarılıyor…" : "CSV'ye aktarılıyor…", copy =>
            {
                if (xlsx) ResultGrid.ExportXlsx(copy, path, "Sonuç");
                else ResultGrid.ExportCsv(copy, path);
            });
            _status.Text = "Kaydedildi: " + path;
        }
        catch (Exception ex)
        {
            // The busy text is cleared and the error is shown in a dialog instead, so a failed
            // save is not missed.
            _status.Text = "";
            MessageBox.Show(Window.GetWindow(View), "Kaydedilemedi: " + ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Sonucu geçici bir xlsx dosyasına aktarıp <see cref="OpenInSpreadsheet"/> ile açtırır.</summary>
    private async Task OpenAsSpreadsheetAsync(System.Data.DataTable table)
    {
        if (_exporting) return;
        // The file name includes seconds, so opening results repeatedly gives separate temp files
        // unless two opens fall within the same second.
        string folder = Path.Combine(Path.GetTempPath(), "Zenmetix");
        string path = Path.Combine(folder, $"sorgu-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx");
        try
        {
            await RunExportAsync(table, "Tabloya hazırlanıyor…", copy =>
            {
                Directory.CreateDirectory(folder);
                ResultGrid.ExportXlsx(copy, path, "Sonuç");
            });
            _status.Text = "";
        }
        catch (Exception ex)
        {
            _status.Text = "Tabloda açılamadı: " + ex.Message;
            return;
        }
        // Invoked only after a successful write; with no handler attached, the file is written but
        // nothing opens it.
        OpenInSpreadsheet?.Invoke(path);
    }

    /// <summary>
    /// Sets the busy flag and cursor, and writes on the thread pool. Exceptions from the write
    /// propagate to the caller, which reports them, while the finally block always restores the
    /// cursor and the flag. The status text is left for the caller to set.
    /// </summary>
    private async Task RunExportAsync(System.Data.DataTable table, string busyText, Action<System.Data.DataTable> write)
    {
        _exporting = true;
        _status.Text = busyText;
        Mouse.OverrideCursor = Cursors.AppStarting;
        try
        {
            // Görünümde değişmiş bir sıra/filtre ele alınsın diye arayüz iş parçacığında bir kopya alınıyor.
            var copy = table.DefaultView.ToTable();
            await Task.Run(() => write(copy));
        }
        finally
        {
            Mouse.OverrideCursor = null;
            _exporting = false;
        }
    }

    private void Editor_TextEntered(object sender, TextCompositionEventArgs e)
    {
        // A dot opens column completion for the name before it. A letter or underscore opens the
        // general list only on the second character of a word and only when no window is open; for
        // example, typing "se" gives a word of length 2.
        if (e.Text == ".")
            ShowCompletion(false, afterDot: true);
        else if (e.Text.Length == 1 && (char.IsLetter(e.Text[0]) || e.Text[0] == '_'))
        {
            // Kelimenin ikinci harfi yazılınca liste kendiliğinden açılır.
            if (_completion == null && WordBeforeCaret().Length == 2)
                ShowCompletion(false, afterDot: false);
        }
    }

    /// <summary>
    /// Scans back from the caret over letters, digits and underscores; after a space or at offset 0
    /// it returns an empty string.
    /// </summary>
    private string WordBeforeCaret()
    {
        var doc = Editor.Document;
        int end = Editor.CaretOffset, start = end;
        while (start > 0 && (char.IsLetterOrDigit(doc.GetCharAt(start - 1)) || doc.GetCharAt(start - 1) == '_')) start--;
        return doc.GetText(start, end - start);
    }

    /// <summary>FROM/JOIN/UPDATE/INTO tablo [AS] takma_ad kalıplarından takma ad → tablo haritası.</summary>
    private Dictionary<string, string> Aliases()
    {
        // Case-insensitive map; each table also maps to itself, so plain table names resolve too.
        // Example: "FROM dbo.[Orders] o" gives group 1 "dbo.[Orders]", reduced to "Orders", so
        // both "Orders" and "o" map to "Orders". In "FROM Orders WHERE", the word "WHERE" is a
        // keyword and is not taken as an alias. Later matches overwrite earlier ones.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in AliasPattern().Matches(Editor.Text))
        {
            string table = m.Groups[1].Value.Split('.').Last().Trim('[', ']', '"', '`');
            map[table] = table;
            if (m.Groups[2].Success && !Keywords.Contains(m.Groups[2].Value.ToUpperInvariant())) map[m.Groups[2].Value] = table;
        }
        return map;
    }

    /// <summary>
    /// Group 1 is the table reference, which may contain dots, brackets, double quotes or
    /// backticks; group 2 is an optional alias, with or without AS.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:FROM|JOIN|UPDATE|INTO)\s+([\w\.\[\]""`]+)(?:\s+(?:AS\s+)?([A-Za-z_]\w*))?", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex AliasPattern();

    /// <summary>
    /// Used both as keyword completion items and as the list of words that are not aliases;
    /// multi-word entries only matter for completion, since an alias is one identifier.
    /// </summary>
    static readonly string[] Keywords = { "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "NULL", "LIKE", "BETWEEN", "EXISTS", "ORDER BY", "GROUP BY", "HAVING", "INSERT INTO", "VALUES", "UPDATE", "SET", "DELETE FROM", "JOIN", "INNER JOIN", "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "CROSS JOIN", "ON", "AS", "DISTINCT", "TOP", "LIMIT", "OFFSET", "UNION", "UNION ALL", "CASE", "WHEN", "THEN", "ELSE", "END", "COUNT", "SUM", "AVG", "MIN", "MAX", "CREATE TABLE", "ALTER TABLE", "DROP TABLE", "TRUNCATE TABLE", "CREATE INDEX", "CREATE VIEW", "PRIMARY KEY", "FOREIGN KEY", "REFERENCES", "DEFAULT", "BEGIN", "COMMIT", "ROLLBACK", "TRANSACTION", "WITH", "ASC", "DESC", "COALESCE", "CAST", "CONVERT", "GETDATE()", "NOW()" };

    /// <summary>
    /// Text is shown and filtered on, Priority decides which duplicate survives, and insert is the
    /// text actually written, which may be quoted.
    /// </summary>
    private sealed class CompletionItem : ICompletionData
    {
        private string insert;
        public CompletionItem(string text, string description, int priority, string insert)
        {
            this.insert = insert;
            Text = text;
            Description = description;
            Priority = priority;
        }
        public string Text { get; }
        public object Content => Text;
        public object Description { get; }
        public double Priority { get; }
        public ImageSource? Image => null;
        /// <summary>
        /// Replaces the segment from the window's start offset to the caret, that is the typed
        /// prefix, with the insert text.
        /// </summary>
        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
            => textArea.Document.Replace(completionSegment, insert);
    }

    /// <summary>
    /// async void because it is called from key and text event handlers. It may await column
    /// loading, so the editor state is checked again after each await.
    /// </summary>
    private async void ShowCompletion(bool explicitRequest, bool afterDot = false)
    {
        var items = new List<ICompletionData>();
        // Only already-cached objects are used, without awaiting, so the list is empty until
        // PreloadAsync has filled the cache.
        var objects = Database.Length > 0 ? _metadata.CachedObjects(Database) : Array.Empty<DbObjectRef>();
        if (afterDot)
        {
            // Ön tablonun adını imlecin hemen önündeki noktadan önce geri taratıyoruz;
            // tırnaklı ya da [parantezli] tanımlayıcılar da dahil.
            int dot = Editor.CaretOffset - 1;
            int start = dot;
            var doc = Editor.Document;
            while (start > 0 && (char.IsLetterOrDigit(doc.GetCharAt(start - 1)) || doc.GetCharAt(start - 1) is '"' or '`' or '[' or ']' or '_')) start--;
            // Example: for "[dbo].[Orders]." the backward scan stops at the inner dot, and
            // trimming "[Orders]" gives "Orders".
            string name = doc.GetText(start, dot - start).Trim('[', ']', '"', '`');
            // Ön ekteki (alias) değişken olabilir; kalıplardan bakıyoruz önce.
            string table = Aliases().TryGetValue(name, out string? real) ? real : name;
            // Only tables and views are matched, by name alone, ignoring schema.
            var match = objects.FirstOrDefault(o => o.Name.Equals(table, StringComparison.OrdinalIgnoreCase) && o.Kind is DbObjectKind.Table or DbObjectKind.View);
            if (match == null) return;
            try
            {
                var columns = await _metadata.ColumnsAsync(Database, match);
                // If the caret has moved since the await, the user kept typing after the dot, and
                // a late list would open in the wrong place.
                if (Editor.CaretOffset != dot + 1) return; // noktadan sonra yazmaya devam ettiyse
                items.AddRange(columns.Select(c => new CompletionItem(c.Name, c.Type + (c.PrimaryKey ? " · birincil anahtar" : ""), 3, Quote(c.Name))));
            }
            catch (Exception) { return; }
        }
        else
        {
            // Keywords rank 1, tables and views 2, and columns 3. A table is inserted with its
            // schema only when its display text includes one.
            items.AddRange(Keywords.Select(k => new CompletionItem(k, "SQL", 1, k)));
            items.AddRange(objects.Where(o => o.Kind is DbObjectKind.Table or DbObjectKind.View)
                .Select(o => new CompletionItem(o.Display, o.Kind == DbObjectKind.View ? "görünüm" : "tablo", 2,
                    o.Schema.Length > 0 && o.Display.Contains('.') ? Quote(o.Schema) + "." + Quote(o.Name) : Quote(o.Name))));
            // FROM/JOIN'de geçen tabloların kolonları da öneriliyor.
            foreach (var table in Aliases().Values.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var match = objects.FirstOrDefault(o => o.Name.Equals(table, StringComparison.OrdinalIgnoreCase));
                if (match == null) continue;
                try
                {
                    foreach (var c in await _metadata.ColumnsAsync(Database, match))
                        items.Add(new CompletionItem(c.Name, match.Name + " · " + c.Type, 3, Quote(c.Name)));
                }
                catch (Exception) { }
            }
        }
        // Checked after the awaits, since a window may have opened while columns were loading.
        if (items.Count == 0 || _completion != null) return;
        var completion = new CompletionWindow(Editor.TextArea) { Width = 340, CloseWhenCaretAtBeginning = true };
        _completion = completion;
        // Starting the window at the word start makes completion replace the typed prefix; after a
        // dot it starts at the caret.
        if (!afterDot) completion.StartOffset = Editor.CaretOffset - WordBeforeCaret().Length;
        // Aynı metin birden çok kaynaktan geldiyse en yüksek öncelikli olanı kalır; liste alfabetik sıralanır.
        foreach (var item in items.GroupBy(i => i.Text, StringComparer.OrdinalIgnoreCase)
                                  .Select(g => g.OrderByDescending(i => i.Priority).First())
                                  .OrderBy(i => i.Text, StringComparer.OrdinalIgnoreCase))
            completion.CompletionList.CompletionData.Add(item);
        // Clearing the field on close lets later calls open a new window.
        completion.Closed += (_, _) => _completion = null;
        completion.Show();
        // Yazılmış öneke uyan öğe seçilir.
        if (!afterDot) completion.CompletionList.SelectItem(WordBeforeCaret());
        // Kendiliğinden açılan liste, öneke uyan bir öğe yoksa kapanır.
        if (!explicitRequest && !afterDot && completion.CompletionList.SelectedItem == null)
            completion.Close();
    }

    /// <summary>
    /// Plain identifiers (a letter or underscore, then letters, digits or underscores) are inserted
    /// as they are; anything else, such as a name with a space, goes through the dialect's quoting.
    /// </summary>
    private string Quote(string name) => System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$") ? name : _metadata.Dialect.Quote(name);

    /// <summary>
    /// Cancels any running query first, then awaits the session's disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _running?.Cancel();
        await _session.DisposeAsync();
    }
}
