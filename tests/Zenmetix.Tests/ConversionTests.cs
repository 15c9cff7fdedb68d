/*
 * Checks the conversion module from two sides: the mode objects behind the menu, file filters and
 * per-mode job queues, and the PDF-to-Word converter run end to end. The converter tests build
 * small PDFs in memory with PdfPig's writer and save them to a shared temporary folder. Each PDF
 * is converted by the converter that the first mode creates, and the resulting .docx is opened
 * with the Open XML SDK to check the heading, joined lines, table, page break, page size and
 * embedded picture. A null result from Convert means success, a string is a warning, and a
 * cancelled token surfaces as OperationCanceledException.
 */
using DocumentFormat.OpenXml.Packaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Zenmetix.App.Modules.Conversion;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Zenmetix.Tests;

public class ConversionModeTests
{
    [Fact]
    public void MenuEntriesSelectTheDirectionAndEachQueueTakesItsOwnFiles()
    {
        var module = new ConversionModule();
        Assert.Equal(["PDF → Word", "Word → PDF"], module.SubMenu.Select(m => m.Header));
        // Opening the second submenu entry is what selects the Word mode, so SelectedMode is
        // compared by reference with Modes[1].
        module.SubMenu[1].Open();
        var pdf = module.Modes[0];
        var word = module.SelectedMode;
        Assert.Same(module.Modes[1], word);

        // Extension matching ignores case and the folder part of the path; a bare "pdf" has no dot
        // and therefore no extension, so it is rejected.
        Assert.True(pdf.Accepts(Path.Combine("klasör", "RAPOR.PDF")));
        Assert.False(pdf.Accepts("rapor.docx"));
        Assert.False(pdf.Accepts("pdf"));
        Assert.True(word.Accepts("mektup.DocM"));
        Assert.True(word.Accepts("not.rtf"));
        Assert.False(word.Accepts("rapor.pdf"));
        Assert.Equal("PDF dosyaları|*.pdf", pdf.OpenFilter);
        Assert.Equal("Word dosyaları|*.docx;*.docm;*.rtf", word.OpenFilter);
        Assert.Equal("Word dosyalarını buraya sürükleyip bırakın", word.EmptyTitle);
        // Each mode owns its own queue, so files dropped in one direction never show up in the
        // other.
        Assert.NotSame(pdf.Jobs, word.Jobs);
    }

    [Fact]
    public void JobStartsWaitingAndAnnouncesIsDoneOnlyWhenTheStateChanges()
    {
        var job = new ConversionJob(Path.Combine("belgeler", "rapor.pdf"));
        Assert.Equal(JobState.Waiting, job.State);
        Assert.Equal("Bekliyor", job.Message);
        Assert.Equal("–", job.Pages);

        var changed = new List<string?>();
        job.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Setting Done raises State and its dependent IsDone, and setting Done again raises
        // nothing. Setting Failed raises both again, which gives the four-entry list checked
        // below.
        job.State = JobState.Done;
        Assert.True(job.IsDone);
        job.State = JobState.Done;
        job.State = JobState.Failed;
        Assert.False(job.IsDone);
        Assert.Equal(["State", "IsDone", "State", "IsDone"], changed);
    }
}

public class PdfToWordTests
{
    /// <summary>
    /// One temporary folder is shared by every test in the class, so each test uses its own input
    /// and output names.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("zenmetix-donusturme").FullName;

    /// <summary>The converter the program's "PDF → Word" mode creates.</summary>
    private static IFileConverter Converter() => new ConversionModule().Modes[0].CreateConverter();

