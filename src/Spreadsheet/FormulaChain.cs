using System.Reflection;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Calculation-chain cleanup: a workbook can carry a stale chain naming a cell that is<br/>
/// no longer there, and ClosedXML then throws <c>The cell [address] is not in the chain.</c>.
/// </summary>
public static class FormulaChain
{
    /// <summary>
    /// Runs an edit that may trip the stale chain. On such a failure the calculation<br/>
    /// engine is purged and the edit runs once more; if the purge fails, the original<br/>
    /// failure is passed on.
    /// </summary>
    public static void Guard(IXLWorkbook workbook, Action action)
    {
        try
        {
            action();
        }
        catch (InvalidOperationException exception) when (IsChainError(exception) && Reset(workbook))
        {
            action();
        }
    }

    /// <summary>
    /// Matches the ClosedXML message text, or a stack trace that passes through its chain class.
    /// </summary>
    public static Boolean IsChainError(Exception ex)
        => ex.Message.Contains("not in the chain", StringComparison.Ordinal)
           || (ex.StackTrace?.Contains("XLCalculationChain", StringComparison.Ordinal) ?? false);

    public static Boolean Reset(IXLWorkbook workbook)
    {
        try
        {
            // ClosedXML's CalcEngine and its WorksheetsInternal are internal.
            var engine = workbook.GetType().GetProperty("CalcEngine", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(workbook);
            var sheets = workbook.GetType().GetProperty("WorksheetsInternal", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(workbook);
            var purge = engine?.GetType().GetMethod("Purge", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // If the members are not found, the workbook is left untouched and false is returned.
            if (engine is null || sheets is null || purge is null)
            {
                return false;
            }

            purge.Invoke(engine, [sheets]);
            return true;
        }
        catch (Exception)
        {
            return false; // the original failure is then passed on
        }
    }
}
