/*
 * Builds a tabbed file editor in code, with a toolbar, a find/replace bar that starts collapsed, a
 * status bar, and a TabControl. Each file tab in the TabControl hosts one AvalonEdit editor, and a
 * trailing "+" item asks for a new tab. The host adds tabs through AddTab and removes them through
 * RemoveTab, and must assign the New/Open/Save/SaveAs delegates; the view reports back through
 * NewRequested, FileDropped, CloseRequested and Changed. All tabs share the font size and word
 * wrap, and the status bar and match highlights are refreshed for whichever tab is selected. A
 * DispatcherTimer delays re-highlighting after typing in the find box or editing the document.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using Zenmetix.App.Modules.Spreadsheet;
using UserControl = System.Windows.Controls.UserControl;

namespace Zenmetix.App.Modules.TextEditor;

/// <summary>
/// File editor: file tabs; in-file find, replace and match highlights;
/// line navigation; word wrap, zoom and a status bar with encoding,
/// line ending and highlighting language.
/// </summary>
public sealed class TextEditorView : UserControl
{
    /// <summary>
    /// Used for the N0 thousands grouping in status and count texts, so 12345 is shown as "12.345".
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Shared static brushes are frozen, which makes them unmodifiable and usable from any thread,
    /// because every view instance reuses them.
    /// </summary>
    private static readonly Brush Muted = Frozen(Color.FromRgb(102, 102, 102));
    private static readonly Brush BarBackground = Frozen(Color.FromRgb(247, 247, 247));
    private static readonly Brush Line = Frozen(Color.FromRgb(221, 221, 221));
    private static readonly Brush AccentBorder = Frozen(Color.FromRgb(0, 103, 192));
    private static readonly Brush AccentFill = Frozen(Color.FromRgb(220, 235, 248));

    /// <summary>
    /// Creates a solid brush and freezes it before returning it, so the static brush fields above
    /// can be shared safely.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// File tabs in the same order as their TabItems; CycleTab and RemoveTab compute neighbours
    /// from this list, and the "+" item is never in it.
    /// </summary>
    private readonly List<TextEditorTab> _tabs = new();
    private readonly TabControl _tabControl;
    /// <summary>
    /// Kept as the last TabControl item, because AddTab inserts every new file tab in front of it.
    /// </summary>
    private readonly TabItem _plusTab;

    private readonly Border _findBar;
    private readonly TextBox _findBox;
    private readonly TextBox _replaceBox;
    private readonly StackPanel _replaceRow;
    private readonly ToggleButton _matchCase;
    private readonly ToggleButton _wholeWord;
    private readonly ToggleButton _regex;
    private readonly TextBlock _matchCount;
    /// <summary>
    /// Used as a one-shot debounce: each trigger stops and restarts it, and its Tick handler stops
    /// it before recomputing matches.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;

    private readonly TextBlock _position;
    private readonly TextBlock _selection;
    private readonly TextBlock _encoding;
    private readonly TextBlock _newLine;
    private readonly ComboBox _language;
    private readonly TextBlock _zoomText;
    private readonly ToggleButton _wrapButton;
    /// <summary>
    /// 14 is the baseline size, so the zoom text is shown as a percentage of 14.
    /// </summary>
    private double _fontSize = 14;
    /// <summary>
    /// Set while UpdateStatus writes the combo selection, so the combo's SelectionChanged handler
    /// does not write the same language back into the tab.
    /// </summary>
    private bool _updatingLanguage;

    public TextEditorView()
    {
        // Created before BuildToolbar runs because the toolbar adds this button; likewise the find
        // fields and status texts are assigned before their builders use them.
        _wrapButton = Toggle("\uE751", "Sözcük kaydır", icon: true);
        _wrapButton.Click += WrapButton_Click;
        var toolbar = BuildToolbar();

        _findBox = new TextBox { Width = 260, Padding = new Thickness(3, 2, 3, 2), VerticalContentAlignment = VerticalAlignment.Center };
        _replaceBox = new TextBox { Width = 260, Padding = new Thickness(3, 2, 3, 2), VerticalContentAlignment = VerticalAlignment.Center };
        _replaceRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        _matchCase = Toggle("Aa", "Büyük/küçük harf duyarlı");
        _wholeWord = Toggle("ab", "Tam sözcük");
        _regex = Toggle(".*", "Düzenli ifade");
        _matchCount = new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        // 180 ms is the typing delay for the find box; AddTab's edit handler reuses this timer
        // with 500 or 1500 ms, and the find box handler resets it to 180 ms.
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _searchTimer.Tick += SearchTimer_Tick;
        _findBar = BuildFindBar();

        _position = StatusText();
        _selection = StatusText();
        _encoding = StatusText();
        _newLine = StatusText();
        _zoomText = StatusText();
        _language = new ComboBox { MinWidth = 120, Margin = new Thickness(0, 1, 0, 1), Focusable = false };
        var statusBar = BuildStatusBar();

        // The click is swallowed in PlusTab_MouseDown, so clicking "+" raises NewRequested without
        // selecting this item.
        _plusTab = new TabItem { Header = "+", ToolTip = "Yeni sekme (Ctrl+N)", Padding = new Thickness(10, 2, 10, 2) };
        _plusTab.PreviewMouseLeftButtonDown += PlusTab_MouseDown;
        _tabControl = new TabControl { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0) };
        _tabControl.Items.Add(_plusTab);
        _tabControl.SelectionChanged += Tabs_SelectionChanged;
        // The tab control's own Ctrl+Tab takes the key before the window's shortcut and stops at
        // the "+" tab; CycleTab goes round the file tabs only.
        _tabControl.PreviewKeyDown += (_, e) =>
        {
            // Only Ctrl+Tab is taken over; other keys reach the tab control unchanged, and Shift
            // reverses the direction.
            if (e.Key != Key.Tab || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            CycleTab(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
            e.Handled = true;
        };

        // Files dropped anywhere on the editor open as tabs; the text box would take them as text.
        AllowDrop = true;
        // Offers Copy only for file-list data; any other drag payload passes through to the editor
        // untouched.
        PreviewDragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            e.Effects = System.Windows.DragDropEffects.Copy;
            e.Handled = true;
        };
        PreviewDrop += (sender, e) =>
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            Editor_Drop(sender, e);
            e.Handled = true;
        };

        // DockPanel gives its last child the remaining space, so the docked bars are added first
        // and the tab control is added last so it fills the rest.
        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_findBar, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(toolbar);
        root.Children.Add(_findBar);
        root.Children.Add(statusBar);
        root.Children.Add(_tabControl);
        Content = root;
    }

    public event EventHandler? NewRequested;
    public event EventHandler<string>? FileDropped;
    public event EventHandler<TextEditorTab>? CloseRequested;
    public event EventHandler? Changed;

    /// <summary>
    /// Invoked directly by the toolbar lambdas, so the host must assign each delegate before the
    /// matching button is clicked.
    /// </summary>
    public Action New { get; set; } = null!;
    public Action Open { get; set; } = null!;
    public Action Save { get; set; } = null!;
    public Action SaveAs { get; set; } = null!;

    public IReadOnlyList<TextEditorTab> OpenTabs => _tabs;

    /// <summary>
    /// Null when nothing is selected or the "+" item is selected, since that item's Tag is empty.
    /// </summary>
    public TextEditorTab? ActiveTab =>
        (_tabControl.SelectedItem as TabItem)?.Tag as TextEditorTab;

    /// <summary>The shared font size of all editors (Ctrl+wheel).</summary>
    public double EditorFontSize
    {
        get => _fontSize;
        set
        {
            // Clamped to 8–40 points and applied to every tab; for example, 21 shows "%150" and 8
            // shows "%57" (8 / 14 × 100 = 57.14, rounded).
            _fontSize = Math.Clamp(value, 8, 40);
            foreach (var tab in _tabs) tab.Editor.FontSize = _fontSize;
            _zoomText.Text = "%" + Math.Round(_fontSize / 14 * 100);
        }
    }

    /// <summary>
    /// Read from the toolbar toggle, which SetWordWrap also updates.
    /// </summary>
    public bool WordWrap => _wrapButton.IsChecked == true;

    public void AddTab(TextEditorTab tab, bool select = true)
    {
        // A new tab takes the current shared zoom and wrap, so it matches the tabs that already
        // exist.
        tab.Editor.FontSize = _fontSize;
        tab.Editor.WordWrap = WordWrap;
        // Caret and selection events come from every tab, but only the selected tab is allowed to
        // rewrite the status bar.
        tab.Editor.TextArea.Caret.PositionChanged += (_, _) => { if (tab == ActiveTab) UpdateStatus(); };
        tab.Editor.TextArea.SelectionChanged += (_, _) => { if (tab == ActiveTab) UpdateStatus(); };
        tab.Editor.TextChanged += (_, _) =>
        {
            Changed?.Invoke(this, EventArgs.Empty);
            // Refresh the highlights shortly after edits; longer delay for large documents.
            if (tab == ActiveTab && _findBar.Visibility == Visibility.Visible
                                 && _findBox.Text.Length > 0)
            {
                _searchTimer.Stop();
                // The delay depends on document size: more than 1,000,000 characters waits 1500
                // ms, anything smaller waits 500 ms, because each refresh rescans the whole text.
                _searchTimer.Interval = TimeSpan.FromMilliseconds(
                    tab.Editor.Document.TextLength > 1_000_000 ? 1500 : 500);
                _searchTimer.Start();
            }
        };
        // Ctrl+wheel zooms; plain wheel scrolls as usual.
        tab.Editor.PreviewMouseWheel += (_, e) =>
        {
            // Requires exactly Control, so Ctrl+Shift+wheel and a plain wheel both scroll
            // normally.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            // Moves one point per wheel event whatever the size of Delta; the EditorFontSize
            // setter does the clamping.
            EditorFontSize += e.Delta > 0 ? 1 : -1;
            e.Handled = true;
        };
        // A language change refreshes the status bar only for the selected tab, while title or
        // dirty-state changes raise Changed for any tab.
        tab.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TextEditorTab.Language) && tab == ActiveTab)
                UpdateStatus();
            if (e.PropertyName is nameof(TextEditorTab.Title) or nameof(TextEditorTab.IsDirty))
                Changed?.Invoke(this, EventArgs.Empty);
        };

        // Tag lets ActiveTab map the selected item back to its tab, and tab.Item is the reverse
        // link used by Activate and RemoveTab.
        var item = new TabItem { Header = TabHeader(tab), Content = tab.Editor, Tag = tab };
        tab.Item = item;
        _tabs.Add(tab);
        // Inserting at the index of "+" keeps that item last; for example, with items A, B, + a
        // new tab lands at index 2.
        _tabControl.Items.Insert(_tabControl.Items.IndexOf(_plusTab), item);
        if (select) Activate(tab);
    }

    public void RemoveTab(TextEditorTab tab)
    {
        // The index is taken before removal so the tab that moves into that slot is activated:
        // removing C from A, B, C gives Min(2, 1) = 1, which is B. The tab is expected to be one
        // added by AddTab.
        var index = _tabs.IndexOf(tab);
        _tabs.Remove(tab);
        _tabControl.Items.Remove(tab.Item);
        // With no file tabs left, the view raises NewRequested so the host can supply one.
        if (_tabs.Count > 0) Activate(_tabs[Math.Min(index, _tabs.Count - 1)]);
        else NewRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Activate(TextEditorTab tab)
    {
        // Setting SelectedItem raises Tabs_SelectionChanged, which refreshes the status bar and
        // the matches.
        _tabControl.SelectedItem = tab.Item;
        FocusEditor();
    }

    /// <summary>Moves to the next (+1) or previous (-1) tab, cycling.</summary>
    public void CycleTab(int direction)
    {
        // Does nothing with fewer than two file tabs or when no file tab is selected.
        if (_tabs.Count < 2 || ActiveTab is not { } current) return;
        var index = _tabs.IndexOf(current);
        // Adding Count before the modulo keeps a backward step non-negative: index 0, direction
        // -1, 3 tabs gives (0 - 1 + 3) % 3 = 2.
        Activate(_tabs[(index + direction + _tabs.Count) % _tabs.Count]);
    }

    /// <summary>
    /// Queued at Input priority, so the focus call runs after the current handler returns rather
    /// than during the selection change.
    /// </summary>
    public void FocusEditor() =>
        Dispatcher.BeginInvoke(() => ActiveTab?.Editor.TextArea.Focus(), System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// Builds a header with a title and a close button; both the close button and a middle-click
    /// only raise CloseRequested, and the host decides whether to remove the tab.
    /// </summary>
    private FrameworkElement TabHeader(TextEditorTab tab)
    {
        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 220,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The binding path is resolved against the header's DataContext, which is set to the tab
        // below, so renames appear automatically.
        title.SetBinding(TextBlock.TextProperty, nameof(TextEditorTab.Title));

        // Not focusable, so clicking it leaves keyboard focus in the editor; the toolbar and
        // find-bar buttons are built the same way.
        var close = new Button
        {
            Content = "\uE711",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 9,
            Width = 18, Height = 18,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Cursor = Cursors.Hand,
            ToolTip = "Kapat (Ctrl+W)",
        };
        close.Click += (_, _) => CloseRequested?.Invoke(this, tab);

        var header = new StackPanel { Orientation = Orientation.Horizontal, DataContext = tab };
        header.Children.Add(title);
        header.Children.Add(close);
        // The tooltip falls back to Name when the tab has no Path, and the handler below refreshes
        // it whenever Path changes.
        header.ToolTip = tab.Path ?? tab.Name;
        tab.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TextEditorTab.Path))
                header.ToolTip = tab.Path ?? tab.Name;
        };
        // Middle-click closes the tab.
        header.MouseUp += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Middle)
                CloseRequested?.Invoke(this, tab);
        };
        return header;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only react to the TabControl's own selection; child controls
        // bubble their events up here as well.
        if (e.OriginalSource != _tabControl) return;
        // If "+" becomes selected by any route other than the swallowed mouse click, selection is
        // sent back to the last file tab; with no file tabs, "+" stays selected.
        if (_tabControl.SelectedItem == _plusTab)
        {
            if (_tabs.Count > 0) _tabControl.SelectedItem = _tabs[^1].Item;
            return;
        }
        UpdateStatus();
        // Match lists are kept per tab, so the newly selected tab's highlights are recomputed
        // while the find bar is open.
        if (_findBar.Visibility == Visibility.Visible) UpdateMatches();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void WrapButton_Click(object sender, RoutedEventArgs e)
    {
        SetWordWrap(_wrapButton.IsChecked == true);
    }

    private void PlusTab_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled in the preview phase so the TabControl never selects "+" on this click.
        e.Handled = true;
        NewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Editor_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // File.Exists filters out directories and missing paths, and each remaining path raises
        // FileDropped separately.
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
        {
            foreach (var file in files.Where(File.Exists))
                FileDropped?.Invoke(this, file);
        }
    }

    /// <summary>
    /// Stopping first makes each debounce fire only once.
    /// </summary>
    private void SearchTimer_Tick(object? sender, EventArgs e)
    {
        _searchTimer.Stop();
        UpdateMatches();
    }

    // ---- toolbar & status bar ----------------------------------------

    private FrameworkElement BuildToolbar()
    {
        var bar = new WrapPanel { Margin = new Thickness(6, 4, 6, 4) };
        // The lambdas read the delegate properties at click time, so the host can assign them
        // after construction.
        bar.Children.Add(Glyph("\uE8A5", "Yeni (Ctrl+N)", () => New()));
        bar.Children.Add(Glyph("\uE8E5", "Aç (Ctrl+O)", () => Open()));
        bar.Children.Add(Glyph("\uE74E", "Kaydet (Ctrl+S)", () => Save()));
        bar.Children.Add(Glyph("\uE792", "Farklı kaydet (Ctrl+Shift+S)", () => SaveAs()));
        bar.Children.Add(Separator());
        bar.Children.Add(Glyph("\uE7A7", "Geri al (Ctrl+Z)",
            () => ActiveTab?.Editor.Undo()));
        bar.Children.Add(Glyph("\uE7A6", "Yinele (Ctrl+Y)",
            () => ActiveTab?.Editor.Redo()));
        bar.Children.Add(Separator());
        bar.Children.Add(Glyph("\uE721", "Bul (Ctrl+F)", () => ShowFind(false)));
        bar.Children.Add(Glyph("\uE8AC", "Değiştir (Ctrl+H)", () => ShowFind(true)));
        bar.Children.Add(Glyph("\uE7C1", "Satıra git (Ctrl+G)", GoToLine));
        bar.Children.Add(Separator());
        bar.Children.Add(_wrapButton);
        bar.Children.Add(Glyph("\uE71F", "Uzaklaştır (Ctrl+fare tekerleği)",
            () => EditorFontSize -= 1));
        bar.Children.Add(Glyph("\uE8A3", "Yakınlaştır (Ctrl+fare tekerleği)",
            () => EditorFontSize += 1));

        return new Border
        {
            Background = BarBackground,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = bar,
        };
    }

    private FrameworkElement BuildStatusBar()
    {
        // Choosing a language writes it to the selected tab, except while UpdateStatus is syncing
        // the combo.
        _language.ItemsSource = TextFiles.Languages;
        _language.ToolTip = "Renklendirme dili";
        _language.SelectionChanged += (_, _) =>
        {
            if (_updatingLanguage || ActiveTab is not { } tab) return;
            if (_language.SelectedItem is string language) tab.Language = language;
        };

        // LastChildFill is off so nothing stretches; position and selection dock left, and the
        // right-docked items read encoding, line ending, zoom, language from left to right,
        // because the first right-docked item sits rightmost.
        var panel = new DockPanel { LastChildFill = false, Margin = new Thickness(8, 2, 8, 2) };
        panel.Children.Add(_position);
        panel.Children.Add(_selection);
        void Right(UIElement element)
        {
            DockPanel.SetDock(element, Dock.Right);
            panel.Children.Add(element);
        }
        Right(_language);
        Right(_zoomText);
        Right(_newLine);
        Right(_encoding);
        // Matches the initial 14-point size; later values come from the EditorFontSize setter.
        _zoomText.Text = "%100";

        return new Border
        {
            Background = BarBackground,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = panel,
        };
    }

    private static TextBlock StatusText() => new()
    {
        Foreground = Muted,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 18, 0),
    };

    private void UpdateStatus()
    {
        if (ActiveTab is not { } tab) return;
        var caret = tab.Editor.TextArea.Caret;
        // The line number uses Turkish grouping and the column is shown plain.
        _position.Text = $"Satır {caret.Line.ToString("N0", Turkish)}, Sütun {caret.Column}";
        var selected = tab.Editor.SelectionLength;
        // Shows the selected character count when there is a selection, otherwise the document's
        // total line count.
        _selection.Text = selected > 0
            ? $"Seçili: {selected.ToString("N0", Turkish)} karakter"
            : $"{tab.Editor.Document.LineCount.ToString("N0", Turkish)} satır";
        _encoding.Text = TextFiles.EncodingName(tab.Encoding);
        _newLine.Text = TextFiles.NewLineName(tab.Editor.Document);
        // The guard flag surrounds the combo update so its SelectionChanged handler does not treat
        // this as a user choice.
        _updatingLanguage = true;
        _language.SelectedItem = tab.Language;
        _updatingLanguage = false;
    }

    /// <summary>
    /// Also sets the toggle, so callers other than the button keep the button state and the editors
    /// in agreement.
    /// </summary>
    public void SetWordWrap(bool on)
    {
        // Setting IsChecked in code does not raise Click, so WrapButton_Click does not run again.
        _wrapButton.IsChecked = on;
        foreach (var tab in _tabs) tab.Editor.WordWrap = on;
    }

    /// <summary>
    /// Icon-font toolbar button that runs the given action on click.
    /// </summary>
    private Button Glyph(string glyph, string tip, Action action)
    {
        var button = new Button
        {
            Content = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 15,
            Width = 32, Height = 30,
            Margin = new Thickness(1, 0, 1, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Cursor = Cursors.Hand,
            ToolTip = tip,
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// With icon set, uses the icon font at 15 pt; otherwise uses Consolas at 13 pt for short text
    /// like "Aa".
    /// </summary>
    private static ToggleButton Toggle(string content, string tip, bool icon = false)
    {
        var toggle = new ToggleButton
        {
            Content = content,
            ToolTip = tip,
            MinWidth = icon ? 32 : 30,
            Height = icon ? 30 : 26,
            Margin = new Thickness(1, 0, 1, 0),
            Padding = new Thickness(4, 0, 4, 0),
            Focusable = false,
            Cursor = Cursors.Hand,
            FontFamily = icon ? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") : new FontFamily("Consolas"),
            FontSize = icon ? 15 : 13,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
        };
        // Light accent while toggled on.
        toggle.Checked += (_, _) =>
        {
            // The accent colours show the toggle's checked state, because these buttons have a
            // transparent background when off.
            toggle.BorderBrush = AccentBorder;
            toggle.Background = AccentFill;
        };
        toggle.Unchecked += (_, _) =>
        {
            toggle.BorderBrush = Brushes.Transparent;
            toggle.Background = Brushes.Transparent;
        };
        return toggle;
    }

    private static Border Separator() => new()
    {
        Width = 1, Height = 20,
        Background = Line,
        Margin = new Thickness(6, 0, 6, 0),
    };

    // ---- find & replace -----------------------------------------------

    private Button BarButton(string text, string tip, Action action, bool glyph = false)
    {
        // Glyph buttons use the icon font; text buttons inherit the view's own font family.
        var button = new Button
        {
            Content = text,
            ToolTip = tip,
            Margin = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(8, 2, 8, 2),
            Focusable = false,
            Cursor = Cursors.Hand,
            MinWidth = glyph ? 30 : 0,
            FontFamily = glyph ? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") : FontFamily,
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Two rows (find, and replace, which ShowFind can hide) stacked in one grid cell, with the
    /// close button laid over the top-right of the same cell; the whole bar starts collapsed.
    /// </summary>
    private Border BuildFindBar()
    {
        var findLine = new StackPanel { Orientation = Orientation.Horizontal };
        findLine.Children.Add(new TextBlock
        {
            Text = "Bul:", Width = 64,
            VerticalAlignment = VerticalAlignment.Center,
        });
        findLine.Children.Add(_findBox);
        findLine.Children.Add(BarButton("\uE70E", "Önceki (Shift+Enter, Shift+F3)",
            () => FindNext(backward: true), glyph: true));
        findLine.Children.Add(BarButton("\uE70D", "Sonraki (Enter, F3)",
            () => FindNext(backward: false), glyph: true));
        findLine.Children.Add(new Border { Width = 8 });
        findLine.Children.Add(_matchCase);
        findLine.Children.Add(_wholeWord);
        findLine.Children.Add(_regex);
        findLine.Children.Add(_matchCount);

        _replaceRow.Children.Add(new TextBlock
        {
            Text = "Değiştir:", Width = 64,
            VerticalAlignment = VerticalAlignment.Center,
        });
        _replaceRow.Children.Add(_replaceBox);
        _replaceRow.Children.Add(BarButton("Değiştir", "Bulunanı değiştirir ve sonrakine geçer", ReplaceCurrent));
        _replaceRow.Children.Add(BarButton("Tümünü değiştir", "Belgedeki bütün eşleşmeleri değiştirir (tek adımda geri alınır)", ReplaceAll));

        var close = BarButton("\uE711", "Kapat (Esc)", HideFind, glyph: true);
        close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        close.VerticalAlignment = VerticalAlignment.Top;

        var grid = new Grid { Margin = new Thickness(10, 6, 8, 6) };
        grid.Children.Add(new StackPanel { Children = { findLine, _replaceRow } });
        grid.Children.Add(close);

        // Option toggles recompute matches immediately, without the timer.
        foreach (var toggle in new[] { _matchCase, _wholeWord, _regex })
            toggle.Click += (_, _) => UpdateMatches();
        // Each keystroke restarts the 180 ms delay, replacing any longer delay left over from a
        // document edit.
        _findBox.TextChanged += (_, _) =>
        {
            _searchTimer.Stop();
            _searchTimer.Interval = TimeSpan.FromMilliseconds(180);
            _searchTimer.Start();
        };
        // Enter, Shift+Enter and Esc are handled before the text box sees them.
        _findBox.PreviewKeyDown += FindKeys;
        _replaceBox.PreviewKeyDown += FindKeys;

        return new Border
        {
            Background = BarBackground,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
            Visibility = Visibility.Collapsed,
        };
    }

    private void FindKeys(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // This guarded case must come before the plain Enter case: Enter in the replace box
            // replaces, while in the find box Shift+Enter searches backward.
            case Key.Enter when sender == _replaceBox:
                ReplaceCurrent();
                break;
            case Key.Enter:
                FindNext(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                break;
            case Key.Escape:
                HideFind();
                break;
            // Other keys return without setting Handled, so typing reaches the text box.
            default:
                return;
        }
        e.Handled = true;
    }

    public void ShowFind(bool replace)
    {
        // The replace row is shown only for replace mode; the find row is always visible when the
        // bar is open.
        _findBar.Visibility = Visibility.Visible;
        _replaceRow.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        if (ActiveTab is { } tab)
        {
            var selection = tab.Editor.SelectionLength;
            // Seeds the find box from a single-line selection of 1–199 characters; in regex mode
            // the text is escaped so that selecting "a.b" searches for "a\.b".
            if (selection > 0 && selection < 200 && !tab.Editor.SelectedText.Contains('\n'))
                _findBox.Text = _regex.IsChecked == true
                    ? Regex.Escape(tab.Editor.SelectedText)
                    : tab.Editor.SelectedText;
        }
        // Selecting the whole query lets the user type over it right away.
        _findBox.Focus();
        _findBox.SelectAll();
        // Highlights immediately; if the seeded text differed, the find box's TextChanged also
        // starts one more delayed refresh.
        UpdateMatches();
    }

    public void HideFind()
    {
        _findBar.Visibility = Visibility.Collapsed;
        // Clears every tab, not just the selected one, since each tab holds its own match list.
        foreach (var tab in _tabs)
        {
            tab.Matches.Matches = Array.Empty<(int, int)>();
            tab.Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
        }
        FocusEditor();
    }

    /// <summary>
    /// Rebuilt on every access from the current box text and toggle states.
    /// </summary>
    private SearchQuery Query => new(_findBox.Text,
        _matchCase.IsChecked == true, _wholeWord.IsChecked == true, _regex.IsChecked == true);

    private void UpdateMatches()
    {
        if (ActiveTab is not { } tab) return;
        var matches = new List<(int, int)>();
        var regex = Query.ToRegex();
        // An empty query yields no regex and no error; a non-empty query that yields no regex is
        // reported as invalid.
        var invalid = regex is null && _findBox.Text.Length > 0;
        if (regex is not null)
        {
            try
            {
                // Scans the whole document text, stopping at 20,000 matches.
                foreach (Match match in regex.Matches(tab.Editor.Document.Text))
                {
                    matches.Add((match.Index, match.Length));
                    if (matches.Count >= 20_000) break; // keep huge logs snappy
                }
            }
            catch (RegexMatchTimeoutException)
            {
                invalid = true;
            }
        }
        // Stores the (start, length) pairs on the tab, then invalidates the selection layer so the
        // text view redraws with the new list.
        tab.Matches.Matches = matches;
        tab.Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);

        // A pink background marks an invalid query; a valid or empty one shows white.
        _findBox.Background = invalid
            ? new SolidColorBrush(Color.FromRgb(0xFD, 0xE7, 0xE9))
            : Brushes.White;
        // Priority is invalid, then empty (no text), then none found, then the count, with "+"
        // marking the cap; for example, 20,000 matches shows "20.000+ eşleşme".
        _matchCount.Text = invalid ? "Geçersiz ifade"
            : _findBox.Text.Length == 0 ? ""
            : matches.Count == 0 ? "Bulunamadı"
            : matches.Count.ToString("N0", Turkish) + (matches.Count >= 20_000 ? "+" : "") + " eşleşme";
    }

    /// <summary>Moves to the next/previous match from the caret, wrapping around.</summary>
    public void FindNext(bool backward)
    {
        if (ActiveTab is not { } tab) return;
        // When the bar is hidden, the first call only opens it and highlights the matches; it does
        // not move the selection.
        if (_findBar.Visibility != Visibility.Visible)
        {
            ShowFind(false);
            return;
        }
        // A null regex, from an empty or invalid query, means nothing to search for.
        var regex = Query.ToRegex();
        if (regex is null) return;

        var editor = tab.Editor;
        var text = editor.Document.Text;
        Match? match;

        try
        {
            if (!backward)
            {
                // Starts at the end of the current selection, so repeating the search steps past
                // the match just selected; for example, a selection over 10–13 searches from 13,
                // and a miss retries from 0.
                var from = editor.SelectionStart + editor.SelectionLength;
                match = regex.Match(text, Math.Min(from, text.Length));
                if (!match.Success) match = regex.Match(text, 0); // wrap
            }
            else
            {
                // Keeps the last match that starts before the selection start; for matches at 5,
                // 20 and 40 with the caret at 20, the result is 5.
                var caret = editor.SelectionStart;
                match = null;
                Match? last = null;
                foreach (Match m in regex.Matches(text))
                {
                    // Stops at the first match at or after the caret once an earlier match is
                    // known; if there is none, the loop runs to the end so the last match can be
                    // used.
                    if (m.Index >= caret && match is not null) break;
                    if (m.Index < caret) match = m;
                    last = m;
                }
                // For example, with the caret at 3 no match comes before it, so the search wraps
                // to the last match, at 40.
                match ??= last; // wrap
            }
        }
        catch (RegexMatchTimeoutException)
        {
            _matchCount.Text = "Geçersiz ifade";
            return;
        }

        // A forward Match that fails returns an unsuccessful Match rather than null, so both cases
        // are checked.
        if (match is null || !match.Success)
        {
            _matchCount.Text = "Bulunamadı";
            return;
        }
        // Selects the match and scrolls its line and column into view.
        editor.Select(match.Index, match.Length);
        var location = editor.Document.GetLocation(match.Index);
        editor.ScrollTo(location.Line, location.Column);
        var matches = tab.Matches.Matches;
        var ordinal = -1;
        // Finds the match's position in the highlight list to show "n / total"; if the start is
        // not in the list (for example, past the 20,000 cap), the count text is left as it was.
        for (var i = 0; i < matches.Count; i++)
        {
            if (matches[i].Item1 == match.Index)
            {
                ordinal = i;
                break;
            }
        }
        if (ordinal >= 0)
            _matchCount.Text = $"{(ordinal + 1).ToString("N0", Turkish)} / {matches.Count.ToString("N0", Turkish)}";
    }

    private void ReplaceCurrent()
    {
        // Both the selected tab and a usable regex are required.
        if (ActiveTab is not { } tab || Query.ToRegex() is not {} regex) return;
        var editor = tab.Editor;
        if (editor.SelectionLength > 0)
        {
            Match match;
            try
            {
                // Re-matches from the selection start to confirm the selection is exactly a match
                // before replacing it.
                match = regex.Match(editor.Document.Text, editor.SelectionStart);
            }
            catch (RegexMatchTimeoutException)
            {
                _matchCount.Text = "Geçersiz ifade";
                return;
            }
            // If the selection is not exactly this match, nothing is replaced and the call just
            // moves to the next match.
            if (match.Success && match.Index == editor.SelectionStart && match.Length == editor.SelectionLength)
            {
                // In regex mode Match.Result expands group references like $1; in literal mode the
                // replacement text is inserted as typed.
                var replacement = _regex.IsChecked == true
                    ? match.Result(_replaceBox.Text)
                    : _replaceBox.Text;
                editor.Document.Replace(match.Index, match.Length, replacement);
                // Leaves the caret after the inserted text, so the following forward search cannot
                // match inside it (for example, when replacing "a" with "aa").
                editor.Select(match.Index + replacement.Length, 0);
            }
        }
        // Matches are recomputed before FindNext so its "n / total" reflects the edited text.
        UpdateMatches();
        FindNext(false);
    }

    private void ReplaceAll()
    {
        if (ActiveTab is not { } tab || Query.ToRegex() is not {} regex) return;
        var document = tab.Editor.Document;
        var text = document.Text;
        int count;
        string replaced;
        try
        {
            // Counts the matches first, so an empty result stops early and the final message can
            // report how many were replaced.
            count = regex.Matches(text).Count;
            if (count == 0)
            {
                _matchCount.Text = "Bulunamadı";
                return;
            }
            // Regex mode supports $1-style group references; literal mode must
            // treat '$' literally. The document replace is a single undo step.
            var template = _regex.IsChecked == true ? _replaceBox.Text : _replaceBox.Text.Replace("$", "$$");
            // For example, in literal mode "$5" becomes "$$5" in the template, which is inserted
            // as "$5".
            replaced = regex.Replace(text, template);
        }
        catch (RegexMatchTimeoutException)
        {
            _matchCount.Text = "Geçersiz ifade";
            return;
        }
        // Swaps the entire text in one Replace call rather than one call per match.
        document.Replace(0, document.TextLength, replaced);
        UpdateMatches();
        // Overwrites the match count that UpdateMatches just wrote with the number of
        // replacements.
        _matchCount.Text = $"{count.ToString("N0", Turkish)} yer değiştirildi";
    }

    // ---- go to line ------------------------------------------------------

    public void GoToLine()
    {
        // The dialog is prefilled with the caret's current line and owned by the window that
        // contains this view.
        if (ActiveTab is not { } tab) return;
        var editor = tab.Editor;
        var dialog = new TextInputDialog("Satıra git",
            $"Satır numarası (1 – {editor.Document.LineCount.ToString("N0", Turkish)}):",
            editor.TextArea.Caret.Line.ToString(), false)
        { Owner = Window.GetWindow(this) };
        // Dots are removed so a Turkish-grouped entry such as "1.250" parses as 1250; cancelling
        // or unparsable input leaves the caret where it is.
        if (dialog.ShowDialog() != true || !int.TryParse(dialog.Value.Replace(".", ""), out var line)) return;
        line = Math.Clamp(line, 1, editor.Document.LineCount);
        editor.TextArea.Caret.Line = line;
        // Puts the caret at the start of the line, then scrolls to it and returns focus to the
        // editor.
        editor.TextArea.Caret.Column = 1;
        editor.ScrollToLine(line);
        FocusEditor();
    }
}
