/*
 * Converts a WPF FlowDocument into a PDF file by building a MigraDoc document model and rendering
 * it. Export reads page size, margins, header, footer and page-number settings through
 * DocumentDefaults, then hands the block tree to a Builder. The Builder walks paragraphs, lists,
 * tables, sections and images recursively and appends MigraDoc objects through a Target, a pair of
 * factory delegates. Images are written to temporary files that the Builder records, and Export
 * deletes them in a finally block after rendering and saving. Table cells get a Target without a
 * table factory, so tables inside them become tab-separated text.
 */
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using WinTextAlignment = System.Windows.TextAlignment;
using ImageSource = MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource;

namespace Zenmetix.App.Documents;

// Renders a FlowDocument to a paginated PDF through MigraDoc (MigraDocCore), with page setup,
// headers/footers, lists, tables and images.

public static class PdfExporter
{
    public static void Export(System.Windows.Documents.FlowDocument flow, string path)
    {
        // MigraDocCore loads images through this bridge; it is set once for the whole process.
        ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
        var document = new MigraDocCore.DocumentObjectModel.Document();
        document.Info.Author = "Zenmetix";

        // Normal is the base style the other paragraphs build on; Calibri is requested here but
        // resolves to Arial if it is not installed.
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = InstalledFont("Calibri");
        normal.Font.Size = 11;

        var section = document.AddSection();
        var page = section.PageSetup;
        // Page size and margins arrive in pixels and go through Pt, which converts them with
        // DocumentDefaults.PxToPt.
        var pageSize = DocumentDefaults.GetPageSize(flow);
        page.PageWidth = Pt(pageSize.Width);
        page.PageHeight = Pt(pageSize.Height);
        // A NaN margin counts as unset and falls back to 94.5; any other value, including zero, is
        // used as given.
        page.TopMargin = Pt(Val(DocumentDefaults.GetPageMargins(flow).Top, 94.5));
        page.BottomMargin = Pt(Val(DocumentDefaults.GetPageMargins(flow).Bottom, 94.5));
        page.LeftMargin = Pt(Val(DocumentDefaults.GetPageMargins(flow).Left, 94.5));
        page.RightMargin = Pt(Val(DocumentDefaults.GetPageMargins(flow).Right, 94.5));

        // Whitespace-only header text is trimmed to empty, so no header paragraph is created.
        var headerText = DocumentDefaults.GetHeaderText(flow).Trim();
        if (headerText.Length > 0)
        {
            var header = section.Headers.Primary.AddParagraph(headerText);
            header.Format.Alignment = ParagraphAlignment.Center;
            header.Format.Font.Size = 9;
            header.Format.Font.Color = new MigraDocCore.DocumentObjectModel.Color(128, 128, 128);
        }

        var footerText = DocumentDefaults.GetFooterText(flow).Trim();
        // Footer text and page numbering share one centered paragraph; the four-space gap is added
        // only when both are present, giving for example "Draft    Sayfa 3 / 10", where both
        // numbers are fields filled in at render time.
        if (footerText.Length > 0 || DocumentDefaults.GetPageNumbers(flow))
        {
            var footer = section.Footers.Primary.AddParagraph();
            footer.Format.Alignment = ParagraphAlignment.Center;
            footer.Format.Font.Size = 9;
            footer.Format.Font.Color = new MigraDocCore.DocumentObjectModel.Color(128, 128, 128);
            if (footerText.Length > 0) footer.AddText(footerText + (DocumentDefaults.GetPageNumbers(flow) ? "    " : ""));
            if (DocumentDefaults.GetPageNumbers(flow))
            {
                footer.AddText("Sayfa ");
                footer.AddPageField();
                footer.AddText(" / ");
                footer.AddNumPagesField();
            }
        }

        // The content width in pixels lets the Builder shrink wide images and share out table
        // column widths.
        var builder = new Builder(DocumentDefaults.ContentWidth(flow));
        try
        {
            // The top-level Target can create tables, and list level 0 means no list indentation.
            builder.AddBlocks(flow.Blocks, new Target(section.AddParagraph, section.AddTable), 0);
            // Unicode rendering embeds the fonts, so Turkish letters (ğ, ş, ı, İ) survive.
            var renderer = new PdfDocumentRenderer(true) { Document = document };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(path);
        }
        finally
        {
            // Runs even when rendering or saving throws, because the temp image files must outlive
            // RenderDocument but not the export.
            builder.DeleteTempFiles();
        }
    }