    private static string Write(string name, PdfDocumentBuilder builder)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public void TextPdfBecomesHeadingParagraphTableAndPages()
    {
        var builder = new PdfDocumentBuilder();
        var regular = builder.AddStandard14Font(Standard14Font.Helvetica);
        var bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        var page = builder.AddPage(PageSize.A4);

        const string first = "The converter should join this line with the next one into exam-";
        // This is the right edge of the first body line. The title is centred between the margin
        // at 72 and this edge: with right = 500 and a title width of 120 it starts at (72 + 500 −
        // 120) / 2 = 226.
        double right = page.MeasureText(first, 12, new PdfPoint(72, 700), regular).Max(l => l.GlyphRectangle.Right);
        const string title = "Annual Report";
        double titleWidth = page.MeasureText(title, 18, new PdfPoint(0, 0), bold).Max(l => l.GlyphRectangle.Right);
        page.AddText(title, 18, new PdfPoint((72 + right - titleWidth) / 2, 750), bold);
        page.AddText(first, 12, new PdfPoint(72, 700), regular);
        // This line sits 14 points under the previous 12-point line at the same x, so the two read
        // as one paragraph and "exam-" plus "ple" must be rejoined.
        page.AddText("ple words.", 12, new PdfPoint(72, 686), regular);
        string[][] rows = [["Item", "Price"], ["Pencil", "5"], ["Notebook", "12"]];
        // The three rows are 16 points apart, and the second column starts at x = 300, leaving a
        // wide gap on every line; the assertions below expect this grid to come out as a Word
        // table.
        for (int i = 0; i < rows.Length; i++)
        {
            page.AddText(rows[i][0], 12, new PdfPoint(72, 620 - i * 16), regular);
            page.AddText(rows[i][1], 12, new PdfPoint(300, 620 - i * 16), regular);
        }
        // The second page holds a single row with the same gap, which must not become a table.
        var second = builder.AddPage(PageSize.A4);
        second.AddText("Name:", 12, new PdfPoint(72, 700), regular);
        second.AddText("Ali", 12, new PdfPoint(300, 700), regular);
        var pdf = Write("metin.pdf", builder);
        var output = Path.Combine(Folder, "metin.docx");

        // The converter is disposed before its output is opened for reading.
        using (var converter = Converter())
            Assert.Null(converter.Convert(pdf, output, CancellationToken.None));

        using var docx = WordprocessingDocument.Open(output, false);
        var body = docx.MainDocumentPart!.Document.Body!;
        var paragraphs = body.Elements<W.Paragraph>().ToList();

        var heading = paragraphs.Single(p => p.InnerText == title);
        Assert.Equal(W.JustificationValues.Center, heading.ParagraphProperties!.Justification!.Val!.Value);
        var style = heading.Elements<W.Run>().Single().RunProperties!;
        Assert.NotNull(style.Bold);
        Assert.Equal("Helvetica", style.RunFonts!.Ascii!.Value);
        // Word stores font sizes in half-points, so the 18-point title appears as "36".
        Assert.Equal("36", style.FontSize!.Val!.Value);

        // The hyphen at the line end is dropped and the word joined.
        Assert.Contains(paragraphs, p => p.InnerText == "The converter should join this line with the next one into example words.");

        var table = body.Elements<W.Table>().Single();
        Assert.Equal(rows, table.Elements<W.TableRow>()
            .Select(r => r.Elements<W.TableCell>().Select(c => c.InnerText).ToArray()).ToArray());

        // One page break for the second page; a lone row with a column gap stays a paragraph with a tab.
        Assert.Single(body.Descendants<W.Break>(), b => b.Type?.Value == W.BreakValues.Page);
        var last = paragraphs[^1];
        Assert.Equal("Name:Ali", last.InnerText);
        Assert.Single(last.Descendants<W.TabChar>());

        var size = body.Elements<W.SectionProperties>().Single().GetFirstChild<W.PageSize>()!;
        // The A4 page of 595 × 842 points is written in twentieths of a point: 595 × 20 = 11900
        // and 842 × 20 = 16840.
        Assert.Equal(11900u, size.Width!.Value);
        Assert.Equal(16840u, size.Height!.Value);
    }

    [Fact]
    public void ScannedPdfGivesAWarningAndKeepsItsImage()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        using (var image = new Image<Rgb24>(200, 100, new Rgb24(200, 30, 30)))
        using (var png = new MemoryStream())
        {
            image.SaveAsPng(png);
            // The page holds only a picture and no text, as a scanned page would.
            page.AddPng(png.ToArray(), new PdfRectangle(72, 500, 272, 600));
        }
        var pdf = Write("tarama.pdf", builder);
        var output = Path.Combine(Folder, "tarama.docx");

        using (var converter = Converter())
            Assert.StartsWith("Metin bulunamadı", converter.Convert(pdf, output, CancellationToken.None));

        using var docx = WordprocessingDocument.Open(output, false);
        Assert.Single(docx.MainDocumentPart!.ImageParts);
        var extent = docx.MainDocumentPart.Document.Body!
            .Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().Single();
        // The picture was drawn into a 200 × 100 point rectangle, and at 12 700 EMU per point the
        // drawing extent must be 200 × 12 700 by 100 × 12 700.
        Assert.Equal(200 * 12_700L, extent.Cx!.Value);
        Assert.Equal(100 * 12_700L, extent.Cy!.Value);
    }

    [Fact]
    public void CancelledConversionStopsBeforeTheFirstPage()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4);
        var pdf = Write("iptal.pdf", builder);

        using var converter = Converter();
        // The token is already cancelled when Convert is called, so it must throw instead of
        // processing the page.
        Assert.Throws<OperationCanceledException>(() =>
            converter.Convert(pdf, Path.Combine(Folder, "iptal.docx"), new CancellationToken(true)));
    }
}
