/*
 * Wires the spreadsheet view's conditional formatting and Data button menus to ClosedXML worksheet
 * operations, covering conditional rules, duplicate removal, text splitting and defined names.
 * Each conditional change goes through ChangeConditional or ManageConditional, which snapshot the
 * sheet's conditional formats before and after so the tab's undo step can restore either list.
 * Duplicate removal and text to columns first widen a single-cell selection to the surrounding
 * Region, ask a dialog for options, then write through tab.Change or tab.Apply. Defined names are
 * built from an absolute reference of the selection, and lookups over them turn exceptions into
 * null, false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

public partial class SpreadsheetView
{
    //  ── Koşullu biçimlendirme ───────────────────────────────────────────────
    private void SetupConditionalMenu()
    {
        // Local helper so each menu entry is a header plus a callback with no sender or event
        // arguments.
        static MenuItem MenuEntry(string header, Action action)
        {
            var m = new MenuItem { Header = header };
            m.Click += (_, _) => action();
            return m;
        }

        var menu = new ContextMenu();
        var highlight = new MenuItem { Header = "Hücre vurgulama kuralları" };
        highlight.Items.Add(MenuEntry("Büyüktür…", () => AddCfRule(CfRuleKind.GreaterThan)));
        highlight.Items.Add(MenuEntry("Küçüktür…", () => AddCfRule(CfRuleKind.LessThan)));
        highlight.Items.Add(MenuEntry("Arasında…", () => AddCfRule(CfRuleKind.Between)));
        highlight.Items.Add(MenuEntry("Eşittir…", () => AddCfRule(CfRuleKind.EqualTo)));
        highlight.Items.Add(MenuEntry("Metin içerir…", () => AddCfRule(CfRuleKind.Contains)));
        highlight.Items.Add(MenuEntry("Yinelenen değerler…", () => AddCfRule(CfRuleKind.Duplicates)));

        var topLast = new MenuItem { Header = "İlk / son kuralları" };
        topLast.Items.Add(MenuEntry("İlk öğeler…", () => AddCfRule(CfRuleKind.Top)));
        topLast.Items.Add(MenuEntry("Son öğeler…", () => AddCfRule(CfRuleKind.Bottom)));

        var bars = new MenuItem { Header = "Veri çubukları" };
        foreach (var (name, color) in CfPresets.BarColors)
            bars.Items.Add(new MenuItem
            {
                Header = name,
                Icon = new Border
                {
                    Width = 16,
                    Height = 10,
                    Background = new System.Windows.Media.LinearGradientBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color),
                        System.Windows.Media.Colors.White, 0)
                }
            }.With(m => m.Click += (_, _) => ChangeConditional(r => CfPresets.AddDataBar(r, color))));

        var scales = new MenuItem { Header = "Renk ölçekleri" };
        foreach (var (name, colors) in CfPresets.Scales)
        {
            var stops = new System.Windows.Media.GradientStopCollection();
            // Stops are spread evenly from 0 to 1: three colours get offsets 0, 0.5 and 1, so the
            // icon previews the scale in its own order.
            for (var i = 0; i < colors.Length; i++)
                stops.Add(new System.Windows.Media.GradientStop(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colors[i]),
                    i / (colors.Length - 1d)));
            scales.Items.Add(new MenuItem
            {
                Header = name,
                Icon = new Border
                {
                    Width = 16,
                    Height = 10,
                    Background = new System.Windows.Media.LinearGradientBrush(stops, 0)
                }
            }.With(m => m.Click += (_, _) => ChangeConditional(r => CfPresets.AddColorScale(r, colors))));
        }

        var clear = new MenuItem { Header = "Kuralları temizle" };
        // Clearing the selection and clearing the whole sheet both run through ChangeConditional,
        // so either can be undone.
        clear.Items.Add(MenuEntry("Seçili hücrelerden", () =>
            ChangeConditional(r => r.Clear(XLClearOptions.ConditionalFormats))));
        clear.Items.Add(MenuEntry("Tüm sayfadan", () =>
            ChangeConditional(r => r.Worksheet.ConditionalFormats.RemoveAll())));

        menu.Items.Add(highlight);
        menu.Items.Add(topLast);
        menu.Items.Add(bars);
        menu.Items.Add(scales);
        menu.Items.Add(new Separator());
        menu.Items.Add(clear);
        menu.Items.Add(MenuEntry("Kuralları yönet…", ManageConditional));
        ConditionalButton.ContextMenu = menu;
    }

    /// <summary>
    /// Does nothing without an active tab and a selection. The change is applied to a range built
    /// from the selection box.
    /// </summary>
    private void ChangeConditional(Action<IXLRange> change)
    {
        var tab = ActiveTab;
        if (tab is null || SelectionBox() is not { } sel) return;
        var ws = tab.ActiveWorksheet;
        var range = ws.Range(sel.Top, sel.Left, sel.Bottom, sel.Right);
        // Copies of the whole sheet's format list, not just the range's, are taken on both sides,
        // so undo and redo restore the entire list by removing everything and re-adding the
        // snapshot.
        var before = ws.ConditionalFormats.ToList();
        change(range);
        var after = ws.ConditionalFormats.ToList();
        tab.Do(new ActionStep(ws,
            () => { ws.ConditionalFormats.RemoveAll(); foreach (var f in before) ws.ConditionalFormats.Add(f); },
            () => { ws.ConditionalFormats.RemoveAll(); foreach (var f in after) ws.ConditionalFormats.Add(f); }));
        // The same restore-to-after action is also handed to Remember.
        Remember(() => { ws.ConditionalFormats.RemoveAll(); foreach (var f in after) ws.ConditionalFormats.Add(f); });
        FocusGrid();
    }

    private void AddCfRule(CfRuleKind kind)
    {
        var tab = ActiveTab;
        if (tab is null || SelectionBox() is null) return;
        // Varsayılanlar: Büyüktür → seçimin ortalaması; Arasında → aralığın çeyrekleri.
        var numbers = SelectedAddresses()
            .Select(a => tab.ActiveWorksheet.Cell(a.Row, a.Column).Value)
            .Where(v => v.IsNumber).Select(v => v.GetNumber()).ToList();
        var mid = numbers.Count > 0 ? numbers.Average() : (double?)null;
        // Quartile-like bounds from the span: for 10, 20 and 50 the span is 40, so low is 20, high
        // is 40 and the average is about 26.67.
        var low = numbers.Count > 0 ? numbers.Min() + (numbers.Max() - numbers.Min()) / 4 : (double?)null;
        var high = numbers.Count > 0 ? numbers.Max() - (numbers.Max() - numbers.Min()) / 4 : (double?)null;
        // Between gets low and high as its two defaults; every other kind gets the average first,
        // with high passed as the second value.
        var dialog = new CfRuleDialog(kind, kind == CfRuleKind.Between ? low : mid, high) { Owner = Owner };
        if (dialog.ShowDialog() == true)
            ChangeConditional(dialog.ApplyTo);
    }

    private void ManageConditional()
    {
        if (ActiveTab is not { } tab) return;
        var ws = tab.ActiveWorksheet;
        // The manager window edits the worksheet directly while open, so the snapshot must be
        // taken before it is shown.
        var before = ws.ConditionalFormats.ToList();
        var manager = new CfManagerWindow(ws) { Owner = Owner };
        manager.ShowDialog();
        // An undo step is recorded only when the manager reports a change.
        if (!manager.Changed) return;
        var after = ws.ConditionalFormats.ToList();
        tab.Do(new ActionStep(ws,
            () => { ws.ConditionalFormats.RemoveAll(); foreach (var f in before) ws.ConditionalFormats.Add(f); },
            () => { ws.ConditionalFormats.RemoveAll(); foreach (var f in after) ws.ConditionalFormats.Add(f); }));
        FocusGrid();
    }

    //  ── Veri menüsü (Excel'in Veri sekmesinden ölçülü bir alt küme) ─────────
    private void SetupDataMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(ActionEntry("Yinelenenleri kaldır…", RemoveDuplicates));
        menu.Items.Add(ActionEntry("Metni sütunlara dönüştür…", TextToColumns));
        menu.Items.Add(ActionEntry("Veri doğrulama (açılır liste, sınırlar)…", ShowDataValidation));
        menu.Items.Add(new Separator());
        menu.Items.Add(ActionEntry("Seçime ad ver…", DefineName));
        menu.Items.Add(ActionEntry("Ad yöneticisi…", ShowNameManager, "Ctrl+F3"));
        menu.Items.Add(new Separator());
        menu.Items.Add(ActionEntry("Not ekle / düzenle…", EditNote, "Shift+F2"));
        menu.Items.Add(ActionEntry("Sütun genişliğini otomatik sığdır", AutoFitSelectedColumns));
        DataButton.ContextMenu = menu;
    }

    private void RemoveDuplicates()
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } cell || SelectionBox() is not { } box) return;
        var ws = tab.ActiveWorksheet;
        // Tek hücre seçiliyse önce bulunduğu verili bloğu, yoksa seçimi al.
        var (top, left, bottom, right) = box.Top == box.Bottom && box.Left == box.Right
            ? Region(ws, cell.Row, cell.Column)
            : box;
        // A one-row area (or an empty region) leaves nothing to compare, so the user is told to
        // click inside a table or select a range.
        if (bottom <= top)
        {
            MessageBox.Show(Owner, "Yinelenenleri kaldırmak için bir tablonun içine tıklayın ya da alanı seçin.",
                "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The widened area is selected first so the user sees which rows the dialog will act on.
        SelectRange(tab, top, left, bottom, right);
        var headers = Enumerable.Range(left, right - left + 1).Select(c => SafeDisplay(ws.Cell(top, c))).ToList();
        var columnNames = Enumerable.Range(left, right - left + 1).Select(c => "Sütun " + SheetModel.ColumnLetter(c)).ToList();
        // Headers come from the top row's displayed text, with column letters as fallback names;
        // HasHeader supplies the dialog's initial header choice.
        var dialog = new RemoveDuplicatesDialog(headers, columnNames, HasHeader(ws, top, left, bottom, right)) { Owner = Owner };
        if (dialog.ShowDialog() != true) return;

        var (removed, unique) = RemoveDuplicateRows(tab, (top, left, bottom, right),
            dialog.HasHeader, dialog.Columns);
        MessageBox.Show(Owner,
            removed > 0
                ? $"{removed} yinelenen satır kaldırıldı; {unique} benzersiz satır kaldı."
                : "Yinelenen satır bulunamadı.", "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
        FocusGrid();
    }

    // Yinelenen satırları siler; yalnız benzersiz satırları özgün sırayla korur.
    internal (int removed, int unique) RemoveDuplicateRows(WorkbookTab tab, (int top, int left, int bottom, int right) area,
        bool hasHeader, List<int> columns)
    {
        var ws = tab.ActiveWorksheet;
        var (top, left, bottom, right) = area;
        // With a header the top row is never compared or moved.
        var first = hasHeader ? top + 1 : top;
        var seen = new HashSet<string>();
        var keep = new List<int>();
        for (var r = first; r <= bottom; r++)
        {
            var key = string.Join("\u0001", columns.Select(c => SafeDisplay(ws.Cell(r, left + c)).Trim().ToLower(Turkish)));
            // HashSet.Add is false for a repeat, so only the first occurrence of each key is kept
            // and original order is preserved.
            if (seen.Add(key)) keep.Add(r);
        }
        // Example: data rows 2 to 6 with keys A, B, A, C, B keep rows 2, 3 and 5, so removed is 5
        // - 3 = 2.
        var removed = bottom - first + 1 - keep.Count;
        // With nothing to remove the sheet is left untouched and no change is recorded.
        if (removed == 0) return (0, keep.Count);

        tab.Change(ws, first, left, bottom, right, () =>
        {
            // Kept rows are staged in a throwaway workbook at their packed positions (first,
            // first+1, …). The whole area can then be cleared, including formats, notes,
            // validation and merges, before the block is copied back, leaving the trailing rows
            // empty.
            using var backup = new XLWorkbook();
            var temp = backup.AddWorksheet("x");
            for (var i = 0; i < keep.Count; i++) ws.Range(keep[i], left, keep[i], right).CopyTo(temp.Cell(first + i, left));
            ws.Range(first, left, bottom, right).Clear(XLClearOptions.Contents | XLClearOptions.NormalFormats
                | XLClearOptions.ConditionalFormats | XLClearOptions.Comments | XLClearOptions.DataValidation
                | XLClearOptions.MergedRanges);
            if (keep.Count > 0) temp.Range(first, left, first + keep.Count - 1, right).CopyTo(ws.Cell(first, left));
        });
        // The selection shrinks to the header (if any) plus the surviving rows.
        SelectRange(tab, top, left, first + keep.Count - 1, right);
        return (removed, keep.Count);
    }

    // Metni sütunlara dönüştür: seçili sütundaki değerler seçilen ayraca göre
    // birden çok sütuna dağılır; sağdaki dolu hücreler onay sorulmadan ezilmez.
    private void TextToColumns()
    {
        if (ActiveTab is not { } tab || CurrentCell is not { } cell || SelectionBox() is not { } box) return;
        if (box.Left != box.Right)
        {
            MessageBox.Show(Owner, "Metni sütunlara dönüştürmek için tek bir sütun seçin.", "Zenmetix",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var ws = tab.ActiveWorksheet;
        var first = box.Top;
        var last = box.Bottom;
        var column = box.Left;
        // As with duplicate removal, a single selected cell expands to its Region's rows, while
        // the column stays the selected one.
        if (first == last)
        {
            var region = Region(ws, cell.Row, cell.Column);
            first = region.top;
            last = region.bottom;
        }
        var values = Enumerable.Range(first, last - first + 1)
            .Select(r => ws.Cell(r, column).HasFormula ? "" : CellInput.EditText(ws.Cell(r, column))).ToList();
        if (values.All(v => v.Length == 0)) return;
        // The dialog previews at most the first 20 non-empty values.
        var dialog = new TextToColumnsDialog(values.Where(v => v.Length > 0).Take(20).ToList()) { Owner = Owner };
        if (dialog.ShowDialog() != true) return;

        var edits = new List<CellEdit>();
        var overlap = false;
        for (var i = 0; i < values.Count; i++)
        {
            if (values[i].Length == 0) continue;
            // Piece 0 replaces the source cell itself; piece j goes j columns to the right. For
            // "a;b;c" in column C the pieces land in C, D and E.
            var pieces = dialog.Split(values[i]);
            for (var j = 0; j < pieces.Count; j++)
            {
                var target = ws.Cell(first + i, column + j);
                // Only cells to the right of the source count as overlap; overwriting the source
                // is expected.
                if (j > 0 && !target.IsEmpty()) overlap = true;
                // Each edit keeps the target's current edit text alongside the trimmed piece, so
                // the edit carries both the old and new content.
                edits.Add(new CellEdit(ws, first + i, column + j, CellInput.EditText(target), pieces[j].Trim()));
            }
        }
        if (overlap && MessageBox.Show(Owner, "Sağdaki hücrelerde veri var. Üzerine yazılsın mı?",
                "Zenmetix", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        tab.Apply(edits);
        // Widens the view to the rightmost written column, column 5 in the C to E example.
        EnsureColumns(tab, column + edits.Max(e => e.Column - column));
        FocusGrid();
    }

    private string? SelectionReference()
    {
        if (ActiveTab is not { } tab || SelectionBox() is not { } box) return null;
        var sheet = tab.ActiveWorksheet.Name;
        // Sheet names with any character other than letters, digits or underscore are quoted with
        // apostrophes doubled, e.g. My Sheet becomes 'My Sheet'.
        var prefix = sheet.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_') ? "'" + sheet.Replace("'", "''") + "'" : sheet;
        var a = "$" + SheetModel.ColumnLetter(box.Left) + "$" + box.Top;
        var b = "$" + SheetModel.ColumnLetter(box.Right) + "$" + box.Bottom;
        // Produces an absolute reference such as Sheet1!$B$2:$D$5, or Sheet1!$B$2 for a single
        // cell.
        return prefix + "!" + (a == b ? a : a + ":" + b);
    }

    private void DefineName()
    {
        if (ActiveTab is not { } tab || SelectionReference() is not { } reference) return;
        var suggestion = "";
        // The row-above check keeps the lookup on the sheet; the cell above the top-left corner is
        // treated as a label.
        if (SelectionBox() is { } box && box.Top > 1)
        {
            var proposal = SafeDisplay(tab.ActiveWorksheet.Cell(box.Top - 1, box.Left)).Trim().Replace(' ', '_');
            // A suggestion is offered only if NameRules finds no problem with it; otherwise the
            // box starts empty.
            if (NameRules.Problem(tab.Workbook, proposal) is null) suggestion = proposal;
        }
        var dialog = new TextInputDialog("Seçime ad ver", "Ad (" + reference + "):", suggestion)
        {
            Owner = Owner
        };
        if (dialog.ShowDialog() == true) DefineName(tab, dialog.Value, reference);
    }

    /// <summary>
    /// Validates before adding, showing NameRules' message and returning false on a problem; on
    /// success the tab is marked changed and the selection info refreshed.
    /// </summary>
    private bool DefineName(WorkbookTab tab, string name, string reference)
    {
        if (NameRules.Problem(tab.Workbook, name) is { } problem)
        {
            MessageBox.Show(Owner, problem, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        tab.Workbook.DefinedNames.Add(name, reference);
        tab.MarkChanged();
        UpdateSelectionInfo();
        FocusGrid();
        return true;
    }

    private void ShowNameManager()
    {
        if (ActiveTab is not { } tab) return;
        // SelectionReference is passed as a delegate, so the manager can read the selection at the
        // moment it needs it rather than when it opens.
        var manager = new NameManagerWindow(tab.Workbook, SelectionReference) { Owner = Owner };
        manager.ShowDialog();
        if (manager.Changed)
        {
            tab.MarkChanged();
            tab.ActiveSheet.RefreshAll();
        }
        // Navigation happens after the window closes, whether or not names changed.
        if (manager.GoToName is { } name) GoToName(tab, name);
        FocusGrid();
    }

    private bool GoToName(WorkbookTab tab, string name)
    {
        if (!tab.Workbook.DefinedNames.TryGetValue(name, out var defined)) return false;
        try
        {
            // Only the first range of a name is used for navigation.
            var range = defined.Ranges.FirstOrDefault();
            if (range is null) return false;
            // Başvurunun bulunduğu sayfaya geç, aralığın tamamını seç.
            var index = tab.Workbook.Worksheets.OrderBy(w => w.Position).ToList().FindIndex(w => ReferenceEquals(w, range.Worksheet));
            if (index >= 0 && index != tab.ActiveSheetIndex) SheetTabs.SelectedIndex = index;
            var a = range.RangeAddress;
            SelectRange(tab, a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber,
                a.LastAddress.RowNumber, a.LastAddress.ColumnNumber, false);
            return true;
        }
        catch (Exception)
        {
            // Any failure while resolving or selecting the name is reported as false rather than
            // thrown.
            return false;
        }
    }

    // Seçili hücre alanı bir adlandırılmış başvuruyla (ör. "Excel1!Karma") tam
    // örtüşüyorsa o adı döner.
    private string? NameOfSelection(WorkbookTab tab, (int top, int left, int bottom, int right) box)
    {
        try
        {
            foreach (var defined in tab.Workbook.DefinedNames)
            {
                // Names spanning several ranges are skipped, and only ranges on the active sheet
                // with exactly the same corners count; the first such name in enumeration order
                // wins.
                if (defined.Ranges.Count() != 1) continue;
                var range = defined.Ranges.First();
                if (range is null || !ReferenceEquals(range.Worksheet, tab.ActiveWorksheet)) continue;
                var a = range.RangeAddress;
                if (a.FirstAddress.RowNumber == box.top && a.FirstAddress.ColumnNumber == box.left
                    && a.LastAddress.RowNumber == box.bottom && a.LastAddress.ColumnNumber == box.right)
                    return defined.Name;
            }
        }
        catch (Exception)
        {
        }
        // Also reached when reading the names throws, since the catch swallows the exception.
        return null;
    }

    private IEnumerable<string> DefinedNameList()
    {
        // ToList runs inside the try so enumeration errors are caught too; no active tab or a
        // failure both give an empty list.
        try { return ActiveTab?.Workbook.DefinedNames.Select(n => n.Name).ToList() ?? []; }
        catch (Exception) { return []; }
    }
}