    /// <summary>
    /// Only NaN triggers the fallback; negative values pass through unchanged.
    /// </summary>
    private static double Val(double value, double fallback) => double.IsNaN(value) ? fallback : value;
    private static Unit Pt(double px) => Unit.FromPoint(DocumentDefaults.PxToPt(px));

    /// <summary>
    /// A null AddTable marks a container that cannot hold tables, such as a table cell, and sends
    /// tables into the flattening branch of AddBlocks.
    /// </summary>
    private sealed record Target(Func<MigraDocCore.DocumentObjectModel.Paragraph> AddParagraph, Func<MigraDocCore.DocumentObjectModel.Tables.Table>? AddTable);

    /// <summary>
    /// Built once on first use; the case-insensitive comparer lets "calibri" match "Calibri".
    /// </summary>
    private static readonly Lazy<HashSet<string>> InstalledFonts = new(() =>
        Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet(StringComparer.OrdinalIgnoreCase));

    private const string FallbackFont = "Arial";

    /// <summary>Returns the font if it is installed, else Calibri, else Arial.</summary>
    private static string InstalledFont(string name)
        => InstalledFonts.Value.Contains(name) ? name : InstalledFonts.Value.Contains("Calibri") ? "Calibri" : FallbackFont;

    /// <summary>
    /// Holds the content width and the temp files created during one export; Export creates a fresh
    /// instance per call.
    /// </summary>
    private sealed class Builder(double contentWidthPx)
    {
        private readonly double _contentWidthPx = contentWidthPx;
        private readonly List<string> _tempFiles = [];

        public void DeleteTempFiles()
        {
            // Only IOException is ignored, so one locked file does not stop the remaining
            // deletions.
            foreach (var file in _tempFiles)
            {
                try { File.Delete(file); }
                catch (IOException) { }
            }
        }
        /// <summary>listLevel > 0 indents paragraphs that are not proper lists (nested list items).</summary>
        public void AddBlocks(IEnumerable<Block> blocks, Target target, int listLevel)
        {
            foreach (var block in blocks)
            {
                switch (block)
                {
                    case System.Windows.Documents.Paragraph wp:
                        AddParagraph(wp, target, listInfo: null, listLevel);
                        break;
                    case System.Windows.Documents.List list:
                        AddList(list, target, listLevel);
                        break;
                    case System.Windows.Documents.Table table:
                        if (target.AddTable is null)
                        {
                            // Tables nested in cells are flattened to tab-separated lines.
                            foreach (var row in table.RowGroups.SelectMany(g => g.Rows))
                                target.AddParagraph().AddText(string.Join("\t", row.Cells.Select(c => new TextRange(c.ContentStart, c.ContentEnd).Text.Trim())));
                        }
                        else
                        {
                            // An empty paragraph carrying PageBreakBefore is placed ahead of the
                            // table to carry the break.
                            if (table.BreakPageBefore) target.AddParagraph().Format.PageBreakBefore = true;
                            AddTable(table, target.AddTable());
                            // Each top-level table is followed by an empty paragraph with no space
                            // after it.
                            target.AddParagraph().Format.SpaceAfter = 0;
                        }
                        break;
                    case BlockUIContainer container when container.Child is Image image:
                        AddImage(target.AddParagraph(), image);
                        break;
                    // Section blocks are flattened into the same target and list level; the
                    // section's own formatting is not carried over.
                    case System.Windows.Documents.Section section:
                        AddBlocks(section.Blocks, target, listLevel);
                        break;
                }
            }
        }

