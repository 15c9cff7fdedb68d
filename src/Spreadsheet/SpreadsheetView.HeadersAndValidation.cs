/*
 * Handles mouse work on the grid's row and column headers, fits column widths to their text, edits
 * cell notes, opens a pick list for list-validated cells, and checks typed entries before they are
 * written. A row drag keeps its anchor in _rowHeaderDragFrom, which RowHeader_MouseDown sets and
 * RowHeader_MouseEnter reads. Rejected entries return false at once, while their message boxes run
 * later through Dispatcher.BeginInvoke at Background priority. On OK, the handler moves back to
 * the cell, keeps the text in _retryText and restarts editing at Input priority.
 */
using ClosedXML.Excel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView
{
    private void RowHeader_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press that lands inside a Thumb in the header, such as a resize gripper, is left to
        // that Thumb and does not start a row selection.
        if (e.OriginalSource is DependencyObject origin && FindAncestor<Thumb>(origin) != null)
        {
            return;
        }

        if (sender is not DataGridRowHeader header || FindAncestor<DataGridRow>(header)?.Item is not RowModel row || ActiveTab is not { } tab)
        {
            return;
        }

        // With Shift held, the selection grows from the current cell's row. For example, with the
        // current cell on row 3, a Shift-click on row 7 selects rows 3 to 7 and stores 3 as the
        // anchor. With no current cell, the clicked row is used.
        var anchor = (Keyboard.Modifiers == ModifierKeys.Shift) ? (CurrentCell?.Row ?? row.Number) : row.Number;
        SelectRows(tab, anchor, row.Number);
        // The anchor is kept so that RowHeader_MouseEnter can stretch the selection while the
        // button stays down. Marking the event handled stops the DataGrid's own handling of the
        // press.
        _rowHeaderDragFrom = anchor;
        e.Handled = true;
    }

    private void RowHeader_MouseEnter(object sender, MouseEventArgs e)
    {
        // A drag that started at row 3 and enters row 10's header with the left button held
        // selects rows 3 to 10.
        if (_rowHeaderDragFrom is { } from && e.LeftButton == MouseButtonState.Pressed
            && sender is DataGridRowHeader header && FindAncestor<DataGridRow>(header)?.Item is RowModel row
            && ActiveTab is { } tab)
        {
            SelectRows(tab, from, row.Number);
        }
        else if (e.LeftButton != MouseButtonState.Pressed)
        {
            // If the button was released elsewhere, the anchor is dropped, so hovering later does
            // not extend the selection.
            _rowHeaderDragFrom = null;
        }
    }

    /// <summary>Başlığa sağ tıklayınca: tıklanan satır/sütun zaten seçimin içindeyse seçim sıfırlanmasın.</summary>
    private void RowHeader_RightDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRowHeader header || FindAncestor<DataGridRow>(header)?.Item is not RowModel row || ActiveTab is not { } tab)
        {
            return;
        }

        // The selection is kept only when it was made by row headers; a cell-range selection that
        // covers the row is still replaced by the single row.
        if (CurrentHeaderPick == HeaderPick.Rows && SelectionBox() is { } s && row.Number >= s.Top && row.Number <= s.Bottom)
        {
            return;
        }

        SelectRows(tab, row.Number, row.Number);
    }

    private void ColumnHeader_RightDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridColumnHeader { Column: SheetColumn col } && ActiveTab is { } tab)
        {
            // This is the same rule as for rows: the selection is kept only if the current pick is
            // whole columns that include the right-clicked one.
            if (CurrentHeaderPick == HeaderPick.Columns && SelectionBox() is { } s && col.Number >= s.Left && col.Number <= s.Right)
            {
                return;
            }

            SelectColumns(tab, col.Number, col.Number);
        }
    }

    /// <summary>Başlık tutamacı: sağ kenardan o sütunu, sol kenardan bir önceki görünür sütunu otomatik genişletir.</summary>
    private void AutoFitFromGripper(DataGridColumnHeader header, Thumb gripper)
    {
        if (header.Column is not SheetColumn { } clicked || ActiveTab is not { } tab)
        {
            return;
        }

        var number = clicked.Number;
        // The left gripper sits on the border with the previous column, so the width to fit is
        // that of the nearest visible column with a lower number. Hidden columns are skipped, and
        // with no such column nothing happens.
        if (gripper.Name == "PART_LeftHeaderGripper")
        {
            var left = tab.Grid.Columns.OfType<SheetColumn>().Where(x => x.Number < number && x.Visibility == Visibility.Visible).LastOrDefault();
            if (left == null)
            {
                return;
            }

            number = left.Number;
        }

        var columns = new List<int> { number };
        // When the target column lies inside a selection spanning full columns, every column of
        // the box is fitted. For example, box columns 2 to 5 give Range(2, 4), which is 2, 3, 4
        // and 5.
        if (SelectionBox() is { } box && FullColumnsSelected(tab, box) && number >= box.Left && number <= box.Right)
        {
            columns = Enumerable.Range(box.Left, box.Right - box.Left + 1).ToList();
        }

        // The fit is queued at Background priority instead of running inside the gripper's mouse
        // handling.
        Dispatcher.BeginInvoke(() => AutoFitColumns(tab, columns), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Yalnız tam dolu sütun(lar) seçiliyse (satır başlığı) hepsi; seçim hücre aralığıysa yalnız tıklanan sütun genişler.</summary>
    private static bool FullColumnsSelected(WorkbookTab tab, (int Top, int Left, int Bottom, int Right) box) =>
        box.Top <= Math.Max(1, tab.ActiveWorksheet.SheetView.SplitRow + 1) && box.Bottom >= Math.Max(tab.ActiveWorksheet.LastRowUsed()?.RowNumber() ?? 1, 1);

    private void AutoFitSelectedColumns()
    {
        if (ActiveTab is { } tab && SelectionBox() is { } box)
        {
            // Every column from box.Left to box.Right is fitted, whatever rows the selection
            // covers.
            AutoFitColumns(tab, Enumerable.Range(box.Left, box.Right - box.Left + 1).ToList());
        }
    }

    private void AutoFitColumns(WorkbookTab tab, List<int> columns)
    {
        var ws = tab.ActiveWorksheet;
        foreach (var number in columns)
        {
            var width = MeasureColumn(ws, number);
            // Grid and TopGrid both get the same width so their columns stay lined up; a grid that
            // lacks the column number is skipped.
            foreach (var grid in new[] { tab.Grid, tab.TopGrid })
            {
                if (grid.Columns.OfType<SheetColumn>().FirstOrDefault(x => x.Number == number) is { } data)
                {
                    data.Width = new DataGridLength(width);
                }
            }
        }

        // AutoFitSelectedColumns is handed to Remember, not this fixed list, so a later call reads
        // whatever the selection is then.
        Remember(AutoFitSelectedColumns);
    }

    /// <summary>Bir sütunun en geniş metin içeriği + dolgu (Excel'deki otomatik sütun genişliği benzeri).</summary>
    private double MeasureColumn(IXLWorksheet ws, int column)
    {
        var max = 0d;
        // PixelsPerDip is passed to FormattedText so widths are measured at the display's real
        // scale.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var model = ActiveTab?.ActiveSheet;
        var scanned = 0;
        foreach (var cell in ws.Column(column).CellsUsed())
        {
            // At most 20,000 used cells are measured, which bounds the time on very long columns;
            // later cells do not affect the width.
            if (++scanned > 20_000)
            {
                break;
            }

            // A cell that belongs to a merged area would otherwise widen this column with text
            // that spans several columns.
            if (model?.MergeAt(cell.Address.RowNumber, column) is not null)
            {
                continue; // birleşik hücre ölçüme katılmaz
            }

            var raw = SafeDisplay(cell);
            if (raw.Length == 0)
            {
                continue;
            }

            var font = cell.Style.Font;
            // ", Calibri" is appended so WPF falls back to Calibri when the cell's font is not
            // installed.
            var face = new Typeface(new FontFamily((string.IsNullOrWhiteSpace(font.FontName) ? "Calibri" : font.FontName) + ", Calibri"),
                font.Italic ? FontStyles.Italic : FontStyles.Normal, font.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            // The font size is converted from points to device-independent pixels: 11 pt becomes
            // 11 × 96 / 72 ≈ 14.67.
            var size = (font.FontSize > 0 ? font.FontSize : 11) * 96d / 72d;
            // Text with line breaks is measured one line at a time, and only its widest line
            // counts.
            foreach (var line in raw.Split('\n'))
            {
                var measured = new FormattedText(line, Turkish, FlowDirection.LeftToRight, face, size, Brushes.Black, dpi);
                max = Math.Max(max, measured.WidthIncludingTrailingWhitespace);
            }
        }

        // A column with nothing measurable gets 64. Otherwise 10 is added for padding, the result
        // is rounded up and capped at 1500; for example, 83.2 becomes 94.
        return max <= 0 ? 64 : Math.Min(1500, Math.Ceiling(max + 10)); // 2+8 dolgu
    }

    private void AutoFitRows()
    {
        if (ActiveTab is { } tab && SelectionBox() is { } box)
        {
            // Rows box.Top to box.Bottom are passed on; a box spanning rows 4 to 6 gives 4, 5 and
            // 6.
            AutoFitRows(tab, Enumerable.Range(box.Top, box.Bottom - box.Top + 1).ToList());
        }
    }

    private void EditNote()
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } cell)
        {
            return;
        }

        var ws = tab.ActiveWorksheet;
        var xlCell = ws.Cell(cell.Row, cell.Column);
        // A cell without a note starts the dialog empty, which also picks the "Not ekle" title.
        var existing = xlCell.HasComment ? xlCell.GetComment().Text : "";
        var dialog = new TextInputDialog(existing.Length > 0 ? "Notu düzenle" : "Not ekle", cell.Address + " hücresinin notu (boş bırakırsanız not silinir):", existing, true) { Owner = Owner };
        // Nothing is written when the dialog is cancelled or the text is unchanged. An emptied
        // text reaches SetNotes as "" and removes the note.
        if (dialog.ShowDialog() == true && dialog.Value != existing)
        {
            SetNotes(tab, ws, [(cell.Row, cell.Column, existing, dialog.Value)]);
        }

        FocusGrid();
    }

    private void DeleteNotes()
    {
        if (ActiveTab is not { } tab)
        {
            return;
        }

        var ws = tab.ActiveWorksheet;
        // Only selected cells that have a note are collected, each with its old text and "" as the
        // new text, so one undoable step deletes them all.
        var notes = SelectedAddresses().Where(a => ws.Cell(a.Row, a.Column).HasComment).Select(a => (a.Row, a.Column, ws.Cell(a.Row, a.Column).GetComment().Text, "")).ToList();
        if (notes.Count > 0)
        {
            SetNotes(tab, ws, notes);
        }
    }

    /// <summary>Hücre notlarını tek adımda yaz/sil (geri alınabilir). Yeni metin boşsa not silinir.</summary>
    private static void SetNotes(WorkbookTab tab, IXLWorksheet ws, List<(int Row, int Column, string Old, string New)> notes) =>
        tab.Do(new ActionStep(ws, () =>
        {
            // Applies the new texts: an empty new text deletes the note, and any other text
            // replaces the note's content.
            foreach (var note in notes)
            {
                var comment = ws.Cell(note.Row, note.Column).GetComment();
                if (note.New.Length == 0)
                {
                    comment.Delete();
                }
                else
                {
                    comment.ClearText().AddText(note.New);
                }
            }
        }, () =>
        {
            // Undo writes back each old text; where the old text was empty, the note is deleted
            // again.
            foreach (var note in notes)
            {
                var comment = ws.Cell(note.Row, note.Column).GetComment();
                if (note.Old.Length == 0)
                {
                    comment.Delete();
                }
                else
                {
                    comment.ClearText().AddText(note.Old);
                }
            }
        }, false));

    private void DropDownButton_Click(object sender, RoutedEventArgs e) => OpenDropDown();

    private void OpenDropDown()
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } cell)
        {
            return;
        }

        var ws = tab.ActiveWorksheet;
        // Only rules of the list type open a pick list; other rules and unvalidated cells return
        // here.
        if (ValidationRules.RuleOf(ws.Cell(cell.Row, cell.Column)) is not { AllowedValues: XLAllowedValues.List } rule)
        {
            return;
        }

        var items = ValidationRules.ListItems(ws, rule);
        // Nothing opens when the list has no items or no element is found for the cell to anchor
        // the popup.
        if (items.Count == 0 || CellElement(tab, cell.Row, cell.Column) is not { } target)
        {
            return;
        }

        var list = new ListBox
        {
            ItemsSource = items,
            MaxHeight = 240,
            MinWidth = Math.Max(target.ActualWidth, 80),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Gray,
            FontSize = 13
        };
        // With StaysOpen false, clicking outside closes the popup while picked is still false, so
        // nothing is written.
        var popup = new Popup { Child = list, PlacementTarget = target, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = false };
        var current = cell.Text;
        // The item matching the cell's current text under current-culture comparison is
        // preselected.
        list.SelectedItem = items.FirstOrDefault(x => string.Equals(x, current, StringComparison.CurrentCulture));
        var picked = false;
        list.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // A mouse release on the list counts as a choice, and closing the popup makes Closed
            // write the item.
            picked = true;
            popup.IsOpen = false;
        };
        list.PreviewKeyDown += (_, key) =>
        {
            if (key.Key is Key.Escape or Key.Tab)
            {
                // Tab commits the highlighted item and Escape cancels. Only Escape is marked
                // handled, so the Tab key carries on.
                picked = key.Key == Key.Tab;
                popup.IsOpen = false;
                key.Handled = key.Key == Key.Escape;
            }
        };
        popup.Closed += (_, _) =>
        {
            if (picked && list.SelectedItem is string chosen)
            {
                // In edit mode the choice goes in as typed text through TypeEdit; otherwise a
                // CellEdit records the previous text so it can be undone.
                if (tab.ActiveGrid.IsCurrentCellInEditMode) tab.Apply(new TypeEdit(ws, cell.Row, cell.Column, chosen));
                else tab.Apply(new CellEdit(ws, cell.Row, cell.Column, current, chosen));
            }

            FocusGrid();
        };
        popup.IsOpen = true;
        list.Focus();
        // The selected item's container gets focus, so arrow keys start from it. With no match,
        // the first item is selected.
        if (list.SelectedItem is { } selected)
        {
            list.ScrollIntoView(selected);
            (list.ItemContainerGenerator.ContainerFromItem(selected) as ListBoxItem)?.Focus();
        }
        else if (list.Items.Count > 0)
        {
            list.SelectedIndex = 0;
        }
    }

    /// <summary>Yazılan/yapıştırılan değeri formül ve veri doğrulama kurallarına göre denetler; geçerliyse ve istenirse uygular.</summary>
    private bool AcceptEntry(WorkbookTab tab, IXLWorksheet ws, int row, int column, string before, string text, bool applyIfValid = true)
    {
        var cell = ws.Cell(row, column);
        // Formula checks are skipped for cells formatted as text and for a lone "=". A problem
        // shows its message later, and false is returned before the user answers.
        if (!CellInput.IsTextFormat(cell) && text.StartsWith('=') && text.Length > 1 && CellInput.FormulaProblem(text) is { } problem)
        {
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (MessageBox.Show(Owner, $"Bu formülde bir sorun var:\n{problem}\n\nTamam: düzeltin · İptal: vazgeçin", "Zenmetix", MessageBoxButton.OKCancel, MessageBoxImage.Error) is var answer
                    && ReferenceEquals(tab.ActiveWorksheet, ws) && answer == MessageBoxResult.OK)
                {
                    GoTo(tab, row, column);
                    // _retryText keeps the rejected text for the restarted edit, which is queued
                    // at Input priority after GoTo so it acts on the new current cell.
                    _retryText = text;
                    _ = Dispatcher.BeginInvoke(() => tab.ActiveGrid.BeginEdit(), System.Windows.Threading.DispatcherPriority.Input);
                }

                FocusGrid();
            }, System.Windows.Threading.DispatcherPriority.Background);

            return false;
        }

        // A cell with no validation rule, or a value the rule accepts, passes.
        if (ValidationRules.RuleOf(cell) is not { } rule || ValidationRules.Accepts(cell, rule, text))
        {
            // With applyIfValid false, the method only checks and returns true without writing
            // anything.
            if (applyIfValid)
            {
                tab.Apply(new CellEdit(ws, row, column, before, text));
                // The edit is written first because the circular check runs on the stored cell. A
                // circular formula is then undone and reported.
                if (text.StartsWith('=') && CellInput.IsCircular(cell))
                {
                    tab.Undo(); // döngüsel başvuruda giriş kaldırılır
                    WarnCircular(tab, ws, row, column, text);
                    return false;
                }
            }

            return true;
        }

        // From here the value broke the rule: false is returned now, and the deferred box decides
        // what happens. Warning and Information let the user write it anyway, while Stop only
        // offers to edit it again.
        _ = Dispatcher.BeginInvoke(() =>
        {
            // The message is the rule's own error text or a default, followed by a description of
            // the rule.
            var message = (string.IsNullOrEmpty(rule.ErrorMessage) ? "Bu değer, hücre için tanımlanan veri doğrulama kısıtlamalarıyla eşleşmiyor." : rule.ErrorMessage) + "\n\n" + ValidationRules.Describe(ws, rule);
            var caption = string.IsNullOrEmpty(rule.ErrorTitle) ? "Zenmetix" : rule.ErrorTitle;
            switch (rule.ErrorStyle)
            {
                case XLErrorStyle.Warning:
                    if (MessageBox.Show(Owner, message + "\n\nYine de yazılsın mı?", caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        tab.Apply(new CellEdit(ws, row, column, before, text));
                    }

                    break;
                case XLErrorStyle.Information:
                    if (MessageBox.Show(Owner, message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                    {
                        tab.Apply(new CellEdit(ws, row, column, before, text));
                    }

                    break;
                default: // Stop: reddet ve yeniden yazdır
                    if (MessageBox.Show(Owner, message + "\n\nTamam: yeniden yazın · İptal: vazgeçin", caption, MessageBoxButton.OKCancel, MessageBoxImage.Error) is var answer
                        && ReferenceEquals(tab.ActiveWorksheet, ws) && answer == MessageBoxResult.OK)
                    {
                        GoTo(tab, row, column);
                        _retryText = text;
                        _ = Dispatcher.BeginInvoke(() => tab.ActiveGrid.BeginEdit(), System.Windows.Threading.DispatcherPriority.Input);
                    }

                    break;
            }

            FocusGrid();
        }, System.Windows.Threading.DispatcherPriority.Background);

        return false;
    }

    /// <summary>Döngüsel başvuruyu bildir ve formülü yeniden yazdır.</summary>
    private void WarnCircular(WorkbookTab tab, IXLWorksheet ws, int row, int column, string text)
    {
        // This follows the same deferred pattern as AcceptEntry: the box appears later, and OK
        // reopens the cell for editing with the rejected formula kept in _retryText.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (MessageBox.Show(Owner, $"{SheetModel.ColumnLetter(column)}{row} hücresine yazılan formül, doğrudan ya da dolaylı olarak kendi sonucuna başvuruyor " +
                "(döngüsel başvuru), bu yüzden hesaplanamaz ve yazılmadı.\n\nTamam: düzeltin · İptal: vazgeçin", "Döngüsel başvuru", MessageBoxButton.OKCancel, MessageBoxImage.Warning) is var answer
                && ReferenceEquals(tab.ActiveWorksheet, ws) && answer == MessageBoxResult.OK)
            {
                GoTo(tab, row, column);
                _retryText = text;
                _ = Dispatcher.BeginInvoke(() => tab.ActiveGrid.BeginEdit(), System.Windows.Threading.DispatcherPriority.Input);
            }

            FocusGrid();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ShowDataValidation()
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } cell || SelectionBox() is not { } box)
        {
            return;
        }

        var ws = tab.ActiveWorksheet;
        // The dialog is filled from the current cell's rule, but its result applies to the whole
        // selection box.
        var dialog = new DataValidationDialog(ValidationRules.RuleOf(ws.Cell(cell.Row, cell.Column))) { Owner = Owner };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var range = ws.Range(box.Top, box.Left, box.Bottom, box.Right);
        if (dialog.ClearRequested)
        {
            // Depending on the dialog, the selected range's validation is either cleared or
            // replaced.
            DataValidationDialog.ClearFrom(range);
        }
        else
        {
            dialog.ApplyTo(range);
        }

        // The workbook is marked as changed, and the sheet model is refreshed so the grid shows
        // the new rules.
        tab.MarkChanged();
        tab.ActiveSheet.RefreshAll();
        FocusGrid();
    }
}
