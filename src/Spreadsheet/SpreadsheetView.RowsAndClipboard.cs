/*
 * Row insertion and sizing, clipboard copy, cut and paste, fills, sorting, auto-filter and
 * printing for the spreadsheet view, each acting on the active tab's worksheet through the current
 * selection box. Most edits go through tab.Do or tab.Change. A row-height drag applies heights
 * live, then puts the old heights back and records the final height as one change. Copy and cut
 * store a ClipArea along with the tab-separated text they put on the system clipboard. Paste uses
 * that area only while the clipboard still holds the same text; otherwise it parses the clipboard
 * text into cell edits.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView
{
    // ---- state shared by the pieces ---------------------------------------------------------

    private ((int, int, int, int) Box, HeaderPick Kind)? _headerPick;
    private int? _headerDragFrom, _rowHeaderDragFrom, _tabRunColumn;
    private bool _repeating, _painterDoubleClicked, _updatingUi, _insertingReference, _selectingRange,
        _clearingOther, _syncingWidth, _selectionInfoScheduled, _pickingFill;
    private Action? _lastAction;
    private PainterSource? _painter;
    /// <summary>
    /// Set by TakeClip and cleared once a cut has been pasted, so a later paste falls back to the
    /// clipboard text.
    /// </summary>
    private ClipArea? _clip;
    private TextBox? _editModeBox;
    private PointState? _point;
    private (TextBox, int, int, int, int)? _arrowPoint;
    private string? _retryText;
    private (int Version, DataGrid? Grid, IXLWorksheet? Sheet, List<(int Row, int Column)> Cells, (int, int, int, int)? Bounds)? _selectionCache;
    private int _selectionVersion;
    private (WorkbookTab, IXLWorksheet, int Row, int Column)? _lastCurrent;
    private FindReplaceWindow? _findWindow;
    /// <summary>
    /// Non-null only between a left-button press on a row header's bottom edge and the release on
    /// the same grid.
    /// </summary>
    private RowResizeDrag? _rowResize;

    // ---- selection helpers ------------------------------------------------------------------

    /// <summary>Hücrenin görünen metni; okunamazsa hata metni (hiç atmaz).</summary>
    private static string SafeDisplay(IXLCell cell)
    {
        try { return CellDisplay.Format(cell); }
        catch (Exception) { return "#HATA!"; }
    }

    /// <summary>
    /// Rows of the selection as first row and count; a box from row 3 to row 5 gives (3, 3). Null
    /// when nothing is selected.
    /// </summary>
    private (int Start, int Count)? RowSpan()
        => SelectionBox() is { } box ? (box.Top, box.Bottom - box.Top + 1) : null;

    private (int Start, int Count)? ColumnSpan()
        => SelectionBox() is { } box ? (box.Left, box.Right - box.Left + 1) : null;

    /// <summary>The data block around a cell (Excel's current region), or the cell itself.</summary>
    private static (int top, int left, int bottom, int right) Region(IXLWorksheet ws, int row, int column)
        => CurrentRegion(ws, row, column) is { } r ? (r.r1, r.c1, r.r2, r.c2) : (row, column, row, column);

    /// <summary>A first row of texts over rows that hold other kinds of value (or a bold first row) is a header.</summary>
    private static bool HasHeader(IXLWorksheet ws, int top, int left, int bottom, int right)
    {
        // A one-row block has no data row under a header, so it never counts as having one.
        if (bottom <= top) return false;
        var first = Enumerable.Range(left, right - left + 1).Select(c => ws.Cell(top, c)).ToList();
        // Every cell of the first row must be a typed text constant; an empty cell, a formula or a
        // number rules out a header.
        if (first.Any(c => c.IsEmpty() || c.HasFormula || !c.Value.IsText)) return false;
        if (first.Any(c => c.Style.Font.Bold)) return true;
        // Without bold, the row counts as a header only if some non-empty cell right under it
        // holds a formula or a non-text value, e.g. 'Item' over 12.
        return Enumerable.Range(left, right - left + 1).Select(c => ws.Cell(top + 1, c))
            .Any(c => !c.IsEmpty() && (c.HasFormula || !c.Value.IsText));
    }

    /// <summary>An edit still open in the grid is committed before a change over it; the model grows to the area.</summary>
    private bool AcceptLostEdits(WorkbookTab tab, IXLWorksheet ws, int bottom, int right)
    {
        // A failed commit stops the caller; the true argument also leaves edit mode.
        if (tab.ActiveGrid.IsCurrentCellInEditMode && !tab.ActiveGrid.CommitEdit(DataGridEditingUnit.Row, true)) return false;
        // Only the active sheet has a grid model to enlarge, so a change on another sheet needs
        // nothing more here.
        if (!ReferenceEquals(ws, tab.ActiveWorksheet)) return true;
        // Rows are requested with headroom: a paste reaching row 120 on a 100-row model asks for
        // 170 rows.
        if (bottom > tab.ActiveSheet.Rows.Count) tab.ActiveSheet.EnsureRows(bottom + 50);
        if (right > tab.ActiveSheet.ColumnCount) EnsureColumns(tab, right + 5);
        return true;
    }

    /// <summary>
    /// Before formats are painted over an area: merged blocks that reach only partly into the
    /// target would be cut; the user is told and nothing is painted. The arguments are the kind of
    /// change and the source and target extents relative to their top-left cells.
    /// </summary>
    private bool PrepareStructureChange(WorkbookTab tab, IXLWorksheet ws, int kind, int sourceTop, int sourceLeft,
        int sourceRight, int sourceBottom, int targetTop, int targetBottom, int targetLeft, int targetRight)
    {
        if (SelectionBox() is not { } box) return false;
        // Target offsets are added to the selection's top-left cell: with the box at C5, targetTop
        // 0 and targetBottom 3, the target rows are 5 to 8.
        int top = box.Top + targetTop, bottom = box.Top + targetBottom, left = box.Left + targetLeft, right = box.Left + targetRight;
        var cut = ws.MergedRanges.Any(m =>
        {
            var a = m.RangeAddress;
            var overlaps = a.FirstAddress.RowNumber <= bottom && a.LastAddress.RowNumber >= top
                           && a.FirstAddress.ColumnNumber <= right && a.LastAddress.ColumnNumber >= left;
            var inside = a.FirstAddress.RowNumber >= top && a.LastAddress.RowNumber <= bottom
                         && a.FirstAddress.ColumnNumber >= left && a.LastAddress.ColumnNumber <= right;
            // A merge flags a cut when it touches the target but does not lie wholly inside it,
            // e.g. a merge over rows 4 to 6 against target rows 5 to 8. A merge fully inside or
            // fully outside passes.
            return overlaps && !inside;
        });
        if (!cut) return true;
        MessageBox.Show(Owner, "Birleştirilmiş hücrelerin yalnızca bir kısmı değiştirilemez.", "Zenmetix",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    // ---- rows -------------------------------------------------------------------------------

    private void InsertRows()
    {
        // Remember is called before the checks, so it runs even when nothing is selected.
        Remember(InsertRows);
        if (ActiveTab is { } tab && RowSpan() is (var row, var count)) InsertRowsAt(tab, row, count);
    }

    private void InsertRowsBelow()
    {
        Remember(InsertRowsBelow);
        // Inserting at row + count puts the new rows right under the selection: with rows 3 to 5
        // selected, 3 new rows start at row 6.
        if (ActiveTab is { } tab && RowSpan() is (var row, var count)) InsertRowsAt(tab, row + count, count);
    }

    private void InsertRowsAt(WorkbookTab tab, int row, int count)
    {
        // Gives up when the last new row would pass the sheet's row limit.
        if (row + count - 1 > XLHelper.MaxRowNumber) return;
        var ws = tab.ActiveWorksheet;
        // One delegate deletes the inserted rows and the other inserts them above row. Both reset
        // FormulaChain for the workbook before the structure changes.
        tab.Do(new ActionStep(ws, () => { FormulaChain.Reset(ws.Workbook); ws.Rows(row, row + count - 1).Delete(); },
            () => { FormulaChain.Reset(ws.Workbook); ws.Row(row).InsertRowsAbove(count); }, true));
    }

    private void InsertCopiedRows(bool below)
    {
        if (ActiveTab is { } tab && CopiedArea() is { } clip) InsertCopiedRows(tab, clip, below);
    }

    /// <summary>Satır yüksekliği (punto) sorulur ve seçili satırlara verilir.</summary>
    private void SetRowHeight()
    {
        if (ActiveTab is not { } tab || RowSpan() is not (var start, var count)) return;
        var ws = tab.ActiveWorksheet;
        var dialog = new TextInputDialog("Satır yüksekliği", "Satır yüksekliği (punto):",
            ws.Row(start).Height.ToString("0.##", Turkish)) { Owner = Owner };
        if (dialog.ShowDialog() != true) return;
        // The text is parsed with the same Turkish provider that formatted the default. Values
        // outside 0 to 409 points are refused.
        if (!double.TryParse(dialog.Value.Trim(), NumberStyles.Float, Turkish, out var height) || height is < 0 or > 409)
        {
            MessageBox.Show(Owner, "0 ile 409 arasında bir sayı yazın.", "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Every selected row gets the same height in a single SetHeights call.
        SetHeights(tab, Enumerable.Range(start, count).ToDictionary(r => r, _ => (double?)height));
    }

    /// <summary>Rows fitted to their text (ClosedXML measures the fonts).</summary>
    private void AutoFitRows(WorkbookTab tab, List<int> rows)
    {
        var ws = tab.ActiveWorksheet;
        // Heights before fitting are kept so each row can be put back after it is measured.
        var before = rows.ToDictionary(r => r, r => ws.Row(r).Height);
        var after = new Dictionary<int, double?>();
        foreach (var r in rows)
        {
            // A row ClosedXML cannot measure keeps its height, which is then recorded unchanged.
            try { ws.Row(r).AdjustToContents(); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException) { }
            after[r] = ws.Row(r).Height;
            // Putting the measured row back lets SetHeights read the old height as its before
            // value and record the fitted height as the change.
            ws.Row(r).Height = before[r];
        }
        SetHeights(tab, after);
    }

    /// <summary>Row heights as one undoable step; null puts the sheet's default height back.</summary>
    private static void SetHeights(WorkbookTab tab, Dictionary<int, double?> heights)
    {
        var ws = tab.ActiveWorksheet;
        // Old heights are captured now, before the step runs, for the delegate that restores them.
        var before = heights.Keys.ToDictionary(r => r, r => ws.Row(r).Height);
        tab.Do(new ActionStep(ws,
            () => { foreach (var (r, h) in before) ws.Row(r).Height = h; },
            () => { foreach (var (r, h) in heights) ws.Row(r).Height = h ?? ws.RowHeight; }, true));
    }

    /// <summary>Dragging a row header's bottom edge changes the row height (all picked rows together).</summary>
    private void SetupRowResize(WorkbookTab tab, DataGrid grid)
    {
        grid.PreviewMouseMove += (_, e) =>
        {
            if (_rowResize is { } drag && drag.Grid == grid)
            {
                // The height in pixels follows the pointer and never drops below 2: a start of
                // 26.67 px with the pointer 10 px lower gives 36.67 px.
                var height = Math.Max(2, drag.StartHeight + e.GetPosition(grid).Y - drag.StartY);
                drag.Height = height;
                foreach (var r in drag.Rows)
                {
                    // Pixels become points at 72 / 96, so 36.67 px is 27.5 pt. The sheet changes
                    // live, and each row model refreshes its height.
                    tab.ActiveWorksheet.Row(r).Height = height * 72d / 96d;
                    tab.ActiveSheet.Rows[r - 1].RefreshHeight();
                }
                e.Handled = true;
                return;
            }
            // Outside a drag, only the cursor changes, to show whether the pointer is on a
            // resizable edge.
            grid.Cursor = RowEdgeAt(grid, e) is not null ? Cursors.SizeNS : null;
        };
        grid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (RowEdgeAt(grid, e) is not { } row) return;
            var ws = tab.ActiveWorksheet;
            // All selected rows resize together only when whole rows are picked and the grabbed
            // row is among them; otherwise only the grabbed row resizes.
            var rows = CurrentHeaderPick == HeaderPick.Rows && RowSpan() is (var s, var n) && row.Number >= s && row.Number < s + n
                ? Enumerable.Range(s, n).ToList() : [row.Number];
            // The start height is stored in pixels (points × 96 / 72) to match pointer positions.
            _rowResize = new RowResizeDrag
            {
                Tab = tab, Grid = grid, Rows = rows, StartY = e.GetPosition(grid).Y,
                StartHeight = ws.Row(row.Number).Height * 96d / 72d,
                Before = rows.ToDictionary(r => r, r => (double?)ws.Row(r).Height)
            };
            // Capturing the mouse keeps move and release events coming to this grid when the
            // pointer leaves it.
            grid.CaptureMouse();
            e.Handled = true;
        };
        grid.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_rowResize is not { } drag || drag.Grid != grid) return;
            _rowResize = null;
            grid.ReleaseMouseCapture();
            e.Handled = true;
            // A press and release without movement leaves Height null and records nothing.
            if (drag.Height is not { } px) return;
            var ws = tab.ActiveWorksheet;
            // The live heights are undone first, so SetHeights sees the original heights as its
            // before state and the drag becomes one change.
            foreach (var (r, h) in drag.Before) ws.Row(r).Height = h ?? ws.RowHeight;
            SetHeights(tab, drag.Rows.ToDictionary(r => r, _ => (double?)(px * 72d / 96d)));
        };
    }

    /// <summary>The row whose header's bottom edge (4 px) is under the pointer.</summary>
    private static RowModel? RowEdgeAt(DataGrid grid, MouseEventArgs e)
    {
        // Walks up the visual tree from the element under the pointer, stopping at the grid, until
        // it reaches the first row header.
        for (var d = e.OriginalSource as DependencyObject; d is not null && d != grid; d = VisualTreeHelper.GetParent(d))
        {
            if (d is not DataGridRowHeader header) continue;
            var y = e.GetPosition(header).Y;
            // Only the lowest 4 px count: on a 20 px header, y from 16 upward is the edge, and
            // higher up the result is null.
            return y >= header.ActualHeight - 4 && header.DataContext is RowModel row ? row : null;
        }
        return null;
    }

    private PointOverlay CreatePointOverlay(WorkbookTab tab)
        => new(tab, (anchorRow, anchorColumn, row, column) => PointAt(tab, anchorRow, anchorColumn, row, column));

    // ---- clipboard --------------------------------------------------------------------------

    private void Copy() => TakeClip(false);

    private void Cut() => TakeClip(true);

    private void TakeClip(bool cut)
    {
        if (ActiveTab is not { } tab || SelectionBox() is not { } box) return;
        var ws = tab.ActiveWorksheet;
        // Rows are joined by CRLF and cells by tabs, using each cell's shown text, so a 2 by 2 box
        // gives "a\tb\r\nc\td".
        var text = string.Join("\r\n", Enumerable.Range(box.Top, box.Bottom - box.Top + 1).Select(r =>
            string.Join("\t", Enumerable.Range(box.Left, box.Right - box.Left + 1).Select(c => SafeDisplay(ws.Cell(r, c))))));
        // The text is kept in the clip so CopiedArea can later tell whether the clipboard still
        // holds this copy.
        _clip = new ClipArea(tab, ws, box.Top, box.Left, box.Bottom, box.Right, cut, text);
        // A clipboard that cannot be opened is ignored, and the clip is kept anyway.
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
        InvalidateOverlays();
    }

    /// <summary>The area copied in this program while the clipboard still holds its text.</summary>
    private ClipArea? CopiedArea()
    {
        // A clip from a tab that is closed or no longer listed is dropped.
        if (_clip is not { } clip || clip.Tab.IsClosed || !_tabs.Contains(clip.Tab)) return null;
        try
        {
            // Once other text has been copied, here or elsewhere, the clip no longer applies and
            // paste falls back to the clipboard text.
            return Clipboard.ContainsText() && Clipboard.GetText() == clip.Text ? clip : null;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // When the clipboard cannot be read, the stored clip is treated as still valid.
            return clip;
        }
    }

    private void PasteSpecial()
    {
        var dialog = new PasteSpecialDialog { Owner = Owner };
        if (dialog.ShowDialog() == true) Paste(dialog.Mode);
    }

    private void Paste(PasteMode mode)
    {
        if (ActiveTab is not { } tab || SelectionBox() is not { } box) return;
        var ws = tab.ActiveWorksheet;
        if (CopiedArea() is { } clip)
        {
            PasteArea(tab, ws, clip, box.Top, box.Left, mode);
        }
        else
        {
            // A picture on the clipboard (copied here or in another program) goes to the current cell.
            if (mode == PasteMode.All && PictureLayerOf(tab)?.PasteFromClipboard() == true) return;
            string text;
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch (System.Runtime.InteropServices.ExternalException) { return; }
            // Formats cannot come from plain text, so that mode does nothing here, and neither
            // does empty text.
            if (text.Length == 0 || mode == PasteMode.Formats) return;
            // Line ends are unified and trailing newlines dropped, so a final CRLF does not add an
            // empty row.
            var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            var edits = new List<CellEdit>();
            for (var i = 0; i < lines.Length; i++)
            {
                var fields = lines[i].Split('\t');
                for (var j = 0; j < fields.Length; j++)
                {
                    var cell = ws.Cell(box.Top + i, box.Left + j);
                    // In Values mode, a field starting with '=' gets a leading apostrophe, the
                    // usual spreadsheet mark for literal text.
                    var value = mode == PasteMode.Values && fields[j].StartsWith('=') ? "'" + fields[j] : fields[j];
                    // Each edit carries the cell's current edit text along with the new value.
                    edits.Add(new CellEdit(ws, box.Top + i, box.Left + j, CellInput.EditText(cell), value));
                }
            }
            tab.Apply(edits);
            // The selection grows to the pasted block: two lines whose widest has three fields,
            // pasted at B2, select B2:D3.
            SelectRange(tab, box.Top, box.Left, box.Top + lines.Length - 1, box.Left + Math.Max(0, lines.Max(l => l.Split('\t').Length) - 1), false, true);
        }
        FocusGrid();
    }

    private void PasteArea(WorkbookTab tab, IXLWorksheet ws, ClipArea clip, int top, int left, PasteMode mode)
    {
        // Target extents mirror the clip: a 3-row, 2-column clip pasted at E10 ends at row 12,
        // column F.
        var height = clip.Bottom - clip.Top + 1;
        var width = clip.Right - clip.Left + 1;
        var bottom = top + height - 1;
        var right = left + width - 1;
        // Nothing is pasted when the block would run past the sheet's last row or column.
        if (bottom > XLHelper.MaxRowNumber || right > XLHelper.MaxColumnNumber) return;
        if (!AcceptLostEdits(tab, ws, bottom, right)) return;
        var source = clip.Sheet;
        var sameSheet = ReferenceEquals(source, ws);
        // A cut acts as a cut only in a full paste; pasting just values, formulas or formats from
        // a cut leaves the source in place.
        var cut = clip.IsCut && mode == PasteMode.All;
        // Pictures anchored in the copied cells go along with them (undone with the cells).
        var pictures = new PastedPictures();
        // Floating pictures are carried only in All mode. Foreign holds the in-cell pictures of
        // another workbook, which are added as floating ones.
        var floating = mode == PasteMode.All ? PastedPictures.Floating(source, clip.Top, clip.Left, clip.Bottom, clip.Right) : [];
        var foreign = mode == PasteMode.All && !ReferenceEquals(source.Workbook, ws.Workbook)
            ? PastedPictures.InCellAsFloating(source, clip.Top, clip.Left, clip.Bottom, clip.Right) : [];

        // Adds the carried pictures shifted by the paste offset and, for a same-sheet cut, removes
        // the originals. It runs inside the change, so pictures records exactly what the cell edit
        // did.
        void CarryPictures()
        {
            foreach (var (name, item) in floating)
            {
                if (cut && sameSheet) pictures.Remove(source, name, item);
                pictures.Add(ws, item.Shifted(top - clip.Top, left - clip.Left));
            }
            foreach (var item in foreign) pictures.Add(ws, item.Shifted(top - clip.Top, left - clip.Left));
        }

        if (cut && sameSheet)
        {
            // A same-sheet cut changes both source and target, so the change covers the box
            // spanning both: a cut of A1:B2 pasted at D5 covers A1:E6.
            tab.Change(ws, Math.Min(clip.Top, top), Math.Min(clip.Left, left), Math.Max(clip.Bottom, bottom), Math.Max(clip.Right, right),
                () => { MoveCells(ws, (clip.Top, clip.Left, clip.Bottom, clip.Right), top, left); CarryPictures(); },
                pictures.Undo, pictures.Redo);
            // A cut pastes only once; the next paste uses the clipboard text.
            _clip = null;
        }
        else
        {
            tab.Change(ws, top, left, bottom, right, () =>
            {
                // Source and target may overlap: the source is read into a scratch sheet first.
                using var scratch = new XLWorkbook();
                // The block keeps its own addresses in the scratch sheet, so the loops read it at
                // the same row and column as on the source.
                var temp = scratch.AddWorksheet("x");
                source.Range(clip.Top, clip.Left, clip.Bottom, clip.Right).CopyTo(temp.Cell(clip.Top, clip.Left));
                // Values are read where their formulas can be calculated: on the source sheet.
                var values = new XLCellValue[height, width];
                // Values are read before any target cell is written, so an overlapping target
                // cannot alter them.
                if (mode == PasteMode.Values)
                    for (var r = 0; r < height; r++)
                        for (var c = 0; c < width; c++)
                            values[r, c] = SafeCell.Value(source.Cell(clip.Top + r, clip.Left + c));
                for (var r = 0; r < height; r++)
                    for (var c = 0; c < width; c++)
                    {
                        var from = temp.Cell(clip.Top + r, clip.Left + c);
                        var to = ws.Cell(top + r, left + c);
                        switch (mode)
                        {
                            case PasteMode.All:
                                from.CopyTo(to);
                                break;
                            case PasteMode.Values:
                                to.Value = values[r, c];
                                break;
                            case PasteMode.Formats:
                                to.Style = from.Style;
                                break;
                            case PasteMode.Formulas:
                                // R1C1 keeps references relative, so a copied formula points at
                                // the same offsets from its new cell.
                                if (from.HasFormula) to.FormulaR1C1 = from.FormulaR1C1;
                                else to.Value = from.Value;
                                break;
                        }
                    }
                if (mode == PasteMode.All)
                {
                    // In-cell pictures are copied only within one workbook; across workbooks
                    // ClearForeign is called instead, and those pictures come along as floating
                    // ones through foreign.
                    if (ReferenceEquals(source.Workbook, ws.Workbook))
                        InCellPictures.CopyPictures(source.Range(clip.Top, clip.Left, clip.Bottom, clip.Right), ws.Cell(top, left));
                    else
                        InCellPictures.ClearForeign(source.Range(clip.Top, clip.Left, clip.Bottom, clip.Right), ws.Cell(top, left));
                    CarryPictures();
                }
            }, pictures.Undo, pictures.Redo);
            if (cut)
            {
                // Cut from another sheet: the source (and its pictures) is emptied as its own step.
                var removed = new PastedPictures();
                // This second change is made on the clip's own tab, so target and source are
                // separate changes.
                clip.Tab.Change(source, clip.Top, clip.Left, clip.Bottom, clip.Right, () =>
                {
                    source.Range(clip.Top, clip.Left, clip.Bottom, clip.Right).Clear();
                    foreach (var (name, item) in floating) removed.Remove(source, name, item);
                }, removed.Undo, removed.Redo);
                _clip = null;
            }
        }
        InvalidateOverlays();
        SelectRange(tab, top, left, bottom, right, false, true);
    }

    private void ClearContents()
    {
        if (ActiveTab is not { } tab || SelectionBox() is not { } box) return;
        var ws = tab.ActiveWorksheet;
        // The cleared cells come from SelectedAddresses, while the box only bounds the change.
        var cells = SelectedAddresses();
        tab.Change(ws, box.Top, box.Left, box.Bottom, box.Right, () =>
        {
            // Only contents are cleared; formats stay.
            foreach (var (row, column) in cells) ws.Cell(row, column).Clear(XLClearOptions.Contents);
        });
        Remember(ClearContents);
    }

    /// <summary>Ctrl+D: the top row of the selection (or the row above a one-row selection) is copied down.</summary>
    private void FillDown()
    {
        if (ActiveTab is not { } tab || SelectionBox() is not { } box) return;
        // A one-row selection copies from the row above: B5:D5 copies row 4 into row 5, while
        // B5:D8 copies row 5 into rows 6 to 8.
        var source = box.Top == box.Bottom ? box.Top - 1 : box.Top;
        // A one-row selection in row 1 has no row above, so nothing happens.
        if (source < 1) return;
        var ws = tab.ActiveWorksheet;
        tab.Change(ws, box.Top, box.Left, box.Bottom, box.Right, () =>
        {
            for (var c = box.Left; c <= box.Right; c++)
                for (var r = source + 1; r <= box.Bottom; r++)
                    ws.Cell(source, c).CopyTo(ws.Cell(r, c));
        });
        Remember(FillDown);
    }

    /// <summary>Ctrl+R: the left column of the selection (or the column left of a one-column selection) is copied right.</summary>
    private void FillRight()
    {
        if (ActiveTab is not { } tab || SelectionBox() is not { } box) return;
        // As in FillDown: B5:B9 copies column B into C to… no source left of a one-column
        // selection means column A alone does nothing; a one-column selection C5:C9 copies column
        // B into column C.
        var source = box.Left == box.Right ? box.Left - 1 : box.Left;
        if (source < 1) return;
        var ws = tab.ActiveWorksheet;
        tab.Change(ws, box.Top, box.Left, box.Bottom, box.Right, () =>
        {
            for (var r = box.Top; r <= box.Bottom; r++)
                for (var c = source + 1; c <= box.Right; c++)
                    ws.Cell(r, source).CopyTo(ws.Cell(r, c));
        });
        Remember(FillRight);
    }

    // ---- sort and filter --------------------------------------------------------------------

    /// <summary>The selection (or the data block around the current cell) is sorted by the current cell's column.</summary>
    private void Sort(XLSortOrder order)
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } cell || SelectionBox() is not { } box) return;
        var ws = tab.ActiveWorksheet;
        // A one-row selection widens to the data block around the current cell; a taller selection
        // is sorted as it is.
        var (top, left, bottom, right) = box.Top == box.Bottom ? Region(ws, cell.Row, cell.Column) : box;
        // A detected header row is left out of the sort.
        if (HasHeader(ws, top, left, bottom, right)) top++;
        // Nothing happens when fewer than two rows remain or the current column lies outside the
        // range.
        if (bottom <= top || cell.Column < left || cell.Column > right) return;
        SortRange(tab, ws, top, left, bottom, right, cell.Column, order);
    }

    /// <summary>
    /// The sort key is relative to the range: column D in a range starting at column B is key 3.
    /// </summary>
    private static void SortRange(WorkbookTab tab, IXLWorksheet ws, int top, int left, int bottom, int right, int column, XLSortOrder order)
        => tab.Change(ws, top, left, bottom, right, () => ws.Range(top, left, bottom, right).Sort(column - left + 1, order));

    private void FilterToggle_Click(object sender, RoutedEventArgs e) => ToggleFilter();

    /// <summary>Otomatik filtre: açıksa kapatır (gizli satırlar açılır), kapalıysa geçerli bölgeye koyar.</summary>
    private void ToggleFilter()
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } cell || SelectionBox() is not { } box) return;
        var ws = tab.ActiveWorksheet;
        var sheet = tab.ActiveSheet;
        if (ws.AutoFilter.IsEnabled)
        {
            // Rows hidden by the filter are shown again before it is cleared.
            if (sheet.FilterRange is { } range)
                for (var r = range.FirstAddress.RowNumber; r <= range.LastAddress.RowNumber; r++) ws.Row(r).Unhide();
            ws.AutoFilter.Clear();
            // The view's own per-column choices are cleared along with ClosedXML's filter.
            sheet.Filters.Clear();
        }
        else
        {
            // A single cell widens to its data block; any larger selection is used as it is.
            var (top, left, bottom, right) = box.Top == box.Bottom && box.Left == box.Right ? Region(ws, cell.Row, cell.Column) : box;
            // The range is at least two rows tall, so the header row has a row under it.
            ws.Range(top, left, Math.Max(bottom, top + 1), right).SetAutoFilter();
        }
        tab.MarkChanged();
        ShowSheet(tab, tab.ActiveSheetIndex, true, true);
        FilterButton.IsChecked = ws.AutoFilter.IsEnabled;
    }

    /// <summary>Süz düğmesi: sütunun değer listesi açılır; seçilenler dışındaki satırlar gizlenir.</summary>
    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag holds the sheet column number; without an active filter range
        // nothing opens.
        if (ActiveTab is not { } tab || sender is not FrameworkElement { Tag: int column } button || tab.ActiveSheet.FilterRange is not { } range) return;
        e.Handled = true;
        var ws = tab.ActiveWorksheet;
        var sheet = tab.ActiveSheet;
        var top = range.FirstAddress.RowNumber;
        var bottom = range.LastAddress.RowNumber;
        // Values come from the rows under the header row. Empty cells map to FilterPopup.Blank,
        // and each value is listed once.
        var values = Enumerable.Range(top + 1, Math.Max(0, bottom - top))
            .Select(r => SafeDisplay(ws.Cell(r, column))).Select(v => v.Length == 0 ? FilterPopup.Blank : v).Distinct().ToList();
        var popup = new FilterPopup(values, sheet.Filters.TryGetValue(column, out var allowed) ? allowed : null)
        {
            PlacementTarget = button,
            Placement = PlacementMode.Bottom
        };
        popup.Applied += (_, set) =>
        {
            // A null set drops this column's filter.
            if (set is null) sheet.Filters.Remove(column);
            else sheet.Filters[column] = set;
            for (var r = top + 1; r <= bottom; r++)
            {
                // A row is shown only if its text passes every column filter; with no filters
                // left, every row in the range is shown.
                var show = sheet.Filters.All(f =>
                {
                    var text = SafeDisplay(ws.Cell(r, f.Key));
                    return f.Value.Contains(text.Length == 0 ? FilterPopup.Blank : text);
                });
                if (show) ws.Row(r).Unhide();
                else ws.Row(r).Hide();
            }
            tab.MarkChanged();
            ShowSheet(tab, tab.ActiveSheetIndex, true, true);
        };
        popup.SortRequested += (_, order) =>
        {
            // Sorting spans every column of the filter range but leaves its header row out.
            SortRange(tab, ws, top + 1, range.FirstAddress.ColumnNumber, bottom, range.LastAddress.ColumnNumber, column, order);
            FocusGrid();
        };
        popup.IsOpen = true;
    }

    // ---- print and PDF ----------------------------------------------------------------------

    public void Print()
    {
        if (ActiveTab is not { } tab) return;
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        var document = SheetDocument(tab);
        // The page takes the printer's printable area, and setting ColumnWidth to that width keeps
        // the flow document in one column.
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        document.ColumnWidth = dialog.PrintableAreaWidth;
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, tab.Name + " - " + tab.ActiveWorksheet.Name);
    }

    public bool ExportPdf(string path)
    {
        // Returns false only when no tab is open.
        if (ActiveTab is not { } tab) return false;
        PdfExporter.Export(SheetDocument(tab), path);
        return true;
    }

    /// <summary>The active sheet's used area as a table of shown values on A4.</summary>
    private static FlowDocument SheetDocument(WorkbookTab tab)
    {
        var ws = tab.ActiveWorksheet;
        var document = new FlowDocument
        {
            PageWidth = A4.Width, PageHeight = A4.Height, ColumnWidth = A4.Width,
            PagePadding = new Thickness(48), FontFamily = new FontFamily("Calibri"), FontSize = 11
        };
        // Only cells with contents bound the table; an empty sheet gives 0 and an empty table.
        var lastRow = ws.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
        var lastColumn = ws.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 0;
        var table = new Table { CellSpacing = 0 };
        for (var c = 1; c <= lastColumn; c++)
            if (!ws.Column(c).IsHidden) table.Columns.Add(new TableColumn { Width = new GridLength(ColumnPx(ws, c)) });
        var group = new TableRowGroup();
        for (var r = 1; r <= lastRow; r++)
        {
            if (ws.Row(r).IsHidden) continue;
            var row = new TableRow();
            for (var c = 1; c <= lastColumn; c++)
            {
                if (ws.Column(c).IsHidden) continue;
                var cell = ws.Cell(r, c);
                // The value sets alignment: numbers and dates go right, everything else left.
                var value = SafeCell.Value(cell);
                var paragraph = new Paragraph(new Run(SafeDisplay(cell)))
                {
                    Margin = new Thickness(0),
                    TextAlignment = value.IsNumber || value.IsDateTime ? TextAlignment.Right : TextAlignment.Left,
                    FontWeight = cell.Style.Font.Bold ? FontWeights.Bold : FontWeights.Normal
                };
                row.Cells.Add(new TableCell(paragraph) { BorderBrush = GridLine, BorderThickness = new Thickness(0.5), Padding = new Thickness(2, 1, 2, 1) });
            }
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        document.Blocks.Add(table);
        return document;
    }
}
