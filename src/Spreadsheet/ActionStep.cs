using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// One undoable step on a worksheet: the first delegate takes the change back, the second makes
/// it (again). Structural steps (rows or columns inserted, deleted or hidden) make the view
/// rebuild the sheet's grids.
/// </summary>
public sealed class ActionStep(IXLWorksheet worksheet, Action undo, Action redo, bool structural = false)
{
    public IXLWorksheet Worksheet { get; } = worksheet;
    public Action Undo { get; } = undo;
    public Action Redo { get; } = redo;
    public bool Structural { get; } = structural;

    /// <summary>The cells a plain cell edit touched; null when the whole sheet is to be re-read.</summary>
    internal IReadOnlyList<(int Row, int Column)>? Cells { get; init; }
}

/// <summary>Text typed into the cell that is being edited (a choice from the cell's drop-down list).</summary>
public sealed record TypeEdit(IXLWorksheet Worksheet, int Row, int Column, string Text);

/// <summary>A change that is kept in the undo history like any other edit (Ctrl+; today's date).</summary>
public sealed record RecordedChange<T>(T Change);
