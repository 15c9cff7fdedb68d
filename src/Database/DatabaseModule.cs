/*
 * Hosts the database view as an application module and keeps its open query tabs between runs.
 * Initialize must run before View, the commands or the shortcuts are used, since it creates the
 * view they all forward to. The session is restored once, when the view first loads; after that a
 * 30-second timer saves it whenever the view reports changes, and CanClose saves it a final time.
 * Tabs whose connection no longer exists are held aside and written back unchanged so they are not
 * lost.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Database;

/// <summary>Veritabanı modülü: çok sekmeli SQL düzenleyici; açık sekmeler oturumlar arasında saklanır</summary>
public sealed class DatabaseModule : IModule
{
    private IModuleHost _host = null!;
    private DatabaseView _view = null!;
    public string Name => "Veritabanı";
    private bool _restored;
    private string? _lastSaved;
    private DispatcherTimer? _autoSave;
    public string Description => "SQL Server, MySQL, PostgreSQL ve SQLite: bağlantılar, tablolar, SQL düzenleyici, sonuçlar, veri düzenleme ve Excel'e aktarma.";
    public string IconGlyph => "\uE1D3"; // Database
    public FrameworkElement View => _view;
    public ICommand NewQueryCommand { get; }
    public ICommand CloseTabCommand { get; }
    public ICommand NextTabCommand { get; }
    public ICommand PreviousTabCommand { get; }

    public DatabaseModule()
    {
        // Each command only forwards to the view; the async close is started without being
        // awaited.
        NewQueryCommand = new RelayCommand(() => _view.NewQuery());
        CloseTabCommand = new RelayCommand(() => _ = _view.CloseTabAsync());
        NextTabCommand = new RelayCommand(() => _view.CycleTab(1));
        PreviousTabCommand = new RelayCommand(() => _view.CycleTab(-1));
    }

    public IEnumerable<KeyBinding> Shortcuts =>
    [
        new(NewQueryCommand, Key.N, ModifierKeys.Control),
        new(CloseTabCommand, Key.W, ModifierKeys.Control),
        new(NextTabCommand, Key.Tab, ModifierKeys.Control),
        new(PreviousTabCommand, Key.Tab, ModifierKeys.Control | ModifierKeys.Shift),
    ];

    public void Initialize(IModuleHost host)
    {
        _host = host;
        // Restore waits for the view's Loaded event, which can fire more than once; RestoreSession
        // ignores repeats.
        _view = new DatabaseView { OpenInSpreadsheet = path => _host.OpenFile(path) };
        _view.Loaded += (_, _) => RestoreSession();
    }

    public bool CanClose()
    {
        // Returning false cancels the close; otherwise the session is saved and connections are
        // disposed without waiting.
        if (!_view.ConfirmClose()) return false;
        SaveSession();
        _ = _view.DisposeAllAsync();
        return true;
    }

    private static string SessionFile => Path.Combine(DbStore.Folder, "oturum.json");

    /// <summary>Uygulama kapanırken ve periyodik olarak açık sekmelerin durumunu kaydeder</summary>
    private void SaveSession()
    {
        // Saving before restore would replace the stored session with the current, possibly empty,
        // tab list, so it is skipped.
        if (!_restored) return;
        try
        {
            // Tabs whose SQL is only whitespace are not stored; orphaned tabs are appended
            // unchanged.
            var restored = _view.QueryTabs().Where(t => t.Sql.Trim().Length > 0)
                .Select(t => new SessionTab(t.ConnectionId, t.Database, t.Sql));
            var list = restored.Concat(_orphans).ToList();
            // Hiç değişiklik yoksa gereksiz diske yazma
            var json = JsonSerializer.Serialize(list);
            // JSON identical to the last write, or to the restored file, skips the disk entirely.
            if (json == _lastSaved) return;
            Directory.CreateDirectory(DbStore.Folder);
            // Son bilinen iyi sürümü sakla, sonra geçici dosyaya yaz ve yerine taşı — yazım yarıda kesilirse yarım bir oturum kalmaz
            if (File.Exists(SessionFile)) File.Copy(SessionFile, SessionFile + ".bak", overwrite: true);
            File.WriteAllText(SessionFile + ".tmp", json);
            File.Move(SessionFile + ".tmp", SessionFile, overwrite: true);
            _lastSaved = json;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Salt okunur/korunan ortamlarda sessizce atlanır; bir sonraki otomatik kayıt yeniden dener
            _view.SessionDirty = true;
        }
    }

    /// <summary>Önceki seanstaki sekmeleri bağlantılarıyla yeniden açar; bağlantısı bulunamayanları saklar, sonra otomatik kaydı başlatır</summary>
    private void RestoreSession()
    {
        if (_restored) return;
        _restored = true;
        try
        {
            if (File.Exists(SessionFile))
            {
                var tabs = JsonSerializer.Deserialize<List<SessionTab>>(File.ReadAllText(SessionFile));
                if (tabs is not null)
                {
                    // Holding the file text skips rewriting an unchanged session, but only when
                    // re-serialization produces exactly the stored text.
                    _lastSaved = File.ReadAllText(SessionFile);
                    foreach (var tab in tabs)
                    {
                        var connection = _view.ConnectionById(tab.ConnectionId);
                        // An empty stored database name reopens the tab with null instead.
                        if (connection is not null) _view.NewQuery(connection, tab.Database.Length > 0 ? tab.Database : null, tab.Sql);
                        else _orphans.Add(tab);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        // The timer starts even when no file existed or reading failed, so a fresh session is
        // still saved.
        _autoSave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _autoSave.Tick += (_, _) =>
        {
            if (!_view.SessionDirty) return;
            _view.SessionDirty = false; // kayıt sırasında gelen değişiklikler bir sonraki turda yakalanır
            SaveSession();
        };
        _autoSave.Start();
    }

    /// <summary>
    /// Stored tabs whose ConnectionId matched no connection at restore time; they are not reopened
    /// in this run but are kept in every save.
    /// </summary>
    private List<SessionTab> _orphans = [];

    private sealed record SessionTab(string ConnectionId, string Database, string Sql);
}
