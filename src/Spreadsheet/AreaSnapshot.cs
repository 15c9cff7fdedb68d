using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// A copy of a box of cells (values, formulas, styles, notes, merged blocks inside it) kept on its
/// own sheet of the tab's store workbook, so undo can put the box back as it was. Conditional
/// formats are not part of it: they stay on the sheet.
/// </summary>
public sealed class AreaSnapshot
{
    private readonly IXLWorksheet _target;
    private readonly IXLWorksheet _copy;
    private readonly int _top, _left, _bottom, _right;
    private readonly List<string> _merges;

    private AreaSnapshot(IXLWorksheet target, IXLWorksheet copy, int top, int left, int bottom, int right, List<string> merges)
    {
        _target = target;
        _copy = copy;
        (_top, _left, _bottom, _right) = (top, left, bottom, right);
        _merges = merges;
    }

    public static AreaSnapshot Capture(IXLWorksheet ws, int top, int left, int bottom, int right, XLWorkbook store)
    {
        var copy = store.AddWorksheet("s" + (store.Worksheets.Count + 1));
        // Same address on the copy: relative references keep their meaning both ways.
        foreach (var cell in ws.Range(top, left, bottom, right).CellsUsed(XLCellsUsedOptions.All))
            copy.Cell(cell.Address.RowNumber, cell.Address.ColumnNumber).CopyFrom(cell);
        // Conditional formats stay on the sheet: copied back they would be added again on every
        // undo and redo.
        copy.ConditionalFormats.RemoveAll();
        return new AreaSnapshot(ws, copy, top, left, bottom, right, MergesInside(ws, top, left, bottom, right));
    }

    public void Restore()
    {
        _target.Range(_top, _left, _bottom, _right).Clear(XLClearOptions.Contents | XLClearOptions.NormalFormats | XLClearOptions.Comments);
        foreach (var address in MergesInside(_target, _top, _left, _bottom, _right).Except(_merges))
            _target.Range(address).Unmerge();
        foreach (var address in _merges.Except(MergesInside(_target, _top, _left, _bottom, _right)))
            _target.Range(address).Merge();
        foreach (var cell in _copy.Range(_top, _left, _bottom, _right).CellsUsed(XLCellsUsedOptions.All))
            _target.Cell(cell.Address.RowNumber, cell.Address.ColumnNumber).CopyFrom(cell);
    }

    private static List<string> MergesInside(IXLWorksheet ws, int top, int left, int bottom, int right)
        => ws.MergedRanges.Select(m => m.RangeAddress)
            .Where(a => a.FirstAddress.RowNumber >= top && a.LastAddress.RowNumber <= bottom
                        && a.FirstAddress.ColumnNumber >= left && a.LastAddress.ColumnNumber <= right)
            .Select(a => a.ToStringRelative()).ToList();
}
