/*
 * Translates formula text both ways between the file form and the Turkish form shown in the grid,
 * by scanning character by character rather than parsing. ToLocal and ToStandard share one loop
 * shape: quoted runs are copied whole via QuotedEnd, identifiers are read as runs of letters,
 * digits, '.' and '_' and looked up in the name maps, and every other character is mapped one at a
 * time. Before its loop, ToStandard decides for the whole formula, through UsesTurkishSeparators,
 * whether ';' and ',' are Turkish separators, because a pasted formula may already be in file
 * form. The reverse maps are built once from the forward maps when the type initializes.
 */
using System.Globalization;
using System.Text;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Bridge between Excel's storage and the UI - every formula crosses here:
/// <list type="bullet">
/// <item>File layer (ClosedXML/OOXML): ',' list separator, '.' decimal, universal names (SUM); "_xlfn."/"_xlws." prefixes are dropped on the way in</item>
/// <item>UI (this grid): Turkish names, ';' list separator and ',' decimal</item>
/// </list>
/// Quoted strings and quoted sheet names pass through unchanged. Name lookup ignores case.
/// </summary>
public static class FormulaText
{
    /// <summary>Poised to start an operand: an operator, list separator or opening paren.</summary>
    private const string OperandStart = "(,;+-*/^&=<>:";

