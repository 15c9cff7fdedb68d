/*
 * Shows each ClosedXML worksheet as a pair of WPF DataGrids: a top grid for the rows above the
 * frozen split and a main grid for the rest. The pair is created once per worksheet and kept in
 * the tab's SheetGrids. ShowSheet swaps the active pair and, when needed, rebuilds its columns,
 * widths, hidden state and row filters from the worksheet. Width changes made by the user go back
 * through ColumnWidthChanged to the other grid and to the worksheet, and the shared _syncingWidth
 * flag keeps the two directions from feeding each other. Selection, the current cell and GoTo work
 * across both grids, choosing the grid by row number.
 */
using ClosedXML.Excel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView : UserControl, IComponentConnector
{
    /// <summary>
    /// With rebuild false, the columns and rows are rebuilt only if the pair is marked Stale;
    /// otherwise the sheet is just swapped in and the saved position is restored.
    /// </summary>
    private void ShowSheet(WorkbookTab tab, int index, bool keepPosition = false, bool rebuild = true)
    {
        // The position is read before ActiveSheetIndex changes, because CurrentCell's fallback
        // only matches the worksheet that is active when it is read.
        var position = keepPosition ? CurrentCell is { } cell ? (cell.Row, cell.Column) : ((int, int)?)null : null;
        tab.ActiveSheetIndex = index;
        var sheet = tab.ActiveSheet;
        var xl = sheet.Worksheet;

        var grids = GridsFor(tab, xl);
        // Runs only when the worksheet's pair is not the one on screen. The top grid's visibility
        // comes from HasFrozenRows as recorded at the pair's last rebuild.
        if (!ReferenceEquals(tab.Grid, grids.Main))
        {
            tab.Grid.Visibility = tab.TopGrid.Visibility = Visibility.Collapsed;
            tab.TopGrid = grids.Top;
            tab.Grid = grids.Main;
            tab.ActiveGrid = grids.Main;
            grids.Main.Visibility = Visibility.Visible;
            grids.Top.Visibility = grids.HasFrozenRows ? Visibility.Visible : Visibility.Collapsed;
        }

        FilterButton.IsChecked = xl.AutoFilter.IsEnabled;
        if (!rebuild && !grids.Stale)
        {
            if (position is { } target)
                GoTo(tab, target.Item1, target.Item2);
            return;
        }
        // Stale is cleared before the rebuild, so the next call without rebuild takes the fast
        // path.
        grids.Stale = false;
        // Rows, columns, merges or the filter may have changed: the sheet's cached merges and
        // filter range are dropped and the cells are read again.
        sheet.RefreshAll();

        // A negative split value is clamped to zero, meaning no frozen rows or columns.
        var frozenRows = Math.Max(0, xl.SheetView.SplitRow);
        var frozenColumns = Math.Max(0, xl.SheetView.SplitColumn);
        // Rows are requested 50 past the split so the main grid has rows to show below the frozen
        // ones, e.g. 3 frozen rows ask for 53.
        if (frozenRows > 0)
            sheet.EnsureRows(frozenRows + 50);
        // Set while widths are assigned below, so the ActualWidth handlers from CreateColumn do
        // not write these widths back into the worksheet.
        _syncingWidth = true;
        try
        {
            foreach (var dataGrid in new[] { tab.TopGrid, tab.Grid })
            {
                // Extra columns are trimmed from the end and missing ones are appended, keeping
                // column i at index i-1 in both grids.
                while (dataGrid.Columns.Count > sheet.ColumnCount)
                    dataGrid.Columns.RemoveAt(dataGrid.Columns.Count - 1);
                for (var i = 1; i <= sheet.ColumnCount; i++)
                {
                    if (i > dataGrid.Columns.Count)
                        dataGrid.Columns.Add(CreateColumn(tab, sheet, i));

                    var dataGridColumn = dataGrid.Columns[i - 1];
                    var width = ColumnPx(xl, i);
                    // Width is reassigned only if it is not a fixed pixel width or is more than
                    // 0.1 px off, which avoids needless layout passes and width events.
                    if (!dataGridColumn.Width.IsAbsolute || Math.Abs(dataGridColumn.Width.Value - width) > 0.1)
                        dataGridColumn.Width = new DataGridLength(width);

                    var visibility = xl.Column(i).IsHidden ? Visibility.Collapsed : Visibility.Visible;
                    if (dataGridColumn.Visibility != visibility)
                        dataGridColumn.Visibility = visibility;
                }
                dataGrid.FrozenColumnCount = Math.Min(frozenColumns, sheet.ColumnCount);
            }
        }
        finally { _syncingWidth = false; }

        // Rows 1..frozenRows go to the top grid and the rest to the main grid, and hidden rows go
        // to neither. With 2 frozen rows, row 2 is on top and row 3 is in the main grid.
        bool Frozen(object row) => ((RowModel)row).Number <= frozenRows && !((RowModel)row).IsHidden;
        bool Rest(object row) => ((RowModel)row).Number > frozenRows && !((RowModel)row).IsHidden;

        // Both views wrap the same sheet.Rows. New views are built on each rebuild, so both
        // filters are applied afresh.
        var topView = new ListCollectionView(sheet.Rows) { Filter = Frozen };
        tab.TopGrid.ItemsSource = topView;
        var scrollView = new ListCollectionView(sheet.Rows) { Filter = Rest };
        tab.Grid.ItemsSource = scrollView;

        grids.HasFrozenRows = frozenRows > 0;
        tab.TopGrid.Visibility = frozenRows > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With frozen rows, the main grid keeps only its row headers because the top grid already
        // shows the column letters.
        tab.Grid.HeadersVisibility = frozenRows > 0 ? DataGridHeadersVisibility.Row : DataGridHeadersVisibility.All;
        // An active top grid that no longer has any rows hands the focus role back to the main
        // grid.
        if (ReferenceEquals(tab.ActiveGrid, tab.TopGrid) && frozenRows == 0)
            tab.ActiveGrid = tab.Grid;

        var main = grids.Main;
        // Widths come from the rendered main grid. Columns past its count fall back to 64 px.
        sheet.ColumnWidth = c => c <= main.Columns.Count ? main.Columns[c - 1].ActualWidth : 64;
        sheet.RealizedRows = () => RealizedRowNumbers(grids.Top, grids.Main);

        if (position is { } p)
            GoTo(tab, p.Item1, p.Item2);
    }

    /// <summary>
    /// Cached per worksheet. A new pair gets the main grid in row 1 and linked scrolling, and both
    /// grids are inserted at index 0 of the tab's content Grid, ahead of the existing children,
    /// with the top grid first. They stay collapsed until ShowSheet shows them. Picture and fill
    /// layers already in the content are told to watch both grids.
    /// </summary>
    private SheetGrids GridsFor(WorkbookTab tab, IXLWorksheet worksheet)
    {
        if (tab.SheetGrids.TryGetValue(worksheet, out var grids))
            return grids;

        grids = new SheetGrids(CreateGrid(tab, top: true), CreateGrid(tab, top: false));
        tab.SheetGrids[worksheet] = grids;

        Grid.SetRow(grids.Main, 1);
        LinkScrolling(grids.Top, grids.Main);

        if (tab.Item?.Content is Grid content)
        {
            grids.Top.Visibility = grids.Main.Visibility = Visibility.Collapsed;
            content.Children.Insert(0, grids.Main);
            content.Children.Insert(0, grids.Top);
            foreach (var layer in content.Children.OfType<PictureLayer>())
            {
                layer.Watch(grids.Top);
                layer.Watch(grids.Main);
            }
            foreach (var layer in content.Children.OfType<FillLayer>())
            {
                WatchFill(layer, grids.Top);
                WatchFill(layer, grids.Main);
            }
        }
        return grids;
    }

    private static void ForgetGrids(WorkbookTab tab, IXLWorksheet worksheet)
    {
        // The cache entry is removed even when the tab content is not a Grid. In that case the
        // grids are left in place and their ItemsSource is kept.
        if (!tab.SheetGrids.Remove(worksheet, out var grids) || tab.Item?.Content is not Grid content)
            return;

        content.Children.Remove(grids.Top);
        content.Children.Remove(grids.Main);
        // Clearing ItemsSource detaches the filtered views from sheet.Rows.
        grids.Top.ItemsSource = grids.Main.ItemsSource = null;
    }

    /// <summary>
    /// Only horizontal offset is mirrored to the top grid. The event is accepted only from the main
    /// grid's own ScrollViewer, so scroll viewers nested inside cells are ignored, and nothing
    /// happens while the top grid is hidden.
    /// </summary>
    private static void LinkScrolling(DataGrid topGrid, DataGrid mainGrid)
    {
        mainGrid.AddHandler(ScrollViewer.ScrollChangedEvent, (ScrollChangedEventHandler)((_, e) =>
        {
            if (e.OriginalSource is ScrollViewer { TemplatedParent: DataGrid grid }
                && ReferenceEquals(grid, mainGrid) && topGrid.IsVisible)
            {
                var scroll = FindChild<ScrollViewer>(topGrid);
                if (scroll is not null && Math.Abs(scroll.HorizontalOffset - e.HorizontalOffset) > 0.1)
                    scroll.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }));
    }

    /// <summary>
    /// Depth-first in child order: a child is tested before its descendants, and the first match is
    /// returned.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                return match;
            if (FindChild<T>(child) is { } nested)
                return nested;
        }
        return null;
    }

    /// <summary>
    /// Converts the worksheet's character-based width to pixels, e.g. 8.43 gives 8.43*7+5 = 64.01,
    /// rounded to 64. ColumnWidthChanged applies the inverse, (px-5)/7.
    /// </summary>
    private static double ColumnPx(IXLWorksheet sheet, int column)
        => Math.Round(sheet.Column(column).Width * 7 + 5);

    private DataGridColumn CreateColumn(WorkbookTab tab, SheetModel sheet, int c)
    {
        var textStyle = new Style(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(3, 1, 3, 1)));

        var editingTextStyle = new Style(typeof(TextBox));
        editingTextStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(1, 0, 1, 0)));
        editingTextStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));

        // The binding edits the row indexer's Text and commits when the editor loses focus, not on
        // each keystroke.
        var column = new SheetColumn(c)
        {
            Header = SheetModel.ColumnLetter(c),
            Binding = new Binding($"[{c}].Text") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
            Width = new DataGridLength(ColumnPx(sheet.Worksheet, c)),
            ElementStyle = textStyle,
            EditingElementStyle = editingTextStyle,
            CellStyle = CellStyle(c),
            Visibility = sheet.Worksheet.Column(c).IsHidden ? Visibility.Collapsed : Visibility.Visible
        };

        // ActualWidth has no change event, so a property descriptor watches it. The handler is
        // removed when the tab closes, and it reads tab.ActiveSheet at the time the width changes.
        var descriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn))!;
        EventHandler widthChanged = (_, _) => ColumnWidthChanged(tab, tab.ActiveSheet, column);
        descriptor.AddValueChanged(column, widthChanged);
        tab.OnClose(() => descriptor.RemoveValueChanged(column, widthChanged));
        return column;
    }

    private void ColumnWidthChanged(WorkbookTab tab, SheetModel sheet, SheetColumn column)
    {
        // Ignored during programmatic width syncing and while the column has not been measured
        // yet, when ActualWidth is 0.
        if (_syncingWidth || column.ActualWidth <= 0)
            return;

        _syncingWidth = true;
        try
        {
            // The counterpart is the column with the same number in the other grid of the active
            // pair.
            var counterpart = (tab.Grid.Columns.Contains(column) ? tab.TopGrid : tab.Grid).Columns
                .OfType<SheetColumn>().FirstOrDefault(x => x.Number == column.Number);
            if (counterpart is not null && Math.Abs(counterpart.ActualWidth - column.ActualWidth) > 0.5)
                counterpart.Width = new DataGridLength(column.ActualWidth);

            var width = ColumnPx(sheet.Worksheet, column.Number);
            // The worksheet is updated only when the drag moves more than 1.5 px from the stored
            // width. A 99 px column stores (99-5)/7 ≈ 13.43 and marks the tab changed.
            if (Math.Abs(column.ActualWidth - width) > 1.5)
            {
                sheet.Worksheet.Column(column.Number).Width = Math.Max(0, column.ActualWidth - 5) / 7.0;
                tab.MarkChanged();
            }
            ScheduleSpanRefresh(sheet);
        }
        finally { _syncingWidth = false; }
    }

    private void ScheduleSpanRefresh(SheetModel sheet)
    {
        // At most one refresh per sheet is queued at a time. The sheet is removed from the set
        // before RefreshSpans runs, so a change during the refresh queues another one.
        if (!_spanRefreshes.Add(sheet))
            return;
        Dispatcher.BeginInvoke((Action)(() =>
        {
            _spanRefreshes.Remove(sheet);
            sheet.RefreshSpans();
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Reads the row containers actually present under each grid's rows presenter and keeps those
    /// that SheetColumn.IsLive accepts. A grid whose presenter cannot be found adds nothing.
    /// </summary>
    private static HashSet<int> RealizedRowNumbers(DataGrid topGrid, DataGrid mainGrid)
    {
        var realized = new HashSet<int>();
        foreach (var grid in new[] { topGrid, mainGrid })
        {
            if (FindChild<DataGridRowsPresenter>(grid) is not { } presenter)
                continue;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(presenter); i++)
            {
                if (VisualTreeHelper.GetChild(presenter, i) is not DataGridRow { Item: RowModel row } dataGridRow)
                    continue;
                if (SheetColumn.IsLive(grid, dataGridRow))
                    realized.Add(row.Number);
            }
        }
        return realized;
    }

    private Style CellStyle(int c)
    {
        // The border takes the cell's own background and border values. The -1 right and bottom
        // margins make neighbouring borders overlap into single lines.
        var cell = new FrameworkElementFactory(typeof(Border), "Bd");
        cell.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        cell.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        cell.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        cell.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, -1, -1));
        var inner = new FrameworkElementFactory(typeof(Grid), "Pnl");
        inner.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        // A selection tint over the content. It is shown only while the cell is selected, and it
        // ignores hit testing so clicks reach the cell.
        var selection = new FrameworkElementFactory(typeof(Border), "Sel");
        selection.SetValue(Border.BackgroundProperty, SelectionFill);
        selection.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        selection.SetValue(UIElement.IsHitTestVisibleProperty, false);
        inner.AppendChild(selection);
        cell.AppendChild(inner);
        var template = new ControlTemplate(typeof(DataGridCell)) { VisualTree = cell };
        var trigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Sel"));
        template.Triggers.Add(trigger);
        var style = new Style(typeof(DataGridCell));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
        style.Setters.Add(new Setter(ToolTipService.InitialShowDelayProperty, 250));
        style.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 60000));
        // Gives the cell's CellView the row's cell model for column c, one-way.
        style.Setters.Add(new Setter(CellView.ModelProperty, new Binding($"[{c}]") { Mode = BindingMode.OneWay }));
        return style;
    }

    private void Grid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is not TextBox box || CellOf(e.Row.Item, e.Column) is not { } cell)
            return;

        // A new edit resets point mode. _editModeBox is null when typing started the edit and
        // holds the box otherwise.
        _point = null;
        _arrowPoint = null;
        _editModeBox = e.EditingEventArgs is TextCompositionEventArgs ? null : box;
        if (_clip is not null)
        {
            _clip = null;
            InvalidateOverlays();
        }

        // Hooks are added only while the box's Tag is not a FormulaAssist, so a box that already
        // carries one gets no second set of handlers.
        if (box.Tag is not FormulaAssist)
        {
            box.TextChanged += (_, _) => ForgetPointIfTyped(box);
            WatchEditor(box);
            box.PreviewKeyDown += (_, k) => EditorKeys(box, k);
            FormulaAssist.Attach(box, DefinedNameList);
        }

        // Pending retry text is restored and fully selected, and the method returns before the
        // deferred point-mode update.
        if (_retryText is { } typed)
        {
            _retryText = null;
            box.Text = typed;
            box.SelectAll();
            return;
        }
        else if (e.EditingEventArgs is not TextCompositionEventArgs)
        {
            box.Text = cell.EditText;
            box.CaretIndex = box.Text.Length;
        }
        // Deferred to Input priority so point mode and overlays are updated after the editor is in
        // place.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            UpdatePointMode();
            InvalidateOverlays();
        }), DispatcherPriority.Input);
    }

    private static CellModel? CellOf(object item, DataGridColumn column)
        => item is RowModel row && column is SheetColumn sheetColumn ? row[sheetColumn.Number] : null;

    private CellModel? CurrentCell
    {
        get
        {
            if (ActiveTab is not { } tab)
                return null;
            if (CellOf(tab.ActiveGrid.CurrentCell.Item, tab.ActiveGrid.CurrentCell.Column) is { } cell)
                return cell;
            // When the active grid has no current cell, the last recorded one is used, but only if
            // it was recorded for this tab and this worksheet.
            return _lastCurrent is var (current, worksheet, row, column)
                && ReferenceEquals(current, tab) && ReferenceEquals(worksheet, tab.ActiveWorksheet)
                ? tab.ActiveSheet.Cell(row, column) : null;
        }
    }

    private (List<(int Row, int Column)> Cells, (int FirstRow, int FirstColumn, int LastRow, int LastColumn)? Bounds) Selection()
    {
        var tab = ActiveTab;
        // The cache is keyed on _selectionVersion, the active grid and the active worksheet. On a
        // hit the same list instance is returned, so changing it would change later results.
        if (_selectionCache is var (version, grid, worksheet, cached, bounds)
            && version == _selectionVersion && ReferenceEquals(grid, tab?.ActiveGrid) && ReferenceEquals(worksheet, tab?.ActiveWorksheet))
            return (cached, bounds);

        var cells = new List<(int, int)>();
        if (tab is not null)
        {
            foreach (var dataGrid in new[] { tab.TopGrid, tab.Grid })
                foreach (var cell in dataGrid.SelectedCells)
                    if (cell.Item is RowModel row && cell.Column is SheetColumn column)
                        cells.Add((row.Number, column.Number));
            // An empty selection falls back to the current cell alone.
            if (cells.Count == 0 && CurrentCell is { } current)
                cells.Add((current.Row, current.Column));
        }

        (int, int, int, int)? box = null;
        // The bounds are the min and max over all cells, e.g. (3,2) and (5,1) give (3,1,5,2). With
        // no cells the bounds are null.
        if (cells.Count > 0)
        {
            var first = int.MaxValue; var firstColumn = int.MaxValue;
            var last = 0; var lastColumn = 0;
            foreach (var (r, c) in cells)
            {
                first = Math.Min(first, r);
                firstColumn = Math.Min(firstColumn, c);
                last = Math.Max(last, r);
                lastColumn = Math.Max(lastColumn, c);
            }
            box = (first, firstColumn, last, lastColumn);
        }
        _selectionCache = (_selectionVersion, tab?.ActiveGrid, tab?.ActiveWorksheet, cells, box);
        return (cells, box);
    }

    private void ScheduleSelectionInfo()
    {
        // Coalesces bursts of calls into one background update. The flag is cleared before the
        // update, so calls made during it schedule another.
        if (_selectionInfoScheduled)
            return;
        _selectionInfoScheduled = true;
        Dispatcher.BeginInvoke((Action)(() =>
        {
            _selectionInfoScheduled = false;
            UpdateSelectionInfo();
        }), DispatcherPriority.Background);
    }

    private List<(int Row, int Column)> SelectedAddresses() => Selection().Cells;

    private (int Top, int Left, int Bottom, int Right)? SelectionBox() => Selection().Bounds;

    private static bool IsEditing(DataGrid grid)
        => Keyboard.FocusedElement is TextBox textBox && IsInside(textBox, grid);

    private static bool IsInside(DependencyObject element, DependencyObject ancestor)
    {
        for (var current = element; current is not null; current = VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, ancestor))
                return true;
        return false;
    }

    /// <summary>
    /// Rows at or above the split go to the top grid. With no split, every row goes to the main
    /// grid.
    /// </summary>
    private SheetGrid GridForRow(WorkbookTab tab, int row)
        => row <= Math.Max(0, tab.ActiveWorksheet.SheetView.SplitRow)
            ? tab.TopGrid
            : tab.Grid;

    private void EnsureColumns(WorkbookTab tab, int column)
    {
        var sheet = tab.ActiveSheet;
        // Keeps two spare columns past the requested one, e.g. column 10 with 8 columns adds 9
        // through 12, each to both grids.
        while (sheet.ColumnCount < column + 2)
        {
            sheet.ColumnCount++;
            tab.TopGrid.Columns.Add(CreateColumn(tab, sheet, sheet.ColumnCount));
            tab.Grid.Columns.Add(CreateColumn(tab, sheet, sheet.ColumnCount));
        }
    }

    private void GoTo(WorkbookTab tab, int row, int column)
    {
        var sheet = tab.ActiveSheet;
        // Rows are grown 20 past the target. Sheet rows are 1-based, so row r is at index r-1.
        sheet.EnsureRows(row + 20);
        EnsureColumns(tab, column);
        var grid = GridForRow(tab, row);
        var entry = sheet.Rows[row - 1];
        var target = new DataGridCellInfo(entry, grid.Columns.OfType<SheetColumn>().First(x => x.Number == column));
        // Switching grids clears the old grid's cells so selection is never left in both.
        if (!ReferenceEquals(grid, tab.ActiveGrid))
        {
            ClearCells(tab.ActiveGrid);
            tab.ActiveGrid = grid;
        }
        ClearCells(grid);
        grid.CurrentCell = target;
        // Selection and scrolling happen only if the row passes that grid's filter. A hidden row
        // gets the current cell but no selection or scrolling.
        if (grid.Items.Contains(entry))
        {
            grid.SelectedCells.Add(target);
            // Layout is forced first so ScrollIntoView works on a grid whose arrange is not yet
            // valid.
            if (!grid.IsArrangeValid)
                grid.UpdateLayout();
            grid.ScrollIntoView(entry, target.Column);
        }
        FocusGrid();
    }
}
