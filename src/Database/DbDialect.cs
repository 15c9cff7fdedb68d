using System.Data.Common;
using System.Globalization;
using System.Text;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// What differs between engines: how a connection is built, identifier quoting, statement
/// splitting, row limits, and the metadata queries the object explorer and scripts use.
/// </summary>
public abstract class DbDialect
{
    public static DbDialect For(DbKind kind) => kind switch
    {
        DbKind.SqlServer => new SqlServerDialect(),
        DbKind.MySql => new MySqlDialect(),
        DbKind.PostgreSql => new PostgreSqlDialect(),
        _ => new SqliteDialect(),
    };

    /// <summary>A connection to host:port (the tunnel's end when SSH is used); a null database means the profile's or the server's default.</summary>
    public abstract DbConnection CreateConnection(DbConnectionInfo info, string host, int port, string? database);

    /// <summary>True when switching database needs a new connection (the engine has no USE).</summary>
    public virtual bool ReconnectForDatabase => false;

    /// <summary>Whether the connection has a transaction open (an idle close would roll it back).</summary>
    public abstract Task<bool> InTransactionAsync(DbConnection c, CancellationToken ct);

    public abstract string Quote(string identifier);

    /// <summary>The script's statements, each sent on its own.</summary>
    public virtual IEnumerable<string> Split(string sql) => SqlSplitter.BySemicolon(sql);

    public virtual string SelectTop(DbObjectRef o, int rows) => $"SELECT * FROM {QualifiedName(o)} LIMIT {rows}";

    public string QualifiedName(DbObjectRef o) => o.Schema.Length > 0 ? Quote(o.Schema) + "." + Quote(o.Name) : Quote(o.Name);

    public abstract Task<List<string>> DatabasesAsync(DbConnection c, CancellationToken ct);

    public abstract Task<List<DbObjectRef>> ObjectsAsync(DbConnection c, string database, CancellationToken ct);

    public abstract Task<List<DbColumn>> ColumnsAsync(DbConnection c, string database, DbObjectRef table, CancellationToken ct);

    public abstract Task<string> CreateScriptAsync(DbConnection c, string database, DbObjectRef o, CancellationToken ct);

    /// <summary>Runs a query with named parameters and maps every row.</summary>
    protected static async Task<List<T>> QueryAsync<T>(DbConnection c, string sql, Func<DbDataReader, T> map,
        CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var command = c.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        var result = new List<T>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result.Add(map(reader));
        return result;
    }

    /// <summary>A column as text: NULL gives "", other values use the invariant culture.</summary>
    protected static string S(DbDataReader r, int i)
    {
        var value = r.GetValue(i);
        return value switch
        {
            DBNull => "",
            string s => s,
            byte[] bytes => Encoding.UTF8.GetString(bytes),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
    }

    /// <summary>Whether the profile's own options say anything about pooling.</summary>
    protected static bool PoolingSet(DbConnectionInfo info) =>
        info.Options.Contains("Pooling", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the query's single value is a non-zero number (or true).</summary>
    protected static async Task<bool> ScalarTrueAsync(DbConnection c, string sql, CancellationToken ct)
    {
        await using var command = c.CreateCommand();
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(ct);
        return value is not null and not DBNull && Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>Columns from INFORMATION_SCHEMA in their order, with the primary key marked.</summary>
    protected async Task<List<DbColumn>> InfoSchemaColumnsAsync(DbConnection c, string schemaColumn, string schemaValue,
        DbObjectRef table, CancellationToken ct)
    {
        var keys = await QueryAsync(c,
            "SELECT k.COLUMN_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS t\n" +
            "JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k ON k.CONSTRAINT_NAME = t.CONSTRAINT_NAME\n" +
            $" AND k.TABLE_SCHEMA = t.TABLE_SCHEMA AND k.TABLE_NAME = t.TABLE_NAME\n" +
            $"WHERE t.CONSTRAINT_TYPE = 'PRIMARY KEY' AND t.{schemaColumn} = @s AND t.TABLE_NAME = @t",
            r => S(r, 0), ct, ("@s", schemaValue), ("@t", table.Name));
        return await QueryAsync(c,
            "SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, COLUMN_DEFAULT\n" +
            "FROM INFORMATION_SCHEMA.COLUMNS\n" +
            $"WHERE {schemaColumn} = @s AND TABLE_NAME = @t ORDER BY ORDINAL_POSITION",
            r =>
            {
                var type = S(r, 1);
                var length = S(r, 3);
                // Character types show their length: varchar(50); -1 is SQL Server's (max).
                if (length.Length > 0 && !type.Contains("text", StringComparison.OrdinalIgnoreCase))
                    type += length == "-1" ? "(max)" : $"({length})";
                // Exact numbers show their precision and scale: numeric(10,2).
                if (S(r, 4).Length > 0 && (type.Equals("numeric", StringComparison.OrdinalIgnoreCase) || type.Equals("decimal", StringComparison.OrdinalIgnoreCase)))
                    type += $"({S(r, 4)},{S(r, 5)})";
                return new DbColumn(S(r, 0), type, S(r, 2) == "YES", keys.Contains(S(r, 0))) { Default = r.IsDBNull(6) ? null : S(r, 6) };
            }, ct, ("@s", schemaValue), ("@t", table.Name));
    }

    /// <summary>CREATE TABLE text rebuilt from the columns.</summary>
    protected string BuildCreateTable(DbObjectRef table, List<DbColumn> columns)
    {
        var lines = columns.Select(c => $"    {Quote(c.Name)} {c.Type}{(c.Default is null ? "" : " DEFAULT " + c.Default)}{(c.Nullable ? "" : " NOT NULL")}").ToList();
        var keys = columns.Where(c => c.PrimaryKey).Select(c => Quote(c.Name)).ToList();
        if (keys.Count > 0) lines.Add($"    PRIMARY KEY ({string.Join(", ", keys)})");
        return $"CREATE TABLE {QualifiedName(table)} (\n{string.Join(",\n", lines)}\n);";
    }

    protected static DbObjectKind RoutineKind(string routineType) =>
        routineType.Equals("PROCEDURE", StringComparison.OrdinalIgnoreCase) ? DbObjectKind.Procedure : DbObjectKind.Function;
}
