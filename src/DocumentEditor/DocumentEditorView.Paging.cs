/*
 * Shows each open document as a tab whose RichTextBox is drawn as a stack of page-sized views, and
 * keeps the toolbar, counts and page status in step with the editor. Opening a document, changing
 * its layout or switching tabs schedules UpdatePageGuides. UpdatePageGuides walks the laid-out
 * lines to find page-break offsets and turns them into slices. BuildPages then shows each slice on
 * a page Border through a VisualBrush of the editor. Heavy work is deferred through
 * Dispatcher.BeginInvoke and two debounce timers whose intervals grow with the measured cost of
 * the last run, while _loading keeps TextChanged from reacting to a programmatic load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Zenmetix.App.Documents;
using Path = System.IO.Path;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace Zenmetix.App.Modules.DocumentEditor;

public partial class DocumentEditorView : UserControl
{
    /// <summary>
    /// The panel's DataContext is the tab, so the title and panel tooltip bindings read the tab's
    /// Title and ToolTip. The close button and a middle click both raise CloseRequested; the button
    /// is not focusable, so clicking it does not take keyboard focus.
    /// </summary>
    private FrameworkElement TabHeader(EditorTab tab)
    {
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis };
        title.SetBinding(TextBlock.TextProperty, nameof(EditorTab.Title));

        var close = new Button
        {
            Content = "\uE711",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 9,
            Width = 18,
            Height = 18,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Cursor = Cursors.Hand,
            ToolTip = "Kapat (Ctrl+W)",
        };
        close.Click += (_, _) => CloseRequested?.Invoke(this, tab);

        var panel = new StackPanel { Orientation = Orientation.Horizontal, DataContext = tab };
        panel.Children.Add(title);
        panel.Children.Add(close);
        panel.SetBinding(ToolTipProperty, nameof(EditorTab.ToolTip));
        panel.MouseUp += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                CloseRequested?.Invoke(this, tab);
            }
        };
        return panel;
    }

    /// <summary>
    /// _loading stays true while the document is assigned so Editor_TextChanged ignores the load
    /// and the tab is not marked dirty. The page width and padding are set before the document is
    /// attached.
    /// </summary>
    public void LoadInto(EditorTab tab, FlowDocument document)
    {
        _loading = true;
        var editor = tab.Editor;
        ApplyPageLayout(editor, document);
        editor.Document = document;
        // Yüklenen belgeyi geri alma listesinin en altına koy: Ctrl+Z içe
        // aktarılan içeriği silmesin.
        editor.IsUndoEnabled = false;
        editor.IsUndoEnabled = true;
        editor.CaretPosition = document.ContentStart;
        _loading = false;
        tab.Desk.ScrollToTop();

        tab.Notice = DocumentDefaults.GetImportNotes(document);
        if (tab == ActiveTab)
        {
            UpdateNotice();
        }

        if (tab == ActiveTab)
        {
            UpdateCounts();
            UpdateToolbar();
        }

        // Deferred to ContextIdle so the new document has been laid out and character rectangles
        // are valid when page breaks are measured.
        Dispatcher.BeginInvoke(() => UpdatePageGuides(tab), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// The editor is exactly one page wide so lines wrap as they would on paper. The side padding
    /// is the page margin less 5, never negative: a 96 margin gives 91, a 3 margin gives 0.
    /// </summary>
    private static void ApplyPageLayout(RichTextBox editor, FlowDocument document)
    {
        var margins = DocumentDefaults.GetPageMargins(document);
        editor.Width = DocumentDefaults.GetPageSize(document).Width;
        editor.Padding = new Thickness(
            Math.Max(0, margins.Left - 5),
            margins.Top,
            Math.Max(0, margins.Right - 5),
            margins.Bottom);
    }

    /// <summary>
    /// A layout change counts as an edit, so the tab is marked dirty and DocumentChanged is raised
    /// before repagination.
    /// </summary>
    public void RefreshPageLayout(EditorTab tab)
    {
        ApplyPageLayout(tab.Editor, tab.Editor.Document);
        tab.IsDirty = true;
        DocumentChanged?.Invoke(this, tab);
        Dispatcher.BeginInvoke(() => UpdatePageGuides(tab), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// The index is taken before removal so the tab now at that position is selected, or the last
    /// one if the closed tab was last. With three tabs, closing index 2 leaves two and selects
    /// Min(2, 1) = 1.
    /// </summary>
    public void CloseTab(EditorTab tab)
    {
        var index = _tabs.IndexOf(tab);
        _tabs.Remove(tab);
        Tabs.Items.Remove(tab.Item);
        if (_tabs.Count > 0)
        {
            Tabs.SelectedItem = _tabs[Math.Min(index, _tabs.Count - 1)].Item;
        }

        UpdateEmptyState();
    }

    /// <summary>
    /// Tabs stay hidden while a preview is shown. With no documents left, toolbar fields are
    /// cleared under _updatingToolbar.
    /// </summary>
    private void UpdateEmptyState()
    {
        HasDocument = _tabs.Count > 0;
        Tabs.Visibility = HasDocument && !IsPreviewing ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = HasDocument ? Visibility.Collapsed : Visibility.Visible;
        if (!HasDocument)
        {
            NoticeBar.Visibility = Visibility.Collapsed;
            RefreshStart();
        }

        if (!HasDocument)
        {
            ActiveEditor = null;
            FindBar.Visibility = Visibility.Collapsed;
            CountText.Text = "";
            _updatingToolbar = true;
            StyleBox.SelectedItem = null;
            FontBox.Text = "";
            SizeBox.Text = "";
            _updatingToolbar = false;
        }
    }

    public void Activate(EditorTab tab)
    {
        Tabs.SelectedItem = tab.Item;
    }

    /// <summary>
    /// Adding the count keeps the modulo non-negative for a direction of -1: with three tabs at
    /// index 0, (0 - 1 + 3) % 3 = 2 wraps to the last tab.
    /// </summary>
    public void CycleTab(int direction)
    {
        if (_tabs.Count < 2 || ActiveTab is null)
        {
            return;
        }

        var index = (_tabs.IndexOf(ActiveTab) + direction + _tabs.Count) % _tabs.Count;
        Activate(_tabs[index]);
    }

    /// <summary>
    /// Marking the press handled keeps it from going on to select the "+" tab; NewRequested is
    /// raised instead.
    /// </summary>
    private void PlusTab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        NewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void EmptyArea_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DroppedFile(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Image files are left out by lowercase extension, and each remaining path raises FileDropped
    /// on its own.
    /// </summary>
    private void EmptyArea_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            foreach (var path in paths.Where(p => !ImageExtensions.Contains(Path.GetExtension(p).ToLowerInvariant())))
            {
                FileDropped?.Invoke(this, path);
            }
        }

        e.Handled = true;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so selectors inside tab content bubble up here; only
        // the tab control's own changes are handled.
        if (e.OriginalSource != Tabs)
        {
            return;
        }

        // "+" sekmesi seçili kalmasın: son belgeye dön.
        if (Tabs.SelectedItem == PlusTab)
        {
            if (_tabs.Count > 0)
            {
                // Setting SelectedItem fires this handler again, this time with a document tab.
                Tabs.SelectedItem = _tabs[^1].Item;
            }

            return;
        }

        // Only TabItems tagged with an EditorTab reach the activation steps below.
        if (Tabs.SelectedItem is not TabItem { Tag: EditorTab tab })
        {
            return;
        }

        HidePreview();
        ActiveEditor = tab.Editor;
        FindResult.Text = "";
        UpdateToolbar();
        UpdateCounts();
        Dispatcher.BeginInvoke(() => UpdatePageGuides(tab), System.Windows.Threading.DispatcherPriority.ContextIdle);
        FocusEditor();
        UpdateNotice();
        ActiveTabChanged?.Invoke(this, tab);
    }

    // Editör başka şeyi kapatınca (açılır liste, bildirim) ekran boş ve
    // sekmeye geçiş yokmuş gibi kalıyordu; odak sekme görünüyorsa editöre döner.
    public void FocusEditor()
    {
        // Input priority runs the focus after the current input has been processed, and only if
        // the editor can take focus.
        Dispatcher.BeginInvoke(() =>
        {
            if (ActiveEditor is { IsVisible: true, IsEnabled: true })
            {
                ActiveEditor.Focus();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Editor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender != ActiveEditor)
        {
            return;
        }

        // While no drag is under way, an empty selection records the caret as the new selection
        // anchor.
        if (Editor.Selection.IsEmpty && _dragAnchor is null)
        {
            _selectionAnchor = Editor.CaretPosition;
        }

        // _toolbarScheduled allows only one pending Background update, however many selection
        // changes arrive first; the callback clears it before updating.
        if (!_toolbarScheduled)
        {
            _toolbarScheduled = true;
            Dispatcher.BeginInvoke(() =>
            {
                _toolbarScheduled = false;
                UpdateToolbar();
                UpdatePageStatus();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        KeepCaretVisible();
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Editor events are matched to their tab by reference.
        if (_loading || _tabs.FirstOrDefault(t => t.Editor == sender) is not { } tab)
        {
            return;
        }

        tab.IsDirty = true;
        DocumentChanged?.Invoke(this, tab);
        // Stop then Start restarts the countdown, so counting waits until typing pauses for the
        // timer's interval.
        _countTimer.Stop();
        _countTimer.Start();
        SchedulePagination();
        KeepCaretVisible();
    }

    /// <summary>
    /// TextRange.GetPropertyValue returns DependencyProperty.UnsetValue for a mixed selection, so
    /// each pattern match fails and that button is unchecked. Bold counts any weight at or above
    /// SemiBold.
    /// </summary>
    private void UpdateToolbar()
    {
        _updatingToolbar = true;
        try
        {
            var selection = Editor.Selection;
            BoldButton.IsChecked = selection.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight w
                && w.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
            ItalicButton.IsChecked = selection.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle s
                && s == FontStyles.Italic;
            var decorations = selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
            UnderlineButton.IsChecked = decorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
            StrikeButton.IsChecked = decorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
            var script = selection.GetPropertyValue(Inline.BaselineAlignmentProperty);
            SuperscriptButton.IsChecked = script is BaselineAlignment ba && ba == BaselineAlignment.Superscript;
            SubscriptButton.IsChecked = script is BaselineAlignment sa && sa == BaselineAlignment.Subscript;

            var align = selection.GetPropertyValue(Block.TextAlignmentProperty);
            AlignLeftButton.IsChecked = align is TextAlignment.Left;
            AlignCenterButton.IsChecked = align is TextAlignment.Center;
            AlignRightButton.IsChecked = align is TextAlignment.Right;
            AlignJustifyButton.IsChecked = align is TextAlignment.Justify;

            // The caret paragraph counts as listed only when its direct parent is a ListItem.
            var list = (Editor.CaretPosition.Paragraph?.Parent as ListItem)?.List;
            BulletsButton.IsChecked = list is not null && IsBullet(list.MarkerStyle);
            NumberingButton.IsChecked = list is not null && !IsBullet(list.MarkerStyle);

            // Fields the user is typing in are not overwritten.
            if (!FontBox.IsKeyboardFocusWithin)
            {
                FontBox.Text = selection.GetPropertyValue(TextElement.FontFamilyProperty) is FontFamily ff ? ff.Source : "";
            }

            if (!SizeBox.IsKeyboardFocusWithin)
            {
                // Points are rounded to the nearest half: 10.3 pt becomes 20.6, rounds to 21, and
                // shows as 10.5.
                SizeBox.Text = selection.GetPropertyValue(TextElement.FontSizeProperty) is double px
                    ? (Math.Round(DocumentDefaults.PxToPt(px) * 2, MidpointRounding.AwayFromZero) / 2).ToString(CultureInfo.CurrentCulture)
                    : "";
            }

            // A paragraph with no recognised style shows the first style.
            StyleBox.SelectedItem = Editor.CaretPosition.Paragraph is { } paragraph
                ? DocumentDefaults.StyleOf(paragraph) ?? DocumentDefaults.ParagraphStyles[0]
                : null;
        }
        finally
        {
            _updatingToolbar = false;
        }
    }

    /// <summary>
    /// Disc, Circle, Square and Box are bullets; every other marker style, None included, reads as
    /// numbering.
    /// </summary>
    private static bool IsBullet(TextMarkerStyle marker) =>
        marker is TextMarkerStyle.Disc or TextMarkerStyle.Circle or TextMarkerStyle.Square or TextMarkerStyle.Box;

    /// <summary>
    /// Words are counted at each change from whitespace to non-whitespace; characters skip control
    /// characters but include spaces. "ab  c\r\n" gives 2 words and 5 characters.
    /// </summary>
    private void UpdateCounts()
    {
        if (ActiveTab is null)
        {
            return;
        }

        var started = Stopwatch.GetTimestamp();
        var text = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd).Text;
        var words = 0;
        var characters = 0;
        var inWord = false;
        foreach (var c in text)
        {
            if (!char.IsControl(c))
            {
                characters++;
            }

            var whitespace = char.IsWhiteSpace(c);
            if (!whitespace && !inWord)
            {
                words++;
            }

            inWord = !whitespace;
        }

        // Büyük belgede imla denetimi üstteki yayımlamayı çok yavaşlatıyordu.
        var spell = characters < SpellCheckLimit;
        // Spell checking is set only when the wanted state differs from the current one.
        if (SpellCheck.GetIsEnabled(Editor) != spell)
        {
            SpellCheck.SetIsEnabled(Editor, spell);
        }

        _countsText = $"{words} kelime    {characters} karakter";
        UpdatePageStatus();
        RefreshNavigation();

        // Yazarken kataloğun tamamını gezip her karakteri saymak büyük belgeyi
        // ağırlaştırıyordu; ölçtüğü süreye göre seyrekleştir (en çok 5 sn).
        _countTimer.Interval = Backoff(TimeSpan.FromMilliseconds(800), Stopwatch.GetElapsedTime(started), 10, TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// The interval is the measured time times factor, clamped to the range. For counts, 30 ms
    /// gives 300 ms, raised to 800 ms; 200 ms gives 2 s; 700 ms gives 7 s, capped at 5 s.
    /// </summary>
    private static TimeSpan Backoff(TimeSpan minimum, TimeSpan took, int factor, TimeSpan maximum)
    {
        var interval = TimeSpan.FromTicks(took.Ticks * factor);
        return interval < minimum ? minimum : interval > maximum ? maximum : interval;
    }

    private void UpdatePageStatus()
    {
        if (ActiveTab is not { } tab)
        {
            return;
        }

        var page = 1;
        if (LineTop(tab.Editor.CaretPosition) is { } caretTop)
        {
            // The page is one more than the number of break offsets at or above the caret line.
            // The +1 tolerance puts a caret on a page's first line, whose top equals the break, on
            // that page. With breaks 1000 and 2050 and a caret top of 1500, the page is 2. If the
            // caret has no rectangle, page 1 is shown.
            page = 1 + tab.PageBreaks.Count(y => y <= caretTop + 1);
        }

        CountText.Text = $"Sayfa {page} / {tab.PageCount}    {SelectionCountText()}{_countsText}";
    }

    /// <summary>
    /// A frozen Freezable is read-only and can be shared between threads.
    /// </summary>
    private static T CreateFrozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    private static double? LineTop(TextPointer position)
    {
        var rect = position.GetCharacterRect(LogicalDirection.Forward);
        // An empty rectangle, as for a position with no layout, yields null.
        return rect.IsEmpty ? null : rect.Top;
    }

    private void SchedulePagination()
    {
        if (_pageTimer.IsEnabled)
        {
            _pageTimer.Stop();
        }

        _pageTimer.Start();
    }

    /// <summary>
    /// The timer fires once per schedule and repaginates only the active tab; other tabs are
    /// repaginated when they are selected.
    /// </summary>
    private void PageTimer_Tick(object? sender, EventArgs e)
    {
        _pageTimer.Stop();
        if (ActiveTab is { } tab)
        {
            UpdatePageGuides(tab);
        }
    }

    private void UpdatePageGuides(EditorTab tab)
    {
        // Deferred calls can arrive after the tab is closed or before the editor has a width; both
        // are skipped.
        if (!_tabs.Contains(tab))
        {
            return;
        }

        var editor = tab.Editor;
        if (editor.ActualWidth <= 0)
        {
            return;
        }

        var started = Stopwatch.GetTimestamp();
        var margins = DocumentDefaults.GetPageMargins(editor.Document);
        var contentHeight = DocumentDefaults.ContentHeight(editor.Document);
        var breaks = new List<double>();
        double? current = null;
        var position = editor.Document.ContentStart.GetLineStartPosition(0);
        // current holds the top of the current page's first line. A later line starts a new page
        // when it lies more than 1 px lower and its bottom passes current + contentHeight, or
        // StartsNewPage is true. With contentHeight 900 and current 96, a line at 980–1000 passes
        // 996 and becomes a break at 980. The guard stops after 200,000 lines.
        for (var guard = 0; position is not null && guard < 200_000; guard++)
        {
            var rect = position.GetCharacterRect(LogicalDirection.Forward);
            if (!rect.IsEmpty)
            {
                var top = rect.Top;
                if (current is null)
                {
                    current = top;
                }
                else if (top > current + 1 && (rect.Bottom > current + contentHeight || StartsNewPage(position)))
                {
                    // Sayfayı taşıran satır, bir sonraki sayfanın üst sınırı olur.
                    breaks.Add(top);
                    current = top;
                }
            }

            var next = position.GetLineStartPosition(1, out var skipped);
            // Moving zero lines means the last line was reached.
            if (skipped == 0 || next is null)
            {
                break;
            }

            position = next;
        }

        tab.PageBreaks = breaks;
        // Pagination backs off from 300 ms at five times its own cost, to at most 3 s.
        _pageTimer.Interval = Backoff(TimeSpan.FromMilliseconds(300), Stopwatch.GetElapsedTime(started), 5, TimeSpan.FromSeconds(3));

        // The first slice starts at the top margin, where the editor's padding places the first
        // line, and each break starts one more slice.
        var sliceStarts = new List<double> { margins.Top };
        sliceStarts.AddRange(breaks);
        var slices = new List<(double Start, double Height)>();
        for (var i = 0; i < sliceStarts.Count; i++)
        {
            // Each slice runs to the next start, at least 1 and at most contentHeight; the last
            // gets the full contentHeight. Starts 96 and 980 with contentHeight 900 give heights
            // 884 and 900.
            var end = i + 1 < sliceStarts.Count ? sliceStarts[i + 1] : sliceStarts[i] + contentHeight;
            // İçerik sayfadan 2-3 px taşıyorsa bir sonraki parçanın tepesinde
            // sadece üst üste binmiş piksel satırları kalıyordu.
            slices.Add((sliceStarts[i], Math.Min(contentHeight, Math.Max(1, end - sliceStarts[i]))));
        }

        tab.Slices = slices;
        BuildPages(tab);
        if (tab == ActiveTab)
        {
            UpdatePageStatus();
            KeepCaretVisible();
        }
    }

    /// <summary>
    /// Existing page Borders are reused, and only the surplus is removed or the shortfall added.
    /// Each page is expected to be a Border holding a Grid whose children are the slice Rectangle,
    /// the footer and the header, in that order.
    /// </summary>
    private void BuildPages(EditorTab tab)
    {
        var size = DocumentDefaults.GetPageSize(tab.Editor.Document);
        var margins = DocumentDefaults.GetPageMargins(tab.Editor.Document);
        var pages = tab.Pages;
        while (pages.Children.Count > tab.Slices.Count)
        {
            pages.Children.RemoveAt(pages.Children.Count - 1);
        }

        while (pages.Children.Count < tab.Slices.Count)
        {
            pages.Children.Add(CreatePage(tab.Editor));
        }

        for (var i = 0; i < tab.Slices.Count; i++)
        {
            var (start, height) = tab.Slices[i];
            var page = (Border)pages.Children[i];
            page.Width = size.Width;
            page.Height = size.Height;
            page.Margin = new Thickness(12, 0, 12, PageGap);
            var grid = (Grid)page.Child;
            var slice = (Rectangle)grid.Children[0];
            slice.Margin = new Thickness(0, margins.Top, 0, 0);
            slice.Width = size.Width;
            slice.Height = height;
            ((VisualBrush)slice.Fill).Viewbox = new Rect(0, start, size.Width, height);
            var footer = (TextBlock)grid.Children[1];
            footer.Text = DocumentDefaults.FooterLine(tab.Editor.Document, i + 1, tab.Slices.Count);
            // Header and footer sit at half their margin less 8, at least 4: a 96 margin gives 40.
            footer.Margin = new Thickness(0, 0, 0, Math.Max(4, margins.Bottom / 2 - 8));
            var header = (TextBlock)grid.Children[2];
            header.Text = DocumentDefaults.GetHeaderText(tab.Editor.Document);
            header.Margin = new Thickness(0, Math.Max(4, margins.Top / 2 - 8), 0, 0);
        }

        UpdateColumns(tab);
        // Loaded priority lets the new pages be laid out before their positions are measured.
        tab.Pages.Dispatcher.BeginInvoke(() => UpdateVisiblePages(tab),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // Yan yana sayfa sayısı: görünür genişliğe sığan sayfa kadar.
    private void UpdateColumns(EditorTab tab)
    {
        var needed = DocumentDefaults.GetPageSize(tab.Editor.Document).Width + PageGap;
        var viewportWidth = tab.Desk.ViewportWidth > 0 ? tab.Desk.ViewportWidth : tab.Desk.ActualWidth;
        // The viewport width is divided by _zoom and the panel margins are removed before counting
        // whole pages. Columns are clamped between 1 and the slice count. With needed 830 and 1800
        // usable, that gives 2 columns and a width of 1660.
        var columns = viewportWidth > 0
            ? Math.Clamp((int)Math.Floor((viewportWidth / _zoom - tab.Pages.Margin.Left - tab.Pages.Margin.Right) / needed), 1, Math.Max(1, tab.Slices.Count))
            : 1;
        var width = columns * needed;
        // Changes of half a pixel or less are ignored, which avoids a relayout and another
        // visibility pass.
        if (Math.Abs(tab.Pages.Width - width) <= 0.5 && !double.IsNaN(tab.Pages.Width))
        {
            return;
        }

        tab.Pages.Width = width;
        tab.Pages.Dispatcher.BeginInvoke(() => UpdateVisiblePages(tab), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // Görünmeyen sayfaların fırçası editörden çözülür; görünür sayfalarınki
    // yeniden editöre bağlanır.
    private static void UpdateVisiblePages(EditorTab tab)
    {
        var clip = tab.Desk;
        if (clip.ViewportHeight <= 0 || !tab.Pages.IsLoaded)
        {
            return;
        }

        // The region spans one viewport above and one below the visible area, so nearby pages are
        // already drawn when scrolled in.
        var region = new Rect(0, -clip.ViewportHeight, Math.Max(1, clip.ViewportWidth), clip.ViewportHeight * 3);
        foreach (Border border in tab.Pages.Children)
        {
            if (((Grid)border.Child).Children[0] is not Rectangle { Fill: VisualBrush brush })
            {
                continue;
            }

            bool visible;
            try
            {
                // TransformToAncestor throws InvalidOperationException when the page is not under
                // the scroll viewer; such a page is treated as visible.
                visible = border.TransformToAncestor(clip).TransformBounds(new Rect(border.RenderSize)).IntersectsWith(region);
            }
            catch (InvalidOperationException)
            {
                visible = true;
            }

            var wanted = visible ? tab.Editor : (System.Windows.Media.Visual?)null;
            // The brush is reassigned only when its target changes.
            if (!ReferenceEquals(brush.Visual, wanted))
            {
                brush.Visual = wanted;
            }
        }
    }
}
