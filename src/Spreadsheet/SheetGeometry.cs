using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace Zenmetix.App.Modules.Spreadsheet
{
    /// <summary>
    /// Maps workbook row/column numbers to pixel positions by locating the grid's own realized rows
    /// and cells (real layout, no measurement). A number that has no realized row or cell is offset
    /// off this measured extent by the worksheet's sizes; the clip places pictures inside the viewport
    /// between the frozen panes. Ephemeral – valid only for one picture/overlay pass.
    /// </summary>
    internal sealed class SheetGeometry
    {
        private readonly WorkbookTab  _tab;
        private readonly int          _frozenRows, _frozenColumns;
        private readonly Rect?        _mainArea, _topArea;
        private readonly double       _frozenRight;
        private readonly List<(int Row, double Top, double Height)>    _mainRows = new();
        private readonly List<(int Row, double Top, double Height)>    _topRows  = new();
        private readonly List<(int Col, double Left, double Width)>    _columns  = new();

        public SheetGeometry(WorkbookTab tab, Visual layer)
        {
            _tab = tab;
            var ws = tab.ActiveWorksheet;
            // Frozen rows count only while the top grid is shown; a negative split from the sheet
            // view is treated as none.
            _frozenRows    = tab.TopGrid.IsVisible ? Math.Max(0, ws.SheetView.SplitRow) : 0;
            _frozenColumns = Math.Max(0, ws.SheetView.SplitColumn);
            _mainArea = Collect(tab.Grid, layer, _mainRows, _columns);
            // The top grid only fills the column list when the main grid located no cells, so both
            // panes share one column set.
            _topArea  = _frozenRows > 0 ? Collect(tab.TopGrid, layer, _topRows,
                                                  _columns.Count == 0 ? _columns : null) : null;
            // Right edge of the last located frozen column; NaN when none is located, which later
            // turns off the frozen-column clip.
            _frozenRight = _columns.Where(c => c.Col <= _frozenColumns).Select(c => c.Left + c.Width)
                                   .DefaultIfEmpty(double.NaN).Max();
        }

        /// Visible data rows of one grid (below its column header), with the viewport in layer coordinates.
        private static Rect? Collect(DataGrid grid, Visual layer, List<(int, double, double)> rows,
                                     List<(int, double, double)>? columns)
        {
            if (!grid.IsVisible) return null;
            DataGridRowsPresenter? presenter = Find<DataGridRowsPresenter>(grid);
            if (presenter is null) return null;
            try
            {
                // The scroll content presenter bounds the visible part; the rows presenter stands
                // in when the template has none.
                var area = (FrameworkElement?)Find<ScrollContentPresenter>(grid) ?? presenter;
                Rect viewport = area.TransformToVisual(layer)
                                    .TransformBounds(new Rect(area.RenderSize));
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(presenter); i++)
                {
                    if (VisualTreeHelper.GetChild(presenter, i) is not DataGridRow row) continue;
                    // Recycled or detached containers are skipped so that a row number is never
                    // taken from a stale row.
                    if (row.Item is not RowModel model || !row.IsVisible || !SheetColumn.IsLive(grid, row)) continue;
                    Rect r = row.TransformToVisual(layer).TransformBounds(new Rect(row.RenderSize));
                    // Rows overlapping the viewport by half a pixel or less count as outside it,
                    // so edge rows that merely touch are dropped.
                    if (r.Bottom <= viewport.Top + .5 || r.Top >= viewport.Bottom - .5) continue;
                    rows.Add((model.Number, r.Top, r.Height));
                    // Columns are read from the first qualifying row only, since every row shares
                    // the same cell layout.
                    if (columns is not null && columns.Count == 0 && Find<DataGridCellsPanel>(row) is { } cells)
                    {
                        for (int j = 0; j < VisualTreeHelper.GetChildrenCount(cells); j++)
                        {
                            if (VisualTreeHelper.GetChild(cells, j) is not DataGridCell cell ||
                                cell.Column is not SheetColumn sheetColumn || !cell.IsVisible) continue;
                            Rect cr = cell.TransformToVisual(layer).TransformBounds(new Rect(cell.RenderSize));
                            columns.Add((sheetColumn.Number, cr.Left, cr.Width));
                        }
                        columns.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                    }
                }
                // Start and Locate search these lists by number, so they must stay sorted
                // ascending.
                rows.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                double rowHeader = grid.RowHeaderActualWidth;
                // The row header is cut off the left so pictures never paint over it.
                return new Rect(viewport.Left + rowHeader, viewport.Top,
                                Math.Max(0, viewport.Width - rowHeader), viewport.Height);
            }
            catch (InvalidOperationException) { return null; }
        }

        private double RowSize(int row)
        {
            var sheet = _tab.ActiveSheet.Worksheet;
            if (sheet.Row(row).IsHidden) return 0;
            double height = sheet.Row(row).Height;
            // A height equal to the sheet default (within 0.2 pt) or non-positive uses the grid's
            // 20 px row; others convert points to pixels, e.g. 30 pt gives 40 px, never below 2
            // px.
            return Math.Abs(height - sheet.RowHeight) > .2 && height > 0
                ? Math.Max(2, height * 96 / 72) : 20;
        }

        private double ColumnSize(int column)
        {
            var columns = _tab.Grid.Columns;
            // Column numbers are 1-based; those the grid holds use its laid-out width.
            if (column <= columns.Count)
            {
                DataGridColumn grid = columns[column - 1];
                return grid.Visibility == Visibility.Visible ? grid.ActualWidth : 0;
            }
            // Columns beyond the grid take their width from the worksheet.
            return !_tab.ActiveWorksheet.Column(column).IsHidden
                ? Math.Round(_tab.ActiveWorksheet.Column(column).Width * 7 + 5) : 0;
        }

        /// The worksheet offset applies beyond the nearest located row or column; near the grid it
        /// may be virtualized away and the nearest live neighbour stands in for it.
        private static double? Start(int n, List<(int N, double Start, double Size)> known,
                                    Func<int, double> size)
        {
            if (known.Count == 0) return null;
            // Exact hit returns the measured start; otherwise the complement gives the insertion
            // index.
            int i = known.BinarySearch((n, 0, 0), Comparer<(int, double, double)>.Create((a, b) => a.Item1.CompareTo(b.Item1)));
            if (i >= 0) return known[i].Start;
            i = ~i;
            if (i > 0)
            {
                var (from, start, length) = known[i - 1];
                double y = start + length;
                // Forward walk from the end of the nearest preceding located entry, adding sizes
                // of the unlocated ones in between; hidden ones add 0.
                for (int k = from + 1; k < n; k++) y += size(k);
                return y;
            }
            var (first, firstStart, _) = known[0];
            double extent = firstStart;
            // Backward walk from the first located entry when the target precedes all of them.
            for (int k = first - 1; k >= n; k--) extent -= size(k);
            return extent;
        }

        private List<(int, double, double)> RowsFor(int row) =>
            row <= _frozenRows && _topRows.Count > 0 ? _topRows : _mainRows;

        private List<(int, double, double)> ColumnsFor(int column) =>
            _frozenColumns == 0 ? _columns
            : _columns.Where(c => (c.Col <= _frozenColumns) == (column <= _frozenColumns)).ToList() is { Count: > 0 } own
                ? own : _columns;

        /// Top y of a worksheet row in layer coordinates, or null when no row is located and the
        /// geometry has none to anchor the estimate to.
        public double? RowTop(int row) => Start(row, RowsFor(row), RowSize);

        public double? ColumnLeft(int column) => Start(column, ColumnsFor(column), ColumnSize);

        /// Absolute rectangle of a picture anchor in layer coordinates, or null when it lies
        /// outside the viewport or could not be positioned.
        public Rect? PictureRect(IXLPicture picture)
        {
            var cell = picture.TopLeftCell.Address;
            // When the visible band of its own pane does not reach cell.RowNumber, it is above the
            // topmost located row; only pane-bottom + picture-height is needed to reject it,
            // which bounds the walk by the picture instead of the distance to the sheet's top.
            List<(int, double, double)> band = RowsFor(cell.RowNumber);
            if (band.Count > 0)
            {
                // One row past the last located row is still allowed, since a picture anchored
                // there can reach up into view by its offset.
                if (cell.RowNumber > band[^1].Item1 + 1)
                    return null;                                   // below its viewport
                if (cell.RowNumber < band[0].Item1)
                {
                    double needed = picture.Top + picture.Height;
                    double walked = 0;
                    for (int row = cell.RowNumber; row < band[0].Item1; row++)
                    {
                        walked += RowSize(row);
                        // Stops once the rows skipped exceed the picture's own reach, so a picture
                        // far above costs at most that many rows.
                        if (walked > needed) return null;          // above its viewport
                    }
                }
            }
            if (RowTop(cell.RowNumber) is not { } top || ColumnLeft(cell.ColumnNumber) is not { } left)
                return null;
            return new Rect(left + picture.Left, top + picture.Top, picture.Width, picture.Height);
        }

        /// The data area to paint in, between the frozen panes.
        public Rect? ClipFor(int row, int column)
        {
            // Only rows inside the frozen band paint in the top area, and only when it was
            // located.
            Rect? area = row <= _frozenRows && _topArea is { } top ? top : _mainArea;
            if (area is not { } a) return null;
            // Cells right of the frozen columns are clipped to the area right of them.
            if (column > _frozenColumns && !double.IsNaN(_frozenRight) && _frozenRight > a.Left)
                a = new Rect(_frozenRight, a.Top, Math.Max(0, a.Right - _frozenRight), a.Height);
            return a;
        }

        /// Cell under a point in the grid's data area, offsets measured from that cell's
        /// top-left corner.
        public (int Row, int Column, double Dx, double Dy)? CellAt(Point point)
        {
            // The pane is chosen by the point's height rather than by row number, since the row is
            // still unknown.
            var rows    = _frozenRows > 0 && _topArea is { } t && point.Y < t.Bottom ? _topRows : _mainRows;
            var columns = _columns;
            if (rows.Count == 0 || columns.Count == 0) return null;
            var (row, top2)     = Locate(point.Y, rows, RowSize, XLHelper.MaxRowNumber);
            var (col, left)     = Locate(point.X, columns, ColumnSize, XLHelper.MaxColumnNumber);
            // Offsets are clamped to 0 for points left of or above the found cell's start.
            return (row, col, Math.Max(0, point.X - left), Math.Max(0, point.Y - top2));
        }

        private static (int, double) Locate(double position, List<(int N, double Start, double Size)> known,
                                            Func<int, double> size, int max)
        {
            foreach (var (number, start, length) in known)
                if (position >= start && position < start + length) return (number, start);
            if (position < known[0].Start)
            {
                double bottom = known[0].Start;
                // Walks up towards row 1, skipping hidden rows of size 0; a point above row 1
                // resolves to row 1.
                for (int n = known[0].N - 1; n >= 1; n--)
                {
                    bottom -= size(n);
                    if (position >= bottom && size(n) > 0) return (n, bottom);
                }
                return (1, bottom);
            }
            var (last, lastStart, lastSize) = known[^1];
            double y = lastStart + lastSize;
            for (int n = last + 1; n <= max; n++)
            {
                double height = size(n);
                if (position < y + height) return (n, y);
                y += height;
                // Bounded walk: at most 100,000 entries past the last located one, then the last
                // located entry is returned.
                if (n - last > 100_000) break;
            }
            return (last, lastStart);
        }

        private static T? Find<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                // Depth-first search, returning the first match in child order.
                if (Find<T>(child) is { } deeper) return deeper;
            }
            return null;
        }
    }
}
