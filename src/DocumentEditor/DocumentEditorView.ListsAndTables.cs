/*
 * Builds the list-marker and table-cell menus, moves between table cells with Tab, and maps
 * Word-style key combinations to editing actions on the shared Editor. Most edits are wrapped in
 * Editor.BeginChange/EndChange so that one undo reverts them. Change adds MarkDirty and refocusing
 * on top of that. SetListStyle, SetStyle and the font dialog also pass a closure to Remember.
 * HandleWordKeys is the keyboard entry point and returns true only when it acted on the key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Zenmetix.App.Documents;
using InputKeyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfImage = System.Windows.Controls.Image;

namespace Zenmetix.App.Modules.DocumentEditor;

public partial class DocumentEditorView
{
    /// <summary>
    /// Each tuple pairs the visible menu label with the marker that ShowListStyles applies when it
    /// is picked.
    /// </summary>
    private void BulletStyles_Click(object sender, RoutedEventArgs e) => ShowListStyles((FrameworkElement)sender,
        ("•  Yuvarlak", TextMarkerStyle.Disc), ("○  Halka", TextMarkerStyle.Circle),
        ("■  Kare", TextMarkerStyle.Square), ("□  Boş kare", TextMarkerStyle.Box));

    private void NumberingStyles_Click(object sender, RoutedEventArgs e) => ShowListStyles((FrameworkElement)sender,
        ("1.  2.  3.", TextMarkerStyle.Decimal), ("a.  b.  c.", TextMarkerStyle.LowerLatin),
        ("A.  B.  C.", TextMarkerStyle.UpperLatin), ("i.  ii.  iii.", TextMarkerStyle.LowerRoman),
        ("I.  II.  III.", TextMarkerStyle.UpperRoman));

    /// <summary>
    /// One menu item is made per tuple. The foreach deconstruction gives each iteration its own
    /// marker variable, so each item's lambda applies its own style rather than the last one.
    /// </summary>
    private void ShowListStyles(FrameworkElement target, params (string Name, TextMarkerStyle Marker)[] styles)
    {
        var menu = new ContextMenu();
        foreach (var (name, marker) in styles)
            menu.Items.Add(MenuAction(name, () => SetListStyle(marker)));
        ShowMenu(menu, target);
    }

    /// <summary>
    /// If the caret is not in a list, a list is first created with the bullet or numbering toggle,
    /// chosen by IsBullet. The marker is then set on every distinct List that owns a selected
    /// paragraph. Paragraphs whose parent is not a ListItem drop out through OfType&lt;List&gt;.
    /// The whole sequence sits in one change, so a single undo reverts both the toggle and the
    /// restyle.
    /// </summary>
    private void SetListStyle(TextMarkerStyle marker)
    {
        Editor.BeginChange();
        if (Editor.CaretPosition.Paragraph?.Parent is not ListItem)
        {
            if (IsBullet(marker)) EditingCommands.ToggleBullets.Execute(null, Editor);
            else EditingCommands.ToggleNumbering.Execute(null, Editor);
        }
        foreach (var list in SelectedParagraphs().Select(p => (p.Parent as ListItem)?.List).OfType<List>().Distinct().ToList())
            list.MarkerStyle = marker;
        Editor.EndChange();
        Editor.Focus();
        UpdateToolbar();
        Remember(() => SetListStyle(marker));
    }

    /// <summary>
    /// The casts assume the cell sits in a TableRow inside a TableRowGroup inside a Table. The
    /// selected cells are captured once, when the menu is built, and every action in the menu works
    /// on that snapshot.
    /// </summary>
    private void AddTableFormatItems(ContextMenu menu, TableCell cell)
    {
        var row = (TableRow)cell.Parent;
        var table = (Table)((TableRowGroup)row.Parent).Parent;
        var cells = SelectedCells(cell);
        // Hücre zemin rengi — Word'ün tema renkleri
        var fill = new MenuItem { Header = "Hücre rengi" };
        foreach (var (name, hex) in new[]
        {
            ("Açık gri", "#F2F2F2"), ("Gri", "#D9D9D9"), ("Sarı", "#FFF2CC"), ("Yeşil", "#E2EFDA"),
            ("Mavi", "#DDEBF7"), ("Turuncu", "#FCE4D6"), ("Koyu mavi", "#2F5496"),
        })
        {
            // Each hex string is parsed once per entry, and its click handler captures the
            // resulting color.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            // The click runs inside Change, so filling several cells is one undo step, and each
            // cell receives its own new brush.
            fill.Items.Add(new MenuItem
            {
                Header = name,
                Icon = new Border { Width = 14, Height = 14, Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) }
            }.Also(m => m.Click += (_, _) => Change(() => cells.ForEach(c => c.Background = new SolidColorBrush(color)))));
        }
        fill.Items.Add(new Separator());
        // ClearValue removes the local background rather than setting a transparent one, so the
        // cell falls back to whatever it would inherit.
        fill.Items.Add(MenuAction("Renk yok", () => cells.ForEach(c => c.ClearValue(TextElement.BackgroundProperty)), keepOpen: true));
        menu.Items.Add(fill);
        // Tablo stili — hazır desenler
        var styles = new MenuItem { Header = "Tablo stili" };
        for (var index = 0; index < TableStyles.Length; index++)
        {
            // The click lambda captures this copy. Capturing the for-loop variable would leave
            // every item pointing at TableStyles.Length once the loop ends.
            var i = index;
            // Only the first five of the six style fields are needed for the preview icon.
            var (name, fillColor, borderColor, stripe, line, _) = TableStyles[index];
            var icon = new StackPanel { Width = 16 };
            // The preview is three 5-pixel bands: header, stripe row and plain row. A white header
            // fill is drawn in the line color so the band stays visible.
            icon.Children.Add(new Border { Height = 5, Background = new SolidColorBrush(fillColor == Colors.White ? line : fillColor) });
            icon.Children.Add(new Border { Height = 5, Background = new SolidColorBrush(stripe ?? Colors.White), BorderBrush = new SolidColorBrush(line), BorderThickness = new Thickness(0.5) });
            icon.Children.Add(new Border { Height = 5, Background = Brushes.White, BorderBrush = new SolidColorBrush(line), BorderThickness = new Thickness(0.5) });
            styles.Items.Add(new MenuItem
            {
                Header = name, Icon = icon
            }.Also(m => m.Click += (_, _) => Change(() => ApplyTableStyle(table, i))));
        }
        menu.Items.Add(styles);
        menu.Items.Add(MenuAction("Sütunları eşit dağıt", () => DistributeColumns(table), keepOpen: true));
        var borders = new MenuItem { Header = "Kenarlıklar" };
        borders.Items.Add(MenuAction("Tüm kenarlıklar", () => SetTableBorders(table, true), keepOpen: true));
        borders.Items.Add(MenuAction("Kenarlık yok", () => SetTableBorders(table, false), keepOpen: true));
        menu.Items.Add(borders);
        menu.Items.Add(MenuAction("Başlık satırı yap (kalın, gri zemin)", () =>
        {
            // Only the first row of the first row group is treated as the header. It gets the same
            // #D9D9D9 gray as the "Gri" fill option, plus bold.
            foreach (var c in table.RowGroups[0].Rows[0].Cells)
            { c.Background = new SolidColorBrush(Color.FromRgb(0xD9, 0xD9, 0xD9)); c.FontWeight = FontWeights.Bold; }
        }, keepOpen: true));
        // Merging is offered only when the selection covers more than one cell of the caret's row.
        // Splitting is offered only for a cell that already spans more than one column.
        if (cells.Count > 1)
            menu.Items.Add(MenuAction("Hücreleri birleştir", () => MergeCells(row, cells), keepOpen: true));
        if (cell.ColumnSpan > 1)
            menu.Items.Add(MenuAction("Hücreyi böl", () => SplitCell(row, cell), keepOpen: true));
    }

    /// <summary>Tab / Shift+Tab: tablo hücreleri arasında gezinme; sona gelince yeni satır.</summary>
    private void MoveToCell(TableCell cell, bool forward)
    {
        var table = (Table)((TableRowGroup)((TableRow)cell.Parent).Parent).Parent;
        // Cells are flattened in document order across all row groups, so Tab runs left to right
        // and then down. For example, in a 2×2 table, Tab from the last cell (index 3) gives 4,
        // which triggers the new-row branch.
        var cells = table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).ToList();
        var index = cells.IndexOf(cell) + (forward ? 1 : -1);
        // Shift+Tab on the first cell does nothing.
        if (index < 0) return;
        if (index >= cells.Count)
        {
            Editor.BeginChange();
            var row = NewRow(table);
            table.RowGroups[^1].Rows.Add(row);
            Editor.EndChange();
            MarkDirty();
            // The new row's cells are appended to the flattened list, so the past-the-end index
            // now lands on the first new cell.
            cells.AddRange(row.Cells);
        }
        var next = cells[index];
        // An empty cell gets a paragraph so that valid insertion positions exist to select.
        if (next.Blocks.FirstBlock == null) next.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
        var start = next.Blocks.FirstBlock.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        var end = next.Blocks.LastBlock.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
        // The selection spans the cell's whole content. When there is no text, end is not after
        // start, and the caret collapses to start.
        Editor.Selection.Select(start, end.CompareTo(start) > 0 ? end : start);
        UpdateToolbar();
    }

    /// <summary>Tüm değişiklikler tek seferlik bir düzenleme — bir Ctrl+Z'de hepsi geri döner.</summary>
    private void Change(Action action)
    {
        Editor.BeginChange();
        action();
        Editor.EndChange();
        MarkDirty();
        Editor.Focus();
    }

    /// <summary>İmlecin satırında seçimin kapsadığı hücreler; hiçbiri yoksa imlecin hücresi.</summary>
    private List<TableCell> SelectedCells(TableCell caretCell)
    {
        var row = (TableRow)caretCell.Parent;
        var selection = Editor.Selection;
        // A cell counts when its content ends at or after the selection start and begins at or
        // before the selection end, which is a simple overlap test. Only cells in the caret's row
        // are checked.
        var cells = row.Cells.Where(c => c.ContentEnd.CompareTo(selection.Start) >= 0 && c.ContentStart.CompareTo(selection.End) <= 0).ToList();
        return cells.Count > 0 ? cells : new List<TableCell> { caretCell };
    }

    private static void SetTableBorders(Table table, bool on)
    {
        foreach (var cell in table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells))
        {
            // Borders are set per cell, either 0.75 black or none. The table's own border is not
            // touched.
            cell.BorderBrush = on ? Brushes.Black : null;
            cell.BorderThickness = new Thickness(on ? 0.75 : 0);
        }
    }

    /// <summary>Seçili hücreleri yatayda tek hücreye katar.</summary>
    private static void MergeCells(TableRow row, List<TableCell> cells)
    {
        // The first selected cell absorbs the others.
        var target = cells[0];
        foreach (var extra in cells.Skip(1))
        {
            // ToList takes a snapshot because blocks are removed from the collection while it is
            // being iterated. Each block is removed before being added, since a block can belong
            // to only one parent. Paragraphs with no text are dropped rather than moved.
            foreach (var block in extra.Blocks.ToList())
            {
                var empty = block is Paragraph p && new TextRange(p.ContentStart, p.ContentEnd).Text.Length == 0;
                extra.Blocks.Remove(block);
                if (!empty) target.Blocks.Add(block);
            }
            // The merged cell keeps the total column width. For example, target span 1 absorbing a
            // cell of span 2 gives 1 + 2 - 0 = 3. Math.Max counts an extra span of 0 as 1.
            target.ColumnSpan += Math.Max(1, extra.ColumnSpan) - (target.ColumnSpan == 0 ? 1 : 0);
            row.Cells.Remove(extra);
        }
    }

    /// <summary>Birleştirilmiş hücreyi tek sütunluk hücrelere ayırır.</summary>
    private static void SplitCell(TableRow row, TableCell cell)
    {
        // For example, a span of 3 becomes 1 with two new empty cells, keeping three columns. Each
        // insert goes at index + 1, right after the original cell. The content stays in the
        // original cell.
        var extra = cell.ColumnSpan - 1;
        cell.ColumnSpan = 1;
        var index = row.Cells.IndexOf(cell);
        for (var i = 0; i < extra; i++) row.Cells.Insert(index + 1, NewCell());
    }

    // ---------- Word kısayolları ----------

    private bool HandleWordKeys(System.Windows.Input.KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var mods = InputKeyboard.Modifiers;
        var ctrl = mods.HasFlag(ModifierKeys.Control);
        var shift = mods.HasFlag(ModifierKeys.Shift);
        var alt = mods.HasFlag(ModifierKeys.Alt);
        if (ctrl && alt && InputKeyboard.IsKeyDown(System.Windows.Input.Key.RightAlt)) return false; // AltGr ile yazılan karakterler

        // Order matters: Escape is claimed only while the painter is active. Enter is claimed only
        // when ExitEmptyListItem reports that it acted; otherwise it falls through to normal
        // typing.
        if (key == System.Windows.Input.Key.Escape && _painterActive) { StopPainter(); return true; }
        if (key == System.Windows.Input.Key.F4 && mods == ModifierKeys.None) { RepeatLast(); return true; }
        if (key == System.Windows.Input.Key.F3 && mods == ModifierKeys.Shift) { ChangeCase(); return true; }
        if (key == System.Windows.Input.Key.Enter && mods == ModifierKeys.None && ExitEmptyListItem()) return true;
        // Tablo: Tab ile hücrelerde gezinme; sonda yeni satır
        if (key == System.Windows.Input.Key.Tab && (mods == ModifierKeys.None || mods == ModifierKeys.Shift)
            && CaretCell() is { } current) { MoveToCell(current, mods == ModifierKeys.None); return true; }

        // Ctrl+Alt+1/2/3: başlık stilleri
        if (ctrl && alt && !shift
            && key is System.Windows.Input.Key.D1 or System.Windows.Input.Key.D2 or System.Windows.Input.Key.D3
                or System.Windows.Input.Key.NumPad1 or System.Windows.Input.Key.NumPad2 or System.Windows.Input.Key.NumPad3)
        {
            SetStyle(key is System.Windows.Input.Key.D1 or System.Windows.Input.Key.NumPad1 ? "Heading1"
                : key is System.Windows.Input.Key.D2 or System.Windows.Input.Key.NumPad2 ? "Heading2" : "Heading3");
            return true;
        }
        // Everything below requires Ctrl.
        if (!ctrl) return false;

        // Shift + Ctrl (Alt'sız)
        if (shift && !alt)
        {
            switch (key)
            {
                case System.Windows.Input.Key.N: SetStyle("Normal"); return true;
                // Ctrl+Shift+C stores the format. Ctrl+Shift+V matches only once a format is
                // stored; otherwise it reaches the return false.
                case System.Windows.Input.Key.C: _painterFormat = CaptureFormat(); return true; // Biçim boyacı
                case System.Windows.Input.Key.V when _painterFormat is { } painter: ApplyFormat(painter); return true;
                case System.Windows.Input.Key.L: EditingCommands.ToggleBullets.Execute(null, Editor); UpdateToolbar(); return true;
                case System.Windows.Input.Key.OemPeriod: case System.Windows.Input.Key.Oem102: EditingCommands.IncreaseFontSize.Execute(null, Editor); return true;
                case System.Windows.Input.Key.OemComma: EditingCommands.DecreaseFontSize.Execute(null, Editor); return true;
            }
            return false;
        }
        if (alt) return false;
        // Ctrl without Shift or Alt. Here Oem102 decreases the font size, while Ctrl+Shift+Oem102
        // above increases it.
        switch (key)
        {
            case System.Windows.Input.Key.D: ShowFontDialog(); return true;
            case System.Windows.Input.Key.Space: ClearFormatting_Click(this, new()); return true;
            case System.Windows.Input.Key.Q: ResetParagraphFormat(); return true;
            // The argument is a line-spacing multiple: single, double or one and a half.
            case System.Windows.Input.Key.D1: case System.Windows.Input.Key.NumPad1: ApplyLineSpacing(1); return true;
            case System.Windows.Input.Key.D2: case System.Windows.Input.Key.NumPad2: ApplyLineSpacing(2); return true;
            case System.Windows.Input.Key.D5: case System.Windows.Input.Key.NumPad5: ApplyLineSpacing(1.5); return true;
            case System.Windows.Input.Key.K: InsertHyperlink(); return true; // Köprü
            case System.Windows.Input.Key.Oem102: EditingCommands.DecreaseFontSize.Execute(null, Editor); return true;
        }
        return false;
    }

    private void SetStyle(string id)
    {
        // An unknown style id is ignored silently and nothing is remembered.
        var style = DocumentDefaults.ParagraphStyles.FirstOrDefault(s => s.Id == id);
        if (style == null) return;
        ChangeParagraphs(p => DocumentDefaults.ApplyStyle(p, style));
        Remember(() => SetStyle(id));
        RefreshNavigation();
    }

    /// <summary>Paragraf biçimini varsayılana sıfırla (Ctrl+Q).</summary>
    private void ResetParagraphFormat()
    {
        // Clearing local values lets each paragraph fall back to its style or inherited
        // formatting. A bottom margin of 8 pt is restored only for paragraphs outside lists that
        // have no style. Unlike SetStyle, this reset is not passed to Remember.
        ChangeParagraphs(p =>
        {
            p.ClearValue(Block.TextAlignmentProperty);
            p.ClearValue(Paragraph.TextIndentProperty);
            p.ClearValue(Block.LineHeightProperty);
            p.ClearValue(Block.LineStackingStrategyProperty);
            p.ClearValue(Block.BorderBrushProperty);
            p.ClearValue(Block.BorderThicknessProperty);
            p.ClearValue(Block.PaddingProperty);
            p.ClearValue(TextElement.BackgroundProperty);
            if (p.Parent is not ListItem && DocumentDefaults.StyleOf(p) == null)
                p.Margin = new Thickness(0, 0, 0, DocumentDefaults.PtToPx(8));
        });
    }

    private void FontDialog_Click(object sender, RoutedEventArgs e) => ShowFontDialog();

    private void ShowFontDialog()
    {
        // The dialog is seeded from the current selection. Only a confirmed dialog applies its
        // changes, as one undo step.
        var dialog = new FontDialog(Editor.Selection) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            Editor.BeginChange();
            dialog.ApplyTo(Editor.Selection);
            Editor.EndChange();
            // The remembered action reuses the same dialog's settings but applies them to whatever
            // selection exists when it is replayed.
            Remember(() => dialog.ApplyTo(Editor.Selection));
        }
        // Focus and toolbar refresh run even when the dialog is cancelled.
        Editor.Focus();
        UpdateToolbar();
    }
}
