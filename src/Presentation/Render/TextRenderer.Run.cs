using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render {
    public static partial class TextRenderer {
        /// <summary>
        /// One text run with its effective properties: the run's rPr, else the paragraph levels'
        /// defRPr, else the shape's fontRef (at its slot in the chain). sz is in hundredths of a
        /// point and is scaled by normAutofit's fontScale; superscript and subscript runs shrink
        /// to two thirds.
        /// </summary>
        internal static System.Windows.Documents.Run Run(string text, XElement? rPr, ParagraphStyle style,
                                                         TextStyleChain chain, BodyProps body, RenderContext ctx,
                                                         out double sizePx, out FontFamily font, out Brush brush) {
            var run = new System.Windows.Documents.Run(text);
            double pt = (double.TryParse(style.RunAttr(rPr, "sz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var sz) ? sz : 1800) / 100;
            sizePx = Math.Max(1, pt * body.FontScale * 96 / 72);
            double baseline = double.TryParse(style.RunAttr(rPr, "baseline"), NumberStyles.Float, CultureInfo.InvariantCulture, out var bl) ? bl : 0;
            double drawn = sizePx;
            if (baseline != 0) {
                drawn = sizePx * 0.67;
                run.BaselineAlignment = baseline > 0 ? BaselineAlignment.Superscript : BaselineAlignment.Subscript;
            }
            run.FontSize = drawn;
            if (style.RunAttr(rPr, "b") is "1" or "true")
                run.FontWeight = FontWeights.Bold;
            if (style.RunAttr(rPr, "i") is "1" or "true")
                run.FontStyle = FontStyles.Italic;
            var decorations = new TextDecorationCollection();
            if (style.RunAttr(rPr, "u") is { } u && u != "none")
                decorations.Add(TextDecorations.Underline);
            if (style.RunAttr(rPr, "strike") is { } s && s != "noStrike")
                decorations.Add(TextDecorations.Strikethrough);
            if (decorations.Count > 0)
                run.TextDecorations = decorations;

            // Typeface: the run's latin, else the first level that names one, else the fontRef font.
            string? face = Ooxml.Child(rPr, "latin")?.Attribute("typeface")?.Value;
            if (face == null)
                foreach (var level in style.Levels) {
                    if (level == null) {
                        face = chain.FontRefFont;
                        if (face != null) break;
                        continue;
                    }
                    if (Ooxml.Path(level, "defRPr", "latin")?.Attribute("typeface")?.Value is { } f) { face = f; break; }
                }
            font = Font(ctx.Theme.Font(face));
            run.FontFamily = font;

            // Colour: the run's solidFill, else the first level's, with the fontRef colour at its slot.
            Color? color = Ooxml.Child(rPr, "solidFill") is { } fill ? ctx.Color(fill) : null;
            if (color == null)
                foreach (var level in style.Levels) {
                    if (level == null) {
                        if (chain.FontRefColor is { } refColor) { color = refColor; break; }
                        continue;
                    }
                    if (Ooxml.Path(level, "defRPr", "solidFill") is { } lf && ctx.Color(lf) is { } lc) { color = lc; break; }
                }
            brush = Frozen(color ?? Colors.Black);
            run.Foreground = brush;
            if (Ooxml.Child(rPr, "highlight") is { } highlight && ctx.Color(highlight) is { } hc)
                run.Background = Frozen(hc);
            return run;
        }
    }
}