    /// <summary>
    /// Supplies the casing rules for the name maps' comparers, so a lowercase 'i' typed in the grid
    /// matches keys spelled with dotted 'İ', such as MİN.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Maps a Turkish name to its standard name; ToStandard uses it only when the name is directly
    /// followed by '('. Keys with a dot (TOPLA.ÇARPIM) can match because the identifier scan
    /// includes dots. Several keys can share one value, and DOĞRU/YANLIŞ also appear here as
    /// function calls.
    /// </summary>
    private static readonly Dictionary<string, string> Functions = new(StringComparer.Create(Turkish, true))
    {
        ["TOPLA"] = "SUM", ["ORTALAMA"] = "AVERAGE", ["EĞER"] = "IF", ["MAK"] = "MAX", ["MİN"] = "MIN",
        ["BAĞ_DEĞ_SAY"] = "COUNT", ["BAĞ_DEĞ_DOLU_SAY"] = "COUNTA", ["SAY"] = "COUNT", ["BOŞLUKSAY"] = "COUNTBLANK",
        ["YUVARLA"] = "ROUND", ["YUKARIYUVARLA"] = "ROUNDUP", ["AŞAĞIYUVARLA"] = "ROUNDDOWN",
        ["ETOPLA"] = "SUMIF", ["ÇOKETOPLA"] = "SUMIFS", ["EĞERSAY"] = "COUNTIF", ["ÇOKEĞERSAY"] = "COUNTIFS",
        ["EĞERORTALAMA"] = "AVERAGEIF", ["DÜŞEYARA"] = "VLOOKUP", ["YATAYARA"] = "HLOOKUP",
        ["İNDİS"] = "INDEX", ["KAÇINCI"] = "MATCH", ["BİRLEŞTİR"] = "CONCATENATE", ["METNEÇEVİR"] = "TEXT",
        ["SOLDAN"] = "LEFT", ["SAĞDAN"] = "RIGHT", ["PARÇAAL"] = "MID", ["UZUNLUK"] = "LEN",
        ["BÜYÜKHARF"] = "UPPER", ["KÜÇÜKHARF"] = "LOWER", ["KIRP"] = "TRIM", ["YERİNEKOY"] = "SUBSTITUTE",
        ["BUGÜN"] = "TODAY", ["ŞİMDİ"] = "NOW", ["YIL"] = "YEAR", ["AY"] = "MONTH", ["GÜN"] = "DAY", ["TARİH"] = "DATE",
        ["VE"] = "AND", ["YADA"] = "OR", ["DEĞİL"] = "NOT", ["EĞERHATA"] = "IFERROR",
        ["MUTLAK"] = "ABS", ["KAREKÖK"] = "SQRT", ["ÇARPIM"] = "PRODUCT", ["TAMSAYI"] = "INT", ["ORTANCA"] = "MEDIAN",
        ["KUVVET"] = "POWER", ["TOPLA.ÇARPIM"] = "SUMPRODUCT", ["BÜYÜK"] = "LARGE", ["MOD"] = "MOD",
        ["RASTGELEARADA"] = "RANDBETWEEN", ["SATIR"] = "ROW", ["SÜTUN"] = "COLUMN",
        ["ESAYIYSA"] = "ISNUMBER", ["EBOŞSA"] = "ISBLANK", ["EHATALIYSA"] = "ISERROR",
        ["BUL"] = "FIND", ["MBUL"] = "SEARCH", ["DEĞİŞTİR"] = "REPLACE", ["YİNELE"] = "REPT",
        ["SAAT"] = "HOUR", ["DAKİKA"] = "MINUTE", ["HAFTANINGÜNÜ"] = "WEEKDAY", ["İŞGÜNÜ"] = "WORKDAY",
        ["TAMİŞGÜNÜ"] = "NETWORKDAYS", ["SERİAY"] = "EOMONTH", ["SAYIYAÇEVİR"] = "VALUE",
        ["METİNBİRLEŞTİR"] = "TEXTJOIN", ["ETARİHLİ"] = "DATEDIF", ["TAVANAYUVARLA"] = "CEILING",
        ["YAZIM.DÜZENİ"] = "PROPER", ["ÇOKEĞERORTALAMA"] = "AVERAGEIFS", ["ÇOKEĞERMAK"] = "MAXIFS",
        ["ÇOKEĞERMİN"] = "MINIFS", ["KÜÇÜK"] = "SMALL", ["ÇOKEĞER"] = "IFS", ["İLKEŞLEŞEN"] = "SWITCH",
        ["EĞERYOKSA"] = "IFNA", ["ÖZELVEYA"] = "XOR", ["ELEMAN"] = "CHOOSE", ["ÇAPRAZARA"] = "XLOOKUP",
        ["ARA"] = "LOOKUP", ["DOLAYLI"] = "INDIRECT", ["KAYDIR"] = "OFFSET", ["ADRES"] = "ADDRESS",
        ["EFORMÜLSE"] = "ISFORMULA", ["FORMÜLMETNİ"] = "FORMULATEXT",
        ["RANK.EŞİT"] = "RANK.EQ", ["RANK.ORT"] = "RANK.AVG", ["ENÇOK_OLAN"] = "MODE", ["ENÇOK_OLAN.TEK"] = "MODE.SNGL",
        ["YÜZDEBİRLİK"] = "PERCENTILE", ["YÜZDEBİRLİK.DHL"] = "PERCENTILE.INC", ["YÜZDEBİRLİK.HRC"] = "PERCENTILE.EXC",
        ["DÖRTTEBİRLİK"] = "QUARTILE", ["DÖRTTEBİRLİK.DHL"] = "QUARTILE.INC", ["DÖRTTEBİRLİK.HRC"] = "QUARTILE.EXC",
        ["KORELASYON"] = "CORREL", ["EĞİM"] = "SLOPE", ["KESMENOKTASI"] = "INTERCEPT", ["TAHMİN"] = "FORECAST",
        ["TAHMİN.DOĞRUSAL"] = "FORECAST.LINEAR", ["KIRPORTALAMA"] = "TRIMMEAN", ["HARORT"] = "HARMEAN",
        ["ORTSAP"] = "AVEDEV", ["BD"] = "PV", ["NBD"] = "NPV", ["İÇ_VERİM_ORANI"] = "IRR", ["FAİZ_ORANI"] = "RATE",
        ["TAKSİT_SAYISI"] = "NPER", ["EMETİNSE"] = "ISTEXT", ["EMETİNDEĞİLSE"] = "ISNONTEXT",
        ["EMANTIKSALSA"] = "ISLOGICAL", ["EYOKSA"] = "ISNA", ["EHATA"] = "ISERR", ["ÇİFTMİ"] = "ISEVEN",
        ["TEKMİ"] = "ISODD", ["TÜR"] = "TYPE", ["YOKSAY"] = "NA", ["TARİHSAYISI"] = "DATEVALUE", ["ZAMAN"] = "TIME",
        ["SANİYE"] = "SECOND", ["HAFTASAY"] = "WEEKNUM", ["ISOHAFTASAY"] = "ISOWEEKNUM", ["GÜNSAY"] = "DAYS",
        ["GÜN360"] = "DAYS360", ["SERİTARİH"] = "EDATE", ["YILORAN"] = "YEARFRAC",
        ["ÖZDEŞ"] = "EXACT", ["ARALIKBİRLEŞTİR"] = "CONCAT", ["DAMGA"] = "CHAR", ["KOD"] = "CODE", ["TEMİZ"] = "CLEAN",
        ["SAYIDÜZENLE"] = "FIXED", ["SAYIDEĞERİ"] = "NUMBERVALUE", ["LİRA"] = "DOLLAR", ["ROMEN"] = "ROMAN",
        ["M"] = "T", ["SATIRSAY"] = "ROWS", ["SÜTUNSAY"] = "COLUMNS", ["KÖPRÜ"] = "HYPERLINK", ["ALTTOPLAM"] = "SUBTOTAL",
        ["DEVRİK_DÖNÜŞÜM"] = "TRANSPOSE", ["S_SAYI_ÜRET"] = "RAND", ["TABANAYUVARLA"] = "FLOOR",
        ["TAVANAYUVARLA.MATEMATİK"] = "CEILING.MATH", ["TABANAYUVARLA.MATEMATİK"] = "FLOOR.MATH",
        ["NSAT"] = "TRUNC", ["İŞARET"] = "SIGN", ["Pİ"] = "PI", ["ÜS"] = "EXP", ["KYUVARLA"] = "MROUND",
        ["BÖLÜM"] = "QUOTIENT", ["OBEB"] = "GCD", ["OKEK"] = "LCM", ["TEK"] = "ODD", ["ÇİFT"] = "EVEN",
        ["ÇARPINIM"] = "FACT", ["KOMBİNASYON"] = "COMBIN", ["TOPKARE"] = "SUMSQ", ["DERECE"] = "DEGREES",
        ["RADYAN"] = "RADIANS", ["SİN"] = "SIN", ["STDSAPMA"] = "STDEV", ["STDSAPMA.S"] = "STDEV.S",
        ["STDSAPMAS"] = "STDEVP", ["VARS"] = "VARP", ["GEOORT"] = "GEOMEAN", ["SAPKARE"] = "DEVSQ",
        ["ORTALAMAA"] = "AVERAGEA", ["MAKA"] = "MAXA", ["DEVRESEL_ÖDEME"] = "PMT", ["GD"] = "FV", ["MİNA"] = "MINA",
        ["STDSAPMAA"] = "STDEVA", ["VARA"] = "VARA", ["VAR.S"] = "VAR.S", ["VAR.P"] = "VAR.P", ["STDSAPMA.P"] = "STDEV.P",
        ["ZAMANSAYISI"] = "TIMEVALUE", ["FAİZTUTARI"] = "IPMT", ["KOMBİNASYONA"] = "COMBINA",
        ["DOĞRU"] = "TRUE", ["YANLIŞ"] = "FALSE",
        ["ANA_PARA_ÖDEMESİ"] = "PPMT", ["TOPÖDENENFAİZ"] = "CUMIPMT", ["TOPANAPARA"] = "CUMPRINC",
        ["DA"] = "SLN", ["YAT"] = "SYD", ["AZALANBAKİYE"] = "DB", ["ÇİFTAZALANBAKİYE"] = "DDB",
        ["ETKİN"] = "EFFECT", ["NOMİNAL"] = "NOMINAL", ["ANBD"] = "XNPV", ["AİÇVERİMORANI"] = "XIRR",
        ["D_İÇ_VERİM_ORANI"] = "MIRR", ["GDPROGRAM"] = "FVSCHEDULE",
        ["SAYFA"] = "SHEET", ["SAYFALAR"] = "SHEETS", ["ALANSAY"] = "AREAS", ["HÜCRE"] = "CELL",
        ["YÜZDERANK"] = "PERCENTRANK", ["YÜZDERANK.DHL"] = "PERCENTRANK.INC", ["YÜZDERANK.HRC"] = "PERCENTRANK.EXC",
        ["NORM.DAĞ"] = "NORM.DIST", ["NORMDAĞ"] = "NORMDIST", ["NORM.S.DAĞ"] = "NORM.S.DIST", ["NORMSDAĞ"] = "NORMSDIST",
        ["NORM.TERS"] = "NORM.INV", ["NORMTERS"] = "NORMINV", ["NORM.S.TERS"] = "NORM.S.INV", ["NORMSTERS"] = "NORMSINV",
        ["STANDARTLAŞTIRMA"] = "STANDARDIZE", ["GÜVENİRLİK"] = "CONFIDENCE", ["GÜVENİLİRLİK.NORM"] = "CONFIDENCE.NORM",
        ["POISSON.DAĞ"] = "POISSON.DIST", ["ÜSTEL.DAĞ"] = "EXPON.DIST",
        ["KOVARYANS.S"] = "COVARIANCE.S", ["KOVARYANS.P"] = "COVARIANCE.P", ["KOVARYANS"] = "COVAR",
        ["STHYX"] = "STEYX", ["RKARE"] = "RSQ", ["ÇARPIKLIK"] = "SKEW", ["BASIKLIK"] = "KURT", ["PERMÜTASYON"] = "PERMUT",
        ["TABANAYUVARLA.DUYARLI"] = "FLOOR.PRECISE", ["TAVANAYUVARLA.DUYARLI"] = "CEILING.PRECISE",
        ["ISO.TAVAN"] = "ISO.CEILING", ["TOPX2EY2"] = "SUMX2MY2", ["TOPX2AY2"] = "SUMX2PY2", ["TOPXEY2"] = "SUMXMY2",
        ["İŞGÜNÜ.ULUSL"] = "WORKDAY.INTL", ["TAMİŞGÜNÜ.ULUSL"] = "NETWORKDAYS.INTL",
        ["VSEÇTOPLA"] = "DSUM", ["VSEÇORT"] = "DAVERAGE", ["VSEÇSAY"] = "DCOUNT", ["VSEÇSAYDOLU"] = "DCOUNTA",
        ["VSEÇMAK"] = "DMAX", ["VSEÇMİN"] = "DMIN", ["VSEÇÇARP"] = "DPRODUCT", ["VAL"] = "DGET"
    };

