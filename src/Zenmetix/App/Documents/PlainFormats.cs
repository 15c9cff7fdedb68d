/*
 * Converts between files and the editor's FlowDocument. Load picks a reader from the lowercased
 * extension. RTF goes through a TextRange spanning the whole document, and plain text maps each
 * line to one paragraph. Saving as text writes only the range's plain text, so formatting is
 * dropped.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace Zenmetix.App.Documents;

/// <summary>
/// WYSIWYG editörün FlowDocument formatları: .rtf, .txt.
/// </summary>
public static class PlainFormats
{
    public static FlowDocument LoadRtf(string path)
    {
        var doc = DocumentDefaults.CreateDocument();
        using var stream = File.OpenRead(path);
        // The range covers the whole new document, so the RTF replaces its entire initial content.
        new TextRange(doc.ContentStart, doc.ContentEnd).Load(stream, DataFormats.Rtf);
        return doc;
    }

    /// <summary>Açılan her biçim WYSIWYG editör FlowDocument'ına çevrilir; desteklenmeyen uzantıda
    /// açıklayıcı bir hatayla durulur.</summary>
    public static FlowDocument Load(string path)
    {
        // Lowercasing lets ".DOCX" match; a path with no extension yields an empty string and
        // reaches the exception.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".docx" or ".docm" => DocxReader.Read(path),
            ".doc" => LegacyDoc.Read(path),
            ".rtf" => LoadRtf(path),
            ".txt" => LoadText(path),
            _ => throw new NotSupportedException($"'{ext}' biçimindeki dosyalar açılamıyor. Desteklenenler: .docx, .doc, .rtf, .txt"),
        };
    }

    public static void SaveRtf(FlowDocument document, string path)
    {
        using var stream = File.Create(path);
        new TextRange(document.ContentStart, document.ContentEnd).Save(stream, DataFormats.Rtf);
    }

    /// <summary>Düz metin: .txt açılışı/kaydı. Yalnız düz biçim; zengin içerik tutulmaz.</summary>
    public static FlowDocument LoadText(string path)
    {
        var doc = DocumentDefaults.CreateDocument();
        foreach (var line in File.ReadAllLines(path, System.Text.Encoding.UTF8))
            doc.Blocks.Add(new Paragraph(new Run(line)));
        // An empty file produces no lines, so one empty paragraph is added to keep at least one
        // block.
        if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph());
        return doc;
    }

    public static void SaveText(FlowDocument document, string path)
    {
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        File.WriteAllText(path,
            new TextRange(document.ContentStart, document.ContentEnd).Text,
            new System.Text.UTF8Encoding(true));
    }
}
