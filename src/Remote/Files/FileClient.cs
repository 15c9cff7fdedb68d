namespace Zenmetix.App.Modules.Remote.Files;

/// <summary>
/// Sunucunun kimliği (SSH anahtarı ya da FTPS sertifikası) sorulduğunda: <paramref name="state"/>
/// "new" (ilk kez görülüyor) ya da "changed" (kaydedilenden farklı). true bağlanmaya devam eder.
/// </summary>
public delegate bool ConfirmIdentity(string text, string state);

/// <summary>Aktarılan bayt (devam edilen konum dahil) ve anlık hız.</summary>
public sealed record TransferProgress(long Transferred, double BytesPerSecond);

/// <summary>Yeni öğe Waiting ile başlar (kuyruk yalnız bekleyenleri alır).</summary>
public enum TransferState
{
    Waiting,
    Running,
    Done,
    Failed,
    Cancelled,
    Skipped,
}

public enum TransferDirection
{
    Upload,
    Download,
}

/// <summary>Hedefte aynı adlı dosya varken ne yapılacağı.</summary>
public enum OverwriteChoice
{
    Overwrite,
    OverwriteIfNewer,
    Resume,
    Rename,
    Skip,
}

/// <summary>Panelde bir satır: uzak ya da yerel dosya, klasör veya sürücü.</summary>
public sealed record FileEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTime? Modified,
    string Permissions = "", int Mode = -1, bool IsLink = false)
{
    public bool IsDrive { get; init; }

    /// <summary>Arama sonuçlarında adın altında gösterilen klasör; boşsa gizlenir.</summary>
    public string Location { get; init; } = "";

    public string Glyph => IsDrive ? "\uEDA2" : IsDirectory ? "\uE8B7" : "\uE7C3";

    public string TypeText => IsDrive ? "Sürücü"
        : IsDirectory ? (IsLink ? "Klasör bağlantısı" : "Klasör")
        : System.IO.Path.GetExtension(Name) is { Length: > 1 } ext ? ext[1..].ToUpperInvariant() + " dosyası"
        : "Dosya";

    public string SizeText => IsDirectory ? "" : Bytes.Format(Size);

    public string ModifiedText => Modified?.ToString("dd.MM.yyyy HH:mm") ?? "";
}

/// <summary>FTP/FTPS ya da SFTP oturumu. Yollar '/' ile ayrılır.</summary>
public interface IFileClient : IDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken ct);
    Task<string> HomeAsync(CancellationToken ct);
    Task<List<FileEntry>> ListAsync(string path, CancellationToken ct);

    /// <summary>Yol yoksa null.</summary>
    Task<FileEntry?> StatAsync(string path, CancellationToken ct);

    Task DownloadAsync(string remotePath, string localPath, long resumeFrom, IProgress<TransferProgress>? progress, CancellationToken ct);
    Task UploadAsync(string localPath, string remotePath, long resumeFrom, IProgress<TransferProgress>? progress, CancellationToken ct);
    Task CreateDirectoryAsync(string path, CancellationToken ct);
    Task DeleteFileAsync(string path, CancellationToken ct);
    Task DeleteDirectoryAsync(string path, CancellationToken ct);
    Task RenameAsync(string from, string to, CancellationToken ct);
    Task SetPermissionsAsync(string path, int mode, CancellationToken ct);
}

/// <summary>Aynı sunucuya yeni (henüz bağlanmamış) bir istemci verir.</summary>
public interface IFileClientFactory
{
    IFileClient Create();
}

/// <summary>Bir panelden ötekine sürüklenen satırlar.</summary>
internal sealed record PaneDrag(FilePane Source, List<FileEntry> Items);
