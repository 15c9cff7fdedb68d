using System.Globalization;
using System.Windows.Media;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>How a conditional format renders one covered cell: the interior it wants
/// to paint, the font it recolours the text to and whether it makes it bold, plus a
/// data-bar the grid draws as part of its background. Mirrors the portion of Excel's
/// DXF the formatter honours (ECMA-376 §18.8.37); a field is set only where the rule
/// carries it, so the grid falls through to its own rendering elsewhere.</summary>
public sealed record CfVisual(Brush? Fill, Brush? Font, bool Bold, double Bar, Brush? BarBrush);

/// <summary>Evaluates a sheet's conditional-formatting ranges against the workbook's
/// cell values. The parsed rules are kept until <see cref="Invalidate"/> drops them,
/// which the host calls whenever the sheet changes; until then, formatting trails
/// the displayed values rather than inventing any.
///
/// One instance serves one sheet; the rules are read once and kept. Rules that cannot
/// be honoured — an expression that no longer parses, a data bar over no numbers —
/// fall back to a missing render, never a fabricated one.</summary>
public sealed class CfEngine
{
    private readonly IXLWorksheet sheet;

    /// <summary>The sheet's revision, incremented when a cache edit invalidates the
    /// parsed ranges. A caller holding a Version delimits its memoisation with it
    /// (an entry stored before a bump was a miss).</summary>
    public int Version { get; private set; }

    /// <summary>
    /// Dropping the list also drops every per-rule cache (numbers, average, counts, R1C1) because
    /// they live on the Rule objects, so the next read rebuilds them all against current values.
    /// </summary>
    public void Invalidate() { rules = null; Version++; }

    private List<Rule>? rules;

    public CfEngine(IXLWorksheet worksheet) => sheet = worksheet;

    /// <summary>The sheet's rules in the order ClosedXML lists them, with their ranges
    /// parsed once; a failure while reading keeps the rules read so far.</summary>
    private List<Rule> Rules
    {
        get
        {
            // The list is built once and cached even when reading fails partway, so a partial list
            // stays in use until Invalidate clears it.
            if (rules is not null) return rules;
            rules = new List<Rule>();
            try
            {
                foreach (var cf in sheet.ConditionalFormats)
                    rules.Add(new Rule(cf, cf.Ranges
                        .Select(r => ((IXLAddressable)r).RangeAddress).ToList()));
            }
            catch (Exception) { }
            return rules;
        }
    }

    /// <summary>Whether any rule reaches the cell — the cheaper test for the render
    /// path, read before asking for the full evaluation.</summary>
    public bool Covers(int row, int column)
        => Rules.Any(rule => rule.Contains(row, column));

    /// <summary>The formatting a cell's rules call for, merged in rule order, or
    /// null when none applies. Attributes merge top-down, the first rule to set one
    /// keeping it; a matching rule that carries StopIfTrue ends the merge there.
    /// Rules that fail to evaluate — an expression that won't evaluate, a malformed
    /// data bar — are skipped rather than drawn, so their ranges stay unformatted.</summary>
    public CfVisual? Evaluate(int row, int column)
    {
        var rules = Rules;
        if (rules.Count == 0) return null;
        Brush? fill = null, font = null, bar = null;
        bool bold = false, any = false;
        double barLength = 0;
        IXLCell? cell = null;
        foreach (var rule in rules)
        {
            if (!rule.Contains(row, column)) continue;
            // The cell is fetched only once a rule covers it, so cells outside every range never
            // touch the sheet.
            cell ??= sheet.Cell(row, column);
            try
            {
                var cf = rule.Format;
                switch (cf.ConditionalFormatType)
                {
                    case XLConditionalFormatType.ColorScale:
                        if (fill is null && NumberOf(cell) is { } scaled
                            && ScaleColor(rule, scaled) is { } color)
                        { fill = Frozen(color); any = true; }
                        break;
                    case XLConditionalFormatType.DataBar:
                        // A non-zero length means an earlier data bar already claimed the cell;
                        // the first one that produces a length keeps it.
                        if (barLength == 0 && NumberOf(cell) is { } v)
                        {
                            barLength = BarLength(rule, v);
                            bar = cf.Colors.TryGetValue(1, out var barColor)
                                ? SheetColors.Brush(barColor, sheet.Workbook) : null;
                            // Used when the rule has no colour at index 1 or it doesn't resolve,
                            // so a data bar always has some brush to draw with.
                            bar ??= Frozen(Color.FromRgb(99, 142, 198));
                            // A zero-length bar does not on its own make the result non-null.
                            any |= barLength > 0;
                        }
                        break;
                    case XLConditionalFormatType.IconSet:
                        break;
                    default:
                        if (!Matches(rule, cell)) break;
                        var s = cf.Style;
                        if (fill is null && s.Fill.PatternType != XLFillPatternValues.None)
                            fill = SheetColors.Brush(s.Fill.BackgroundColor, sheet.Workbook);
                        if (font is null && s.Font.FontColor is { HasValue: true } fc
                            && !(fc.ColorType == XLColorType.Color
                                 && fc.Color.ToArgb() == System.Drawing.Color.Black.ToArgb()))
                            font = SheetColors.Brush(fc, sheet.Workbook);
                        // Bold only accumulates: any matching rule that sets it keeps the text
                        // bold, even after an earlier rule set other attributes.
                        bold |= s.Font.Bold;
                        any = true;
                        // Returns what has been merged so far. Later rules, including colour
                        // scales and data bars, are never consulted for this cell.
                        if (cf.StopIfTrue) return new CfVisual(fill, font, bold, barLength, bar);
                        break;
                }
            }
            catch (Exception) { }
        }
        return any ? new CfVisual(fill, font, bold, barLength, bar) : null;
    }

