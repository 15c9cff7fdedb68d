using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// SQL Server dialect via Microsoft.Data.SqlClient. Scripts are split on GO lines; objects carry
/// their schema (dbo is shown bare).
/// </summary>
public sealed class SqlServerDialect : DbDialect
{
    public override DbConnection CreateConnection(DbConnectionInfo info, string host, int port, string? database)
    {
        var builder = new SqlConnectionStringBuilder(info.Options);
        // A named instance (host\instance) finds its port itself; otherwise the port is given.
        builder.DataSource = host.Contains('\\') ? host : $"{host},{port}";
        var initial = database ?? info.Database;
        if (initial.Length > 0) builder.InitialCatalog = initial;
        builder.IntegratedSecurity = info.WindowsAuth;
        if (!info.WindowsAuth)
        {
            builder.UserID = info.UserName;
            builder.Password = info.Password;
        }
        builder.TrustServerCertificate = info.TrustServerCertificate;
        builder.ApplicationName = "Zenmetix";
        if (!info.Options.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
            builder.ConnectTimeout = 15;
        if (!PoolingSet(info))
            builder.Pooling = false;
        return new SqlConnection(builder.ConnectionString);
    }

    public override Task<bool> InTransactionAsync(DbConnection c, CancellationToken ct) =>
        ScalarTrueAsync(c, "SELECT CASE WHEN @@TRANCOUNT > 0 THEN 1 ELSE 0 END", ct);

    /// <summary>Brackets, with ] doubled inside: a]b becomes [a]]b].</summary>
    public override string Quote(string identifier) => $"[{identifier.Replace("]", "]]")}]";

    public override IEnumerable<string> Split(string sql) => SqlSplitter.ByGo(sql);

    public override string SelectTop(DbObjectRef o, int rows) => $"SELECT TOP ({rows}) * FROM {QualifiedName(o)}";

    public override Task<List<string>> DatabasesAsync(DbConnection c, CancellationToken ct) =>
        QueryAsync(c, "SELECT name FROM sys.databases WHERE HAS_DBACCESS(name) = 1 ORDER BY name", r => S(r, 0), ct);

    public override async Task<List<DbObjectRef>> ObjectsAsync(DbConnection c, string database, CancellationToken ct)
    {
        var result = await QueryAsync(c,
            "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME",
            r => new DbObjectRef(S(r, 0), S(r, 1), S(r, 2).Contains("VIEW") ? DbObjectKind.View : DbObjectKind.Table), ct);
        result.AddRange(await QueryAsync(c,
            "SELECT ROUTINE_SCHEMA, ROUTINE_NAME, ROUTINE_TYPE FROM INFORMATION_SCHEMA.ROUTINES ORDER BY ROUTINE_SCHEMA, ROUTINE_NAME",
            r => new DbObjectRef(S(r, 0), S(r, 1), RoutineKind(S(r, 2))), ct));
        return result;
    }

    public override Task<List<DbColumn>> ColumnsAsync(DbConnection c, string database, DbObjectRef table, CancellationToken ct) =>
        InfoSchemaColumnsAsync(c, "TABLE_SCHEMA", table.Schema, table, ct);

    public override async Task<string> CreateScriptAsync(DbConnection c, string database, DbObjectRef o, CancellationToken ct)
    {
        if (o.Kind == DbObjectKind.Table)
            return BuildCreateTable(o, await ColumnsAsync(c, database, o, ct));
        // Views, procedures and functions keep their own text.
        var definition = await QueryAsync(c, "SELECT OBJECT_DEFINITION(OBJECT_ID(@n))", r => S(r, 0), ct,
            ("@n", QualifiedName(o)));
        return definition.FirstOrDefault() ?? "";
    }
}
