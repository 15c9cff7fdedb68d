using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Tanımlı ad kuralları (Excel'inkiler): geçersiz adın nedenini Türkçe söyler.</summary>
public static partial class NameRules
{
    /// <summary>Null when the name can be defined; otherwise why not.</summary>
    public static string? Problem(XLWorkbook workbook, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Ad boş olamaz.";
        if (name.Length > 255) return "Ad en çok 255 karakter olabilir.";
        if (!char.IsLetter(name[0]) && name[0] is not ('_' or '\\'))
            return "Ad bir harfle, alt çizgiyle (_) ya da ters eğik çizgiyle (\\) başlamalı.";
        if (name.Any(ch => !char.IsLetterOrDigit(ch) && ch is not ('_' or '.' or '\\')))
            return "Ad yalnızca harf, rakam, alt çizgi ve nokta içerebilir; boşluk kullanılamaz.";
        if (name.Length == 1 && char.ToUpperInvariant(name[0]) is 'R' or 'C' || CellLike().IsMatch(name) || R1C1Like().IsMatch(name))
            return "Ad bir hücre başvurusuna benzememeli (ör. A1, R1C1).";
        if (workbook.DefinedNames.Any(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)))
            return "Bu ad zaten kullanılıyor.";
        return null;
    }

    // Up to three letters and a row number, within the sheet's limits (XFD1048576).
    [GeneratedRegex(@"^\$?[A-Za-z]{1,3}\$?\d{1,7}$")]
    private static partial Regex CellLike();

    [GeneratedRegex(@"^[Rr]\d*[Cc]\d*$")]
    private static partial Regex R1C1Like();
}