    private bool Matches(Rule rule, IXLCell cell)
    {
        var cf = rule.Format;
        var value = SafeCell.Value(cell);
        var text = Display(cell);
        switch (cf.ConditionalFormatType)
        {
            case XLConditionalFormatType.CellIs:
                {
                    var a = Operand(cf, 1, cell);
                    var b = Operand(cf, 2, cell);
                    return cf.Operator switch
                    {
                        XLCFOperator.Between => a is not null && b is not null
                            && Compare(value, a.Value) >= 0 && Compare(value, b.Value) <= 0,
                        XLCFOperator.NotBetween => a is not null && b is not null
                            && (Compare(value, a.Value) < 0 || Compare(value, b.Value) > 0),
                        XLCFOperator.Equal => a is not null && Compare(value, a.Value) == 0,
                        XLCFOperator.NotEqual => a is not null && Compare(value, a.Value) != 0,
                        XLCFOperator.GreaterThan => a is not null && Compare(value, a.Value) > 0,
                        XLCFOperator.LessThan => a is not null && Compare(value, a.Value) < 0,
                        XLCFOperator.EqualOrGreaterThan => a is not null && Compare(value, a.Value) >= 0,
                        XLCFOperator.EqualOrLessThan => a is not null && Compare(value, a.Value) <= 0,
                        _ => false,
                    };
                }
            case XLConditionalFormatType.ContainsText:
                {
                    var needle = Text(cf, 1);
                    // An empty needle never matches here. In NotContainsText an empty needle is
                    // contained in every string, so that rule never matches.
                    return needle is not null && needle.Length > 0
                        && text.Contains(needle, StringComparison.CurrentCultureIgnoreCase);
                }
            case XLConditionalFormatType.NotContainsText:
                {
                    var needle = Text(cf, 1);
                    return needle is not null && !text.Contains(needle, StringComparison.CurrentCultureIgnoreCase);
                }
            case XLConditionalFormatType.StartsWith:
                {
                    var needle = Text(cf, 1);
                    return needle is not null && text.StartsWith(needle, StringComparison.CurrentCultureIgnoreCase);
                }
            case XLConditionalFormatType.EndsWith:
                {
                    var needle = Text(cf, 1);
                    return needle is not null && text.EndsWith(needle, StringComparison.CurrentCultureIgnoreCase);
                }
            case XLConditionalFormatType.IsBlank:
                // Text that is only whitespace counts as blank.
                return text.Trim().Length == 0;
            case XLConditionalFormatType.NotBlank:
                return text.Trim().Length > 0;
            case XLConditionalFormatType.IsError:
                return value.IsError;
            case XLConditionalFormatType.NotError:
                return !value.IsError;
            case XLConditionalFormatType.IsDuplicate:
            case XLConditionalFormatType.IsUnique:
                {
                    // An empty cell is neither a duplicate nor unique.
                    if (text.Length == 0) return false;
                    var count = rule.Counts ??= CountValues(rule);
                    // The key goes through the same folding as CountValues, so case and
                    // surrounding spaces don't split one value into two.
                    bool duplicate = count.TryGetValue(Key(text), out var occurrences) && occurrences > 1;
                    return cf.ConditionalFormatType == XLConditionalFormatType.IsUnique
                        ? !duplicate : duplicate;
                }
            case XLConditionalFormatType.Top10:
                {
                    if (NumberOf(cell) is not { } number) return false;
                    var values = rule.Numbers ??= CollectNumbers(rule);
                    if (values.Count == 0) return false;
                    int wanted = cf.Values.TryGetValue(1, out var given) && int.TryParse(given?.Value, out var parsed)
                        ? parsed : 10;
                    // Percent mode example: 8 numbers at 25% gives floor(2.0), so 2 are taken.
                    // With 3 numbers at 10%, floor(0.3) is 0 and Math.Max raises it to 1.
                    int take = cf.Percent
                        ? Math.Max(1, (int)Math.Floor(values.Count * wanted / 100.0))
                        : Math.Min(wanted, values.Count);
                    // The values are sorted ascending, so the cutoff is the take-th value from the
                    // chosen end. Ties with the cutoff also match, so more than N cells can light
                    // up.
                    return cf.Bottom ? number <= values[take - 1] : number >= values[values.Count - take];
                }
            case XLConditionalFormatType.AboveAverage:
                {
                    if (NumberOf(cell) is not { } number) return false;
                    var values = rule.Numbers ??= CollectNumbers(rule);
                    // A range of no numbers has no average to compare against, so
                    // even above-average matches nothing rather than dividing by zero.
                    if (values.Count == 0) return false;
                    // The mean is over every number in the rule's ranges and is computed once per
                    // rule. Only values strictly above it match.
                    double average = rule.Average ??= values.Average();
                    return number > average;
                }
            case XLConditionalFormatType.Expression:
                return ExpressionTrue(rule, cell);
            default:
                return false;
        }
    }

