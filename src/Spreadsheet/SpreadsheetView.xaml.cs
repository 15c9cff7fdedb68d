/*
 * Implements the row, column, sheet and context-menu commands of the spreadsheet view on top of
 * ClosedXML worksheets. Each structural edit is wrapped in an ActionStep that gets two delegates,
 * one reversing the change and one applying it, and hands it to the tab's Do. Deletions capture
 * cell snapshots, formula references and column widths first, so the reversing delegate can
 * rebuild what was removed. The context-menu handler rebuilds its items on every opening, picking
 * one of three layouts by whether the click came from a column header, a row header or a cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet
{
    public partial class SpreadsheetView
    {
        private void DuplicateRows(bool below)
        {
            // The lambda passed to Remember repeats this same call with the same direction.
            Remember(() => DuplicateRows(below));
            var tab = ActiveTab;
            if (tab == null || RowSpan() is not (var start, var count)) return;
            var ws = tab.ActiveWorksheet;
            var selection = SelectionBox();
            // The copied width runs from column 1 to the larger of the last used column and the
            // selection's right edge. For example, data ending in column 4 and a selection
            // reaching column 6 give width 6, so selected empty columns are still included.
            var last = Math.Max(ws.LastColumnUsed()?.ColumnNumber() ?? 1, selection.HasValue ? selection.Value.Right : 1);
            var width = Math.Max(last, 1);
            var clip = new ClipArea(tab, ws, start, 1, start + count - 1, width, false, "");
            // InsertCopiedRows reads RowSpan again, so its span equals this clip's height unless
            // some of these rows are hidden and get skipped.
            InsertCopiedRows(tab, clip, below);
        }

        /// <summary>
        /// Inserts copies of the clip's visible rows above or below the current row selection,
        /// repeating the block when the selection is a whole multiple of its height.
        /// </summary>
        private void InsertCopiedRows(WorkbookTab tab, ClipArea clip, bool below)
        {
            if (RowSpan() is not (var at0, var span)) return;
            // Hidden source rows are left out, so only visible rows are copied.
            var keep = Enumerable.Range(clip.Top, clip.Bottom - clip.Top + 1).Where(r => !clip.Sheet.Row(r).IsHidden).ToList();
            if (keep.Count == 0) return;
            var height = keep.Count;
            // The block repeats only when the selection is taller than the block and divides
            // evenly by it. A 2-row block with 6 selected rows gives times 3 and count 6; with 5
            // selected rows it gives times 1 and count 2.
            var times = span > height && span % height == 0 ? span / height : 1;
            var count = height * times;
            // Going below starts the insert right after the last selected row, at at0 + span.
            var at = below ? at0 + span : at0;
            // The command is dropped if the inserted rows would pass the worksheet's maximum row
            // number.
            if (at + count - 1 > XLHelper.MaxRowNumber) return;

            var ws = tab.ActiveWorksheet;
            // The visible rows are first packed into a separate workbook so they form one
            // contiguous block. They are copied from there after the insert, when the source rows
            // may already have moved down.
            var mold = new ClosedXML.Excel.XLWorkbook();
            var block = mold.AddWorksheet(clip.Sheet.Name);
            var heights = new double?[height];
            for (var i = 0; i < height; i++)
            {
                clip.Sheet.Range(keep[i], clip.Left, keep[i], clip.Right).CopyTo(block.Cell(clip.Top + i, clip.Left));
                var row = clip.Sheet.Row(keep[i]);
                // A height is stored only when it differs from the sheet default by more than
                // 0.01. Otherwise it stays null and the new row keeps the default height.
                heights[i] = Math.Abs(row.Height - clip.Sheet.RowHeight) > 0.01 ? row.Height : null;
            }
            var area = block.Range(clip.Top, clip.Left, clip.Top + height - 1, clip.Right);

            // The first delegate removes the inserted rows again and the second performs the
            // insertion. Both reset FormulaChain before changing rows.
            tab.Do(new ActionStep(ws, () =>
            {
                FormulaChain.Reset(ws.Workbook);
                ws.Rows(at, at + count - 1).Delete();
            }, () =>
            {
                FormulaChain.Reset(ws.Workbook);
                ws.Row(at).InsertRowsAbove(count);
                for (var k = 0; k < times; k++)
                {
                    // Copy k lands k block-heights below the insert point. With at 10 and height
                    // 2, the copies start at rows 10, 12 and 14.
                    area.CopyTo(ws.Cell(at + k * height, clip.Left));
                    for (var i = 0; i < height; i++)
                    {
                        if (heights[i] is { } value) ws.Row(at + k * height + i).Height = value;
                    }
                }
            }, true));
            // A stored clip area on this sheet whose bottom row is at or below the insert point
            // now has shifted coordinates, so it is discarded and the overlays are redrawn.
            if (_clip?.Sheet == ws && _clip.Bottom >= at) { _clip = null; InvalidateOverlays(); }
            EnsureCapacity(tab);
            // Selects the newly inserted rows across the clip's columns.
            SelectRange(tab, at, clip.Left, at + count - 1, clip.Right, false, true);
        }

        /// <summary>
        /// Deletes the selected rows. It keeps enough state for the reversing delegate to put their
        /// cells and any formula references to them back.
        /// </summary>
        private void DeleteRows()
        {
            Remember(DeleteRows);
            var tab = ActiveTab;
            if (tab == null || RowSpan() is not (var row, var count)) return;
            var ws = tab.ActiveWorksheet;
            var width = Math.Max(ws.LastColumnUsed()?.ColumnNumber() ?? 1, 1);
            // The snapshot covers the selected rows from column 1 through the last used column, or
            // column 1 alone when the sheet is empty.
            var saved = AreaSnapshot.Capture(ws, row, 1, row + count - 1, width, tab.Store);
            // References are captured across the whole workbook, since formulas on other sheets
            // can point at these rows.
            var formulas = DeletedReferences.Capture(ws.Workbook);

            tab.Do(new ActionStep(ws, () =>
            {
                FormulaChain.Reset(ws.Workbook);
                // Blank rows are inserted before the snapshot is restored, so the restored cells
                // have their original addresses to land on.
                ws.Row(row).InsertRowsAbove(count);
                saved.Restore();
                DeletedReferences.Restore(formulas);
            }, () =>
            {
                FormulaChain.Reset(ws.Workbook);
                // References to the rows are marked while the rows still exist; the true argument
                // selects rows, where DeleteColumns passes false for columns.
                DeletedReferences.Mark(ws, true, row, count);
                ws.Rows(row, row + count - 1).Delete();
            }, true));
        }

        private void InsertColumns()
        {
            Remember(InsertColumns);
            if (ActiveTab is { } tab && ColumnSpan() is (var column, var count)) InsertColumnsAt(tab, column, count);
        }

        private void InsertColumnsRight()
        {
            Remember(InsertColumnsRight);
            // Inserting at column + count places the new columns after the selection. Selecting
            // columns 3 and 4 gives column 5 and count 2, which adds columns 5 and 6.
            if (ActiveTab is { } tab && ColumnSpan() is (var column, var count)) InsertColumnsAt(tab, column + count, count);
        }

        /// <summary>
        /// The reversing delegate only deletes the inserted columns, which start out empty, so no
        /// snapshot is taken here.
        /// </summary>
        private static void InsertColumnsAt(WorkbookTab tab, int column, int count)
        {
            var ws = tab.ActiveWorksheet;
            tab.Do(new ActionStep(ws, () => { FormulaChain.Reset(ws.Workbook); ws.Columns(column, column + count - 1).Delete(); },
                () => { FormulaChain.Reset(ws.Workbook); ws.Column(column).InsertColumnsBefore(count); }, true));
        }

        private void DeleteColumns()
        {
            Remember(DeleteColumns);
            var tab = ActiveTab;
            if (tab == null || ColumnSpan() is not (var column, var count)) return;
            var ws = tab.ActiveWorksheet;
            // The snapshot runs from row 1 to the last used row, or row 1 alone when the sheet is
            // empty, across the selected columns.
            var height = Math.Max(ws.LastRowUsed()?.RowNumber() ?? 1, 1);
            var saved = AreaSnapshot.Capture(ws, 1, column, height, column + count - 1, tab.Store);
            // Widths are read before deletion and reapplied one by one after the columns are
            // reinserted and restored.
            var widths = Enumerable.Range(column, count).Select(c => ws.Column(c).Width).ToList();
            var formulas = DeletedReferences.Capture(ws.Workbook);

            tab.Do(new ActionStep(ws, () =>
            {
                FormulaChain.Reset(ws.Workbook);
                ws.Column(column).InsertColumnsBefore(count);
                saved.Restore();
                DeletedReferences.Restore(formulas);
                for (var c = 0; c < count; c++) ws.Column(column + c).Width = widths[c];
            }, () =>
            {
                FormulaChain.Reset(ws.Workbook);
                DeletedReferences.Mark(ws, false, column, count);
                ws.Columns(column, column + count - 1).Delete();
            }, true));
        }

        /// <summary>
        /// With hide true it hides the selected rows. With hide false it unhides hidden rows, and
        /// both cases go through one undoable step.
        /// </summary>
        private void HideRows(bool hide)
        {
            var tab = ActiveTab;
            if (tab == null || SelectionBox() is not { } box) return;
            var ws = tab.ActiveWorksheet;
            // For unhiding, a single-row selection scans every row from 1 to the last used row. A
            // taller selection scans only its own rows, and only rows currently hidden are
            // collected.
            var rows = !hide
                ? Enumerable.Range(box.Top == box.Bottom ? 1 : box.Top, box.Top == box.Bottom ? Math.Max(ws.LastRowUsed()?.RowNumber() ?? 1, 1) : box.Bottom - box.Top + 1)
                    .Where(r => ws.Row(r).IsHidden).ToList()
                : RowSpan() is (var start, var count) ? Enumerable.Range(start, count).ToList() : [];
            // When no row qualifies, no step is recorded.
            if (rows.Count == 0) return;
            // The first delegate reverses the action and the second applies it, so both branch on
            // hide in opposite directions.
            tab.Do(new ActionStep(ws, () => rows.ForEach(r => { if (hide) ws.Row(r).Unhide(); else ws.Row(r).Hide(); }),
                () => rows.ForEach(r => { if (hide) ws.Row(r).Hide(); else ws.Row(r).Unhide(); }), true));
        }

        private void HideColumns(bool hide)
        {
            if (ActiveTab is not { } tab || SelectionBox() is not { } box) return;
            var ws = tab.ActiveWorksheet;
            // For unhiding, a single-column selection takes every hidden column up to the larger
            // of the displayed column count and the selection's right edge. A wider selection
            // keeps only hidden columns inside its bounds.
            var columns = !hide
                ? Enumerable.Range(1, Math.Max(tab.ActiveSheet.ColumnCount, box.Right))
                    .Where(c => ws.Column(c).IsHidden && (box.Left == box.Right || (c >= box.Left && c <= box.Right))).ToList()
                : ColumnSpan() is (var start, var count) ? Enumerable.Range(start, count).ToList() : [];
            if (columns.Count == 0) return;
            tab.Do(new ActionStep(ws, () => columns.ForEach(c => { if (hide) ws.Column(c).Unhide(); else ws.Column(c).Hide(); }),
                () => columns.ForEach(c => { if (hide) ws.Column(c).Hide(); else ws.Column(c).Unhide(); }), true));
        }

        private void FreezeAtCell_Click(object sender, RoutedEventArgs e)
        {
            // Passes one less than the current cell's row and column, so the rows above it and the
            // columns left of it stay fixed. A cell at row 5, column 3 freezes 4 rows and 2
            // columns.
            if (CurrentCell is { } cell) Freeze(cell.Row - 1, cell.Column - 1);
        }

        private void FreezeTopRow_Click(object sender, RoutedEventArgs e) => Freeze(1, 0);

        private void FreezeFirstColumn_Click(object sender, RoutedEventArgs e) => Freeze(0, 1);

        private void Unfreeze_Click(object sender, RoutedEventArgs e) => Freeze(0, 0);

        /// <summary>
        /// A call with both counts zero clears the split position and frozen rows. Any other pair
        /// goes to ClosedXML's Freeze, and the sheet is then redrawn.
        /// </summary>
        private void Freeze(int rows, int columns)
        {
            if (ActiveTab is not { } tab) return;
            var view = tab.ActiveWorksheet.SheetView;
            if (rows == 0 && columns == 0)
            {
                view.SplitRow = 0;
                view.SplitColumn = 0;
                view.FreezeRows(0);
            }
            else view.Freeze(rows, columns);
            tab.MarkChanged();
            // The sheet is shown again so the grid picks up the new frozen panes.
            ShowSheet(tab, tab.ActiveSheetIndex, true, true);
        }

        /// <summary>
        /// The menu is cleared and refilled on every opening. The column-header and row-header
        /// cases return early, so the full cell menu appears only for clicks elsewhere.
        /// </summary>
        private void Grid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not DataGrid grid) return;
            var menu = grid.ContextMenu!;
            menu.Items.Clear();

            if (e.OriginalSource is DependencyObject dependency && FindAncestor<DataGridColumnHeader>(dependency) != null)
            {
                menu.Items.Add(MenuEntry("Kes", Cut, "Ctrl+X"));
                menu.Items.Add(MenuEntry("Kopyala", Copy, "Ctrl+C"));
                menu.Items.Add(MenuEntry("Yapıştır", () => Paste(PasteMode.All), "Ctrl+V"));
                menu.Items.Add(new Separator());
                menu.Items.Add(MenuEntry("Soluna sütun ekle", InsertColumns, "Ctrl++"));
                menu.Items.Add(MenuEntry("Sağına sütun ekle", InsertColumnsRight));
                menu.Items.Add(MenuEntry("Sütunları sil", DeleteColumns, "Ctrl+-"));
                menu.Items.Add(MenuEntry("İçeriği temizle", ClearContents, "Delete"));
                menu.Items.Add(new Separator());
                menu.Items.Add(MenuEntry("Sütunları gizle", () => HideColumns(true), "Ctrl+0"));
                menu.Items.Add(MenuEntry("Gizli sütunları göster", () => HideColumns(false), "Ctrl+Shift+0"));
                menu.Items.Add(MenuEntry("Sütun genişliğini otomatik sığdır", AutoFitSelectedColumns));
                menu.Items.Add(new Separator());
                menu.Items.Add(MenuEntry("Hücre türü ve biçimi…", ShowCellFormat, "Ctrl+1"));
                return;
            }

            if (e.OriginalSource is DependencyObject rowDependency && FindAncestor<DataGridRowHeader>(rowDependency) != null)
            {
                menu.Items.Add(MenuEntry("Kes", Cut, "Ctrl+X"));
                menu.Items.Add(MenuEntry("Kopyala", Copy, "Ctrl+C"));
                menu.Items.Add(MenuEntry("Yapıştır", () => Paste(PasteMode.All), "Ctrl+V"));
                menu.Items.Add(new Separator());
                menu.Items.Add(MenuEntry("Üstüne satır ekle", InsertRows, "Ctrl++"));
                menu.Items.Add(MenuEntry("Altına satır ekle", InsertRowsBelow));
                menu.Items.Add(MenuEntry("Satırları çoğalt (içeriğiyle altına ekle)", () => DuplicateRows(true)));
                // The copied-rows entries appear only when a copied area exists. The Ctrl++ hint
                // then moves from plain row insertion to inserting copied rows above.
                if (CopiedArea() != null)
                {
                    menu.Items.Add(MenuEntry("Kopyalanan satırları üstüne ekle", () => InsertCopiedRows(false), "Ctrl++"));
                    menu.Items.Add(MenuEntry("Kopyalanan satırları altına ekle", () => InsertCopiedRows(true)));
                }
                menu.Items.Add(MenuEntry("Satırları sil", DeleteRows, "Ctrl+-"));
                menu.Items.Add(MenuEntry("İçeriği temizle", ClearContents, "Delete"));
                menu.Items.Add(new Separator());
                menu.Items.Add(MenuEntry("Satırları gizle", () => HideRows(true), "Ctrl+9"));
                menu.Items.Add(MenuEntry("Gizli satırları göster", () => HideRows(false), "Ctrl+Shift+9"));
                menu.Items.Add(MenuEntry("Satır yüksekliğini otomatik ayarla", AutoFitRows));
                menu.Items.Add(MenuEntry("Satır yüksekliği…", SetRowHeight));
                menu.Items.Add(new Separator());
                menu.Items.Add(MenuEntry("Hücre türü ve biçimi…", ShowCellFormat, "Ctrl+1"));
                return;
            }

            menu.Items.Add(MenuEntry("Kes", Cut, "Ctrl+X"));
            menu.Items.Add(MenuEntry("Kopyala", Copy, "Ctrl+C"));
            menu.Items.Add(MenuEntry("Yapıştır", () => Paste(PasteMode.All), "Ctrl+V"));
            menu.Items.Add(SubMenu("Özel yapıştır",
                MenuEntry("Yalnızca değerler", () => Paste(PasteMode.Values), "Ctrl+Shift+V"),
                MenuEntry("Yalnızca biçim", () => Paste(PasteMode.Formats)),
                MenuEntry("Yalnızca formüller", () => Paste(PasteMode.Formulas)),
                MenuEntry("Özel yapıştır…", PasteSpecial, "Ctrl+Alt+V")));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry("Aşağı doldur", FillDown, "Ctrl+D"));
            menu.Items.Add(MenuEntry("Sağa doldur", FillRight, "Ctrl+R"));
            menu.Items.Add(MenuEntry("İçeriği temizle", ClearContents, "Delete"));
            menu.Items.Add(new Separator());
            menu.Items.Add(CopiedArea() != null
                ? SubMenu("Satır ekle",
                    MenuEntry("Üstüne satır ekle", InsertRows), MenuEntry("Altına satır ekle", InsertRowsBelow), MenuEntry("Satırları çoğalt (içeriğiyle altına ekle)", () => DuplicateRows(true)), new Separator(),
                    MenuEntry("Kopyalanan satırları üstüne ekle", () => InsertCopiedRows(false), "Ctrl++"), MenuEntry("Kopyalanan satırları altına ekle", () => InsertCopiedRows(true)))
                : SubMenu("Satır ekle",
                    MenuEntry("Üstüne satır ekle", InsertRows, "Ctrl++"), MenuEntry("Altına satır ekle", InsertRowsBelow), MenuEntry("Satırları çoğalt (içeriğiyle altına ekle)", () => DuplicateRows(true))));
            menu.Items.Add(SubMenu("Sütun ekle", MenuEntry("Soluna sütun ekle", InsertColumns), MenuEntry("Sağına sütun ekle", InsertColumnsRight)));
            menu.Items.Add(SubMenu("Sil", MenuEntry("Satırları sil", DeleteRows, "Ctrl+-"), MenuEntry("Sütunları sil", DeleteColumns)));
            menu.Items.Add(SubMenu("Gizle / göster",
                MenuEntry("Satırları gizle", () => HideRows(true), "Ctrl+9"),
                MenuEntry("Gizli satırları göster", () => HideRows(false), "Ctrl+Shift+9"),
                MenuEntry("Sütunları gizle", () => HideColumns(true), "Ctrl+0"),
                MenuEntry("Gizli sütunları göster", () => HideColumns(false), "Ctrl+Shift+0")));
            menu.Items.Add(SubMenu("Boyut",
                MenuEntry("Sütun genişliğini otomatik sığdır", AutoFitSelectedColumns),
                MenuEntry("Satır yüksekliğini otomatik ayarla", AutoFitRows),
                MenuEntry("Satır yüksekliği…", SetRowHeight)));
            menu.Items.Add(new Separator());
            menu.Items.Add(SubMenu("Sırala",
                MenuEntry("Küçükten büyüğe (A → Z)", () => Sort(XLSortOrder.Ascending)),
                MenuEntry("Büyükten küçüğe (Z → A)", () => Sort(XLSortOrder.Descending))));
            // The filter entry's label follows whether the active sheet already has an AutoFilter
            // enabled; ToggleFilter handles both cases.
            menu.Items.Add(MenuEntry((ActiveTab?.ActiveWorksheet.AutoFilter.IsEnabled ?? false) ? "Filtreyi kaldır" : "Filtre ekle", ToggleFilter, "Ctrl+Shift+L"));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry("Hücre türü ve biçimi…", ShowCellFormat, "Ctrl+1"));
            var hasNote = CurrentCell?.HasNote ?? false;
            menu.Items.Add(MenuEntry(hasNote ? "Notu düzenle…" : "Not ekle…", EditNote, "Shift+F2"));
            // The delete-note entry appears only if at least one selected cell on the active sheet
            // has a comment.
            if (SelectedAddresses().Any(a => ActiveTab?.ActiveWorksheet.Cell(a.Row, a.Column).HasComment ?? false))
                menu.Items.Add(MenuEntry("Notu sil", DeleteNotes));
            if (CurrentCell?.HasDropDown ?? false)
                menu.Items.Add(MenuEntry("Açılır listeden seç…", OpenDropDown, "Alt+↓"));
            menu.Items.Add(MenuEntry("Seçime ad ver…", DefineName));
            menu.Items.Add(new Separator());
            menu.Items.Add(SubMenu("Kenarlıklar", BorderMenuItems().ToArray()));
            // Merge and wrap reuse the toolbar click handlers, passing this view and fresh event
            // args.
            menu.Items.Add(MenuEntry("Birleştir ve ortala", () => Merge_Click(this, new RoutedEventArgs())));
            menu.Items.Add(MenuEntry("Metni kaydır", () => Wrap_Click(this, new RoutedEventArgs())));
        }

        private void SheetTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made by code under _updatingUi are ignored, as are an empty selection and a
            // click on the sheet already shown.
            if (_updatingUi || ActiveTab is not { } tab || SheetTabs.SelectedIndex < 0 || SheetTabs.SelectedIndex == tab.ActiveSheetIndex) return;
            // The tab's active grid is set back to its main grid before the other sheet is shown.
            tab.ActiveGrid = tab.Grid;
            ShowSheet(tab, SheetTabs.SelectedIndex, false, false);
            UpdateSelectionInfo();
            FocusGrid();
        }

        private void AddSheet_Click(object sender, RoutedEventArgs e)
        {
            var tab = ActiveTab;
            if (tab == null) return;
            // Numbering starts at the sheet count plus one and skips taken names. With 3 sheets
            // where "Sayfa4" already exists, the new sheet is "Sayfa5".
            var number = tab.Workbook.Worksheets.Count + 1;
            while (tab.Workbook.Worksheets.Contains($"Sayfa{number}")) number++;
            tab.Workbook.AddWorksheet($"Sayfa{number}");
            tab.RefreshSheetNames();
            tab.MarkChanged();
            // Selecting the last tab raises SelectionChanged, which shows the new sheet.
            SheetTabs.SelectedIndex = tab.SheetNames.Count - 1;
        }

        private void DuplicateSheet_Click(object sender, RoutedEventArgs e)
        {
            var tab = ActiveTab;
            if (tab == null) return;
            var source = tab.ActiveWorksheet;
            var name = source.Name + " (2)";
            // A name over 31 characters keeps its last 31 characters, so the number suffix
            // survives. The shortened name is the one checked for duplicates.
            if (name.Length > 31) name = name[^31..];
            // The first clash with "(2)" moves on to "(3)", "(4)" and so on, each shortened the
            // same way.
            var number = 3;
            while (tab.Workbook.Worksheets.Contains(name))
            {
                name = $"{source.Name} ({number})";
                if (name.Length > 31) name = name[^31..];
                number++;
            }
            // Worksheet positions are 1-based, so ActiveSheetIndex + 2 places the copy right after
            // the active sheet. An active index of 0 puts the copy at position 2, which is tab
            // index 1.
            source.CopyTo(name, tab.ActiveSheetIndex + 2);
            tab.RefreshSheetNames();
            tab.MarkChanged();
            SheetTabs.SelectedIndex = tab.ActiveSheetIndex + 1;
        }

        private void MoveSheetLeft_Click(object sender, RoutedEventArgs e) => MoveSheet(-1);

        private void MoveSheetRight_Click(object sender, RoutedEventArgs e) => MoveSheet(1);

        private void MoveSheet(int direction)
        {
            var tab = ActiveTab;
            if (tab == null) return;
            var position = tab.ActiveSheetIndex + direction;
            // Moving past either end does nothing.
            if (position < 0 || position >= tab.Workbook.Worksheets.Count) return;
            // Position is 1-based while the tab index is 0-based, hence the + 1.
            tab.ActiveWorksheet.Position = position + 1;
            tab.RefreshSheetNames();
            tab.MarkChanged();
            tab.ActiveSheetIndex = position;
            // The tab index is already updated, so the selection change is made under _updatingUi
            // to keep the handler from reloading the sheet.
            _updatingUi = true;
            SheetTabs.SelectedIndex = position;
            _updatingUi = false;
        }

        private void SheetTabs_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => RenameSheet();

        private void RenameSheet_Click(object sender, RoutedEventArgs e) => RenameSheet();

        private void RenameSheet()
        {
            var tab = ActiveTab;
            if (tab == null) return;
            var ws = tab.ActiveWorksheet;
            var dialog = new TextInputDialog("Sayfayı Yeniden Adlandır", "Sayfa adı:", ws.Name, false) { Owner = Owner };
            // A cancelled dialog or an unchanged name returns without changes.
            if (dialog.ShowDialog() != true || dialog.Value == ws.Name) return;
            try
            {
                // If setting the name throws, the catch below shows the exception's message in a
                // warning box and nothing is marked changed.
                ws.Name = dialog.Value;
                // The index is read before the names are refreshed, and the tab selection is
                // restored to it with the SelectionChanged handler suppressed.
                var index = tab.ActiveSheetIndex;
                tab.RefreshSheetNames();
                _updatingUi = true;
                SheetTabs.SelectedIndex = index;
                _updatingUi = false;
                tab.MarkChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Owner, "Bu ad kullanılamıyor: " + ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
