/*
 * Serves schema-tree lookups (database names, objects per database, columns per object, and create
 * scripts) through one DbSession that is opened lazily and guarded by a single-slot semaphore, so
 * only one call uses it at a time. Every lookup goes through WithSessionAsync, which opens the
 * session on first use, switches database unless the target is SQLite, then runs the dialect
 * query. Database, object and column lists stay cached until Invalidate drops them, while create
 * scripts are fetched fresh on each call.
 */
using System.Data.Common;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// Owns a connection and caches the metadata the schema tree browses — databases, tables and columns.
/// One connection used behind a lock; the cache keeps repeated lookups from round-tripping.
/// </summary>
public sealed class DbMetadata : IAsyncDisposable
{
    private readonly DbSession _session;
    /// <summary>
    /// A count of one makes this an awaitable mutex around the single session.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private List<string>? _databases;
    /// <summary>
    /// Keyed ignoring case, so "Sales" and "sales" share one cached list.
    /// </summary>
    private readonly Dictionary<string, List<DbObjectRef>> _objects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The tuple key uses the default comparer and is case-sensitive, unlike _objects; Invalidate
    /// matches its Db part ignoring case.
    /// </summary>
    private readonly Dictionary<(string Db, string Schema, string Name), List<DbColumn>> _columns = new();

    public DbMetadata(DbConnectionInfo info)
    {
        Info = info;
        _session = new DbSession(info);
    }

    public DbConnectionInfo Info { get; }
    public DbDialect Dialect => _session.Dialect;

    private async Task<T> WithSessionAsync<T>(string? database, Func<DbSession, Task<T>> action, CancellationToken ct)
    {
        // Awaited before the try, so a cancelled wait throws without reaching the Release in
        // finally.
        await _lock.WaitAsync(ct);
        try
        {
            if (!_session.IsOpen)
                await _session.OpenAsync(Info.Database.Length > 0 ? Info.Database : null, ct);
            // A null database keeps whichever database the session is already on.
            if (database is not null && Info.Kind != DbKind.Sqlite)     // SQLite has exactly one database
                await _session.UseDatabaseAsync(database, ct);
            // The task is awaited inside the try, so the lock is held until the query finishes,
            // not just until it starts.
            return await action(_session);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<List<string>> DatabasesAsync(CancellationToken ct = default) =>
        _databases ??= await WithSessionAsync(null, s => s.Dialect.DatabasesAsync(s.Connection, ct), ct);

    public async Task<string> DefaultDatabaseAsync(CancellationToken ct = default) =>
        Info.Kind == DbKind.Sqlite ? "main" : await WithSessionAsync(null, s => Task.FromResult(s.Database), ct);

    public async Task<List<DbObjectRef>> ObjectsAsync(string database, CancellationToken ct = default)
    {
        if (!_objects.TryGetValue(database, out var cached))
            _objects[database] = cached = await WithSessionAsync(database, s => s.Dialect.ObjectsAsync(s.Connection, database, ct), ct);
        return cached;
    }

    public async Task<List<DbColumn>> ColumnsAsync(string database, DbObjectRef table, CancellationToken ct = default)
    {
        var key = (database, table.Schema, table.Name);
        if (!_columns.TryGetValue(key, out var cached))
            _columns[key] = cached = await WithSessionAsync(database, s => s.Dialect.ColumnsAsync(s.Connection, database, table, ct), ct);
        return cached;
    }

    public Task<string> CreateScriptAsync(string database, DbObjectRef o, CancellationToken ct = default) =>
        WithSessionAsync(database, s => s.Dialect.CreateScriptAsync(s.Connection, database, o, ct), ct);

    public IReadOnlyList<DbObjectRef> CachedObjects(string database) =>
        _objects.TryGetValue(database, out var cached) ? cached : new List<DbObjectRef>();

    /// <summary>Forget cached shape — after a query ran that may have changed tables or columns.</summary>
    public void Invalidate(string? database = null)
    {
        // With no database, the database list is also dropped; with one, only that database's
        // objects and columns go.
        if (database is null)
        {
            _databases = null;
            _objects.Clear();
            _columns.Clear();
            return;
        }
        _objects.Remove(database);
        // ToList snapshots the matching keys, because removing entries while enumerating Keys
        // would throw.
        foreach (var key in _columns.Keys.Where(k => k.Db.Equals(database, StringComparison.OrdinalIgnoreCase)).ToList())
            _columns.Remove(key);
    }

    public async ValueTask DisposeAsync()
    {
        await _session.DisposeAsync();
        _lock.Dispose();
    }
}
