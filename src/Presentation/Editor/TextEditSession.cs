/*
 * Lets a user edit a shape's text in place and writes the result back into the shape's XML. The
 * constructor computes the text layout and stacks a RichTextBox and a bullet canvas over the
 * shape's text rectangle. It then calls Build, which turns each a:p into a Paragraph tagged with a
 * ParaInfo and each run, field or break into an inline tagged with a copy of its source XML. Start
 * hides the rendered text and places the caret. Every text or size change marks the session dirty
 * and queues one redraw that reformats paragraphs and redraws bullet labels. Commit rebuilds the
 * a:p elements from the document, writing only formatting that differs from the inherited style,
 * and then runs AutoFit.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Şeklin metnini yerinde düzenleyen oturum. Metin bir RichTextBox'a yüklenir, madde
/// işaretleri ayrı bir katmanda çizilir. Kapanışta paragraflar şeklin txBody'sine geri yazılır.</summary>
public sealed class TextEditSession
{
    private readonly SlideEditor _editor;
    private readonly FrameworkElement _shapeElement;
    private readonly SlideRenderer.ShapeTag _tag;
    private readonly RenderContext _ctx;
    /// <summary>
    /// Computed once in the constructor from the shape bounds; sizing, insets, font scale and the
    /// style chain used by every later step come from here.
    /// </summary>
    private readonly SlideRenderer.TextLayoutInfo _layout;
    /// <summary>
    /// Overlay that holds only the bullet and number labels; it ignores hit tests so clicks pass
    /// through to the RichTextBox underneath.
    /// </summary>
    private readonly Canvas _bullets = new() { IsHitTestVisible = false };
    private readonly string _original;
    /// <summary>
    /// True while a DrawBullets call is waiting on the dispatcher, so a burst of changes produces a
    /// single redraw.
    /// </summary>
    private bool _bulletsQueued;

    public TextEditSession(SlideEditor editor, FrameworkElement shapeElement, SlideRenderer.ShapeTag tag,
        RenderContext ctx, GeneralTransform toSlide)
    {
        _editor = editor;
        _shapeElement = shapeElement;
        _tag = tag;
        _ctx = ctx;
        // The layout is taken from the shape's unrotated bounds size; placement on the slide comes
        // later from toSlide on Root.
        _layout = SlideRenderer.TextLayout(tag.Element, ctx, tag.Bounds.Size);
        _original = tag.Element.Element(Ooxml.P + "txBody")?.ToString(SaveOptions.DisableFormatting) ?? "";

        // When the body wraps, the box width is the text rectangle minus the left and right
        // insets, at least 10; otherwise NaN lets it grow with its content. Anchor "ctr" and "b"
        // map to center and bottom, and any other value maps to top.
        Box = new()
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            AcceptsTab = true,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CaretBrush = Brushes.Black,
            FocusVisualStyle = null,
            Width = _layout.Body.Wrap ? Math.Max(10, _layout.TextRect.Width - _layout.Body.Left - _layout.Body.Right) : double.NaN,
            MinWidth = 10,
            VerticalAlignment = _layout.Body.Anchor switch
            {
                "ctr" => VerticalAlignment.Center,
                "b" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            },
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // With zero page padding and left alignment on the document, text starts exactly at the
        // body insets; each paragraph then sets its own alignment.
        Box.Document.PagePadding = new Thickness(0);
        Box.Document.TextAlignment = TextAlignment.Left;
        TextOptions.SetTextFormattingMode(Box, TextFormattingMode.Ideal);
        // Yalnızca düz metin yapıştırılır.
        DataObject.AddPastingHandler(Box, (_, e) =>
        {
            // The payload is replaced by a DataObject holding only the Unicode text, so other
            // formats on the clipboard are not offered to the box. A paste with no Unicode text is
            // left untouched.
            if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                var text = (string)e.DataObject.GetData(DataFormats.UnicodeText);
                e.DataObject = new DataObject(DataFormats.UnicodeText, text);
            }
        });
        // The outer grid takes the size of the text rectangle (at least 1 px each way). The inner
        // grid applies the four body insets, and Box and _bullets share its single cell.
        var textGrid = new Grid
        {
            Width = Math.Max(1, _layout.TextRect.Width),
            Height = Math.Max(1, _layout.TextRect.Height),
            Margin = new Thickness(0)
        };
        var content = new Grid { Margin = new Thickness(_layout.Body.Left, _layout.Body.Top, _layout.Body.Right, _layout.Body.Bottom) };
        content.Children.Add(Box);
        content.Children.Add(_bullets);
        textGrid.Children.Add(content);
        Canvas.SetLeft(textGrid, _layout.TextRect.X);
        Canvas.SetTop(textGrid, _layout.TextRect.Y);
        var root = new Canvas { Width = tag.Bounds.Width, Height = tag.Bounds.Height };
        root.Children.Add(textGrid);
        // Only a Transform's matrix is copied onto Root; any other GeneralTransform leaves Root
        // unplaced.
        if (toSlide is Transform transform) root.RenderTransform = new MatrixTransform(transform.Value);
        Root = root;
        // Any text change marks the session dirty. A resize also queues a redraw because line
        // positions, and so bullet positions, may have moved.
        Box.TextChanged += (_, _) => { HasChanges = true; QueueBullets(); };
        Box.SizeChanged += (_, _) => QueueBullets();
        Box.PreviewKeyDown += OnKeyDown;
        Build();
    }


    public XElement Element => _tag.Element;
    public double FontScale => _layout.Body.FontScale;
    public RichTextBox Box { get; }
    public FrameworkElement Root { get; }
    public bool HasChanges { get; private set; }

    /// <summary>
    /// Hit test in Root coordinates with 4 px of slack on every side. The height uses the larger of
    /// the text rectangle and the box, so text that overflows still counts: rect (10,10,100,20)
    /// with a box 50 high tests (6,6,108,58).
    /// </summary>
    public bool Contains(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(Root);
        var r = _layout.TextRect;
        return new Rect(r.X - 4, r.Y - 4, r.Width + 8, Math.Max(r.Height, Box.ActualHeight) + 8).Contains(p);
    }

    /// <summary>Düzenlemeyi başlatır. initialText verilirse metnin yerine o yazılır ve imleç sona konur;
    /// caretAt verilirse imleç o noktadaki karaktere, yoksa metnin sonuna konur.</summary>
    public void Start(Point? caretAt, string? initialText)
    {
        // The rendered text is hidden at once. Focus and caret placement wait for Input priority,
        // so pending layout and render work at higher priority runs first and the box can map
        // points to text positions.
        HideRenderedText();
        Box.Dispatcher.BeginInvoke(() =>
        {
            Box.Focus();
            Keyboard.Focus(Box);
            if (initialText != null)
            {
                // initialText collapses the document to its first paragraph, keeping that
                // paragraph's ParaInfo. The new single run takes the first run's source XML as its
                // Tag, so Commit builds its rPr from the old one.
                var paragraph = Box.Document.Blocks.OfType<Paragraph>().FirstOrDefault();
                if (paragraph == null)
                {
                    paragraph = new Paragraph();
                    Box.Document.Blocks.Add(paragraph);
                }
                foreach (var block in Box.Document.Blocks.Where(b => b != paragraph).ToList())
                    Box.Document.Blocks.Remove(block);
                object? rpr = paragraph.Inlines.OfType<Run>().FirstOrDefault()?.Tag;
                paragraph.Inlines.Clear();
                paragraph.Inlines.Add(new Run(initialText) { Tag = rpr });
                HasChanges = true;
                Box.CaretPosition = paragraph.ContentEnd;
            }
            else if (caretAt is { } p
                     && Root.TransformToVisual(_editor.Rendered).Inverse is { } toRendered
                     && toRendered.Transform(p) is var rendered)
            {
                var toBox = Root.TranslatePoint(rendered, Box);
                // snapToText picks the nearest character position. If none is found, the caret
                // goes to the end of the document.
                Box.CaretPosition = Box.GetPositionFromPoint(toBox, snapToText: true) ?? Box.Document.ContentEnd;
            }
            else
                Box.CaretPosition = Box.Document.ContentEnd;
            QueueBullets();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Düzenlemedeki şeklin yerindeki metnini gizle: RichTextBox onu render oluşturuyor,
    /// metin tekrar görünse her şey çift çıktı oluştururdu.</summary>
    public void HideRenderedText()
    {
        // The shape's current panel is looked up in the rendered tree by its XML element, with the
        // element given at construction as a fallback. If the result is not a Panel, nothing is
        // hidden. Hidden, unlike Collapsed, keeps the children's layout space.
        if ((FindElement(_editor.Rendered, _tag.Element) ?? _shapeElement) is not Panel shape) return;
        foreach (var child in shape.Children.OfType<FrameworkElement>().Where(c => c.Uid == "metin"))
            child.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Depth-first search that matches ShapeTag.Element by reference and returns the first hit. A
    /// child's own panel is searched only when the child itself did not match.
    /// </summary>
    private static FrameworkElement? FindElement(Panel root, XElement shape)
    {
        foreach (var child in root.Children.OfType<FrameworkElement>())
        {
            if (child.Tag is SlideRenderer.ShapeTag tag && tag.Element == shape) return child;
            if (child is Panel panel && FindElement(panel, shape) is { } inner) return inner;
        }
        return null;
    }

    private void Build()
    {
        var document = Box.Document;
        // A shape with no txBody or no a:p still gets one empty paragraph, so the box always has a
        // place for the caret.
        document.Blocks.Clear();
        var txBody = _tag.Element.Element(Ooxml.P + "txBody");
        var paragraphs = txBody?.Elements(Ooxml.A + "p").ToList() ?? [];
        if (paragraphs.Count == 0) paragraphs.Add(ShapeOps.Paragraph(""));

        for (int i = 0; i < paragraphs.Count; i++)
        {
            var source = paragraphs[i];
            // A missing or unreadable lvl counts as 0, and values are clamped to 0–8; for example,
            // lvl="12" gives level 8.
            int level = Math.Clamp(Ooxml.AttrInt(source.Element(Ooxml.A + "pPr"), "lvl") ?? 0, 0, 8);
            // The ParaInfo holds a copy of the a:p. Later pPr and level edits touch only this copy
            // until Commit writes it out.
            var paragraph = new Paragraph { Tag = new ParaInfo(new XElement(source), level) };
            var style = Style(paragraph);

            // Only r, fld and br children become inlines; pPr, endParaRPr and anything else are
            // skipped here and rebuilt at Commit from ParaInfo and the runs.
            foreach (var part in source.Elements())
            {
                string? text;
                switch (part.Name.LocalName)
                {
                    case "r":
                    case "fld":
                        text = part.Element(Ooxml.A + "t")?.Value;
                        break;
                    case "br":
                        paragraph.Inlines.Add(new LineBreak { Tag = new XElement(part) });
                        continue;
                    default:
                        continue;
                }
                text ??= "";
                // A slide number field shows the current slide number rather than its stored a:t.
                // Commit writes a field back as a field only when the shown text equals that
                // stored a:t.
                if (part.Name.LocalName == "fld" && Ooxml.Attr(part, "type") == "slidenum")
                    text = _ctx.SlideNumber.ToString(CultureInfo.InvariantCulture);
                var run = TextRenderer.Run(text, part.Element(Ooxml.A + "rPr"), style, _layout.Chain, _layout.Body, _ctx,
                    out _, out _, out _);
                run.Tag = new XElement(part);
                paragraph.Inlines.Add(run);
            }
            ApplyParagraphFormat(paragraph, first: i == 0);
            document.Blocks.Add(paragraph);
        }
        // Filling the document raises TextChanged, which sets HasChanges; it is reset so a freshly
        // loaded session counts as unchanged.
        HasChanges = false;
    }

    /// <summary>Paragrafın seviyesine göre etkin stili.</summary>
    private ParagraphStyle Style(Paragraph paragraph)
    {
        var info = Info(paragraph);
        // A copy of pPr, or an empty one, is passed with the level so the style chain can resolve
        // inherited values for that level.
        var source = info.Source.Element(Ooxml.A + "pPr") is { } p ? new XElement(p) : new XElement(Ooxml.A + "pPr");
        return new ParagraphStyle(_layout.Chain.Levels(source, info.Level));
    }

    /// <summary>
    /// Gives each paragraph its own ParaInfo. A paragraph with none takes a clone of the previous
    /// paragraph's, or an empty level 0 one. A paragraph sharing its predecessor's instance is
    /// given a clone, so a later level or pPr change affects only that paragraph.
    /// </summary>
    private ParaInfo Info(Paragraph paragraph)
    {
        var previous = paragraph.PreviousBlock as Paragraph;
        if (paragraph.Tag is not ParaInfo info)
        {
            info = (previous?.Tag as ParaInfo)?.Clone() ?? new ParaInfo(ShapeOps.Paragraph(""), 0);
            paragraph.Tag = info;
        }
        else if (previous?.Tag == info)
        {
            info = info.Clone();
            paragraph.Tag = info;
        }
        return info;
    }

    /// <summary>
    /// Level is kept apart from the lvl attribute in Source; Commit writes Level into lvl.
    /// </summary>
    private sealed class ParaInfo(XElement source, int level)
    {
        public XElement Source { get; set; } = source;
        public int Level { get; set; } = level;
        public ParaInfo Clone() => new(new XElement(Source), Level);
    }

    private void ApplyParagraphFormat(Paragraph paragraph, bool first)
    {
        var style = Style(paragraph);
        // marL and indent are parsed as integers and converted with Ooxml.Px; a missing or
        // unreadable value counts as 0.
        double marL = Ooxml.Px(long.TryParse(style.Attr("marL"), out var m) ? m : 0);
        double indent = Ooxml.Px(long.TryParse(style.Attr("indent"), out var i) ? i : 0);
        bool hasBullet = style.Bullet()?.Name.LocalName is "buChar" or "buAutoNum";
        double defaultSize = DefaultSize(style);

        var algn = style.Attr("algn") switch
        {
            "ctr" => TextAlignment.Center,
            "r" => TextAlignment.Right,
            "just" or "dist" => TextAlignment.Justify,
            _ => TextAlignment.Left
        };
        // Each property below is assigned only when it differs, so repeated calls from DrawBullets
        // leave the document alone once its formatting matches the style.
        if (paragraph.TextAlignment != algn) paragraph.TextAlignment = algn;

        double ratio = 1;
        // spcPct is in thousandths of a percent, and the body's line reduction is subtracted from
        // it. For example, val 90000 with reduction 0.1 gives 0.8, and a paragraph whose largest
        // run is 24 px gets 1.2 × 24 × 0.8 = 23.04 px lines. An empty paragraph uses the level's
        // default size instead.
        if (style.Child("lnSpc")?.Child("spcPct") is { } spc) ratio = (spc.AttrDouble("val") ?? 100000) / 100000.0;
        ratio -= _layout.Body.LineReduction;
        double bigFont = paragraph.Inlines.OfType<Run>().Select(r => r.FontSize).DefaultIfEmpty(defaultSize).Max();
        double lineHeight = Math.Max(1, 1.2 * bigFont * ratio);
        // The IsNaN test is needed because the default LineHeight is NaN and a NaN difference
        // never exceeds 0.01.
        if (Math.Abs(paragraph.LineHeight - lineHeight) > 0.01 || double.IsNaN(paragraph.LineHeight))
            paragraph.LineHeight = lineHeight;
        if (paragraph.LineStackingStrategy != LineStackingStrategy.BlockLineHeight)
            paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;

        // The first paragraph gets no space before it. Both spacings are worked out against the
        // largest font in the paragraph.
        double before = first ? 0 : TextRenderer.Spacing(style.Child("spcBef"), bigFont);
        double after = TextRenderer.Spacing(style.Child("spcAft"), bigFont);
        // With a bullet, text starts at marL and the label is drawn at marL + indent. Without a
        // bullet, a negative indent pulls the start back, floored at 0: marL 48 px and indent −24
        // px give 24 px without a bullet and 48 px with one.
        double left = hasBullet ? marL : Math.Max(0, indent < 0 ? marL + indent : marL);
        var margin = new Thickness(left, before, 0, after);
        if (paragraph.Margin != margin) paragraph.Margin = margin;

        // A probe run with no rPr yields the level's inherited size, family, brush, weight and
        // style, which become the paragraph defaults. Runs without their own values pick them up
        // from here.
        var rpr = TextRenderer.Run("x", null, style, _layout.Chain, _layout.Body, _ctx, out var size, out var family, out var brush);
        if (paragraph.FontSize != size) paragraph.FontSize = size;
        if (!Equals(paragraph.FontFamily, family)) paragraph.FontFamily = family;
        var foreground = (paragraph.Foreground as SolidColorBrush)?.Color;
        // Brushes are compared by color, so an equal color in a new brush instance does not
        // replace the existing one.
        if (foreground != (brush as SolidColorBrush)?.Color) paragraph.Foreground = brush;
        if (paragraph.FontWeight != rpr.FontWeight) paragraph.FontWeight = rpr.FontWeight;
        if (paragraph.FontStyle != rpr.FontStyle) paragraph.FontStyle = rpr.FontStyle;
    }

    /// <summary>
    /// Returns the first latin typeface found in a level's defRPr, in the order of style.Levels, or
    /// null when no level sets one.
    /// </summary>
    private static string? FirstLatin(ParagraphStyle style)
    {
        foreach (var element in style.Levels)
            if (element?.Child("defRPr")?.Child("latin")?.Attr("typeface") is { } face) return face;
        return null;
    }

    /// <summary>
    /// sz is in hundredths of a point, defaulting to 1800. It is scaled by the body font scale and
    /// converted to px: 18 pt at scale 1 gives 24 px, and at scale 0.9 gives 21.6 px.
    /// </summary>
    private double DefaultSize(ParagraphStyle style) =>
        (double.TryParse(style.RunAttr(null, "sz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var sz) ? sz : 1800) / 100.0
        * _layout.Body.FontScale * 96.0 / 72.0;

    private void QueueBullets()
    {
        if (_bulletsQueued) return;
        _bulletsQueued = true;
        Box.Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before drawing, so document changes made by DrawBullets itself
            // can queue at most one further pass.
            _bulletsQueued = false;
            DrawBullets();
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    private void DrawBullets()
    {
        // Labels are rebuilt from scratch on every pass. The same pass also reapplies paragraph
        // formatting, so level and pPr changes and newly typed paragraphs pick up their style.
        _bullets.Children.Clear();
        var counters = new Dictionary<int, int>();
        bool first = true;
        foreach (var paragraph in Box.Document.Blocks.OfType<Paragraph>())
        {
            var info = Info(paragraph);
            var style = Style(paragraph);
            var bullet = style.Bullet();
            bool hasText = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Length > 0;
            string? label = null;
            if (bullet?.Name.LocalName == "buChar" && hasText)
                label = bullet.Attr("char") ?? "•";
            else if (bullet?.Name.LocalName == "buAutoNum" && hasText)
            {
                // Numbering is counted per level. Levels 0, 0, 1, 0, all auto-numbered with no
                // startAt, give 1, 2, 1, 3 because the level 1 paragraph does not reset level 0.
                // An empty numbered paragraph gets no label and does not advance the count.
                int n = counters.TryGetValue(info.Level, out var c) ? c + 1 : bullet.AttrInt("startAt") ?? 1;
                counters[info.Level] = n;
                label = TextRenderer.AutoNumber(bullet.Attr("type") ?? "arabicPeriod", n);
            }
            // Any paragraph that is not auto-numbered restarts the count for its own level.
            if (bullet?.Name.LocalName != "buAutoNum") counters.Remove(info.Level);
            ApplyParagraphFormat(paragraph, first);
            first = false;

            if (label == null) continue;
            var rect = paragraph.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            // A paragraph without a laid-out position yet yields an empty rect and gets no label
            // on this pass.
            if (rect.IsEmpty) continue;

            double marL = Ooxml.Px(long.TryParse(style.Attr("marL"), out var m2) ? m2 : 0);
            double indent = Ooxml.Px(long.TryParse(style.Attr("indent"), out var n2) ? n2 : 0);
            var run = paragraph.Inlines.OfType<Run>().FirstOrDefault();
            double size = run?.FontSize ?? paragraph.FontSize;
            // buSzPct is in thousandths of a percent of the first run's size; val 75000 on a 24 px
            // run gives an 18 px label.
            if (style.BulletChild("buSzPct") is { } pct) size *= (pct.AttrDouble("val") ?? 100000) / 100000.0;
            FontFamily family;
            // buFont is honored only for character bullets. Numbers use the first run's font, or
            // the paragraph's font when there is no run.
            if (style.BulletChild("buFont") is { } bf && bf.Attr("typeface") is { } face && bullet!.Name.LocalName == "buChar")
                family = TextRenderer.Font(_ctx.Theme.Font(face));
            else
                family = run?.FontFamily ?? paragraph.FontFamily;
            Brush brush;
            if (style.BulletChild("buClr") is { } bc && _ctx.Color(bc) is { } bColor)
                brush = TextRenderer.Frozen(bColor);
            else
                brush = run?.Foreground ?? Brushes.Black;

            var text = new TextBlock
            {
                Text = label,
                FontFamily = family,
                FontSize = Math.Max(1, size),
                Foreground = brush
            };
            Canvas.SetLeft(text, Math.Max(0, marL + indent));
            // The label sits at the hanging position (marL + indent, at least 0) and is vertically
            // centered by treating its height as 1.25 × size. A rect with top 10 and height 30 and
            // a 20 px label gives top 10 + (30 − 25) / 2 = 12.5.
            Canvas.SetTop(text, rect.Top + (rect.Height - size * 1.25) / 2);
            _bullets.Children.Add(text);
        }
    }

    // ------------------------------------------------------------------ commands

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            // Tab changes the level when the selection spans several paragraphs, or when the caret
            // sits at a paragraph start with nothing selected. Shift+Tab always lowers the level.
            // In any other case Tab reaches the box, which accepts tabs as text.
            bool multi = SelectedParagraphs().Count > 1;
            bool atStart = Box.Selection.IsEmpty && Box.CaretPosition.GetOffsetToPosition(Box.CaretPosition.Paragraph?.ContentStart) == 0;
            if (multi || atStart || Keyboard.Modifiers == ModifierKeys.Shift)
            {
                ChangeLevel(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Escape ends the session through the editor and asks it to commit.
            _editor.EndTextEdit(commit: true);
            e.Handled = true;
        }
    }

    /// <summary>Seçimdeki paragraflar; seçim bulunamazsa imlecin paragrafı.</summary>
    public List<Paragraph> SelectedParagraphs()
    {
        // Walks the top-level paragraphs from the selection start's paragraph to its end's. If the
        // start paragraph is not among them, the list stays empty and the caret's paragraph is
        // used instead.
        var start = Box.Selection.Start.Paragraph;
        var end = Box.Selection.End.Paragraph;
        var list = new List<Paragraph>();
        bool inside = false;
        foreach (var block in Box.Document.Blocks.OfType<Paragraph>())
        {
            if (block == start) inside = true;
            if (inside) list.Add(block);
            if (block == end) break;
        }
        if (list.Count == 0 && Box.CaretPosition.Paragraph is { } p) list.Add(p);
        return list;
    }

    /// <summary>Seçili paragrafların seviyesini değiştirir; boyutu açıkça verilmemiş run'lar yeni
    /// seviyenin varsayılan boyutunu alır.</summary>
    public void ChangeLevel(int delta)
    {
        foreach (var paragraph in SelectedParagraphs())
        {
            var info = Info(paragraph);
            // The level is clamped to 0–8. Runs whose source rPr sets sz keep their size, while
            // runs with no source XML or no sz take the new level's default.
            info.Level = Math.Clamp(info.Level + delta, 0, 8);
            var style = Style(paragraph);
            foreach (var run in paragraph.Inlines.OfType<Run>())
            {
                if ((run.Tag as XElement)?.Element(Ooxml.A + "rPr")?.Attr("sz") != null) continue;
                run.FontSize = DefaultSize(style);
            }
        }
        HasChanges = true;
        QueueBullets();
    }

    /// <summary>Seçili paragrafların pPr öğesine değişikliği uygular; pPr yoksa eklenir.</summary>
    public void ChangeParagraphs(Action<XElement> change)
    {
        foreach (var paragraph in SelectedParagraphs())
        {
            var info = Info(paragraph);
            // Edits go to the paragraph's ParaInfo copy, not the shape; Commit writes them out.
            // Because Info gives each paragraph its own copy, a change never leaks to a neighbour.
            var pPr = info.Source.Element(Ooxml.A + "pPr");
            if (pPr == null)
            {
                pPr = new XElement(Ooxml.A + "pPr");
                info.Source.AddFirst(pPr);
            }
            change(pPr);
        }
        HasChanges = true;
        QueueBullets();
    }

    /// <summary>Seçime bir biçim özelliği uygular.</summary>
    public void Apply(DependencyProperty property, object? value)
    {
        Box.Selection.ApplyPropertyValue(property, value);
        HasChanges = true;
        // Focus goes back to the box so typing continues in the editor after a formatting command.
        Box.Focus();
    }

    // ------------------------------------------------------------------ commit

    /// <summary>Düzenlenen metni şeklin txBody'sine geri yazar ve otomatik sığdırmayı uygular.</summary>
    public void Commit()
    {
        var shape = _tag.Element;
        var txBody = shape.Element(Ooxml.P + "txBody");
        if (txBody == null)
        {
            // A shape without txBody gets one with empty bodyPr and lstStyle. An existing txBody
            // keeps those, and only its a:p children are replaced.
            txBody = new XElement(Ooxml.P + "txBody", new XElement(Ooxml.A + "bodyPr"), new XElement(Ooxml.A + "lstStyle"));
            shape.Add(txBody);
        }

        foreach (var pr in txBody.Elements(Ooxml.A + "p").ToList()) pr.Remove();

        foreach (var paragraph in Paragraphs(Box.Document.Blocks))
        {
            var info = Info(paragraph);
            var style = Style(paragraph);
            var para = new XElement(Ooxml.A + "p");
            var pPr = info.Source.Element(Ooxml.A + "pPr") is { } orig ? new XElement(orig) : new XElement(Ooxml.A + "pPr");
            // lvl is removed for level 0. pPr is written only if it still has attributes or
            // children, so a plain level 0 paragraph gets no pPr.
            pPr.SetAttributeValue("lvl", info.Level == 0 ? null : info.Level);
            if (pPr.HasAttributes || pPr.HasElements) para.Add(pPr);

            XElement? last = null;
            foreach (var inline in Flatten(paragraph.Inlines))
            {
                if (inline is LineBreak lb)
                {
                    // A break takes a copy of the rPr of the preceding written run or field. A
                    // break before any run falls back to its own source rPr, if any.
                    para.Add(new XElement(Ooxml.A + "br", last == null ? (lb.Tag as XElement)?.Element(Ooxml.A + "rPr") : new XElement(last)));
                    continue;
                }
                if (inline is not Run run) continue;
                if (run.Text.Length == 0) continue;

                // A field is written back unchanged only when its shown text equals its stored
                // a:t; any other field text is written as ordinary runs.
                if ((run.Tag as XElement)?.Name.LocalName == "fld"
                    && run.Text == ((run.Tag as XElement)!.Element(Ooxml.A + "t")?.Value ?? ""))
                {
                    // Unchanged field: the original <a:fld> is written back.
                    para.Add(new XElement((XElement)run.Tag!));
                    last = ((XElement)run.Tag!).Element(Ooxml.A + "rPr");
                    continue;
                }

                var rPr = RunProperties(run, (run.Tag as XElement)?.Element(Ooxml.A + "rPr"), style);
                last = rPr;
                // A vertical tab (U+000B) inside run text becomes an a:br carrying the same rPr:
                // "a\vb" gives r(a), br, r(b), and empty pieces produce no a:r.
                var parts = run.Text.Split('\u000B');
                for (int k = 0; k < parts.Length; k++)
                {
                    if (k > 0) para.Add(new XElement(Ooxml.A + "br", new XElement(rPr)));
                    if (parts[k].Length > 0)
                        para.Add(new XElement(Ooxml.A + "r", new XElement(rPr), new XElement(Ooxml.A + "t", parts[k])));
                }
            }
            // endParaRPr copies the last rPr written in the paragraph. Without one, it takes the
            // source paragraph's endParaRPr or a new one with lang tr-TR, and the dirty attribute
            // is always dropped.
            var endRpr = last == null
                ? (info.Source.Element(Ooxml.A + "endParaRPr") is { } sourceEnd ? new XElement(sourceEnd)
                   : new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR")))
                : new XElement(Ooxml.A + "endParaRPr", last.Attributes(), last.Elements());

            endRpr.SetAttributeValue("dirty", null);
            para.Add(endRpr);
            txBody.Add(para);
        }
        // A document with no paragraphs still leaves one empty a:p, since a txBody requires at
        // least one paragraph.
        if (!txBody.Elements(Ooxml.A + "p").Any()) txBody.Add(ShapeOps.Paragraph(""));

        HasChanges = false;
        AutoFit(shape, txBody);
    }

    /// <summary>
    /// Yields paragraphs in document order, descending into list items and sections; other block
    /// types contribute nothing.
    /// </summary>
    private static IEnumerable<Paragraph> Paragraphs(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph paragraph: yield return paragraph; break;
                case List list: foreach (var item in list.ListItems) foreach (var p in Paragraphs(item.Blocks)) yield return p; break;
                case Section section: foreach (var p in Paragraphs(section.Blocks)) yield return p; break;
            }
        }
    }

    /// <summary>
    /// Spans are flattened so their runs are written directly. Properties read from a Run still
    /// reflect values it inherits from an enclosing span.
    /// </summary>
    private static IEnumerable<Inline> Flatten(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Span span) { foreach (var nested in Flatten(span.Inlines)) yield return nested; continue; }
            yield return inline;
        }
    }

    private XElement RunProperties(Run run, XElement? source, ParagraphStyle style)
    {
        const string letters = "tr-TR";
        // Starts from a copy of the source rPr, or a new one with lang tr-TR, and drops the dirty
        // and err markers.
        var rPr = source == null ? new XElement(Ooxml.A + "rPr", new XAttribute("lang", letters)) : new XElement(source);
        rPr.SetAttributeValue("dirty", null);
        rPr.SetAttributeValue("err", null);

        var auto = (double.TryParse(style.RunAttr(null, "sz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var sz) ? sz : 1800) / 100.0;
        // px is converted to points and the body font scale is divided out, and a non-zero
        // baseline divides by a further 0.67. The result is rounded to half a point, and sz is
        // left out when it is within 0.25 pt of the inherited size and the source had no sz. 24 px
        // at scale 1 is 18 pt, which matches an inherited 1800 and is omitted; 32 px at scale 0.8
        // gives 30 pt, so sz 3000.
        double effective = run.FontSize * 72.0 / 96.0 / Math.Max(0.01, _layout.Body.FontScale);
        if (style.RunAttr(rPr, "baseline") is { } b && b != "0")
            effective /= 0.67;
        var rounded = Math.Round(effective * 2) / 2;
        rPr.SetAttributeValue("sz", Math.Abs(rounded - auto) < 0.25 && source?.Attr("sz") == null ? null : (int)Math.Round(rounded * 100));

        // Any weight of 600 or more counts as bold, and a value of "1" or "true" counts as
        // inherited on. SetFlag writes b or i only when the run differs from the style.
        SetFlag(rPr, "b", run.FontWeight.ToOpenTypeWeight() >= 600, style.RunAttr(null, "b") is "1" or "true");
        SetFlag(rPr, "i", run.FontStyle == FontStyles.Italic, style.RunAttr(null, "i") is "1" or "true");

        bool underline = run.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
        string? uStyle = style.RunAttr(null, "u");
        bool underlineDefault = uStyle is { } u && u != "none";
        // An underline that differs from the style is written as sng or none. When it matches, an
        // explicit u is removed unless the rPr has a hlinkClick.
        if (underline != underlineDefault)
            rPr.SetAttributeValue("u", underline ? "sng" : "none");
        else if (rPr.Attr("u") != null && rPr.Element(Ooxml.A + "hlinkClick") == null)
            rPr.SetAttributeValue("u", null);

        bool strike = run.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
        string? sStyle = style.RunAttr(null, "strike");
        bool strikeDefault = sStyle is "sngStrike" or "dblStrike";
        // Only sngStrike and dblStrike count as an inherited strike; a mismatch writes sngStrike
        // or noStrike.
        if (strike == strikeDefault) rPr.SetAttributeValue("strike", null);
        else rPr.SetAttributeValue("strike", strike ? "sngStrike" : "noStrike");

        var defaultFont = _ctx.Theme.Font(FirstLatin(style) ?? _layout.Chain.FontRefFont);
        // Only the part of the family source after the last '#' is compared as the face name.
        var fontParts = run.FontFamily.Source.Split('#');
        var effectiveFont = fontParts[^1];
        var keptFont = source?.Element(Ooxml.A + "latin")?.Attr("typeface");
        var keptEffective = keptFont == null ? defaultFont : _ctx.Theme.Font(keptFont);
        // Nothing changes while the run's face equals the kept face, which is the source's latin
        // resolved through the theme or else the default. A change back to the default face
        // removes latin; any other face is written as latin.
        if (!string.Equals(effectiveFont, keptEffective, StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(effectiveFont, defaultFont, StringComparison.OrdinalIgnoreCase))
                rPr.Element(Ooxml.A + "latin")?.Remove();
            else
                ShapeOps.SetChild(rPr, new XElement(Ooxml.A + "latin", new XAttribute("typeface", effectiveFont)), new[] { "latin" });
        }

        if (run.Foreground is SolidColorBrush foreground)
        {
            // Color is written only when it differs from what the source rPr already gives. A
            // color equal to the style default removes every fill so the run inherits it; any
            // other color becomes a solidFill.
            TextRenderer.Run("x", source, style, _layout.Chain, _layout.Body, _ctx, out _, out _, out var keptBrush);
            if ((keptBrush as SolidColorBrush)?.Color != foreground.Color)
            {
                TextRenderer.Run("x", null, style, _layout.Chain, _layout.Body, _ctx, out _, out _, out var defaultBrush);
                if ((defaultBrush as SolidColorBrush)?.Color == foreground.Color)
                {
                    foreach (var fill in rPr.Elements().Where(e => e.Name.LocalName is "solidFill" or "gradFill" or "noFill").ToList())
                        fill.Remove();
                }
                else
                    ShapeOps.SetChild(rPr, new XElement(Ooxml.A + "solidFill", ShapeOps.Rgb(foreground.Color)),
                        new[] { "solidFill", "gradFill", "noFill", "pattFill" });
            }
        }

        // Only a background with non-zero alpha is written as a highlight.
        if (run.Background is SolidColorBrush highlightBrush && highlightBrush.Color.A > 0)
            ShapeOps.SetChild(rPr, new XElement(Ooxml.A + "highlight", ShapeOps.Rgb(highlightBrush.Color)), new[] { "highlight" });
        else if (run.Background == null && source?.Element(Ooxml.A + "highlight") == null)
            rPr.Element(Ooxml.A + "highlight")?.Remove();

        return rPr;
    }

    /// <summary>
    /// Writes the flag only when it differs from the inherited value. A bold run under a bold
    /// default removes b, and a plain run under a bold default writes b="0".
    /// </summary>
    private static void SetFlag(XElement rPr, string name, bool shown, bool inherited)
    {
        if (shown == inherited) rPr.SetAttributeValue(name, null);
        else rPr.SetAttributeValue(name, shown ? "1" : "0");
    }

    /// <summary>bodyPr'a göre sığdırma: "spAutoFit" ise şeklin yüksekliği metne göre ayarlanır,
    /// "normAutofit" ise metin kutuya sığana kadar fontScale/lnSpcReduction hesaplanır.</summary>
    private void AutoFit(XElement shape, XElement txBody)
    {
        // spAutoFit takes precedence. normAutofit applies only when the body shrinks on overflow,
        // and its result is written only if bodyPr contains a normAutofit element.
        var bodyPr = txBody.Element(Ooxml.A + "bodyPr");
        bool spAutoFit = bodyPr?.Element(Ooxml.A + "spAutoFit") != null;
        bool normAutofit = !spAutoFit && _layout.Body.ShrinkOnOverflow;
        if (!spAutoFit && !normAutofit) return;

        var size = _tag.Bounds.Size;
        var rect = _layout.TextRect;

        if (spAutoFit)
        {
            // The shape grows or shrinks so the measured text height plus the space outside the
            // text rectangle fits, with a minimum of 8. With height 100, text rect 90 and text
            // measuring 130, the new height is 140. The raw height is scaled by the same ratio as
            // the display height, and X, Y and width are kept.
            double natural = MeasureHeight(1, bodyPr, txBody, rect.Size);
            double overhang = size.Height - rect.Height;
            double final = Math.Max(natural + overhang, 8);
            if (Math.Abs(final - size.Height) > 0.5)
                ShapeOps.SetBounds(shape, new Rect(_tag.Raw.X, _tag.Raw.Y, _tag.Raw.Width,
                    final * (_tag.Raw.Height / Math.Max(0.01, size.Height))));
            return;
        }

        double scale = 1;
        while (scale > 0.25 && MeasureHeight(scale, bodyPr, txBody, rect.Size) > rect.Height + 0.5) scale -= 0.025;
        var normAutofitElement = bodyPr?.Element(Ooxml.A + "normAutofit");
        if (bodyPr == null || normAutofitElement == null) return;
        // Both values are written in hundred-thousandths, and both are removed at full scale. Line
        // reduction is twice the shrink, capped at 0.2: scale 0.95 gives fontScale 95000 and
        // lnSpcReduction 10000, and scale 0.9 gives 90000 and 20000.
        normAutofitElement.SetAttributeValue("fontScale", scale >= 0.999 ? null : (int)Math.Round(scale * 100000));
        normAutofitElement.SetAttributeValue("lnSpcReduction",
            scale >= 0.999 ? null : (int)Math.Round(Math.Min(0.2, (1 - scale) * 2) * 100000));
    }

    /// <summary>
    /// Renders the txBody with the trial scale, using the same line reduction formula as AutoFit
    /// and the session's insets and wrap. The first child of the two nested grids is measured at
    /// its own width, or unbounded when that width is NaN, and the top and bottom insets are added
    /// to its desired height.
    /// </summary>
    private double MeasureHeight(double scale, XElement? bodyPr, XElement txBody, Size size)
    {
        var body = BodyProps.From([bodyPr]);
        body.FontScale = scale;
        body.LineReduction = scale < 1 ? Math.Min(0.2, (1 - scale) * 2) : 0;
        body.Left = _layout.Body.Left;
        body.Right = _layout.Body.Right;
        body.Top = _layout.Body.Top;
        body.Bottom = _layout.Body.Bottom;
        body.Wrap = _layout.Body.Wrap;
        var result = ((Grid)((Grid)TextRenderer.Render(txBody, _layout.Chain, body, size, _ctx)).Children[0]).Children[0];
        double width = ((FrameworkElement)result).Width;
        result.Measure(new Size(double.IsNaN(width) ? double.PositiveInfinity : width, double.PositiveInfinity));
        return result.DesiredSize.Height + body.Top + body.Bottom;
    }
}