        private void AddList(System.Windows.Documents.List list, Target target, int level)
        {
            // Bullet styles cycle by nesting depth: level 0 gives BulletList1, 1 gives
            // BulletList2, 2 gives BulletList3, and 3 wraps back to BulletList1. Numbered styles
            // do not cycle: LowerRoman and LowerLatin have their own types and every other marker
            // becomes NumberList1.
            var listType = list.MarkerStyle switch
            {
                TextMarkerStyle.None or TextMarkerStyle.Disc or TextMarkerStyle.Circle or TextMarkerStyle.Square or TextMarkerStyle.Box => (level % 3) switch
                {
                    0 => MigraDocCore.DocumentObjectModel.ListType.BulletList1,
                    1 => MigraDocCore.DocumentObjectModel.ListType.BulletList2,
                    _ => MigraDocCore.DocumentObjectModel.ListType.BulletList3
                },
                TextMarkerStyle.LowerRoman => MigraDocCore.DocumentObjectModel.ListType.NumberList3,
                TextMarkerStyle.LowerLatin => MigraDocCore.DocumentObjectModel.ListType.NumberList2,
                _ => MigraDocCore.DocumentObjectModel.ListType.NumberList1
            };

            var first = true;
            foreach (var item in list.ListItems)
            {
                // The first paragraph of each item carries the list info;
                // only the very first one starts a new list.
                var restart = true;
                foreach (var block in item.Blocks)
                {
                    switch (block)
                    {
                        case System.Windows.Documents.Paragraph wp:
                            // For a list of two items with two paragraphs each: item 1's first
                            // paragraph starts the list (ContinuePreviousList false), its second
                            // has no ListInfo and is only indented, item 2's first continues the
                            // numbering, and its second is again only indented.
                            var info = restart ? new ListInfo { ListType = listType, ContinuePreviousList = !first, NumberPosition = 0 } : null;
                            var mp = AddParagraph(wp, target, info, level + 1);
                            // If the first item begins with a nested list rather than a paragraph,
                            // the break lands on the first paragraph reached later, because first
                            // stays true until then.
                            if (first && list.BreakPageBefore) mp.Format.PageBreakBefore = true;
                            restart = false;
                            first = false;
                            break;
                        case System.Windows.Documents.List nested:
                            AddList(nested, target, level + 1);
                            break;
                        default:
                            // Tables, images and sections inside an item go through AddBlocks at
                            // the deeper level, so their paragraphs are indented without list
                            // markers.
                            AddBlocks([block], target, level + 1);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the created paragraph so AddList can add a page break to the first paragraph of
        /// a list.
        /// </summary>
        private MigraDocCore.DocumentObjectModel.Paragraph AddParagraph(System.Windows.Documents.Paragraph p, Target target, ListInfo? listInfo, int listLevel)
        {
            var paragraph = target.AddParagraph();
            var format = paragraph.Format;
            format.Alignment = p.TextAlignment switch
            {
                WinTextAlignment.Center => ParagraphAlignment.Center,
                WinTextAlignment.Right => ParagraphAlignment.Right,
                WinTextAlignment.Justify => ParagraphAlignment.Justify,
                _ => ParagraphAlignment.Left
            };
            // The bottom fallback is written as PtToPx(8) because Pt converts its argument from
            // pixels.
            format.SpaceBefore = Pt(Val(p.Margin.Top, 0));
            format.SpaceAfter = Pt(Val(p.Margin.Bottom, DocumentDefaults.PtToPx(8)));
            format.Font.Size = DocumentDefaults.PxToPt(p.FontSize);
            format.PageBreakBefore = p.BreakPageBefore;
            format.KeepWithNext = p.KeepWithNext;
            format.KeepTogether = p.KeepTogether;
            var lineSpacing = DocumentDefaults.GetLineSpacing(p);
            // Spacing is only set when it differs from 1.0 by more than 0.01: 1.005 keeps the
            // default spacing, while 1.15 becomes Multiple 1.15.
            if (Math.Abs(lineSpacing - 1.0) > 0.01)
            {
                format.LineSpacingRule = LineSpacingRule.Multiple;
                format.LineSpacing = lineSpacing;
            }

            // Borders need a solid brush and a positive total thickness; each side with positive
            // width gets at least 0.5 pt, so a hairline thinner than that is widened to 0.5.
            if (p.BorderBrush is SolidColorBrush border && p.BorderThickness is var bt && bt.Left + bt.Top + bt.Right + bt.Bottom > 0)
            {
                var borderColor = new MigraDocCore.DocumentObjectModel.Color(border.Color.R, border.Color.G, border.Color.B);
                void Side(MigraDocCore.DocumentObjectModel.Border b, double width)
                {
                    if (width <= 0) return;
                    b.Width = Math.Max(0.5, DocumentDefaults.PxToPt(width));
                    b.Color = borderColor;
                }

                Side(format.Borders.Top, bt.Top);
                Side(format.Borders.Left, bt.Left);
                Side(format.Borders.Bottom, bt.Bottom);
                Side(format.Borders.Right, bt.Right);
                format.Borders.Distance = 3;
            }

            // Fully transparent backgrounds are skipped; any other alpha is dropped and only RGB
            // is kept.
            if (p.Background is SolidColorBrush background && background.Color.A > 0)
                format.Shading.Color = new MigraDocCore.DocumentObjectModel.Color(background.Color.R, background.Color.G, background.Color.B);
            // Paragraphs inside lists are indented by their nesting level.
            if (listLevel > 0)
            {
                // List paragraphs ignore the WPF margins and indent 18 pt per level, so level 2
                // gives 36 pt; item-start paragraphs also get a 12 pt hanging first line for the
                // marker.
                format.LeftIndent = MigraDocCore.DocumentObjectModel.Unit.FromPoint(18 * listLevel);
                if (listInfo is not null)
                {
                    format.ListInfo = listInfo;
                    format.FirstLineIndent = MigraDocCore.DocumentObjectModel.Unit.FromPoint(-12);
                }
            }
            else
            {
                // Outside lists the WPF margins and TextIndent map directly, with NaN treated as
                // 0.
                format.LeftIndent = Pt(Val(p.Margin.Left, 0));
                format.FirstLineIndent = Pt(Val(p.TextIndent, 0));
                format.RightIndent = Pt(Val(p.Margin.Right, 0));
            }

            // Title and Heading1 share level 1; paragraphs with any other style, or none, are body
            // text.
            format.OutlineLevel = DocumentDefaults.StyleOf(p)?.Id switch
            {
                "Title" or "Heading1" => OutlineLevel.Level1,
                "Heading2" => OutlineLevel.Level2,
                "Heading3" => OutlineLevel.Level3,
                "Heading4" => OutlineLevel.Level4,
                _ => OutlineLevel.BodyText
            };
            AddInlines(p.Inlines, paragraph);
            return paragraph;
        }

        private void AddInlines(InlineCollection inlines, MigraDocCore.DocumentObjectModel.Paragraph mp)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    // Only absolute URIs become links; a Hyperlink with a relative or missing URI
                    // falls through to the Span case, since Hyperlink derives from Span, and its
                    // text is added as plain text.
                    case System.Windows.Documents.Hyperlink link when link.NavigateUri is { IsAbsoluteUri: true } uri:
                        var hyperlink = mp.AddHyperlink(uri.AbsoluteUri, HyperlinkType.Url);
                        // Only direct Run children with text are kept inside a link; spans, images
                        // and line breaks within it produce nothing.
                        foreach (var run in link.Inlines.OfType<System.Windows.Documents.Run>().Where(r => r.Text.Length > 0))
                            AddRun(run, text => hyperlink.AddFormattedText(text), () => hyperlink.AddTab());
                        break;
                    case System.Windows.Documents.Run run when run.Text.Length > 0:
                        AddRun(run, mp);
                        break;
                    case System.Windows.Documents.LineBreak:
                        mp.AddLineBreak();
                        break;
                    case InlineUIContainer container when container.Child is Image image:
                        AddImage(mp, image);
                        break;
                    // Span contents are flattened into the paragraph; underline and baseline from
                    // the span are picked up later by Decorations walking the parents.
                    case System.Windows.Documents.Span span:
                        AddInlines(span.Inlines, mp);
                        break;
                }
            }
        }

        private static void AddRun(System.Windows.Documents.Run run, MigraDocCore.DocumentObjectModel.Paragraph mp)
            => AddRun(run, mp.AddFormattedText, () => mp.AddTab());

        private static void AddRun(System.Windows.Documents.Run run, Func<string, MigraDocCore.DocumentObjectModel.FormattedText> add, Action addTab)
        {
            // Carriage returns are dropped and tabs become MigraDoc tab stops: "a\tb\t" splits
            // into "a", "b", "" and yields a, tab, b, tab.
            var parts = run.Text.Replace("\r", "").Split('\t');
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0) addTab();
                if (parts[i].Length == 0) continue;
                var font = add(parts[i]).Font;
                // Only the first family of a fallback list is checked, so "Segoe UI, Arial"
                // resolves as "Segoe UI" or, failing that, the InstalledFont fallbacks.
                var family = run.FontFamily.Source.Split(',')[0].Trim();
                font.Name = InstalledFont(family);
                // Weights from SemiBold (600) upward count as bold; Medium (500) does not.
                font.Bold = run.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
                font.Italic = run.FontStyle == FontStyles.Italic || run.FontStyle == FontStyles.Oblique;
                var (documentUnderline, baseline) = Decorations(run);
                if (documentUnderline) font.Underline = MigraDocCore.DocumentObjectModel.Underline.Single;
                // The run's font size is only applied to baseline text; superscript and subscript
                // text keep the size that comes with the flag.
                if (baseline == BaselineAlignment.Superscript) font.Superscript = true;
                else if (baseline == BaselineAlignment.Subscript) font.Subscript = true;
                else font.Size = DocumentDefaults.PxToPt(run.FontSize);
                // Non-solid foreground brushes leave the colour unset, so the paragraph colour
                // applies.
                if (run.Foreground is SolidColorBrush brush)
                {
                    var c = brush.Color;
                    font.Color = new MigraDocCore.DocumentObjectModel.Color(c.R, c.G, c.B);
                }
            }
        }

