/*
 * Tests for the database module, both against live engines and without them. A module initializer
 * sets the storage root before any test runs. The engine tests open connections through
 * DbDialect.For(kind).CreateConnection and give every object a random eight-character suffix, so
 * that repeated or parallel runs do not collide. They drop what they create in finally blocks. The
 * rest check reading results into a DataTable, statement splitting, CSV and XLSX export, and
 * saving profiles and history, all with no server.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using ClosedXML.Excel;
using Zenmetix.App.Modules.Database;

namespace Zenmetix.Tests;

/// <summary>
/// A module initializer runs once, when the test assembly is loaded and before any of its types is
/// used. CreateTempSubdirectory gives each run a fresh, empty folder, so files left by an earlier
/// run are never read back.
/// </summary>
internal static class DatabaseTestSetup
{
    // DbStore reads its folder once, on first use: point it at a temp folder before any test runs.
    [ModuleInitializer]
    internal static void UseTempDatabaseRoot() =>
        Environment.SetEnvironmentVariable("ZENMETIX_DATABASE_ROOT", Directory.CreateTempSubdirectory("zenmetix-db").FullName);
}

/// <summary>
/// The dialects against real engines: SQLite in a temp file, PostgreSQL and MariaDB on this machine
/// (started by ci/texted-db.sh with a passwordless "zenmetix" login and a "zenmetix_test" database).
/// </summary>
public class DbDialectTests
{
    /// <summary>
    /// The same loopback address serves as the database host, the SSH host and the target of the
    /// closed-forward probe.
    /// </summary>
    private const string Server = "127.0.0.1";

    /// <summary>
    /// SQLite gets a new temp file on every call and an empty host and database; the other kinds
    /// point at Server and the shared test database.
    /// </summary>
    private static DbConnectionInfo Info(DbKind kind) => new()
    {
        Kind = kind,
        Host = kind == DbKind.Sqlite ? "" : Server,
        Database = kind == DbKind.Sqlite ? "" : "zenmetix_test",
        UserName = "zenmetix",
        FilePath = kind == DbKind.Sqlite ? Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.db") : "",
    };

    /// <summary>
    /// The host and port are passed separately from the profile, and null is passed as the database
    /// override, so the profile's own database is used. The caller owns the open connection and
    /// disposes it.
    /// </summary>
    private static async Task<DbConnection> OpenAsync(DbConnectionInfo info)
    {
        var connection = DbDialect.For(info.Kind).CreateConnection(info, info.Host, info.EffectivePort, null);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// The text is sent as one command and any results are discarded, so a string with several
    /// statements works only where the engine accepts batches.
    /// </summary>
    private static async Task RunAsync(DbConnection c, string sql)
    {
        await using var command = c.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Rows are counted by reading them all instead of with COUNT, so the result is what the query
    /// itself returns. For example, SelectTop(table, 2) over three rows gives 2.
    /// </summary>
    private static async Task<int> CountAsync(DbConnection c, string sql)
    {
        await using var command = c.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync();
        var rows = 0;
        while (await reader.ReadAsync()) rows++;
        return rows;
    }

    [Theory]
    [InlineData(nameof(DbKind.Sqlite))]
    [InlineData(nameof(DbKind.PostgreSql))]
    [InlineData(nameof(DbKind.MySql))]
    public async Task DialectBrowsesDatabasesObjectsColumnsAndScripts(string engine)
    {
        var kind = Enum.Parse<DbKind>(engine);
        var info = Info(kind);
        var dialect = DbDialect.For(kind);
        await using var c = await OpenAsync(info);
        // The first eight hex digits of a Guid become the suffix for the schema and object names.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        // Only PostgreSQL gets its own schema, so its cleanup can drop everything with one
        // CASCADE. SQLite and MySQL use an empty schema.
        var schema = kind == DbKind.PostgreSql ? "zt_" + suffix : "";
        var table = new DbObjectRef(schema, "kisi_" + suffix, DbObjectKind.Table);
        var view = new DbObjectRef(schema, "v_" + suffix, DbObjectKind.View);
        var function = new DbObjectRef(schema, "f_" + suffix, DbObjectKind.Function);
        var t = dialect.QualifiedName(table);
        if (kind == DbKind.PostgreSql) await RunAsync(c, $"CREATE SCHEMA {dialect.Quote(schema)}");
        try
        {
            // The three statements are joined into one string on purpose, so each engine's Split
            // is also checked for cutting them at the semicolons. Each piece then runs as its own
            // command.
            foreach (var sql in dialect.Split(
                         $"CREATE TABLE {t} (id INTEGER NOT NULL PRIMARY KEY, ad VARCHAR(50) NOT NULL, notu VARCHAR(20));" +
                         $"INSERT INTO {t} (id, ad) VALUES (1, 'a'), (2, 'b'), (3, 'c');" +
                         $"CREATE VIEW {dialect.QualifiedName(view)} AS SELECT id, ad FROM {t}"))
                await RunAsync(c, sql);
            // Functions are created only on PostgreSQL and MySQL. That is why the object check
            // below expects the function to be missing for SQLite.
            if (kind == DbKind.PostgreSql)
                await RunAsync(c, $"CREATE FUNCTION {dialect.QualifiedName(function)}() RETURNS integer LANGUAGE sql AS 'SELECT 1'");
            if (kind == DbKind.MySql)
                await RunAsync(c, $"CREATE FUNCTION {dialect.QualifiedName(function)}() RETURNS INT DETERMINISTIC RETURN 1");
            // SQLite lists its main database as "main"; the server engines use the test database
            // name.
            var database = kind == DbKind.Sqlite ? "main" : "zenmetix_test";

            Assert.Contains(database, await dialect.DatabasesAsync(c, default));
            var objects = await dialect.ObjectsAsync(c, database, default);
            Assert.Contains(table, objects);
            Assert.Contains(view, objects);
            Assert.Equal(kind != DbKind.Sqlite, objects.Contains(function));

            var columns = await dialect.ColumnsAsync(c, database, table, default);
            // Columns come back in declaration order. Only id is a primary key, and only notu is
            // nullable, because id and ad are declared NOT NULL.
            Assert.Equal(["id", "ad", "notu"], columns.Select(col => col.Name));
            Assert.Equal([true, false, false], columns.Select(col => col.PrimaryKey));
            Assert.Equal([false, false, true], columns.Select(col => col.Nullable));
            // The type text of ad must keep its length from VARCHAR(50).
            Assert.Contains("50", columns[1].Type);

            // The table script builds the same table again under another name.
            var script = await dialect.CreateScriptAsync(c, database, table, default);
            Assert.Contains("CREATE TABLE", script, StringComparison.OrdinalIgnoreCase);
            // The with expression copies the reference and changes only the name.
            var copy = table with { Name = "kopya_" + suffix };
            // Replace changes every occurrence of the table name, which is unambiguous because of
            // the random suffix. The copy's columns must then equal the original's, element by
            // element.
            await RunAsync(c, script.Replace(table.Name, copy.Name));
            Assert.Equal(columns, await dialect.ColumnsAsync(c, database, copy, default));
            Assert.Contains("SELECT", await dialect.CreateScriptAsync(c, database, view, default), StringComparison.OrdinalIgnoreCase);
            if (kind != DbKind.Sqlite)
                Assert.Contains(function.Name, await dialect.CreateScriptAsync(c, database, function, default));

            // Three rows were inserted, so a top-2 select must return exactly 2.
            Assert.Equal(2, await CountAsync(c, dialect.SelectTop(table, 2)));
        }
        finally
        {
            // MySQL has no per-test schema, so each object is dropped by name, the view before the
            // table it reads. IF EXISTS keeps cleanup from throwing when the try block failed
            // before creating them.
            if (kind == DbKind.PostgreSql) await RunAsync(c, $"DROP SCHEMA {dialect.Quote(schema)} CASCADE");
            if (kind == DbKind.MySql)
                foreach (var drop in new[] { $"DROP VIEW IF EXISTS {dialect.QualifiedName(view)}", $"DROP FUNCTION IF EXISTS {dialect.QualifiedName(function)}",
                             $"DROP TABLE IF EXISTS {t}", $"DROP TABLE IF EXISTS {dialect.Quote("kopya_" + suffix)}" })
                    await RunAsync(c, drop);
        }
    }

    [Fact]
    public async Task PostgreSqlTableScriptKeepsPrecisionScaleAndDefaults()
    {
        var dialect = DbDialect.For(DbKind.PostgreSql);
        await using var c = await OpenAsync(Info(DbKind.PostgreSql));
        var suffix = Guid.NewGuid().ToString("N")[..8];
        // Both tables are named the same and differ only in schema, so the script can be
        // retargeted by swapping the qualified name.
        var (first, second) = (new DbObjectRef("zs_" + suffix, "urun", DbObjectKind.Table), new DbObjectRef("zk_" + suffix, "urun", DbObjectKind.Table));
        // The copy is built in a second schema from the first table's script.
        async Task<List<string>> DescribeAsync(DbObjectRef t)
        {
            await using var command = c.CreateCommand();
            // concat_ws joins each column's type, nullability, length, precision, scale and
            // default into one string, skipping NULLs. Comparing these strings therefore compares
            // all of those properties.
            command.CommandText = "SELECT concat_ws('|', column_name, data_type, is_nullable, character_maximum_length, numeric_precision, numeric_scale, column_default)\n" +
                                  "FROM information_schema.columns WHERE table_schema = @s AND table_name = @t ORDER BY ordinal_position";
            command.Parameters.Add(new Npgsql.NpgsqlParameter("s", t.Schema));
            command.Parameters.Add(new Npgsql.NpgsqlParameter("t", t.Name));
            await using var reader = await command.ExecuteReaderAsync();
            var rows = new List<string>();
            while (await reader.ReadAsync()) rows.Add(reader.GetString(0));
            return rows;
        }
        await RunAsync(c, $"CREATE SCHEMA {dialect.Quote(first.Schema)}; CREATE SCHEMA {dialect.Quote(second.Schema)}");
        try
        {
            // The serial key, numeric(10,2) with a default, and a nullable varchar(40) cover
            // precision, scale, defaults and length.
            await RunAsync(c, $"CREATE TABLE {dialect.QualifiedName(first)} (id serial PRIMARY KEY, fiyat numeric(10,2) NOT NULL DEFAULT 0, ad varchar(40))");
            var script = await dialect.CreateScriptAsync(c, "zenmetix_test", first, default);
            await RunAsync(c, script.Replace(dialect.QualifiedName(first), dialect.QualifiedName(second)));
            // Checking for three rows shows the query found the table, so the equality below
            // cannot pass on two empty lists.
            Assert.Equal(3, (await DescribeAsync(first)).Count);
            Assert.Equal(await DescribeAsync(first), await DescribeAsync(second));
            // The insert gives only ad. It succeeds only if the defaults for id and fiyat, both
            // non-null, were carried into the copy.
            await RunAsync(c, $"INSERT INTO {dialect.QualifiedName(second)} (ad) VALUES ('kalem')");
        }
        finally
        {
            // The copy's schema is dropped first, then the original's.
            await RunAsync(c, $"DROP SCHEMA {dialect.Quote(second.Schema)} CASCADE; DROP SCHEMA {dialect.Quote(first.Schema)} CASCADE");
        }
    }

    [Theory]
    [InlineData(nameof(DbKind.Sqlite))]
    [InlineData(nameof(DbKind.MySql))]
    public async Task InTransactionSeesAnOpenTransactionSoIdleCloseWaits(string engine)
    {
        var kind = Enum.Parse<DbKind>(engine);
        var info = Info(kind);
        var dialect = DbDialect.For(kind);
        await using var c = await OpenAsync(info);
        // Quote is applied to the whole generated table name, which is then used without a schema.
        var name = dialect.Quote("tx_" + Guid.NewGuid().ToString("N")[..8]);
        await RunAsync(c, $"CREATE TABLE {name} (id INTEGER)");
        // InnoDB refreshes INNODB_TRX at most every 0.1 s; the idle check runs minutes apart.
        async Task<bool> InTransactionAsync()
        {
            // The same 150 ms wait is also applied to SQLite, where it changes nothing.
            await Task.Delay(150);
            return await dialect.InTransactionAsync(c, default);
        }
        try
        {
            Assert.False(await InTransactionAsync());
            // The INSERT gives the open transaction a write, so the check does not depend on a
            // bare BEGIN alone.
            await RunAsync(c, kind == DbKind.MySql ? "START TRANSACTION" : "BEGIN");
            await RunAsync(c, $"INSERT INTO {name} VALUES (1)");
            Assert.True(await InTransactionAsync());
            await RunAsync(c, "ROLLBACK");
            Assert.False(await InTransactionAsync());
        }
        finally
        {
            // The table was created before the transaction began, so it survives the ROLLBACK and
            // must be dropped here.
            await RunAsync(c, $"DROP TABLE {name}");
        }
    }

    [Fact]
    public void SqlServerDialectWritesItsOwnSql()
    {
        // No SQL Server can be had here: its SQL text and connection settings are checked without one.
        var dialect = DbDialect.For(DbKind.SqlServer);
        // The closing bracket in the name must be doubled inside the bracket quoting: a]b becomes
        // [a]]b].
        var table = new DbObjectRef("dbo", "a]b", DbObjectKind.Table);
        Assert.Equal("SELECT TOP (5) * FROM [dbo].[a]]b]", dialect.SelectTop(table, 5));
        // A GO line splits statements regardless of case, surrounding spaces or mixed CRLF and LF
        // endings. GO inside a string does not split, and a trailing GO adds no empty statement.
        Assert.Equal(["SELECT 1", "PRINT 'GO'"], dialect.Split("SELECT 1\r\n go \r\nPRINT 'GO'\nGO"));

        var info = new DbConnectionInfo { Kind = DbKind.SqlServer, Database = "satis", UserName = "sa" };
        // The connection string is parsed back with the builder, so settings are compared by field
        // rather than by text. Host and port are joined as "sunucu,1444".
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(dialect.CreateConnection(info, "sunucu", 1444, null).ConnectionString);
        Assert.Equal("sunucu,1444", builder.DataSource);
        Assert.Equal("satis", builder.InitialCatalog);
        Assert.False(builder.Pooling);
        Assert.Equal(15, builder.ConnectTimeout);
        info.WindowsAuth = true;
        // With an instance name and port 1433, the data source stays as given with no port
        // appended. The "diger" argument overrides the profile's database.
        builder = new(dialect.CreateConnection(info, @"sunucu\SQLEXPRESS", 1433, "diger").ConnectionString);
        Assert.Equal(@"sunucu\SQLEXPRESS", builder.DataSource);
        Assert.Equal("diger", builder.InitialCatalog);
        Assert.True(builder.IntegratedSecurity);
    }

    [Fact]
    public async Task SshTunnelForwardsToTheServerAndIsSharedUntilTheLastUserLeaves()
    {
        var info = Info(DbKind.PostgreSql);
        info.UseSsh = true;
        info.SshHost = Server;
        info.SshUser = "zenmetix";
        info.SshKeyPath = "/var/lib/zenmetix-ci/id_ed25519";

        // Two opens with the same profile share one forward, which shows as the same local port.
        var first = await SshTunnel.OpenAsync(info, default);
        var second = await SshTunnel.OpenAsync(info, default);
        Assert.Equal(first.LocalPort, second.LocalPort);
        // The tunnel's local end listens on the loopback address, so the database connection goes
        // to Server on the forwarded port.
        await using (var c = DbDialect.For(DbKind.PostgreSql).CreateConnection(info, Server, first.LocalPort, null))
        {
            await c.OpenAsync();
            Assert.Equal(1, await CountAsync(c, "SELECT 1"));
        }
        // Disposing one user keeps the forward open for the other.
        first.Dispose();
        Assert.True(second.IsAlive);
        second.Dispose();
        // The last user closes the forward.
        using var probe = new System.Net.Sockets.TcpClient();
        // ThrowsAnyAsync also accepts subclasses of SocketException, because the refused connect
        // may surface as one.
        await Assert.ThrowsAnyAsync<System.Net.Sockets.SocketException>(() => probe.ConnectAsync(Server, first.LocalPort));
    }
}

public class ResultReadingTests
{
    [Fact]
    public async Task ReadTableNamesColumnsUniquelyShowsBytesAsHexAndStopsAtTheRowLimit()
    {
        await using var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:");
        await c.OpenAsync();
        await using var command = c.CreateCommand();
        // The columns cover a duplicate name that differs only by case, an empty name, a short
        // blob and a 40-byte zero blob. The query returns three rows.
        command.CommandText = "SELECT 1 AS Id, 2 AS id, 3 AS \"\", x'00ff' AS b, zeroblob(40) AS z UNION ALL SELECT 4, 5, 6, NULL, NULL UNION ALL SELECT 7, 8, 9, NULL, NULL";
        await using var reader = await command.ExecuteReaderAsync();

        // A limit of 2 against 3 rows must stop early and report truncation.
        var (table, truncated) = await DbSession.ReadTableAsync(reader, 2, default);

        // The second "id" clashes with "Id" ignoring case, so it gets its position, 2. The empty
        // name is replaced using its 1-based position, 3.
        Assert.Equal(["Id", "id (2)", "(sütun 3)", "b", "z"], table.Columns.Cast<DataColumn>().Select(col => col.ColumnName));
        Assert.True(truncated);
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("0x00FF", table.Rows[0]["b"]);
        // The 40-byte blob shows only its first 32 bytes (64 hex digits), then an ellipsis and the
        // full byte count.
        Assert.Equal("0x" + new string('0', 64) + "… (40 bayt)", table.Rows[0]["z"]);
    }
}

public class SqlSplitterTests
{
    [Fact]
    public void SemicolonsInsideStringsQuotedNamesAndCommentsDoNotSplit()
    {
        // Semicolons inside single-quoted, double-quoted, bracketed and backticked text, line
        // comments, block comments and a doubled '' escape must not split. The empty statement
        // between ";\n  ;" is dropped.
        var sql = "SELECT 'a;b', \"c;d\", [e;f], `g;h` FROM t; -- x;y\nUPDATE t SET a = 'it''s;' /* ; */;\n  ;SELECT 3";
        var statements = SqlSplitter.Statements(sql);
        // A leading line comment stays with the statement that follows it.
        Assert.Equal(["SELECT 'a;b', \"c;d\", [e;f], `g;h` FROM t", "-- x;y\nUPDATE t SET a = 'it''s;' /* ; */", "SELECT 3"],
            statements.Select(s => s.text));
        // end is the index of the terminating semicolon. start of the third statement is its first
        // non-blank character.
        Assert.Equal(sql.IndexOf("; --", StringComparison.Ordinal), statements[0].end);
        Assert.Equal(sql.IndexOf("SELECT 3", StringComparison.Ordinal), statements[2].start);
        // An unterminated string keeps its semicolon, so the whole text comes back as one
        // statement.
        Assert.Equal(["SELECT 'open;"], SqlSplitter.BySemicolon("SELECT 'open;"));
    }
}

