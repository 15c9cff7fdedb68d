using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Cell reads that do not throw when ClosedXML cannot evaluate a formula: a cycle reads<br/>
/// as 0, a stale calculation chain is reset and the cell read once more, and any other<br/>
/// failure reads as <c>#VALUE!</c>.
/// </summary>
public static class SafeCell
{
    public static XLCellValue Value(IXLCell cell)
    {
        try
        {
            return cell.Value;
        }
        catch (InvalidOperationException exception) when (exception.Message.Contains("cycle", StringComparison.Ordinal))
        {
            return 0;
        }
        catch (InvalidOperationException e) when (FormulaChain.IsChainError(e) && FormulaChain.Reset(cell.Worksheet.Workbook))
        {
            try
            {
                return cell.Value;
            }
            catch (Exception)
            {
                // The retry is not guarded a second time, so at most one reset happens per read.
                return XLError.IncompatibleValue;
            }
        }
        catch (Exception)
        {
            return XLError.IncompatibleValue;
        }
    }
}
