using System.Buffers.Binary;
using System.IO;

namespace Zenmetix.App.Modules.DataRecovery;

/// <summary>Geri dönüşüm kutusundaki bir öğe ($I/$R çifti)</summary>
public sealed record RecycleBinItem(string InfoPath, string DataPath, string OriginalPath, long Size, DateTime Deleted, bool IsFolder)
{
    /// <summary>$I meta verisinden — Windows 10 v2 (Win11 dahil) ve Vista v1 biçimleri; ikisi de 24 baytlık başlık içerir: 0 sürüm, 8 boyut, 16 zaman; ardından yol</summary>
    public static (string Path, long Size, DateTime Deleted)? ParseInfo(ReadOnlySpan<byte> data)
    {
        // Both layouts need the 24-byte header; anything shorter, an unknown version, or a
        // deletion time FileTime rejects yields null.
        if (data.Length < 24) return null;
        var version = Le.I64(data, 0);
        var size = Le.I64(data, 8);
        var deleted = Le.FileTime(Le.I64(data, 16));
        string path;
        // Version 1 stores a fixed 520-byte path field, so at least 544 bytes are required.
        if (version == 1 && data.Length >= 24 + 520)
        {
            // Vista: olduğu gibi UTF-16; yol 260 karakterde sınırlıdır
            path = System.Text.Encoding.Unicode.GetString(data.Slice(24, 520));
        }
        else if (version == 2 && data.Length >= 28)
        {
            // Win10/11: uzun yollar destekler; 24 konumundaki u32 yolun UTF-16 uzunluğu
            var chars = (int)Le.U32(data, 24);
            // The count is in UTF-16 characters, so chars 20 uses bytes 28 through 67 and needs at
            // least 68 bytes of data; 32767 caps the count.
            if (chars <= 0 || chars > 32767 || 28 + chars * 2 > data.Length) return null;
            path = System.Text.Encoding.Unicode.GetString(data.Slice(28, chars * 2));
        }
        else return null;
        // Cuts everything from the first NUL, which drops the padding of the fixed-width version 1
        // field; paths shorter than three characters are rejected.
        var zero = path.IndexOf('\0');
        if (zero >= 0) path = path[..zero];
        if (path.Length < 3 || deleted is null) return null;
        return (path, size, deleted.Value);
    }
}

/// <summary>Geri dönüşüm kutusu ($Recycle.Bin) — $I meta dosyalarından okur; geri getirilenler gerçek yola taşınır ya da oradan kopyalanır</summary>
public static class RecycleBin
{
    public static List<RecycleBinItem> Load(IEnumerable<string>? roots = null)
    {
        // Deleted items sit in a subfolder named after the user's security identifier, so only the
        // current user's bin is read.
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "";
        // Without explicit roots, every ready fixed or removable drive is scanned.
        roots ??= DriveInfo.GetDrives()
            .Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable && d.IsReady)
            .Select(d => d.RootDirectory.FullName);
        List<RecycleBinItem> items = [];
        foreach (var root in roots)
        {
            var bin = Path.Combine(root, "$Recycle.Bin", sid);
            try
            {
                if (!Directory.Exists(bin)) continue;
                foreach (var info in Directory.EnumerateFiles(bin, "$I*"))
                {
                    try
                    {
                        if (RecycleBinItem.ParseInfo(File.ReadAllBytes(info)) is not var (path, size, deleted)) continue;
                        var data = Path.Combine(bin, "$R" + Path.GetFileName(info)[2..]);
                        var isFolder = Directory.Exists(data);
                        // Entries whose data was already removed are skipped.
                        if (!isFolder && !File.Exists(data)) continue;
                        items.Add(new RecycleBinItem(info, data, path, size, deleted, isFolder));
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Newest deletions come first.
        return items.OrderByDescending(i => i.Deleted).ToList();
    }

    /// <summary>$R dosyasını veya klasörü orijinal yoluna taşır (çakışmada benzersiz bir adla); yeni yolu döner</summary>
    public static string Restore(RecycleBinItem item)
    {
        // An existing item at the original path gets a new name instead of being overwritten; the
        // parent folder is recreated in case it was deleted too.
        var target = UniquePath(item.OriginalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (item.IsFolder) Directory.Move(item.DataPath, target);
        else File.Move(item.DataPath, target);
        // Meta dosyası da artık anlamsız; silinemezse zararsız kalıntı
        try
        {
            File.Delete(item.InfoPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return target;
    }

    /// <summary>Öğeyi verilen kurtarma klasörüne kopyalar; yeni yolu döner</summary>
    public static string CopyTo(RecycleBinItem item, string folder)
    {
        // Only the file name of the original path is kept, so the item lands directly in folder.
        var target = UniquePath(Path.Combine(folder, Path.GetFileName(item.OriginalPath)));
        if (item.IsFolder) CopyDirectory(item.DataPath, target);
        else File.Copy(item.DataPath, target);
        return target;
    }

    /// <summary>
    /// Recursively copies files and subfolders; File.Copy without overwrite throws if a name
    /// already exists in target.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (var dir in Directory.EnumerateDirectories(source))
            CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Returns path unchanged when no file or folder uses it; otherwise tries report (geri
    /// getirildi).txt, then report (geri getirildi 2).txt and so on, without limit, until a free
    /// name is found.
    /// </summary>
    public static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var n = 1; ; n++)
        {
            var candidate = Path.Combine(dir, $"{name} (geri getirildi{(n > 1 ? " " + n : "")}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>Klasörler için toplam boyut (çok öğe içeren klasörlerde tarama pahalıdır)</summary>
    public static long SizeOf(RecycleBinItem item)
    {
        // Files report the size recorded in $I; folders are summed recursively and fall back to
        // the recorded size when enumeration fails.
        if (!item.IsFolder) return item.Size;
        try
        {
            return new DirectoryInfo(item.DataPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return item.Size;
        }
    }
}