        /// <summary>
        /// Walks from the run through its inline ancestors until it reaches a non-Inline parent.
        /// Underline is true if any level has one, and baseline takes the nearest value that is not
        /// Baseline: a plain Run inside a Superscript Span yields Superscript.
        /// </summary>
        private static (bool Underline, BaselineAlignment Baseline) Decorations(System.Windows.Documents.Run run)
        {
            // TextDecorations/baseline inherit down the inline tree in WPF.
            var underline = false;
            var baseline = BaselineAlignment.Baseline;
            DependencyObject? node = run;
            while (node is System.Windows.Documents.Inline inline)
            {
                underline |= inline.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
                if (baseline == BaselineAlignment.Baseline) baseline = inline.BaselineAlignment;
                node = inline.Parent;
            }
            return (underline, baseline);
        }

        private void AddImage(MigraDocCore.DocumentObjectModel.Paragraph paragraph, Image image)
        {
            // Image sources that are not bitmaps produce no image.
            if (image.Source is not BitmapSource source) return;

            var path = Path.Combine(Path.GetTempPath(), $"zenmetix_{Guid.NewGuid():N}");
            // Stored JPEG or PNG bytes are written as they are; other images are re-encoded to
            // PNG, and those bytes are cached in an empty Tag so a later export of the same Image
            // takes this branch.
            if (image.Tag is EmbeddedImage embedded && embedded.ContentType is "image/jpeg" or "image/png")
            {
                path += embedded.ContentType == "image/png" ? ".png" : ".jpg";
                File.WriteAllBytes(path, embedded.Bytes);
            }
            else
            {
                path += ".png";
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                var pngBytes = stream.ToArray();
                File.WriteAllBytes(path, pngBytes);
                image.Tag ??= new EmbeddedImage(pngBytes, "image/png");
            }
            // The file must remain until RenderDocument has loaded it, so it is only recorded here
            // and deleted by DeleteTempFiles.
            _tempFiles.Add(path);

            var width = double.IsNaN(image.Width) ? source.Width : image.Width;
            var height = double.IsNaN(image.Height) ? source.Height : image.Height;
            // Only width is limited: a 1200×600 image with a 600-pixel content width becomes
            // 600×300.
            if (width > _contentWidthPx) { height *= _contentWidthPx / width; width = _contentWidthPx; }

            var mi = paragraph.AddImage(ImageSource.FromFile(path));
            mi.Width = Pt(width);
            mi.Height = Pt(height);
            mi.LockAspectRatio = true;
            if (image.Margin.Left > 0) paragraph.Format.LeftIndent = Pt(image.Margin.Left);
            if (image.Margin.Top > 0) paragraph.Format.SpaceBefore = Pt(image.Margin.Top);
        }

