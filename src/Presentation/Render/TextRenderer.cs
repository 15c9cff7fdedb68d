using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render {
    public static partial class TextRenderer {
        private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

        // Fonts Office installs per user are absent from the system font collection that
        // FontFamily(name) resolves from. The installed family names are collected once per
        // process; a name that is not among them is looked up in the per-user cloud font cache
        // folder and loaded from there via a URI-source FontFamily (".#name" relative to the
        // directory, with a trailing separator). Nothing matched => plain FontFamily(name).
        private static readonly Dictionary<string, FontFamily> Fonts
            = new(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string>? _installed;

        public static FontFamily Font(string name) {
            if (Fonts.TryGetValue(name, out var cached))
                return cached;
            // One enumeration, then a HashSet for the rest of the session.
            _installed ??= System.Windows.Media.Fonts.SystemFontFamilies.SelectMany(f => f.FamilyNames.Values.Append(f.Source))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            FontFamily? resolved = null;
            if (!_installed.Contains(name)) {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "FontCache", "4", "CloudFonts", name);
                if (Directory.Exists(dir))
                    resolved = new FontFamily(new Uri(dir + Path.DirectorySeparatorChar), "./#" + name);
            }
            // Every result, including the system fallback, is cached by name (case-insensitive),
            // so the folder check runs at most once per name.
            Fonts[name] = resolved ??= new FontFamily(name);
            return resolved;
        }

        public static FrameworkElement Render(XElement txBody, TextStyleChain chain,
                                              BodyProps body, Size rect, RenderContext ctx, string? prompt = null) {
            var stack = new StackPanel();
            var paragraphs = Ooxml.Children(txBody, "p").ToList();
            bool vertical = body.Vertical is "vert" or "vert270" or "eaVert" or "mongolianVert" or "wordArtVert";
            double widthPx = (vertical ? rect.Height : rect.Width) - body.Left - body.Right;
            // No run or field carries text and a prompt is given: preview the prompt, dimmed, in
            // the first paragraph's style (nothing is written back to the document).
            if (paragraphs.All(p => !p.Elements().Any(e =>
                    (e.Name.LocalName is "r" or "fld") && (Ooxml.Child(e, "t")?.Value.Length ?? 0) > 0))
                && !string.IsNullOrEmpty(prompt)) {
                // An empty body gets a bare a:p so the prompt still renders. The preview copies
                // endParaRPr attributes into a run's rPr so the prompt takes the empty paragraph's
                // size and font.
                var p = paragraphs.FirstOrDefault() ?? new XElement(Ooxml.A + "p");
                var preview = new XElement(p.Name,
                    p.Element(Ooxml.A + "pPr"),
                    new XElement(Ooxml.A + "r", p.Element(Ooxml.A + "endParaRPr") is { } rpr
                        ? new XElement(Ooxml.A + "rPr", rpr.Attributes()) : null,
                        new XElement(Ooxml.A + "t", prompt)));
                // An empty numbering map is passed, so the prompt preview never affects real
                // auto-number counters.
                var tb = Paragraph(preview, chain, body, ctx, widthPx, new(), first: true);
                tb.Opacity = 0.55;
                stack.Children.Add(tb);
            } else {
                // buAutoNum counters run per level across the whole shape (ECMA-376 18.3.1.4),
                // reset when a shallower level starts: e.g. numbered headings with bulleted items
                // underneath must keep counting after each item of the sub-list.
                var auto = new Dictionary<int, int>();
                for (int i = 0; i < paragraphs.Count; i++)
                    stack.Children.Add(Paragraph(paragraphs[i], chain, body, ctx, widthPx, auto, i == 0));
            }
            // In vertical text the available width comes from the shape height. Width is kept at
            // least 1 px so a tiny or negative inset cannot give a negative width.
            stack.Width = Math.Max(1, (vertical ? rect.Height : rect.Width) - body.Left - body.Right);
            if (!body.Wrap)
                stack.Width = double.NaN; // clipped, never wrapped: width = longest line
            stack.VerticalAlignment = body.Anchor switch {
                "ctr" => VerticalAlignment.Center,
                "b" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            };
            // Wrapped stacks fill the padded inner width; unwrapped ones are placed by the first
            // paragraph's alignment.
            stack.HorizontalAlignment = body.Wrap ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            if (!body.Wrap) {
                // Only the first paragraph's inherited algn places an unwrapped stack. An empty
                // body gives null, which maps to Left.
                string algn = paragraphs.Select(p => new ParagraphStyle(chain.Levels(Ooxml.Child(p, "pPr"),
                    Ooxml.AttrInt(Ooxml.Child(p, "pPr"), "lvl") ?? 0)).Attr("algn")).FirstOrDefault();
                stack.HorizontalAlignment = algn switch {
                    "ctr" => HorizontalAlignment.Center,
                    "r" => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Left
                };
            }

            var root = new Grid { Width = rect.Width, Height = rect.Height, ClipToBounds = false };
            var padded = new Grid { Margin = new Thickness(body.Left, body.Top, body.Right, body.Bottom) };
            padded.Children.Add(stack);
            if (vertical) {
                // bodyPr vert rotates about the shape center WITHOUT scaling (ECMA-376
                // ST_TextVerticalType): the pre-rotation width must be the shape HEIGHT, i.e.
                // width and height swap roles; the inner padding moves onto the stack.
                padded.Width = Math.Max(1, rect.Height);
                padded.Height = Math.Max(1, rect.Width);
                padded.Margin = new Thickness(0);
                stack.Margin = new Thickness(body.Left, body.Top, body.Right, body.Bottom);
                padded.LayoutTransform = new System.Windows.Media.RotateTransform(
                    body.Vertical == "vert270" ? 270 : 90);
                padded.HorizontalAlignment = HorizontalAlignment.Center;
                padded.VerticalAlignment = VerticalAlignment.Center;
            }
            root.Children.Add(padded);
            return root;
        }

        private static FrameworkElement Paragraph(XElement p, TextStyleChain chain,
                                                   BodyProps body, RenderContext ctx, double width,
                                                   Dictionary<int, int> numbering, bool first) {
            var pPr = Ooxml.Child(p, "pPr");
            // Levels outside 0..8 are clamped, because the list styles only define lvl1pPr to
            // lvl9pPr.
            int level = Math.Clamp(Ooxml.AttrInt(pPr, "lvl") ?? 0, 0, 8);
            var pStyle = new ParagraphStyle(chain.Levels(pPr, level));
            // marL and indent are EMU values converted to pixels. An unparsable or missing value
            // counts as 0.
            double marL = Ooxml.Px(long.TryParse(pStyle.Attr("marL"), out var ml) ? ml : 0);
            double indent = Ooxml.Px(long.TryParse(pStyle.Attr("indent"), out var id) ? id : 0);

            var block = new TextBlock {
                TextWrapping = body.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextAlignment = pStyle.Attr("algn") switch {
                    "ctr" => TextAlignment.Center,
                    "r" => TextAlignment.Right,
                    // just / dist (ECMA-376 ST_TextAlignType) stretch every line to the shape
                    // width rather than rendering as left
                    "just" or "dist" or "justLow" or "thaiDist" => TextAlignment.Justify,
                    _ => TextAlignment.Left
                }
            };
            // Ideal formatting keeps glyph positions scale-independent. This matters because the
            // result may be rotated or scaled as a whole.
            TextOptions.SetTextFormattingMode(block, TextFormattingMode.Ideal);

            double fs = 0;
            FontFamily? first2 = null;
            Brush? anyColor = null;
            bool any = false;
            foreach (var item in p.Elements()) {
                string? t;
                switch (item.Name.LocalName) {
                    case "r" or "fld":
                        t = Ooxml.Child(item, "t")?.Value ?? "";
                        if (item.Name.LocalName == "fld")
                            t = Field(Ooxml.Attr(item, "type"), t, ctx);
                        var run = Run(t, Ooxml.Child(item, "rPr"), pStyle, chain, body, ctx,
                                      out double runSize, out var runFont,
                                      out var runBrush);
                        block.Inlines.Add(run);
                        fs = Math.Max(fs, runSize);
                        // Only the first run's font and brush are kept. They become the fallback
                        // for the bullet typeface, bullet colour and line metrics.
                        first2 ??= runFont;
                        anyColor ??= runBrush;
                        any = true;
                        break;
                    case "br":
                        // a line break's own run properties still count towards the line size
                        Run(" ", Ooxml.Child(item, "rPr"), pStyle, chain, body, ctx,
                            out double brSize, out _, out _);
                        fs = Math.Max(fs, brSize);
                        block.Inlines.Add(new LineBreak());
                        break;
                }
            }
            // A paragraph without runs still takes its size, font and color from a:endParaRPr,
            // via a zero-width space, so it keeps its line height instead of collapsing.
            var endRPr = Ooxml.Child(p, "endParaRPr");
            if (!any) {
                // The zero-width space carries endParaRPr formatting without adding visible text.
                // Because "any" stays false, the paragraph gets no bullet or number.
                var s = Run("\u200B", endRPr, pStyle, chain, body, ctx,
                            out double s2, out var s3, out var brush);
                block.Inlines.Add(s);
                fs = Math.Max(fs, s2);
                first2 ??= s3;
                anyColor ??= brush;
            }
            // No run reported a size, so 24 px is used as the line-size base.
            if (fs <= 0)
                fs = 24;
            if (first2 == null)
                first2 = Font(ctx.Theme.MinorLatin);

            double mult = 1.0;
            if (pStyle.Child("lnSpc") is { } ln) {
                if (Ooxml.Child(ln, "spcPct") is { } pctN)
                    mult = (double)(Ooxml.AttrDouble(pctN, "val") ?? 100000) / 100000; // ECMA-376 ST_TextSpacingPercentOrPct: thousandths of a percent
                else if (Ooxml.Child(ln, "spcPts") is { } ptsN) {
                    // An exact point line height replaces the percentage path entirely. 1800 → 18
                    // pt → 24 px. Because LineHeight is then set, the NaN branch below is skipped,
                    // so the autofit reduction does not apply to it.
                    block.LineHeight = Math.Max(1, (Ooxml.AttrDouble(ptsN, "val") ?? 1200) / 100 * 96 / 72);
                    block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                }
            }
            // normAutofit line-spacing reduction
            mult -= body.LineReduction;
            if (double.IsNaN(block.LineHeight)) {
                block.LineHeight = Math.Max(1, 1.2 * fs * mult);
                block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            }

            // Space before is dropped for the first paragraph, so the text starts flush with the
            // top inset. Space after is always applied.
            double spcBefore = first ? 0 : Spacing(pStyle.Child("spcBef"), fs);
            double spcAfter = Spacing(pStyle.Child("spcAft"), fs);
            var row = new Grid { Margin = new Thickness(0, spcBefore, 0, spcAfter) };
            var bullet = pStyle.Bullet();
            string? bulletText = null;
            if (bullet?.Name.LocalName == "buChar" && any) {
                bulletText = Ooxml.Attr(bullet, "char") ?? "•";
            } else if (bullet?.Name.LocalName == "buAutoNum" && any) {
                int n = Ooxml.AttrInt(bullet, "startAt") ?? 1;
                // The first numbered paragraph at a level starts at startAt (default 1). Later
                // ones add 1 to the stored value and ignore their own startAt until the counter is
                // removed.
                int next = numbering.TryGetValue(level, out var prev) ? prev + 1 : n;
                numbering[level] = next;
                bulletText = AutoNumber(Ooxml.Attr(bullet, "type") ?? "arabicPeriod", next);
            }
            // A non-numbered paragraph ends its level's count; deeper counters restart (18.3.1.4)
            if (bullet?.Name.LocalName is not "buAutoNum" or null)
                numbering.Remove(level);
            // Starting a shallower level clears every deeper counter. For example, "1. / a. / b. /
            // 2. / a." restarts the inner list at a.
            foreach (int deeper in numbering.Keys.Where(k => k > level).ToList())
                numbering.Remove(deeper);

            if (bulletText != null) {
                var bulletFont = pStyle.BulletChild(["buFont", "buFontTx"]) is { Name.LocalName: "buFont" } font
                    && Ooxml.Attr(font, "typeface") is { } face
                    ? Font(ctx.Theme.Font(face)) : first2;
                double bulletSize = fs;
                if (pStyle.BulletChild(["buSzPct", "buSzPts", "buSzTx"]) is { } sz)
                    bulletSize = sz.Name.LocalName switch {
                        "buSzPct" => fs * (Ooxml.AttrDouble(sz, "val") ?? 100000) / 100000,
                        "buSzPts" => (Ooxml.AttrDouble(sz, "val") ?? 1800) / 100 * 96 / 72,
                        _ => fs
                    };
                var bulletClr = pStyle.BulletChild(["buClr", "buClrTx"]);
                var bulletBrush = bulletClr is { Name.LocalName: "buClr" }
                    && ctx.Color(bulletClr) is { } bc
                    ? Frozen(bc) : anyColor ?? Brushes.Black;
                // Auto numbers ignore buFont and always use the first run's typeface.
                if (bullet!.Name.LocalName == "buAutoNum")
                    bulletFont = first2; // numbers take the body typeface
                var marker = new TextBlock {
                    Text = bulletText!,
                    FontFamily = bulletFont!,
                    FontSize = Math.Max(1, bulletSize),
                    Foreground = bulletBrush,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(Math.Max(0, marL + indent), 0, 0, 0)
                };
                // LineHeight is always set at this point, so the marker shares the text's line
                // box. The ascent-gap branch only runs if that ever changes.
                if (!double.IsNaN(block.LineHeight)) {
                    marker.LineHeight = block.LineHeight;
                    marker.LineStackingStrategy = block.LineStackingStrategy;
                } else if (bulletSize < fs) {
                    // a smaller marker in a default line box sits above the text line; push it
                    // down by the ascent gap.
                    marker.Margin = new Thickness(marker.Margin.Left,
                        (first2!.LineSpacing * fs - bulletFont!.LineSpacing * bulletSize) * 0.7, 0, 0);
                }
                row.Children.Add(marker);
                block.Margin = new Thickness(marL, 0, 0, 0);
            } else {
                // negative indent: the line's first text starts marL+indent from the text frame
                // (ECMA-376 ST_TextIndent - negative values outdent the first line)
                block.Margin = new Thickness(Math.Max(0, indent < 0 ? marL + indent : marL), 0, 0, 0);
            }
            if (body.Wrap)
                block.Width = Math.Max(1, width - block.Margin.Left);
            row.Children.Add(block);
            return row;
        }

        /// <summary>
        /// spcPts is in hundredths of a point: 600 → 6 pt → 8 px at 96 dpi. spcPct is in
        /// thousandths of a percent of a 1.2 × font-size line: 50000 with 20 px text → 12 px. A
        /// missing element gives 0.
        /// </summary>
        public static double Spacing(XElement? spacing, double fontSizePx) {
            if ((spacing != null ? Ooxml.Child(spacing, "spcPts") : null) is { } pts)
                return (Ooxml.AttrDouble(pts, "val") ?? 0) / 100 * 96 / 72; // 1/100 pt
            if ((spacing != null ? Ooxml.Child(spacing, "spcPct") : null) is { } pct)
                return fontSizePx * 1.2 * (Ooxml.AttrDouble(pct, "val") ?? 0) / 100000;
            return 0;
        }

        private static string Field(string? type, string text, RenderContext ctx) {
            // Slide numbers use invariant digits regardless of the UI culture.
            if (type == "slidenum")
                return ctx.SlideNumber.ToString(CultureInfo.InvariantCulture);
            // A date field whose stored text is empty is filled with today's date in tr-TR
            // day.month.year form. A field with existing text keeps it.
            if (type?.StartsWith("datetime", StringComparison.Ordinal) == true && text.Length == 0)
                return DateTime.Today.ToString("dd.MM.yyyy", Turkish);
            return text;
        }

        // ECMA-376 ST_TextAutonumberScheme (18.18.23): alpha/roman, circled numerals for 1..20
        public static string AutoNumber(string type, int n) {
            // The prefix of the scheme name chooses the numeral form. circleNum uses the circled
            // digits U+2460..U+2473 only for 1..20; outside that range, and for any unrecognised
            // prefix, it falls back to invariant Arabic digits.
            string body = type.StartsWith("alphaLc", StringComparison.Ordinal) ? Alpha(n).ToLowerInvariant()
                : type.StartsWith("alphaUc", StringComparison.Ordinal) ? Alpha(n)
                : type.StartsWith("romanLc", StringComparison.Ordinal) ? Roman(n).ToLowerInvariant()
                : type.StartsWith("romanUc", StringComparison.Ordinal) ? Roman(n)
                : type.StartsWith("circleNum", StringComparison.Ordinal) && n is >= 1 and <= 20 ? ((char)(0x2460 + n - 1)).ToString()
                : n.ToString(CultureInfo.InvariantCulture);
            var prefix = body;
            // The suffix of the scheme name chooses the punctuation: alphaLcParenR with 3 → "c)",
            // romanUcPeriod with 4 → "IV.", arabicParenBoth with 12 → "(12)".
            body = type.EndsWith("ParenBoth", StringComparison.Ordinal) ? "(" + prefix + ")"
                 : type.EndsWith("ParenR", StringComparison.Ordinal) ? prefix + ")"
                 : type.EndsWith("Period", StringComparison.Ordinal) ? prefix + "."
                 : type.EndsWith("Minus", StringComparison.Ordinal) ? "- " + prefix + " -"
                 : prefix; // Plain / Plain2..4
            return body;
        }

        /// <summary>
        /// Bijective base 26 with no zero digit: 1 → A, 26 → Z, 27 → AA, 28 → AB, 702 → ZZ, 703 →
        /// AAA. Values below 1 are raised to 1, so the result is never empty.
        /// </summary>
        private static string Alpha(int n) {
            string s = "";
            n = Math.Max(1, n);
            for (; n > 0; n = (n - 1) / 26)
                s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        /// <summary>
        /// Greedy subtraction over the descending value table: 1994 → M, CM, XC, IV → MCMXCIV. A
        /// value of zero or less skips every loop and returns an empty string.
        /// </summary>
        private static string Roman(int n) {
            (int v, string s)[] map = {
                (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"),
                (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
            };
            var b = new StringBuilder();
            foreach (var (v, s) in map)
                while (n >= v) {
                    b.Append(s);
                    n -= v;
                }
            return b.ToString();
        }

        public static SolidColorBrush Frozen(Color color) {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }
    }

    // Style chain for a paragraph, innermost first: paragraph pPr → shape lstStyle → layout →
    // master levels (ECMA-376 CT_TextListStyle), with a null slot where the fontRef applies.
    public sealed class TextStyleChain {
        private readonly List<XElement> _lists;
        private readonly int _fontRefAt;

        public TextStyleChain(List<XElement> lists, int fontRefAt,
                              Color? fontRefColor, string? fontRefFont) {
            _lists = lists;
            _fontRefAt = fontRefAt;
            FontRefColor = fontRefColor;
            FontRefFont = fontRefFont;
        }

        public Color? FontRefColor { get; }
        public string? FontRefFont { get; }

        /// <summary>
        /// The returned order is innermost first. The paragraph's own pPr comes first, if present,
        /// then one entry per list style that has this level. A null entry is inserted at the
        /// fontRef position, so callers must accept nulls.
        /// </summary>
        public List<XElement?> Levels(XElement? paragraphPPr, int level) {
            // Null layers are legitimate chain entries: they mark where the fontRef applies.
            string lvl = $"lvl{level + 1}pPr";
            var levels = new List<XElement?>(_lists.Count + 2);
            if (paragraphPPr != null)
                levels.Add(paragraphPPr);
            for (int i = 0; i < _lists.Count; i++) {
                // fontRef slot before the list it precedes
                if (i == _fontRefAt)
                    levels.Add(null);
                XElement? lc = _lists[i];
                var lp = lc != null ? Ooxml.Child(lc, lvl) : null;
                if (lp != null)
                    levels.Add(lp);
                else if (level == 0) {
                    // a level-0 paragraph falls back to the list style's defPPr
                    var deflt = lc != null ? Ooxml.Child(lc, "defPPr") : null;
                    if (deflt != null)
                        levels.Add(deflt);
                }
            }
            // fontRef slot after all lists when it comes last
            if (_fontRefAt >= _lists.Count)
                levels.Add(null);
            return levels;
        }
    }
}
