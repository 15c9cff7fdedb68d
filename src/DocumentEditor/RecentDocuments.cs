/*
 * Keeps a most-recently-used list of up to ten file paths in son-belgeler.txt under
 * DocumentPaths.Root, one path per line, newest first. Every call rereads the file through List,
 * which drops entries whose files no longer exist, so Add and Remove also prune stale paths when
 * they rewrite it. I/O and access errors are swallowed everywhere, leaving an empty or unchanged
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zenmetix.App.Modules.DocumentEditor
{
    public static class RecentDocuments
    {
        static string File => Path.Combine(DocumentPaths.Root, "son-belgeler.txt");

        public static IReadOnlyList<string> List()
        {
            try
            {
                if (!System.IO.File.Exists(File)) return new List<string>();
                var list = new List<string>();
                // Lines keep their file order; missing files are skipped and nothing more is added
                // once ten are kept.
                foreach (var line in System.IO.File.ReadAllLines(File))
                    if (list.Count < 10 && System.IO.File.Exists(line)) list.Add(line);
                return list;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { return Array.Empty<string>(); }
        }

        public static void Add(string path)
        {
            try
            {
                // Removes any case-insensitive duplicate before prepending, so reopening a listed
                // file moves it to the top; with ten entries already, the oldest falls off.
                var list = List().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                    .Prepend(path).Take(10).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.WriteAllLines(File, list);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Die Liste der zuletzt geöffneten ist Zugabe – ein Schreibfehler hier darf das Öffnen nicht verhindern.
            }
        }

        public static void Remove(string path)
        {
            try
            {
                System.IO.File.WriteAllLines(File, List().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
