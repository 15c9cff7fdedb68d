using System.Data.Common;
using MySqlConnector;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// MySQL and MariaDB dialect via MySqlConnector. A database is MySQL's schema, so objects carry no
/// schema of their own and show bare.
/// </summary>
public sealed class MySqlDialect : DbDialect
{
    public override DbConnection CreateConnection(DbConnectionInfo info, string host, int port, string? database)
    {
        var builder = new MySqlConnectionStringBuilder(info.Options)
        {
            Server = host,
            Port = (uint)port,
            UserID = info.UserName,
            Password = info.Password,
            ApplicationName = "Zenmetix",
        };
        var initial = database ?? info.Database;
        if (initial.Length > 0) builder.Database = initial;
        if (!info.Options.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
            builder.ConnectionTimeout = 15;
        if (!PoolingSet(info))
            builder.Pooling = false;
        return new MySqlConnection(builder.ConnectionString);
    }

    public override Task<bool> InTransactionAsync(DbConnection c, CancellationToken ct) =>
        ScalarTrueAsync(c, "SELECT COUNT(*) FROM information_schema.INNODB_TRX WHERE trx_mysql_thread_id = CONNECTION_ID()", ct);

    /// <summary>Backticks, doubled inside: a`b becomes `a``b`.</summary>
    public override string Quote(string identifier) => $"`{identifier.Replace("`", "``")}`";

    public override Task<List<string>> DatabasesAsync(DbConnection c, CancellationToken ct) =>
        QueryAsync(c, "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA\n" +
                      "WHERE SCHEMA_NAME NOT IN ('information_schema', 'performance_schema', 'mysql', 'sys') ORDER BY SCHEMA_NAME",
            r => S(r, 0), ct);

    public override async Task<List<DbObjectRef>> ObjectsAsync(DbConnection c, string database, CancellationToken ct)
    {
        var result = await QueryAsync(c,
            "SELECT TABLE_NAME, TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA = @s ORDER BY TABLE_NAME",
            r => new DbObjectRef("", S(r, 0), S(r, 1).Contains("VIEW") ? DbObjectKind.View : DbObjectKind.Table), ct,
            ("@s", database));
        result.AddRange(await QueryAsync(c,
            "SELECT ROUTINE_NAME, ROUTINE_TYPE FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @s ORDER BY ROUTINE_NAME",
            r => new DbObjectRef("", S(r, 0), RoutineKind(S(r, 1))), ct, ("@s", database)));
        return result;
    }

    public override Task<List<DbColumn>> ColumnsAsync(DbConnection c, string database, DbObjectRef table, CancellationToken ct) =>
        InfoSchemaColumnsAsync(c, "TABLE_SCHEMA", database, table, ct);

    public override async Task<string> CreateScriptAsync(DbConnection c, string database, DbObjectRef o, CancellationToken ct)
    {
        var what = o.Kind switch
        {
            DbObjectKind.Table => "TABLE",
            DbObjectKind.View => "VIEW",
            DbObjectKind.Procedure => "PROCEDURE",
            _ => "FUNCTION",
        };
        // SHOW CREATE answers name first, then the statement (column 1; routines: column 2).
        var column = o.Kind is DbObjectKind.Procedure or DbObjectKind.Function ? 2 : 1;
        var script = await QueryAsync(c, $"SHOW CREATE {what} {Quote(database)}.{Quote(o.Name)}", r => S(r, column), ct);
        return script.FirstOrDefault() is { } text ? text + ";" : "";
    }
}
