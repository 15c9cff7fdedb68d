/*
 * Supplies preset looks, data bar colors and color scales for ClosedXML conditional formats,
 * applies them to rule styles or ranges, and turns existing rules back into short Turkish
 * descriptions and small WPF swatches. Describe formats stored values through Show, which prints
 * numbers with Turkish grouping and passes cell or formula text through FormulaText.ToLocal.
 * Sample and ToColor resolve workbook colors through SheetColors.Resolve and use white when that
 * gives nothing. Errors while describing or drawing are caught, so a rule that cannot be read
 * still gets its type name or a plain bordered box.
 */
using System.Windows;
using System.Windows.Media;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Conditional formatting building blocks: quick color presets, look descriptions
/// in Turkish and live swatches.
/// </summary>
public static class CfPresets
{
    /// <summary>Named rule presets with classic Excel looks.</summary>
    public sealed record Look(string Name, string? Fill, string? Font, bool Bold = false);

    /// <summary>
    /// Null Fill or Font means that part of the style is left as it is when the look is applied, so
    /// "Kırmızı metin" changes only the font color.
    /// </summary>
    public static readonly Look[] Looks =
    [
        new("Açık kırmızı dolgu ve koyu kırmızı metin", "#FFC7CE", "#9C0006"),
        new("Sarı dolgu ve koyu sarı metin", "#FFEB9C", "#9C5700"),
        new("Yeşil dolgu ve koyu yeşil metin", "#C6EFCE", "#006100"),
        new("Açık kırmızı dolgu", "#FFC7CE", null),
        new("Kırmızı metin", null, "#FF0000"),
        new("Kalın yazı", null, null, true),
    ];

    /// <summary>Data bar color presets; hex names are the Excel colors.</summary>
    public static readonly (string Name, string Hex)[] BarColors =
    [
        ("Mavi", "#638EC6"), ("Yeşil", "#63BE7B"), ("Kırmızı", "#F8696B"),
        ("Turuncu", "#FFB628"), ("Açık mavi", "#008AEF"), ("Mor", "#D6007B"),
    ];

    /// <summary>Color scale presets; low/mid/high hexes; 2 or 3 colors.</summary>
    public static readonly (string Name, string[] Colors)[] Scales =
    [
        ("Yeşil - Sarı - Kırmızı (büyük iyi)", ["#F8696B", "#FFEB84", "#63BE7B"]),
        ("Kırmızı - Sarı - Yeşil (küçük iyi)", ["#63BE7B", "#FFEB84", "#F8696B"]),
        ("Mavi - Beyaz - Kırmızı", ["#5A8AC6", "#FCFCFF", "#F8696B"]),
        ("Beyaz - Yeşil", ["#FCFCFF", "#63BE7B"]),
        ("Beyaz - Kırmızı", ["#FCFCFF", "#F8696B"]),
        ("Sarı - Yeşil", ["#FFEF9C", "#63BE7B"]),
    ];

    /// <summary>Applies a look to a rule style.</summary>
    public static void ApplyLook(IXLStyle style, Look look)
    {
        // Only the parts a look sets are written, so earlier settings on the style survive, and
        // Bold false never clears an existing bold.
        if (look.Fill is not null)
            style.Fill.SetBackgroundColor(XLColor.FromHtml(look.Fill));
        if (look.Font is not null)
            style.Font.SetFontColor(XLColor.FromHtml(look.Font));
        if (look.Bold)
            style.Font.SetBold();
    }

    /// <summary>Adds a data bar rule to a range.</summary>
    public static void AddDataBar(IXLRange range, string color)
    {
        // The bar runs from the range's lowest to its highest value, so each cell's bar length
        // follows its place between the two.
        range.AddConditionalFormat()
            .DataBar(XLColor.FromHtml(color))
            .LowestValue()
            .HighestValue();
    }

