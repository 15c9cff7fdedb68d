using System.Collections.Generic;
using System.Windows.Controls;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView : UserControl
{
    private sealed partial record ClipArea
    {
    }

    // The range whose formatting the format painter copies; Sticky keeps it armed after one use.
    private sealed record PainterSource(WorkbookTab Tab, IXLWorksheet Sheet, int Top, int Left, int Bottom, int Right, bool Sticky);

    /// <summary>
    /// Options of a find request; AllSheets widens the search past the current sheet, and ByColumns
    /// sets the scan order.
    /// </summary>
    public sealed record SearchQuery(string Text, bool MatchCase, bool WholeCell, SearchLookIn LookIn, bool AllSheets, bool ByColumns);

    // A reference being pointed into a formula box: the inserted span and the cell it started from.
    private sealed record PointState(TextBox Box, int Start, int Length, int AnchorRow, int AnchorColumn);

    /// <summary>
    /// A row-height drag in progress; Before keeps each dragged row's prior height, null where none
    /// was set.
    /// </summary>
    private sealed class RowResizeDrag
    {
        public required WorkbookTab Tab { get; init; }
        public required DataGrid Grid { get; init; }
        public required List<int> Rows { get; init; }
        public required double StartY { get; init; }
        public required double StartHeight { get; init; }
        public required Dictionary<int, double?> Before { get; init; }
        /// <summary>
        /// Stays null until the pointer has moved the height.
        /// </summary>
        public double? Height { get; set; }
    }
}
