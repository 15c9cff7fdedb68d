using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Formula passes over a range or a whole workbook.
/// </summary>
public static class BulkEdit
{
    /// <summary>
    /// A bulk edit that touches many formulas would pay for tracing the whole chain, so it is reset once instead:
    /// from 200 formula cells on, and once the edit covers at least a twelfth of the workbook's formulas.
    /// </summary>
    public static void Prepare(IXLWorkbook workbook, long formulaCells)
    {
        // Below 200 formula cells the workbook is never scanned, so small edits cost nothing
        // beyond tracing each change.
        if (formulaCells < 200) return;
        long total = 0;
        foreach (var sheet in workbook.Worksheets) total += sheet.CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula).Count();
        // Multiplying instead of dividing keeps the twelfth exact: 300 edited formulas reset the
        // chain when the workbook holds 3600 or fewer.
        if (formulaCells * 12 >= total) FormulaChain.Reset(workbook);
    }

    /// <summary>
    /// Counts only formula cells in the inclusive rectangle, matching what Prepare expects as
    /// formulaCells.
    /// </summary>
    public static long Formulas(IXLWorksheet sheet, int top, int left, int bottom, int right)
        => sheet.Range(top, left, bottom, right).CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula).Count();
}
