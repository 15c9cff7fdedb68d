using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// Bir veritabanı bağlantısını doğrudan işleten oturum: bağlantıyı açar, gerekirse SSH tüneli kurar,
/// SQL'i deyim deyim çalıştırır ve süresi dolan boştaki bağlantıyı kendiliğinden kapatır.
/// </summary>
public sealed class DbSession : IAsyncDisposable
{
    /// <summary>
    /// Registering here puts the session in the static idle watch list. Only DisposeAsync removes
    /// it, so a session that is never disposed stays in the list and keeps the timer running.
    /// </summary>
    public DbSession(DbConnectionInfo info)
    {
        Info = info;
        Dialect = DbDialect.For(info.Kind);
        IdleWatch.Register(this);
    }

    public DbConnectionInfo Info { get; }
    public DbDialect Dialect { get; }

    /// <summary>Bağlantının şu an üzerinde çalıştığı veritabanı; bağlantı hatayla düşünce boşalır.</summary>
    public string Database { get; private set; } = "";

    /// <summary>Bu oturumda en son bir sorgu çalışmasından bu yana ne kadar süre geçtiğini göstermek için.</summary>
    public DateTime LastUsedUtc { get; private set; } = DateTime.UtcNow;

    private DbConnection? _connection;
    private SshTunnel? _tunnel;
    /// <summary>Hangi komut çalışırken iptal edileceğini bilmek için; sorgu çalışmadığı anlarda null.</summary>
    private DbCommand? _running;
    private bool _closingIdle;

    public bool IsOpen => _connection?.State == ConnectionState.Open;

    /// <summary>Süre dolduğu için bağlantı düştüğünde haber verir (idle zamanlayıcısı tetikler).</summary>
    public event Action<int>? IdleClosed;

    /// <summary>Veritabanı kendisinden geçen bilgi mesajları (SQL Server 'PRINT' gibi) — sonuç paneline düşer.</summary>
    public event Action<string>? Message;

    public async Task OpenAsync(string? database, CancellationToken ct = default)
    {
        LastUsedUtc = DateTime.UtcNow;
        // Only the database connection is replaced. The SSH tunnel is kept and reused below if it
        // is still alive.
        if (_connection is not null)
            await _connection.DisposeAsync();

        var host = Info.Host;
        var port = Info.EffectivePort;
        // SQLite is a local file, so SSH settings are ignored for it even when UseSsh is set.
        if (Info.UseSsh && Info.Kind != DbKind.Sqlite)
        {
            // Tünel düştüyse atılıp yenisi açılıyor.
            if (_tunnel is not null && !_tunnel.IsAlive)
            {
                _tunnel.Dispose();
                _tunnel = null;
            }
            _tunnel ??= await SshTunnel.OpenAsync(Info, ct);
            // The driver connects to the tunnel's local end on loopback, and SSH forwards that to
            // the real host and port.
            host = "127.0.0.1";
            port = _tunnel.LocalPort;
        }
        // An empty name is passed as null, so the server's default database is used.
        _connection = Dialect.CreateConnection(Info, host, port, string.IsNullOrEmpty(database) ? null : database);
        // Only SQL Server raises InfoMessage. The handler is attached to each new connection, and
        // ExecuteAsync picks the text up through the Message event.
        if (_connection is SqlConnection ms)
            ms.InfoMessage += (_, e) => Message?.Invoke(e.Message);
        await _connection.OpenAsync(ct);
        // This is read back from the connection, so it can differ from the requested name, for
        // example after a null default.
        Database = _connection.Database;
    }

    /// <summary>Bağlantıyı istenen veritabanına geçirir; bağlantı kapalıysa ya da motor bunu gerektiriyorsa
    /// bağlantı o veritabanıyla yeniden kuruluyor.</summary>
    public async Task UseDatabaseAsync(string database, CancellationToken ct = default)
    {
        if (database == Database && IsOpen) return;

        // Some engines cannot switch database on an open connection, so they get a new connection
        // instead.
        if (!IsOpen || Dialect.ReconnectForDatabase)
        {
            await OpenAsync(database, ct);
            return;
        }
        await _connection!.ChangeDatabaseAsync(database, ct);
        Database = _connection.Database;
    }

    public DbConnection Connection
    {
        // Every access counts as use, so touching Connection also postpones the idle close.
        get { LastUsedUtc = DateTime.UtcNow; return _connection ?? throw new InvalidOperationException("Bağlantı açık değil."); }
    }

