/*
 * Repairs picture names in the drawing parts of a spreadsheet zip package held in memory. Fix
 * loads each drawing part and lets FixDrawing rename pictures in place. Only parts it reports as
 * changed are serialized and queued by entry name, and Rewrite then builds a new archive around
 * them. When nothing changed, or any exception occurs, the caller gets back the very array it
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Spreadsheet
{
    /// <summary>
    /// Pictures in a drawing part are told apart by <c>cNvPr/@name</c>. Names longer than Excel's
    /// limit of 31 characters are cut to it, and empty or repeated names are replaced in Excel's own
    /// numbering style, so every picture keeps a unique name.
    /// </summary>
    public static class PictureNames
    {
        public const int MaxLength = 31;

        public static byte[] Fix(byte[] package)
        {
            try
            {
                var replacements = new Dictionary<string, byte[]>();
                using (var stream = new MemoryStream(package, writable: false))
                using (var zip    = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Relationship parts under _rels share the drawings folder and the .xml
                        // extension but are not drawings, so they are skipped.
                        if (!entry.FullName.StartsWith("xl/drawings/", StringComparison.OrdinalIgnoreCase) ||
                            !entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                            entry.FullName.Contains("/_rels/", StringComparison.OrdinalIgnoreCase))
                            continue;
                        XDocument document;
                        using (Stream previous = entry.Open())
                            document = XDocument.Load(previous, LoadOptions.PreserveWhitespace);
                        if (!FixDrawing(document)) continue;
                        using var fixedStream = new MemoryStream();
                        document.Save(fixedStream, SaveOptions.DisableFormatting);
                        replacements[entry.FullName] = fixedStream.ToArray();
                    }
                }
                return replacements.Count == 0 ? package : Rewrite(package, replacements);
            }
            catch (Exception)
            {
                return package;   // a malformed package is returned exactly as it was
            }
        }

        private static readonly XNamespace Xdr =
            "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

        internal static bool FixDrawing(XDocument doc)
        {
            var names = doc.Descendants(Xdr + "pic")
                .Select(p => p.Element(Xdr + "nvPicPr")?.Element(Xdr + "cNvPr"))
                .Where(e => e is not null)!.ToList();
            // Names are compared case-insensitively, and one counter serves the whole drawing.
            // Example: pictures named "Logo", "logo" and one with no name keep "Logo", then get
            // numbered names 1 and 2.
            var used  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool changed = false;
            int  number  = 1;
            foreach (XElement cNvPr in names)
            {
                string original = (string?)cNvPr.Attribute("name") ?? "";
                string name = original.Length > MaxLength ? original[..MaxLength] : original;
                if (name.Length == 0 || used.Contains(name))
                    // Excel's own numbering, so the picture is not recognizable as repaired.
                    do name = $"Resim {number++}"; while (used.Contains(name));
                used.Add(name);
                // Only truncated or replaced names are written and mark the part changed. A name
                // of exactly 31 characters stays as it is.
                if (name != original)
                {
                    cNvPr.SetAttributeValue("name", name);
                    changed = true;
                }
            }
            return changed;
        }

        /// A fresh archive over the original one, so only the replaced parts touch the bytes.
        private static byte[] Rewrite(byte[] package, Dictionary<string, byte[]> replacements)
        {
            // The target archive leaves this stream open because it writes its central directory
            // only when disposed. ToArray is therefore read after the inner using block has ended.
            using var output = new MemoryStream();
            using (var source = new ZipArchive(new MemoryStream(package, writable: false), ZipArchiveMode.Read))
            using (var target = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (ZipArchiveEntry original in source.Entries)
                {
                    ZipArchiveEntry entry = target.CreateEntry(original.FullName, CompressionLevel.Optimal);
                    // Each entry keeps its name, order and timestamp but is recompressed.
                    entry.LastWriteTime = original.LastWriteTime;
                    using Stream stream = entry.Open();
                    if (replacements.TryGetValue(original.FullName, out byte[]? replacement))
                        stream.Write(replacement);
                    else
                        using (Stream copy = original.Open()) copy.CopyTo(stream);
                }
            }
            return output.ToArray();
        }
    }
}