    /// <summary>Adds a 2 or 3 color scale rule to a range.</summary>
    public static void AddColorScale(IXLRange range, string[] colors)
    {
        IXLCFColorScaleMin scale = range.AddConditionalFormat().ColorScale();
        // Three colors add a midpoint at the 50th percentile; any other length is read as two
        // colors, so the array needs at least two entries and extra entries past two are ignored.
        if (colors.Length == 3)
        {
            scale.LowestValue(XLColor.FromHtml(colors[0]))
                 .Midpoint(XLCFContentType.Percentile, 50, XLColor.FromHtml(colors[1]))
                 .HighestValue(XLColor.FromHtml(colors[2]));
        }
        else
        {
            scale.LowestValue(XLColor.FromHtml(colors[0]))
                 .HighestValue(XLColor.FromHtml(colors[1]));
        }
    }

    /// <summary>Turkish Excel culture used to show literals like 1.234,56.</summary>
    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Turkish, Excel-like description of a rule.
    /// </summary>
    public static string Describe(IXLConditionalFormat f)
    {
        // Values is keyed from 1; a missing key or a null formula gives an empty string rather
        // than an exception.
        string V(int i) => f.Values.TryGetValue(i, out XLFormula? formula) && formula?.Value is { } raw
            ? Show(raw) : "";
        // Anything thrown while reading the operator, values or flags drops to the catch, which
        // returns only the rule type's enum name.
        try
        {
            // For Top10, Bottom picks "Son" or "İlk" and Percent moves the unit: value "10" with
            // Bottom and Percent gives "Son %10", with neither gives "İlk 10 öğe".
            return f.ConditionalFormatType switch
            {
                XLConditionalFormatType.CellIs => $"Hücre değeri {f.Operator switch
                {
                    XLCFOperator.GreaterThan => "> " + V(1),
                    XLCFOperator.LessThan => "< " + V(1),
                    XLCFOperator.EqualOrGreaterThan => ">= " + V(1),
                    XLCFOperator.EqualOrLessThan => "<= " + V(1),
                    XLCFOperator.Equal => "= " + V(1),
                    XLCFOperator.NotEqual => "<> " + V(1),
                    XLCFOperator.Between => V(1) + " ile " + V(2) + " arasında",
                    XLCFOperator.NotBetween => V(1) + " ile " + V(2) + " arasında değil",
                    _ => ""
                }}",
                XLConditionalFormatType.ContainsText => $"Metin şunu içeriyor: {V(1)}",
                XLConditionalFormatType.NotContainsText => $"Metin şunu içermiyor: {V(1)}",
                XLConditionalFormatType.StartsWith => $"Şununla başlıyor: {V(1)}",
                XLConditionalFormatType.EndsWith => $"Şununla bitiyor: {V(1)}",
                XLConditionalFormatType.IsDuplicate => "Yinelenen değerler",
                XLConditionalFormatType.IsUnique => "Benzersiz değerler",
                XLConditionalFormatType.IsBlank => "Boş hücreler",
                XLConditionalFormatType.NotBlank => "Boş olmayan hücreler",
                XLConditionalFormatType.IsError => "Hatalı hücreler",
                XLConditionalFormatType.NotError => "Hatasız hücreler",
                XLConditionalFormatType.Top10 => (f.Bottom ? "Son " : "İlk ")
                    + (f.Percent ? "%" : "") + V(1) + (f.Percent ? "" : " öğe"),
                XLConditionalFormatType.AboveAverage => "Ortalamanın üstündekiler",
                XLConditionalFormatType.ColorScale => "Renk ölçeği",
                XLConditionalFormatType.DataBar => "Veri çubuğu",
                XLConditionalFormatType.IconSet => "Simge kümesi (Zenmetix'da gösterilmez)",
                XLConditionalFormatType.Expression =>
                    "Formül: =" + FormulaText.ToLocal(f.Values.TryGetValue(1, out XLFormula? ex) ? ex?.Value ?? "" : ""),
                XLConditionalFormatType.TimePeriod => "Tarih koşulu",
                _ => f.ConditionalFormatType.ToString(),
            };
        }
        catch (Exception)
        {
            return f.ConditionalFormatType.ToString();
        }
    }

    /// <summary>
    /// Shows a raw stored literal the way Excel does: numbers with Turkish
    /// grouping, quoted text as stored; cell and formula text as a local formula.
    /// </summary>
    private static string Show(string raw)
    {
        // Stored numbers use invariant format, so they are parsed that way and printed with tr-TR
        // grouping and up to ten decimals: "1234.56" becomes "1.234,56" and "1000" becomes
        // "1.000".
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double n))
            return n.ToString("#,##0.##########", Turkish);
        // A value already wrapped in double quotes is a text literal and is returned with its
        // quotes kept.
        if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
            return raw;
        // An empty value, or one starting with a letter or '$', is treated as a reference or
        // formula and shown as "=" plus its local form, so "A1" is shown as "=" + ToLocal("A1");
        // anything else comes back unchanged.
        return raw.Length <= 0 || char.IsLetter(raw[0]) || raw[0] == '$'
            ? "=" + FormulaText.ToLocal(raw)
            : raw;
    }

    /// <summary>Small live swatch of how a rule looks.</summary>
    public static FrameworkElement Sample(IXLConditionalFormat f, XLWorkbook workbook)
    {
        // The same box is returned on every path, so a failure part way through still yields a
        // silver-bordered box with whatever was set before it.
        var box = new System.Windows.Controls.Border
        {
            Width = 90,
            Height = 20,
            BorderBrush = System.Windows.Media.Brushes.Silver,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        try
        {
            if (f.ConditionalFormatType == XLConditionalFormatType.ColorScale)
            {
                var stops = new GradientStopCollection();
                int n = f.Colors.Count;
                for (int i = 1; i <= n; i++)           // Colors keys start at 1
                {
                    Color col = ToColor(f.Colors[i], workbook);
                    // Stops are spread evenly from 0 to 1: three colors land at 0, 0.5 and 1; a
                    // single color sits at 0, which avoids dividing by zero.
                    stops.Add(new GradientStop(col, n == 1 ? 0 : (i - 1.0) / (n - 1)));
                }
                // Angle 0 draws the gradient left to right, low color first.
                box.Background = new LinearGradientBrush(stops, 0);
                return box;
            }
            if (f.ConditionalFormatType == XLConditionalFormatType.DataBar)
            {
                // Only the first stored color is drawn; when key 1 is absent, null is passed to
                // ToColor.
                Color bar = ToColor(f.Colors.TryGetValue(1, out XLColor? b1) ? b1 : null, workbook);
                // The bar color fades from full at the left edge to 48/255 opacity at 70%, then
                // white to the end, giving a bar that looks 70% filled.
                box.Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(bar, 0),
                    new GradientStop(Color.FromArgb(48, bar.R, bar.G, bar.B), 0.7),
                    new GradientStop(Colors.White, 0.7),
                    new GradientStop(Colors.White, 1),
                }, 0);
                return box;
            }
            IXLStyle st = f.Style;
            // The fill is painted only when the style has a pattern, otherwise the box keeps no
            // background.
            if (st.Fill.PatternType != XLFillPatternValues.None)
                box.Background = new SolidColorBrush(ToColor(st.Fill.BackgroundColor, workbook));
            var txt = new System.Windows.Controls.TextBlock
            {
                Text = "AaBbCc",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // White text is drawn black, so a white font, including ToColor's fallback for an
            // unresolved color, stays readable on the box.
            Color fc = ToColor(st.Font.FontColor, workbook);
            txt.Foreground = new SolidColorBrush(fc == Colors.White ? Colors.Black : fc);
            txt.FontWeight = st.Font.Bold ? FontWeights.Bold : FontWeights.Normal;
            box.Child = txt;
        }
        catch (Exception) { }
        return box;
    }

    /// <summary>
    /// A null result from SheetColors.Resolve becomes white, which Sample relies on for its text
    /// and fill.
    /// </summary>
    private static Color ToColor(XLColor? x, XLWorkbook workbook) =>
        SheetColors.Resolve(x, workbook) ?? Colors.White;
}