        private void AddTable(System.Windows.Documents.Table table, MigraDocCore.DocumentObjectModel.Tables.Table md)
        {
            var rows = table.RowGroups.SelectMany(g => g.Rows).ToList();
            // The column count is the larger of the declared columns and the widest row counting
            // spans; with no rows and no columns it is 1.
            var columns = Math.Max(table.Columns.Count, rows.Select(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(1).Max());

            // Fixed column widths: attribute widths in px, the remainder shared by the rest.
            var widths = Enumerable.Range(0, columns)
                .Select(i => i < table.Columns.Count && table.Columns[i].Width.IsAbsolute ? (double?)table.Columns[i].Width.Value : null)
                .ToList();
            // With a 600-pixel content width and widths [200, unset, unset], 400 remains and each
            // unset column gets 200; if fixed widths exceed the content width, unset columns get
            // 0.
            var remaining = Math.Max(0, _contentWidthPx - widths.Sum(w => w ?? 0));
            var unset = widths.Count(w => w is null);
            foreach (var width in widths)
                md.AddColumn(Pt(width ?? (unset > 0 ? remaining / unset : 50)));
            // Borders are all-or-nothing: one cell with a left or top border gives the whole table
            // 0.5 pt borders.
            if (rows.Any(r => r.Cells.Any(c => c.BorderThickness.Left > 0 || c.BorderThickness.Top > 0)))
                md.Borders.Width = 0.5;

            // Maps a column index to the rows still covered by a row span above it. A RowSpan of 3
            // stores 3, and the end-of-row decrement leaves 2 and then 1, so the next two rows
            // skip that column before it frees up.
            var carry = new Dictionary<int, int>();
            foreach (var row in rows)
            {
                var mdRow = md.AddRow();
                var col = 0;
                foreach (var cell in row.Cells)
                {
                    while (carry.TryGetValue(col, out var remainingRows) && remainingRows > 0) col++;
                    // Cells beyond the column count are dropped, and spans are clamped so a merge
                    // never runs past the last column.
                    if (col >= columns) break;
                    var span = Math.Min(Math.Max(1, cell.ColumnSpan), columns - col);
                    var target = mdRow.Cells[col];
                    if (span > 1) target.MergeRight = span - 1;
                    if (cell.RowSpan > 1)
                    {
                        target.MergeDown = cell.RowSpan - 1;
                        for (var i = 0; i < span; i++) carry[col + i] = cell.RowSpan;
                    }

                    if (cell.Background is SolidColorBrush bg)
                    {
                        var c = bg.Color;
                        target.Shading.Color = new MigraDocCore.DocumentObjectModel.Color(c.R, c.G, c.B);
                    }
                    // Cell contents use a Target without a table factory, so nested tables are
                    // flattened, and they start at list level 0.
                    AddBlocks(cell.Blocks, new Target(target.AddParagraph, null), 0);
                    col += span;
                }
                foreach (var column in carry.Keys.ToList()) carry[column]--;
            }
        }
    }
}
