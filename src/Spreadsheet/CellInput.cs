/*
 * Turns typed text into a ClosedXML cell value, formula or style, and turns a cell back into the
 * text shown for editing, using Turkish number, date and boolean forms. Apply hands ApplyCore to
 * FormulaChain.Guard together with the cell's workbook. ApplyCore tries each reading in a fixed
 * order: blank, text format, formula, apostrophe prefix, number, accounting negative, scientific,
 * percent, date, time, boolean, and finally plain text. EditText works the other way round and
 * adds an apostrophe to any text that the number test or ReadsAsValue would read back as something
 * else, so writing that text back keeps it as text. FormulaProblem checks formulas with the parser
 * of a hidden probe workbook, which is shared by all calls under a lock.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

public static partial class CellInput
{
    // turkce sayi bicimi: binlikler . ayiricisi, virgul ondaligi
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Tried in turn by TryParseExact with the Turkish culture; the day always comes first, so
    /// "3.4.2024" reads as 3 April, and every format needs a year part.
    /// </summary>
    static readonly string[] DateFormats =
    {
        "d.M.yyyy", "dd.MM.yyyy", "d.M.yy",
        "d.M.yyyy HH:mm", "dd.MM.yyyy HH:mm", "d/M/yyyy", "d/M/yy", "d/M/yyyy HH:mm"
    };

    public static void Apply(IXLCell cell, string? text)
        => FormulaChain.Guard(cell.Worksheet.Workbook, () => ApplyCore(cell, text));

    static void ApplyCore(IXLCell cell, string? text)
    {
        // Null counts as empty, and empty input clears only the contents, so the cell's style
        // stays.
        text ??= "";
        if (text.Length == 0)
        {
            cell.Clear(XLClearOptions.Contents);
            return;
        }

        // metin biciminde her sey oldugu gibi metin
        if (IsTextFormat(cell))
        {
            // In a text-formatted cell the untrimmed input is stored verbatim, even if it starts
            // with '=' or an apostrophe, so no later branch sees it.
            cell.Value = text;
            return;
        }

        // formul: '=' ile baslar
        if (text.StartsWith('='))
        {
            // sorunlu formul metin olarak kalir
            if (text.Length > 1 && FormulaProblem(text) is { } why)
            {
                // A formula the probe parser rejects is stored as literal text, '=' included; a
                // lone "=" skips the check and goes on as a formula.
                cell.Value = text;
                return;
            }
            // The '=' is dropped and local syntax converted to standard form before storing;
            // EditText turns it back with ToLocal.
            var formula = FormulaText.ToStandard(text[1..]);
            cell.FormulaA1 = formula;
            // =TODAY() gibi tarih donduren formul bicimsiz kalirsa tarih yerine sayi
            // gorunur; bu yuzden tarih bicimi verilir
            if (cell.Style.NumberFormat.Format is "" or "General" && cell.Style.NumberFormat.NumberFormatId == 0)
            {
                // Only a formula that starts with one of the DateFunction names gets a date
                // format, and only while the cell is still general: "=NOW()" gets "dd.MM.yyyy
                // HH:mm", "=TODAY()+1" gets "dd.MM.yyyy".
                var fn = DateFunction().Match(formula.TrimStart());
                if (fn.Success)
                    cell.Style.DateFormat.Format = fn.Groups[1].Value.Equals("NOW", StringComparison.OrdinalIgnoreCase)
                        ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy";
            }
            return;
        }

        // ' onekiyle zorla metin
        if (text.StartsWith('\''))
        {
            // The apostrophe is removed and the rest is stored as text, untrimmed.
            cell.Value = text[1..];
            return;
        }

        // The trimmed copy is used only for recognition; the plain-text fallback still stores the
        // untrimmed input.
        var trimmed = text.Trim();

        // sayi: tr bicimi (1.234,56)
        if (TryParseNumber(trimmed, out var number))
        {
            // "1.234,56" becomes 1234.56 and "-12" becomes -12.
            cell.Value = number;
            return;
        }

        // (1234,5) gibi muhasebe negatifi
        if (trimmed.Length > 2 && trimmed[0] == '(' && trimmed[^1] == ')' &&
            TryParseNumber(trimmed[1..^1].Trim(), out var abs) && abs >= 0)
        {
            // "(1.234,5)" becomes -1234.5; the abs >= 0 test rejects "(-5)", which falls through
            // and ends up as text.
            cell.Value = -abs;
            return;
        }

        // bilimsel gosterim (1,5E+03): bicim yoksa bilimsel bicim verilir
        if (Scientific().IsMatch(trimmed) &&
            double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var scientific))
        {
            // The comma is swapped for a dot so the invariant parse works: "1,5E+03" gives 1500,
            // and a general-format cell gets "0.00E+00".
            cell.Value = scientific;
            if (cell.Style.NumberFormat.Format is "" or "General" && cell.Style.NumberFormat.NumberFormatId == 0)
                cell.Style.NumberFormat.Format = "0.00E+00";
            return;
        }

        // yuzde: %25 veya 25%
        if (TryParsePercent(trimmed, out var percent))
        {
            // "%25" and "25%" both give 0.25, shown as "0%"; "%12,5" gives 0.125, and since 12.5
            // is not whole it gets "0.00%".
            cell.Value = percent;
            if (cell.Style.NumberFormat.Format is "" or "General" && cell.Style.NumberFormat.NumberFormatId == 0)
                cell.Style.NumberFormat.Format = percent * 100 % 1 == 0 ? "0%" : "0.00%";
            return;
        }

        // tarih: gun.ay.yil
        if (DateTime.TryParseExact(trimmed, DateFormats, Turkish, DateTimeStyles.None, out var date))
        {
            // ozel bir tarih bicimi zaten secilmisse gosterim oradan gelsin
            var keep = cell.Style.NumberFormat.Format is { Length: > 0 } f
                       && f != "General" && f != "m/d/yyyy";
            cell.Value = date;
            // keep is true only for a non-empty format other than "General" and "m/d/yyyy";
            // otherwise "5.3.2024" gets "dd.MM.yyyy" and "5.3.2024 14:30" gets "dd.MM.yyyy HH:mm".
            if (!keep)
                cell.Style.DateFormat.Format = date.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm";
            return;
        }

        // saat: gun kesri olarak yazilir
        if (TimePattern().IsMatch(trimmed) &&
            TimeSpan.TryParse(trimmed, CultureInfo.InvariantCulture, out var time) && time.TotalDays < 1)
        {
            // Stored as a fraction of a day, so "6:30" gives 6.5 / 24 ≈ 0.2708; anything reaching
            // a whole day fails the TotalDays test, and "hh:mm:ss" is chosen only when seconds are
            // non-zero.
            cell.Value = time.TotalDays;
            if (cell.Style.NumberFormat.Format is "" or "General" && cell.Style.NumberFormat.NumberFormatId == 0)
                cell.Style.NumberFormat.Format = time.Seconds != 0 ? "hh:mm:ss" : "hh:mm";
            return;
        }

        // The Turkish words are compared with current-culture case rules and the English ones
        // ordinally; all four map to booleans, and EditText shows them as the Turkish words.
        if (trimmed.Equals("DOĞRU", StringComparison.CurrentCultureIgnoreCase) ||
            trimmed.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) { cell.Value = true; return; }
        if (trimmed.Equals("YANLIŞ", StringComparison.CurrentCultureIgnoreCase) ||
            trimmed.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) { cell.Value = false; return; }

        // Anything unrecognised is stored as the untrimmed input, and text with a line break gets
        // wrapping.
        cell.Value = text;
        // alt satira gecen metin sarilir
        if (text.Contains('\n'))
            cell.Style.Alignment.WrapText = true;
    }

    // hucrenin bicimi metinse
    public static bool IsTextFormat(IXLCell cell)
        => cell.Style.NumberFormat.Format == "@" || cell.Style.NumberFormat.NumberFormatId == 49;

    // tr bicimli sayi
    [GeneratedRegex(@"^-?(\d{1,3}(\.\d{3})+|\d+)(,\d+)?$")]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Requires one or two hour digits and two minute digits, so TimeSpan.TryParse never sees a
    /// bare integer, which it would read as a count of days.
    /// </summary>
    [GeneratedRegex(@"^\d{1,2}:\d{2}(:\d{2})?$")]
    private static partial Regex TimePattern();

    /// <summary>
    /// Matched at the start of the standard-form formula text only, so "=1+TODAY()" gets no date
    /// format.
    /// </summary>
    [GeneratedRegex(@"^(TODAY|NOW|DATE|EDATE|EOMONTH|WORKDAY|WORKDAY\.INTL|DATEVALUE)\s*\(",
        RegexOptions.IgnoreCase)]
    private static partial Regex DateFunction();

    /// <summary>
    /// The decimal part uses a comma, as in "1,5E+03", and the exponent has at most three digits.
    /// </summary>
    [GeneratedRegex(@"^-?\d+(,\d+)?[eE][+-]?\d{1,3}$")]
    private static partial Regex Scientific();

    // hucrenin duzenleme metni
    public static string EditText(IXLCell cell)
    {
        // Formulas are shown in local syntax, the reverse of the ToStandard step in ApplyCore.
        if (cell.HasFormula) return "=" + FormulaText.ToLocal(cell.FormulaA1);
        var value = cell.Value;
        if (value.IsBlank) return "";
        if (value.IsNumber)
        {
            var number = value.GetNumber();
            var format = cell.Style.NumberFormat.Format ?? "";
            var percent = format.Contains('%') || cell.Style.NumberFormat.NumberFormatId is 9 or 10;
            // A percent format is recognised from a '%' in the format string or from the built-in
            // ids; 0.125 shows as "%12,5", which ApplyCore reads back as 0.125.
            if (percent) return "%" + (number * 100).ToString("0.############", Turkish);
            // yalniz saat bicimli gun kesri saat olarak gosterilir
            if (IsTimeOnly(format) && number is >= 0 and < 1)
            {
                // Rounded to whole seconds: 0.2708333 × 86400 ≈ 23400 s, shown as "06:30".
                var time = TimeSpan.FromSeconds(Math.Round(number * 86400));
                return time.ToString(time.Seconds != 0 ? @"hh\:mm\:ss" : @"hh\:mm", CultureInfo.InvariantCulture);
            }
            // No thousands grouping and up to 15 decimals with a comma, so 1234.56 shows as
            // "1234,56", which TryParseNumber accepts.
            return number.ToString("0.###############", Turkish);           // 1234,56
        }
        if (value.IsDateTime)
        {
            var date = value.GetDateTime();
            // A date no later than 1 Jan 1900 whose format is time-only is shown as a bare time of
            // day.
            if (date.Date <= new DateTime(1900, 1, 1) && IsTimeOnly(cell.Style.NumberFormat.Format ?? ""))
                return date.ToString(date.Second != 0 ? "HH:mm:ss" : "HH:mm", Turkish);
            return date.TimeOfDay == TimeSpan.Zero
                ? date.ToString("dd.MM.yyyy", Turkish)
                : date.ToString("dd.MM.yyyy HH:mm", Turkish);
        }
        if (value.IsBoolean) return value.GetBoolean() ? "DOĞRU" : "YANLIŞ";
        if (value.IsText)
        {
            var text = value.GetText();
            // sayi ya da formul gibi gorunen metin ' ile zorlanir ki geri yazilinca metin kalsin
            if (IsTextFormat(cell) || !TryParseNumber(text.Trim(), out _) && !text.StartsWith('=') && !ReadsAsValue(text))
                return text;
            // Text that would read back as a number, a formula or another value gets an
            // apostrophe, so text "12" edits as "'12"; in a text-formatted cell it is returned
            // unchanged, because ApplyCore stores everything there verbatim.
            return "'" + text;
        }
        return cell.GetFormattedString(); // hata degerleri oldugu gibi
    }

    /// <summary>
    /// Guards the lazily built probe workbook, its engine and the cached Parse method, which all
    /// FormulaProblem calls share.
    /// </summary>
    static readonly object ProbeGate = new();
    static XLWorkbook? _probe;
    static object? _probeEngine;
    static System.Reflection.MethodInfo? _parse;

    // formul dongusel mi (hesaplama 'cycle' hatasi verir)
    public static bool IsCircular(IXLCell cell)
    {
        if (!cell.HasFormula) return false;
        // Reading Value evaluates the formula; only an InvalidOperationException whose message
        // contains "cycle" counts as circular, and any other failure returns false.
        try { _ = cell.Value; return false; }
        catch (InvalidOperationException ex) when (ex.Message.Contains("cycle", StringComparison.Ordinal))
        { return true; }
        catch (Exception) { return false; }
    }

    // formulun sorunu (null = duzgun)
    public static string? FormulaProblem(string text)
    {
        // All leading '=' signs are removed before conversion, so "=" or "=  " gives the
        // empty-formula message.
        var f = FormulaText.ToStandard(text.TrimStart('=')).Trim();
        if (f.Length == 0) return "Formül boş.";
        Exception? bad = null;
        lock (ProbeGate)
        {
            // Built once: a workbook with one sheet and SheetFunctions installed, whose non-public
            // CalcEngine property is read through reflection.
            if (_probe is null)
            {
                _probe = new XLWorkbook();
                _probe.AddWorksheet("Sayfa1");
                SheetFunctions.Install(_probe);
                _probeEngine = typeof(XLWorkbook).GetProperty("CalcEngine",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(_probe);
            }
            // If the engine can't be reached, every formula is reported as having no problem.
            if (_probeEngine is null) return null;
            // Parse is looked up once and cached in _parse, and a normal return means no problem;
            // only an inner exception whose type name contains "Parse" becomes a message through
            // TranslateProblem.
            try { (_parse ??= _probeEngine.GetType().GetMethod("Parse")!).Invoke(_probeEngine, [f]); return null; }
            catch (System.Reflection.TargetInvocationException tie) when ((bad = tie.InnerException) is not null and not OutOfMemoryException)
            // ayristirici hatasi kullaniciya gosterilir
            { return bad.GetType().Name.Contains("Parse", StringComparison.Ordinal) ? TranslateProblem(bad.Message) : null; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any other failure disposes the probe so the next call rebuilds it, and the
                // formula passes.
                _probe.Dispose(); _probe = null; _probeEngine = null;
                return null;
            }
        }
    }

    // ayristirici iletisini Turkceye cevirir
    static string TranslateProblem(string message)
    {
        // Rebuilds the engine's too-few and too-many argument messages in Turkish with the local
        // function name and the count; any other message gets a general hint.
        var missing = System.Text.RegularExpressions.Regex.Match(
            message, @"Too few parameters for function '([^']+)'\. Expected a minimum of (\d+)");
        if (missing.Success) return LocalName(missing.Groups[1].Value) + " işlevinde bağımsız değişken eksik (en az "
                                   + missing.Groups[2].Value + " olmalı).";
        var excess = System.Text.RegularExpressions.Regex.Match(
            message, @"Too many parameters for function '([^']+)'\. Expected a maximum of (\d+)");
        if (excess.Success) return LocalName(excess.Groups[1].Value) + " işlevinde bağımsız değişken fazla (en çok "
                                   + excess.Groups[2].Value + " olabilir).";
        return "Formül anlaşılamadı (parantezleri, ; ayırıcılarını ve tırnakları denetleyin).";
    }

    /// <summary>
    /// Sends "NAME()" through FormulaText.ToLocal and strips the parentheses again; if the result
    /// doesn't end in "()", the English name is kept.
    /// </summary>
    static string LocalName(string english)
    {
        var local = FormulaText.ToLocal(english + "()");
        return local.EndsWith("()") ? local[..^2] : english;
    }

    /// <summary>
    /// The pattern checks group sizes before the culture parse: "1.234,5" passes as 1234.5, while
    /// "12.34" and "1,234.5" fail.
    /// </summary>
    public static bool TryParseNumber(string text, out double value)
    {
        value = 0;
        if (!NumberPattern().IsMatch(text)) return false;
        return double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
                                     | NumberStyles.AllowThousands, Turkish, out value);
    }

    static bool TryParsePercent(string text, out double value)
    {
        value = 0;
        // The sign may come first or last but not both, and the body is trimmed, so "25 %" works
        // while "%25%" fails.
        var body = text.StartsWith('%') ? text[1..] : text.EndsWith('%') ? text[..^1] : "";
        if (body.Length == 0 || !TryParseNumber(body.Trim(), out var number)) return false;
        value = number / 100;
        return true;
    }

    static bool IsTimeOnly(string format)
    {
        // Lower-cased, a format is time-only when it has an 'h' and no 'd', 'y' or '[': "hh:mm"
        // is, "dd.MM.yyyy HH:mm" and "[h]:mm" are not.
        var f = format.ToLowerInvariant();
        return f.Contains('h') && !f.Contains('d') && !f.Contains('y') && !f.Contains('[');
    }

    // metin geri yazilinca metin disi bir degere ya da onekli metne donusur mu
    private static bool ReadsAsValue(string text)
    {
        var t = text.Trim();
        // Follows ApplyCore's branches after the number test, so a change to either must be made
        // in both, or edited text may change type when written back.
        return text.StartsWith('\'')
               || t.Length > 2 && t[0] == '(' && t[^1] == ')' && TryParseNumber(t[1..^1].Trim(), out var abs) && abs >= 0
               || Scientific().IsMatch(t)
               || TryParsePercent(t, out _)
               || DateTime.TryParseExact(t, DateFormats, Turkish, DateTimeStyles.None, out _)
               || TimePattern().IsMatch(t) && TimeSpan.TryParse(t, CultureInfo.InvariantCulture, out var time) && time.TotalDays < 1
               || t.Equals("DOĞRU", StringComparison.CurrentCultureIgnoreCase) || t.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
               || t.Equals("YANLIŞ", StringComparison.CurrentCultureIgnoreCase) || t.Equals("FALSE", StringComparison.OrdinalIgnoreCase);
    }
}
