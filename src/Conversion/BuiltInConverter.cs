/*
 * Converts a PDF into a Word document page by page, using PdfPig to read it and the Open XML SDK
 * to write it. For each page, Convert pulls the words, has Layout split them into lines and then
 * into paragraph and table items, and writes those items top to bottom. Embedded images are placed
 * between the items according to their vertical position. BuildParagraph and BuildTable turn the
 * items into Word elements, and both hand their words to AppendRuns, which merges neighbouring
 * words with the same RunStyle into a single run. AppendImage embeds each image as PNG or JPEG,
 * and PageSetup, called last, copies the first page's size into the one section.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace Zenmetix.App.Modules.Conversion;

/// <summary>
/// Dış araç gerektirmeyen yerleşik dönüştürücü: PdfPig + DocumentFormat.OpenXml.
/// Sayfadaki kelimeleri satırlara böler, satırlardan paragraf üretir,
/// hizalı metin sütunlarından tablo çıkarır; gömülü resimleri (taranmış PDF dahil) yerleştirir.
/// </summary>
public sealed partial class BuiltInConverter : IFileConverter, IDisposable
{
    /// <summary>
    /// There are 914,400 EMU per inch and 72 points per inch, so one point is 12,700 EMU; drawing
    /// extents are given in EMU.
    /// </summary>
    private const long EmuPerPoint = 12_700;
    /// <summary>
    /// A twip is 1/20 point; widths, indents and page sizes in the document are written in twips.
    /// </summary>
    private const int TwipsPerPoint = 20;

    /// <summary>
    /// Returns null when at least one page gave a text line, and otherwise a warning for the
    /// caller; failures and cancellation surface as exceptions, and cancellation is checked once
    /// per page.
    /// </summary>
    public string? Convert(string pdfPath, string docxPath, CancellationToken cancellation)
    {
        using var pdf = PdfDocument.Open(pdfPath);
        using var docx = WordprocessingDocument.Create(docxPath, WordprocessingDocumentType.Document);
        var main = docx.AddMainDocumentPart();
        main.Document = new Document();
        var body = main.Document.AppendChild(new Body());

        // Passed by ref to every AppendImage call, so each drawing gets its own DocProperties id,
        // starting at 1 and unique across pages.
        uint imageId = 1;
        bool anyText = false;
        // Only this page's size reaches PageSetup, so the whole document uses a single section
        // sized like page one.
        Page? firstPage = null;

        foreach (var page in pdf.GetPages())
        {
            cancellation.ThrowIfCancellationRequested();
            // ??= keeps the first page; later pages leave it unchanged.
            firstPage ??= page;
            // Bundan sonraki sayfalar "Sayfa kır" ile başlar; PDF'teki sayfa sayısı korunur.
            if (page.Number > 1)
            {
                body.Append(new Paragraph(
                    new Run(new Break { Type = BreakValues.Page })));
            }

            // Words with no letters are dropped because Layout reads Letters[0] for baseline and
            // size; whitespace-only words would only create empty lines.
            var words = page.GetWords(NearestNeighbourWordExtractor.Instance)
                .Where(w => w.Letters.Count > 0 && !string.IsNullOrWhiteSpace(w.Text))
                .ToList();

            var lines = Layout.BuildLines(words);
            // Stays false only if no page produced a line, which picks the warning message at the
            // end.
            anyText |= lines.Count > 0;

            // Satırların kapladığı alan, hizalama ve girinti için referans alınır.
            var area = Layout.TextArea(lines, page.Width);
            // Items come back in line order, i.e. top of the page first, which the image
            // interleaving below depends on.
            var items = Layout.Group(lines, area);

            // Çok küçük resimler atlanır; kalanlar sayfanın üstünden aşağıya sıralanır.
            var images = page.GetImages()
                .Where(i => i.BoundingBox.Width > 4 && i.BoundingBox.Height > 4)
                .OrderByDescending(i => i.BoundingBox.Top)
                .ToList();
            int nextImage = 0;
            // 113.4 pt is the two side margins PageSetup sets (1134 twips = 56.7 pt each), so a
            // scaled image fits between them.
            double maxImageWidth = page.Width - 113.4; // ~2 cm

            // nextImage is a cursor into the top-sorted image list; it only moves forward, so each
            // image is written exactly once. An image whose top lies above the item's top goes
            // before that item.
            foreach (var item in items)
            {
                // Öğenin üstünde kalan resimler önce gelir.
                while (nextImage < images.Count && images[nextImage].BoundingBox.Top > item.Top)
                {
                    AppendImage(body, main, images[nextImage], maxImageWidth, ref imageId);
                    nextImage++;
                }

                switch (item)
                {
                    case Layout.TableItem table:
                        body.Append(BuildTable(table, area));
                        // Word, tablodan hemen sonra paragraf işareti ister.
                        body.Append(new Paragraph());
                        break;
                    case Layout.ParagraphItem paragraph:
                        body.Append(BuildParagraph(paragraph, area));
                        break;
                }
            }

            // Images below the last item, or every image on a page with no text, are written after
            // the page's items.
            while (nextImage < images.Count)
            {
                AppendImage(body, main, images[nextImage], maxImageWidth, ref imageId);
                nextImage++;
            }
        }

        // firstPage is null only for a PDF with no pages; then no section properties are written
        // and Word uses its defaults.
        if (firstPage != null)
        {
            // Section properties are appended after all content so they end up as the last child
            // of the body, which is where Open XML expects the body's section settings.
            body.Append(PageSetup(firstPage));
        }

        main.Document.Save();
        return anyText ? null : "Metin bulunamadı; taranmış (resim) bir PDF olabilir. Sayfalar resim olarak eklendi.";
    }

    private static Paragraph BuildParagraph(Layout.ParagraphItem item, Layout.Area area)
    {
        var lines = item.Lines;
        // After = 120 twips puts 6 pt of space below each paragraph.
        var properties = new ParagraphProperties(new SpacingBetweenLines { After = "120" });

        // The paragraph's own horizontal extent, as opposed to the page-wide area passed in.
        double left = lines.Min(l => l.Left), right = lines.Max(l => l.Right);
        double center = (left + right) / 2;
        // Example: area 72–540 (width 468, centre 306) gives a tolerance of 23.4 pt. A two-line
        // title spanning 200–410 has its centre at 305, so it is centred. A block wider than 374.4
        // pt, or one with more than three lines, never is.
        bool centered = lines.Count <= 3 && right - left < area.Width * 0.8
            && Math.Abs(center - area.Center) < area.Width * 0.05
            && lines.All(l => Math.Abs((l.Left + l.Right) / 2 - area.Center) < area.Width * 0.05);

        if (centered)
            properties.Append(new Justification { Val = JustificationValues.Center });
        else
        {
            // Son satır dışındaki satırlar alanın sağ kenarına dayanıyorsa iki yana yaslanır.
            if (lines.Count >= 3 && lines.Take(lines.Count - 1).All(l => area.Right - l.Right < l.Size))
                properties.Append(new Justification { Val = JustificationValues.Both });

            // Girinti metnin kaynaktaki gerçek başlangıcından çıkar.
            double indent = lines[0].Left - area.Left;
            if (indent > 8)
                properties.Append(new Indentation { Left = ((int)(indent * TwipsPerPoint)).ToString() });
        }

        var paragraph = new Paragraph(properties);
        // Each token is one word plus the text that follows it: a space, a tab after the last word
        // of a segment that is not the line's last, or nothing when a hyphenated word is joined.
        var tokens = new List<(Word Word, string Text)>();
        for (int i = 0; i < lines.Count; i++)
        {
            var segments = lines[i].Segments;
            for (int s = 0; s < segments.Count; s++)
            {
                var words = segments[s].Words;
                for (int w = 0; w < words.Count; w++)
                {
                    string text = words[w].Text;
                    bool last = w == words.Count - 1;
                    // Satırın son kelimesi; öbek sonundaki diğer kelimelerden sonra sekme gelir.
                    bool lineEnd = last && s == segments.Count - 1;
                    // Satır sonunda tireyle bölünmüş kelime: sonraki satır küçük harfle
                    // başlıyorsa tire atılıp kelime birleştirilir.
                    bool hyphenJoin = lineEnd && i < lines.Count - 1
                        && text.Length > 1 && text.EndsWith('-')
                        && lines[i + 1].Segments[0].Words[0].Text is { Length: > 0 } next
                        && char.IsLower(next[0]);
                    // Example: "conver-" at a line end followed by "sion" gives "conver" and then
                    // "sion ", which AppendRuns joins into "conversion ".
                    if (hyphenJoin)
                        tokens.Add((words[w], text[..^1]));
                    else
                        tokens.Add((words[w], text + (last && !lineEnd ? "\t" : " ")));
                }
            }
        }

        // The last run's trailing space is trimmed in AppendRuns, so the paragraph does not end in
        // a blank.
        AppendRuns(paragraph, tokens);
        return paragraph;
    }

    // ---------------- tablolar ----------------

    private static Table BuildTable(Layout.TableItem item, Layout.Area area)
    {
        // Sütun başlangıçları tüm satırlardaki en soldaki öbekten alınır; son sütun
        // alanın ya da tablonun sağ kenarına kadar uzanır.
        var lefts = Enumerable.Range(0, item.Rows[0].Segments.Count)
            .Select(k => item.Rows.Min(r => r.Segments[k].Left)).ToList();
        // Taking the larger of the two lets the last column reach the text area's right edge even
        // when the table's own text stops earlier.
        double tableRight = Math.Max(area.Right, item.Rows.Max(r => r.Right));
        // Each column runs up to the next column's start, and the last one up to tableRight.
        // Example: lefts 72, 200, 400 with tableRight 540 give 2560, 4000 and 2800 twips. This
        // relies on every row having the same segment count, which Group ensures for a table.
        var widths = lefts.Select((left, k) =>
            (int)(((k + 1 < lefts.Count ? lefts[k + 1] : tableRight) - left) * TwipsPerPoint)).ToList();

        // Fixed layout together with the summed width makes Word keep these column widths rather
        // than fit them to the content.
        var table = new Table(
            new TableProperties(
                new TableBorders(
                    Border<TopBorder>(), Border<LeftBorder>(), Border<BottomBorder>(),
                    Border<RightBorder>(), Border<InsideHorizontalBorder>(), Border<InsideVerticalBorder>()),
                new TableWidth { Type = TableWidthUnitValues.Dxa, Width = widths.Sum().ToString() },
                new TableLayout { Type = TableLayoutValues.Fixed }),
            new TableGrid(widths.Select(w => new GridColumn { Width = w.ToString() })));

        foreach (var line in item.Rows)
        {
            var row = new TableRow();
            for (int i = 0; i < line.Segments.Count; i++)
            {
                // 40 twips gives 2 pt of space above and below the text in each cell.
                var cell = new Paragraph(
                    new ParagraphProperties(new SpacingBetweenLines { Before = "40", After = "40" }));
                // Words in a cell are joined by spaces, and AppendRuns trims the trailing one.
                AppendRuns(cell, line.Segments[i].Words.Select(w => (w, w.Text + " ")).ToList());
                row.Append(new TableCell(
                    new TableCellProperties(new TableCellWidth
                    {
                        Type = TableWidthUnitValues.Dxa,
                        Width = widths[i].ToString()
                    }),
                    cell));
            }
            table.Append(row);
        }
        return table;
    }

    // ---------------- satır içi metin ----------------

    private sealed partial record RunStyle(string? Font, double Size, bool Bold, bool Italic, string? Color)
    {
        /// <summary>
        /// Style comes only from the word's first letter. Records compare all five fields by value,
        /// and AppendRuns relies on that to decide where a run ends.
        /// </summary>
        public static RunStyle From(Word word)
        {
            var letter = word.Letters[0];
            string raw = letter.FontName ?? "";
            string lower = raw.ToLowerInvariant();
            // Besides weight words in the font name, the FillThenStroke text mode counts as bold,
            // since it thickens glyphs by stroking their outlines.
            bool bold = lower.Contains("bold") || lower.Contains("black") || lower.Contains("heavy")
                        || letter.RenderingMode == UglyToad.PdfPig.Core.TextRenderingMode.FillThenStroke;
            bool italic = lower.Contains("italic") || lower.Contains("oblique");
            // Rounds to the nearest half point, the unit Word uses: 10.3 × 2 = 20.6 rounds to 21,
            // giving 10.5.
            double size = Math.Round(letter.PointSize * 2) / 2;
            if (size <= 0)
            {
                size = 11;
            }
            return new RunStyle(CleanFontName(raw), size, bold, italic, ColorOf(letter));
        }

        /// <summary>
        /// Harf renginden Word metin rengi üretir. Siyah harfler otomatiğe bırakılır;
        /// renk okunamazsa da otomatik kalır.
        /// </summary>
        private static string? ColorOf(Letter letter)
        {
            try
            {
                // The RGB components are fractions from 0 to 1, and each is scaled to 0–255 and
                // truncated; 0.5 becomes 127, written "7F".
                var (red, green, blue) = letter.Color.ToRGBValues();
                string hex = $"{(int)(red * 255):X2}{(int)(green * 255):X2}{(int)(blue * 255):X2}";
                // Black returns null, and so does any exception below, so MakeRun writes no colour
                // element and the text takes Word's automatic colour.
                return hex == "000000" ? null : hex;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// "AAAAAC+Arial-ItalicMT" → "Arial". Gömülü alt küme öneki, "-ItalicMT/BoldMT"
        /// soneki ve "PS/MT" ekleri ayıklanır; yapışık yazılmış kelimeler (TimesNewRoman) ayrılır.
        /// </summary>
        private static string? CleanFontName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            string name = raw;
            int plus = name.IndexOf('+');
            // A prefix is removed only when '+' sits at index 1 to 7, the position of a subset
            // tag; a '+' further into the name is left alone.
            if (plus > 0 && plus <= 7)
            {
                name = name[(plus + 1)..];
            }
            // Example: "TimesNewRomanPSMT,Bold" is cut at the comma to give "TimesNewRomanPSMT".
            int cut = name.IndexOfAny(['-', ',']);
            if (cut > 0)
            {
                name = name[..cut];
            }
            // The alternation is anchored at the end, so that name loses "PSMT" and becomes
            // "TimesNewRoman".
            name = FontSuffix().Replace(name, "");
            if (!name.Contains(' '))
            {
                // A space is inserted at each lower-to-upper boundary, giving "Times New Roman";
                // names that already contain a space are left as they are.
                name = CamelCaseBoundary().Replace(name, " ");
            }
            return name.Length > 0 ? name : null;
        }

        [GeneratedRegex("(PSMT|PS|MT)$")]
        private static partial Regex FontSuffix();

        [GeneratedRegex("(?<=[a-z])(?=[A-Z])")]
        private static partial Regex CamelCaseBoundary();
    }

    /// <summary>
    /// Consecutive tokens with equal styles are gathered in pending, and a run is written each time
    /// the style changes. With no tokens nothing is appended.
    /// </summary>
    private static void AppendRuns(Paragraph paragraph, IReadOnlyList<(Word Word, string Text)> tokens)
    {
        RunStyle? current = null;
        var pending = new System.Text.StringBuilder();

        foreach (var (word, text) in tokens)
        {
            var style = RunStyle.From(word);
            // Earlier runs keep their trailing space or tab, so words stay separated across run
            // boundaries.
            if (current != null && style != current)
            {
                paragraph.Append(MakeRun(pending.ToString(), current));
                pending.Clear();
            }
            current = style;
            pending.Append(text);
        }

        if (current != null && pending.Length > 0)
        {
            // Only the final run is trimmed, which removes the separator added after the
            // paragraph's last word.
            paragraph.Append(MakeRun(pending.ToString().TrimEnd(), current));
        }
    }

    private static Run MakeRun(string text, RunStyle style)
    {
        var properties = new RunProperties();
        if (style.Font != null)
        {
            properties.Append(new RunFonts
            {
                Ascii = style.Font,
                HighAnsi = style.Font,
                ComplexScript = style.Font
            });
        }
        if (style.Bold)
        {
            properties.Append(new Bold());
        }
        if (style.Italic)
        {
            properties.Append(new Italic());
        }
        if (style.Color != null)
        {
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = style.Color });
        }
        // Font size is given in half-points: 10.5 pt becomes 21, and anything smaller is raised to
        // 2 (1 pt).
        string half = Math.Max(2, (int)Math.Round(style.Size * 2)).ToString();
        properties.Append(
            new FontSize { Val = half },
            new FontSizeComplexScript { Val = half });

        var run = new Run(properties);
        // CleanXml keeps tab (0x09), so the tabs added in BuildParagraph are still there to split
        // on. Each tab becomes a TabChar between text pieces, empty pieces are skipped, and
        // Preserve keeps edge spaces.
        string[] lines = CleanXml(text).Split('\t');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                run.Append(new TabChar());
            }
            if (lines[i].Length > 0)
            {
                run.Append(new DocumentFormat.OpenXml.Wordprocessing.Text(lines[i])
                {
                    Space = SpaceProcessingModeValues.Preserve
                });
            }
        }
        return run;
    }

    private static void AppendImage(Body body, MainDocumentPart main, IPdfImage image,
        double maxWidth, ref uint id)
    {
        // An image that gives neither PNG nor JPEG bytes is skipped, and imageId is not used up.
        var bytes = EncodedBytes(image);
        if (bytes == null)
        {
            return;
        }
        // JPEG is detected from its start-of-image bytes; everything else was encoded as PNG by
        // EncodedBytes.
        var partType = IsJpeg(bytes) ? ImagePartType.Jpeg : ImagePartType.Png;

        // Yumuşak maske varsa alfa kanalına işlenir ve resim PNG olarak gömülür.
        var smask = image.MaskImage;
        // Only a soft mask, i.e. one that is not a one-bit stencil (IsImageMask false) and can
        // itself be encoded, is merged into alpha.
        if (smask is { IsImageMask: false } && EncodedBytes(smask) is { } maskBytes)
        {
            try
            {
                bytes = ApplySoftMask(bytes, maskBytes);
                partType = ImagePartType.Png;
            }
            catch (Exception)
            {
                // Maske uygulanamazsa resim maskesiz eklenir.
            }
        }

        var part = main.AddImagePart(partType);
        using (var stream = new MemoryStream(bytes))
        {
            part.FeedData(stream);
        }

        // Images are only shrunk, never enlarged. Example: a 600 pt wide image with maxWidth 481.9
        // gives scale ≈ 0.803, and both sides are scaled alike to keep the aspect ratio.
        double scale = Math.Min(1, maxWidth / image.BoundingBox.Width);
        long cx = (long)(image.BoundingBox.Width * scale * EmuPerPoint);
        long cy = (long)(image.BoundingBox.Height * scale * EmuPerPoint);

        // id++ uses the current id for this drawing, then advances the caller's counter through
        // ref.
        body.Append(new Paragraph(
            new Run(InlineImage(main.GetIdOfPart(part), cx, cy, id++))));
    }

    /// <summary>
    /// Resmi PNG olarak, olmazsa ham JPEG olarak döndürür; ikisi de mümkün değilse null.
    /// </summary>
    private static byte[]? EncodedBytes(IPdfImage image)
    {
        // PNG is preferred; raw stream bytes are used only when they are already a JPEG, which
        // Word can embed directly.
        if (image.TryGetPng(out var png))
        {
            return png;
        }
        var raw = image.RawMemory.ToArray();
        return IsJpeg(raw) ? raw : null;
    }

    /// <summary>
    /// Checks for the JPEG start-of-image marker FF D8 in the first two bytes.
    /// </summary>
    private static bool IsJpeg(byte[] bytes) =>
        bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    /// <summary>
    /// Renkli bitmap + gri tonlamalı maske → alfa kanallı PNG. Maskenin boyutu farklıysa
    /// renkli resmin boyutuna ölçeklenir.
    /// </summary>
    private static byte[] ApplySoftMask(byte[] imageBytes, byte[] maskBytes)
    {
        // OnLoad reads the whole stream while decoding, so the MemoryStream is not needed
        // afterwards. Decode errors propagate to the catch in AppendImage.
        BitmapSource Decode(byte[] data) =>
            BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];

        // Converting to Bgra32 gives four bytes per pixel with alpha last, which the loop below
        // overwrites.
        var color = new FormatConvertedBitmap(Decode(imageBytes), PixelFormats.Bgra32, null, 0);
        int width = color.PixelWidth, height = color.PixelHeight;

        var maskSource = Decode(maskBytes);
        // The mask is stretched separately on each axis to match the colour image, so the two
        // pixel arrays line up one to one.
        if (maskSource.PixelWidth != width || maskSource.PixelHeight != height)
        {
            maskSource = new TransformedBitmap(maskSource,
                new ScaleTransform((double)width / maskSource.PixelWidth,
                    (double)height / maskSource.PixelHeight));
        }
        // Gray8 gives one byte per pixel: 0 becomes fully transparent and 255 fully opaque.
        var mask = new FormatConvertedBitmap(maskSource, PixelFormats.Gray8, null, 0);

        var pixels = new byte[width * height * 4];
        color.CopyPixels(pixels, width * 4, 0);
        var alpha = new byte[width * height];
        mask.CopyPixels(alpha, width, 0);
        // Pixel i's alpha is byte i*4+3 of the BGRA buffer; the stride is width*4, so rows carry
        // no padding.
        for (int i = 0; i < alpha.Length; i++)
        {
            pixels[i * 4 + 3] = alpha[i];
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(
            BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4)));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Extent and the Transform2D extents both take the same cx and cy. The DocProperties id must
    /// differ between drawings, and NoChangeAspect locks the aspect ratio when resizing in Word.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Drawing InlineImage(string relationshipId, long cx, long cy, uint id) =>
        new(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
            {
                LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0
            },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties
                { Id = id, Name = $"Resim {id}" },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
            new DocumentFormat.OpenXml.Drawing.Graphic(
                new DocumentFormat.OpenXml.Drawing.GraphicData(
                    new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                        new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties
                                { Id = 0, Name = $"resim{id}" },
                            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                        new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                            new DocumentFormat.OpenXml.Drawing.Blip { Embed = relationshipId },
                            new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                        new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                            new DocumentFormat.OpenXml.Drawing.Transform2D(
                                new DocumentFormat.OpenXml.Drawing.Offset { X = 0, Y = 0 },
                                new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }),
                            new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                                { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle })))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0
            });

    /// <summary>PDF sayfa boyutu (twip) ve sabit kenar boşlukları Word bölümüne taşınır.</summary>
    private static SectionProperties PageSetup(Page page)
    {
        // Example: A4, 595.28 × 841.89 pt, gives 11905 × 16837 twips after truncation.
        var width = (uint)(page.Width * TwipsPerPoint);
        var height = (uint)(page.Height * TwipsPerPoint);
        // Word expects Orient to agree with the width and height given here.
        bool landscape = page.Width > page.Height;
        return new SectionProperties(
            new DocumentFormat.OpenXml.Wordprocessing.PageSize
            {
                Width = width,
                Height = height,
                Orient = landscape ? PageOrientationValues.Landscape : PageOrientationValues.Portrait
            },
            new PageMargin
            {
                Top = 1134, Bottom = 1134, Left = 1134, Right = 1134,
                Header = 708, Footer = 708, Gutter = 0
            });
    }

    /// <summary>
    /// PDF metninde geçebilen, XML 1.0'da geçersiz denetim karakterleri ve eşi olmayan
    /// vekil karakterler ayıklanır; bunlar kalırsa Word belgeyi açamaz.
    /// </summary>
    private static string CleanXml(string text) =>
        InvalidXmlChars().Replace(text, "");

    /// <summary>
    /// Removes C0 control characters other than tab, LF and CR, as well as U+FFFE and U+FFFF, a
    /// high surrogate with no low surrogate after it, and a low surrogate with no high surrogate
    /// before it.
    /// </summary>
    [GeneratedRegex("[\\x00-\\x08\\x0B\\x0C\\x0E-\\x1F\uFFFE\uFFFF]|[\\uD800-\\uDBFF](?![\\uDC00-\\uDFFF])|(?<![\\uD800-\\uDBFF])[\\uDC00-\\uDFFF]")]
    private static partial Regex InvalidXmlChars();

    /// <summary>
    /// Convert disposes the PDF and the package it opens through using, so nothing stays open
    /// between calls.
    /// </summary>
    public void Dispose()
    {
        // yerleşik çözücü yönetilen kaynak sahiplenmiyor
    }

    /// <summary>
    /// Border size is in eighths of a point, so 4 is a half-point line, in a single grey stroke for
    /// every edge and inner grid line.
    /// </summary>
    internal static DocumentFormat.OpenXml.Wordprocessing.BorderType Border<T>()
        where T : DocumentFormat.OpenXml.Wordprocessing.BorderType, new() =>
        new T { Val = BorderValues.Single, Size = 4, Color = "A0A0A0" };
}
