/*
 * Builds a WPF FlowDocument from a Word package. Read opens the file read-only and hands the
 * package to a one-shot Reader, which indexes the styles and then fills one document in a fixed
 * order: base font, page layout and header/footer from the last section, then the body blocks.
 * Block reading goes from paragraph and table down to inlines, runs and run formatting. Each
 * formatting value is taken from the first of several property sources, nearest first. A few
 * fields carry state across paragraphs, such as list counts, a pending page break, paragraphs with
 * default spacing and import notes.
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

using Break = DocumentFormat.OpenXml.Wordprocessing.Break;
using Bold = DocumentFormat.OpenXml.Wordprocessing.Bold;
using Italic = DocumentFormat.OpenXml.Wordprocessing.Italic;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using Hyperlink = DocumentFormat.OpenXml.Wordprocessing.Hyperlink;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using Underline = DocumentFormat.OpenXml.Wordprocessing.Underline;
using ListItem = System.Windows.Documents.ListItem;
using TextAlignment = System.Windows.TextAlignment;
using Image = System.Windows.Controls.Image;
using Media = System.Windows.Media;
using Wpf = System.Windows.Documents;

using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using D = DocumentFormat.OpenXml.Drawing;

namespace Zenmetix.App.Documents;

/// <summary>
/// Bir Word (DOCX/DOCM) belgesini FlowDocument olarak okur; DocxWriter'ın tersidir. Sayfa boyutu,
/// kenar boşlukları, üst ve alt bilgi, sayfa numarası, paragraf stilleri, listeler, tablolar,
/// resimler, köprüler ve yazı biçimi aktarılır. Aktarılamayan içerik (dipnot, metin kutusu,
/// şekil, denklem…) belgenin içe aktarma notlarına yazılır.
/// </summary>
public static class DocxReader
{
    /// <summary>
    /// Throws from FileStream when the file is missing or locked for reading, and from the Open XML
    /// SDK when the file is not a valid package.
    /// </summary>
    public static FlowDocument Read(string path)
    {
        // The file is read shared, so a document that is open in Word can still be opened here.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Passing false opens the package read-only. The stream and package are disposed when Read
        // returns, so anything kept in the result must already be copied out of the package;
        // ReadImage does this for picture bytes.
        using var package = WordprocessingDocument.Open(stream, false);
        // A new Reader is made on each call, so its per-document fields never carry over from one
        // file to the next.
        return new Reader(package).Read();
    }

    /// <summary>
    /// Holds the state for reading one package. It is meant to be constructed and read once,
    /// because Read appends to the same document and lists every time it is called.
    /// </summary>
    private sealed class Reader
    {
        /// <summary>
        /// The main document part; styles, numbering, images, hyperlink relationships and headers
        /// are all looked up through it.
        /// </summary>
        private readonly MainDocumentPart _main;
        /// <summary>
        /// The single output object. Every Read* method writes into it or into blocks that end up
        /// inside it.
        /// </summary>
        private readonly FlowDocument _document = DocumentDefaults.CreateDocument();
        /// <summary>
        /// Style definitions by id; TryAdd keeps the first definition when an id appears twice.
        /// </summary>
        private readonly Dictionary<string, Style> _styles = new();
        /// <summary>
        /// The id of the paragraph style marked as default. Paragraphs that name no style fall back
        /// to it; it is null when the file marks none.
        /// </summary>
        private readonly string? _defaultParagraphStyle;
        /// <summary>
        /// Distinct import messages in the order first met; Read joins them with newlines at the
        /// end.
        /// </summary>
        private readonly List<string> _notes = new();
        /// <summary>Line spacing needs the inherited font, so it is set once the tree is built.</summary>
        private readonly List<(Wpf.Paragraph Paragraph, double Multiple)> _lineSpacing = new();
        /// <summary>Items already numbered per (numId, level), so a list interrupted by a table continues.</summary>
        private readonly Dictionary<(int, int), int> _numbered = new();
        /// <summary>
        /// Set by ReadRun when a page break comes after text in a paragraph. The next paragraph
        /// built by ReadParagraph takes it as BreakPageBefore and clears it. A break in the last
        /// paragraph of the body is therefore lost.
        /// </summary>
        private bool _pageBreakPending;
        /// <summary>Paragraphs whose spacing comes only from the document defaults (see ReadTable).</summary>
        private readonly HashSet<Wpf.Paragraph> _defaultSpacing = new();

        /// <summary>
        /// Throws InvalidDataException when the package has no main document part, so Read can
        /// assume _main is present.
        /// </summary>
        public Reader(WordprocessingDocument package)
        {
            _main = package.MainDocumentPart ?? throw new InvalidDataException("Dosya bir Word belgesi değil.");
            // A package without a styles part yields an empty sequence here, and every later style
            // lookup then finds nothing.
            foreach (var style in _main.StyleDefinitionsPart?.Styles?.Elements<Style>() ?? [])
            {
                if (style.StyleId?.Value is { } id)
                    _styles.TryAdd(id, style);
            }
            // Takes the first paragraph style with default set to true. With none,
            // _defaultParagraphStyle stays null and only the document defaults apply.
            _defaultParagraphStyle = _styles.Values
                .FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && s.Default?.Value == true)?.StyleId?.Value;
        }

        /// <summary>
        /// The order matters. The base font is set first because FormatRun falls back to
        /// _document.FontSize for sub/superscript sizes. Line spacing and notes are applied only
        /// after all blocks exist.
        /// </summary>
        public FlowDocument Read()
        {
            // A package with a main part but no body is rejected as invalid rather than read as
            // empty.
            var body = _main.Document?.Body ?? throw new InvalidDataException("Word belgesinin gövdesi yok.");
            ReadDocumentFont();
            ReadSection(body);
            ReadBlocks(body.ChildElements, _document.Blocks);
            // An empty body still produces one empty paragraph, so the document always has a block
            // to place the caret in.
            if (_document.Blocks.Count == 0)
                _document.Blocks.Add(new Wpf.Paragraph());

            // Each entry holds a multiple of single spacing, for example 1.5 for Word's line value
            // 360.
            foreach (var (paragraph, multiple) in _lineSpacing)
                DocumentDefaults.SetLineSpacing(paragraph, multiple);
            // The notes are stored only when something was skipped, so a fully imported file
            // carries no note text.
            if (_notes.Count > 0)
                DocumentDefaults.SetImportNotes(_document, string.Join("\n", _notes));
            return _document;
        }

        /// <summary>
        /// Many elements report the same message, for example one per equation; the Contains check
        /// keeps each text once.
        /// </summary>
        private void Note(string text)
        {
            if (!_notes.Contains(text))
                _notes.Add(text);
        }

        // ------------------------------------------------------------ belge ve bölüm

        /// <summary>The document's base font comes from the defaults and the Normal style.</summary>
        private void ReadDocumentFont()
        {
            // There is no run and no character style here, so the levels are the default paragraph
            // style's chain followed by the document defaults.
            var levels = RunLevels(null, null, _defaultParagraphStyle);
            // The font name is the Ascii face, or the HighAnsi face when Ascii is absent, from the
            // first level that names one. An empty name is ignored.
            if (First(levels, e => e.GetFirstChild<RunFonts>() is { } f ? f.Ascii?.Value ?? f.HighAnsi?.Value : null) is { Length: > 0 } font)
                _document.FontFamily = new Media.FontFamily(font);
            // Word sizes are in half-points. For example, "22" gives 11 pt, which PtToPx turns
            // into the document's font size. A value of zero or one that does not parse leaves the
            // default.
            if (First(levels, e => e.GetFirstChild<FontSize>()?.Val?.Value) is { } size && double.TryParse(size, out var half) && half > 0)
                _document.FontSize = DocumentDefaults.PtToPx(half / 2);
        }

        /// <summary>The body's last section gives the page size, the margins and the header and footer.</summary>
        private void ReadSection(Body body)
        {
            // All section properties in document order, including those inside paragraphs; the
            // last one is taken as the body's layout.
            var sections = body.Descendants<SectionProperties>().ToList();
            if (sections.Count > 1)
                Note("Belgede birden çok bölüm var; sayfa düzeni ve üst/alt bilgi yalnızca son bölümden alındı.");
            if (sections.LastOrDefault() is not { } section)
                return;

            // Page sizes are twips. Dividing by 15 converts them to WPF's 96-per-inch units, since
            // 1440 twips make an inch. For example, 11906 by 16838 gives about 793.7 by 1122.5.
            if (section.GetFirstChild<PageSize>() is { Width: { } w, Height: { } h } size)
            {
                // The comparison below reads as (orientation is landscape) == (width < height). A
                // landscape page stored as 12240 by 15840 becomes 1056 by 816. A portrait page
                // stored wider than tall is turned upright.
                double width = w.Value / 15.0, height = h.Value / 15.0;
                // An orientation that disagrees with the shape swaps the sides.
                if (size.Orient?.Value == PageOrientationValues.Landscape == width < height)
                    (width, height) = (height, width);
                DocumentDefaults.SetPageSize(_document, new Size(width, height));
            }
            // Sides the file leaves out keep the document's current margins. Top and bottom may be
            // negative in Word, so their magnitude is used.
            if (section.GetFirstChild<PageMargin>() is { } margin)
            {
                var current = DocumentDefaults.GetPageMargins(_document);
                DocumentDefaults.SetPageMargins(_document, new Thickness(
                    margin.Left?.Value is { } l ? l / 15.0 : current.Left,
                    margin.Top?.Value is { } t ? Math.Abs(t) / 15.0 : current.Top,
                    margin.Right?.Value is { } r ? r / 15.0 : current.Right,
                    margin.Bottom?.Value is { } b ? Math.Abs(b) / 15.0 : current.Bottom));
            }

            // Only one header is imported. PartOf picks it from the (type, relationship id) pairs
            // of the section's references.
            var header = PartOf<HeaderPart>(section.Elements<HeaderReference>().Select(x => (x.Type?.Value, x.Id?.Value)));
            if (header?.Header is { } headerRoot)
                DocumentDefaults.SetHeaderText(_document, HeaderFooterText(headerRoot));
            // Footers follow the same choice as headers; the text of both goes through
            // HeaderFooterText, which may also switch page numbers on.
            var footer = PartOf<FooterPart>(section.Elements<FooterReference>().Select(x => (x.Type?.Value, x.Id?.Value)));
            if (footer?.Footer is { } footerRoot)
                DocumentDefaults.SetFooterText(_document, HeaderFooterText(footerRoot));
            // A title-page flag means the first page has its own header and footer; only a note is
            // added, and the default ones apply everywhere.
            if (section.GetFirstChild<TitlePage>() != null)
                Note("İlk sayfanın farklı üst/alt bilgisi aktarılmadı; tüm sayfalar aynı üst/alt bilgiyi gösterir.");
        }

        /// <summary>The default (odd-page) reference is preferred; otherwise the first one.</summary>
        private T? PartOf<T>(IEnumerable<(HeaderFooterValues? Type, string? Id)> references) where T : OpenXmlPart
        {
            // References without a relationship id cannot be resolved and are dropped before
            // choosing.
            var list = references.Where(r => r.Id != null).ToList();
            // FirstOrDefault on value tuples returns (null, null) when nothing matches, so a null
            // Id is the "not found" signal in the next two lines.
            var chosen = list.FirstOrDefault(r => r.Type == null || r.Type == HeaderFooterValues.Default);
            chosen = chosen.Id != null ? chosen : list.FirstOrDefault();
            // When the id does not resolve, or it resolves to a part of another type, the `as`
            // cast gives null and no header or footer text is set.
            return chosen.Id != null && _main.TryGetPartById(chosen.Id, out var part) ? part as T : null;
        }

        /// <summary>
        /// One line per paragraph. A paragraph holding a PAGE field turns page numbers on and is
        /// left out of the text, because the footer line "Sayfa p / n" is drawn from that setting.
        /// </summary>
        private string HeaderFooterText(OpenXmlElement root)
        {
            // Collects one text line per paragraph of the header or footer, skipping paragraphs
            // that hold a page field.
            var lines = new List<string>();
            foreach (var paragraph in root.Descendants<Paragraph>())
            {
                // Both field forms are checked: instruction text from complex fields and the
                // instruction attribute of simple fields. A simple field with no instruction
                // counts as an empty code.
                var codes = paragraph.Descendants<FieldCode>().Select(c => c.Text)
                    .Concat(paragraph.Descendants<SimpleField>().Select(f => f.Instruction?.Value ?? ""));
                // The match is on the trimmed code's prefix, ignoring case, so " page \*
                // MERGEFORMAT " also counts.
                if (codes.Any(c => c.Trim().StartsWith("PAGE", StringComparison.OrdinalIgnoreCase)))
                {
                    DocumentDefaults.SetPageNumbers(_document, true);
                    continue;
                }
                // Only Text elements contribute, so tabs and breaks inside a header paragraph add
                // no characters.
                lines.Add(string.Concat(paragraph.Descendants<Text>().Select(t => t.Text)));
            }
            // Outer blank lines are trimmed, so a header made only of a page-number paragraph
            // yields an empty string.
            return string.Join("\n", lines).Trim();
        }

        // ------------------------------------------------------------ bloklar

        private sealed class OpenList
        {
            /// <summary>
            /// The numbering instance id of the paragraphs this list holds.
            /// </summary>
            public required int NumId;
            /// <summary>
            /// The Word list level (ilvl); a deeper level is nested inside the current item of the
            /// level above it.
            /// </summary>
            public required int Level;
            /// <summary>
            /// The WPF list that new items of this (NumId, Level) are appended to.
            /// </summary>
            public required Wpf.List List;
            /// <summary>
            /// The last item added. Nested lists and continuation paragraphs are placed in its
            /// blocks. It is set straight after each push, so every list on the stack has one.
            /// </summary>
            public ListItem? Item;
        }

        /// <summary>Reads body-level content into blocks; lists are rebuilt from the numbering of their paragraphs.</summary>
        private void ReadBlocks(IEnumerable<OpenXmlElement> elements, BlockCollection target)
        {
            // Each call has its own stack, so a list inside a table cell never joins a list
            // outside the table.
            var lists = new Stack<OpenList>();
            // Flatten opens content controls and custom XML first, so their inner paragraphs and
            // tables take part in list building like body-level ones.
            foreach (var element in Flatten(elements))
            {
                switch (element)
                {
                    case Paragraph paragraph:
                        ReadParagraphBlock(paragraph, target, lists);
                        break;
                    case Table table:
                        // A table closes every open list. The counts in _numbered are kept, so a
                        // list with the same numId after the table continues its numbering.
                        lists.Clear();
                        target.Add(ReadTable(table));
                        break;
                    // Section properties were already used by ReadSection and produce no block.
                    case SectionProperties:
                        break;
                    // Only wrappers that Flatten could not open reach here, for example a content
                    // control without content, and they are skipped.
                    case CustomXmlBlock or SdtBlock:
                        break;
                    default:
                        // Other unknown elements, such as bookmarks, are ignored silently.
                        // Alternate content and equation paragraphs add a note.
                        if (element.LocalName is "AlternateContent" or "oMathPara")
                            Note("Şekiller, metin kutuları ve denklemler aktarılmadı.");
                        break;
                }
            }
        }

        /// <summary>Content controls and custom XML only wrap content: their inner blocks are read in place.</summary>
        private static IEnumerable<OpenXmlElement> Flatten(IEnumerable<OpenXmlElement> elements)
        {
            // A lazy, recursive walk: wrappers are replaced by their children at any depth, and
            // all other elements pass through in order.
            foreach (var element in elements)
            {
                // Only block-level content controls and custom XML are opened; the null from the
                // default arm marks an ordinary element.
                IEnumerable<OpenXmlElement>? inner = element switch
                {
                    SdtBlock sdt => sdt.SdtContentBlock?.ChildElements,
                    CustomXmlBlock custom => custom.ChildElements,
                    _ => null,
                };
                if (inner == null)
                {
                    yield return element;
                    continue;
                }
                foreach (var child in Flatten(inner))
                    yield return child;
            }
        }

        /// <summary>
        /// Places one paragraph in one of three spots: as a new list item when it is numbered, in
        /// the current item when its indent matches an open list level, or directly in the target.
        /// </summary>
        private void ReadParagraphBlock(Paragraph source, BlockCollection target, Stack<OpenList> lists)
        {
            var numbering = source.ParagraphProperties?.NumberingProperties;
            // A numId of 0 or a missing one means "not numbered", which is also how Word switches
            // numbering off for a paragraph.
            var numId = numbering?.NumberingId?.Val?.Value ?? 0;
            // The paragraph is built before the placement is decided, so its page-break and style
            // handling is the same in all three cases.
            var paragraph = ReadParagraph(source);

            if (numId != 0)
            {
                // A numbered paragraph without a level reference is treated as level 0.
                var level = numbering!.NumberingLevelReference?.Val?.Value ?? 0;
                // Closes deeper lists, and same-level lists of another numbering. For example,
                // with a stack of [A level 0, A level 1], an A item at level 0 pops A level 1 and
                // reuses A level 0, while a B item at level 0 pops both.
                while (lists.Count > 0 && (lists.Peek().Level > level || lists.Peek().Level == level && lists.Peek().NumId != numId))
                    lists.Pop();
                // A new list is started when nothing is open or the open list is shallower. It is
                // nested in the parent's current item, or added to the target at top level.
                if (lists.Count == 0 || lists.Peek().Level < level)
                {
                    var list = NewList(numId, level);
                    (lists.Count > 0 ? lists.Peek().Item!.Blocks : target).Add(list);
                    lists.Push(new OpenList { NumId = numId, Level = level, List = list });
                }
                var open = lists.Peek();
                // Each numbered paragraph becomes its own ListItem, which becomes the item later
                // nested lists and continuation paragraphs attach to.
                open.Item = new ListItem();
                open.List.ListItems.Add(open.Item);
                open.Item.Blocks.Add(paragraph);
                // Counts items per (numId, level) across the whole document, tables included.
                // NewList uses the count to continue an interrupted list. For example, a level 0
                // at count 2 with a level 1 at count 4: the next level-0 item removes the level-1
                // entry, so the next sub-list starts again from its start value.
                _numbered[(numId, level)] = _numbered.GetValueOrDefault((numId, level)) + 1;
                // As in Word, an item restarts the numbering of the levels below it.
                foreach (var key in _numbered.Keys.Where(k => k.Item1 == numId && k.Item2 > level).ToList())
                    _numbered.Remove(key);
                return;
            }

            // DocxWriter indents the later paragraphs of an item to the item's text: 720 twips per level.
            var left = source.ParagraphProperties?.Indentation?.Left?.Value;
            // The stack is searched from the top. A paragraph with left indent "1440" belongs to a
            // list at level 1. Only an exact string match counts, so "1440.0" or an indent set
            // only by a style does not.
            var owner = lists.FirstOrDefault(l => left == (720 * (l.Level + 1)).ToString());
            // Lists above the owner are closed so later numbered paragraphs nest from the right
            // place, and the paragraph joins the owner's current item.
            if (owner?.Item != null)
            {
                while (lists.Peek() != owner)
                    lists.Pop();
                owner.Item.Blocks.Add(paragraph);
                return;
            }

            // Any other paragraph ends all open lists; their counts stay in _numbered.
            lists.Clear();
            // Indentation is applied only outside lists, because inside one the list itself
            // positions the text.
            ApplyIndentation(source, paragraph);
            target.Add(paragraph);
        }

        /// <summary>A list with the marker and start of its numbering level; a list that was interrupted continues its count.</summary>
        private Wpf.List NewList(int numId, int level)
        {
            // Word numbering formats without a matching WPF marker, and a missing level
            // definition, fall to the Decimal marker.
            var definition = NumberingLevel(numId, level);
            var format = definition.Format;
            var marker = format switch
            {
                _ when format == NumberFormatValues.Bullet => definition.Text switch
                {
                    "o" => TextMarkerStyle.Circle,
                    "▪" or "\uF0A7" or "■" => TextMarkerStyle.Square,
                    _ => TextMarkerStyle.Disc,
                },
                _ when format == NumberFormatValues.LowerRoman => TextMarkerStyle.LowerRoman,
                _ when format == NumberFormatValues.UpperRoman => TextMarkerStyle.UpperRoman,
                _ when format == NumberFormatValues.LowerLetter => TextMarkerStyle.LowerLatin,
                _ when format == NumberFormatValues.UpperLetter => TextMarkerStyle.UpperLatin,
                _ when format == NumberFormatValues.None => TextMarkerStyle.None,
                _ => TextMarkerStyle.Decimal,
            };
            // The start value plus the items already counted at this key. For example, a list with
            // start 1 that had 3 items before a table resumes at 4. Math.Max keeps the index at 1
            // or more, so a start of 0 gives 1.
            return new Wpf.List
            {
                MarkerStyle = marker,
                StartIndex = Math.Max(1, definition.Start + _numbered.GetValueOrDefault((numId, level))),
            };
        }

        /// <summary>
        /// Resolves numId to its numbering instance, then to its abstract definition, then to the
        /// level. A start override on the instance wins over the level's own start, and 1 is used
        /// when neither is set. Without a numbering part, the result is (null, null, 1).
        /// </summary>
        private (NumberFormatValues? Format, string? Text, int Start) NumberingLevel(int numId, int level)
        {
            var numbering = _main.NumberingDefinitionsPart?.Numbering;
            var instance = numbering?.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
            var abstractId = instance?.AbstractNumId?.Val?.Value;
            var definition = numbering?.Elements<AbstractNum>()
                .FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId)?
                .Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == level);
            var start = instance?.Elements<LevelOverride>()
                .FirstOrDefault(o => o.LevelIndex?.Value == level)?.StartOverrideNumberingValue?.Val?.Value
                ?? definition?.StartNumberingValue?.Val?.Value ?? 1;
            return (definition?.NumberingFormat?.Val?.Value, definition?.LevelText?.Val?.Value, start);
        }

        // ------------------------------------------------------------ paragraflar

        /// <summary>Paragraph properties: style, spacing, alignment, borders, shading, keep and page-break flags, line spacing.</summary>
        private Wpf.Paragraph ReadParagraph(Paragraph source)
        {
            // Builds one WPF paragraph with its style, spacing, alignment, keep and break flags,
            // shading and borders, then its inline content.
            var paragraph = new Wpf.Paragraph();
            var properties = source.ParagraphProperties;
            var styleId = properties?.ParagraphStyleId?.Val?.Value;
            // A recognised style is applied as a whole by DocumentDefaults. Otherwise the file's
            // style chain supplies run formatting on the paragraph itself, which its runs inherit.
            var known = KnownStyle(styleId);
            if (known != null)
                DocumentDefaults.ApplyStyle(paragraph, known);
            else
                ApplyRunFormat(paragraph, StyleChain(styleId).Select(s => (OpenXmlElement?)s.StyleRunProperties), null);

            // A known style brings its own look; otherwise the document's style chain and defaults count.
            var levels = known != null ? ParagraphLevels(properties, null, false) : ParagraphLevels(properties, styleId ?? _defaultParagraphStyle, true);

            // Without a known style the paragraph starts from the document default (0 before, 8 pt after).
            var margin = known != null ? paragraph.Margin : new Thickness(0, 0, 0, DocumentDefaults.PtToPx(8));
            // Spacing values are twips, so "240" before gives 16. Negative values are clamped to
            // 0.
            if (First(levels, e => e.GetFirstChild<SpacingBetweenLines>()?.Before?.Value) is { } before)
                margin.Top = Math.Max(0, Twips(before));
            if (First(levels, e => e.GetFirstChild<SpacingBetweenLines>()?.After?.Value) is { } after)
                margin.Bottom = Math.Max(0, Twips(after));
            paragraph.Margin = margin;
            // Marks paragraphs whose spacing comes only from the document defaults, meaning
            // neither the paragraph nor its style chain sets before or after. ReadTable later
            // removes their vertical margins inside cells.
            if (known == null && First(ParagraphLevels(properties, styleId, false),
                    e => e.GetFirstChild<SpacingBetweenLines>() is { } s && (s.Before != null || s.After != null) ? s : null) == null)
                _defaultSpacing.Add(paragraph);
            // The first level that sets a line value is used. Only the auto rule is read as a
            // multiple of 240, so "360" gives 1.5. Exact and at-least rules, and values within 1 %
            // of single spacing, leave the spacing unchanged.
            var spacing = levels.Select(e => e.GetFirstChild<SpacingBetweenLines>()).FirstOrDefault(s => s?.Line?.Value != null);
            if (spacing != null && (spacing.LineRule == null || spacing.LineRule.Value == LineSpacingRuleValues.Auto)
                && double.TryParse(spacing.Line!.Value, out var line) && line > 0 && Math.Abs(line / 240 - 1) > 0.01)
                _lineSpacing.Add((paragraph, line / 240));

            // Center maps to Center, Right and End to Right, Both and Distribute to Justify, and
            // any other value to Left. No justification at any level leaves the style's alignment.
            var justification = FirstValue(levels, e => e.GetFirstChild<Justification>()?.Val?.Value);
            if (justification != null)
            {
                paragraph.TextAlignment = justification.Value == JustificationValues.Center ? TextAlignment.Center
                    : justification.Value == JustificationValues.Right || justification.Value == JustificationValues.End ? TextAlignment.Right
                    : justification.Value == JustificationValues.Both || justification.Value == JustificationValues.Distribute ? TextAlignment.Justify
                    : TextAlignment.Left;
            }

            // These on/off elements mean true when present without a value. An explicit false
            // clears a flag a known style may have set.
            if (properties?.KeepNext is { } keepNext)
                paragraph.KeepWithNext = keepNext.Val?.Value ?? true;
            if (properties?.KeepLines is { } keepLines)
                paragraph.KeepTogether = keepLines.Val?.Value ?? true;
            if (properties?.PageBreakBefore is { } pageBreak)
                paragraph.BreakPageBefore = pageBreak.Val?.Value ?? true;
            // A page break left by the previous paragraph's run forces this paragraph onto a new
            // page, whatever its own setting.
            if (_pageBreakPending)
            {
                paragraph.BreakPageBefore = true;
                _pageBreakPending = false;
            }

            // Only the shading fill colour is used. "auto" or no fill leaves the background unset.
            if (Fill(properties?.Shading) is { } fill)
                paragraph.Background = new Media.SolidColorBrush(fill);
            if (properties?.ParagraphBorders is { } borders)
                ReadBorders(borders, paragraph);

            // Inlines are read last because ReadRun may still set BreakPageBefore on this
            // paragraph, or leave a pending break for the next one.
            ReadInlines(source.ChildElements, paragraph.Inlines, paragraph, styleId, known);
            return paragraph;
        }

        /// <summary>Left, right and first-line indents (in a list the list places the text).</summary>
        private void ApplyIndentation(Paragraph source, Wpf.Paragraph paragraph)
        {
            // Rebuilds the same property levels as ReadParagraph, because it is called separately
            // and only for paragraphs outside lists.
            var styleId = source.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            var known = KnownStyle(styleId) != null;
            var levels = known ? ParagraphLevels(source.ParagraphProperties, null, false) : ParagraphLevels(source.ParagraphProperties, styleId ?? _defaultParagraphStyle, true);
            var margin = paragraph.Margin;
            // A block's margin cannot be negative in WPF, so Word's outdents stop at the text edge.
            if (First(levels, e => e.GetFirstChild<Indentation>() is { } i ? i.Left?.Value ?? i.Start?.Value : null) is { } left)
                margin.Left = Math.Max(0, Twips(left));
            // Left falls back to Start, and Right to End, covering both attribute names Word may
            // use.
            if (First(levels, e => e.GetFirstChild<Indentation>() is { } i ? i.Right?.Value ?? i.End?.Value : null) is { } right)
                margin.Right = Math.Max(0, Twips(right));
            paragraph.Margin = margin;
            // Twips divided by 15, so a first-line value of "360" indents by 24.
            if (First(levels, e => e.GetFirstChild<Indentation>()?.FirstLine?.Value) is { } firstLine)
                paragraph.TextIndent = Twips(firstLine);
            // A hanging indent found at any level replaces the first-line value. For example,
            // "360" becomes a TextIndent of -24.
            if (First(levels, e => e.GetFirstChild<Indentation>()?.Hanging?.Value) is { } hanging)
                paragraph.TextIndent = -Twips(hanging);
        }

        /// <summary>
        /// Border sizes are eighths of a point and 1/8 pt is 1/6 of a WPF unit, so size 4 (half a
        /// point) draws about 0.67 wide. A border with no size counts as 4; nil and none count as
        /// 0.
        /// </summary>
        private static void ReadBorders(ParagraphBorders borders, Wpf.Paragraph paragraph)
        {
            double Width(BorderType? border) =>
                border?.Val?.Value is { } v && v != BorderValues.Nil && v != BorderValues.None ? (border.Size?.Value ?? 4) / 6.0 : 0;

            var thickness = new Thickness(Width(borders.LeftBorder), Width(borders.TopBorder), Width(borders.RightBorder), Width(borders.BottomBorder));
            // A paragraph whose borders are all absent or switched off keeps no border and no
            // padding.
            if (thickness.Left + thickness.Top + thickness.Right + thickness.Bottom <= 0)
                return;
            // The colour comes from the first side with a valid six-digit hex value, checked top,
            // left, bottom, right. "auto" fails that check, and black is used when none qualifies.
            var color = new BorderType?[] { borders.TopBorder, borders.LeftBorder, borders.BottomBorder, borders.RightBorder }
                .Select(b => ParseColor(b?.Color?.Value)).FirstOrDefault(c => c != null) ?? Media.Colors.Black;
            paragraph.BorderThickness = thickness;
            paragraph.BorderBrush = new Media.SolidColorBrush(color);
            // A fixed inner padding keeps the text off the drawn border, whatever spacing the file
            // asks for.
            paragraph.Padding = new Thickness(4);
        }

        /// <summary>Our own styles are found by id or by their Word name ("heading 1" is "Başlık 1" in any language's file). Normal is read from the file.</summary>
        private ParagraphStyleInfo? KnownStyle(string? styleId)
        {
            // A paragraph without a style id never matches a known style and is formatted from the
            // defaults.
            if (styleId == null)
                return null;
            // The style's name is looked up in the file so a match works by name even when the id
            // differs. An id missing from the file can still match by id.
            var name = _styles.TryGetValue(styleId, out var style) ? style.StyleName?.Val?.Value : null;
            // The first entry of ParagraphStyles is skipped, so a paragraph using that style goes
            // through the file's own chain instead.
            return DocumentDefaults.ParagraphStyles.Skip(1).FirstOrDefault(s =>
                s.Id == styleId || name != null && string.Equals(DocumentDefaults.WordName(s), name, StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------ satır içi

        private void ReadInlines(IEnumerable<OpenXmlElement> elements, InlineCollection target, Wpf.Paragraph paragraph, string? styleId, ParagraphStyleInfo? known)
        {
            // Complex fields: the code (between begin and separate) is skipped, the result is kept.
            var fields = new Stack<bool>();
            // The field stack holds true while in a field's code part and false while in its
            // result. For example, begin pushes true and instruction runs are skipped; separate
            // swaps it to false and result runs are kept; end pops it. With nested fields, any
            // true on the stack hides the run.
            foreach (var element in elements)
            {
                switch (element)
                {
                    case Run run:
                        // A run's field characters are processed before its content is judged, so
                        // the run holding "begin" is itself skipped. A run holding "end" is read
                        // if no code part is still open.
                        foreach (var fieldChar in run.Elements<FieldChar>())
                        {
                            var type = fieldChar.FieldCharType?.Value;
                            if (type == FieldCharValues.Begin) fields.Push(true);
                            else if (type == FieldCharValues.Separate && fields.Count > 0) { fields.Pop(); fields.Push(false); }
                            else if (type == FieldCharValues.End && fields.Count > 0) fields.Pop();
                        }
                        if (!fields.Contains(true))
                            ReadRun(run, target, paragraph, styleId, known);
                        break;
                    case Hyperlink link:
                    {
                        // Only external links reach HyperlinkRelationships. Internal links to
                        // anchors, and relative targets, fall to the else branch and keep only
                        // their text.
                        Uri? uri = null;
                        if (link.Id?.Value is { } id)
                            uri = _main.HyperlinkRelationships.FirstOrDefault(r => r.Id == id)?.Uri;
                        if (uri is { IsAbsoluteUri: true })
                        {
                            var hyperlink = new Wpf.Hyperlink { NavigateUri = uri };
                            ReadInlines(link.ChildElements, hyperlink.Inlines, paragraph, styleId, known);
                            target.Add(hyperlink);
                        }
                        else
                        {
                            ReadInlines(link.ChildElements, target, paragraph, styleId, known);
                        }
                        break;
                    }
                    // A simple field's child runs are its current result, so they are read like
                    // ordinary runs.
                    case SimpleField field:
                        ReadInlines(field.ChildElements, target, paragraph, styleId, known);
                        break;
                    // Inline content controls without content are ignored; with content, their
                    // runs are read in place.
                    case SdtRun sdt when sdt.SdtContentRun is { } content:
                        ReadInlines(content.ChildElements, target, paragraph, styleId, known);
                        break;
                    // Inserted runs are read like plain text, and the deleted runs below are
                    // dropped, so tracked changes appear accepted.
                    case InsertedRun or CustomXmlRun:
                        ReadInlines(element.ChildElements, target, paragraph, styleId, known);
                        break;
                    case DeletedRun:
                        Note("İzlenen değişiklikler kabul edilmiş olarak açıldı.");
                        break;
                    // Equations and math controls are skipped with the same note used for shapes
                    // and text boxes.
                    case InsertedMathControl or DocumentFormat.OpenXml.Math.OfficeMath or DocumentFormat.OpenXml.Math.Paragraph:
                        Note("Şekiller, metin kutuları ve denklemler aktarılmadı.");
                        break;
                }
            }
        }

        /// <summary>One Word run becomes WPF runs, line breaks and images, all with the run's formatting.</summary>
        private void ReadRun(Run source, InlineCollection target, Wpf.Paragraph paragraph, string? styleId, ParagraphStyleInfo? known)
        {
            // Turns one Word run into text runs, line breaks and images. Line and page breaks and
            // images end the current text, so one Word run can become several WPF runs.
            var properties = source.RunProperties;
            // Vanish without a value means hidden, and an explicit false lets the run through.
            // Only the run's own properties are checked, not its styles.
            if (properties?.Vanish is { } vanish && (vanish.Val?.Value ?? true))
            {
                Note("Gizli metin aktarılmadı.");
                return;
            }
            // The character style is passed to FormatRun together with the direct properties.
            var characterStyle = properties?.RunStyle?.Val?.Value;
            var text = new System.Text.StringBuilder();

            // Turns the text gathered so far into one formatted WPF run. Empty text adds nothing,
            // so consecutive breaks do not create empty runs.
            void Flush()
            {
                if (text.Length == 0)
                    return;
                var run = new Wpf.Run(text.ToString());
                FormatRun(run, properties, characterStyle, styleId, known);
                target.Add(run);
                text.Clear();
            }

            foreach (var child in source.ChildElements)
            {
                switch (child)
                {
                    case Text t:
                        text.Append(t.Text);
                        break;
                    case TabChar or PositionalTab:
                        text.Append('\t');
                        break;
                    case NoBreakHyphen:
                        text.Append('\u2011');
                        break;
                    case SoftHyphen:
                        text.Append('\u00AD');
                        break;
                    // The code is hexadecimal. For example, "F041" gives 0x41. A code that does
                    // not parse falls to the default branch and is dropped.
                    case SymbolChar symbol when int.TryParse(symbol.Char?.Value, System.Globalization.NumberStyles.HexNumber, null, out var code):
                        // Symbol fonts map their glyphs to F000-F0FF; the low byte is the usual character.
                        text.Append((char)(code >= 0xF000 ? code - 0xF000 : code));
                        break;
                    // Both collections are checked because inside a hyperlink the run writes to
                    // the link's own collection, which joins the paragraph only after it has been
                    // read.
                    case Break br when br.Type?.Value == BreakValues.Page:
                        Flush();
                        // A page break before any text moves this paragraph to the next page; after text, the next one.
                        if (target.Count == 0 && paragraph.Inlines.Count == 0)
                            paragraph.BreakPageBefore = true;
                        else
                            _pageBreakPending = true;
                        break;
                    case Break br when br.Type?.Value == BreakValues.Column:
                        Note("Sütun sonları aktarılmadı.");
                        break;
                    // Text-wrapping breaks, other breaks without a page or column type, and
                    // carriage returns all become a LineBreak.
                    case Break or CarriageReturn:
                        Flush();
                        target.Add(new LineBreak());
                        break;
                    // Text before the image is flushed first so the order of text and picture is
                    // kept.
                    case Drawing drawing:
                        Flush();
                        if (ReadImage(drawing) is { } image)
                            target.Add(new InlineUIContainer(image));
                        break;
                    case Picture or EmbeddedObject:
                        Note("Şekiller, metin kutuları ve denklemler aktarılmadı.");
                        break;
                    case FootnoteReference or EndnoteReference:
                        Note("Dipnotlar ve son notlar aktarılmadı.");
                        break;
                    case CommentReference:
                        Note("Açıklamalar aktarılmadı.");
                        break;
                    default:
                        if (child.LocalName == "AlternateContent")
                            Note("Şekiller, metin kutuları ve denklemler aktarılmadı.");
                        break;
                }
            }
            // Text after the last break or image is turned into a run here.
            Flush();
        }

        /// <summary>
        /// Direct and character-style formatting goes on the run; the paragraph (its style) and the
        /// document carry the rest. Sub/superscript also shrinks the text to 65 %, as the editor does.
        /// </summary>
        private void FormatRun(Wpf.Run run, RunProperties? properties, string? characterStyle, string? styleId, ParagraphStyleInfo? known)
        {
            // Only the run's direct properties and its character-style chain are applied to the
            // run. The paragraph style's formatting is already on the paragraph, which the run
            // inherits.
            var levels = new List<OpenXmlElement?> { properties };
            levels.AddRange(StyleChain(characterStyle).Select(s => (OpenXmlElement?)s.StyleRunProperties));
            ApplyRunFormat(run, levels, run);

            // Null levels are dropped first because FirstValue needs non-null elements.
            var script = FirstValue(levels.OfType<OpenXmlElement>().ToList(), e => e.GetFirstChild<VerticalTextAlignment>()?.Val?.Value);
            if (script == VerticalPositionValues.Superscript || script == VerticalPositionValues.Subscript)
            {
                run.BaselineAlignment = script == VerticalPositionValues.Superscript ? BaselineAlignment.Superscript : BaselineAlignment.Subscript;
                // The size to shrink is the first one set by the run, then by the known style,
                // then by the paragraph style chain and defaults, then the document font. For
                // example, 11 pt becomes PtToPx(11) × 0.65.
                var sizePt = HalfPointSize(levels.OfType<OpenXmlElement>())
                    ?? known?.SizePt
                    ?? HalfPointSize(RunLevels(null, null, styleId ?? _defaultParagraphStyle))
                    ?? DocumentDefaults.PxToPt(_document.FontSize);
                run.FontSize = DocumentDefaults.PtToPx(sizePt) * 0.65;
            }
        }

        /// <summary>Font, size, bold, italic, colour, underline, strike-through and shading from the first level that sets each.</summary>
        private static void ApplyRunFormat(TextElement element, IEnumerable<OpenXmlElement?> levelsIn, Wpf.Inline? inline)
        {
            // Each property comes from the first level that sets it; null levels are removed. With
            // no level left, nothing is set and values are inherited.
            var levels = levelsIn.OfType<OpenXmlElement>().ToList();
            if (levels.Count == 0)
                return;
            if (First(levels, e => e.GetFirstChild<RunFonts>() is { } f ? f.Ascii?.Value ?? f.HighAnsi?.Value : null) is { Length: > 0 } font)
                element.FontFamily = new Media.FontFamily(font);
            if (HalfPointSize(levels) is { } size)
                element.FontSize = DocumentDefaults.PtToPx(size);
            // Bold without a value means on. An explicit false sets Normal, which overrides a bold
            // weight inherited from the paragraph.
            if (levels.Select(e => e.GetFirstChild<Bold>()).FirstOrDefault(b => b != null) is { } bold)
                element.FontWeight = bold.Val?.Value ?? true ? FontWeights.Bold : FontWeights.Normal;
            if (levels.Select(e => e.GetFirstChild<Italic>()).FirstOrDefault(i => i != null) is { } italic)
                element.FontStyle = italic.Val?.Value ?? true ? FontStyles.Italic : FontStyles.Normal;
            // A colour that is not six hex digits, such as "auto", leaves the foreground
            // inherited.
            if (First(levels, e => e.GetFirstChild<Color>()?.Val?.Value) is { } colorText && ParseColor(colorText) is { } color)
                element.Foreground = new Media.SolidColorBrush(color);

            // Decorations and backgrounds belong to inlines only; a paragraph passed here with no
            // inline gets just font, size, weight, style and colour.
            if (inline == null)
                return;
            var decorations = new TextDecorationCollection();
            // Any underline type except none becomes a single underline; double, dotted and other
            // types are not told apart.
            if (levels.Select(e => e.GetFirstChild<Underline>()).FirstOrDefault(u => u != null) is { } underline
                && underline.Val?.Value != UnderlineValues.None)
                decorations.Add(TextDecorations.Underline);
            // Per level, Strike is checked before DoubleStrike. The first level with either
            // decides, and double strike is drawn as a single line.
            var strike = levels.Select(e => (OnOffType?)e.GetFirstChild<Strike>() ?? e.GetFirstChild<DoubleStrike>()).FirstOrDefault(s => s != null);
            if (strike != null && (strike.Val?.Value ?? true))
                decorations.Add(TextDecorations.Strikethrough);
            if (decorations.Count > 0)
                inline.TextDecorations = decorations;

            // A shading fill wins over a highlight when both are set, at whatever level each is
            // found.
            var shading = levels.Select(e => Fill(e.GetFirstChild<Shading>())).FirstOrDefault(c => c != null);
            var highlight = levels.Select(e => e.GetFirstChild<Highlight>()?.Val?.Value).FirstOrDefault(h => h != null);
            if (shading is { } fill)
                inline.Background = new Media.SolidColorBrush(fill);
            else if (highlight != null && highlight != HighlightColorValues.None
                     && Media.ColorConverter.ConvertFromString(HighlightName(highlight.Value)) is Media.Color named)
                inline.Background = new Media.SolidColorBrush(named);
        }

        /// <summary>Word's highlight names (darkBlue, lightGray…) match the WPF colour names without the case.</summary>
        private static string HighlightName(HighlightColorValues value) => ((IEnumValue)value).Value switch
        {
            "darkYellow" => "Olive",
            "lightGray" => "LightGray",
            var other => other,
        };

        /// <summary>
        /// Half-points to points, for example "24" gives 12. A value that is zero or does not parse
        /// gives null so callers can try their next source.
        /// </summary>
        private static double? HalfPointSize(IEnumerable<OpenXmlElement> levels) =>
            First(levels.ToList(), e => e.GetFirstChild<FontSize>()?.Val?.Value) is { } text && double.TryParse(text, out var half) && half > 0
                ? half / 2
                : null;

        // ------------------------------------------------------------ resimler

        /// <summary>An inline or floating picture with its original bytes in Tag; other drawings are noted and skipped.</summary>
        private Image? ReadImage(Drawing drawing)
        {
            // Only drawings whose first picture reference resolves to an image part are read;
            // charts, shapes and broken references are noted and skipped.
            var blip = drawing.Descendants<D.Blip>().FirstOrDefault();
            if (blip?.Embed?.Value is not { } id || !_main.TryGetPartById(id, out var part) || part is not ImagePart imagePart)
            {
                Note("Şekiller, metin kutuları ve denklemler aktarılmadı.");
                return null;
            }
            // Floating pictures are placed inline, so their position and text wrapping are lost.
            if (drawing.Anchor != null)
                Note("Metnin etrafına yerleşen resimler satır içine alındı.");

            // The bytes are copied out because the package is closed when DocxReader.Read returns.
            // Both the bitmap and the Tag use this copy.
            byte[] bytes;
            using (var stream = imagePart.GetStream(FileMode.Open, FileAccess.Read))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                bytes = copy.ToArray();
            }

            BitmapImage bitmap;
            try
            {
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes during EndInit, so decode errors surface inside this try. Freeze
                // makes the bitmap read-only and usable from other threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(bytes);
                bitmap.EndInit();
                bitmap.Freeze();
            }
            catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
            {
                // Formats WPF cannot decode are reported and skipped rather than stopping the
                // whole import.
                Note("Bazı resimler desteklenmeyen bir biçimde (EMF/WMF gibi) olduğu için aktarılmadı.");
                return null;
            }

            // The extent is read from an inline or a floating picture, whichever the drawing has.
            var extent = (OpenXmlElement?)drawing.Inline?.Extent ?? drawing.Anchor?.Extent;
            var (cx, cy) = extent switch
            {
                DW.Extent e => (e.Cx?.Value ?? 0, e.Cy?.Value ?? 0),
                _ => (0L, 0L),
            };
            // Extents are EMUs, with 914400 per inch, so 9525 make one WPF unit. For example,
            // 1905000 gives 200. A missing or zero extent falls back to the bitmap's own size.
            var width = cx > 0 ? cx / 9525.0 : bitmap.Width;
            var height = cy > 0 ? cy / 9525.0 : bitmap.Height;
            // Stretch.Fill makes the image take exactly the size from the file, even when that
            // changes its aspect ratio.
            return new Image
            {
                Source = bitmap,
                Width = width,
                Height = height,
                Stretch = Media.Stretch.Fill,
                Tag = new EmbeddedImage(bytes, imagePart.ContentType) { NaturalSize = new Size(bitmap.Width, bitmap.Height) },
            };
        }

        // ------------------------------------------------------------ tablolar

        /// <summary>Fixed column widths from the grid, borders from the table or its style, spans and shading per cell.</summary>
        private Wpf.Table ReadTable(Table source)
        {
            // Columns get fixed widths from the grid in twips / 15, for example 2880 gives 192. A
            // grid column without a usable width becomes an auto column.
            var table = new Wpf.Table { CellSpacing = 0 };
            foreach (var column in source.GetFirstChild<TableGrid>()?.Elements<GridColumn>() ?? [])
            {
                table.Columns.Add(double.TryParse(column.Width?.Value, out var twips) && twips > 0
                    ? new TableColumn { Width = new GridLength(twips / 15.0) }
                    : new TableColumn());
            }

            var properties = source.GetFirstChild<TableProperties>();
            // Table-level borders win; otherwise the first style in the table style chain that
            // defines borders is used.
            var borders = properties?.TableBorders
                ?? StyleChain(properties?.TableStyle?.Val?.Value).Select(s => s.StyleTableProperties?.TableBorders).FirstOrDefault(b => b != null);
            bool On(BorderType? b) => b?.Val?.Value is { } v && v != BorderValues.Nil && v != BorderValues.None;
            // Two flags decide all cell borders: horizontal if any of top, inside-horizontal or
            // bottom is on, vertical likewise. Each cell then gets 0.5 on those sides, so adjacent
            // cells together draw a line of 1.
            var horizontal = On(borders?.TopBorder) || On(borders?.InsideHorizontalBorder) || On(borders?.BottomBorder);
            var vertical = On(borders?.LeftBorder) || On(borders?.InsideVerticalBorder) || On(borders?.RightBorder);
            // The colour is taken from the top border, or from the inside-horizontal one if top
            // has none, and defaults to black.
            var borderColor = ParseColor(borders?.TopBorder?.Color?.Value ?? borders?.InsideHorizontalBorder?.Color?.Value) ?? Media.Colors.Black;

            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            // Cells that started a vertical merge, by grid column, so continuation cells add to their RowSpan.
            var merges = new Dictionary<int, Wpf.TableCell>();
            // All rows go into a single row group, so header-row settings are not kept.
            foreach (var row in source.Elements<TableRow>())
            {
                var tableRow = new Wpf.TableRow();
                // gridBefore skips leading grid columns, so the column index used for merges
                // matches the grid.
                var column = row.TableRowProperties?.GetFirstChild<GridBefore>()?.Val?.Value ?? 0;
                foreach (var cell in row.Elements<TableCell>())
                {
                    var cellProperties = cell.TableCellProperties;
                    // A span below 1 is raised to 1, which also makes column advance by at least
                    // one.
                    var span = Math.Max(1, cellProperties?.GridSpan?.Val?.Value ?? 1);
                    var merge = cellProperties?.VerticalMerge;
                    // vMerge without a value means continue. The continuation cell is dropped, and
                    // the cell that started the merge in the same grid column grows. For example,
                    // a restart in row 1 and continues in rows 2 and 3 give a RowSpan of 3. A
                    // continue with no recorded owner is dropped with its content.
                    if (merge != null && (merge.Val == null || merge.Val.Value == MergedCellValues.Continue))
                    {
                        if (merges.TryGetValue(column, out var owner))
                            owner.RowSpan++;
                        column += span;
                        continue;
                    }

                    var tableCell = new Wpf.TableCell
                    {
                        ColumnSpan = span,
                        Padding = new Thickness(5, 2, 5, 2),
                    };
                    // Cells get borders only when at least one side of the table border set is
                    // switched on.
                    if (horizontal || vertical)
                    {
                        tableCell.BorderBrush = new Media.SolidColorBrush(borderColor);
                        tableCell.BorderThickness = new Thickness(vertical ? 0.5 : 0, horizontal ? 0.5 : 0, vertical ? 0.5 : 0, horizontal ? 0.5 : 0);
                    }
                    if (Fill(cellProperties?.Shading) is { } fill)
                        tableCell.Background = new Media.SolidColorBrush(fill);
                    // Cell content goes through ReadBlocks recursively with its own list stack, so
                    // nested tables and lists inside cells are built the same way.
                    ReadBlocks(cell.ChildElements, tableCell.Blocks);
                    // Only top-level paragraphs of the cell are checked; paragraphs inside list
                    // items keep their margins.
                    foreach (var paragraph in tableCell.Blocks.OfType<Wpf.Paragraph>())
                    {
                        // Cell paragraphs without their own spacing sit tight, as in Word tables.
                        if (_defaultSpacing.Contains(paragraph))
                            paragraph.Margin = new Thickness(paragraph.Margin.Left, 0, paragraph.Margin.Right, 0);
                    }
                    // Any vMerge element left here is a restart and records this cell as the owner
                    // for its column. A cell without vMerge clears the column, so later continues
                    // do not attach to an older cell.
                    if (merge != null)
                        merges[column] = tableCell;
                    else
                        merges.Remove(column);
                    tableRow.Cells.Add(tableCell);
                    // The column advances by the span, whether the cell was added or dropped as a
                    // continuation.
                    column += span;
                }
                // Rows are added even when every cell was a continuation, which leaves an empty
                // row whose space the spanning cells cover.
                group.Rows.Add(tableRow);
            }
            return table;
        }

        // ------------------------------------------------------------ stil zinciri

        /// <summary>The style and the styles it is based on, nearest first.</summary>
        private IEnumerable<Style> StyleChain(string? styleId)
        {
            // The seen set stops a basedOn cycle, and an id missing from _styles ends the chain. A
            // null id yields nothing.
            var seen = new HashSet<string>();
            while (styleId != null && seen.Add(styleId) && _styles.TryGetValue(styleId, out var style))
            {
                yield return style;
                styleId = style.BasedOn?.Val?.Value;
            }
        }

        /// <summary>Where paragraph properties come from, nearest first: the paragraph, its style chain, the document defaults.</summary>
        private List<OpenXmlElement> ParagraphLevels(ParagraphProperties? direct, string? styleId, bool withDefaults)
        {
            // Callers pass withDefaults false when they need to know whether the paragraph or its
            // styles set a value themselves, as the _defaultSpacing test does.
            var levels = new List<OpenXmlElement?> { direct };
            levels.AddRange(StyleChain(styleId).Select(s => (OpenXmlElement?)s.StyleParagraphProperties));
            if (withDefaults)
                levels.Add(_main.StyleDefinitionsPart?.Styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle);
            return levels.OfType<OpenXmlElement>().ToList();
        }

        /// <summary>Where run properties come from, nearest first: the run, its character style, the paragraph style, the document defaults.</summary>
        private List<OpenXmlElement> RunLevels(RunProperties? direct, string? characterStyle, string? paragraphStyle)
        {
            // The run, its character style chain, the paragraph style chain, then the document run
            // defaults. Absent entries are removed before returning.
            var levels = new List<OpenXmlElement?> { direct };
            levels.AddRange(StyleChain(characterStyle).Select(s => (OpenXmlElement?)s.StyleRunProperties));
            levels.AddRange(StyleChain(paragraphStyle).Select(s => (OpenXmlElement?)s.StyleRunProperties));
            levels.Add(_main.StyleDefinitionsPart?.Styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle);
            return levels.OfType<OpenXmlElement>().ToList();
        }

        /// <summary>
        /// For reference results such as strings and elements: the first non-null value over the
        /// levels, nearest first.
        /// </summary>
        private static T? First<T>(IReadOnlyList<OpenXmlElement> levels, Func<OpenXmlElement, T?> pick) where T : class =>
            levels.Select(pick).FirstOrDefault(v => v != null);

        /// <summary>
        /// The same lookup for value-type results such as enum values, returned as a nullable.
        /// </summary>
        private static T? FirstValue<T>(IReadOnlyList<OpenXmlElement> levels, Func<OpenXmlElement, T?> pick) where T : struct =>
            levels.Select(pick).FirstOrDefault(v => v != null);

        // ------------------------------------------------------------ yardımcılar

        private static double Twips(string value) => double.TryParse(value, out var twips) ? twips / 15.0 : 0;

        /// <summary>A solid shading fill; "auto" and missing fills give none.</summary>
        private static Media.Color? Fill(Shading? shading) => ParseColor(shading?.Fill?.Value);

        /// <summary>
        /// Accepts exactly six hex digits, so "FF8000" gives red 255, green 128 and blue 0. "auto",
        /// empty or shorter values give null.
        /// </summary>
        private static Media.Color? ParseColor(string? hex)
        {
            if (hex == null || hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var rgb))
                return null;
            return Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }
}