    /// <summary>
    /// Logical constants, translated only when not followed by '(', so DOĞRU() goes through the
    /// function map instead.
    /// </summary>
    private static readonly Dictionary<string, string> Constants = new(StringComparer.Create(Turkish, true))
    {
        ["DOĞRU"] = "TRUE", ["YANLIŞ"] = "FALSE"
    };

    // Reverse maps: a standard name with several Turkish names (COUNT) shows as the first one listed.
    private static readonly Dictionary<string, string> ToTurkishFunctions = Functions.GroupBy(f => f.Value, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ToDictionary needs distinct keys, which holds because the two constants have different
    /// standard values; the function map is grouped first because its values repeat.
    /// </summary>
    private static readonly Dictionary<string, string> ToTurkishConstants = Constants.ToDictionary(c => c.Value,
        c => c.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>Turkish function names.</summary>
    public static IEnumerable<string> FunctionNames => Functions.Keys;

    /// <summary>File form -> Turkish display form: local names, ';' list separator, ',' decimal.</summary>
    public static string ToLocal(string formula)
    {
        var sb = new StringBuilder(formula.Length);
        var i = 0;
        while (i < formula.Length)
        {
            var c = formula[i];
            // A quoted string or sheet name is copied verbatim up to its closing quote, so the
            // comma in "a,b" stays a comma instead of becoming ';'.
            if (c is '"' or '\'') { var end = QuotedEnd(formula, i); sb.Append(formula, i, end - i); i = end; continue; }
            if (char.IsLetter(c) || c == '_')
            {
                // The identifier run takes in digits, so a reference like A1 or B12 is consumed
                // here as one name and its digits never reach the number branch below.
                var start = i; while (i < formula.Length && (char.IsLetterOrDigit(formula[i]) || formula[i] is '.' or '_')) i++;
                var name = formula[start..i];
                // Only a name directly followed by '(' counts as a call; a space before the paren
                // makes it a plain name.
                var call = i < formula.Length && formula[i] == '(';
                // Strips the six-character prefix: _xlfn.XLOOKUP( becomes XLOOKUP, which then
                // shows as ÇAPRAZARA.
                if (call && (name.StartsWith("_xlfn.", StringComparison.OrdinalIgnoreCase) || name.StartsWith("_xlws.", StringComparison.OrdinalIgnoreCase)))
                    name = name[6..];
                // Unknown names and references pass through unchanged. A constant directly
                // followed by '!' is a sheet name such as TRUE!A1, so it keeps its standard
                // spelling.
                if (call && ToTurkishFunctions.TryGetValue(name, out var localName)) sb.Append(localName);
                else if (!call && ToTurkishConstants.TryGetValue(name, out var localConstant) && !(i < formula.Length && formula[i] == '!'))
                    sb.Append(localConstant);
                else sb.Append(name);
            }
            else if (char.IsDigit(c))
            {
                // A number that starts with a digit has each '.' turned into ','. Trace:
                // SUM(1.5,2) becomes TOPLA(1,5;2), with the list comma going through the catch-all
                // branch as ';'.
                var start = i; while (i < formula.Length && (char.IsDigit(formula[i]) || formula[i] is '.')) i++;
                sb.Append(formula[start..i].Replace('.', ','));
            }
            else { sb.Append(c == ',' ? ';' : c); i++; }
        }
        return sb.ToString();
    }

    // formula: a '"' quote doubles inside (""); 'Sheet name' quotes double inside too (''). Skipping them whole keeps
    // function names, &, ', % and digits inside strings and sheet refs as literal content - never tokenized, never localized.
    private static int QuotedEnd(string text, int start)
    {
        // Returns the index just past the closing quote. A doubled quote is skipped as content,
        // and an unterminated quote runs to the end of the text.
        var quote = text[start];
        for (var k = start + 1; k < text.Length; k++)
        {
            if (text[k] != quote) continue;
            // For 'It''s'!A1 the pair at the apostrophe is stepped over, and the scan stops only
            // at the final quote before '!'.
            if (k + 1 < text.Length && text[k + 1] == quote) { k++; continue; }
            return k + 1;
        }
        return text.Length;
    }

    /// <summary>
    /// Decides whether the formula was typed in Turkish form. Any ';' outside quotes settles it as
    /// Turkish. Otherwise each comma outside quotes is checked. One between two digits reads as a
    /// Turkish decimal, so TOPLA(1,5) stays Turkish. One after a cell reference reads as a list
    /// separator, so SUM(A1,B2) returns false.
    /// </summary>
    private static bool UsesTurkishSeparators(string formula)
    {
        if (ContainsOutsideStrings(formula, ';')) return true;
        char? quote = null;
        for (var k = 0; k < formula.Length; k++)
        {
            var c = formula[k];
            if (quote is null && c is '"' or '\'') { quote = c; continue; }
            if (c == quote) quote = null;
            else if (quote is null && c == ',' && (k == 0 || !char.IsDigit(formula[k - 1]) || EndsReference(formula, k) || k + 1 >= formula.Length || !char.IsDigit(formula[k + 1])))
                return false; // a comma that is not between number digits can only be a standard separator
        }
        // Reached when no comma contradicts the Turkish form, including a formula with no comma at
        // all.
        return true;
    }

    /// <summary>True when the digits just before <paramref name="end"/> close a cell reference such as A1 or $B$2.</summary>
    private static bool EndsReference(string text, int end)
    {
        // Walks back over the digits, then requires a letter or '$' before them. In SUM(A1,B2) at
        // the comma it steps over 1 and finds A; in (12,5) it reaches '(' and returns false.
        var k = end - 1;
        while (k >= 0 && char.IsDigit(text[k])) k--;
        return k >= 0 && (char.IsLetter(text[k]) || text[k] == '$');
    }

    /// <summary>Grid/paste local form -> file: standard names and separators.</summary>
    public static string ToStandard(string formula)
    {
        // Decided once, before the loop, so every ';' and ',' outside quotes in the formula is
        // converted the same way.
        var turkish = UsesTurkishSeparators(formula);
        var sb = new StringBuilder(formula.Length);
        var i = 0;
        while (i < formula.Length)
        {
            var c = formula[i];
            if (c is '"' or '\'') { var end = QuotedEnd(formula, i); sb.Append(formula, i, end - i); i = end; continue; }
            if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < formula.Length && (char.IsLetterOrDigit(formula[i]) || formula[i] is '.' or '_')) i++;
                var name = formula[start..i];
                // The comparer ignores case. A name that is neither a known function before '('
                // nor a constant passes through, so standard names typed directly, like SUM, are
                // kept.
                if (i < formula.Length && formula[i] == '(' && Functions.TryGetValue(name, out var standard)) sb.Append(standard);
                else if (!(i < formula.Length && formula[i] == '(') && Constants.TryGetValue(name, out var constant)) sb.Append(constant);
                else sb.Append(name);
            }
            else if (c == '%' && i + 1 < formula.Length && char.IsDigit(formula[i + 1]) && StartsOperand(sb))
            {
                // '%' at the start of an operand prefixes a number: %20 is written to the file as 20%.
                var start = i = i + 1;
                while (i < formula.Length && (char.IsDigit(formula[i]) || (turkish ? formula[i] is ',' : formula[i] is '.'))) i++;
                // In Turkish form %12,5 becomes 12.5%. In standard form only '.' extends the
                // number, so %12.5 also becomes 12.5%.
                sb.Append(formula[start..i].Replace(',', '.')).Append('%');
            }
            else
            {
                // In Turkish form ';' becomes ',' and ',' becomes '.', so TOPLA(1,5;2) is written
                // as SUM(1.5,2). In standard form this branch copies each character as is.
                if (turkish && c == ';') sb.Append(',');
                else if (turkish && c == ',') sb.Append('.');
                else sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Looks at the last non-space character already written; an empty builder counts as an operand
    /// start. Checking output rather than input means a ';' already turned into ',' still matches.
    /// After the 5 in 5%2 it returns false, so that '%' is copied unchanged.
    /// </summary>
    private static bool StartsOperand(StringBuilder written)
    {
        for (var k = written.Length - 1; k >= 0; k--)
        {
            if (written[k] != ' ') return OperandStart.Contains(written[k]);
        }
        return true;
    }

    /// <summary>
    /// Tracks one open quote kind at a time, and the other quote character inside it is content. A
    /// doubled quote closes and reopens, so the state after it is unchanged.
    /// </summary>
    private static bool ContainsOutsideStrings(string text, char target)
    {
        char? quote = null;
        foreach (var c in text)
        {
            if (quote is null && c is '"' or '\'') { quote = c; continue; }
            if (c == quote) quote = null;
            else if (c == target && quote is null) return true;
        }
        return false;
    }
}
