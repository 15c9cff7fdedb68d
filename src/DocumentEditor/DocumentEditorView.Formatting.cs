using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Görünümün diğer parçalarının çağırdığı ama hiçbirinde bulunmayan üyeler: büyük/küçük harf,
/// biçim boyacısı, köprüler, açılır menüler, içindekiler, üst/alt bilgi, gezinti bölmesi,
/// madde/numara düğmeleri ve satır aralığı menüsü.
/// </summary>
public partial class DocumentEditorView
{
    // ------------------------------------------------------------ büyük/küçük harf

    /// <summary>Shift+F3: küçük → BÜYÜK → Her Sözcük → küçük.</summary>
    private void ChangeCase() => ChangeCase(null);

    /// <summary>
    /// Seçimin harflerini değiştirir; seçim yoksa imlecin altındaki sözcüğü. Metin parça parça
    /// değiştirildiği için her parçanın biçimi kalır. null, Shift+F3 gibi sırayla değiştirir.
    /// </summary>
    private void ChangeCase(CaseMode? mode)
    {
        if (ActiveTab is null) return;
        if (Editor.Selection.IsEmpty)
        {
            var word = WordAt(Editor.CaretPosition);
            Editor.Selection.Select(word.Start, word.End);
        }
        var text = Editor.Selection.Text;
        if (text.Trim().Length == 0) return;

        var target = mode ?? (text == text.ToLower(Turkish) ? CaseMode.Upper
            : text == text.ToUpper(Turkish) ? CaseMode.Title
            : CaseMode.Lower);
        var changed = target switch
        {
            CaseMode.Sentence => SentenceCase(text),
            CaseMode.Lower => text.ToLower(Turkish),
            CaseMode.Upper => text.ToUpper(Turkish),
            CaseMode.Title => TitleCase(text),
            _ => new string(text.Select(c => char.IsUpper(c) ? char.ToLower(c, Turkish) : char.ToUpper(c, Turkish)).ToArray()),
        };
        ReplaceKeepingFormat(new TextRange(Editor.Selection.Start, Editor.Selection.End), changed);
        Editor.Focus();
        Remember(() => ChangeCase(mode));
    }

    // ------------------------------------------------------------ biçim boyacısı

    /// <summary>Seçimin (ya da imlecin) karakter biçimi ve paragrafı.</summary>
    private PaintedFormat CaptureFormat()
    {
        var character = new Dictionary<DependencyProperty, object>();
        foreach (var property in CharacterProperties)
        {
            // A mixed selection gives UnsetValue for that property, which is then not copied.
            var value = Editor.Selection.GetPropertyValue(property);
            if (value != DependencyProperty.UnsetValue)
                character[property] = value;
        }
        return new PaintedFormat(character, Editor.Selection.Start.Paragraph ?? Editor.CaretPosition.Paragraph!);
    }

    /// <summary>Biçimi seçime uygular: karakter biçimi seçili metne (seçim yoksa sözcüğe), paragraf biçimi seçili paragraflara.</summary>
    private void ApplyFormat(PaintedFormat format)
    {
        if (ActiveTab is null) return;
        Editor.BeginChange();
        if (Editor.Selection.IsEmpty)
        {
            var word = WordAt(Editor.CaretPosition);
            Editor.Selection.Select(word.Start, word.End);
        }
        foreach (var (property, value) in format.Character)
            Editor.Selection.ApplyPropertyValue(property, value);
        var source = format.Paragraph;
        foreach (var paragraph in SelectedParagraphs().Where(p => p != source))
        {
            paragraph.TextAlignment = source.TextAlignment;
            paragraph.TextIndent = source.TextIndent;
            paragraph.Margin = source.Margin;
            paragraph.LineHeight = source.LineHeight;
            paragraph.LineStackingStrategy = source.LineStackingStrategy;
            paragraph.SetValue(DocumentDefaults.StyleIdProperty, source.GetValue(DocumentDefaults.StyleIdProperty));
        }
        Editor.EndChange();
        UpdateToolbar();
        MarkDirty();
        SchedulePagination();
        Remember(() => ApplyFormat(format));
    }

    /// <summary>Tek tık: biçimi alır, bir kez uygulanır. Yeniden tıklamak boyacıyı kapatır.</summary>
    private void FormatPainter_Click(object sender, RoutedEventArgs e)
    {
        // The second click of a double click arrives after MouseDoubleClick has turned the sticky
        // painter on; it must not turn it off again.
        if (_painterDoubleClicked)
        {
            _painterDoubleClicked = false;
            FormatPainterButton.IsChecked = true;
            return;
        }
        if (_painterActive)
        {
            StopPainter();
            return;
        }
        StartPainter(sticky: false);
    }

