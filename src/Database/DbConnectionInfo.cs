using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Database;

/// <summary>
/// A saved database connection profile — the default port is derived from the kind when none is set.
/// </summary>
public sealed class DbConnectionInfo
{
    /// <summary>
    /// A fresh GUID per instance; deserialization overwrites it with the stored Id, so Clone keeps
    /// the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>User label — falls back to the host/file name when empty.</summary>
    public string Name { get; set; } = "";
    /// <summary>Folder the connection sits under in the tree ("Favoriler", "Sunucu A") — empty = "Bağlantılar".</summary>
    public string Folder { get; set; } = "";

    public DbKind Kind { get; set; }
    public string Host { get; set; } = "";
    /// <summary>0 = the kind's default.</summary>
    public int Port { get; set; }
    public string Database { get; set; } = "";
    public string UserName { get; set; } = "";
    public bool WindowsAuth { get; set; }
    /// <summary>DPAPI-encrypted password — the connections file is per-user, decryption needs the same account.</summary>
    public string ProtectedPassword { get; set; } = "";
    public bool TrustServerCertificate { get; set; } = true;
    /// <summary>SQLite file path.</summary>
    public string FilePath { get; set; } = "";
    /// <summary>Extra connection-string options ("Encrypt=...;").</summary>
    public string Options { get; set; } = "";
    /// <summary>Minutes of no activity before the connection is closed — 0 = never.</summary>
    public int IdleMinutes { get; set; } = 10;
    public DateTime? LastConnected { get; set; }

    // SSH jump-host tunnel — optional; off by default.
    public bool UseSsh { get; set; }
    /// <summary>The SSH connection this database is tunnelled through — empty = not linked (inline settings below are used).</summary>
    public string SshConnectionId { get; set; } = "";
    public string SshHost { get; set; } = "";
    public int SshPort { get; set; } = 22;
    public string SshUser { get; set; } = "";
    public string ProtectedSshPassword { get; set; } = "";
    public string SshKeyPath { get; set; } = "";

    /// <summary>
    /// Excluded from JSON so only the encrypted form reaches disk; each get decrypts and each set
    /// re-encrypts.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        get => Unprotect(ProtectedPassword);
        set => ProtectedPassword = Protect(value);
    }

    [JsonIgnore]
    public string SshPassword
    {
        get => Unprotect(ProtectedSshPassword);
        set => ProtectedSshPassword = Protect(value);
    }

    public static int DefaultPort(DbKind kind) => kind switch
    {
        DbKind.SqlServer => 1433,
        DbKind.MySql => 3306,
        DbKind.PostgreSql => 5432,
        _ => 0,
    };

    /// <summary>
    /// Port 0 or negative falls back to the kind's default, e.g. PostgreSql with Port 0 gives 5432;
    /// SQLite gives 0.
    /// </summary>
    public int EffectivePort => Port > 0 ? Port : DefaultPort(Kind);

    public string KindText => Kind switch
    {
        DbKind.SqlServer => "SQL Server",
        DbKind.MySql => "MySQL",
        DbKind.PostgreSql => "PostgreSQL",
        _ => "SQLite",
    };

    /// <summary>
    /// For SQLite the label comes from the file name, e.g. "C:\data\app.db" shows as "app.db";
    /// other kinds use Host.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : (Kind == DbKind.Sqlite ? Path.GetFileName(FilePath) : Host);
    /// <summary>
    /// Whitespace-only folder names count as empty, so they group under the default folder.
    /// </summary>
    public string FolderName => Folder.Trim().Length > 0 ? Folder.Trim() : "Bağlantılar";

    /// <summary>Round-trips through JSON — the stored copy used from now on never references the editing
    /// dialog's in-memory row (Cancel restoring the saved set would otherwise nullify the live connection).</summary>
    public DbConnectionInfo Clone() => System.Text.Json.JsonSerializer
        .Deserialize<DbConnectionInfo>(System.Text.Json.JsonSerializer.Serialize(this, DbStore.Json), DbStore.Json)!;

    /// <summary>
    /// Fixed secondary entropy for DPAPI; changing these bytes makes every stored password
    /// undecryptable, and Unprotect then returns empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zenmetix.Veritabani");

    /// <summary>
    /// An empty password stays empty instead of being encrypted, so the stored value for "no
    /// password" is always "".
    /// </summary>
    private static string Protect(string plain)
        => plain.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Empty input yields empty output, and any failure also yields empty, so callers cannot tell
    /// "no password" from "unreadable" and must prompt in both cases.
    /// </summary>
    private static string Unprotect(string protectedText)
    {
        if (protectedText.Length == 0) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) { return ""; }   // Corrupt or written by another account — ask again
        catch (FormatException) { return ""; }
    }
}
