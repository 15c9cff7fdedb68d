/*
 * Defines the result types the scanners produce: Extent for a byte range on the volume,
 * RecoverState and FoundSource for classifying a find, and FoundFile for one found item. FoundFile
 * derives its display strings from its fields, caches its category and creates its extent list on
 * first use.
 */
using System.IO;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>Bitişik veri alanı – tüm dosya sistemlerinin ortak dili.</summary>
/// <param name="Offset">Bayt olarak konum.</param>
/// <param name="Length">Bayt olarak uzunluk.</param>
public readonly record struct Extent(long Offset, long Length);

public enum RecoverState
{
    /// <summary>Veri olduğu gibi duruyor.</summary>
    Good,
    /// <summary>Parçalar dolmuş, kalanı sağlam.</summary>
    Partial,
    /// <summary>Veri üzerine başka bir şey yazılmış, geri alamayız.</summary>
    Overwritten,
    /// <summary>
    /// Used when the file's data cannot be placed on the volume, as FatScanner does when the
    /// assumed run leaves the data area.
    /// </summary>
    Unknown,
}

public enum FoundSource
{
    /// <summary>Çöp kutusundaki kayıttan.</summary>
    RecycleBin,
    /// <summary>Silinmiş dosyanın izinden.</summary>
    Deleted,
    /// <summary>İçerik imzasından.</summary>
    Carved,
}

public sealed class FoundFile
{
    public int Id { get; set; }
    /// <summary>Dosya adı. Değiştirilince kategori yeniden hesaplanır (<see cref="Category"/>).</summary>
    private string _name = "";
    /// <summary>
    /// Cached category; null until Category is read and again after Name changes.
    /// </summary>
    private FileCategory? _category;
    /// <summary>
    /// Created on first read through Extents.
    /// </summary>
    private List<Extent>? _extents;
    public string Name
    {
        get => _name;
        // Clearing the cache makes Category follow the new extension.
        set { _name = value; _category = null; }
    }
    public string Folder { get; set; } = "";
    public long Size { get; set; }
    public DateTime? Modified { get; set; }
    public DateTime? Deleted { get; set; }
    public RecoverState State { get; set; }
    public FoundSource Source { get; set; }
    public string Note { get; set; } = "";
    /// <summary>
    /// Never null on read: a null assigned here is replaced by a new empty list on the next get.
    /// </summary>
    public List<Extent> Extents { get => _extents ??= []; set => _extents = value; }
    /// <summary>Zaten belleğe okunmuş çok küçük dosyalarda diske gitmemek için.</summary>
    public byte[]? Resident { get; set; }
    public RecycleBinItem? BinItem { get; set; }

    /// <summary>
    /// Lower-cased with its leading dot, e.g. "Photo.JPG" gives ".jpg", the form CategoryOf
    /// matches; a name without a dot gives an empty string.
    /// </summary>
    public string Extension => Path.GetExtension(Name).ToLowerInvariant();
    public FileCategory Category => _category ??= CategoryOf(Extension);
    /// <summary>
    /// Recycle-bin folders show a label instead of a size.
    /// </summary>
    public string SizeText => BinItem is { IsFolder: true } ? "Klasör" : Remote.Files.Bytes.Format(Size);
    /// <summary>
    /// A missing date shows as an empty string.
    /// </summary>
    public string ModifiedText => Modified?.ToString("dd.MM.yyyy HH:mm") ?? "";
    public string DeletedText => Deleted?.ToString("dd.MM.yyyy HH:mm") ?? "";
    /// <summary>
    /// Joins with the platform path separator.
    /// </summary>
    public string FullPath => Folder.Length == 0 ? Name : Path.Combine(Folder, Name);

    /// <summary>
    /// The Unknown wording differs for carved items, and a Note is appended in parentheses, e.g.
    /// Partial with note x gives "Kısmen (x)".
    /// </summary>
    public string StateText => (State switch
    {
        RecoverState.Good => Source == FoundSource.RecycleBin ? "Geri getirilebilir" : "Sağlam",
        RecoverState.Partial => "Kısmen",
        RecoverState.Overwritten => "Üzerine yazılmış",
        _ => Source == FoundSource.Carved ? "Bulundu" : "Bilinmiyor",
    }) + (Note.Length > 0 ? " (" + Note + ")" : "");

    public string StateColor => State switch
    {
        RecoverState.Good => "#107C41",
        RecoverState.Partial => "#C77C02",
        RecoverState.Overwritten => "#C42B1C",
        _ => "#0067C0",
    };

    /// <summary>
    /// Uncategorised items get one glyph for recycle-bin folders and another for everything else.
    /// </summary>
    public string Glyph => Category switch
    {
        FileCategory.Image => "\uEB9F",
        FileCategory.Document => "\uE8A5",
        FileCategory.Video => "\uE714",
        FileCategory.Music => "\uE8D6",
        FileCategory.Archive => "\uF012",
        _ => BinItem is { IsFolder: true } ? "\uE8B7" : "\uE7C3",
    };

    // ---- uzantı → tür eşlemesi ----

    public static FileCategory CategoryOf(string extension) => extension switch
    {
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".tif" or ".tiff" or ".webp"
            or ".heic" or ".ico" or ".raw" or ".cr2" or ".nef" or ".arw" or ".dng" => FileCategory.Image,
        ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx" or ".pdf" or ".txt" or ".rtf"
            or ".odt" or ".ods" or ".odp" or ".csv" or ".md" => FileCategory.Document,
        ".mp4" or ".mov" or ".avi" or ".mkv" or ".wmv" or ".m4v" or ".3gp" or ".webm" or ".mts" => FileCategory.Video,
        ".mp3" or ".wav" or ".m4a" or ".flac" or ".aac" or ".ogg" or ".wma" => FileCategory.Music,
        ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => FileCategory.Archive,
        _ => FileCategory.Other,
    };

    /// <summary>
    /// Matches exact lower-case extensions with the dot, the form Extension returns.
    /// </summary>
    public static bool IsText(string extension) => extension is
        ".txt" or ".csv" or ".css" or ".cfg" or ".log" or ".xml" or ".htm" or ".php" or ".ps1"
        or ".sql" or ".ini" or ".yml" or ".bat" or ".md" or ".js" or ".ts" or ".cs" or ".py"
        or ".json" or ".html" or ".yaml";
}
