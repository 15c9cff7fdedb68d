/*
 * Handles cell selection, keyboard navigation, the address and formula boxes, the selection
 * statistics and zoom for the spreadsheet view. Range selection goes through SelectRange, which
 * orders the corners, grows the sheet model, splits the rectangle across the tab's TopGrid and
 * Grid, and then sets the current cell while _selectingRange is raised. Grid_PreviewKeyDown maps
 * Excel-style shortcuts to commands, using Jump for Ctrl+arrow and CurrentRegion or
 * SelectUsedRange for Ctrl+A over the ClosedXML worksheet. UpdateSelectionInfo reads the resulting
 * selection back into the address box, formula box and statistics text. Zoom changes pass through
 * SetZoom, and _updatingUi keeps the slider from feeding its own updates back into it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Zenmetix.App;
using Zenmetix.App.Modules.Spreadsheet;
using Zenmetix.App.Core;
using ClosedXML.Excel;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using File = System.IO.File;

namespace Zenmetix.App.Modules.Spreadsheet
{
    public partial class SpreadsheetView : UserControl
    {
        /// <summary>
        /// The corners may come in any order: r1,c1 is the anchor that becomes the current cell,
        /// and r2,c2 is the far end that gets scrolled into view. Row and column numbers are
        /// 1-based, which is why the model rows are indexed by number minus one. keepCurrent keeps
        /// the grid's existing current cell instead of moving it to the anchor.
        /// </summary>
        private void SelectRange(WorkbookTab tab, int r1, int c1, int r2, int c2, bool keepCurrent = false, bool scroll = true)
        {
            var m = tab.ActiveSheet;
            int top = Math.Min(r1, r2), left = Math.Min(c1, c2);
            int bottom = Math.Max(r1, r2), right = Math.Max(c1, c2);
            // Rows are requested 20 past the bottom before m.Rows is indexed by r1 - 1 and r2 - 1
            // further down.
            m.EnsureRows(bottom + 20);
            EnsureColumns(tab, right);

            // The top and bottom of the range can fall in different grids of the tab when the
            // sheet has a frozen split.
            var topGrid = GridForRow(tab, top);
            var botGrid = GridForRow(tab, bottom);

            // The flag is raised only while the grids' selections are rewritten, and the finally
            // block clears it even if one of those steps throws.
            _selectingRange = true;
            try
            {
                // A grid that holds neither end of the range is cleared, so a selection left from
                // an earlier pick does not stay visible beside the new one.
                foreach (var g in new[] { tab.TopGrid, tab.Grid })
                    if (g != topGrid && g != botGrid) ClearCells(g);

                // The grid holding the anchor row becomes the active grid. Its current cell is
                // read before SelectRegion changes the selection so that keepCurrent can put it
                // back.
                var grid = GridForRow(tab, r1);
                tab.ActiveGrid = grid;
                var cur = grid.CurrentCell;
                // When the ends lie in different grids, each grid is given the whole rectangle,
                // and SelectRegion clips it to the rows that grid actually holds.
                foreach (var g in topGrid == botGrid ? new[] { topGrid } : new[] { topGrid, botGrid })
                    SelectRegion(g, top, left, bottom, right);
                SelectRangeCurrent(tab, grid, cur, r1, c1, keepCurrent);
            }
            finally { _selectingRange = false; }

            if (scroll)
            {
                var last = GridForRow(tab, r2);
                last.ScrollIntoView(m.Rows[r2 - 1],
                    last.Columns.OfType<SheetColumn>().First(x => x.Number == c2));
            }
            FocusGrid();
        }

        private static void ClearCells(DataGrid grid)
        {
            if (grid is SheetGrid sheetGrid) sheetGrid.ClearCellSelection();
            else grid.SelectedCells.Clear();
        }

        /// <summary>
        /// Converts sheet row and column numbers into item and column indexes within one grid and
        /// selects that rectangle. The binary search assumes the grid's items are sorted by Number
        /// in ascending order.
        /// </summary>
        private static void SelectRegion(DataGrid grid, int top, int left, int bottom, int right)
        {
            // With first set, this returns the index of the first item whose Number is at least
            // number; otherwise it returns the last item whose Number is at most number. It
            // returns -1 when there is no such item. For example, with items numbered 5 to 9, top
            // 3 gives index 0 and bottom 7 gives index 2.
            int RowIndex(int number, bool first)
            {
                int lo = 0, hi = grid.Items.Count - 1, best = -1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    int n = ((RowModel)grid.Items[mid]).Number;
                    if (first ? n >= number : n <= number) { best = mid; if (first) hi = mid - 1; else lo = mid + 1; }
                    else if (first) lo = mid + 1; else hi = mid - 1;
                }
                return best;
            }
            int r1 = RowIndex(top, true), r2 = RowIndex(bottom, false);
            int c1 = -1, c2 = -1;
            // Columns are scanned in display order, and anything that is not a SheetColumn is
            // skipped. c1 and c2 end up as the first and last indexes whose number lies in
            // left..right.
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                if (grid.Columns[i] is not SheetColumn sc) continue;
                int n = sc.Number;
                if (n < left || n > right) continue;
                if (c1 < 0) c1 = i;
                c2 = i;
            }
            // r2 < r1 happens when the range falls entirely between this grid's rows, for example
            // when the rows all belong to the other grid. In that case, or when no column matches,
            // the grid's selection is cleared.
            if (r1 < 0 || r2 < r1 || c1 < 0) { ClearCells(grid); return; }

            // Hücre seçimini WPF'e bırakmıyoruz; bölge tek seferde seçiliyor.
            if (grid is SheetGrid sheetGrid) { sheetGrid.SelectCellRegion(r1, c1, r2 - r1 + 1, c2 - c1 + 1); return; }

            // A plain DataGrid has no region call, so each cell of the rectangle is added one at a
            // time.
            grid.SelectedCells.Clear();
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                    grid.SelectedCells.Add(new DataGridCellInfo(grid.Items[r], grid.Columns[c]));
        }

        private static void SelectRangeCurrent(WorkbookTab tab, DataGrid grid, DataGridCellInfo current, int r1, int c1, bool keepCurrent
        )
        {
            var m = tab.ActiveSheet;
            // The old current cell is kept only when asked for and when it refers to a column.
            // Otherwise the current cell moves to the anchor r1,c1.
            if (!keepCurrent || current.Column == null)
            {
                var row = m.Rows[r1 - 1];
                var col = grid.Columns.OfType<SheetColumn>().First(x => x.Number == c1);
                grid.CurrentCell = new DataGridCellInfo(row, col);
            }
            else
                grid.CurrentCell = current;
        }

        /// <summary>
        /// A press on a Thumb inside the header belongs to column resizing, not to selection. A
        /// double-click there auto-fits the column, and the event is left unhandled so that the
        /// drag can go ahead.
        /// </summary>
        private void ColumnHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject src && FindAncestor<Thumb>(src) != null)
            {
                if (e.ClickCount == 2 && sender is DataGridColumnHeader th) AutoFitFromGripper(th, FindAncestor<Thumb>(src)!);
                return;
            }
            if (sender is not DataGridColumnHeader header) return;
            if (header.Column is not SheetColumn sheetCol) return;
            var tab = ActiveTab;
            if (tab == null) return;

            // With Shift held, the selection extends from the current cell's column to the clicked
            // one; otherwise the clicked column is both anchor and end. The anchor is stored for a
            // later header drag.
            int anchor = Keyboard.Modifiers == ModifierKeys.Shift
                ? CurrentCell?.Column ?? sheetCol.Number
                : sheetCol.Number;
            SelectColumns(tab, anchor, sheetCol.Number);
            _headerDragFrom = anchor;
            e.Handled = true;
        }


        private static T? FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            // Visual and Visual3D elements are walked through their visual parents and all other
            // elements through their logical parents, since an element such as a text run has no
            // visual parent. The start element itself is checked first.
            for (var p = element; p != null;
                p = p is Visual or Visual3D ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p))
                if (p is T t) return t;
            return null;
        }

        // Excel'in Ctrl+Yön'ü. Aralığın sonunu değil, aynı cinsten bitişiğindeki son hücreyi verir:
        // "A1+A2+…+A100'de Ctrl+Aşağı" A1'den başlıyorsa hücre A100'de durur, A2'de değil.
        private (int row, int col) Jump(
            IXLWorksheet ws, int row, int column, int dr, int dc)
        {
            bool Filled(int r, int c) => r >= 1 && c >= 1 && !ws.Cell(r, c).IsEmpty();

            // The search limit is one past the later of the last used row or column and the start
            // position, so a search through empty cells stops just beyond the data instead of
            // running to the sheet's limit.
            int wbLastRow = Math.Max(ws.LastRowUsed()?.RowNumber() ?? 1, row) + 1;
            int wbLastCol = Math.Max(ws.LastColumnUsed()?.ColumnNumber() ?? 1, column) + 1;
            int fr = row, fc = column;
            bool cur = Filled(fr, fc), nxt = Filled(fr + dr, fc + dc);
            int r = fr, c = fc;
            // Inside a filled run the walk stops on the run's last cell. Otherwise it takes at
            // least one step and stops on the first filled cell or once it leaves the bounds.
            if (cur && nxt) { while (Filled(r + dr, c + dc)) { r += dr; c += dc; } }
            else
            {
                do { r += dr; c += dc; } while (r >= 1 && c >= 1 && r <= wbLastRow && c <= wbLastCol && !Filled(r, c));
            }
            // Moving down from an empty row 5 with data ending at row 20 gives a limit of 21: the
            // loop exits at 22 and is clamped back to 21. Moving up past row 1 stops at 0 and is
            // clamped to 1.
            return (Math.Clamp(r, 1, Math.Max(wbLastRow, 1)), Math.Clamp(c, 1, Math.Max(wbLastCol, 1)));
        }

        // ---------------------------------------------------------------- Klavye

        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not DataGrid grid) return;
            var tab = ActiveTab;
            if (tab == null) return;

            var mods = Keyboard.Modifiers;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool ctrl = mods.HasFlag(ModifierKeys.Control), shift = mods.HasFlag(ModifierKeys.Shift);

            // Sekme otomasyonu: bir "run" (tuş basımı aralığı) Tab ile başlıyorsa Enter, satırın
            // ilk Tab'ının olduğu sütuna döner ve bir alttan devam eder.
            if (key == Key.Tab && !ctrl && CurrentCell is { } tabCell) _tabRunColumn ??= tabCell.Column;
            else if (key == Key.Enter && mods == ModifierKeys.None && _tabRunColumn is int tabStart
                     && CurrentCell is { } tabEnter)
            {
                // The run ends here, so the next Tab starts recording its column again.
                _tabRunColumn = null;
                // A pending edit is committed before moving so that the typed value is written
                // before the cell changes.
                if (IsEditing(grid)) grid.CommitEdit(DataGridEditingUnit.Cell, true);
                GoTo(tab, tabEnter.Row + 1, tabStart);
                e.Handled = true;
                return;
            }
            else if (key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
                         or Key.LeftAlt or Key.RightAlt or Key.System)
                     && !IsEditing(grid))
                _tabRunColumn = null;

            // Hücre düzenlenirken tuşlar düzenleyiciye kalır.
            if (IsEditing(grid)) return;

            // The Excel key handler is tried first and takes precedence over every shortcut below.
            if (HandleExcelKeys(tab, grid, key, mods)) { e.Handled = true; return; }

            bool handled = true;
            // Branch order matters for overlapping chords: Ctrl+Alt+V and Ctrl+Shift+Alt+V both
            // reach PasteSpecial, because the Alt test comes before the Shift+V test. Ctrl+D,
            // Ctrl+R and Ctrl+A match whether or not Shift is held.
            if (key == Key.Delete && mods == ModifierKeys.None) ClearContents();
            else if (ctrl && !shift && key == Key.C) Copy();
            else if (ctrl && !shift && key == Key.X) Cut();
            else if (ctrl && !shift && !mods.HasFlag(ModifierKeys.Alt) && key == Key.V) Paste(PasteMode.All);
            else if (ctrl && mods.HasFlag(ModifierKeys.Alt) && key == Key.V) PasteSpecial();
            else if (ctrl && shift && key == Key.V) Paste(PasteMode.Values);
            else if (ctrl && !shift && (key == Key.D1 || key == Key.NumPad1)) ShowCellFormat();
            else if (ctrl && key == Key.D) FillDown();
            else if (ctrl && key == Key.R) FillRight();
            else if (ctrl && key == Key.A) SelectAll(tab);
            else if (ctrl && shift && key == Key.L) ToggleFilter();
            // Ctrl++: sütun seçiliyken sütun, kopyalanmış alan varsa kopyalanan satırlar, yoksa satır ekler.
            else if (ctrl && (key == Key.Add || key == Key.OemPlus))
            {
                if (CurrentHeaderPick == HeaderPick.Columns) InsertColumns(); else if (CopiedArea() != null) InsertCopiedRows(false); else InsertRows();
            }
            else if (ctrl && (key == Key.OemMinus || key == Key.Subtract))
            {
                if (CurrentHeaderPick == HeaderPick.Columns) DeleteColumns(); else DeleteRows();
            }
            else if (ctrl && key == Key.OemSemicolon && CurrentCell is { } c)
                tab.Apply(new RecordedChange<CellEdit>(new CellEdit(tab.ActiveWorksheet, c.Row, c.Column, c.EditText,
                    DateTime.Today.ToString("dd.MM.yyyy", Turkish))));
            else if (key == Key.F2 && mods == ModifierKeys.None) grid.BeginEdit();
            else if (key == Key.OemPlus && mods == ModifierKeys.Alt) AutoSum();
            else if (ctrl && !shift && (key is Key.B or Key.I or Key.U))
            {
                if (key == Key.B) ToggleFont(f => f.Bold, (f, v) => f.Bold = v);
                if (key == Key.I) ToggleFont(f => f.Italic, (f, v) => f.Italic = v);
                if (key == Key.U) ToggleUnderline();
            }
            else if (ctrl && key == Key.Space && CurrentCell is { } sc)
            {
                // Ctrl+Space selects the current column from row 1 down to the last used row,
                // keeps the current cell and marks the pick as columns, so Ctrl++ and Ctrl+- then
                // act on columns.
                SelectRange(tab, 1, sc.Column, Math.Max(tab.ActiveWorksheet.LastRowUsed()?.RowNumber() ?? 1, 1), sc.Column, true);
                MarkHeaderPick(HeaderPick.Columns);
            }
            else if (shift && !ctrl && key == Key.Space && CurrentCell is { } sr)
            {
                SelectRange(tab, sr.Row, 1, sr.Row, Math.Max(tab.ActiveWorksheet.LastColumnUsed()?.ColumnNumber() ?? 1, 1), true);
                MarkHeaderPick(HeaderPick.Rows);
            }
            else if (ctrl && key == Key.Home) GoTo(tab, Math.Max(1, tab.ActiveWorksheet.SheetView.SplitRow + 1), Math.Max(1, tab.ActiveWorksheet.SheetView.SplitColumn + 1));
            else if (ctrl && key == Key.End) GoTo(tab, tab.ActiveWorksheet.LastRowUsed()?.RowNumber() ?? 1, tab.ActiveWorksheet.LastColumnUsed()?.ColumnNumber() ?? 1);
            else if (ctrl && key is (Key.Down or Key.Right or Key.Left or Key.Up) && CurrentCell is { } jc)
            {
                // The arrow key is turned into a unit step, for example Up becomes (-1, 0).
                var (dr, dc) = key == Key.Down ? (1, 0) : key == Key.Up ? (-1, 0) : key == Key.Right ? (0, 1) : (0, -1);
                // Ctrl+Shift+Ok: seçimin etkin hücreden uzak ucunu o yöne uzatır.
                if (shift && SelectionBox() is { } box)
                {
                    // The anchor is the corner of the selection box opposite the active cell, and
                    // the jump starts from that far edge. With rows 2 to 6 selected and the active
                    // cell in row 2, Ctrl+Shift+Down jumps from row 6.
                    int anchorRow = jc.Row == box.Item1 ? box.Item3 : box.Item1;
                    int anchorCol = jc.Column == box.Item2 ? box.Item4 : box.Item2;
                    var (tr, tc) = Jump(tab.ActiveWorksheet, anchorRow, anchorCol, dr, dc);
                    // Only the axis being moved along takes the jump result; the other axis keeps
                    // the anchor's value.
                    SelectRange(tab, jc.Row, jc.Column, dr != 0 ? tr : anchorRow, dc != 0 ? tc : anchorCol, true);
                }
                else
                {
                    var (tr, tc) = Jump(tab.ActiveWorksheet, jc.Row, jc.Column, dr, dc);
                    GoTo(tab, tr, tc);
                }
            }
            // Veri satırındaki yukarı ok dondurulmuş başlık satırına gider.
            else if (!ctrl && !shift && key == Key.Up && grid == tab.Grid
                     && CurrentCell is { } tc && tab.ActiveWorksheet.SheetView.SplitRow > 0
                     && grid.Items.Count > 0 && grid.Items[0] is RowModel firstRm && firstRm.Number == tc.Row)
                GoTo(tab, tab.ActiveWorksheet.SheetView.SplitRow, tc.Column);
            // Başlık satırındaki aşağı ok veri bloğunun en üstüne gider.
            else if (!ctrl && !shift && (key == Key.Down || key == Key.Enter) && grid == tab.TopGrid && CurrentCell is { } td && td.Row >= tab.ActiveWorksheet.SheetView.SplitRow)
                GoTo(tab, tab.ActiveWorksheet.SheetView.SplitRow + 1, td.Column);
            else handled = false;

            e.Handled = handled;
        }

        /// <summary>
        /// The first Ctrl+A selects the contiguous region around the current cell. When that region
        /// is already the selection, or there is no selection box or no region, the used range is
        /// selected instead.
        /// </summary>
        private void SelectAll(WorkbookTab tab)
        {
            // İlk Ctrl+A bitişik bölgeyi, ikincisi kullanılan alanın tamamını seçer.
            if (CurrentCell is { } cur && CurrentRegion(tab.ActiveWorksheet, cur.Row, cur.Column) is { } region)
            {
                var box = SelectionBox();
                if (box != null && (box.Value.Item1, box.Value.Item2, box.Value.Item3, box.Value.Item4) != region)
                {
                    SelectRange(tab, region.Item1, region.Item2, region.Item3, region.Item4, true);
                    return;
                }
            }
            SelectUsedRange(tab);
        }

        // Excel'deki geçerli bölge: hücrenin çevresinde boş satır ve sütunlarla sınırlanan dolu alan.
        internal static (int r1, int c1, int r2, int c2)? CurrentRegion(IXLWorksheet ws, int row, int column)
        {
            // The scan bounds are one past the last cell with contents, capped at the sheet
            // limits, so every loop below ends.
            var last = ws.LastCellUsed(XLCellsUsedOptions.Contents);
            int maxRow = Math.Min((last?.Address.RowNumber ?? 0) + 1, XLHelper.MaxRowNumber);
            int maxColumn = Math.Min((last?.Address.ColumnNumber ?? 0) + 1, XLHelper.MaxColumnNumber);
            bool Filled(int r, int c) => r >= 1 && c >= 1 && r <= maxRow && c <= maxColumn && !ws.Cell(r, c).IsEmpty();
            bool RowHas(int r, int from, int to)
            {
                if (r < 1 || r > maxRow) return false;
                for (int c = Math.Max(1, from); c <= Math.Min(to, maxColumn); c++) if (Filled(r, c)) return true;
                return false;
            }
            bool ColumnHas(int j, int from, int to)
            {
                if (j < 1 || j > maxColumn) return false;
                for (int r = Math.Max(1, from); r <= Math.Min(to, maxRow); r++) if (Filled(r, j)) return true;
                return false;
            }
            // null means the cell is empty and none of the eight cells around it is filled.
            if (!Filled(row, column) && !RowHas(row - 1, column - 1, column + 1) && !RowHas(row, column - 1, column + 1)
                && !RowHas(row + 1, column - 1, column + 1)) return null;

            int r1 = row, r2 = row, c1 = column, c2 = column;
            bool grown = true;
            // The passes repeat because growing one edge can bring in new neighbours along the
            // others. Each check reaches one cell past the current corners, so diagonal cells join
            // too: from A1 with B2 filled, row 2 is added, then column B, giving (1, 1, 2, 2).
            while (grown)
            {
                grown = false;
                while (RowHas(r1 - 1, c1 - 1, c2 + 1)) { r1--; grown = true; }
                while (RowHas(r2 + 1, c1 - 1, c2 + 1)) { r2++; grown = true; }
                while (ColumnHas(c1 - 1, r1 - 1, r2 + 1)) { c1--; grown = true; }
                while (ColumnHas(c2 + 1, r1 - 1, r2 + 1)) { c2++; grown = true; }
            }
            return (r1, c1, r2, c2);
        }

        // Excel'deki Ctrl+A: dondurma çizgisinden itibaren kullanılan tüm hücreler.
        private void SelectUsedRange(WorkbookTab tab)
        {
            var ws = tab.ActiveWorksheet;
            int lastRow = Math.Max(ws.LastRowUsed()?.RowNumber() ?? 1, 1);
            int lastCol = Math.Max(ws.LastColumnUsed()?.ColumnNumber() ?? 1, 1);
            int first = Math.Max(1, ws.SheetView.SplitRow + 1);
            SelectRange(tab, first, 1, Math.Max(first, lastRow), lastCol);
        }

        private void UpdateSelectionInfo()
        {
            string F(double v) => v.ToString("#,##0.##", Turkish);
            var tab = ActiveTab;
            if (tab == null) return;
            EnsureCapacity(tab);
            // The boxes are not overwritten while either one has keyboard focus, so text being
            // typed there stays in place.
            if (!FormulaBox.IsKeyboardFocusWithin && !AddressBox.IsKeyboardFocusWithin)
            {
                var cell = CurrentCell;
                var box = SelectionBox();
                // A defined name matching the selection wins. Next, a multi-cell box is shown as,
                // for example, B2:D5, and a single cell falls back to its own address.
                AddressBox.Text = box is { } b && NameOfSelection(tab, b) is { } named ? named
                    : box is { Item1: var r1, Item3: var r2 } && (r1 != r2 || box.Value.Item2 != box.Value.Item4)
                        ? $"{SheetModel.ColumnLetter(box.Value.Item2)}{r1}:{SheetModel.ColumnLetter(box.Value.Item4)}{r2}" : cell?.Address ?? "";
                FormulaBox.Text = cell?.EditText ?? "";
            }
            UpdateFormatButtons();
            var ws = tab.ActiveWorksheet;
            var sel = SelectedAddresses();
            // Statistics appear only for two or more cells, and at most the first 200,000
            // addresses are read.
            if (sel.Count < 2) { SelectionStats.Text = ""; return; }
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            int count = 0, cells = 0;
            foreach (var (r, col) in sel.Take(200_000))
            {
                var v = SafeCell.Value(ws.Cell(r, col));
                if (v.IsBlank) continue;
                // cells counts every non-blank value, while count, sum, min and max use numbers
                // only. For 2, "x", 4 and a blank, this gives a count of 3 and an average of 3
                // over two numbers. If no value is numeric, only the count is shown.
                cells++;
                if (!v.IsNumber) continue;
                double n = v.GetNumber();
                sum += n; min = Math.Min(min, n); max = Math.Max(max, n); count++;
            }
            SelectionStats.Text = count > 0
                ? $"Ortalama: {F(sum / count)}    En küçük: {F(min)}    En büyük: {F(max)}    Sayı: {cells}    Toplam: {F(sum)}"
                : cells > 0 ? $"Sayı: {cells}" : "";
        }

        /// <summary>
        /// Keeps at least 10 rows and 2 columns of model ahead of the current cell. With 500 rows
        /// and the cursor on row 495, 495 &gt; 490, so rows grow to 600.
        /// </summary>
        private void EnsureCapacity(WorkbookTab tab)
        {
            var cell = CurrentCell;
            if (cell == null) return;
            var m = tab.ActiveSheet;
            if (cell.Row > m.Rows.Count - 10) m.EnsureRows(m.Rows.Count + 100);
            if (cell.Column > m.ColumnCount - 2) EnsureColumns(tab, m.ColumnCount + 8);
        }

        private void FormulaBox_KeyDown(object sender, KeyEventArgs e)
        {
            var tab = ActiveTab;
            var cell = CurrentCell;
            if (tab == null || cell == null) return;
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                // The cursor moves down only when AcceptEntry returns true. Enter is marked
                // handled either way so that it does not reach the grid.
                if (AcceptEntry(tab, tab.ActiveWorksheet, cell.Row, cell.Column,
                    cell.EditText, FormulaBox.Text, true))
                    GoTo(tab, cell.Row + 1, cell.Column);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape drops the typed text, restores the cell's edit text and returns focus to
                // the grid.
                FormulaBox.Text = cell.EditText;
                FocusGrid();
                e.Handled = true;
            }
        }

        private void AddressBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            var tab = ActiveTab;
            if (tab == null) return;
            e.Handled = true;
            string text = AddressBox.Text.Trim();
            // Enter is tried in three steps: jump to an existing defined name, then define a new
            // name for the current selection, then parse the text as a cell or range reference.
            if (text.Length > 0 && tab.Workbook.DefinedNames.Contains(text))
            {
                GoToName(tab, text);
                return;
            }
            // A colon always means a range reference, so text containing one is never taken as a
            // new name.
            if (text.Length > 0 && !text.Contains(':') && NameRules.Problem(tab.Workbook, text) == null
                && SelectionReference() is { } refers)
            {
                DefineName(tab, text, refers);
                return;
            }
            try
            {
                string reference = text.ToUpperInvariant();
                if (reference.Contains(':'))
                {
                    var range = tab.ActiveWorksheet.Range(reference).RangeAddress;
                    SelectRange(tab, range.FirstAddress.RowNumber, range.FirstAddress.ColumnNumber,
                        range.LastAddress.RowNumber, range.LastAddress.ColumnNumber);
                }
                else
                {
                    var address = tab.ActiveWorksheet.Cell(reference).Address;
                    GoTo(tab, address.RowNumber, address.ColumnNumber);
                }
            }
            catch (Exception)
            {
                AddressBox.Text = CurrentCell?.Address ?? "";
            }
        }

        private void SetZoom(WorkbookTab tab, double zoom)
        {
            // The zoom is clamped to 0.4–2.5 and rounded to two decimals, so 2.7 becomes 2.5 and
            // is stored as a ZoomScale of 250.
            zoom = Math.Round(Math.Clamp(zoom, .4, 2.5), 2);
            tab.Zoom = zoom;
            // Ekrandaki ölçek LayoutTransform ile uygulanır; ZoomScale dosyaya kaydedilir.
            if (tab.Item?.Content is FrameworkElement content)
                content.LayoutTransform = new ScaleTransform(zoom, zoom);
            // Every worksheet of the workbook is given the same ZoomScale, not just the active
            // one.
            foreach (var ws in tab.Workbook.Worksheets) ws.SheetView.ZoomScale = (int)Math.Round(zoom * 100);
            if (tab == ActiveTab) UpdateZoomUi(tab);
        }

        private void UpdateZoomUi(WorkbookTab tab)
        {
            // While this flag is set, ZoomSlider_ValueChanged ignores the slider change caused
            // here, so setting the slider does not call SetZoom again.
            _updatingUi = true;
            ZoomSlider.Value = tab.Zoom * 100;
            ZoomText.Content = "%" + Math.Round(tab.Zoom * 100);
            _updatingUi = false;
        }


        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider works in percent. NewValue / 10 is rounded and then divided by 10, which
            // snaps the factor to steps of 0.1: 137 becomes 13.7, then 14, then 1.4.
            if (!_updatingUi && Tabs != null && ActiveTab is { } t)
                SetZoom(t, Math.Round(e.NewValue / 10) / 10);
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Each click adds 0.1, and SetZoom stops the zoom at 2.5.
            if (ActiveTab is { } t) SetZoom(t, t.Zoom + .1);
        }
    }
}