    /// <summary>Süresi dolduysa bağlantıyı kendiliğinden kapatır. Aktif bir komut sürüyorsa ya da
    /// transaction açıksa kapatılmıyor.</summary>
    public async Task<bool> CloseIfIdleAsync(DateTime nowUtc)
    {
        var minutes = Info.IdleMinutes;
        // An IdleMinutes value of zero or less turns idle closing off. A running command or a
        // check still in progress also blocks the close.
        if (minutes <= 0 || _closingIdle || _running is not null || !IsOpen || nowUtc - LastUsedUtc < TimeSpan.FromMinutes(minutes))
            return false;

        // The timer's async tick can fire again while InTransactionAsync is still awaiting. This
        // flag keeps the same session from being checked twice at once.
        _closingIdle = true;
        try
        {
            var connection = _connection;
            // These snapshots let the code see, after the await, whether the connection was
            // replaced or used in the meantime.
            var lastUsed = LastUsedUtc;
            // Açık transaction'ı olan bağlantıyı kapatmak yapılan değişikliklerin sessizce geri alınmasına neden olur.
            if (await Dialect.InTransactionAsync(connection!, CancellationToken.None))
            {
                // Resetting the clock means a session with an open transaction is checked again
                // only after another full idle period.
                LastUsedUtc = DateTime.UtcNow;
                return false;
            }
            // await'ten sonra kullanıcı yeniden bağlandı mı veya yeni sorgu geldi mi — o zaman bunu kapatmıyoruz.
            if (_running is not null || _connection != connection || LastUsedUtc != lastUsed) return false;
            // The field is cleared before disposing, so IsOpen turns false at once and Connection
            // throws.
            _connection = null;
            await connection!.DisposeAsync();
            // This releases only this session's share of the tunnel. The SSH connection closes
            // only when no other session uses it.
            _tunnel?.Dispose();
            _tunnel = null;
            IdleClosed?.Invoke(minutes);
            return true;
        }
        catch (Exception) { return false; }
        finally { _closingIdle = false; }
    }

    /// <summary>SQL'i deyimlere bölüp sırayla çalıştırır. Bir hata oluşsa bile o zamana kadar
    /// çalışanların sonuçları da sonuca dahil ediliyor.</summary>
    public async Task<ExecutionOutcome> ExecuteAsync(string sql, int maxRows, CancellationToken ct)
    {
        var outcome = new ExecutionOutcome();
        Action<string> collect = m => outcome.Messages.Add(m);
        // Messages are collected only while this run is active. The finally block removes the
        // handler even on error.
        Message += collect;
        var watch = Stopwatch.StartNew();
        try
        {
            if (!IsOpen)
                await OpenAsync(Database, ct);

            // Statements run one after another. The first failure stops the rest, but results
            // already added stay in the outcome.
            foreach (var statement in Dialect.Split(sql))
            {
                ct.ThrowIfCancellationRequested();
                await RunAsync(statement, maxRows, outcome, ct);
            }
        }
        catch (OperationCanceledException)
        {
            outcome.Cancelled = true;
            outcome.Messages.Add("Sorgu durduruldu.");
        }
        catch (DbException ex)
        {
            outcome.Error = ex.Message;
            // LineNumber is counted within the single statement sent, not within the whole script.
            if (ex is SqlException se && se.LineNumber > 0)
                outcome.Error += $" (satır {se.LineNumber})";
        }
        catch (Exception ex) when (ex is InvalidOperationException or Renci.SshNet.Common.SshException or System.Net.Sockets.SocketException or TimeoutException)
        {
            outcome.Error = ex.Message;
        }
        finally
        {
            Message -= collect;
            LastUsedUtc = DateTime.UtcNow;
            outcome.Milliseconds = watch.ElapsedMilliseconds;
            // Oturum hatayla düştüyse artık hangi veritabanında olduğu geçerli değil.
            if (_connection is not null && !IsOpen)
                Database = "";
        }
        return outcome;
    }

    /// <summary>
    /// Tek bir deyimi çalıştırır; dönen her sonuç kümesi tablo olarak, etkilenen satır sayısı ayrı bir
    /// sonuç olarak eklenir. Satır sınırına ulaşılınca kalan kümeler okunmuyor.
    /// </summary>
    private async Task RunAsync(string sql, int maxRows, ExecutionOutcome outcome, CancellationToken ct)
    {
        await using var command = Connection.CreateCommand();
        command.CommandText = sql;
        // A value of 0 means no driver timeout. Only the token or Cancel can stop a long
        // statement.
        command.CommandTimeout = 0;   // zaman aşımı yok; iptal kullanıcının elinde
        // Cancel and CloseIfIdleAsync use this field to find the running command. It is cleared in
        // the finally block below.
        _running = command;
        // The registration is declared after the command, so it is disposed first and never
        // cancels a disposed command.
        await using var cancel = ct.Register(() => { try { command.Cancel(); } catch (Exception) { } });

        try
        {
            await using var reader = await command.ExecuteReaderAsync(ct);
            do
            {
                // Result sets without columns, such as those from DDL, are skipped. The continue
                // still reaches NextResultAsync in the while condition.
                if (reader.FieldCount == 0) continue;
                var (table, truncated) = await ReadTableAsync(reader, maxRows, ct);
                outcome.Results.Add(new QueryResult(table, -1, truncated));
                if (truncated)
                {
                    // Kalan satırlar okunmadan reader kapatılınca sürücü hepsini sonuna kadar çekmesin diye
                    // komut iptal ediliyor.
                    try { command.Cancel(); } catch (Exception) { }
                    break;
                }
            }
            while (await reader.NextResultAsync(ct));

            // RecordsAffected is -1 for statements that only read, so no count is shown for them.
            if (reader.RecordsAffected >= 0)
            {
                outcome.Results.Add(new QueryResult(null, reader.RecordsAffected));
                outcome.Messages.Add($"{reader.RecordsAffected} satır etkilendi.");
            }
        }
        finally { _running = null; }

        // Deyim veritabanını değiştirmiş olabilir.
        if (IsOpen)
            Database = Connection.Database;
    }

