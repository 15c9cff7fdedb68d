using System.Globalization;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Veri doğrulama: hücrenin kuralı, liste öğeleri, bir girişin kurala uyup uymadığı ve kuralın Türkçe tarifi.</summary>
public static class ValidationRules
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    // Entries are parsed by the same Turkish input rules as typing, on a scratch cell.
    private static readonly object ProbeGate = new();
    private static XLWorkbook? _probe;

    public static IXLDataValidation? RuleOf(IXLCell cell)
    {
        try
        {
            return cell.HasDataValidation ? cell.GetDataValidation() : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The items of a list rule: a literal list ("a,b,c") or the cells of a range or defined name.</summary>
    public static List<string> ListItems(IXLWorksheet ws, IXLDataValidation rule)
    {
        var source = (rule.Value ?? "").Trim();
        if (source.Length == 0) return [];
        if (source.StartsWith('"'))
            return source.Trim('"').Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var reference = source.TrimStart('=');
        try
        {
            IEnumerable<IXLRange> ranges;
            if (ws.Workbook.DefinedNames.TryGetValue(reference, out var name) || ws.DefinedNames.TryGetValue(reference, out name))
                ranges = name.Ranges;
            else if (reference.Contains('!'))
                ranges = [ws.Workbook.Range(reference)];
            else
                ranges = [ws.Range(reference)];
            return ranges.Where(r => r is not null)
                .SelectMany(r => r.CellsUsed(XLCellsUsedOptions.Contents))
                .Select(CellDisplay.Format).Where(s => s.Length > 0).Distinct().ToList();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            // No such range: a list of one literal item, as Excel shows it.
            return [reference];
        }
    }

    /// <summary>Whether the text may be written into the cell under the rule.</summary>
    public static bool Accepts(IXLCell cell, IXLDataValidation rule, string text)
    {
        if (text.Length == 0) return rule.IgnoreBlanks;
        // A formula's result is not known before it is written.
        if (text.StartsWith('=') && text.Length > 1) return true;
        var ws = cell.Worksheet;
        switch (rule.AllowedValues)
        {
            case XLAllowedValues.AnyValue:
            case XLAllowedValues.Custom:
                return true;
            case XLAllowedValues.List:
                return ListItems(ws, rule).Any(item => string.Equals(item, text.Trim(), StringComparison.CurrentCultureIgnoreCase));
            case XLAllowedValues.TextLength:
                return Compare(rule, ws, text.Length);
        }

        var value = Parse(text);
        double number;
        if (value.IsNumber) number = value.GetNumber();
        else if (value.IsDateTime) number = value.GetDateTime().ToOADate();
        else if (value.IsTimeSpan) number = value.GetTimeSpan().TotalDays;
        else return false;

        return rule.AllowedValues switch
        {
            XLAllowedValues.WholeNumber => number == Math.Floor(number) && Compare(rule, ws, number),
            XLAllowedValues.Time => number is >= 0 and < 1 && Compare(rule, ws, number),
            _ => Compare(rule, ws, number)
        };
    }

    /// <summary>The rule in words, e.g. "İzin verilen: 1 ile 10 arasında tam sayı."</summary>
    public static string Describe(IXLWorksheet ws, IXLDataValidation rule)
    {
        var kind = rule.AllowedValues switch
        {
            XLAllowedValues.WholeNumber => "tam sayı",
            XLAllowedValues.Decimal => "ondalık sayı",
            XLAllowedValues.Date => "tarih",
            XLAllowedValues.Time => "saat",
            XLAllowedValues.TextLength => "metin uzunluğu",
            _ => ""
        };
        switch (rule.AllowedValues)
        {
            case XLAllowedValues.List:
                return "İzin verilen değerler: " + string.Join("; ", ListItems(ws, rule).Take(20));
            case XLAllowedValues.AnyValue:
                return "Her değere izin verilir.";
            case XLAllowedValues.Custom:
                return "Değer şu formülü sağlamalı: =" + FormulaText.ToLocal((rule.Value ?? "").TrimStart('='));
        }
        var min = Shown(rule, ws, rule.MinValue);
        var max = Shown(rule, ws, rule.MaxValue);
        var condition = rule.Operator switch
        {
            XLOperator.Between => $"{min} ile {max} arasında",
            XLOperator.NotBetween => $"{min} ile {max} arasında olmayan",
            XLOperator.EqualTo => $"{min} değerine eşit",
            XLOperator.NotEqualTo => $"{min} değerine eşit olmayan",
            XLOperator.GreaterThan => $"{min} değerinden büyük",
            XLOperator.LessThan => $"{min} değerinden küçük",
            XLOperator.EqualOrGreaterThan => $"{min} ya da daha büyük",
            _ => $"{min} ya da daha küçük"
        };
        return $"İzin verilen: {condition} {kind}.";
    }

    private static XLCellValue Parse(string text)
    {
        lock (ProbeGate)
        {
            _probe ??= new XLWorkbook();
            var sheet = _probe.Worksheets.Count > 0 ? _probe.Worksheet(1) : _probe.AddWorksheet("Sayfa1");
            var cell = sheet.Cell(1, 1);
            cell.Clear();
            CellInput.Apply(cell, text);
            return cell.Value;
        }
    }

    private static bool Compare(IXLDataValidation rule, IXLWorksheet ws, double value)
    {
        var min = Bound(ws, rule.MinValue);
        var max = Bound(ws, rule.MaxValue);
        // A bound that cannot be read does not reject anything.
        bool Is(double? bound, Func<double, bool> test) => bound is not { } b || test(b);
        return rule.Operator switch
        {
            XLOperator.Between => Is(min, b => value >= b) && Is(max, b => value <= b),
            XLOperator.NotBetween => !(Is(min, b => value >= b) && Is(max, b => value <= b)),
            XLOperator.EqualTo => Is(min, b => Math.Abs(value - b) < 1e-9),
            XLOperator.NotEqualTo => Is(min, b => Math.Abs(value - b) >= 1e-9),
            XLOperator.GreaterThan => Is(min, b => value > b),
            XLOperator.LessThan => Is(min, b => value < b),
            XLOperator.EqualOrGreaterThan => Is(min, b => value >= b),
            _ => Is(min, b => value <= b)
        };
    }

    /// <summary>A bound as stored in the file: a number, or a formula/reference evaluated on the sheet.</summary>
    private static double? Bound(IXLWorksheet ws, string? bound)
    {
        if (string.IsNullOrWhiteSpace(bound)) return null;
        if (double.TryParse(bound, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
        try
        {
            var value = ws.Evaluate(bound.TrimStart('='));
            if (value.IsNumber) return value.GetNumber();
            if (value.IsDateTime) return value.GetDateTime().ToOADate();
            if (value.IsTimeSpan) return value.GetTimeSpan().TotalDays;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
        }
        return null;
    }

    private static string Shown(IXLDataValidation rule, IXLWorksheet ws, string? bound)
    {
        if (Bound(ws, bound) is not { } value) return bound ?? "";
        return rule.AllowedValues switch
        {
            XLAllowedValues.Date => DateTime.FromOADate(value).ToString("dd.MM.yyyy", Turkish),
            XLAllowedValues.Time => TimeSpan.FromDays(value).ToString(@"hh\:mm", Turkish),
            _ => value.ToString("0.##########", Turkish)
        };
    }
}
