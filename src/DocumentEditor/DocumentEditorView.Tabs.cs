/*
 * Builds and runs the tabs of a paged rich-text editor. Each tab's RichTextBox sits hidden in a
 * zero-size clipped Canvas, while a zoomable WrapPanel of pages inside a ScrollViewer "desk" shows
 * the content and takes the mouse input. Desk events find their tab again by searching _tabs for
 * the same desk. The editor's paste commands are intercepted so that image-only clipboard content
 * is inserted as an embedded image. The file also fills the spelling suggestions in the context
 * menu, runs the paragraph, image size and colour dialogs, styles tables, and scrolls the desk
 * while a mouse selection is dragged past its edge.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Zenmetix.App.Documents;
using Clipboard = System.Windows.Clipboard;
using DragDropEffects = System.Windows.DragDropEffects;
using Path = System.IO.Path;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Çok sayfalı Word-benzeri editör. Düzenleme bir RichTextBox'ta olur; değişikliklerden
/// sonra akış sayfalara bölünüp sayfa sayfa gösterilir.
/// </summary>
public partial class DocumentEditorView : UserControl
{
    /// <summary>
    /// Open tabs in the order they were opened; ActiveTab falls back to the last entry.
    /// </summary>
    private readonly System.Collections.Generic.List<EditorTab> _tabs = [];
    /// <summary>
    /// Zoom factor given to the ScaleTransform of each new tab's page panel; 1.0 means 100%.
    /// </summary>
    private double _zoom = 1.0;
    private string _countsText = "";
    /// <summary>
    /// Debounce timer for pagination; its Tick is wired to PageTimer_Tick in the constructor.
    /// </summary>
    private readonly DispatcherTimer _pageTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public DocumentEditorView()
    {
        InitializeComponent();
        // Toolbar lists are filled once: font names are sorted by current-culture order, and sizes
        // are formatted with the current culture's number style.
        StyleBox.ItemsSource = DocumentDefaults.ParagraphStyles;
        FontBox.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .OrderBy(n => n, StringComparer.CurrentCulture)
            .ToList();
        SizeBox.ItemsSource = FontSizes.Select(s => s.ToString(CultureInfo.CurrentCulture)).ToList();
        ColorSwatches.ItemsSource = Palette;

        // One-shot timer that stops itself before calling UpdateCounts, so each Start gives
        // exactly one recount 800 ms later.
        _countTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _countTimer.Tick += (_, _) =>
        {
            _countTimer.Stop();
            UpdateCounts();
        };
        _pageTimer.Tick += PageTimer_Tick;
        // Runs only after both timers are set up.
        RefreshStart();
    }

    /// <summary>Kapatılmak istenen sekme.</summary>
    public event EventHandler<EditorTab>? CloseRequested;

    /// <summary>Pencereye bırakılan, kabul edilen dosya yolu.</summary>
    public event EventHandler<string>? FileDropped;

    public event EventHandler<EditorTab>? DocumentChanged;
    public event EventHandler<EditorTab>? ActiveTabChanged;

    // ------------------------------------------------------------ sekmeler

    public IReadOnlyList<EditorTab> OpenTabs => _tabs;

    /// <summary>Aktif sekme; "+" sekmesi seçiliyken son sekme.</summary>
    public EditorTab? ActiveTab =>
        (Tabs.SelectedItem as TabItem)?.Tag as EditorTab ?? _tabs.LastOrDefault();

    /// <summary>
    /// Backed by a dependency property so XAML bindings can follow it; only this class sets it.
    /// </summary>
    public bool HasDocument
    {
        get => (bool)GetValue(HasDocumentProperty);
        private set => SetValue(HasDocumentProperty, value);
    }

    public event EventHandler? NewRequested;
    /// <summary>
    /// Dependency property as well, so the toolbar can bind to the current editor; it is set
    /// privately.
    /// </summary>
    public RichTextBox? ActiveEditor
    {
        get => (RichTextBox?)GetValue(ActiveEditorProperty);
        private set => SetValue(ActiveEditorProperty, value);
    }

    /// <summary>
    /// Both shortcuts dereference ActiveTab with "!", so they need at least one open tab.
    /// </summary>
    private RichTextBox Editor => ActiveTab!.Editor;
    private ScrollViewer Desk => ActiveTab!.Desk;

    /// <summary>Aktif sekmenin belgesi.</summary>
    public FlowDocument Document => Editor.Document;

    /// <summary>Yeni bir sekme açar ve aktif yapar.</summary>
    public EditorTab OpenTab(FlowDocument? document, string? path, int untitledNumber)
    {
        // Scrollbars are off because the desk does all scrolling. The Turkish language tag sets
        // the dictionary the spell checker uses, and the context menu starts empty.
        var editor = new RichTextBox
        {
            AcceptsTab = true,
            BorderThickness = new Thickness(0),
            IsInactiveSelectionHighlightEnabled = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("tr-TR"),
            ContextMenu = new ContextMenu(),
        };
        SpellCheck.SetIsEnabled(editor, true);
        editor.SelectionChanged += Editor_SelectionChanged;
        editor.TextChanged += Editor_TextChanged;
        editor.ContextMenuOpening += Editor_ContextMenuOpening;
        editor.PreviewDragOver += Editor_PreviewDragOver;
        editor.PreviewDrop += Editor_PreviewDrop;
        editor.PreviewKeyDown += Editor_PreviewKeyDown;
        editor.PreviewTextInput += Editor_PreviewTextInput;
        // Preview command handlers see Paste before the RichTextBox does, so image-only clipboard
        // content can be taken over while other content keeps the normal paste.
        CommandManager.AddPreviewCanExecuteHandler(editor, Editor_PreviewCanPaste);
        CommandManager.AddPreviewExecutedHandler(editor, Editor_PreviewPaste);

        // The zero-size, clipped Canvas keeps the editor in the visual tree, where it can hold
        // focus and take typing, but invisible. Handling RequestBringIntoView stops caret moves
        // from scrolling the desk toward this hidden slot.
        var slot = new Canvas { Width = 0, Height = 0, ClipToBounds = true };
        slot.Children.Add(editor);
        slot.RequestBringIntoView += (_, e) => e.Handled = true;
        // The tab keeps this transform, so a zoom change can update it without rebuilding the page
        // panel.
        var scale = new ScaleTransform(_zoom, _zoom);
        var pages = new WrapPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(30),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.IBeam,
            LayoutTransform = scale,
            AllowDrop = true,
        };

        // Mouse selection happens on the page panel and is mapped back into the hidden editor (see
        // PagesToEditor in the drag auto-scroll).
        pages.MouseLeftButtonDown += Pages_MouseLeftButtonDown;
        pages.MouseMove += Pages_MouseMove;
        pages.MouseLeftButtonUp += Pages_MouseLeftButtonUp;
        pages.MouseRightButtonUp += Pages_MouseRightButtonUp;
        pages.DragOver += Editor_PreviewDragOver;
        pages.Drop += Pages_Drop;

        var desk = new System.Windows.Controls.ScrollViewer
        {
            Background = new SolidColorBrush(Color.FromRgb(228, 228, 228)),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Grid { Children = { slot, pages } },
            AllowDrop = true,
        };
        desk.PreviewMouseWheel += Desk_PreviewMouseWheel;
        // These handlers look the tab up by desk reference instead of capturing it, because the
        // tab object is created later. Events from a desk that is no longer in _tabs are ignored.
        desk.ScrollChanged += (_, _) => { var t = _tabs.FirstOrDefault(t => t.Desk == desk); if (t != null) UpdateVisiblePages(t); };
        desk.SizeChanged += (_, _) => { var t = _tabs.FirstOrDefault(t => t.Desk == desk); if (t != null) UpdateColumns(t); };

        HidePreview();

        var tab = new EditorTab(editor, desk, scale, pages, untitledNumber) { Path = path };

        // Any change in the editor's size reschedules pagination.
        editor.SizeChanged += (_, _) => SchedulePagination();

        var item = new TabItem
        {
            Header = TabHeader(tab),
            Content = desk,
            Tag = tab,
        };

        tab.Item = item;
        _tabs.Add(tab);
        // Inserting before PlusTab keeps the "+" tab last.
        Tabs.Items.Insert(Tabs.Items.IndexOf(PlusTab), item);
        UpdateEmptyState();
        // The tab is registered and its document loaded before it is selected, so handlers
        // reacting to the selection find a loaded tab.
        LoadInto(tab, document);
        Tabs.SelectedItem = item;
        return tab;
    }

    // ------------------------------------------------------------ yazım / yapıştırma

    private void AddSpellingItems(ContextMenu menu)
    {
        if (!SpellCheck.GetIsEnabled(Editor)) return;
        // Checks the start of the selection, or the caret when nothing is selected. If there is no
        // spelling error there, the menu is left untouched.
        var position = Editor.Selection.IsEmpty ? Editor.CaretPosition : Editor.Selection.Start;
        var error = Editor.GetSpellingError(position);
        if (error is null) return;
        // At most six suggestions; each one replaces the misspelled word and returns focus to the
        // editor.
        var suggestions = error.Suggestions.Take(6).ToList();
        foreach (var suggestion in suggestions)
        {
            var item = new MenuItem { Header = suggestion, FontWeight = FontWeights.SemiBold };
            item.Click += (_, _) =>
            {
                error.Correct(suggestion);
                Editor.Focus();
            };
            menu.Items.Add(item);
        }
        if (suggestions.Count == 0)
            menu.Items.Add(new MenuItem { Header = "(öneri yok)", IsEnabled = false });
        var ignoreAll = new MenuItem { Header = "Tümünü yoksay" };
        ignoreAll.Click += (_, _) => error.IgnoreAll();
        menu.Items.Add(ignoreAll);
        // The trailing separator divides the spelling items from whatever is added to the menu
        // after them.
        menu.Items.Add(new Separator());
    }

    private void Editor_PreviewCanPaste(object sender, CanExecuteRoutedEventArgs e)
    {
        // Forces Paste to be enabled when the clipboard holds only an image, so the command
        // reaches Editor_PreviewPaste.
        if (e.Command == ApplicationCommands.Paste && ClipboardHasOnlyImage())
        {
            e.CanExecute = true;
            e.Handled = true;
        }
    }

    private void Editor_PreviewPaste(object sender, ExecutedRoutedEventArgs e)
    {
        // Other content falls through to the RichTextBox's own paste. Handled is set before the
        // try block, so a failed image load shows a warning and never falls back to the default
        // paste.
        if (e.Command != ApplicationCommands.Paste || !ClipboardHasOnlyImage()) return;
        e.Handled = true;
        try
        {
            var image = ClipboardImage();
            if (image != null) InsertImage(image.Bytes, image.ContentType);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this), "Resim yapıştırılamadı:\n" + ex.Message, "Zenmetix",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static bool ClipboardHasOnlyImage()
    {
        try
        {
            var data = Clipboard.GetDataObject();
            if (data is null) return false;
            // Any text, RTF or XAML form makes the content count as not image-only, so mixed
            // text-and-picture copies use the normal paste.
            if (data.GetDataPresent(System.Windows.DataFormats.UnicodeText)
                || data.GetDataPresent(System.Windows.DataFormats.Text)
                || data.GetDataPresent(System.Windows.DataFormats.Rtf)
                || data.GetDataPresent(System.Windows.DataFormats.Xaml))
                return false;
            if (data.GetDataPresent(System.Windows.DataFormats.Bitmap) || data.GetDataPresent("PNG"))
                return true;
            // Otherwise a file-drop list counts if any file has an image extension (lower-cased
            // before lookup).
            return data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                && data.GetData(System.Windows.DataFormats.FileDrop) is string[] files
                && files.Any(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard access can throw ExternalException; that is treated as no image.
            return false;
        }
    }

    private static EmbeddedImage? ClipboardImage()
    {
        // Order of sources: image files first, then a "PNG" stream, then the plain bitmap. Null is
        // returned when none of them yields an image.
        if (Clipboard.ContainsFileDropList())
        {
            var file = Clipboard.GetFileDropList().Cast<string>()
                .FirstOrDefault(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
            if (file != null)
            {
                var extension = Path.GetExtension(file).ToLowerInvariant();
                var bytes = System.IO.File.ReadAllBytes(file);
                // JPEG and PNG files are embedded byte for byte; any other image extension is
                // decoded and re-encoded as PNG.
                return extension switch
                {
                    ".jpg" or ".jpeg" => new EmbeddedImage(bytes, "image/jpeg"),
                    ".png" => new EmbeddedImage(bytes, "image/png"),
                    _ => Png(Decode(bytes)),
                };
            }
        }
        if (Clipboard.GetData("PNG") is System.IO.MemoryStream png)
            return new EmbeddedImage(png.ToArray(), "image/png");
        var bitmap = Clipboard.GetImage();
        if (bitmap != null)
            return Png(new FormatConvertedBitmap(bitmap, PixelFormats.Bgr32, null, 0));
        return null;
    }

    private static BitmapSource Decode(byte[] bytes) =>
        BitmapFrame.Create(new System.IO.MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

    private static EmbeddedImage Png(BitmapSource bitmap)
    {
        // Encodes the bitmap as a single-frame PNG held in memory.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        return new EmbeddedImage(stream.ToArray(), "image/png");
    }

    private void ShowParagraphDialog()
    {
        var paragraph = Editor.CaretPosition.Paragraph;
        // Does nothing when the caret is not inside a paragraph. A cancelled dialog, or one
        // without a result, only returns focus to the editor.
        if (paragraph is null) return;
        var dialog = new ParagraphDialog(paragraph) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Result is null)
        {
            Editor.Focus();
            return;
        }
        ApplyParagraphSettings(dialog.Result);
    }

    private void ApplyParagraphSettings(ParagraphSettings s)
    {
        ChangeParagraphs(p =>
        {
            p.TextAlignment = s.Alignment;
            // Paragraphs inside a list item keep their current left margin (their list indent);
            // every other paragraph takes the dialog's left indent.
            Thickness g = p.Parent is ListItem ? p.Margin : new Thickness(s.Left);
            p.Margin = new() { Left = g.Left, Top = s.Before, Right = s.Right, Bottom = s.After };
            // First-line values within ±0.5 count as none and clear the local value instead of
            // storing 0, which lets an inherited indent show.
            if (Math.Abs(s.FirstLine) > 0.5) p.TextIndent = s.FirstLine;
            else p.ClearValue(Paragraph.TextIndentProperty);
            DocumentDefaults.SetLineSpacing(p, s.LineSpacing);
            p.KeepWithNext = s.KeepWithNext;
            p.KeepTogether = s.KeepTogether;
            p.BreakPageBefore = s.PageBreakBefore;
        });
        // Remember is given a closure that applies these same settings again.
        Remember(() => ApplyParagraphSettings(s));
    }

    private void ShowImageSize(Image image)
    {
        // NaN means auto size, so the laid-out size is used. If that is still zero or less, the
        // image's natural size is offered, or the current size when the natural size is unknown.
        double cw = double.IsNaN(image.Width) ? image.ActualWidth : image.Width;
        double ch = double.IsNaN(image.Height) ? image.ActualHeight : image.Height;
        var natural = NaturalSize(image) ?? new Size(cw, ch);
        if (cw <= 0 || ch <= 0) { cw = natural.Width; ch = natural.Height; }
        var dialog = new ImageSizeDialog(cw, ch, natural.Width, natural.Height) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            double page = DocumentDefaults.ContentWidth(Editor.Document);
            Size result = dialog.Result;
            // Wider results are shrunk to the content width with the aspect ratio kept; for
            // example, 900×300 on a 600-wide page becomes 600×200.
            if (result.Width > page)
                result = new Size(page, result.Height * page / result.Width);
            image.Width = result.Width;
            image.Height = result.Height;
            MarkDirty();
            SchedulePagination();
        }
        Editor.Focus();
    }

    private static void AlignImage(Image image, TextAlignment alignment) 
    {
        // An inline image aligns its whole host paragraph, and a block image aligns its container;
        // an image in any other parent is left unchanged.
        if (image.Parent is InlineUIContainer { Parent: Paragraph paragraph })
            paragraph.TextAlignment = alignment;
        else if (image.Parent is BlockUIContainer block)
            block.TextAlignment = alignment;
    }

    private void DistributeColumns(Table table) 
    {
        // Max(1) avoids dividing by zero for a table without columns. For example, a 600-wide
        // content area with 3 columns gives each column 200.
        int count = Math.Max(1, table.Columns.Count);
        double width = DocumentDefaults.ContentWidth(Editor.Document) / count;
        foreach (TableColumn column in table.Columns)
            column.Width = new GridLength(width);
    }

    private static void ApplyTableStyle(Table table, int index) 
    {
        // The style tuple supplies the header fill, header text colour, optional zebra colour,
        // line colour, and whether every cell gets a full border.
        var (_, fill, text, zebra, line, onePiece) = TableStyles[index];
        var border = new SolidColorBrush(line);
        // Rows from all row groups are flattened, so the header is row 0 of the first group and
        // the zebra count runs across groups.
        var rows = table.RowGroups.SelectMany(g => g.Rows).ToList();
        for (int r = 0; r < rows.Count; r++)
        {
            foreach (var cell in rows[r].Cells)
            {
                cell.BorderBrush = border;
                // In the full-border style every side is 0.75. Otherwise cells get horizontal
                // rules only: a top rule on the first row and a bottom rule on every row.
                cell.BorderThickness = onePiece ? new Thickness(0.75)
                    : new Thickness(0, r == 0 ? 0.75 : 0, 0, 0.75);
                if (r == 0)
                {
                    // A white header fill clears the background instead of painting white.
                    if (fill != Colors.White) cell.Background = new SolidColorBrush(fill);
                    else cell.ClearValue(TableCell.BackgroundProperty);
                    cell.Foreground = new SolidColorBrush(text);
                    cell.FontWeight = FontWeights.Bold;
                }
                else if (zebra is Color z && r % 2 == 1)
                {
                    cell.Background = new SolidColorBrush(z);
                    cell.ClearValue(TableCell.ForegroundProperty);
                    cell.ClearValue(TableCell.FontWeightProperty);
                }
                else
                {
                    // Clearing local values on all other cells removes what an earlier style set,
                    // so styles can be switched freely.
                    cell.ClearValue(TableCell.BackgroundProperty);
                    cell.ClearValue(TableCell.ForegroundProperty);
                    cell.ClearValue(TableCell.FontWeightProperty);
                }
            }
        }
    }

    // ------------------------------------------------------------ renk / özel renk

    private void MoreColors_Click(object sender, RoutedEventArgs e)
    {
        // Closes the palette popup before the WinForms colour dialog opens; cancelling only
        // returns focus to the editor.
        ColorPopup.IsOpen = false;
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            Editor.Focus();
            return;
        }
        // Only R, G and B are copied, so the brush is opaque. It is frozen, and _pickingHighlight
        // decides whether it updates the highlight bar or the font colour bar and which text
        // property it sets.
        var brush = new SolidColorBrush(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
        brush.Freeze();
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

    // ------------------------------------------------------------ fare ile seçim

    private void AutoScrollWhileDragging(EditorTab tab)
    {
        // Created once and then reused; every 40 ms tick scrolls the desk and extends the
        // selection.
        if (_dragScrollTimer == null)
        {
            _dragScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _dragScrollTimer.Tick += (_, _) =>
            {
                // The timer stops once there is no drag anchor or active tab, or once the left
                // button is released.
                if (_dragAnchor == null || ActiveTab is not { } t || Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    _dragScrollTimer.Stop();
                    return;
                }
                var sv = t.Desk;
                var py = Mouse.GetPosition(sv).Y;
                // Delta is how far the pointer is outside the viewport: negative above it,
                // positive below it, 0 inside it.
                double delta = py < 0 ? py : py > sv.ViewportHeight ? py - sv.ViewportHeight : 0;
                if (delta == 0) { _dragScrollTimer.Stop(); return; }
                // The step is capped at ±60 per tick, so scrolling speeds up with distance up to
                // 1500 px per second.
                sv.ScrollToVerticalOffset(sv.VerticalOffset + Math.Clamp(delta, -60, 60));
                // The layout is updated first, so the hit test below uses the new scroll offset.
                sv.UpdateLayout();
                var p = Mouse.GetPosition(t.Pages);
                var pos = t.Editor.GetPositionFromPoint(PagesToEditor(t, p), true);
                // The selection runs from the anchor to the nearest text position under the
                // pointer.
                if (pos != null) t.Editor.Selection.Select(_dragAnchor, pos);
            };
        }
        // The timer starts only when the pointer is above or below the viewport and the timer is
        // not already running; for example, with a 500-high viewport and the pointer at 530, each
        // tick scrolls 30.
        double posY = Mouse.GetPosition(tab.Desk).Y;
        if ((posY < 0 || posY > tab.Desk.ViewportHeight) && !_dragScrollTimer.IsEnabled)
            _dragScrollTimer.Start();
    }
}
