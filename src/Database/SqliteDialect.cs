using System.Data.Common;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// SQLite dialect. A SQLite database is a file,
/// so there is exactly one logical database, named <c>main</c>.
/// </summary>
public sealed class SqliteDialect : DbDialect
{
    public override DbConnection CreateConnection(DbConnectionInfo info, string host, int port, string? database)
    {
        var options = new SqliteConnectionStringBuilder(info.Options);
        options.DataSource = info.FilePath;
        // Pooling stays on only when PoolingSet allows it and the options also enable it.
        options.Pooling = PoolingSet(info) && options.Pooling;
        return new SqliteConnection(options.ConnectionString);
    }

    public override string Quote(string identifier) => $"\"{identifier.Replace("\"", "\"\"")}\"";

    public override Task<List<string>> DatabasesAsync(DbConnection c, CancellationToken ct) =>
        Task.FromResult(new List<string> { "main" });

    // sqlite3_get_autocommit returns non-zero (true) while no transaction is open.
    public override Task<bool> InTransactionAsync(DbConnection c, CancellationToken ct)
    {
        try
        {
            var handle = (c as SqliteConnection)?.Handle;
            // A zero result means a transaction is open; a null handle, as from a non-Sqlite
            // connection, reports false.
            return Task.FromResult(handle is not null && raw.sqlite3_get_autocommit(handle) == 0);
        }
        catch (Exception)
        {
            // Any failure reports a transaction as open.
            return Task.FromResult(true); // fail safe
        }
    }

    public override Task<List<DbObjectRef>> ObjectsAsync(DbConnection c, string database, CancellationToken ct) =>
        QueryAsync(c, "SELECT name, type FROM sqlite_master " +
                      "WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%' ORDER BY name",
            r => new DbObjectRef("", S(r, 0), S(r, 1) == "view" ? DbObjectKind.View : DbObjectKind.Table), ct);

    public override Task<List<DbColumn>> ColumnsAsync(DbConnection c, string database, DbObjectRef table, CancellationToken ct) =>
        QueryAsync(c, $"PRAGMA table_info({Quote(table.Name)})",
            r => new DbColumn(S(r, 1), S(r, 2), S(r, 3) == "0", S(r, 5) != "0"), ct);

    public override async Task<string> CreateScriptAsync(DbConnection c, string database, DbObjectRef o, CancellationToken ct)
    {
        // sqlite_master.sql carries the original DDL verbatim.
        var sql = await QueryAsync(c, "SELECT sql FROM sqlite_master WHERE name = @n", r => S(r, 0), ct, ("@n", o.Name));
        // With no matching row, FirstOrDefault gives null and the result is just ";".
        return sql.FirstOrDefault() + ";";
    }
}
