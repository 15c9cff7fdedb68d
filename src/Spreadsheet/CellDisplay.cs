using System.Globalization;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Hücrenin ekranda görünen metni: sayı biçimiyle, Türkçe.</summary>
public static class CellDisplay
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Ctrl+`: formüller değerleri yerine gösterilir (bütün kitaplar için).</summary>
    public static bool ShowFormulas { get; set; }

    /// <summary>The value as the cell's number format shows it; DOĞRU/YANLIŞ for booleans, the code for errors.</summary>
    public static string Format(IXLCell cell)
    {
        var value = SafeCell.Value(cell);
        if (value.IsBlank) return "";
        if (value.IsBoolean) return value.GetBoolean() ? "DOĞRU" : "YANLIŞ";
        if (value.IsError || value.IsText) return value.ToString(Turkish);
        try
        {
            return cell.GetFormattedString(Turkish);
        }
        catch (InvalidOperationException)
        {
            // A value that would not read (a cycle) was already turned into one by SafeCell.
            return value.ToString(Turkish);
        }
    }
}
