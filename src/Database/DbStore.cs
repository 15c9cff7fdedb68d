/*
 * Persists connection profiles and query history as indented JSON files in one folder, with enums
 * written by name. Loading turns a missing, unreadable or malformed file into an empty list.
 * Saving copies the old file to .bak, writes a .tmp file, moves it over the target and silently
 * drops IO and access errors.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// Connection profiles and recent-query history — both under %LocalAppData%\Zenmetix\Veritabani, or under
/// ZENMETIX_DATABASE_ROOT when that environment variable is set.
/// History keeps only what ran (connection + database + text + outcome) — never result data.
/// </summary>
public static class DbStore
{
    /// <summary>
    /// Read once when the type initialises; an empty variable counts as unset.
    /// </summary>
    public static string Folder { get; } = Environment.GetEnvironmentVariable("ZENMETIX_DATABASE_ROOT") is { Length: > 0 } root
        ? root
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Veritabani");

    private static string ConnectionsFile => Path.Combine(Folder, "baglantilar.json");
    private static string HistoryFile => Path.Combine(Folder, "gecmis.json");

    /// <summary>
    /// Also used by DbConnectionInfo.Clone, so changing these options changes cloning too.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static List<DbConnectionInfo> LoadConnections() => Read<List<DbConnectionInfo>>(ConnectionsFile) ?? [];

    public static void SaveConnections(IEnumerable<DbConnectionInfo> connections) => Write(ConnectionsFile, connections.ToList());

    public static List<QueryHistoryEntry> LoadHistory() => Read<List<QueryHistoryEntry>>(HistoryFile) ?? [];

    /// <summary>
    /// Keeps the first 500 entries in the caller's order, so the caller's ordering decides which
    /// entries survive.
    /// </summary>
    public static void SaveHistory(IEnumerable<QueryHistoryEntry> history) => Write(HistoryFile, history.Take(500).ToList());

    private static T? Read<T>(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return default; }
    }

    private static void Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The old file is backed up first, and the new content goes to .tmp before replacing
            // it, so a failed write leaves the previous file in place.
            if (File.Exists(path)) File.Copy(path, path + ".bak", overwrite: true);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Json));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

public sealed record QueryHistoryEntry(DateTime Time, string Connection, string Database, string Sql, int Rows, long Milliseconds, string? Error)
{
    public string TimeText => Time.ToString("dd.MM HH:mm:ss");
    /// <summary>
    /// Truncates before flattening line breaks: a 250-character query shows its first 200
    /// characters plus an ellipsis.
    /// </summary>
    public string Summary => (Sql.Length > 200 ? Sql[..200] + "…" : Sql).ReplaceLineEndings(" ");
    public string ResultText => Error is null ? $"{Rows} satır · {Milliseconds} ms" : "Hata";
}

public sealed record DbObjectRef(string Schema, string Name, DbObjectKind Kind)
{
    /// <summary>Schema.Name — left bare when the schema is the engine default.</summary>
    public string Display => Schema.Length > 0 && Schema is not ("dbo" or "public" or "main") ? Schema + "." + Name : Name;
}

public sealed record DbColumn(string Name, string Type, bool Nullable, bool PrimaryKey)
{
    /// <summary>The column's default as the server writes it (null when it has none).</summary>
    public string? Default { get; init; }

    /// <summary>
    /// A non-null primary key reads "Id  (int, PK, boş olamaz)".
    /// </summary>
    public string Display => $"{Name}  ({Type}{(PrimaryKey ? ", PK" : "")}{(Nullable ? "" : ", boş olamaz")})";
}
