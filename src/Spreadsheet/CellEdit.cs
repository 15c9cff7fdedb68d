using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// One change to one cell, with the text before and after, so undo and redo are
/// two directions over the same object.
///
/// A record: its equality compares the worksheet and the values.
/// </summary>
public sealed record CellEdit(IXLWorksheet Worksheet, int Row, int Column,
    string Before, string After);