    /// <summary>Çift tık: boyacı Esc'ye ya da yeniden tıklanana kadar açık kalır.</summary>
    private void FormatPainter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        _painterDoubleClicked = true;
        StartPainter(sticky: true);
    }

    private void StartPainter(bool sticky)
    {
        if (ActiveTab is not { } tab)
        {
            FormatPainterButton.IsChecked = false;
            return;
        }
        _painterFormat = CaptureFormat();
        _painterActive = true;
        _painterSticky = sticky;
        FormatPainterButton.IsChecked = true;
        tab.Pages.Cursor = Cursors.Pen;
        Editor.Focus();
    }

    private void StopPainter()
    {
        _painterActive = false;
        _painterSticky = false;
        FormatPainterButton.IsChecked = false;
        foreach (var tab in _tabs)
            tab.Pages.Cursor = Cursors.IBeam;
    }

    /// <summary>Fare bırakıldığında, seçim kesinleşince boyacı uygulanır; tek kullanımlıksa kapanır.</summary>
    private void ApplyPainterAfterMouse()
    {
        if (!_painterActive || _painterFormat is not { } format) return;
        ApplyFormat(format);
        if (!_painterSticky)
            StopPainter();
    }

    // ------------------------------------------------------------ köprüler

    /// <summary>Konumu içeren köprü; yoksa null.</summary>
    private static Hyperlink? HyperlinkAt(TextPointer position)
    {
        for (var node = position.Parent; node is TextElement element; node = element.Parent)
        {
            if (element is Hyperlink link)
                return link;
        }
        return null;
    }

    /// <summary>Konumdaki köprüyü varsayılan programla açar; köprü yoksa false.</summary>
    private bool FollowHyperlink(TextPointer position)
    {
        if (HyperlinkAt(position)?.NavigateUri is not { } uri) return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(Window.GetWindow(this), "Bağlantı açılamadı: " + ex.Message, "Köprü",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return true;
    }

    /// <summary>Köprüyü kaldırır, metni yerinde bırakır (tek geri alma adımı).</summary>
    private void RemoveHyperlink(Hyperlink link)
    {
        var siblings = link.Parent switch
        {
            Paragraph paragraph => paragraph.Inlines,
            Span span => span.Inlines,
            _ => null,
        };
        if (siblings is null) return;
        Editor.BeginChange();
        foreach (var inline in link.Inlines.ToList())
        {
            link.Inlines.Remove(inline);
            siblings.InsertBefore(link, inline);
        }
        siblings.Remove(link);
        Editor.EndChange();
        Editor.Focus();
        MarkDirty();
    }

    /// <summary>
    /// Ctrl+K: imleç bir köprüdeyse onu düzenler; yoksa seçimi köprü yapar ya da imlece yeni bir
    /// köprü ekler.
    /// </summary>
    private void InsertHyperlink()
    {
        if (ActiveTab is null) return;
        var existing = HyperlinkAt(Editor.Selection.Start);
        var text = existing != null
            ? new TextRange(existing.ContentStart, existing.ContentEnd).Text
            : Editor.Selection.Text;
        var address = existing?.NavigateUri?.ToString() ?? (LooksLikeAddress(text.Trim()) ? text.Trim() : "");
        var dialog = new HyperlinkDialog(text, address, existing != null || Editor.Selection.IsEmpty)
        {
            Owner = Window.GetWindow(this),
        };
        if (dialog.ShowDialog() != true || dialog.Address is not { } uri) return;

        Editor.BeginChange();
        if (existing != null)
        {
            existing.NavigateUri = uri;
            if (dialog.LinkText.Length > 0 && dialog.LinkText != text)
            {
                existing.Inlines.Clear();
                existing.Inlines.Add(new Run(dialog.LinkText));
            }
        }
        else
        {
            var link = Editor.Selection.IsEmpty
                ? new Hyperlink(new Run(dialog.LinkText), Editor.CaretPosition)
                : new Hyperlink(Editor.Selection.Start, Editor.Selection.End);
            link.NavigateUri = uri;
            StyleLink(link);
            Editor.CaretPosition = link.ElementEnd;
        }
        Editor.EndChange();
        Editor.Focus();
        MarkDirty();
    }

    /// <summary>Köprü görünümü: mavi ve altı çizili.</summary>
    private static void StyleLink(Hyperlink link)
    {
        link.Foreground = LinkBrush;
        link.TextDecorations = TextDecorations.Underline;
    }

    /// <summary>Web adresi (http://, https://, www.) ya da e-posta gibi görünen sözcük.</summary>
    private static bool LooksLikeAddress(string word)
    {
        if (word.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || word.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return word.Length > word.IndexOf("//", StringComparison.Ordinal) + 2;
        if (word.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            return word.IndexOf('.', 4) > 4;
        return System.Text.RegularExpressions.Regex.IsMatch(word, @"^[^@\s/]+@[^@\s/]+\.[A-Za-z]{2,}$");
    }

    // ------------------------------------------------------------ menüler

    /// <summary>Menüyü düğmenin altında açar.</summary>
    private static void ShowMenu(ContextMenu menu, FrameworkElement target)
    {
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void LineSpacing_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        foreach (var multiple in new[] { 1.0, 1.15, 1.5, 2.0, 2.5, 3.0 })
            menu.Items.Add(MenuAction(multiple.ToString("0.0#", Turkish), () => ApplyLineSpacing(multiple), asChange: false));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("Paragraftan önce boşluk ekle / kaldır", ToggleSpaceBefore, asChange: false));
        menu.Items.Add(MenuAction("Paragraftan sonra boşluk ekle / kaldır", ToggleSpaceAfter, asChange: false));
        ShowMenu(menu, (FrameworkElement)sender);
    }

    // ------------------------------------------------------------ listeler

    private void ToggleBullets_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is null) return;
        EditingCommands.ToggleBullets.Execute(null, Editor);
        Editor.Focus();
        UpdateToolbar();
    }

    private void ToggleNumbering_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is null) return;
        EditingCommands.ToggleNumbering.Execute(null, Editor);
        Editor.Focus();
        UpdateToolbar();
    }

    // ------------------------------------------------------------ başlıklar: gezinti ve içindekiler

    /// <summary>Belgedeki başlıklar (Konu Başlığı ve Başlık 1–4), içindekiler tablosunun kendisi hariç.</summary>
    private List<HeadingEntry> Headings(bool withTitle)
    {
        var toc = Editor.Document.Blocks.FirstOrDefault(b => Equals(b.Tag, TocTag)) as Section;
        var result = new List<HeadingEntry>();
        foreach (var paragraph in AllParagraphs(Editor.Document.Blocks))
        {
            var id = DocumentDefaults.StyleOf(paragraph)?.Id;
            int level;
            if (id is { Length: 8 } && id.StartsWith("Heading") && char.IsDigit(id[7]))
                level = id[7] - '1';
            else if (withTitle && id == "Title")
                level = 0;
            else
                continue;
            if (toc != null && toc.Blocks.Contains(paragraph)) continue;
            var text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim();
            if (text.Length > 0)
                result.Add(new HeadingEntry(paragraph, text, level));
        }
        return result;
    }

    /// <summary>Gezinti bölmesi açıksa başlık listesini yeniler.</summary>
    private void RefreshNavigation()
    {
        if (NavigationPane.Visibility != Visibility.Visible) return;
        NavigationList.ItemsSource = ActiveTab is null ? null : Headings(withTitle: true);
    }

    private void Navigation_Click(object sender, RoutedEventArgs e)
    {
        NavigationPane.Visibility = NavigationButton.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RefreshNavigation();
    }

    /// <summary>Seçilen başlığa gider.</summary>
    private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavigationList.SelectedItem is not HeadingEntry entry || ActiveTab is null) return;
        if (!entry.Paragraph.ContentStart.IsInSameDocument(Editor.Document.ContentStart)) return;
        Editor.Focus();
        Editor.Selection.Select(entry.Paragraph.ContentStart, entry.Paragraph.ContentStart);
        KeepCaretVisible();
    }

    /// <summary>
    /// İçindekiler tablosunu imlecin olduğu yere ekler ya da var olanı günceller: her başlık,
    /// düzeyine göre girintili, sekmeden sonra sayfa numarasıyla.
    /// </summary>
    private void InsertTableOfContents()
    {
        var headings = Headings(withTitle: false);
        if (headings.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                "Belgede başlık yok. İçindekiler için bölüm başlıklarına Başlık 1, 2 ya da 3 stilini verin.",
                "İçindekiler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var tab = ActiveTab!;
        var toc = new Section { Tag = TocTag };
        toc.Blocks.Add(new Paragraph(new Run("İçindekiler"))
        {
            FontSize = DocumentDefaults.PtToPx(16),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, DocumentDefaults.PtToPx(8)),
        });
        foreach (var heading in headings)
        {
            var page = LineTop(heading.Paragraph.ContentStart) is { } top ? 1 + tab.PageBreaks.Count(y => y <= top + 1) : 1;
            toc.Blocks.Add(new Paragraph(new Run($"{heading.Text}\t{page}"))
            {
                Margin = new Thickness(DocumentDefaults.CmToPx(0.6) * heading.Level, 0, 0, DocumentDefaults.PtToPx(3)),
            });
        }

        if (Editor.Document.Blocks.FirstOrDefault(b => Equals(b.Tag, TocTag)) is { } old)
        {
            Editor.Document.Blocks.InsertBefore(old, toc);
            Editor.Document.Blocks.Remove(old);
        }
        else
        {
            InsertBlockAfterCaret(toc);
        }
        SchedulePagination();
    }

    /// <summary>Üst bilgi / alt bilgi penceresi; onaylanırsa belgeye yazılır ve sayfalar yeniden çizilir.</summary>
    private void ShowHeaderFooter()
    {
        if (ActiveTab is not { } tab) return;
        var dialog = new HeaderFooterDialog(Editor.Document) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        dialog.ApplyTo(Editor.Document);
        MarkDirty();
        RefreshPageLayout(tab);
    }
}
