using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Documents;

namespace Zenmetix.Tests;

/// <summary>
/// The .doc conversion child process (<c>--doc-cevir</c>): LegacyDoc.Run through the b2xtranslator
/// stand-in. The rest of the documents layer is built on WPF's FlowDocument and is not run here.
/// </summary>
public class DocumentsTests
{
    private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "Data", "Documents", "ornek.doc");

    [Fact]
    public void LegacyDocRunWritesTheTextAsDocxAndPlainText()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var docx = Path.Combine(folder, "belge.docx");
        var text = Path.Combine(folder, "belge.txt");

        Assert.Equal(0, LegacyDoc.Run(Sample, docx, text));

        // Field codes are dropped and their results kept; cell marks end lines; the file has a BOM.
        var bytes = File.ReadAllBytes(text);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = File.ReadAllText(text, Encoding.UTF8).Split('\n');
        Assert.Equal("Merhaba dünya: ğüşıöç ĞÜŞİÖÇ.", lines[0]);
        Assert.Equal("İkinci paragraf, bağlantı ile.", lines[1]);
        Assert.Contains("Hücre bir", lines);
        Assert.Contains("Hücre iki", lines);
        Assert.Equal("Son satır.", lines[^1]);

        // The .docx is a valid package holding the same paragraphs; the raw intermediate is gone.
        using (var package = WordprocessingDocument.Open(docx, false))
        {
            var paragraphs = package.MainDocumentPart!.Document!.Body!
                .Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText).ToList();
            Assert.Equal("Merhaba dünya: ğüşıöç ĞÜŞİÖÇ.", paragraphs[0]);
            Assert.Equal("İkinci paragraf, bağlantı ile.", paragraphs[1]);
            Assert.Contains("Son satır.", paragraphs);
        }
        Assert.False(File.Exists(docx + ".ham"));
    }

    [Fact]
    public void LegacyDocKeepsTheTextAfterAFieldWithoutASeparator()
    {
        // "paragraf" becomes an index entry field: a begin mark and an end mark with no separator.
        var bytes = File.ReadAllBytes(Sample);
        var word = Encoding.Unicode.GetBytes("paragraf");
        Encoding.Unicode.GetBytes("\u0013 XE ab\u0015").CopyTo(bytes, bytes.AsSpan().IndexOf(word));
        var folder = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(folder, "dizin.doc");
        File.WriteAllBytes(input, bytes);
        var text = Path.Combine(folder, "belge.txt");

        Assert.Equal(0, LegacyDoc.Run(input, Path.Combine(folder, "belge.docx"), text));
        var lines = File.ReadAllText(text, Encoding.UTF8).Split('\n');
        Assert.Equal("İkinci , bağlantı ile.", lines[1]);
        Assert.Equal("Son satır.", lines[^1]);
    }

    [Fact]
    public void LegacyDocRunRefusesAFileThatIsNotAWordDocument()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(folder, "sahte.doc");
        File.WriteAllText(input, "Bu bir Word belgesi değil.");
        var text = Path.Combine(folder, "belge.txt");

        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.Equal(1, LegacyDoc.Run(input, Path.Combine(folder, "belge.docx"), text));
        }
        finally
        {
            Console.SetError(previous);
        }
        // No text could be read, so the reason says the file itself is the problem.
        Assert.False(File.Exists(text));
        Assert.Contains("Word 97-2003 belgesi değil", error.ToString());
    }
}
