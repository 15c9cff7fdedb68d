/*
 * Builds Npgsql connections and answers the schema browser's questions for PostgreSQL from the
 * server catalogs and the information schema. CreateConnection lays host, port, database,
 * credentials and defaults over the user's options string. Object lists join tables and views with
 * routines. Create scripts are rebuilt from columns for tables and taken from pg_get_viewdef or
 * pg_get_functiondef for views and routines.
 */
using System.Data.Common;
using Npgsql;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// PostgreSQL dialect via Npgsql. The application maps to Postgres schemas; the database picker
/// connects to the chosen database on the same server.
/// </summary>
public sealed class PostgreSqlDialect : DbDialect
{
    public override DbConnection CreateConnection(DbConnectionInfo info, string host, int port, string? database)
    {
        var builder = new NpgsqlConnectionStringBuilder(info.Options);
        builder.Host = host;
        builder.Port = port;
        // Precedence is argument, then configured database, then "postgres"; for example, null
        // with an empty Info.Database connects to postgres.
        builder.Database = database ?? (info.Database.Length > 0 ? info.Database : "postgres");
        builder.Username = info.UserName;
        builder.Password = info.Password;
        builder.ApplicationName = "Zenmetix";
        // Matches "Timeout" anywhere in the raw options text, ignoring case, before applying a
        // 15-second default.
        if (!info.Options.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
            builder.Timeout = 15;
        // When PoolingSet returns false, pooling is turned off; otherwise the options' own setting
        // stands.
        if (!PoolingSet(info))
            builder.Pooling = false;
        return new NpgsqlConnection(builder.ConnectionString);
    }

    /// <summary>
    /// True because a PostgreSQL connection is bound to one database, so choosing another needs a
    /// new connection.
    /// </summary>
    public override bool ReconnectForDatabase => true;

    public override Task<bool> InTransactionAsync(DbConnection c, CancellationToken ct) =>
        ScalarTrueAsync(c, "SELECT CASE WHEN now() <> statement_timestamp() THEN 1 ELSE 0 END", ct);

    /// <summary>
    /// Embedded double quotes are doubled: a"b becomes "a""b".
    /// </summary>
    public override string Quote(string identifier) => $"\"{identifier.Replace("\"", "\"\"")}\"";

    public override Task<List<string>> DatabasesAsync(DbConnection c, CancellationToken ct) =>
        QueryAsync(c, "SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname",
            r => S(r, 0), ct);

    public override async Task<List<DbObjectRef>> ObjectsAsync(DbConnection c, string database, CancellationToken ct)
    {
        var result = await QueryAsync(c,
            "SELECT table_schema, table_name, table_type FROM INFORMATION_SCHEMA.TABLES\n" +
            "WHERE table_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY table_schema, table_name",
            r => new DbObjectRef(S(r, 0), S(r, 1), S(r, 2).Contains("VIEW") ? DbObjectKind.View : DbObjectKind.Table), ct);
        // Routines follow all tables and views, each group ordered by schema then name.
        result.AddRange(await QueryAsync(c,
            "SELECT routine_schema, routine_name, routine_type FROM INFORMATION_SCHEMA.ROUTINES\n" +
            "WHERE routine_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY routine_schema, routine_name",
            r => new DbObjectRef(S(r, 0), S(r, 1), RoutineKind(S(r, 2))), ct));
        return result;
    }

    public override Task<List<DbColumn>> ColumnsAsync(DbConnection c, string database, DbObjectRef table, CancellationToken ct) =>
        InfoSchemaColumnsAsync(c, "TABLE_SCHEMA", table.Schema, table, ct);

    public override async Task<string> CreateScriptAsync(DbConnection c, string database, DbObjectRef o, CancellationToken ct)
    {
        switch (o.Kind)
        {
            case DbObjectKind.Table:
            {
                var columns = await ColumnsAsync(c, database, o, ct);
                return BuildCreateTable(o, columns);
            }
            case DbObjectKind.View:
            {
                var definition = await QueryAsync(c, "SELECT pg_get_viewdef(@n::regclass, true)", r => S(r, 0), ct,
                    ("@n", QualifiedName(o)));
                // With no row returned, the header is produced with an empty body.
                return $"CREATE OR REPLACE VIEW {QualifiedName(o)} AS\n{definition.FirstOrDefault()}";
            }
            default:
            {
                // Matches by schema and name only, so every overload is returned and joined with
                // blank lines.
                var definition = await QueryAsync(c,
                    "SELECT pg_get_functiondef(p.oid) FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace\n" +
                    "WHERE n.nspname = @s AND p.proname = @n",
                    r => S(r, 0), ct, ("@s", o.Schema), ("@n", o.Name));
                return string.Join("\n\n", definition);
            }
        }
    }
}