    public static async Task<(DataTable Table, bool Truncated)> ReadTableAsync(DbDataReader reader, int maxRows, CancellationToken ct)
    {
        var table = new DataTable();
        // Aynı adlı sütunlar DataTable'a eklenemediği için sonlarına (2), (3)... ekleniyor.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var binary = new bool[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            if (name.Length == 0) name = $"(sütun {i + 1})";
            var unique = name;
            // Matching ignores case. For example, "Id", "id", "ID" become "Id", "id (2)", "ID
            // (3)".
            for (var n = 2; !used.Add(unique); n++) unique = $"{name} ({n})";

            var type = reader.GetFieldType(i);
            binary[i] = type == typeof(byte[]);
            // byte[] sütunları metin olarak (hex) gösteriliyor; dönüşüm aşağıda
            table.Columns.Add(unique, binary[i] || type is null ? typeof(string) : type);
        }

        var values = new object[reader.FieldCount];
        var truncated = false;
        table.BeginLoadData();   // Her satır için veya indeks güncellemesi önleniyor
        while (await reader.ReadAsync(ct))
        {
            // The limit is checked after a row has been read, so one extra row is fetched only to
            // learn that more exist. With maxRows 0 the table is empty, and it is marked truncated
            // if any row exists.
            if (table.Rows.Count >= maxRows) { truncated = true; break; }
            reader.GetValues(values);
            for (var i = 0; i < values.Length; i++)
                if (binary[i] && values[i] is byte[] bytes)
                    values[i] = "0x" + Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, 32))
                        + (bytes.Length > 32 ? $"… ({bytes.Length} bayt)" : "");
            // With true, the loaded rows are accepted and stay in the Unchanged state.
            table.LoadDataRow(values, true);
        }
        table.EndLoadData();
        return (table, truncated);
    }

    public void Cancel()
    {
        // Cancelling can race with the command finishing, so any error is ignored.
        try { _running?.Cancel(); }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        // The session leaves the watch first, so a timer tick cannot try to idle-close it while it
        // is being disposed.
        IdleWatch.Unregister(this);
        var connection = _connection;
        _connection = null;
        if (connection is not null)
            await connection.DisposeAsync();
        _tunnel?.Dispose();
        _tunnel = null;
    }

    /// <summary>
    /// Açık oturumları dakikada bir dolaşıp süresi dolan bağlantıları kapatır.
    /// </summary>
    internal static class IdleWatch
    {
        /// <summary>
        /// There is no lock. Access is expected from the dispatcher thread, where the timer also
        /// ticks.
        /// </summary>
        private static readonly HashSet<DbSession> Sessions = new();
        private static DispatcherTimer? _timer;

        public static int Count => Sessions.Count;

        public static void Register(DbSession session)
        {
            Sessions.Add(session);
            if (_timer is not null) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;             // test ortamı: kimse kapatmasa da prosesi beklemeyelim
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMinutes(1),
            };
            // The async lambda runs as async void, so each tick's check is not awaited by the
            // timer.
            _timer.Tick += async (_, _) => await CheckAsync(DateTime.UtcNow);
            _timer.Start();
        }

        public static void Unregister(DbSession session)
        {
            Sessions.Remove(session);
            if (Sessions.Count != 0 || _timer is null) return;
            _timer.Stop();
            _timer = null;
        }

        /// <summary>Süresi dolan oturumları kapatır ve kapatılanların sayısını döndürür.</summary>
        public static async Task<int> CheckAsync(DateTime nowUtc)
        {
            var closed = 0;
            // The loop runs over a copy, so sessions that are disposed or added during the awaits
            // do not disturb the enumeration.
            foreach (var session in Sessions.ToList())
                if (await session.CloseIfIdleAsync(nowUtc)) closed++;
            return closed;
        }
    }
}