    /// <summary>Whether an expression rule's formula holds at a cell. The formula is
    /// written relative to the first area's first cell, so it is turned into R1C1 form
    /// once per rule and shifted back to A1 form at each covered cell before the sheet
    /// evaluates it; a boolean result or a non-zero number counts as true.</summary>
    private bool ExpressionTrue(Rule rule, IXLCell cell)
    {
        // The R1C1 form is computed once per rule and anchored at the first area's top-left cell.
        // A missing or empty formula, or a rule with no areas, leaves it null, and the rule never
        // matches.
        rule.R1C1 ??= rule.Format.Values.TryGetValue(1, out var given)
            && given?.Value is { Length: > 0 } text && rule.Areas.Count > 0
                ? ClosedXML.Parser.FormulaConverter.ToR1C1(text.TrimStart('='),
                    rule.Areas[0].FirstAddress.RowNumber, rule.Areas[0].FirstAddress.ColumnNumber)
                : null;
        if (rule.R1C1 is null) return false;
        var a1 = ClosedXML.Parser.FormulaConverter.ToA1(rule.R1C1, cell.Address.RowNumber, cell.Address.ColumnNumber);
        var value = sheet.Evaluate(a1);
        // A boolean result is used as it is. Otherwise only a non-zero number is true, so text,
        // errors and blanks are false.
        return value.IsBoolean ? value.GetBoolean() : value.IsNumber && value.GetNumber() != 0;
    }

