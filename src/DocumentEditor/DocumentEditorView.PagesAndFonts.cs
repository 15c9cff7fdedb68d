/*
 * Shows a RichTextBox's rendering as a column of paper sheets and turns mouse, drop and caret
 * positions between page coordinates and the editor's own coordinates, using each tab's Slices
 * list of (Top, Height) editor ranges, one per page. Mouse handlers on the pages drive the
 * editor's selection through the shared _dragAnchor and _selectionAnchor fields. KeepCaretVisible
 * and ScrollIntoView use the reverse mapping to scroll the desk. The rest is toolbar formatting:
 * fonts, sizes, decorations, scripts, colours and tables. Most of it goes through Apply, which
 * also refreshes the toolbar and passes the action to Remember.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.DocumentEditor;

public partial class DocumentEditorView : UserControl
{
    /// <summary>
    /// Set by OpenColorPopup just before the shared popup opens, and read by ColorSwatch_Click and
    /// NoColor_Click to decide between Background and Foreground.
    /// </summary>
    private bool _pickingHighlight;       // popup: true = highlight, false = font color

    // One sheet of paper: a shadowed page showing the editor's rendering.
    private static Border CreatePage(RichTextBox editor)
    {
        // Paints the live editor. Absolute viewbox units mean any Viewbox later given to this
        // brush is in editor pixels, so one page can show just its own slice of the rendering,
        // stretched by Fill onto the sheet.
        var page = new VisualBrush(editor)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill,
            AlignmentX = System.Windows.Media.AlignmentX.Left,
            AlignmentY = System.Windows.Media.AlignmentY.Top
        };
        // Bottom-aligned caption over the sheet. It is created empty.
        var label = new TextBlock
        {
            FontSize = 10,
            Foreground = FooterBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            TextAlignment = TextAlignment.Center
        };
        // Top-aligned caption over the sheet. It is also created empty.
        var footer = new TextBlock
        {
            FontSize = 10,
            Foreground = FooterBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            TextAlignment = TextAlignment.Center
        };
        var border = new Border
        {
            Background = Brushes.White,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 10, ShadowDepth = 1, Opacity = 0.25
            }
        };
        var sheet = new Rectangle
        {
            Fill = page,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        // All three children share the single Grid cell, so the two text blocks are drawn over the
        // sheet rather than beside it.
        border.Child = new Grid { Children = { sheet, label, footer } };
        return border;
    }

    // ---- slices → pages conversions --------------------------------------

    // Page index under a point, and the matching editor(render)-coordinate.
    private static Point PagesToEditor(EditorTab tab, Point p)
    {
        // Size and margins are read from the document, so every page uses the same geometry.
        var size = DocumentDefaults.GetPageSize(tab.Editor.Document);
        var pad = DocumentDefaults.GetPageMargins(tab.Editor.Document);
        // With no slices there is no page to map to, and the point is returned unchanged.
        if (tab.Slices.Count == 0) return p;
        var hit = 0;
        var hitDist = double.MaxValue;
        // Picks the page closest to the point by squared distance. A strict "<" keeps the earlier
        // page on a tie, and a distance of 0 stops the search at once.
        for (var i = 0; i < tab.Slices.Count; i++)
        {
            var o = PageOrigin(tab, i);
            // distance to a page RECTANGLE (0 when inside), not its corner –
            // so a drop in the gutter between pages belongs to the page below
            var dx = p.X < o.X ? o.X - p.X : p.X > o.X + size.Width ? p.X - o.X - size.Width : 0;
            var dy = p.Y < o.Y ? o.Y - p.Y : p.Y > o.Y + size.Height ? p.Y - o.Y - size.Height : 0;
            var dist = dx * dx + dy * dy;
            if (dist < hitDist) { hitDist = dist; hit = i; }
            if (dist == 0) break;
        }
        // Example: origin Y 1120, top margin 96, p.Y 1300 gives pageY 84. With the slice (Top
        // 1000, Height 900), ey is 1084. A click in the top margin clamps to 0, so it lands on the
        // slice top. A click below the content clamps to Height−1, so it never reaches the next
        // page's first line.
        var origin = PageOrigin(tab, hit);
        var (sTop, sHeight) = tab.Slices[hit];
        var pageY = p.Y - origin.Y - pad.Top;                     // from content top
        var ey = sTop + Math.Clamp(pageY, 0, Math.Max(0, sHeight - 1));
        // X is only clamped into the page width, so a drag that leaves the sheet sideways still
        // resolves to a line on that page.
        return new Point(Math.Clamp(p.X - origin.X, 0, size.Width), ey);
    }

    /// <summary>
    /// Gives the top-left of page index inside the Pages panel. GetOffset is relative to the visual
    /// parent, so it only counts once the page is arranged and has a width.
    /// </summary>
    private static Point PageOrigin(EditorTab tab, int index)
    {
        // use the actual arranged position (keeps the pinned first page) …
        if (index < tab.Pages.Children.Count
            && tab.Pages.Children[index] is FrameworkElement page
            && page.IsArrangeValid && page.ActualWidth > 0)
            return (Point)System.Windows.Media.VisualTreeHelper.GetOffset(page);
        // … and compute it for pages that are not laid out / materialized yet
        var size = DocumentDefaults.GetPageSize(tab.Editor.Document);
        // Computed fallback. For example, index 2 with a page height of 1123 and a PageGap of 20
        // gives Y = 2 × 1143 = 2286, at X 12.
        return new Point(12, index * (size.Height + PageGap));
    }

    /// <summary>
    /// Reverse of PagesToEditor for the vertical axis only. It finds the slice holding editor Y and
    /// offsets from that page's origin plus the top margin.
    /// </summary>
    private static double EditorToPagesY(EditorTab tab, double y)
    {
        var pad = DocumentDefaults.GetPageMargins(tab.Editor.Document);
        var sheet = 0;
        // the page the slice STARTS on (slice tops are exact boundaries, so
        // a caret sitting there must map to the page BELOW, not above)
        for (var i = 0; i < tab.Slices.Count; i++)
            if (tab.Slices[i].Top <= y + 0.5) sheet = i;
        // Example: slices start at 96 and 1027, and y is 1027.3. The 0.5 tolerance picks sheet 1,
        // and the result is origin1.Y + pad.Top + 0.3. With no slices, sTop is pad.Top, so y maps
        // straight onto page 0.
        var sTop = tab.Slices.Count > 0 ? tab.Slices[sheet].Top : pad.Top;
        return PageOrigin(tab, sheet).Y + pad.Top + (y - sTop);
    }

    private static double EditorToDeskY(EditorTab tab, double y)
    {
        // Translating into the Desk gives viewport-relative Y. A negative value means above the
        // visible area, and a value past ViewportHeight means below it.
        var d = tab.Pages.TranslatePoint(new Point(0, EditorToPagesY(tab, y)), tab.Desk);
        return d.Y;
    }

    /// <summary>
    /// Passing true makes the editor snap to the nearest text position instead of failing between
    /// characters.
    /// </summary>
    private TextPointer PositionAt(EditorTab tab, MouseEventArgs e) =>
        tab.Editor.GetPositionFromPoint(PagesToEditor(tab, e.GetPosition(tab.Pages)), true);

    // Drag selection over the pages (carets are hidden on them).
    private void Pages_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var tab = ActiveTab;
        if (tab is null) return;
        var position = PositionAt(tab, e);
        if (position is null) return;
        var editor = tab.Editor;
        // Focus is taken first, so the selection made below belongs to the focused editor and
        // keyboard input follows it.
        editor.Focus();

        // The exact Control comparison means Ctrl+Shift+click never follows a link. If no link is
        // followed, the click falls through to the normal selection rules.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.ClickCount == 1 && FollowHyperlink(position))
        {
            e.Handled = true;
            return;
        }

        // Double and triple clicks select without setting _dragAnchor. The first click's button-up
        // already cleared it, so moving the mouse afterwards does not extend the selection.
        if (e.ClickCount == 2)
        {
            var word = WordAt(position);
            editor.Selection.Select(word.Start, word.End);
        }
        else if (e.ClickCount >= 3 && position.Paragraph is { } para)
        {
            editor.Selection.Select(para.ContentStart, para.ContentEnd);
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // The old anchor is reused only if it still lies in this document. Otherwise
            // shift-click extends from the current selection start.
            var anchor = _selectionAnchor is { } sa && sa.IsInSameDocument(position)
                ? sa : editor.Selection.Start;
            editor.Selection.Select(anchor, position);
            _dragAnchor = anchor;       // dragging after shift-click extends
            // Capture keeps MouseMove and the button-up arriving even when the pointer leaves the
            // pages during a drag.
            tab.Pages.CaptureMouse();
        }
        else
        {
            editor.Selection.Select(position, position);
            _dragAnchor = _selectionAnchor = position;
            tab.Pages.CaptureMouse();
        }
        e.Handled = true;
    }

    private void Pages_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves only matter between a button-down that set the anchor and the button-up that
        // clears it.
        if (_dragAnchor is null || e.LeftButton != MouseButtonState.Pressed) return;
        var tab = ActiveTab;
        if (tab is null) return;
        var position = PositionAt(tab, e);
        if (position is not null) tab.Editor.Selection.Select(_dragAnchor, position);
        // Called on every move, even when no text position was found under the pointer.
        AutoScrollWhileDragging(tab);
    }

    private void Pages_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clearing the anchor ends drag selection, so later moves are ignored until the next
        // button-down.
        _dragAnchor = null;
        (sender as UIElement)?.ReleaseMouseCapture();
        // Runs after the selection is final, once capture has been released.
        ApplyPainterAfterMouse();
    }

    private void Pages_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var tab = ActiveTab;
        if (tab is null) return;
        var editor = tab.Editor;
        editor.Focus();
        var position = PositionAt(tab, e);
        // A right-click inside the current selection keeps it, so menu commands act on it.
        // Anywhere else collapses the selection to the click point.
        if (position is not null && !editor.Selection.Contains(position))
            editor.Selection.Select(position, position);
        var menu = editor.ContextMenu!;
        // The editor's menu is rebuilt on every opening, then placed at the mouse relative to the
        // pages instead of the hidden editor.
        BuildContextMenu(menu);
        menu.PlacementTarget = tab.Pages;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Grows outward from position over letters, digits and underscores. It only looks inside the
    /// adjoining text run, so an element edge also stops it. Example: "foo_bar1 baz" with the caret
    /// after "b" selects "foo_bar1". A caret between two spaces gives an empty range.
    /// </summary>
    private static TextRange WordAt(TextPointer position)
    {
        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
        var start = position;
        while (start.GetPointerContext(LogicalDirection.Backward) == TextPointerContext.Text
               && start.GetTextInRun(LogicalDirection.Backward) is { Length: > 0 } back
               && IsWordChar(back[^1]))
            start = start.GetPositionAtOffset(-1)!;
        var end = position;
        while (end.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text
               && end.GetTextInRun(LogicalDirection.Forward) is { Length: > 0 } fwd
               && IsWordChar(fwd[0]))
            end = end.GetPositionAtOffset(1)!;
        return new TextRange(start, end);
    }

    private void Pages_Drop(object sender, DragEventArgs e)
    {
        // The event is only marked handled once both a file and an active tab exist.
        var file = DroppedFile(e);
        var tab = ActiveTab;
        if (file is null || tab is null) return;
        e.Handled = true;
        // images go where they are dropped; everything else to the shell
        if (ImageExtensions.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()))
        {
            var p = PagesToEditor(tab, e.GetPosition(tab.Pages));
            var position = tab.Editor.GetPositionFromPoint(p, true);
            if (position is not null) tab.Editor.CaretPosition = position;
            InsertImage(file);
        }
        else
        {
            FileDropped?.Invoke(this, file);
        }
    }

    // True when this line starts right after a page break: keep the caret
    // on the NEW page instead of the EOL space left on the previous one.
    private static bool StartsNewPage(TextPointer lineStart)
    {
        // The caller passes the start of a visual line. Only the first line of a paragraph can
        // carry a page break hint.
        var para = lineStart.Paragraph;
        if (para is null) return false;
        // break hints only matter at the beginning of the paragraph
        if (para.ContentStart.GetLineStartPosition(0) is not { } first
            || first.CompareTo(lineStart) != 0) return false;
        if (para.BreakPageBefore) return true;
        // list items inherit from lists / the whole list from its first item
        if (para.Parent is ListItem item && item.List is { } list)
            return list.BreakPageBefore && list.ListItems.FirstListItem == item
                   && item.Blocks.FirstBlock == para;
        return false;
    }

    // Fixed-pages text needs the viewport to follow the caret (typing,
    // cursor keys, mouse). Deferred so the caret stands in its final place.
    private void KeepCaretVisible()
    {
        // Background priority runs after pending layout and input, so the caret rectangle is
        // measured in its settled place. The tab and focus are checked again at that time because
        // either may have changed.
        Dispatcher.BeginInvoke(() =>
        {
            if (ActiveTab is not { } current || !current.Editor.IsKeyboardFocusWithin) return;
            var rect = current.Editor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            // An empty rectangle means the caret has no layout yet, so there is nothing to scroll
            // to.
            if (rect.IsEmpty) return;
            ScrollIntoView(current, rect.Top, rect.Bottom);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Scrolls by the smallest amount plus a 30-pixel margin. Example: a top at −40 moves the
    /// offset by −70, and a bottom at 620 in a 600-pixel viewport moves it by +50. If the range is
    /// taller than the viewport, the top check wins.
    /// </summary>
    private static void ScrollIntoView(EditorTab tab, double editorTop, double editorBottom)
    {
        var viewport = tab.Desk;
        var dTop = EditorToDeskY(tab, editorTop);
        var dBottom = EditorToDeskY(tab, editorBottom);
        const double margin = 30;
        if (dTop < 0)
            viewport.ScrollToVerticalOffset(viewport.VerticalOffset + dTop - margin);
        else if (dBottom > viewport.ViewportHeight)
            viewport.ScrollToVerticalOffset(viewport.VerticalOffset + (dBottom - viewport.ViewportHeight) + margin);
    }

    private void Apply(DependencyProperty property, object? value)
    {
        Editor.Selection.ApplyPropertyValue(property, value);
        Editor.Focus();
        UpdateToolbar();
        // Remember receives a closure that applies the same property and value to whatever is
        // selected when it is invoked.
        Remember(() => Apply(property, value));
    }

    private void StyleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // UpdateToolbar can change StyleBox itself, and this guard keeps that from restyling the
        // text.
        if (_updatingToolbar) return;
        if (StyleBox.SelectedItem is not ParagraphStyleInfo info) return;
        // Begin/EndChange group the whole loop into one undo unit.
        Editor.BeginChange();
        foreach (var para in SelectedParagraphs())
            DocumentDefaults.ApplyStyle(para, info);
        Editor.EndChange();
        Editor.Focus();
        UpdateToolbar();
    }

    /// <summary>
    /// The comparisons are inclusive, so a collapsed caret still picks the paragraph it sits in.
    /// ToList takes a snapshot, so ApplyStyle cannot disturb the lazy tree walk.
    /// </summary>
    private IEnumerable<Paragraph> SelectedParagraphs()
    {
        var start = Editor.Selection.Start;
        var end = Editor.Selection.End;
        return AllParagraphs(Editor.Document.Blocks)
            .Where(p => p.ContentEnd.CompareTo(start) >= 0
                        && p.ContentStart.CompareTo(end) <= 0)
            .ToList();
    }

    /// <summary>
    /// Walks paragraphs depth-first in document order through lists, tables and sections. Any other
    /// block kind is skipped.
    /// </summary>
    private static IEnumerable<Paragraph> AllParagraphs(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph p:
                    yield return p;
                    break;
                case List list:
                    foreach (var li in list.ListItems)
                        foreach (var p in AllParagraphs(li.Blocks)) yield return p;
                    break;
                case Table table:
                    foreach (var p in table.RowGroups.SelectMany(g => g.Rows)
                                 .SelectMany(r => r.Cells).SelectMany(c => AllParagraphs(c.Blocks)))
                        yield return p;
                    break;
                case Section section:
                    foreach (var p in AllParagraphs(section.Blocks)) yield return p;
                    break;
            }
        }
    }

    private void FontBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The same toolbar guard as StyleBox, so picking up the selection's font does not re-apply
        // it.
        if (_updatingToolbar || FontBox.SelectedItem is not string family) return;
        Apply(TextElement.FontFamilyProperty, new System.Windows.Media.FontFamily(family));
    }

    private void FontBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The typed family name is trimmed and applied as-is on Enter, and blank text is ignored.
        if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(FontBox.Text)) return;
        Apply(TextElement.FontFamilyProperty, new System.Windows.Media.FontFamily(FontBox.Text.Trim()));
        e.Handled = true;
    }

    private void SizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingToolbar) return;
        if (SizeBox.SelectedItem is string s) ApplyFontSize(s);
    }

    private void SizeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ApplyFontSize(SizeBox.Text);
        e.Handled = true;
    }

    private void ApplyFontSize(string text)
    {
        // Dots become commas and the text is parsed with a comma-decimal culture, so "10.5" and
        // "10,5" both give 10.5 pt. Unparsable text is ignored silently.
        if (!double.TryParse(text.Replace('.', ','),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out double pt)) return;
        // Sizes outside 1–1638 pt are ignored. Accepted sizes are converted to pixels before being
        // applied.
        if (pt is < 1 or > 1638) return;
        Apply(TextElement.FontSizeProperty, DocumentDefaults.PtToPx(pt));
    }

    private void GrowFont_Click(object sender, RoutedEventArgs e)
        => EditingCommands.IncreaseFontSize.Execute(null, Editor);

    private void ShrinkFont_Click(object sender, RoutedEventArgs e)
        => EditingCommands.DecreaseFontSize.Execute(null, Editor);

    private void Underline_Click(object sender, RoutedEventArgs e)
        => ToggleDecoration(TextDecorationLocation.Underline);

    private void Strike_Click(object sender, RoutedEventArgs e)
        => ToggleDecoration(TextDecorationLocation.Strikethrough);

    private void ToggleDecoration(TextDecorationLocation location)
    {
        // A mixed selection returns a non-collection value, so current is null and the decoration
        // is added rather than removed.
        var current = Editor.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        var has = current?.Any(d => d.Location == location) == true;
        // A fresh collection is built without the toggled location. Example: underline plus
        // strike, toggling underline, leaves only strike. If the location was absent, it is
        // appended.
        var next = new TextDecorationCollection(
            current?.Where(d => d.Location != location) ?? []);
        if (!has) next.Add(location == TextDecorationLocation.Underline
            ? TextDecorations.Underline[0] : TextDecorations.Strikethrough[0]);
        Apply(Inline.TextDecorationsProperty, next);
    }

    private void Superscript_Click(object sender, RoutedEventArgs e)
        => ToggleScript(BaselineAlignment.Superscript);

    private void Subscript_Click(object sender, RoutedEventArgs e)
        => ToggleScript(BaselineAlignment.Subscript);

    // Toggles sub/superscript and removes it cleanly: applying Baseline
    // alone would leave behind the 0.65 font scaling it introduced.
    private void ToggleScript(BaselineAlignment kind)
    {
        var selection = Editor.Selection;
        var current = selection.GetPropertyValue(Inline.BaselineAlignmentProperty);
        // A mixed baseline is not a BaselineAlignment, so neither flag is set and the script is
        // applied with shrinking.
        var alreadyScript = current is BaselineAlignment b
            && b is BaselineAlignment.Subscript or BaselineAlignment.Superscript;
        var alreadyThis = current is BaselineAlignment a && a == kind;
        // If the selection mixes sizes, the 11 pt default stands in as the base size.
        var baseSize = selection.GetPropertyValue(TextElement.FontSizeProperty) is double d
            ? d : DocumentDefaults.PtToPx(11);

        Editor.BeginChange();
        selection.ApplyPropertyValue(Inline.BaselineAlignmentProperty,
            alreadyThis ? BaselineAlignment.Baseline : kind);
        // Example: 14.67 px shrinks to 9.53 px, and toggling the same script off divides by 0.65
        // back to 14.67. Switching directly between sub- and superscript leaves the size
        // unchanged.
        if (alreadyThis)
            selection.ApplyPropertyValue(TextElement.FontSizeProperty, baseSize / 0.65);
        else if (!alreadyScript)
            selection.ApplyPropertyValue(TextElement.FontSizeProperty, baseSize * 0.65);
        Editor.EndChange();
        Editor.Focus();
        UpdateToolbar();
    }

    private void ClearFormatting_Click(object sender, RoutedEventArgs e)
    {
        var selection = Editor.Selection;
        Editor.BeginChange();
        // Clears every formatting property in one undo unit. Unlike Apply, it does not call
        // Remember.
        selection.ClearAllProperties();
        Editor.EndChange();
        Editor.Focus();
        UpdateToolbar();
    }

    private void FontColor_Click(object sender, RoutedEventArgs e)
        => OpenColorPopup((UIElement)sender, highlight: false);

    private void Highlight_Click(object sender, RoutedEventArgs e)
        => OpenColorPopup((UIElement)sender, highlight: true);

    private void OpenColorPopup(UIElement target, bool highlight)
    {
        // The mode must be set before opening, because the popup's buttons read it later.
        _pickingHighlight = highlight;
        ColorPopupTitle.Text = highlight ? "Vurgu rengi" : "Yazı rengi";
        NoColorButton.Content = highlight ? "Vurgu yok" : "Otomatik (siyah)";
        ColorPopup.PlacementTarget = target;
        ColorPopup.IsOpen = true;
    }

    private void ColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        // Each swatch's DataContext is a colour string parsed by ColorConverter. Freezing makes
        // the brush immutable, so the same instance can fill the toolbar bar and the text.
        var brush = new SolidColorBrush((Color)ColorConverter
            .ConvertFromString((string)((FrameworkElement)sender).DataContext)!);
        brush.Freeze();
        ColorPopup.IsOpen = false;
        if (_pickingHighlight)
        {
            HighlightBar.Fill = brush;
            Apply(TextElement.BackgroundProperty, brush);
        }
        else
        {
            FontColorBar.Fill = brush;
            Apply(TextElement.ForegroundProperty, brush);
        }
    }

    private void NoColor_Click(object sender, RoutedEventArgs e)
    {
        ColorPopup.IsOpen = false;
        if (_pickingHighlight)
            Apply(TextElement.BackgroundProperty, null);          // null = "no highlight"
        else
            Apply(TextElement.ForegroundProperty, System.Windows.Media.Brushes.Black);
    }

    private void InsertBlockAfterCaret(Block block)
    {
        // If the caret is outside any paragraph, the block goes at the end of the document.
        var anchor = Editor.CaretPosition.Paragraph;
        if (anchor is null)
            Editor.Document.Blocks.Add(block);
        else if (anchor is Paragraph { Inlines.Count: 0 } empty && empty.Parent is not ListItem)
        {
            // An empty paragraph outside a list is replaced by the block instead of being left
            // above it.
            empty.SiblingBlocks.InsertBefore(empty, block);
            empty.SiblingBlocks.Remove(empty);
        }
        else
            anchor.SiblingBlocks.InsertAfter(anchor, block);
        // writable area must NOT end with a table: keep a paragraph after it
        if (block.NextBlock is null)
            block.SiblingBlocks.InsertAfter(block, new Paragraph());
    }

    private void InsertTable_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new InsertTableDialog { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        // One TableColumn per dialog column, no cell spacing and an 8 pt bottom margin.
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, DocumentDefaults.PtToPx(8)) };
        for (var c = 0; c < dialog.Columns; c++)
            table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        for (var r = 0; r < dialog.Rows; r++)
        {
            var row = new TableRow();
            for (var c = 0; c < dialog.Columns; c++)
                row.Cells.Add(NewCell());
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);

        // Insertion is wrapped as one undo unit.
        Editor.BeginChange();
        InsertBlockAfterCaret(table);
        Editor.EndChange();
        // The caret goes into the first cell, and the cast expects that cell's first block to be a
        // Paragraph.
        var first = (Paragraph)group.Rows[0].Cells[0].Blocks.FirstBlock!;
        Editor.CaretPosition = first.ContentStart;
        Editor.Focus();
    }
}
