/*
 * Handles image insertion, page breaks, keyboard paging, the editor's context menu, table row and
 * column edits, file drops, zoom and the find bar. Images come from a file dialog or a drop and
 * pass through one path: read bytes, pick a content type, decode, size to the content width, then
 * insert at the caret. Menu commands run through MenuAction, which can group an edit into one undo
 * unit and mark the document dirty. The zoom factor _zoom is shared by every tab and is also used
 * to turn Page Up/Down into document distances.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.DocumentEditor;

public partial class DocumentEditorView : UserControl
{
    /// <summary>
    /// Builds a bordered cell holding one zero-margin paragraph. NewRow and InsertColumn both use
    /// it, so added cells match each other.
    /// </summary>
    private static TableCell NewCell()
    {
        var p = new Paragraph();
        p.Margin = new Thickness(0);
        return new TableCell(p)
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0.75),
            Padding = new Thickness(5, 2, 5, 2),
        };
    }

    #region Insert image

    /// <summary>
    /// The filter is built from ImageExtensions, so ".png" becomes "*.png" and the patterns are
    /// joined with semicolons. A cancelled dialog inserts nothing.
    /// </summary>
    private void InsertImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Resim Ekle",
            Filter = "Resimler|" + string.Join(";", ImageExtensions.Select(x => "*" + x)),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            InsertImage(dialog.FileName);
    }

    /// <summary>
    /// Only .jpg, .jpeg and .png get a content type. Any other extension passes null, which makes
    /// the byte overload re-encode the image as PNG. Any exception from reading or decoding is
    /// caught here and shown in an error box, and nothing is inserted.
    /// </summary>
    private void InsertImage(string path)
    {
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var raw = File.ReadAllBytes(path);
            InsertImage(raw, ext is ".jpg" or ".jpeg" ? "image/jpeg" : ext == ".png" ? "image/png" : null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Resim eklenemedi:\n" + ex.Message, "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Inserts an image at the caret, scaled down to the content width for display; the encoded
    /// bytes are kept on the control for export.
    /// </summary>
    private void InsertImage(byte[] bytes, string? contentType)
    {
        // Only the first frame is decoded, with DelayCreation, to read its DIP size and pixel
        // width. The display bitmap is built separately below.
        var raw = BitmapDecoder.Create(new MemoryStream(bytes),
            BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        if (contentType == null)
        {
            // Anything other than JPEG or PNG is stored re-encoded as PNG.
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            using var ms = new MemoryStream();
            png.Save(ms);
            bytes = ms.ToArray();
            contentType = "image/png";
        }

        // Oversized images are scaled down with the aspect ratio kept. For example, 1200×800 in a
        // 600-wide column gives 600×400. Images narrower than the column keep their natural size.
        var columnWidth = DocumentDefaults.ContentWidth(Editor.Document);
        double width = raw.Width, height = raw.Height;
        if (width > columnWidth)
        {
            height *= columnWidth / width;
            width = columnWidth;
        }

        var display = new BitmapImage();
        display.BeginInit();
        display.CacheOption = BitmapCacheOption.OnLoad;
        display.StreamSource = new MemoryStream(bytes);
        // For a 600-wide display, need is 1200. A 3000-pixel source is decoded at 1200 pixels,
        // while a 1000-pixel source is decoded at full size. Setting only DecodePixelWidth lets
        // the height follow proportionally.
        var need = (int)Math.Ceiling(width * 2); // keep 2x of the displayed size for a crisp print
        if (need > 0 && raw.PixelWidth > need)
            display.DecodePixelWidth = need;
        display.EndInit();
        // OnLoad reads the stream fully at EndInit. Freezing makes the bitmap immutable once it is
        // loaded.
        display.Freeze();

        // Stretch.Fill makes Width and Height alone decide the displayed size. Tag carries the
        // stored bytes and the natural size that NaturalSize and ResizeImage read later.
        var image = new System.Windows.Controls.Image
        {
            Source = display,
            Width = width,
            Height = height,
            Stretch = Stretch.Fill,
            Tag = new EmbeddedImage(bytes, contentType) { NaturalSize = new Size(raw.Width, raw.Height) },
        };

        // Clearing the selection and inserting the image share one undo unit. The caret then moves
        // past the container so typing continues after the image.
        Editor.BeginChange();
        if (!Editor.Selection.IsEmpty)
            Editor.Selection.Text = "";
        var container = new InlineUIContainer(image, Editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward))
        {
            BaselineAlignment = BaselineAlignment.Bottom,
        };
        Editor.CaretPosition = container.ElementEnd;
        Editor.EndChange();
        Editor.Focus();
    }

    private void InsertPageBreak_Click(object sender, RoutedEventArgs e) => InsertPageBreak();

    /// <summary>
    /// InsertParagraphBreak splits the paragraph at the caret and returns the start of the new one,
    /// which is the paragraph that gets marked.
    /// </summary>
    private void InsertPageBreak()
    {
        Editor.BeginChange();
        var paragraphStart = Editor.CaretPosition.InsertParagraphBreak();

        // The new paragraph starts on a new page.
        if (paragraphStart.Paragraph is { } paragraph)
            DocumentDefaults.MarkPageBreak(paragraph);

        Editor.CaretPosition = paragraphStart;
        Editor.EndChange();
        Editor.Focus();
    }

    #endregion

    #region Keys & chrome

    /// <summary>
    /// HandleWordKeys runs first, so its shortcuts take precedence over Ctrl+Enter and paging.
    /// </summary>
    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (HandleWordKeys(e))
        {
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            InsertPageBreak();
            e.Handled = true;
            return;
        }
        if ((e.Key == Key.PageDown || e.Key == Key.PageUp) && ActiveTab is { } tab)
        {
            // Page Down/Up move the caret by one screenful of the zoomed view.
            var caret = tab.Editor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            // Without a caret rectangle the key is left unhandled, and the default Page Up/Down
            // behaviour runs.
            if (caret.IsEmpty)
                return;

            // Shift+Page extends the selection instead of moving the caret.
            var screens = e.Key == Key.PageDown ? 1 : -1;
            // ViewportHeight is in zoomed screen units, so dividing by _zoom gives document units.
            // For example, an 800-unit viewport at 200% moves 400 units. The clamp to 0 keeps Page
            // Up near the top from probing above the document.
            var delta =  tab.Desk.ViewportHeight / _zoom * screens;
            var target = tab.Editor.GetPositionFromPoint(new Point(caret.X, Math.Max(0, caret.Top + delta)), true);
            if (target != null)
            {
                // The selection start stays anchored and only the far end moves to the target.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    tab.Editor.Selection.Select(tab.Editor.Selection.Start, target);
                else
                    tab.Editor.CaretPosition = target;

                // Word keeps the caret on the same screen row — it pages through, it doesn't pin
                // the caret to the top of the viewport.
                tab.Desk.ScrollToVerticalOffset(tab.Desk.VerticalOffset + tab.Desk.ViewportHeight * Math.Sign(delta));
            }
            // The key is marked handled even when no target position is found, so the built-in
            // paging never runs for these keys.
            e.Handled = true;
        }
    }

    /// <summary>The menu is contextual, so it is rebuilt on every open.</summary>
    private void Editor_ContextMenuOpening(object? sender, ContextMenuEventArgs e) =>
        BuildContextMenu(Editor.ContextMenu);

    /// <summary>
    /// Items are cleared and rebuilt in a fixed order: spelling, clipboard, hyperlink, text
    /// dialogs, then image and table sections when they apply.
    /// </summary>
    private void BuildContextMenu(ContextMenu menu)
    {
        menu.Items.Clear();

        // The routed commands target Editor, so they act on the editor from the menu. Their
        // enabled state comes from the command's CanExecute.
        MenuItem Clipboard(string header, ICommand command) => new()
        {
            Header = header,
            Command = command,
            CommandTarget = Editor,
        };

        AddSpellingItems(menu);
        menu.Items.Add(Clipboard("Kes", ApplicationCommands.Cut));
        menu.Items.Add(Clipboard("Kopyala", ApplicationCommands.Copy));
        menu.Items.Add(Clipboard("Yapıştır", ApplicationCommands.Paste));
        menu.Items.Add(new Separator());

        // The hyperlink items run with asChange false. They are not wrapped in an undo unit and do
        // not mark the document dirty here.
        if (HyperlinkAt(Editor.Selection.Start) is { } link)
        {
            if (link.NavigateUri != null)
                menu.Items.Add(MenuAction("Bağlantıyı aç", () => FollowHyperlink(Editor.Selection.Start), asChange: false, gesture: "Ctrl+tık"));
            menu.Items.Add(MenuAction("Bağlantıyı düzenle…", InsertHyperlink, asChange: false, gesture: "Ctrl+K"));
            menu.Items.Add(MenuAction("Bağlantıyı kaldır", () => RemoveHyperlink(link), asChange: false));
        }
        else
        {
            menu.Items.Add(MenuAction("Köprü ekle…", InsertHyperlink, asChange: false, gesture: "Ctrl+K"));
        }

        menu.Items.Add(MenuAction("Yazı tipi…", ShowFontDialog, asChange: false, gesture: "Ctrl+D"));
        menu.Items.Add(MenuAction("Paragraf…", ShowParagraphDialog, asChange: false));
        menu.Items.Add(MenuAction("Büyük/küçük harf değiştir", ChangeCase, asChange: false, gesture: "Shift+F3"));

        // Percentages are relative to the image's natural size and are capped at the content width
        // by ResizeImage. Resize and align run as changes, so each one is one undo unit.
        if (SelectedImage() is { } image)
        {
            menu.Items.Add(new Separator());
            var size = new MenuItem { Header = "Resim boyutu" };
            foreach (var percent in new[] { 25, 50, 75, 100 })
                size.Items.Add(MenuAction($"%{percent}", () => ResizeImage(image, percent / 100.0)));
            size.Items.Add(MenuAction("Sayfa genişliği", () => ResizeImage(image, null)));
            size.Items.Add(new Separator());
            size.Items.Add(MenuAction("Boyut (cm)…", () => ShowImageSize(image), asChange: false));
            menu.Items.Add(size);

            var align = new MenuItem { Header = "Resmi hizala" };
            align.Items.Add(MenuAction("Sola", () => AlignImage(image, TextAlignment.Left)));
            align.Items.Add(MenuAction("Ortaya", () => AlignImage(image, TextAlignment.Center)));
            align.Items.Add(MenuAction("Sağa", () => AlignImage(image, TextAlignment.Right)));
            menu.Items.Add(align);
        }

        if (CaretCell() is { } cell)
        {
            // The casts rely on a cell sitting in a row, inside a row group, inside a table. The
            // indexes are captured when the menu opens and are used by the lambdas when an item is
            // clicked.
            var row = (TableRow)cell.Parent;
            var group = (TableRowGroup)row.Parent;
            var table = (Table)group.Parent;
            var rowIndex = group.Rows.IndexOf(row);
            var columnIndex = row.Cells.IndexOf(cell);

            menu.Items.Add(new Separator());
            menu.Items.Add(MenuAction("Üstüne satır ekle", () => group.Rows.Insert(rowIndex, NewRow(table))));
            menu.Items.Add(MenuAction("Altına satır ekle", () => group.Rows.Insert(rowIndex + 1, NewRow(table))));
            menu.Items.Add(MenuAction("Soluna sütun ekle", () => InsertColumn(table, columnIndex)));
            menu.Items.Add(MenuAction("Sağına sütun ekle", () => InsertColumn(table, columnIndex + 1)));
            menu.Items.Add(new Separator());
            // Removing the last row left in every row group also removes the whole table.
            menu.Items.Add(MenuAction("Satırı sil", () =>
            {
                group.Rows.Remove(row);
                if (table.RowGroups.All(g => g.Rows.Count == 0))
                    table.SiblingBlocks.Remove(table);
            }));
            menu.Items.Add(MenuAction("Sütunu sil", () => DeleteColumn(table, columnIndex)));
            menu.Items.Add(MenuAction("Tabloyu sil", () => table.SiblingBlocks.Remove(table)));
            menu.Items.Add(new Separator());
            AddTableFormatItems(menu, cell);
        }
    }

    /// <summary>
    /// With asChange false the action runs bare, with no undo grouping, dirty mark or refocus. That
    /// suits dialogs and navigation. keepOpen keeps the menu open after a click.
    /// </summary>
    private MenuItem MenuAction(string header, Action action, bool asChange = true, string? gesture = null, bool keepOpen = false)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "", StaysOpenOnClick = keepOpen };
        item.Click += (_, _) =>
        {
            // Changes are wrapped in one undo unit and mark the document dirty.
            if (!asChange)
            {
                action();
                return;
            }
            Editor.BeginChange();
            action();
            Editor.EndChange();
            Editor.Focus();
            MarkDirty();
        };
        return item;
    }

    #endregion

    /// <summary>
    /// Walks logical parents up from the caret's paragraph and returns the innermost enclosing
    /// cell. It returns null when the caret has no paragraph or is not in a table.
    /// </summary>
    private TableCell? CaretCell()
    {
        for (DependencyObject? node = Editor.CaretPosition.Paragraph; node != null; node = LogicalTreeHelper.GetParent(node))
            if (node is TableCell cell)
                return cell;
        return null;
    }

    #region Inline images

    /// <summary>The image right after the selection start or right before its end — what the
    /// resize and align commands act on.</summary>
    private Image? SelectedImage()
    {
        var selection = Editor.Selection;
        if (selection.Start.GetAdjacentElement(LogicalDirection.Forward) is InlineUIContainer { Child: Image before })
            return before;
        if (selection.End.GetAdjacentElement(LogicalDirection.Backward) is InlineUIContainer { Child: Image after })
            return after;
        return null;
    }

    /// <summary>The image's natural size in WPF units; falls back to the decoded size.</summary>
    private static Size? NaturalSize(Image image)
    {
        // Prefers the size recorded when the image was inserted. Otherwise it falls back to the
        // source bitmap's size.
        if (image.Tag is EmbeddedImage { NaturalSize: { } natural })
            return natural;
        return image.Source is BitmapSource source
            ? new Size(source.Width, source.Height)
            : null;
    }

    /// <param name="scale">Fraction of the natural width; <c>null</c> fits the content width.
    /// Never wider than the content width.</param>
    private void ResizeImage(Image image, double? scale)
    {
        // A missing or zero natural width returns early, which also avoids dividing by zero below.
        if (NaturalSize(image) is not { } natural || natural.Width <= 0)
            return;
        var columns = DocumentDefaults.ContentWidth(Editor.Document);
        // With a natural size of 1200×800 and a 600 column, a scale of 0.25 gives 300×200, and 1.0
        // or null gives 600×400.
        var width = Math.Min(scale is { } s ? natural.Width * s : columns, columns);
        image.Height = natural.Height * width / natural.Width;
        image.Width = width;
        // This assumes there is an active tab. It sets the dirty flag directly and raises
        // DocumentChanged; when run from the menu, MenuAction also calls MarkDirty.
        ActiveTab!.IsDirty = true;
        DocumentChanged?.Invoke(this, ActiveTab);
    }

    private static TableRow NewRow(Table table)
    {
        var row = new TableRow();
        // A table with no defined columns still gets one cell per new row.
        for (int c = 0, n = Math.Max(1, table.Columns.Count); c < n; c++)
            row.Cells.Add(NewCell());
        return row;
    }

    private static void InsertColumn(Table table, int index)
    {
        // The index is clamped so that inserting right of the last column appends. Each row is
        // clamped on its own, so short rows still get a cell.
        table.Columns.Insert(Math.Min(index, table.Columns.Count), new TableColumn());
        foreach (var row in table.RowGroups.SelectMany(g => g.Rows))
            row.Cells.Insert(Math.Min(index, row.Cells.Count), NewCell());
    }

    private static void DeleteColumn(Table table, int index)
    {
        // Rows too short to have a cell at index are left untouched.
        if (index < table.Columns.Count)
            table.Columns.RemoveAt(index);
        foreach (var row in table.RowGroups.SelectMany(g => g.Rows))
            if (index < row.Cells.Count)
                row.Cells.RemoveAt(index);
        // A table with no columns and no cells left is removed from its parent blocks.
        if (table.Columns.Count == 0 && table.RowGroups.SelectMany(g => g.Rows).All(r => r.Cells.Count == 0))
            table.SiblingBlocks.Remove(table);
    }

    #endregion

    #region Drop

    /// <summary>
    /// Only the first file of a multi-file drop is used.
    /// </summary>
    private static string? DroppedFile(DragEventArgs e) => e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files
        ? files[0]
        : null;

    /// <summary>
    /// Any file drop is offered as a copy. Other data is left to the editor's default drag
    /// handling.
    /// </summary>
    private void Editor_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (DroppedFile(e) != null)
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void Editor_PreviewDrop(object sender, DragEventArgs e)
    {
        var file = DroppedFile(e);
        if (file == null)
            return;
        e.Handled = true;
        // ImageExtensions entries include the leading dot, and the extension is lowercased before
        // the check. Non-image files are passed to FileDropped subscribers instead of being
        // inserted.
        if (ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
        {
            // A dropped image lands where it is dropped, not at the caret.
            var position = Editor.GetPositionFromPoint(e.GetPosition(Editor), true);
            // If the drop point maps to no text position, the image goes in at the current caret.
            if (position != null)
                Editor.CaretPosition = position;
            InsertImage(file);
        }
        else
        {
            FileDropped?.Invoke(this, file);
        }
    }

    #endregion

    #region Zoom

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider value is a percentage, so 150 gives a factor of 1.5. Every open tab is
        // rescaled and has UpdateColumns rerun.
        _zoom = e.NewValue / 100.0;
        foreach (var tab in _tabs)
        {
            tab.Zoom.ScaleX = tab.Zoom.ScaleY = _zoom;
            UpdateColumns(tab);
        }
        if (ZoomText != null)
            ZoomText.Text = $"%{e.NewValue:0}";
    }

    private void ZoomFit_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is not { } tab || tab.Desk.ViewportWidth <= 0)
            return;
        // For example, a 1000-unit viewport and an 800-unit page give floor(936 / 800 × 100) =
        // 117%. The result is then clamped to the slider's range.
        var width = Math.Floor((tab.Desk.ViewportWidth - 64) / DocumentDefaults.GetPageSize(tab.Editor.Document).Width * 100);
        width = Math.Clamp(width, ZoomSlider.Minimum, ZoomSlider.Maximum);
        // Pressed again when already fitted, it goes back to 100%.
        ZoomSlider.Value = Math.Abs(ZoomSlider.Value - width) < 1 ? 100 : width;
        FocusEditor();
    }

    /// <summary>Ctrl+wheel zooms through the slider, so every tab zooms in step.</summary>
    private void Desk_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;
        // Each wheel step changes the zoom by 10 percent whatever the delta size, and the slider
        // keeps the value within its range.
        ZoomSlider.Value += e.Delta > 0 ? 10 : -10;
        e.Handled = true;
    }

    #endregion

    #region Find bar

    public void ShowFind(bool focusReplace)
    {
        FindBar.Visibility = Visibility.Visible;
        FindResult.Text = "";
        // A single-line selection pre-fills the search text. A selection containing a line break
        // leaves the box as it was.
        if (!Editor.Selection.IsEmpty && !Editor.Selection.Text.Contains('\n'))
            FindBox.Text = Editor.Selection.Text;
        var box = focusReplace ? ReplaceBox : FindBox;
        // Focus is deferred at Input priority so it happens after the newly visible bar can take
        // focus. The whole box text is then selected for overtyping.
        Dispatcher.BeginInvoke(() =>
        {
            box.Focus();
            box.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void CloseFind_Click(object sender, RoutedEventArgs e) => CloseFind();

    private void CloseFind()
    {
        FindBar.Visibility = Visibility.Collapsed;
        Editor.Focus();
    }

    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter searches forward and Shift+Enter searches backward.
            FindStep(forward: !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseFind();
            e.Handled = true;
        }
    }

    private void ReplaceBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ReplaceOne();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseFind();
            e.Handled = true;
        }
    }

    #endregion

    #region Word-style find engine

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();
    private void Replace_Click(object sender, RoutedEventArgs e) => ReplaceOne();
    private void ReplaceAll_Click(object sender, RoutedEventArgs e) => ReplaceAll();

    /// <summary>
    /// Match case uses an ordinal comparison. Unchecked or indeterminate uses a culture-aware,
    /// case-insensitive comparison.
    /// </summary>
    private StringComparison Comparison =>
        MatchCaseBox.IsChecked == true ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;
    #endregion
}