public class ResultExportTests
{
    /// <summary>
    /// The second row carries a semicolon and quotes in its text, a null amount and a midnight
    /// date. Together these exercise quoting, empty cells and the date-only format.
    /// </summary>
    private static DataTable Table()
    {
        var table = new DataTable();
        table.Columns.Add("Ad", typeof(string));
        table.Columns.Add("Tutar", typeof(decimal));
        table.Columns.Add("Tarih", typeof(DateTime));
        table.Rows.Add("Ayşe", 1234.5m, new DateTime(2024, 3, 5, 14, 30, 0));
        table.Rows.Add("a;\"b\"", DBNull.Value, new DateTime(2024, 3, 6));
        return table;
    }

    [Fact]
    public void CsvUsesSemicolonsTurkishNumbersAndQuotesOnlyWhenNeeded()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sonuc.csv");
        ResultGrid.ExportCsv(Table(), path);
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // The expected output shows a UTF-8 BOM, CRLF line ends, a comma decimal and dd.MM.yyyy
        // HH:mm:ss dates. The field holding ; and " is quoted with its quotes doubled, and DBNull
        // becomes an empty field.
        Assert.Equal("Ad;Tutar;Tarih\r\nAyşe;1234,5;05.03.2024 14:30:00\r\n\"a;\"\"b\"\"\";;06.03.2024 00:00:00\r\n",
            Encoding.UTF8.GetString(bytes[3..]));
    }

    [Fact]
    public void XlsxKeepsNumbersAndDatesAsValues()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sonuc.xlsx");
        ResultGrid.ExportXlsx(Table(), path);
        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("Sonuç");
        Assert.True(sheet.Cell(1, 1).Style.Font.Bold);
        Assert.Equal(1234.5, sheet.Cell(2, 2).GetDouble());
        Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), sheet.Cell(2, 3).GetDateTime());
        // Only the midnight date in row 3 gets the date-only format; no format is asserted for the
        // row with a time.
        Assert.Equal("dd.MM.yyyy", sheet.Cell(3, 3).Style.DateFormat.Format);
        Assert.True(sheet.Cell(3, 2).IsEmpty());
        Assert.True(sheet.AutoFilter.IsEnabled);
    }

    [Fact]
    public void TypedTurkishDateKeepsTheDayBeforeTheMonth()
    {
        // Day-first parsing reads 05.03 as 5 March, not 3 May.
        Assert.Equal(new DateTime(2026, 3, 5, 9, 30, 0), ResultGrid.Parse("05.03.2026 09:30", typeof(DateTime)));
    }
}

