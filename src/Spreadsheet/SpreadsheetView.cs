/*
 * Implements keyboard shortcuts, header-drag selection, the format painter, block move and copy,
 * AutoSum and function insertion for the spreadsheet view, all working on the active tab's
 * ClosedXML worksheet. Most actions read the current selection through SelectionBox and
 * CurrentCell, then send worksheet writes through tab.Apply (a list of CellEdit) or tab.Change (a
 * bounding box plus a mutation callback). Several fields hold state across calls: _headerPick
 * records which header kind produced the current selection, _lastAction and _repeating support F4
 * repeat, and _painter and _clip hold the source ranges drawn as marquees by the fill layer.
 * Starting or stopping the painter, or clearing the clip, must be followed by InvalidateOverlays
 * so the marquee is redrawn.
 */
using System.Windows.Input;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView : System.Windows.Controls.UserControl
{
    /// <summary>Hangi başlık seçimi yapıldığı; seçim başka bir aralığa döndüğünde işaret kendiliğinden geçersizleşir.</summary>
    private HeaderPick CurrentHeaderPick =>
        _headerPick is { Item1: var box } drag && SelectionBox() == box ? drag.Item2 : HeaderPick.None;

    private void MarkHeaderPick(HeaderPick kind)
    {
        // Stores the selection box together with the kind. CurrentHeaderPick reports the kind only
        // while SelectionBox still equals that box. With no selection, the mark is cleared.
        _headerPick = SelectionBox() is { } box ? (box, kind) : null;
    }

    /// <summary>Sütun başlığından sürüklerken üzerine gelinen sütuna kadar seçer; düğme bırakılmışsa sürükleme biter.</summary>
    private void ColumnHeader_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Drag-selection runs only while the left button is held. If the pointer enters a header
        // after the button was released, the stored drag origin is dropped, so a later hover
        // cannot extend the selection.
        if (_headerDragFrom is int from && e.LeftButton == MouseButtonState.Pressed
            && sender is System.Windows.Controls.Primitives.DataGridColumnHeader { Column: SheetColumn target }
            && ActiveTab is { } tab)
            SelectColumns(tab, from, target.Number);
        else if (e.LeftButton != MouseButtonState.Pressed)
            _headerDragFrom = null;
    }

    private void SelectColumns(WorkbookTab tab, int from, int to)
    {
        // Whole-column selection stops at the last used row, floored at 1. On an empty sheet
        // LastRowUsed yields nothing, so only row 1 of the columns is selected.
        int last = System.Math.Max(tab.ActiveWorksheet.LastRowUsed() is { } row ? row.RowNumber() : 1, 1);
        SelectRange(tab, 1, from, last, to, false, false);
        // Must run after SelectRange so that the box stored for CurrentHeaderPick is the one just
        // selected rather than the previous selection.
        MarkHeaderPick(HeaderPick.Columns);
    }

    private void SelectRows(WorkbookTab tab, int from, int to)
    {
        // Row width is the larger of the last used column and ColumnCount - 2, floored at 1. For
        // example, 30 grid columns and data up to column 5 give 28 columns.
        int last = System.Math.Max(System.Math.Max(tab.ActiveWorksheet.LastColumnUsed() is { } col ? col.ColumnNumber() : 1, tab.ActiveSheet.ColumnCount - 2), 1);
        SelectRange(tab, from, 1, to, last, false, false);
        MarkHeaderPick(HeaderPick.Rows);
    }

    private enum HeaderPick { None, Columns, Rows }

    /// <summary>
    /// While RepeatLast is replaying, the replayed action must not replace itself or anything else
    /// as the remembered action.
    /// </summary>
    private void Remember(System.Action action)
    {
        if (!_repeating)
            _lastAction = action;
    }

    private void RepeatLast()
    {
        if (_lastAction is not { } action)
            return;

        // The flag stays set for the whole replay. The finally block clears it even if the action
        // throws; otherwise Remember would stop recording for good.
        _repeating = true;
        try
        {
            action();
        }
        finally
        {
            _repeating = false;
        }
    }

    /// <summary>
    /// Returns true when the key was consumed and false to let the caller handle it. Switch cases
    /// are tested in order with their guards, so Ctrl+Shift+5 reaches the percent format and Ctrl+5
    /// without Shift reaches strikethrough.
    /// </summary>
    private bool HandleExcelKeys(WorkbookTab tab, System.Windows.Controls.DataGrid grid, Key key, ModifierKeys modifiers)
    {
        bool control = modifiers.HasFlag(ModifierKeys.Control);
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);
        bool alt = modifiers.HasFlag(ModifierKeys.Alt);
        ClosedXML.Excel.IXLWorksheet ws = tab.ActiveWorksheet;
        switch (key)
        {
            case Key.Escape when modifiers == ModifierKeys.None:
                return CancelMarquee();
            case Key.F4 when modifiers == ModifierKeys.None:
                RepeatLast();
                return true;
            case Key.F2 when shift && !control:
                EditNote();
                return true;
            case Key.F11 when shift && !control:
                AddSheet_Click(this, new System.Windows.RoutedEventArgs());
                return true;
            case Key.F3 when control && !shift:
                ShowNameManager();
                return true;
            // Sheet switching is clamped to existing sheets. PageUp on the first sheet computes -1
            // and changes nothing, yet the key is still reported as handled.
            case Key.PageUp or Key.PageDown when control && !shift:
            {
                int index = tab.ActiveSheetIndex + (key == Key.PageDown ? 1 : -1);
                if (index >= 0 && index < tab.SheetNames.Count)
                    SheetTabs.SelectedIndex = index;
                return true;
            }
            case Key.Down when alt && !control:
                OpenDropDown();
                return true;
            // The time and date shortcuts write through tab.Apply using the cell's current edit
            // text and the new text, formatted with the Turkish format provider.
            case Key.OemSemicolon or Key.OemPeriod when control && shift && CurrentCell is { } timeCell:
                tab.Apply([new CellEdit(ws, timeCell.Row, timeCell.Column, timeCell.EditText, System.DateTime.Now.ToString("HH:mm", Turkish))]);
                return true;
            case Key.OemComma when control && shift && CurrentCell is { } dateCell:
                tab.Apply([new CellEdit(ws, dateCell.Row, dateCell.Column, dateCell.EditText, System.DateTime.Today.ToString("dd.MM.yyyy", Turkish))]);
                return true;
            case Key.D1 when control && shift:
                SetNumberFormat("#,##0.00");
                return true;
            case Key.D3 when control && shift:
                SetNumberFormat("dd.MM.yyyy");
                return true;
            case Key.D4 when control && shift:
                SetNumberFormat("#,##0.00 \"₺\"");
                return true;
            case Key.D5 when control && shift:
                SetNumberFormat("0%");
                return true;
            case Key.D7 when control && shift:
                FormatRange(r =>
                {
                    r.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    r.Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.Black;
                });
                return true;
            case Key.D5 when control && !shift:
            case Key.NumPad5 when control && !shift:
                ToggleFont(f => f.Strikethrough, (f, v) => f.Strikethrough = v);
                return true;
            // Passes !shift: Ctrl+9 calls HideRows(true) and Ctrl+Shift+9 calls HideRows(false).
            // Ctrl+0 and HideColumns follow the same pattern.
            case Key.D9 when control:
                HideRows(!shift);
                return true;
            case Key.F5 when modifiers == ModifierKeys.None:
            case Key.G when control && !shift:
                AddressBox.Focus();
                AddressBox.SelectAll();
                return true;
            // Copies the cell directly above. With Shift and a formula above, it copies the
            // displayed result instead of the formula's edit text. In row 1 the guard fails, the
            // key falls to default and returns false.
            case Key.OemQuotes when control && CurrentCell is { } below && below.Row > 1:
            {
                ClosedXML.Excel.IXLCell above = ws.Cell(below.Row - 1, below.Column);
                string text = shift && above.HasFormula ? CellDisplay.Format(above) : CellInput.EditText(above);
                tab.Apply([new CellEdit(ws, below.Row, below.Column, below.EditText, text)]);
                return true;
            }
            case Key.OemTilde when control && !shift:
                // The display switch is static and shared by every open tab, so each tab's active
                // sheet is refreshed, not only the current one.
                CellDisplay.ShowFormulas = !CellDisplay.ShowFormulas;
                foreach (WorkbookTab open in _tabs)
                    open.ActiveSheet.RefreshAll();
                return true;
            // Matches F9 with any modifiers except Control. All formulas in the workbook are
            // recalculated before the active sheet redraws.
            case Key.F9 when !control:
                tab.Workbook.RecalculateAllFormulas();
                tab.ActiveSheet.RefreshAll();
                return true;
            case Key.D0 when control:
                HideColumns(!shift);
                return true;
            default:
                return false;
        }
    }

    private void EditorKeys(System.Windows.Controls.TextBox box, System.Windows.Input.KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys modifiers = Keyboard.Modifiers;
        // F2 toggles an arrow-key mode for this in-cell editor only. Pressing it again in the same
        // box turns the mode off. The formula bar is excluded.
        if (key == Key.F2 && modifiers == ModifierKeys.None && box != FormulaBox)
        {
            // Düzenleme sırasında: bu hücrede ok tuşlarının kipini aç/kapat.
            _editModeBox = ReferenceEquals(_editModeBox, box) ? null : box;
            e.Handled = true;
            return;
        }

        // Arrows are handled only with no modifier or Shift alone.
        if (key is Key.Up or Key.Down or Key.Left or Key.Right
            && (modifiers & ~ModifierKeys.Shift) == ModifierKeys.None)
        {
            FormulaAssist? assist = box.Tag as FormulaAssist;
            // While the formula autocomplete list is open, arrows are left to the list.
            if (assist?.IsListOpen != true)
            {
                // Reference pointing takes priority. Only if PointWithArrow declines, and the
                // in-cell editor is not in F2 mode, does the arrow commit the entry and move the
                // cell cursor.
                if (PointWithArrow(box, key, modifiers == ModifierKeys.Shift))
                    e.Handled = true;
                else if (modifiers == ModifierKeys.None && box != FormulaBox
                    && !ReferenceEquals((object)box, _editModeBox)
                    && ActiveTab is { } tab0 && CurrentCell is { } c0)
                {
                    (int dr, int dc) = key switch
                    {
                        Key.Up => (-1, 0),
                        Key.Down => (1, 0),
                        Key.Left => (0, -1),
                        _ => (0, 1),
                    };
                    tab0.ActiveGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                    // If the grid is still editing after the commit, for example because the
                    // commit did not complete, the cursor stays put. Row and column are clamped at
                    // 1, so Up from row 1 stays in row 1.
                    if (!IsEditing(tab0.ActiveGrid))
                        GoTo(tab0, System.Math.Max(1, c0.Row + dr), System.Math.Max(1, c0.Column + dc));
                    e.Handled = true;
                }
            }
        }
        else if (key == Key.F4 && modifiers == ModifierKeys.None && box.Text.StartsWith('='))
        {
            // The key is marked handled only when ToggleAbsolute reports that it changed a
            // reference.
            e.Handled = FormulaRefs.ToggleAbsolute(box);
        }
        else if (key == Key.Return && modifiers == ModifierKeys.Alt && box != FormulaBox)
        {
            int caret = box.CaretIndex;
            // Alt+Enter inserts a line break at the caret and moves the caret past it. With the
            // caret at 3, "\n" lands at index 3 and the caret becomes 4.
            box.Text = box.Text.Insert(caret, "\n");
            box.CaretIndex = caret + 1;
            e.Handled = true;
        }
        else if (key == Key.Return && modifiers == ModifierKeys.Control)
        {
            FillSelectionWith(box.Text, box);
            e.Handled = true;
        }
    }
    /// <summary>
    /// Ctrl+Enter fill. The active cell gets the typed text, and every other selected cell gets the
    /// same entry.
    /// </summary>
    private void FillSelectionWith(string text, System.Windows.Controls.TextBox editor)
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } active || SelectionBox() is not (int top, int left, int bottom, int right))
            return;

        // Addresses are gathered before the in-cell edit is cancelled, while the selection is
        // still intact.
        System.Collections.Generic.List<(int Row, int Column)> cells = SelectedAddresses();
        ClosedXML.Excel.IXLWorksheet ws = tab.ActiveWorksheet;
        // The in-cell edit is cancelled rather than committed, because the text is written below
        // for every cell. The formula bar is not a grid edit, so nothing is cancelled for it.
        if (!ReferenceEquals(editor, FormulaBox))
            tab.ActiveGrid.CancelEdit();
        // The entry is checked for the active cell once. If AcceptEntry rejects it, no cell is
        // written.
        if (!AcceptEntry(tab, ws, active.Row, active.Column, active.EditText, text, false))
            return;
        // All writes happen inside one Change call that covers the selection's bounding box.
        tab.Change(ws, top, left, bottom, right, () =>
        {
            ClosedXML.Excel.IXLCell master = ws.Cell(active.Row, active.Column);
            CellInput.Apply(master, text);
            foreach ((int row, int column) in cells)
            {
                if ((row, column) == (active.Row, active.Column))
                    continue;
                ClosedXML.Excel.IXLCell cell = ws.Cell(row, column);
                // A formula is copied in R1C1 form so its relative references shift per cell. For
                // example, "=A1" entered in B2 becomes R[-1]C[-1], which reads as "=B4" in C5.
                if (master.HasFormula)
                    cell.FormulaR1C1 = master.FormulaR1C1;
                else
                    CellInput.Apply(cell, text);
            }
        });
        FocusGrid();
    }

    /// <summary>Biçim boyacısı: tıklayıp bir kez uygular; çift tıklayıp Esc'e kadar art arda uygular (Excel gibi).</summary>
    private void FormatPainter_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // After a double-click has started a sticky painter, the click that follows only clears
        // the flag and resyncs the toggle with _painter. This keeps the just-started painter
        // running.
        if (_painterDoubleClicked)
        {
            _painterDoubleClicked = false;
            PainterButton.IsChecked = _painter is not null;
            return;
        }

        // A single click toggles: it stops an active painter (sticky or not) or starts a one-shot
        // one.
        if (_painter is not null)
            StopPainter();
        else
            StartPainter(sticky: false);
        FocusGrid();
    }

    private void FormatPainter_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _painterDoubleClicked = true;
        StartPainter(sticky: true);
        e.Handled = true;
    }

    private void StartPainter(bool sticky)
    {
        // Without a selection there is no source range, so the button is unchecked again.
        if (ActiveTab is not { } tab || SelectionBox() is not (int top, int left, int bottom, int right))
        {
            PainterButton.IsChecked = false;
            return;
        }

        // The source is tied to its tab and sheet, so painting can target another sheet and
        // MarqueeFor can match the marquee to its sheet.
        _painter = new PainterSource(tab, tab.ActiveWorksheet, top, left, bottom, right, sticky);
        PainterButton.IsChecked = true;
        PainterButton.ToolTip = sticky ? "Biçim boyacısı açık: Esc ile kapatın" : "Biçim boyacısı: biçimi uygulamak için hücreleri seçin";
        // The pen cursor is set on both grids of every open tab, and StopPainter resets them the
        // same way.
        foreach (WorkbookTab t in _tabs)
            t.Grid.Cursor = t.TopGrid.Cursor = System.Windows.Input.Cursors.Pen;
        InvalidateOverlays();
    }

    private void StopPainter()
    {
        if (_painter is null)
            return;
        _painter = null;
        PainterButton.IsChecked = false;
        PainterButton.ToolTip = "Biçim boyacısı: seçili hücrenin biçimini başka hücrelere kopyalar (çift tık: art arda)";
        foreach (WorkbookTab t in _tabs)
            t.Grid.Cursor = t.TopGrid.Cursor = null;
        InvalidateOverlays();
    }

    private void ApplyPainter()
    {
        // Nothing is painted if the source tab has since been closed.
        if (_painter is null || ActiveTab is not { } tab || SelectionBox() is not (int tTop, int tLeft, int tBottom, int tRight)
            || !_tabs.Contains(_painter.Tab))
            return;

        PainterSource p = _painter;
        int height = p.Bottom - p.Top + 1;
        int width = p.Right - p.Left + 1;
        // Tek hücre seçiliyse kaynak boyutunda yapıştır; aralık seçiliyse onu doldur.
        int bottom = tTop == tBottom && tLeft == tRight ? tTop + height - 1 : tBottom;
        int right = tTop == tBottom && tLeft == tRight ? tLeft + width - 1 : tRight;
        ClosedXML.Excel.IXLWorksheet ws = tab.ActiveWorksheet;
        ClosedXML.Excel.IXLWorksheet source = p.Sheet;
        Paint();
        // A one-shot painter stops after its first application, and a sticky one stays until Esc
        // or a click.
        if (!p.Sticky)
            StopPainter();
        // Afterwards the selection shows the painted area.
        SelectRange(tab, tTop, tLeft, bottom, right, false, true);

        void Paint()
        {
            if (!AcceptLostEdits(tab, ws, tBottom, right)
                || !PrepareStructureChange(tab, ws, 1, 0, 0, width - 1, height - 1, 0, tBottom - tTop, 0, right - tLeft))
                return;
            tab.Change(ws, tTop, tLeft, bottom, right, () => Painters.ApplyFormat(source, p.Top, p.Left, height, width, ws, tTop, tLeft, bottom, right), reset: true);
        }
    }

    /// <summary>Bir hücre bloğunu taşır ya da kopyalar; hedefte veri varsa önce sorar.</summary>
    internal void MoveRange(WorkbookTab tab, System.ValueTuple<int, int, int, int> box, int dr, int dc, bool copy)
    {
        // Shifts the block by dr rows and dc columns.
        int top = box.Item1 + dr;
        int left = box.Item2 + dc;
        int bottom = box.Item3 + dr;
        int right = box.Item4 + dc;
        // A move above row 1 or left of column 1, or a zero offset, does nothing.
        if (top < 1 || left < 1 || (dr == 0 && dc == 0))
            return;

        ClosedXML.Excel.IXLWorksheet ws = tab.ActiveWorksheet;
        bool occupied = false;
        for (int row = top; row <= bottom && !occupied; row++)
        {
            for (int column = left; column <= right && !occupied; column++)
            {
                // On a move, target cells inside the source block don't count, because they are
                // vacated. On a copy every target cell counts. Moving rows 2–4 down by 1 checks
                // only row 5.
                bool outside = copy || row < box.Item1 || row > box.Item3 || column < box.Item2 || column > box.Item4;
                if (outside && !ws.Cell(row, column).IsEmpty())
                    occupied = true;
            }
        }

        if (occupied && System.Windows.MessageBox.Show(Owner, "Burada zaten veri var. Değiştirmek istiyor musunuz?", "Zenmetix",
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
            return;

        // The change box is the union of source and destination, so both areas are covered by one
        // Change.
        tab.Change(ws, System.Math.Min(box.Item1, top), System.Math.Min(box.Item2, left), System.Math.Max(box.Item3, bottom), System.Math.Max(box.Item4, right), () =>
        {
            if (copy)
            {
                // Kaynak ve hedef örtüşebilir; önce geçici bir sayfaya kopyalanır.
                using ClosedXML.Excel.XLWorkbook scratch = new();
                ClosedXML.Excel.IXLWorksheet temp = scratch.AddWorksheet("x");
                ws.Range(box.Item1, box.Item2, box.Item3, box.Item4).CopyTo(temp.Cell(box.Item1, box.Item2));
                temp.Range(box.Item1, box.Item2, box.Item3, box.Item4).CopyTo(ws.Cell(top, left));
                // In-cell pictures are copied separately from the range copy.
                InCellPictures.CopyPictures(ws.Range(box.Item1, box.Item2, box.Item3, box.Item4), ws.Cell(top, left));
            }
            else
            {
                MoveCells(ws, box, top, left);
            }
        });
        SelectRange(tab, top, left, bottom, right, false, true);
    }

    private static void MoveCells(ClosedXML.Excel.IXLWorksheet ws, System.ValueTuple<int, int, int, int> box, int top, int left)
    {
        int height = box.Item3 - box.Item1 + 1;
        int width = box.Item4 - box.Item2 + 1;
        (string? Formula, ClosedXML.Excel.XLCellValue Value, string? Note)[,] contents = new (string?, ClosedXML.Excel.XLCellValue, string?)[height, width];
        uint?[,] pictures = new uint?[height, width];
        using ClosedXML.Excel.XLWorkbook scratch = new();
        ClosedXML.Excel.IXLWorksheet styles = scratch.AddWorksheet("x");
        for (int r = 0; r < height; r++)
        {
            for (int c = 0; c < width; c++)
            {
                ClosedXML.Excel.IXLCell cell = ws.Cell(box.Item1 + r, box.Item2 + c);
                // Formulas are kept as A1 text, so their references are not shifted by the move. A
                // formula cell stores Blank as its value so that only the formula is restored.
                contents[r, c] = (cell.HasFormula ? cell.FormulaA1 : null,
                    cell.HasFormula ? ClosedXML.Excel.Blank.Value : cell.Value,
                    cell.HasComment ? cell.GetComment().Text : null);
                // Styles are parked on a scratch sheet at offset 1,1 and read back after the
                // source is cleared.
                styles.Cell(r + 1, c + 1).Style = cell.Style;
                pictures[r, c] = InCellPictures.MetaIndex(cell);
                // The picture index is removed from the source cell before the clear.
                InCellPictures.SetMetaIndex(cell, null);
            }
        }

        // Everything is cleared.
        ClosedXML.Excel.XLClearOptions clear = ClosedXML.Excel.XLClearOptions.All;
        ws.Range(box.Item1, box.Item2, box.Item3, box.Item4).Clear(clear);
        for (int r = 0; r < height; r++)
        {
            for (int c = 0; c < width; c++)
            {
                ClosedXML.Excel.IXLCell target = ws.Cell(top + r, left + c);
                (string? formula, ClosedXML.Excel.XLCellValue value, string? note) = contents[r, c];
                // Each target is cleared before writing, so leftovers from overlapping source
                // cells do not survive. Notes carry over as plain text only.
                target.Clear(clear);
                if (formula is not null)
                    target.FormulaA1 = formula;
                else if (!value.IsBlank)
                    target.Value = value;
                target.Style = styles.Cell(r + 1, c + 1).Style;
                if (note is not null)
                    target.CreateComment().AddText(note);
                InCellPictures.SetMetaIndex(target, pictures[r, c]);
            }
        }
    }

    /// <summary>Düzenlenen formüldeki referanslar ve renkleri (etkin sekmede formül düzenleniyorsa).</summary>
    internal System.Collections.Generic.List<((int top, int left, int bottom, int right) Box, System.Windows.Media.Color Color)> FormulaReferences(WorkbookTab tab)
    {
        System.Collections.Generic.List<(System.ValueTuple<int, int, int, int>, System.Windows.Media.Color)> result = [];
        // References are reported only for the active tab while a formula editor is open;
        // otherwise the list is empty.
        if (ReferenceEquals(tab, ActiveTab) && FormulaEditor(tab) is { } editor)
        {
            System.Collections.Generic.Dictionary<System.ValueTuple<int, int, int, int>, System.Windows.Media.Color> colors = [];
            foreach (FormulaRefs.Ref r in FormulaRefs.Find(editor.Text))
            {
                var box = (r.Top, r.Left, r.Bottom, r.Right);
                if (!colors.TryGetValue(box, out System.Windows.Media.Color color))
                    colors[box] = color = ReferenceColors[colors.Count % ReferenceColors.Length];
                result.Add((box, color));
            }
        }
        return result;
    }

    /// <summary>
    /// Also true while the painter is active, not only during formula editing.
    /// </summary>
    internal bool IsFormulaEditing(WorkbookTab tab) => FormulaEditor(tab) is not null || _painter is not null;

    /// <summary>Biçim boyacısının ya da panodaki kopyanın kaynak aralığı.</summary>
    internal (int top, int left, int bottom, int right)? MarqueeFor(WorkbookTab tab)
    {
        // The painter's source takes precedence over the clipboard source. Either one is shown
        // only on its own tab and its own sheet.
        if (_painter is { Tab: var t, Sheet: var s } && ReferenceEquals(t, tab) && ReferenceEquals(s, tab.ActiveWorksheet))
            return (_painter.Top, _painter.Left, _painter.Bottom, _painter.Right);
        if (_clip is { Tab: var t2, Sheet: var s2 } && ReferenceEquals(t2, tab) && ReferenceEquals(s2, tab.ActiveWorksheet))
            return (_clip.Top, _clip.Left, _clip.Bottom, _clip.Right);
        return null;
    }

    private void InvalidateOverlays()
    {
        if (ActiveTab is { } tab && FillLayerOf(tab) is { } layer)
            layer.Invalidate();
    }

    /// <summary>
    /// Returns the first FillLayer among the children of the tab's Grid content, or null if the
    /// content is not a Grid.
    /// </summary>
    private static FillLayer? FillLayerOf(WorkbookTab tab)
        => (tab.Item as System.Windows.Controls.ContentControl)?.Content is System.Windows.Controls.Grid grid
            ? grid.Children.OfType<FillLayer>().FirstOrDefault() : null;

    /// <summary>Esc ile kopyalama çerçevesini ve biçim boyacısını kapatır; kapattığı bir şey varsa true döner.</summary>
    private bool CancelMarquee()
    {
        // Returning false lets Esc fall through to other handling when no marquee is showing.
        if (_clip is null && _painter is null)
            return false;
        _clip = null;
        StopPainter();
        InvalidateOverlays();
        return true;
    }

    private void AutoSum()
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } current || SelectionBox() is not (int selTop, int selLeft, int selBottom, int selRight))
            return;

        ClosedXML.Excel.IXLWorksheet ws = tab.ActiveWorksheet;
        // A selection spanning several rows gets one SUM per column in the row just below it.
        // B2:C5 gives "=SUM(B2:B5)" in B6 and "=SUM(C2:C5)" in C6. A single-row selection uses the
        // current cell instead.
        if (selBottom > selTop)
        {
            // Birden çok satır seçiliyse: altına sütun başına bir SUM.
            var edits = new System.Collections.Generic.List<CellEdit>();
            for (int c = selLeft; c <= selRight; c++)
            {
                string letter = SheetModel.ColumnLetter(c);
                ClosedXML.Excel.IXLCell target = ws.Cell(selBottom + 1, c);
                edits.Add(new CellEdit(ws, selBottom + 1, c, CellInput.EditText(target), $"=SUM({letter}{selTop}:{letter}{selBottom})"));
            }

            tab.Apply(edits);
            return;
        }

        // Yukarıda sayı varsa onları, yoksa soldakileri topla.
        string? formula = null;
        int first = current.Row - 1;
        // Scans upward over the unbroken run of numeric cells. For D7 with numbers in D4:D6 and
        // text in D3, the scan stops at 3 and the formula becomes "=SUM(D4:D6)".
        while (first >= 1 && ws.Cell(first, current.Column).Value.IsNumber)
            first--;
        if (first < current.Row - 1)
        {
            string letter = SheetModel.ColumnLetter(current.Column);
            formula = $"=SUM({letter}{first + 1}:{letter}{current.Row - 1})";
        }
        else
        {
            // Only when nothing numeric sits directly above does the scan go left along the row,
            // in the same way.
            int leftIndex = current.Column - 1;
            while (leftIndex >= 1 && ws.Cell(current.Row, leftIndex).Value.IsNumber)
                leftIndex--;
            if (leftIndex < current.Column - 1)
                formula = $"=SUM({SheetModel.ColumnLetter(leftIndex + 1)}{current.Row}:{SheetModel.ColumnLetter(current.Column - 1)}{current.Row})";
        }

        if (formula is null)
        {
            // With no numbers either way, an empty function call goes to the formula bar, and the
            // caret is placed just before the closing parenthesis.
            FormulaBox.Text = "=TOPLA()";
            FormulaBox.Focus();
            FormulaBox.CaretIndex = FormulaBox.Text.Length - 1;
            return;
        }

        tab.Apply([new CellEdit(ws, current.Row, current.Column, current.EditText, formula)]);
    }

    private void Functions_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ActiveTab is null)
            return;

        FunctionPicker picker = new() { Owner = Owner };
        // A cancelled dialog or no chosen function leaves everything unchanged.
        if (picker.ShowDialog() != true || picker.Selected is not { } f)
            return;
        InsertFunction(f.TurkishName);
    }

    /// <summary>İşlev adını ve () parantezlerini ekler: imlece, boşsa hücreye (= ile birlikte).</summary>
    public void InsertFunction(string name)
    {
        string text = FormulaBox.Text;
        // Inserts at the caret only while the formula bar has focus; otherwise it appends at the
        // end.
        int caret = FormulaBox.IsKeyboardFocusWithin ? FormulaBox.CaretIndex : text.Length;
        // Text that is not a formula is replaced by a lone "=", so the function starts a new
        // formula.
        if (!text.StartsWith('='))
        {
            text = "=";
            caret = 1;
        }

        text = text.Insert(caret, name + "()");
        FormulaBox.Text = text;
        FormulaBox.Focus();
        // The caret lands just after the opening parenthesis. Inserting "X" into "=A1+" at caret 4
        // gives "=A1+X()" with the caret at 6.
        FormulaBox.CaretIndex = caret + name.Length + 1;
    }
}
