/*
 * Converts a WPF FlowDocument into a WordprocessingML (DOCX) package, either as a file on disk or
 * as a byte array. Both entry points call Fill, which adds the styles and settings parts, has a
 * private Writer walk the block tree into a Body, and then appends the section properties: page
 * size, margins and header/footer references. The Writer keeps state across the whole walk: the
 * numbering definitions collected for every list, written to the numbering part only when
 * SaveNumbering runs at the end, and a counter that gives each embedded picture its own drawing
 * id. Paragraphs and runs write only the formatting that differs from their paragraph style, so
 * the styles part and the body have to stay consistent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using Bold = DocumentFormat.OpenXml.Wordprocessing.Bold;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using Hyperlink = DocumentFormat.OpenXml.Wordprocessing.Hyperlink;
using Italic = DocumentFormat.OpenXml.Wordprocessing.Italic;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using Underline = DocumentFormat.OpenXml.Wordprocessing.Underline;
using TextAlignment = System.Windows.TextAlignment;
using Image = System.Windows.Controls.Image;
using Media = System.Windows.Media;
using Wpf = System.Windows.Documents;

using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using D = DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace Zenmetix.App.Documents;

/// <summary>
/// Bir FlowDocument'i Word (DOCX) belgesi olarak yazar. Sayfa boyutu, kenar boşlukları,
/// paragraf stilleri, listeler, tablolar, resimler ile üst ve alt bilgi taşınır.
/// </summary>
public static class DocxWriter
{
    /// <summary>Belge önce geçici bir dosyaya yazılır, ardından hedef dosyanın yerine taşınır;
    /// yazım yarıda kalırsa kullanıcının dosyası bozulmaz.</summary>
    public static void Write(FlowDocument document, string path)
    {
        // The temporary name is the target path plus a fixed suffix, so the temporary file is
        // created in the same folder as the target.
        var temp = path + ".zenmetix.tmp";
        try
        {
            // The package is disposed when this using statement ends, before the move, so every
            // part is flushed and the file is closed by the time File.Move runs.
            using (var package = WordprocessingDocument.Create(temp, WordprocessingDocumentType.Document))
                Fill(package, document);
            // Replaces any existing file at path. If Fill throws, the move never runs and the
            // target is untouched.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this removes only
            // what a failed Fill or move leaves behind; the exception itself still propagates.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    public static byte[] ToBytes(FlowDocument document)
    {
        using var stream = new MemoryStream();
        // The inner using ends before ToArray so that the package has written all its parts into
        // the stream; reading any earlier would return an incomplete package.
        using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            Fill(package, document);
        return stream.ToArray();
    }

    private static void Fill(WordprocessingDocument package, FlowDocument document)
    {
        var main = package.AddMainDocumentPart();
        AddStyles(main);
        AddSettings(main);

        // The writer that walks the blocks also collects list numbering as it goes, so the same
        // instance has to save that numbering afterwards.
        var writer = new Writer(main, document);
        var body = new Body();
        writer.WriteBlocks(document.Blocks, body);

        // Section properties are appended after all blocks because a body's sectPr must be its
        // last child.
        var section = SectionProperties(DocumentDefaults.GetPageSize(document), DocumentDefaults.GetPageMargins(document));
        // Header and footer references are inserted into the section before the section is added
        // to the body.
        AddHeaderFooter(main, document, section);
        body.Append(section);

        main.Document = new Document(body);
        // Numbering is saved only after every block has been written, because lists add their
        // definitions while WriteBlocks runs. No numbering part is created when the document has
        // no lists.
        writer.SaveNumbering();
        main.Document.Save();
    }

    /// <summary>
    /// Builds the properties of the single section. Orientation follows the page shape: for
    /// example, 800 x 600 px is wider than tall and so becomes Landscape. Top and bottom margins
    /// stay signed, while left and right are cast to uint to match the PageMargin property types.
    /// Header and footer distances are fixed at 708 twips.
    /// </summary>
    private static SectionProperties SectionProperties(Size pageSize, Thickness padding)
    {
        var landscape = pageSize.Width > pageSize.Height;

        return new SectionProperties(
            new PageSize
            {
                Width = (uint)DocumentDefaults.PxToTwips(pageSize.Width),
                Height = (uint)DocumentDefaults.PxToTwips(pageSize.Height),
                Orient = landscape ? PageOrientationValues.Landscape : PageOrientationValues.Portrait,
            },
            new PageMargin
            {
                Top = MarginTwips(padding.Top),
                Bottom = MarginTwips(padding.Bottom),
                Left = (uint)MarginTwips(padding.Left),
                Right = (uint)MarginTwips(padding.Right),
                Header = 708U,
                Footer = 708U,
                Gutter = 0U,
            });
    }

    /// <summary>
    /// Header text becomes one centered gray paragraph per line. The footer holds its text lines
    /// and then, when page numbers are on, a "Sayfa PAGE / NUMPAGES" paragraph. Each part is
    /// created only when it has content, and the section references it by relationship id.
    /// </summary>
    private static void AddHeaderFooter(MainDocumentPart main, FlowDocument document, SectionProperties section)
    {
        var headerText = DocumentDefaults.GetHeaderText(document).Trim();
        var footerText = DocumentDefaults.GetFooterText(document).Trim();
        var pageNumbers = DocumentDefaults.GetPageNumbers(document);
        // Captured before any insertion. Both references are inserted in front of this original
        // first child (the page size), so the header reference ends up ahead of the footer
        // reference and both come before the page settings, as the schema orders them.
        var first = section.FirstChild;

        if (headerText.Length > 0)
        {
            var headerPart = main.AddNewPart<HeaderPart>();
            // Trim removes blank lines at the start and end only; a blank line inside the text
            // still produces an empty paragraph.
            headerPart.Header = new Header(headerText.Split('\n').Select(line => (OpenXmlElement)HeaderFooterParagraph(Plain(line))));
            section.InsertBefore(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = main.GetIdOfPart(headerPart),
            }, first);
        }

        if (footerText.Length > 0 || pageNumbers)
        {
            var footerPart = main.AddNewPart<FooterPart>();
            var footer = new Footer();

            // An empty footer text is not split, because splitting it would yield one empty line
            // and an extra blank paragraph above the page numbers.
            var lines = footerText.Length > 0 ? footerText.Split('\n') : Array.Empty<string>();
            foreach (var line in lines)
            {
                footer.Append(HeaderFooterParagraph(Plain(line)));
            }

            if (pageNumbers)
            {
                // Once Word computes the PAGE and NUMPAGES fields, this paragraph reads, for
                // example, "Sayfa 3 / 12".
                var runs = new List<OpenXmlElement> { Plain("Sayfa ") };
                runs.AddRange(Field("PAGE"));
                runs.Add(Plain(" / "));
                runs.AddRange(Field("NUMPAGES"));
                footer.Append(HeaderFooterParagraph(runs.ToArray()));
            }

            footerPart.Footer = footer;
            section.InsertBefore(new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = main.GetIdOfPart(footerPart),
            }, first);
        }
    }

    /// <summary>
    /// Writes the styles part: document defaults (Calibri, 11pt as 22 half-points, Turkish
    /// language, 8pt spacing after, single line spacing), the default Normal style, and one
    /// paragraph style for each entry in DocumentDefaults.ParagraphStyles. Each entry's style is
    /// based on Normal and followed by Normal. Its StyleId is the entry's Id, which WriteParagraph
    /// writes back as ParagraphStyleId.
    /// </summary>
    private static void AddStyles(MainDocumentPart main)
    {
        var styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", ComplexScript = "Calibri", EastAsia = "Calibri" },
                        new FontSize { Val = HalfPoints(11) },
                        new FontSizeComplexScript { Val = HalfPoints(11) },
                        new Languages { Val = "tr-TR" })),
                new ParagraphPropertiesDefault(
                    new ParagraphPropertiesBaseStyle(
                        new SpacingBetweenLines { After = Twips(8), Line = "240", LineRule = LineSpacingRuleValues.Auto }))),
            new Style(
                new StyleName { Val = "Normal" },
                new PrimaryStyle())
            {
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true,
            });

        // Normal is skipped here because it is already defined above with Default set.
        foreach (var info in DocumentDefaults.ParagraphStyles.Where(s => s.Id != "Normal"))
        {
            var wordName = DocumentDefaults.WordName(info);
            var isHeading = info.Id.StartsWith("Heading");

            // Run properties are appended in the order the schema lists them: fonts, bold, italic,
            // color, then size.
            var runProperties = new StyleRunProperties();
            if (info.FontName is { } font)
            {
                runProperties.Append(new RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font });
            }
            if (info.Bold)
            {
                runProperties.Append(new Bold());
            }
            if (info.Italic)
            {
                runProperties.Append(new Italic());
            }
            if (info.Color is { } color)
            {
                // Style colors carry a leading '#', which is removed here; for example, "#1F3864"
                // is written as "1F3864".
                runProperties.Append(new Color { Val = color.TrimStart('#') });
            }

            runProperties.Append(
                new FontSize { Val = HalfPoints(info.SizePt) },
                new FontSizeComplexScript { Val = HalfPoints(info.SizePt) });

            var margin = DocumentDefaults.StyleMargin(info);
            var paragraphProperties = new StyleParagraphProperties();
            // KeepNext keeps headings and the title on the same page as the paragraph that follows
            // them.
            if (isHeading || info.Id == "Title")
            {
                paragraphProperties.Append(new KeepNext());
            }
            // The style margins become spacing before and after. WriteParagraph later compares
            // each paragraph's own margins against these same StyleMargin values.
            paragraphProperties.Append(new SpacingBetweenLines
            {
                Before = DocumentDefaults.PxToTwips(margin.Top).ToString(),
                After = DocumentDefaults.PxToTwips(margin.Bottom).ToString(),
            });
            // The style indent applies to both sides. WriteParagraph compares paragraph margins
            // against this IndentPx to decide whether to override it.
            if (info.IndentPx > 0)
            {
                paragraphProperties.Append(new Indentation
                {
                    Left = DocumentDefaults.PxToTwips(info.IndentPx).ToString(),
                    Right = DocumentDefaults.PxToTwips(info.IndentPx).ToString(),
                });
            }
            if (info.Centered)
            {
                paragraphProperties.Append(new Justification { Val = JustificationValues.Center });
            }
            if (isHeading)
            {
                // The outline level is the Id's last character minus one; for example, "Heading1"
                // gives level 0 and "Heading3" gives level 2.
                paragraphProperties.Append(new OutlineLevel { Val = int.Parse(info.Id[^1..]) - 1 });
            }

            styles.Append(
                new Style(
                    new StyleName { Val = wordName },
                    new BasedOn { Val = "Normal" },
                    new NextParagraphStyle { Val = "Normal" },
                    new PrimaryStyle(),
                    paragraphProperties,
                    runProperties)
                {
                    Type = StyleValues.Paragraph,
                    StyleId = info.Id,
                });
        }

        main.AddNewPart<StyleDefinitionsPart>().Styles = styles;
    }

    /// <summary>
    /// Adds the settings part with a 708-twip default tab stop, no compression of character
    /// spacing, and compatibility mode 15.
    /// </summary>
    private static void AddSettings(MainDocumentPart main)
    {
        var settingsPart = main.AddNewPart<DocumentSettingsPart>();
        settingsPart.Settings = new Settings(
            new DefaultTabStop { Val = 708 },
            new CharacterSpacingControl { Val = CharacterSpacingValues.DoNotCompress },
            new Compatibility(new CompatibilitySetting
            {
                Name = CompatSettingNameValues.CompatibilityMode,
                Uri = "http://schemas.microsoft.com/office/word",
                Val = "15",
            }));
    }

    /// <summary>
    /// Converts points to the half-point strings used for font sizes; for example, 10.5pt gives
    /// "21" and 11pt gives "22".
    /// </summary>
    private static string HalfPoints(double pt) => ((int)Math.Round(pt * 2)).ToString();

    /// <summary>
    /// Converts points to twips (twentieths of a point); for example, 8pt gives "160".
    /// </summary>
    private static string Twips(double pt) => ((int)Math.Round(pt * 20)).ToString();

    /// <summary>
    /// Converts a margin in pixels to twips, using 94.5 px when the margin is NaN.
    /// </summary>
    internal static int MarginTwips(double px) => DocumentDefaults.PxToTwips(double.IsNaN(px) ? 94.5 : px);

    /// <summary>
    /// Header and footer paragraphs are centered with no spacing after, so stacked lines sit close
    /// together.
    /// </summary>
    internal static Paragraph HeaderFooterParagraph(params OpenXmlElement[] runs)
    {
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { After = "0" },
                new Justification { Val = JustificationValues.Center }));
        paragraph.Append(runs);
        return paragraph;
    }

    /// <summary>
    /// Header and footer text is gray at size 18 half-points (9pt). Preserve keeps leading and
    /// trailing spaces, such as the one in "Sayfa ".
    /// </summary>
    internal static Run Plain(string text) =>
        new Run(
            new RunProperties(
                new Color { Val = "7F7F7F" },
                new FontSize { Val = "18" }),
            new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    /// <summary>
    /// Builds a complex field as five runs: the begin marker, the instruction (for example " PAGE
    /// "), the separate marker, the displayed result in Plain formatting, and the end marker. All
    /// five must stay in this order inside one paragraph.
    /// </summary>
    internal static IEnumerable<OpenXmlElement> Field(string code) =>
        new OpenXmlElement[]
        {
            new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
            new Run(new FieldCode($" {code} ") { Space = SpaceProcessingModeValues.Preserve }),
            new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
            Plain("1"),
            new Run(new FieldChar { FieldCharType = FieldCharValues.End }),
        };

    /// <summary>
    /// Walks WPF blocks and inlines into OpenXML elements. One instance serves a whole document,
    /// because it accumulates the numbering definitions for every list it meets and numbers the
    /// images in sequence. SaveNumbering must be called once, after all blocks are written.
    /// </summary>
    private sealed class Writer
    {
        private readonly MainDocumentPart _main;
        private readonly FlowDocument _document;
        /// <summary>
        /// These two lists run in parallel: the abstract definition and the numbering instance at
        /// the same index share one id, which is the list count plus one.
        /// </summary>
        private readonly List<AbstractNum> _abstractNums = new();
        private readonly List<NumberingInstance> _nums = new();
        /// <summary>
        /// Next id for a picture's DocProperties. It is incremented for each image so ids stay
        /// unique within the document.
        /// </summary>
        private uint _imageId = 1;

        public Writer(MainDocumentPart main, FlowDocument document)
        {
            _main = main;
            _document = document;
        }

        /// <summary>
        /// The width available between the page margins. It caps image widths and is shared out
        /// among flexible table columns.
        /// </summary>
        private double ContentWidthPx => DocumentDefaults.ContentWidth(_document);

        /// <summary>
        /// Unset lengths such as TextIndent or margin sides arrive as NaN; this substitutes the
        /// fallback for them.
        /// </summary>
        private static double Val(double value, double fallback) => double.IsNaN(value) ? fallback : value;

        /// <summary>
        /// Blocks other than paragraphs, lists, tables, image containers and sections are skipped,
        /// as is a BlockUIContainer holding anything but an Image.
        /// </summary>
        public void WriteBlocks(IEnumerable<Block> blocks, OpenXmlElement container)
        {
            foreach (var block in blocks)
            {
                switch (block)
                {
                    case Wpf.Paragraph paragraph:
                        container.Append(WriteParagraph(paragraph, null));
                        break;
                    case Wpf.List list:
                        WriteList(list, container, 0);
                        break;
                    case Wpf.Table table:
                        container.Append(WriteTable(table));
                        break;
                    case BlockUIContainer { Child: Image image } uiContainer:
                    {
                        // The paragraph is written even when the image cannot be exported, so a
                        // page break requested on the container is kept.
                        var imageParagraph = new Paragraph(PageBreakProperties(uiContainer));
                        var imageRun = ImageRun(image);
                        if (imageRun != null)
                            imageParagraph.Append(imageRun);
                        container.Append(imageParagraph);
                        break;
                    }
                    // Sections are flattened: their blocks go straight into the same container,
                    // and the section's own formatting is not written.
                    case Wpf.Section section:
                        WriteBlocks(section.Blocks, container);
                        break;
                }
            }
        }

        /// <summary>
        /// A new ParagraphProperties is returned in both cases, so the image paragraph always has a
        /// properties element.
        /// </summary>
        private static ParagraphProperties PageBreakProperties(Block block) =>
            block.BreakPageBefore
                ? new ParagraphProperties(new PageBreakBefore())
                : new ParagraphProperties();

        /// <summary>
        /// Gives each list, nested ones included, its own numbering definition. Only the first
        /// paragraph of a list item is numbered. Later paragraphs in the item get a matching left
        /// indent through listIndentLevel, nested lists recurse one level deeper, and any other
        /// block goes through WriteBlocks without list indentation.
        /// </summary>
        private void WriteList(Wpf.List list, OpenXmlElement container, int level)
        {
            // A nested list also gets a new numbering id, and uses the level index for its depth
            // within that definition, so its counter starts on its own instead of continuing the
            // parent's.
            var numId = NewNumbering(list.MarkerStyle, list.StartIndex);
            var firstParagraph = true;

            foreach (var item in list.ListItems)
            {
                var firstInItem = true;
                foreach (var block in item.Blocks)
                {
                    if (block is Wpf.Paragraph p)
                    {
                        var paragraph = WriteParagraph(p, firstInItem ? (numId, level) : ((int, int)?)null, level);
                        // The list produces no element of its own, so its page break is moved onto
                        // its first paragraph. If the list starts with a nested list or another
                        // block, the break goes to the first direct paragraph found after it.
                        if (firstParagraph && list.BreakPageBefore)
                        {
                            // WriteParagraph always creates a properties element, so this is not
                            // null here.
                            var properties = paragraph.ParagraphProperties;
                            if (properties.PageBreakBefore == null)
                            {
                                // The schema places pageBreakBefore after pStyle, keepNext and
                                // keepLines. It is therefore inserted after the last of those that
                                // is present, or first when none is.
                                var anchor = (OpenXmlElement)properties.KeepLines
                                    ?? (OpenXmlElement)properties.KeepNext
                                    ?? properties.ParagraphStyleId;
                                if (anchor != null)
                                    properties.InsertAfter(new PageBreakBefore(), anchor);
                                else
                                    properties.PrependChild(new PageBreakBefore());
                            }
                        }
                        container.Append(paragraph);
                        firstInItem = false;
                        firstParagraph = false;
                    }
                    else if (block is Wpf.List nested)
                    {
                        WriteList(nested, container, level + 1);
                    }
                    else
                    {
                        WriteBlocks(new[] { block }, container);
                    }
                }
            }
        }

        /// <summary>
        /// Creates an abstract numbering definition and a numbering instance with the same id, and
        /// returns that id. None, Disc, Circle, Square and Box become bullets; LowerRoman,
        /// UpperRoman, LowerLatin and UpperLatin get their matching formats; Decimal and any other
        /// marker get decimal numbers.
        /// </summary>
        private int NewNumbering(TextMarkerStyle marker, int start)
        {
            var id = _nums.Count + 1;
            var bullet = marker is TextMarkerStyle.None or TextMarkerStyle.Disc or TextMarkerStyle.Circle
                or TextMarkerStyle.Square or TextMarkerStyle.Box;

            var format = marker switch
            {
                TextMarkerStyle.LowerRoman => NumberFormatValues.LowerRoman,
                TextMarkerStyle.UpperRoman => NumberFormatValues.UpperRoman,
                TextMarkerStyle.LowerLatin => NumberFormatValues.LowerLetter,
                TextMarkerStyle.UpperLatin => NumberFormatValues.UpperLetter,
                _ => bullet ? NumberFormatValues.Bullet : NumberFormatValues.Decimal,
            };

            // None falls to the default "•", the same as Disc.
            var symbol = marker switch
            {
                TextMarkerStyle.Circle => "o",
                TextMarkerStyle.Square or TextMarkerStyle.Box => "▪",
                _ => "•",
            };

            var abstractNum = new AbstractNum(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel })
            {
                AbstractNumberId = id,
            };

            // All nine levels are defined the same way. Each numbered level shows its own counter;
            // for example, level 1 uses "%2.", which displays "3." for the third item at that
            // depth.
            for (var level = 0; level < 9; level++)
            {
                // Every level starts at the list's StartIndex, raised to 1 when it is 0 or
                // negative. Level n indents its text to 720*(n+1) twips with a 360-twip hanging
                // marker; for example, level 0 has its text at 720 and its marker at 360.
                abstractNum.Append(
                    new Level(
                        new StartNumberingValue { Val = Math.Max(1, start) },
                        new NumberingFormat { Val = format },
                        new LevelText { Val = bullet ? symbol : $"%{level + 1}." },
                        new LevelJustification { Val = LevelJustificationValues.Left },
                        new PreviousParagraphProperties(
                            new Indentation { Left = (720 * (level + 1)).ToString(), Hanging = "360" }))
                    {
                        LevelIndex = level,
                    });
            }

            _abstractNums.Add(abstractNum);
            _nums.Add(new NumberingInstance(new AbstractNumId { Val = id }) { NumberID = id });
            return id;
        }

        /// <summary>
        /// All abstract definitions are appended before all instances because the numbering part
        /// requires the abstractNum elements to come first.
        /// </summary>
        public void SaveNumbering()
        {
            if (_nums.Count == 0)
                return;

            var numbering = new Numbering();
            numbering.Append(_abstractNums);
            numbering.Append(_nums);
            _main.AddNewPart<NumberingDefinitionsPart>().Numbering = numbering;
        }

        /// <summary>
        /// Builds one paragraph. Properties are appended in schema order (style, keep options, page
        /// break, numbering, borders, shading, spacing, indent, justification), and most are
        /// written only where the paragraph differs from its style. numbering marks a numbered list
        /// paragraph. listIndentLevel is -1 outside lists and the list depth inside one.
        /// </summary>
        private Paragraph WriteParagraph(Wpf.Paragraph p, (int NumId, int Level)? numbering, int listIndentLevel = -1)
        {
            var properties = new ParagraphProperties();
            var style = DocumentDefaults.StyleOf(p);

            if (style != null)
                properties.Append(new ParagraphStyleId { Val = style.Id });
            if (p.KeepWithNext)
                properties.Append(new KeepNext());
            if (p.KeepTogether)
                properties.Append(new KeepLines());
            if (p.BreakPageBefore)
                properties.Append(new PageBreakBefore());

            if (numbering is { } number)
            {
                properties.Append(new NumberingProperties(
                    new NumberingLevelReference { Val = number.Level },
                    new NumberingId { Val = number.NumId }));
            }

            if (p.BorderBrush is Media.SolidColorBrush borderBrush)
            {
                var thickness = p.BorderThickness;
                if (thickness.Left + thickness.Top + thickness.Right + thickness.Bottom > 0)
                {
                    var hex = Hex(borderBrush.Color);

                    // Border sizes are in eighths of a point. One pixel is 0.75pt, so the size is
                    // width*6: 1 px gives 6 and 2 px gives 12. Anything below 4 (half a point) is
                    // raised to 4. A side of zero width yields null and is left out below.
                    OpenXmlElement Border<TB>(double width) where TB : BorderType, new() =>
                        width > 0
                            ? new TB
                            {
                                Val = BorderValues.Single,
                                Size = (uint)Math.Max(4d, Math.Round(width * 6)),
                                Space = 4U,
                                Color = hex,
                            }
                            : null;

                    var borders = new ParagraphBorders();
                    // The sides are listed top, left, bottom, right, the order that
                    // ParagraphBorders expects.
                    foreach (var border in new[]
                             {
                                 Border<TopBorder>(thickness.Top),
                                 Border<LeftBorder>(thickness.Left),
                                 Border<BottomBorder>(thickness.Bottom),
                                 Border<RightBorder>(thickness.Right),
                             })
                    {
                        if (border != null)
                            borders.Append(border);
                    }
                    properties.Append(borders);
                }
            }

            // Fully transparent backgrounds are skipped. For any other background the alpha is
            // dropped and the color is written as solid shading.
            if (p.Background is Media.SolidColorBrush background && background.Color.A > 0)
            {
                properties.Append(new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = Hex(background.Color),
                });
            }

            var lineSpacing = DocumentDefaults.GetLineSpacing(p);
            // Line spacing is written in 240ths of a line with the Auto rule; for example, 1.5
            // gives "360". Values within 0.01 of single spacing are not written.
            var line = Math.Abs(lineSpacing - 1) > 0.01 ? ((int)Math.Round(lineSpacing * 240)).ToString() : null;

            Thickness? styleMargin = style != null ? DocumentDefaults.StyleMargin(style) : null;
            var margin = p.Margin;
            var top = Val(margin.Top, 0);
            // Unset margins default to 0 above and 8pt below, the same 8pt spacing after that the
            // document defaults set.
            var bottom = Val(margin.Bottom, DocumentDefaults.PtToPx(8));
            // Spacing is written when there is no style to compare with, or when the top or bottom
            // margin differs from the style's by more than half a pixel. So every paragraph
            // without a style gets explicit spacing.
            var marginDiffers = styleMargin is not { } sm
                || Math.Abs(sm.Top - top) > 0.5
                || Math.Abs(sm.Bottom - bottom) > 0.5;

            if (marginDiffers || line != null)
            {
                var spacing = new SpacingBetweenLines();
                if (marginDiffers)
                {
                    spacing.Before = DocumentDefaults.PxToTwips(top).ToString();
                    spacing.After = DocumentDefaults.PxToTwips(bottom).ToString();
                }
                if (line != null)
                {
                    spacing.Line = line;
                    spacing.LineRule = LineSpacingRuleValues.Auto;
                }
                properties.Append(spacing);
            }

            // Continuation paragraphs inside a list item have no numbering, so they get the same
            // left indent as the numbered text at that level (720 twips at level 0). Numbered
            // paragraphs take their indent from the numbering level. Paragraph margins and
            // TextIndent are ignored for both.
            if (listIndentLevel >= 0 && numbering == null)
            {
                properties.Append(new Indentation { Left = (720 * (listIndentLevel + 1)).ToString() });
            }
            else if (listIndentLevel < 0)
            {
                var left = Val(margin.Left, 0);
                var right = Val(margin.Right, 0);
                var firstLine = Val(p.TextIndent, 0);
                var styleIndent = style?.IndentPx ?? 0;

                // Indentation is written only when a side differs from the style's indent by more
                // than half a pixel, or when a first-line indent is set.
                if (Math.Abs(left - styleIndent) > 0.5 || Math.Abs(right - styleIndent) > 0.5 || Math.Abs(firstLine) > 0.5)
                {
                    var indentation = new Indentation { Left = DocumentDefaults.PxToTwips(left).ToString() };
                    // The right indent is written whenever the style has an indent, even if the
                    // paragraph's right margin is zero, so that the paragraph overrides the
                    // style's right indent.
                    if (Math.Abs(right) > 0.5 || styleIndent > 0)
                        indentation.Right = DocumentDefaults.PxToTwips(right).ToString();
                    if (firstLine > 0)
                        indentation.FirstLine = DocumentDefaults.PxToTwips(firstLine).ToString();
                    // A negative TextIndent becomes a hanging indent of the same size.
                    if (firstLine < 0)
                        indentation.Hanging = DocumentDefaults.PxToTwips(-firstLine).ToString();
                    properties.Append(indentation);
                }
            }

            // Left alignment falls to the default case. There Left is written only when the style
            // is centered, to undo its centering; otherwise no justification is written and the
            // style's own alignment applies.
            JustificationValues? justification = p.TextAlignment switch
            {
                TextAlignment.Right => JustificationValues.Right,
                TextAlignment.Center => JustificationValues.Center,
                TextAlignment.Justify => JustificationValues.Both,
                _ => style is { Centered: true } ? JustificationValues.Left : (JustificationValues?)null,
            };
            if (justification is { } value)
                properties.Append(new Justification { Val = value });

            var paragraph = new Paragraph(properties);
            // The style's font, size, color and bold state are passed down to the runs, which
            // write only what differs from them.
            WriteInlines(p.Inlines, paragraph, BaseFormat(style));
            return paragraph;
        }

        /// <summary>
        /// Returns the formatting a run inherits from the paragraph style. Without a style it
        /// returns Calibri, 11pt, black, not bold, matching the document defaults set in AddStyles.
        /// </summary>
        private static (string Font, double SizePt, Media.Color Color, bool Bold) BaseFormat(ParagraphStyleInfo style)
        {
            if (style != null)
            {
                return (
                    style.FontName ?? "Calibri",
                    style.SizePt,
                    style.Color != null ? (Media.Color)Media.ColorConverter.ConvertFromString(style.Color) : Media.Colors.Black,
                    style.Bold);
            }
            return ("Calibri", 11, Media.Colors.Black, false);
        }

        /// <summary>
        /// Hyperlinks without an absolute URI fail the first case; since Hyperlink is a Span, they
        /// fall to the Span case and their text is written without a link. Empty runs, and inline
        /// containers holding anything but an Image, write nothing.
        /// </summary>
        private void WriteInlines(InlineCollection inlines, OpenXmlElement paragraph, (string Font, double SizePt, Media.Color Color, bool Bold) baseFormat)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    // Each link adds its own external relationship to the main part, and its inner
                    // inlines become runs inside the Hyperlink element.
                    case Wpf.Hyperlink { NavigateUri: { IsAbsoluteUri: true } uri } link:
                    {
                        var relationship = _main.AddHyperlinkRelationship(uri, true);
                        var hyperlink = new Hyperlink { Id = relationship.Id, History = true };
                        WriteInlines(link.Inlines, hyperlink, baseFormat);
                        paragraph.Append(hyperlink);
                        break;
                    }
                    case Wpf.Run run when run.Text.Length > 0:
                        paragraph.Append(TextRun(run, baseFormat));
                        break;
                    // A LineBreak becomes a break run inside the same paragraph, not a new
                    // paragraph.
                    case LineBreak:
                        paragraph.Append(new Run(new Break()));
                        break;
                    case InlineUIContainer { Child: Image image }:
                    {
                        var imageRun = ImageRun(image);
                        if (imageRun != null)
                            paragraph.Append(imageRun);
                        break;
                    }
                    case Span span:
                        WriteInlines(span.Inlines, paragraph, baseFormat);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds one run, writing only the properties that differ from baseFormat or are set on
        /// the run or its enclosing inlines. Elements are appended in schema order: fonts, bold,
        /// italic, strike, color, size, underline, shading, vertical alignment.
        /// </summary>
        private static Run TextRun(Wpf.Run run, (string Font, double SizePt, Media.Color Color, bool Bold) baseFormat)
        {
            var properties = new RunProperties();

            // Only the first family in a fallback list is used; for example, "Segoe UI, Arial"
            // gives "Segoe UI". If it equals the style font (ignoring case), no font is written.
            var font = run.FontFamily.Source.Split(',')[0].Trim();
            if (!string.Equals(font, baseFormat.Font, StringComparison.OrdinalIgnoreCase))
                properties.Append(new RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font, EastAsia = font });

            // Weights of SemiBold (600) and above count as bold. Val is written even when it is
            // false, so a regular run inside a bold style turns the bold off.
            var bold = run.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
            if (bold != baseFormat.Bold)
                properties.Append(new Bold { Val = bold });

            if (run.FontStyle == FontStyles.Italic || run.FontStyle == FontStyles.Oblique)
                properties.Append(new Italic());

            // Decorations are gathered from the run and from every enclosing inline, so an
            // underline or strikethrough set on a surrounding Span also applies to the run.
            var decorations = EffectiveDecorations(run);
            if (decorations.Any(d => d.Location == TextDecorationLocation.Strikethrough))
                properties.Append(new Strike());

            if (run.Foreground is Media.SolidColorBrush foreground && foreground.Color != baseFormat.Color)
                properties.Append(new Color { Val = Hex(foreground.Color) });

            // The size is converted from pixels to points and rounded to the nearest half point;
            // for example, 10.3pt becomes 10.5pt, which is 21 half-points.
            var sizePt = Math.Round(DocumentDefaults.PxToPt(run.FontSize) * 2) / 2;
            var baseline = EffectiveBaseline(run);
            var script = baseline is BaselineAlignment.Subscript or BaselineAlignment.Superscript;
            // Subscript and superscript runs never get an explicit size; only the vertical
            // alignment further down is written for them.
            if (!script && Math.Abs(sizePt - baseFormat.SizePt) > 0.01)
            {
                properties.Append(
                    new FontSize { Val = HalfPoints(sizePt) },
                    new FontSizeComplexScript { Val = HalfPoints(sizePt) });
            }

            if (decorations.Any(d => d.Location == TextDecorationLocation.Underline))
                properties.Append(new Underline { Val = UnderlineValues.Single });

            // The background comes from the nearest inline with a solid brush, checking the run
            // first and then its parents. If that brush is transparent, no shading is written.
            if (EffectiveBackground(run) is { } background)
            {
                properties.Append(new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = Hex(background),
                });
            }

            if (script)
            {
                properties.Append(new VerticalTextAlignment
                {
                    Val = baseline == BaselineAlignment.Superscript
                        ? VerticalPositionValues.Superscript
                        : VerticalPositionValues.Subscript,
                });
            }

            var result = new Run();
            if (properties.HasChildren)
                result.Append(properties);

            // Carriage returns are dropped, and tabs become TabChar elements between text pieces;
            // for example, "a\tb" gives Text "a", a tab, then Text "b". Empty pieces write no Text
            // element.
            var parts = run.Text.Replace("\r", "").Split('\t');
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    result.Append(new TabChar());
                if (parts[i].Length > 0)
                    result.Append(new Text(parts[i]) { Space = SpaceProcessingModeValues.Preserve });
            }
            return result;
        }

        /// <summary>
        /// Yields the inline itself, then each parent for as long as the parent is still an Inline,
        /// stopping at the containing block such as the Paragraph.
        /// </summary>
        private static IEnumerable<Inline> SelfAndAncestors(Inline inline)
        {
            DependencyObject current = inline;
            while (current is Inline element)
            {
                yield return element;
                current = element.Parent;
            }
        }

        private static TextDecorationCollection EffectiveDecorations(Wpf.Run run)
        {
            var result = new TextDecorationCollection();
            foreach (var inline in SelfAndAncestors(run))
            {
                if (inline.TextDecorations is { } decorations)
                {
                    foreach (var decoration in decorations)
                        result.Add(decoration);
                }
            }
            return result;
        }

        private static Media.Color? EffectiveBackground(Wpf.Run run)
        {
            var brush = SelfAndAncestors(run)
                .Select(i => i.Background)
                .OfType<Media.SolidColorBrush>()
                .FirstOrDefault();
            if (brush == null || brush.Color.A <= 0)
                return null;
            return brush.Color;
        }

        /// <summary>
        /// Returns the first non-default baseline, looking from the run outward. A Span set to
        /// Superscript therefore makes its runs superscript unless a closer inline sets another
        /// value.
        /// </summary>
        private static BaselineAlignment EffectiveBaseline(Wpf.Run run) =>
            SelfAndAncestors(run)
                .Select(i => i.BaselineAlignment)
                .FirstOrDefault(b => b != BaselineAlignment.Baseline, BaselineAlignment.Baseline);

        /// <summary>
        /// Formats the color as six uppercase hex digits for RGB and drops alpha; for example,
        /// opaque pure red gives "FF0000".
        /// </summary>
        private static string Hex(Media.Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary>
        /// Embeds the image as a new image part and returns a run holding an inline drawing, or
        /// returns null when the source is not a BitmapSource. Each call adds a new part, so the
        /// same picture written twice is stored twice.
        /// </summary>
        private Run ImageRun(Image image)
        {
            if (image.Source is not BitmapSource source)
                return null;

            byte[] bytes;
            PartTypeInfo partType;
            // Bytes stored in an EmbeddedImage tag are written unchanged when their content type
            // maps to a part type. Otherwise the bitmap is encoded as PNG.
            if (image.Tag is EmbeddedImage embedded && PartType(embedded.ContentType) is { } type)
            {
                bytes = embedded.Bytes;
                partType = type;
            }
            else
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                bytes = stream.ToArray();
                partType = ImagePartType.Png;
                // An untagged image gets the PNG bytes stored on its Tag, so later exports of the
                // same image reuse them instead of encoding again. A tag of any other kind is left
                // as it is.
                if (image.Tag == null)
                    image.Tag = new EmbeddedImage(bytes, "image/png");
            }

            var imagePart = _main.AddImagePart(partType, null);
            using (var data = new MemoryStream(bytes))
                imagePart.FeedData(data);

            // An explicit Width or Height takes priority over the bitmap's own size. The result is
            // scaled down to the content width with its aspect ratio kept; for example, 1200 x 800
            // in a 600-wide area becomes 600 x 400. Height is scaled first because it needs the
            // original width.
            var width = !double.IsNaN(image.Width) ? image.Width : source.Width;
            var height = !double.IsNaN(image.Height) ? image.Height : source.Height;
            if (width > ContentWidthPx)
            {
                height *= ContentWidthPx / width;
                width = ContentWidthPx;
            }

            // _imageId++ gives this drawing the current id and advances the counter for the next
            // image.
            return new Run(InlineDrawing(
                _main.GetIdOfPart(imagePart),
                DocumentDefaults.PxToEmu(width),
                DocumentDefaults.PxToEmu(height),
                _imageId++));
        }

        /// <summary>
        /// Unlisted content types return null, which sends the image down the PNG encoding path.
        /// </summary>
        private static PartTypeInfo? PartType(string contentType) => contentType switch
        {
            "image/png" => ImagePartType.Png,
            "image/jpeg" or "image/jpg" => ImagePartType.Jpeg,
            "image/gif" => ImagePartType.Gif,
            "image/bmp" => ImagePartType.Bmp,
            "image/tiff" => ImagePartType.Tiff,
            _ => (PartTypeInfo?)null,
        };

        /// <summary>
        /// Builds an inline picture: the same size in EMUs appears in both Extent and Transform2D,
        /// the Blip embeds the image part by its relationship id, and the aspect ratio is locked.
        /// </summary>
        private static Drawing InlineDrawing(string relationshipId, long cx, long cy, uint id) =>
            new Drawing(
                new DW.Inline(
                    new DW.Extent { Cx = cx, Cy = cy },
                    new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                    new DW.DocProperties { Id = id, Name = $"Resim {id}" },
                    new DW.NonVisualGraphicFrameDrawingProperties(new D.GraphicFrameLocks { NoChangeAspect = true }),
                    new D.Graphic(
                        new D.GraphicData(
                            new PIC.Picture(
                                new PIC.NonVisualPictureProperties(
                                    new PIC.NonVisualDrawingProperties { Id = 0U, Name = $"resim{id}" },
                                    new PIC.NonVisualPictureDrawingProperties()),
                                new PIC.BlipFill(
                                    new D.Blip { Embed = relationshipId },
                                    new D.Stretch(new D.FillRectangle())),
                                new PIC.ShapeProperties(
                                    new D.Transform2D(
                                        new D.Offset { X = 0L, Y = 0L },
                                        new D.Extents { Cx = cx, Cy = cy }),
                                    new D.PresetGeometry(new D.AdjustValueList()) { Preset = D.ShapeTypeValues.Rectangle })))
                        {
                            // GraphicData must name the picture namespace for the PIC.Picture
                            // content to be recognized.
                            Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture",
                        }))
                {
                    DistanceFromTop = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft = 0U,
                    DistanceFromRight = 0U,
                });

        /// <summary>
        /// Builds a fixed-layout table whose grid fills the content width. Columns with an absolute
        /// width keep it, the rest share the remaining width equally, and row spans are tracked by
        /// column so that later rows get continuation cells.
        /// </summary>
        private Table WriteTable(Wpf.Table table)
        {
            // Rows from every row group are written in order as ordinary rows.
            var rows = table.RowGroups.SelectMany(g => g.Rows).ToList();
            // The grid has as many columns as the declared columns or the widest row (counting
            // column spans), whichever is more; a table with no rows counts as one column.
            var columnCount = Math.Max(
                table.Columns.Count,
                rows.Select(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(1).Max());

            var fixedWidths = Enumerable.Range(0, columnCount)
                .Select(i => i < table.Columns.Count && table.Columns[i].Width.IsAbsolute
                    ? table.Columns[i].Width.Value
                    : (double?)null)
                .ToList();
            // For example, with 600 px of content, one 200 px absolute column and two columns
            // without absolute width: remaining is 400 and each flexible column gets 200. When the
            // fixed widths exceed the content width, remaining is 0 and flexible columns get zero
            // width.
            var remaining = Math.Max(0d, ContentWidthPx - fixedWidths.Sum(w => w ?? 0));
            var flexible = fixedWidths.Count(w => w == null);
            var widths = fixedWidths
                .Select(w => DocumentDefaults.PxToTwips(w ?? (flexible > 0 ? remaining / flexible : 0)))
                .ToList();

            var cells = rows.SelectMany(r => r.Cells).ToList();
            // The first cell with a left, top or bottom border decides whether the table gets
            // borders, and supplies their color (black if its brush is not solid).
            var borderedCell = cells.FirstOrDefault(c =>
                c.BorderThickness.Left > 0 || c.BorderThickness.Top > 0 || c.BorderThickness.Bottom > 0);

            var properties = new TableProperties(
                new TableWidth { Type = TableWidthUnitValues.Dxa, Width = widths.Sum().ToString() },
                new TableLayout { Type = TableLayoutValues.Fixed });

            if (borderedCell != null)
            {
                // Vertical lines are drawn only when some cell has a left border; horizontal lines
                // are always drawn once any border exists.
                var vertical = cells.Any(c => c.BorderThickness.Left > 0);
                var color = borderedCell.BorderBrush is Media.SolidColorBrush brush ? Hex(brush.Color) : "000000";

                // Sides that are off are written as Nil, so no border shows on them.
                T Border<T>(bool on) where T : BorderType, new() =>
                    on
                        ? new T { Val = BorderValues.Single, Size = 4U, Color = color }
                        : new T { Val = BorderValues.Nil };

                // TableBorders is placed right after TableWidth because the schema puts it between
                // tblW and tblLayout.
                properties.InsertAfter(
                    new TableBorders(
                        Border<TopBorder>(true),
                        Border<LeftBorder>(vertical),
                        Border<BottomBorder>(true),
                        Border<RightBorder>(vertical),
                        Border<InsideHorizontalBorder>(true),
                        Border<InsideVerticalBorder>(vertical)),
                    properties.GetFirstChild<TableWidth>());
            }

            var result = new Table(
                properties,
                new TableGrid(widths.Select(w => new GridColumn { Width = w.ToString() })));

            // Maps a starting column to the number of rows still to continue below a row-spanning
            // cell, and to how many columns that cell covers.
            var spans = new Dictionary<int, (int Rows, int Columns)>();
            foreach (var row in rows)
            {
                var tableRow = new TableRow();
                var pending = new Queue<Wpf.TableCell>(row.Cells);
                var column = 0;

                // The loop keeps running after the row's own cells are used up, as long as any
                // span starts at or to the right of the current column, so merged columns at the
                // end of a row still get continuation cells.
                while (pending.Count > 0 || spans.Keys.Any(k => k >= column))
                {
                    // For example, a cell at column 0 with RowSpan 3 stores (2, 1). The next row
                    // writes a continuation cell and stores (1, 1); the row after writes another
                    // and removes the entry.
                    if (spans.TryGetValue(column, out var span))
                    {
                        // Continuation cells are empty and take the spanned width; VerticalMerge
                        // Continue joins them to the cell above.
                        tableRow.Append(new TableCell(
                            CellProperties(widths, column, span.Columns, MergedCellValues.Continue, null),
                            new Paragraph()));
                        if (span.Rows <= 1)
                            spans.Remove(column);
                        else
                            spans[column] = (span.Rows - 1, span.Columns);
                        column += span.Columns;
                    }
                    else if (pending.Count == 0)
                    {
                        // No cells are left in this row but a span starts further right, so step
                        // across until reaching it.
                        column++;
                    }
                    else
                    {
                        var cell = pending.Dequeue();
                        var columnSpan = Math.Max(1, cell.ColumnSpan);
                        var tableCell = new TableCell(CellProperties(
                            widths,
                            column,
                            columnSpan,
                            cell.RowSpan > 1 ? MergedCellValues.Restart : (MergedCellValues?)null,
                            cell.Background is Media.SolidColorBrush fill ? Hex(fill.Color) : null));

                        // Cell blocks are written by the same Writer, so lists, images and nested
                        // tables work inside cells and share the document's numbering and image
                        // ids.
                        WriteBlocks(cell.Blocks, tableCell);
                        // A table cell has to end with a paragraph, so one is added when the cell
                        // was empty or ended with a nested table.
                        if (tableCell.LastChild is not Paragraph)
                            tableCell.Append(new Paragraph());
                        tableRow.Append(tableCell);

                        // A cell that spans rows starts a vertical merge and records its remaining
                        // rows under its starting column.
                        if (cell.RowSpan > 1)
                            spans[column] = (cell.RowSpan - 1, columnSpan);
                        column += columnSpan;
                    }
                }

                result.Append(tableRow);
            }

            return result;
        }

        /// <summary>
        /// Cell width is the sum of the grid columns the cell covers. For example, starting at
        /// column 1 with a span of 2 over widths [3000, 2000, 1000] gives 3000; Skip and Take stop
        /// at the last column. GridSpan, VerticalMerge and Shading follow in schema order.
        /// </summary>
        private static TableCellProperties CellProperties(List<int> widths, int column, int span, MergedCellValues? merge, string fill)
        {
            var properties = new TableCellProperties(new TableCellWidth
            {
                Type = TableWidthUnitValues.Dxa,
                Width = widths.Skip(column).Take(span).Sum().ToString(),
            });
            if (span > 1)
                properties.Append(new GridSpan { Val = span });
            if (merge is { } value)
                properties.Append(new VerticalMerge { Val = value });
            if (fill != null)
            {
                properties.Append(new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = fill,
                });
            }
            return properties;
        }
    }
}