public class DbStoreTests
{
    [Fact]
    public void ProfilesAndHistoryLiveUnderTheRootWithKindsByNameAndAtMost500Entries()
    {
        // The folder equals the value set by the module initializer, which shows DbStore read it
        // after that ran.
        Assert.Equal(Environment.GetEnvironmentVariable("ZENMETIX_DATABASE_ROOT"), DbStore.Folder);
        var profile = new DbConnectionInfo { Kind = DbKind.PostgreSql, Host = "db", Name = "Ana" };
        DbStore.SaveConnections([profile]);
        // The kind is stored by its name, not its number.
        Assert.Contains("\"PostgreSql\"", File.ReadAllText(Path.Combine(DbStore.Folder, "baglantilar.json")));
        var loaded = Assert.Single(DbStore.LoadConnections());
        Assert.Equal((profile.Id, DbKind.PostgreSql, "Ana"), (loaded.Id, loaded.Kind, loaded.Name));
        // The connection dialog edits a copy with the same Id; the stored profile stays until it is replaced.
        var copy = loaded.Clone();
        copy.Name = "Yedek";
        Assert.Equal((loaded.Id, "Ana"), (copy.Id, loaded.Name));

        // Entry i is i seconds older, so index 0 is both the newest and the first in the list
        // passed in.
        var history = Enumerable.Range(0, 600)
            .Select(i => new QueryHistoryEntry(DateTime.Now.AddSeconds(-i), "Ana", "db", $"SELECT {i}", i, 5, null)).ToList();
        DbStore.SaveHistory(history);
        var kept = DbStore.LoadHistory();
        Assert.Equal(500, kept.Count);
        // Of the 600 entries, 500 are kept, and the first loaded is SELECT 0.
        Assert.Equal("SELECT 0", kept[0].Sql);

        // A damaged file reads as empty; the previous save stays in .bak.
        var file = Path.Combine(DbStore.Folder, "gecmis.json");
        // The one-entry save replaces the 500-entry file, so .bak must still hold those 500
        // entries after the main file is damaged.
        DbStore.SaveHistory(history.Take(1));
        File.WriteAllText(file, "{bozuk");
        Assert.Empty(DbStore.LoadHistory());
        Assert.Equal(500, System.Text.Json.JsonSerializer.Deserialize<List<QueryHistoryEntry>>(File.ReadAllText(file + ".bak"), DbStore.Json)!.Count);
    }
}