    /// <summary>Folds text for the duplicates test: trimmed and lower-cased under the
    /// tr-TR culture.</summary>
    private static string Key(string text)
        => text.Trim().ToLower(CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>The cell's text as the sheet displays it (the format the workbook
    /// deposited applied through the same formatter the body grid uses), so text rules
    /// test what the user reads rather than the raw value.</summary>
    private static string Display(IXLCell cell)
    { try { return CellDisplay.Format(cell); } catch (Exception) { return ""; } }

    /// <summary>Every occurrence of each distinct displayed value across the rule's
    /// ranges, counted once per hit so a duplicate anywhere hits every member. Cached
    /// on the rule until the rules are invalidated.</summary>
    private Dictionary<string, int> CountValues(Rule rule)
    {
        var counts = new Dictionary<string, int>();
        foreach (var area in rule.Areas)
            foreach (var c in sheet.Range(area).CellsUsed())
            {
                var text = Display(c);
                if (text.Length == 0) continue;
                var key = Key(text);
                // Each occurrence adds one. A key with a count above 1 marks every cell that shows
                // it as a duplicate.
                counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;
            }
        return counts;
    }

    /// <summary>Every numeric value the rule's ranges hold, ascending, once per rule
    /// (top-N, above-average and thresholds share it), read through NumberOf.</summary>
    private List<double> CollectNumbers(Rule rule)
    {
        var numbers = new List<double>();
        foreach (var area in rule.Areas)
            foreach (var c in sheet.Range(area).CellsUsed())
                if (NumberOf(c) is { } n) numbers.Add(n);
        // The ascending order is required: Threshold reads the minimum and maximum from the ends,
        // Top10 indexes from either end, and Percentile interpolates by rank.
        numbers.Sort();
        return numbers;
    }

    /// <summary>A cell's value as a number: its number, date serial or time span in
    /// days, else null.</summary>
    private static double? NumberOf(IXLCell cell)
    {
        try
        {
            var value = cell.Value;
            return value.IsNumber ? value.GetNumber()
                : value.IsDateTime ? value.GetDateTime().ToOADate()
                : value.IsTimeSpan ? value.GetTimeSpan().TotalDays
                : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The literal a format element carries as its expression (Excel stores
    /// a quoted string for text operands), unquoted.</summary>
    private static string? Text(IXLConditionalFormat f, int index)
    {
        if (!f.Values.TryGetValue(index, out var given) || given?.Value is not { } text) return null;
        // Example: the stored text "a""b" (surrounding quotes included) becomes a"b. Text without
        // surrounding quotes is returned unchanged.
        return text.Length >= 2 && text[0] == '"' && text[^1] == '"'
            ? text[1..^1].Replace("\"\"", "\"") : text;
    }

    /// <summary>A comparison operand as a typed value: a number literal in invariant
    /// spelling, quoted text, or a formula ClosedXML evaluates against the sheet at
    /// the cell (the raw text when it won't evaluate).</summary>
    private XLCellValue? Operand(IXLConditionalFormat f, int index, IXLCell cell)
    {
        if (!f.Values.TryGetValue(index, out var given) || given?.Value is not { Length: > 0 } text) return null;
        // Invariant parsing reads "1.5" as one and a half whatever the current culture is.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return number;
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            return text[1..^1].Replace("\"\"", "\"");
        // The formula is evaluated at the cell's address so relative references resolve there. If
        // evaluation throws, the raw text is compared as text instead.
        try { return sheet.Evaluate(text, cell.Address.ToString()); }
        catch (Exception) { return text; }
    }

    /// <summary>Cell value versus operand, numerically when both are numeric (serials
    /// included) and otherwise as case-insensitive text — Excel's ordering (numbers
    /// below text, regardless of which value side a cell holds). Blank reads as 0 or ""
    /// whichever the operand is. Text is compared under the tr-TR culture.</summary>
    private static int Compare(XLCellValue value, XLCellValue operand)
    {
        static double? Num(XLCellValue v) => v.IsBlank ? 0
            : v.IsNumber ? v.GetNumber()
            : v.IsDateTime ? v.GetDateTime().ToOADate()
            : v.IsTimeSpan ? v.GetTimeSpan().TotalDays
            : null;
        // A blank against a text operand skips the numeric path and compares as "" against the
        // text.
        if (Num(value) is { } a && Num(operand) is { } b && !(value.IsBlank && operand.IsText))
            return a.CompareTo(b);
        // Example: the cell 5 against the operand "abc" gives -1, and "abc" against 5 gives 1,
        // whichever side holds the text.
        if ((value.IsNumber && operand.IsText) || (value.IsText && operand.IsNumber))
            return value.IsNumber ? -1 : 1;
        string Texted(XLCellValue v) => v.IsBlank ? "" : v.ToString(CultureInfo.CurrentCulture);
        return string.Compare(Texted(value), Texted(operand), CultureInfo.GetCultureInfo("tr-TR"),
            CompareOptions.IgnoreCase);
    }

    /// <summary>One band's threshold value: Minimum and Maximum are the range's lowest
    /// and highest numbers; Number is the literal; Percent lies that share of the way
    /// from min to max; Percentile uses linear interpolation (Excel's PERCENTILE.INC);
    /// Formula evaluates against the sheet, falling back to
    /// <paramref name="fallback"/> when it won't evaluate to a number.</summary>
    private double Threshold(Rule rule, int index, double fallback)
    {
        var cf = rule.Format;
        var values = rule.Numbers ??= CollectNumbers(rule);
        if (values.Count == 0) return fallback;
        var min = values[0];
        var max = values[values.Count - 1];
        // If the rule gives no content type, band 1 defaults to the range minimum and later bands
        // to the maximum.
        var kind = cf.ContentTypes.TryGetValue(index, out var k) ? k
            : index == 1 ? XLCFContentType.Minimum : XLCFContentType.Maximum;
        cf.Values.TryGetValue(index, out var given);
        string text = given?.Value ?? "";
        // If the text doesn't parse, literal stays 0, so Number, Percent and Percentile thresholds
        // then read as 0, as min, and as the minimum value respectively.
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var literal);
        return kind switch
        {
            XLCFContentType.Minimum => min,
            XLCFContentType.Maximum => max,
            XLCFContentType.Number => literal,
            XLCFContentType.Percent => min + (max - min) * literal / 100.0,
            XLCFContentType.Percentile => Percentile(values, literal / 100.0),
            XLCFContentType.Formula => sheet.Evaluate(text) is { } v && v.IsNumber ? v.GetNumber() : fallback,
            _ => fallback,
        };
    }

    /// <summary>The q-th quantile, linearly interpolated between neighbours (Excel's
    /// PERCENTILE.INC).</summary>
    private static double Percentile(List<double> sorted, double fraction)
    {
        // Example: sorted [10, 20, 30, 40] at 0.5 gives rank 1.5, so the result is 20 + (30 − 20)
        // × 0.5 = 25. Clamping keeps the rank inside the list.
        var rank = (sorted.Count - 1) * Math.Clamp(fraction, 0, 1);
        int lower = (int)Math.Floor(rank);
        int upper = Math.Min(lower + 1, sorted.Count - 1);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
    }

    /// <summary>Interpolates a two- or three-colour scale at a value: the bands' colours
    /// in index order. When a colour doesn't resolve through the sheet's palette the
    /// scale yields nothing and the grid keeps its own colour.</summary>
    private Color? ScaleColor(Rule rule, double value)
    {
        var cf = rule.Format;
        var workbook = sheet.Workbook;
        var stops = new List<(double At, Color Color)>();
        for (int i = 1, n = cf.Colors.Count; i <= n; i++)
        {
            Color? color = cf.Colors.TryGetValue(i, out var c)
                ? SheetColors.Resolve(c, workbook) : null;
            // Any stop whose colour doesn't resolve cancels the whole scale rather than leaving a
            // gap in it.
            if (color is not { } resolved) return null;
            // Fallback values 0 and 1 apply only when a threshold can't be computed.
            stops.Add((Threshold(rule, i, i == 1 ? 0 : 1), resolved));
        }
        if (stops.Count < 2) return null;
        if (value <= stops[0].At) return stops[0].Color;
        for (int i = 1; i < stops.Count; i++)
            if (value <= stops[i].At)
            {
                var span = stops[i].At - stops[i - 1].At;
                // When two stops coincide, the span is zero, and t = 1 takes the upper colour
                // without dividing by zero.
                var t = span <= 0 ? 1 : (value - stops[i - 1].At) / span;
                return Mix(stops[i - 1].Color, stops[i].Color, t);
            }
        return stops[^1].Color;
    }

    /// <summary>
    /// Only red, green and blue are blended; the result is always opaque. Example: mixing 0 and 255
    /// at t = 0.5 gives Math.Round(127.5) = 128, since Math.Round rounds halves to the even
    /// neighbour.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>The filled proportion a data bar shows for a cell's value: scaled
    /// between the rule's two thresholds (the range's minimum and maximum by default).
    /// Proportions start low enough to stay visible, saturating at the maximum threshold.</summary>
    private double BarLength(Rule rule, double value)
    {
        var min = Threshold(rule, 1, 0);
        var max = Threshold(rule, 2, 1);
        // When the thresholds coincide or are inverted there is no scale, so every cell gets a
        // half-length bar.
        if (max <= min) return 0.5;
        var raw = Math.Clamp((value - min) / (max - min), 0, 1);
        // Example: min 0, max 200 and value 50 give a raw value of 0.25 and a length of 0.1 +
        // 0.225 = 0.325. The minimum itself still shows 0.1 of a bar.
        return 0.1 + 0.9 * raw;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot change, so one instance can be shared across cells and used from
        // other threads.
        brush.Freeze();
        return brush;
    }

    private sealed class Rule
    {
        public Rule(IXLConditionalFormat format, List<IXLRangeAddress> areas)
        { Format = format; Areas = areas; }

        public IXLConditionalFormat Format { get; }
        public List<IXLRangeAddress> Areas { get; }
        public List<double>? Numbers;
        public double? Average;
        public Dictionary<string, int>? Counts;
        public string? R1C1;

        /// <summary>
        /// Bounds are inclusive on all four sides, and a cell in any one of the areas counts as
        /// covered.
        /// </summary>
        public bool Contains(int row, int column) => Areas.Any(a =>
            row >= a.FirstAddress.RowNumber && row <= a.LastAddress.RowNumber
            && column >= a.FirstAddress.ColumnNumber && column <= a.LastAddress.ColumnNumber);
    }
}
