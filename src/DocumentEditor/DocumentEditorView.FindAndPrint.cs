/*
 * Provides find and replace over the editor's flow document, plus printing and an in-place print
 * preview. Search flattens each paragraph into a string, looks for matches in that string, and
 * maps each hit's string offsets back to TextPointer ranges. FindStep, ReplaceOne and ReplaceAll
 * all draw their matches from Matches. Print and ShowPreview both send a re-paginated copy made by
 * PagedCopy through HeaderFooterPaginator. The preview's in-memory XPS package stays in
 * _previewPackage and _previewUri until ClosePreviewDocument unregisters it, and IsPreviewing
 * decides whether the preview panel or the tabs are shown.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Text;
using System.Windows.Input;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Zenmetix.App.Documents;
using Microsoft.Win32;

namespace Zenmetix.App.Modules.DocumentEditor;

public partial class DocumentEditorView
{
    // ===== Bul ve değiştir =====

    // Paragraf metnini toplar ve her parçanın metindeki konumunu TextPointer ile eşler;
    // satır sonu ve gömülü nesne birer karakter sayılır.
    private static (string Text, List<(int Index, int Length, TextPointer Pointer)> Pieces)
        ParagraphText(Paragraph paragraph)
    {
        // Each piece records its start offset in the built string, its length, and the pointer
        // where it begins, so offsets can be turned back into positions later.
        var builder = new StringBuilder();
        var pieces = new List<(int, int, TextPointer)>();
        var position = paragraph.ContentStart;
        while (position != null && position.CompareTo(paragraph.ContentEnd) < 0)
        {
            switch (position.GetPointerContext(LogicalDirection.Forward))
            {
                case TextPointerContext.Text:
                    // A text run is copied whole, and the pointer then jumps past it by its length
                    // in one step.
                    var run = position.GetTextInRun(LogicalDirection.Forward);
                    pieces.Add((builder.Length, run.Length, position));
                    builder.Append(run);
                    position = position.GetPositionAtOffset(run.Length);
                    break;
                case TextPointerContext.EmbeddedElement:
                    // Gömülü nesne (resim) metinde tek karakter olarak sayılır (ObjectReplacement
                    // karakteri).
                    pieces.Add((builder.Length, 1, position));
                    builder.Append('￼');
                    position = position.GetNextContextPosition(LogicalDirection.Forward);
                    break;
                default:
                    // Other contexts, such as element starts and ends, add no characters unless
                    // the element is a LineBreak.
                    if (position.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
                    {
                        pieces.Add((builder.Length, 1, position));
                        builder.Append('\n'); // satır sonu da bir karakter sayılır
                    }
                    position = position.GetNextContextPosition(LogicalDirection.Forward);
                    break;
            }
        }
        return (builder.ToString(), pieces);
    }

    /// <summary>
    /// Maps a string offset from ParagraphText back to a TextPointer. When end is true, an offset
    /// equal to a piece's end matches that piece, so a match end lands at the end of the preceding
    /// run rather than the start of the next.
    /// </summary>
    private static TextPointer PointerAt(List<(int Index, int Length, TextPointer Pointer)> pieces,
        int index, bool end)
    {
        foreach (var (pieceIndex, length, pointer) in pieces)
        {
            if (index < pieceIndex + length || (end && index == pieceIndex + length))
            {
                // Example with pieces (0,5,p0),(5,1,p1),(6,3,p2) for "hello\nabc": offset 6 with
                // end false returns p2 itself, while offset 5 with end true returns p0 moved
                // forward by 5.
                return index - pieceIndex <= 0
                    ? pointer
                    : pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text
                        ? pointer.GetPositionAtOffset(index - pieceIndex)
                        : pointer.GetNextContextPosition(LogicalDirection.Forward);
            }
        }
        // Only an offset past every piece reaches here; an empty paragraph yields null.
        if (pieces.Count == 0)
        {
            return null!;
        }
        var last = pieces[pieces.Count - 1];
        // An offset beyond the text is clamped to the end of the last piece.
        return PointerAt(pieces, last.Index + last.Length, true);
    }

    private IEnumerable<TextRange> Matches(string text)
    {
        var wholeWord = WholeWordBox.IsChecked == true;
        foreach (var paragraph in AllParagraphs(Editor.Document.Blocks))
        {
            var (content, pieces) = ParagraphText(paragraph);
            // Comparison is applied both here and in ReplaceOne, so searching and confirming a
            // selection use the same case rule.
            var index = content.IndexOf(text, Comparison);
            while (index >= 0)
            {
                // With whole-word on, a match counts only if the characters on both sides are not
                // letters or digits. In "cat cats", searching "cat" accepts offset 0 but rejects
                // offset 4 because of the following 's'.
                var whole = !wholeWord
                    || ((index <= 0 || !char.IsLetterOrDigit(content[index - 1]))
                        && (index + text.Length >= content.Length || !char.IsLetterOrDigit(content[index + text.Length])));
                if (whole)
                {
                    yield return new TextRange(
                        PointerAt(pieces, index, false), PointerAt(pieces, index + text.Length, true));
                    // A match that reaches the end of the paragraph leaves no room for another, so
                    // the scan stops.
                    if (index + text.Length >= content.Length)
                    {
                        break;
                    }
                }
                // The next search starts after the current match, so matches never overlap;
                // Math.Max keeps the scan moving forward.
                index = content.IndexOf(text, index + Math.Max(1, text.Length), Comparison);
            }
        }
    }

    // Seçimden sonraki ilk eşleşmeyi seçer.
    private bool FindNext() => FindStep(true);

    /// <summary>
    /// Forward takes the first match starting at or after the selection end. Backward takes the
    /// last match lying wholly before the selection start.
    /// </summary>
    private bool FindStep(bool forward)
    {
        var text = FindBox.Text;
        if (text.Length == 0)
        {
            return false;
        }
        // The matches are gathered into a list so they can be indexed and counted.
        var matches = Matches(text).ToList();
        if (matches.Count == 0)
        {
            FindResult.Text = "Bulunamadı";
            return false;
        }
        var selection = Editor.Selection;
        var index = forward
            ? matches.FindIndex(match => match.Start.CompareTo(selection.End) >= 0)
            : matches.FindLastIndex(match =>
                match.End.CompareTo(selection.Start) <= 0 && match.Start.CompareTo(selection.Start) < 0);
        // If no match lies in the wanted direction, the search wraps around. For example, with 3
        // matches and the caret after the last one, index becomes 0 and "1 / 3" is shown.
        if (index < 0)
        {
            index = forward ? 0 : matches.Count - 1;
        }
        var found = matches[index];
        FindResult.Text = $"{index + 1} / {matches.Count}";
        Editor.Selection.Select(found.Start, found.End);

        // Eşleşme görünür alanın dışındaysa onu ekranın üçte birine getirecek kadar kaydır.
        var rect = found.Start.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty)
        {
            return true;
        }
        var top = EditorToDeskY(ActiveTab, rect.Top);
        // A match above the viewport or within 40 units of its bottom is scrolled so it sits a
        // third of the way down. With a viewport of 900 and top at 1200, the offset grows by 900.
        if (top < 0 || top > Desk.ViewportHeight - 40)
        {
            Desk.ScrollToVerticalOffset(Desk.VerticalOffset + top - Desk.ViewportHeight / 3);
        }
        return true;
    }

    private void ReplaceOne()
    {
        var text = FindBox.Text;
        if (text.Length == 0)
        {
            return;
        }
        // The selection is replaced only if it already holds the search text, so the first click
        // just finds a match.
        if (string.Equals(Editor.Selection.Text, text, Comparison))
        {
            Editor.Selection.Text = ReplaceBox.Text;
            // The caret collapses to the end of the inserted text so that FindNext continues after
            // it.
            Editor.Selection.Select(Editor.Selection.End, Editor.Selection.End);
        }
        FindNext();
    }

    // Sondan başa değiştirince önceki eşleşmelerin aralıkları kaymaz; tek toplu işlem
    // de geri almayı tek adım yapar.
    private void ReplaceAll()
    {
        var text = FindBox.Text;
        if (text.Length == 0)
        {
            return;
        }
        // The whole list is collected before any edit, because Matches is lazy and reads the
        // document as it goes.
        var matches = Matches(text).ToList();
        // BeginChange and EndChange group all the replacements into one undo step.
        Editor.BeginChange();
        for (var index = matches.Count - 1; index >= 0; index--)
        {
            matches[index].Text = ReplaceBox.Text;
        }
        Editor.EndChange();
        FindResult.Text = matches.Count == 0 ? "Bulunamadı" : $"{matches.Count} değişiklik yapıldı";
    }

    // Önceki eşleşmeye git.
    private void FindPrevious_Click(object sender, RoutedEventArgs e) => FindStep(false);

    // ===== Yazdırma =====
    //
    // Belgenin kopyası yazıcının yazdırılabilir alanına göre sayfalanır, üst/alt bilgi
    // eklenerek basılır.
    public void Print(string title)
    {
        // The copy is paginated to the printable area of the printer chosen in the dialog.
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var source = PagedCopy(Editor.Document,
            new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
        // HeaderFooterPaginator receives both the copy's paginator and the live document.
        dialog.PrintDocument(
            new HeaderFooterPaginator(((IDocumentPaginatorSource)source).DocumentPaginator, Editor.Document), title);
    }

    // Kaynak belgenin verilen sayfa ölçüleriyle sayfalanan kopyası.
    private static FlowDocument PagedCopy(FlowDocument source, Size pageSize)
    {
        // The content is copied through a XamlPackage stream, which carries the blocks and
        // embedded images into a new document.
        var paged = DocumentDefaults.CreateDocument();
        using (var buffer = new MemoryStream())
        {
            new TextRange(source.ContentStart, source.ContentEnd).Save(buffer, DataFormats.XamlPackage);
            buffer.Position = 0;
            new TextRange(paged.ContentStart, paged.ContentEnd).Load(buffer, DataFormats.XamlPackage);
        }
        var sourceBlocks = AllBlocks(source.Blocks);
        // Page-break flags are copied after the load by walking both block trees in the same
        // order; Zip stops at the shorter sequence.
        foreach (var (before, after) in sourceBlocks.Zip(AllBlocks(paged.Blocks)))
        {
            after.BreakPageBefore = before.BreakPageBefore; // yeni sayfadan başlat işaretçisini koru
        }
        paged.PageWidth = pageSize.Width;
        paged.PageHeight = pageSize.Height;
        paged.PagePadding = DocumentDefaults.GetPageMargins(source);
        paged.ColumnGap = 0;
        // An infinite column width and zero gap give a single column spanning the page width.
        paged.ColumnWidth = double.PositiveInfinity;
        return paged;
    }

    // Tüm düzeylerdeki blokları (liste/tablo/section içindekiler dâhil) sırayla toplar — iki yapı
    // arasında eşleştirme (zip) için deterministik bir sıra gerekiyor.
    private static IEnumerable<Block> AllBlocks(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            yield return block;
            // Lists, tables and sections are walked depth-first, and each parent is yielded before
            // its children.
            IEnumerable<Block> nested = block switch
            {
                List list => list.ListItems.SelectMany(item => AllBlocks(item.Blocks)),
                Table table => table.RowGroups.SelectMany(group => group.Rows)
                    .SelectMany(row => row.Cells).SelectMany(cell => AllBlocks(cell.Blocks)),
                Section section => AllBlocks(section.Blocks),
                _ => Array.Empty<Block>()
            };
            foreach (var nestedBlock in nested)
            {
                yield return nestedBlock;
            }
        }
    }

    // ===== Baskı önizleme =====
    // Aktif sekmenin XPS kopyasını üretip yerinde gösterir — düzenleme alanı korunur, belge
    // yeniden yaratılmaz. Önizleme de sayfalanmış kopyadan üretilir.
    public void ShowPreview()
    {
        // Without an active tab there is nothing to preview.
        var shell = ActiveTab;
        if (shell is null)
        {
            return;
        }
        // The wait cursor is restored in the finally block even if building the XPS throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Any earlier package is unregistered and closed before a new one replaces it.
            ClosePreviewDocument();
            var paged = PagedCopy(shell.Editor.Document, DocumentDefaults.GetPageSize(shell.Editor.Document));

            // Geçici XPS paketi bellekte; belge PackageStore'a kaydedilir.
            _previewPackage = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            // A fresh GUID keeps each package URI unique, so the PackageStore registration does
            // not collide with an earlier one.
            _previewUri = new Uri($"pack://zenmetix-onizleme-{Guid.NewGuid():N}.xps");
            PackageStore.AddPackage(_previewUri, _previewPackage);
            // The XpsDocument is created against the URI registered in PackageStore.
            var xpsDocument = new XpsDocument(_previewPackage, CompressionOption.NotCompressed, _previewUri.AbsoluteUri);
            XpsDocument.CreateXpsDocumentWriter(xpsDocument).Write(
                new HeaderFooterPaginator(((IDocumentPaginatorSource)paged).DocumentPaginator, shell.Editor.Document));
            // The viewer shows fixed pages read back from the package, so the preview cannot
            // change the editor's document.
            PreviewViewer.Document = xpsDocument.GetFixedDocumentSequence();
            PreviewTitle.Text = $"{shell.Name} — {PreviewViewer.PageCount} sayfa. Yazdırıldığında sayfalar böyle görünür.";
            IsPreviewing = true;
            NoticeBar.Visibility = Visibility.Collapsed; // önizlemenin üstünde bildirim çubuğu kalmasın
            PreviewPanel.Visibility = Visibility.Visible;
            Tabs.Visibility = Visibility.Collapsed;   // üstteki sekmeleri gizle
            // DocumentViewer.Zoom is a percentage, so _zoom is multiplied by 100 to match.
            PreviewViewer.Zoom = _zoom * 100;
            HidePreviewSearchBox();
            PreviewViewer.Focus();
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Leaves preview mode and gives the editor focus again. Calling it when no preview is open
    /// does nothing.
    /// </summary>
    public void HidePreview()
    {
        if (!IsPreviewing)
        {
            return;
        }
        IsPreviewing = false;
        PreviewPanel.Visibility = Visibility.Collapsed;
        PreviewViewer.Document = null;
        // The viewer is detached before the package it reads from is closed.
        ClosePreviewDocument();
        UpdateEmptyState();
        UpdateNotice();
        FocusEditor();
    }

    // Önizleme XPS paketini kayıttan çıkarır ve kapatır.
    private void ClosePreviewDocument()
    {
        // With no preview open, both fields are null and this does nothing.
        if (_previewUri is not null)
        {
            PackageStore.RemovePackage(_previewUri);
        }
        _previewPackage?.Close();
        _previewPackage = null;
        _previewUri = null;
    }

    // ===== Önizleme durumu bağımlılık özellikleri =====
    public bool IsPreviewing
    {
        // Backed by a dependency property so that bindings and triggers can react to preview mode.
        get => (bool)GetValue(IsPreviewingProperty);
        private set => SetValue(IsPreviewingProperty, value);
    }

    public bool CanEdit
    {
        get => (bool)GetValue(CanEditProperty);
        private set => SetValue(CanEditProperty, value);
    }

    /// <summary>
    /// Editing is allowed only when a document is open and no preview is showing.
    /// </summary>
    private void UpdateCanEdit() => CanEdit = HasDocument && !IsPreviewing;

    /// <summary>
    /// One button toggles between showing and hiding the preview.
    /// </summary>
    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (IsPreviewing)
        {
            HidePreview();
        }
        else
        {
            ShowPreview();
        }
    }

    private void ClosePreview_Click(object sender, RoutedEventArgs e) => HidePreview();

    // DocumentViewer'ın arama çubuğunu (PART_FindToolBarHost) önizlemede gizle.
    private void HidePreviewSearchBox()
    {
        // ApplyTemplate makes the template parts exist before FindName looks for one; if the part
        // is absent, nothing is hidden.
        PreviewViewer.ApplyTemplate();
        if (PreviewViewer.Template.FindName("PART_FindToolBarHost", PreviewViewer)
            is FrameworkElement findHost)
        {
            findHost.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Escape closes the preview and is marked handled so it goes no further.
    /// </summary>
    private void PreviewViewer_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            HidePreview();
            e.Handled = true;
        }
    }
}
