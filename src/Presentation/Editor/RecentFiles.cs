/*
 * Keeps up to 12 recently opened paths, newest first, one per line in a text file under
 * PresentationPaths.Root. Paths whose files no longer exist are dropped on read. IO errors give an
 * empty list or skip the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>En çok son açılan belgeler; Arka sahne'nin "Son" sekmesi listeler.</summary>
public static class RecentFiles
{
    private static string File => Path.Combine(PresentationPaths.Root, "son-acilanlar.txt");

    public static IReadOnlyList<string> List()
    {
        try
        {
            // Missing files are filtered out before Take, so they never use up one of the 12
            // places.
            return System.IO.File.Exists(File)
                ? System.IO.File.ReadAllLines(File).Where(System.IO.File.Exists).Take(12).ToList()
                : [];
        }
        catch (IOException)
        {
            return [];
        }
    }

    public static void Add(string path)
    {
        try
        {
            // Existing entries are read through List, so stale paths are pruned on each write. Any
            // case-insensitive copy of path is removed before it goes to the front, which moves a
            // reopened file to the top instead of listing it twice.
            var all = List().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).Prepend(path).Take(12);
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllLines(File, all);
        }
        catch (IOException) { }
    }
}
