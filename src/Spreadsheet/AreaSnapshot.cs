using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// A copy of a box of cells (values, formulas, styles, notes) kept on its own sheet of the tab's
/// store workbook, so undo can put the box back as it was.
/// </summary>
public sealed class AreaSnapshot
{
    private readonly IXLWorksheet _target;
    private readonly IXLWorksheet _copy;
    private readonly int _top, _left, _bottom, _right;

    private AreaSnapshot(IXLWorksheet target, IXLWorksheet copy, int top, int left, int bottom, int right)
    {
        _target = target;
        _copy = copy;
        (_top, _left, _bottom, _right) = (top, left, bottom, right);
    }

    public static AreaSnapshot Capture(IXLWorksheet ws, int top, int left, int bottom, int right, XLWorkbook store)
    {
        var copy = store.AddWorksheet("s" + (store.Worksheets.Count + 1));
        // Same address on the copy: relative references keep their meaning both ways.
        if (ws.Range(top, left, bottom, right).CellsUsed(XLCellsUsedOptions.All).Any())
            ws.Range(top, left, bottom, right).CopyTo(copy.Cell(top, left));
        return new AreaSnapshot(ws, copy, top, left, bottom, right);
    }

    public void Restore()
    {
        var area = _target.Range(_top, _left, _bottom, _right);
        area.Clear(XLClearOptions.Contents | XLClearOptions.NormalFormats | XLClearOptions.Comments);
        var source = _copy.Range(_top, _left, _bottom, _right);
        if (source.CellsUsed(XLCellsUsedOptions.All).Any())
            source.CopyTo(_target.Cell(_top, _left));
    }
}
