/*
 * Assembles one PDF from pages of any number of opened PDFs and images; each image is first turned
 * into a one-page PDF. Every opened PdfSource is kept in _sources. Each page is a PdfPageItem in
 * _pages, which is bound to PageList. Moving, rotating, cloning, deleting, overlays and OCR change
 * only these items and mark the document dirty. Nothing is written until Save or Split passes a
 * copy of the list and the current options to PdfWriter. Long work runs through RunAsync, which
 * sets IsBusy and disables the workspace; opening, saving and splitting return early while it is
 * set.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.PdfTools;

/// <summary>
/// PDF Araçları'nın görünümü: sayfa listesi (sırala, döndür, çoğalt, sil), seçili sayfanın
/// önizlemesi ve üzerine eklenen metin/görseller, OCR, kaydetme seçenekleri ve bölme.
/// Sayfalar birden çok kaynaktan gelebilir; kaydedince tek belge olur.
/// </summary>
public partial class PdfToolsView : UserControl
{
    /// <summary>
    /// IsImage compares these extensions without regard to case, and matching files are opened as
    /// image pages.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp"];
    private const string ImageFilter = "Resim dosyaları|*.png;*.jpg;*.jpeg;*.bmp";

    /// <summary>
    /// The host gives the owner window for dialogs and the status line.
    /// </summary>
    private readonly IModuleHost _host;
    private readonly ObservableCollection<PdfPageItem> _pages = [];
    /// <summary>
    /// Sources stay open until Shutdown, even after all their pages are deleted, because pages and
    /// their clones read from them.
    /// </summary>
    private readonly List<PdfSource> _sources = [];
    /// <summary>
    /// Set by every edit and cleared by a successful save and by Shutdown. ConfirmDiscard reads it.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Holds the first file of a replacing open or the last saved path. The save dialog and split
    /// file names are based on it.
    /// </summary>
    private string? _documentPath;
    // Önizlemesi gösterilen sayfa; eski bir çizim sonucu yeni seçimin üzerine yazılmasın diye sayılır.
    private PdfPageItem? _previewItem;
    /// <summary>
    /// Raised on each ShowPreview call, so a render that finishes late can tell that it is out of
    /// date.
    /// </summary>
    private int _previewVersion;
    // Sayfaya bir sonraki tıklamada yerleştirilecek ek (sayfa kesri cinsinden sol üst köşe alır).
    private Func<Point, PdfOverlay>? _placing;

    public PdfToolsView(IModuleHost host)
    {
        _host = host;
        InitializeComponent();
        PageList.ItemsSource = _pages;
    }

    public bool IsBusy { get; private set; }

    // --- Açma -----------------------------------------------------------------------------------

    /// <summary>
    /// PDF'leri (ve resimleri, birer sayfa olarak) açar. <paramref name="append"/> false ise
    /// açık belge kapatılıp yerine yenisi gelir; true ise sayfalar listenin sonuna eklenir.
    /// </summary>
    public async Task OpenFilesAsync(IEnumerable<string> paths, bool append)
    {
        var files = paths.ToList();
        // Appending skips the confirmation because nothing open is discarded.
        if (IsBusy || files.Count == 0 || (!append && !ConfirmDiscard())) return;

        await RunAsync("Açılıyor…", async () =>
        {
            var opened = new List<PdfSource>();
            foreach (var path in files)
            {
                // Files load one at a time, and a null result (password cancelled) is skipped. A
                // read error aborts the batch, RunAsync shows it, and nothing from the batch is
                // added.
                var source = await LoadAsync(path);
                if (source is not null) opened.Add(source);
            }
            // When every file was cancelled, the open document is left as it was, because Shutdown
            // has not run yet.
            if (opened.Count == 0) return;

            if (!append)
            {
                // The old document is closed only after the new files have loaded.
                Shutdown();
                _documentPath = opened[0].Path;
            }
            var added = new List<PdfPageItem>();
            foreach (var source in opened)
            {
                _sources.Add(source);
                for (int i = 0; i < source.PageCount; i++) added.Add(new PdfPageItem(source, i));
            }
            foreach (var item in added) _pages.Add(item);
            // Tek bir PDF'i açmak belgeyi değiştirmez; birleştirme ve resimden sayfa değiştirir.
            _dirty = append || opened.Count > 1 || IsImage(opened[0].Path);
            Renumber();
            // A page is selected only when none is, so appending keeps the current selection.
            if (PageList.SelectedItem is null) PageList.SelectedIndex = 0;
            _host.SetStatus($"{_pages.Count} sayfa");
            // Thumbnails are not awaited, so RunAsync finishes and the workspace unlocks while
            // they are still drawing.
            _ = RenderThumbnailsAsync(added);
        });
    }

    private async Task<PdfSource?> LoadAsync(string path)
    {
        // The whole file is read into memory before any parsing.
        byte[] bytes = await File.ReadAllBytesAsync(path);
        // Bir resim tek sayfalık bir PDF'e çevrilir ve öyle eklenir.
        if (IsImage(path)) bytes = await Task.Run(() => PdfWriter.ImageToPdf(bytes));
        // The first attempt uses no password. Each PdfPasswordException asks for one, and Missing
        // chooses between the "protected" and the "wrong password" prompts. Cancelling returns
        // null.
        string? password = null;
        while (true)
        {
            try
            {
                return await PdfSource.OpenAsync(path, bytes, password);
            }
            catch (PdfPasswordException ex)
            {
                password = AskPassword(Path.GetFileName(path), ex.Missing);
                if (password is null) return null;
            }
        }
    }

    private string? AskPassword(string name, bool missing)
    {
        var box = new PasswordBox { Margin = new Thickness(0, 8, 0, 12), MinWidth = 280 };
        var ok = new Button { Content = "Aç", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "İptal", IsCancel = true, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
        var window = new Window
        {
            Title = "Parola", Owner = _host.Window, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Children =
                {
                    new TextBlock { Text = missing ? $"\"{name}\" parola korumalı. Parolayı girin:" : $"\"{name}\" için parola yanlış. Yeniden deneyin:" },
                    box,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
                },
            },
        };
        // OK sets DialogResult to true. The cancel button closes through IsCancel, so ShowDialog
        // returns false and the method returns null.
        ok.Click += (_, _) => window.DialogResult = true;
        window.Loaded += (_, _) => box.Focus();
        return window.ShowDialog() == true ? box.Password : null;
    }

    private async Task RenderThumbnailsAsync(IEnumerable<PdfPageItem> items)
    {
        // Pages are drawn one after another at size 130. ObjectDisposedException means Shutdown
        // disposed the source, so the rest are skipped. Any other error leaves that page without a
        // thumbnail.
        foreach (var item in items)
        {
            try
            {
                item.Thumbnail = await item.Source.RenderAsync(item.Index, 130);
            }
            catch (ObjectDisposedException)
            {
                return; // belge bu arada kapatıldı
            }
            catch (Exception)
            {
                // Çizilemeyen sayfa küçük resimsiz kalır.
            }
        }
    }

    private static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private void Open_Click(object sender, RoutedEventArgs e) => _ = PickAndOpenAsync(append: false);
    private void AddPdf_Click(object sender, RoutedEventArgs e) => _ = PickAndOpenAsync(append: true);

    private Task PickAndOpenAsync(bool append)
    {
        var dialog = new OpenFileDialog { Title = append ? "PDF Ekle" : "PDF Aç", Filter = "PDF dosyaları|*.pdf", Multiselect = true };
        // Cancelling the dialog returns a finished task and changes nothing.
        return dialog.ShowDialog(_host.Window) == true ? OpenFilesAsync(dialog.FileNames, append) : Task.CompletedTask;
    }

    private void AddImagePage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Resimden Sayfa Ekle", Filter = ImageFilter, Multiselect = true };
        if (dialog.ShowDialog(_host.Window) == true) _ = OpenFilesAsync(dialog.FileNames, append: true);
    }

    private void View_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        // Only PDFs and images are kept. An empty result makes OpenFilesAsync return at once.
        var accepted = files.Where(f => IsImage(f) || Path.GetExtension(f).Equals(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        // A drop adds to the pages already open, or opens a new document when the list is empty.
        _ = OpenFilesAsync(accepted, append: _pages.Count > 0);
    }

    // --- Sayfa listesi ----------------------------------------------------------------------------

    private List<PdfPageItem> Selected() => PageList.SelectedItems.Cast<PdfPageItem>().OrderBy(_pages.IndexOf).ToList();

    private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int step)
    {
        var selected = Selected();
        if (selected.Count == 0) return;
        // Seçili sayfalar birlikte kayar; kenara dayanan blok yerinde kalır.
        if (step < 0 ? _pages.IndexOf(selected[0]) == 0 : _pages.IndexOf(selected[^1]) == _pages.Count - 1) return;
        // Moving up walks the selection from the top and moving down walks it from the bottom, so
        // the block shifts as a unit. For example, with [A,B,C,D] and B and C selected, moving up
        // gives [B,C,A,D].
        foreach (var item in step < 0 ? selected : Enumerable.Reverse(selected))
        {
            int index = _pages.IndexOf(item);
            _pages.Move(index, index + step);
        }
        Changed();
    }

    private void RotateLeft_Click(object sender, RoutedEventArgs e) => Rotate(-90);
    private void RotateRight_Click(object sender, RoutedEventArgs e) => Rotate(90);

    private void Rotate(int degrees)
    {
        var selected = Selected();
        if (selected.Count == 0) return;
        // Degrees add up without being reduced: a left turn from 0 gives −90, and three right
        // turns give 270.
        foreach (var item in selected) item.Rotation += degrees;
        Changed();
        // Only the preview's angle and overlays are updated; the page is not drawn again.
        ShowPreview(_previewItem, rerender: false);
    }

    private void Clone_Click(object sender, RoutedEventArgs e)
    {
        var selected = Selected();
        if (selected.Count == 0) return;
        // Her kopya kendi sayfasının hemen arkasına girer.
        var copies = new List<PdfPageItem>();
        // Each copy is inserted right after its original, so [A,B] with both selected becomes
        // [A,A',B,B'].
        foreach (var item in Enumerable.Reverse(selected))
        {
            var copy = item.Clone();
            copies.Add(copy);
            _pages.Insert(_pages.IndexOf(item) + 1, copy);
        }
        Changed();
        // Küçük resmi henüz çizilmemiş bir sayfanın kopyası kendi küçük resmini alır.
        _ = RenderThumbnailsAsync(copies.Where(c => c.Thumbnail is null).ToList());
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var selected = Selected();
        if (selected.Count == 0) return;
        // Holds the list position of the topmost selected page. After deleting pages 4 and 5 of 5,
        // min(3, 2) selects the new last page.
        int first = _pages.IndexOf(selected[0]);
        foreach (var item in selected) _pages.Remove(item);
        Changed();
        // Önizleme silinen sayfada kalmasın: yerine gelen sayfa seçilir.
        if (_pages.Count > 0) PageList.SelectedIndex = Math.Min(first, _pages.Count - 1);
    }

    private void Changed()
    {
        _dirty = true;
        Renumber();
    }

    private void Renumber()
    {
        // Numbers are 1-based list positions. An empty list shows the hint and clears the preview.
        for (int i = 0; i < _pages.Count; i++) _pages[i].Number = i + 1;
        EmptyHint.Visibility = _pages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_pages.Count == 0) ShowPreview(null, rerender: true);
    }

    // --- Önizleme ve ekler ----------------------------------------------------------------------

    private void PageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting the page already previewed, or clearing the selection, leaves the preview as
        // it is.
        if (PageList.SelectedItem is PdfPageItem item && !ReferenceEquals(item, _previewItem))
            ShowPreview(item, rerender: true);
    }

    private async void ShowPreview(PdfPageItem? item, bool rerender)
    {
        _previewItem = item;
        // Example: selecting page 1 gives version 1, then page 2 gives version 2 before page 1 has
        // drawn. Page 1's image then arrives with 1 ≠ 2 and is dropped.
        int version = ++_previewVersion;
        if (item is null)
        {
            PreviewImage.Source = null;
            OverlayCanvas.Children.Clear();
            return;
        }
        PreviewRotation.Angle = item.Rotation;
        // Without rerender, the existing image is reused unless there is none. A render error
        // clears the image only if this call is still current. OutOfMemoryException is not caught
        // here.
        if (rerender || PreviewImage.Source is null)
        {
            try
            {
                var image = await item.Source.RenderAsync(item.Index, 1200);
                if (version != _previewVersion) return;
                PreviewImage.Source = image;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (version == _previewVersion) PreviewImage.Source = null;
                return;
            }
        }
        DrawOverlays();
    }

    /// <summary>
    /// Overlay positions are fractions of the host size, so a resize redraws them.
    /// </summary>
    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => DrawOverlays();

    /// <summary>Eklerin kutuları sayfanın görünen boyutunun kesri olduğundan her boyutta yeniden yerleşir.</summary>
    private void DrawOverlays()
    {
        // Nothing is drawn without a page, without an image, or before layout has given the host a
        // size.
        OverlayCanvas.Children.Clear();
        if (_previewItem is not { } item || PreviewImage.Source is null) return;
        double width = PreviewHost.ActualWidth, height = PreviewHost.ActualHeight;
        if (width <= 0 || height <= 0) return;
        foreach (var overlay in item.Overlays)
        {
            // Text size follows the preview scale: 12 points on a page 600 wide shown 300 wide
            // draws at 6, with a minimum of 1. Image overlays are sized from their box fractions.
            // Unknown overlay kinds become an empty Border.
            FrameworkElement element = overlay switch
            {
                TextOverlay text => new TextBlock
                {
                    Text = text.Text,
                    // Yazı boyutu punto cinsinden; önizlemenin ölçeğine göre küçülür.
                    FontSize = Math.Max(1, text.FontSize * width / item.DisplaySize.Width),
                    FontFamily = new FontFamily("Arial"),
                    Foreground = new SolidColorBrush(text.Color),
                },
                ImageOverlay image => new Image
                {
                    Source = Decode(image.Image),
                    Stretch = Stretch.Fill,
                    Width = image.Box.Width * width,
                    Height = image.Box.Height * height,
                },
                _ => new Border(),
            };
            // Box fractions are multiplied by the host size, so X = 0.5 at width 800 places the
            // element at 400.
            Canvas.SetLeft(element, overlay.Box.X * width);
            Canvas.SetTop(element, overlay.Box.Y * height);
            OverlayCanvas.Children.Add(element);
        }
    }

    /// <summary>
    /// OnLoad reads the whole stream while the bitmap is created.
    /// </summary>
    private static BitmapSource Decode(byte[] bytes) =>
        BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

    private void AddText_Click(object sender, RoutedEventArgs e)
    {
        string text = OverlayTextBox.Text.Trim();
        // The size is parsed with the current culture and must be positive.
        if (text.Length == 0 || !double.TryParse(OverlaySizeBox.Text, out var size) || size <= 0)
        {
            MessageBox.Show(_host.Window, "Eklenecek metni ve yazı boyutunu girin.", "PDF Araçları",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var color = (Color)ColorConverter.ConvertFromString((string)((ComboBoxItem)OverlayColorBox.SelectedItem).Tag);
        var lines = text.Replace("\r", "").Split('\n');
        // For "Onay" at size 20 on a 600×800 page, the box is 4×20×0.55/600 ≈ 0.073 wide and
        // 1×20×1.2/800 = 0.03 high.
        BeginPlacing(page => new Size(
            // Arial'de ortalama harf genişliği punto boyunun yarısı kadardır.
            lines.Max(l => l.Length) * size * 0.55 / page.Width,
            lines.Length * size * 1.2 / page.Height),
            (corner, box) => new TextOverlay(text, new Rect(corner, box), size, color));
    }

    private void AddStamp_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Görsel Ekle (imza, kaşe, logo)", Filter = ImageFilter };
        if (dialog.ShowDialog(_host.Window) != true) return;
        byte[] bytes;
        BitmapSource bitmap;
        try
        {
            // The file is read and decoded before placing begins, so a bad file is reported at
            // once.
            bytes = File.ReadAllBytes(dialog.FileName);
            bitmap = Decode(bytes);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_host.Window, ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Görsel sayfa genişliğinin dörtte biri kadar yerleşir; en-boy oranı korunur.
        BeginPlacing(page => new Size(0.25, 0.25 * page.Width * bitmap.PixelHeight / bitmap.PixelWidth / page.Height),
            (corner, box) => new ImageOverlay(bytes, new Rect(corner, box)));
    }

    private void BeginPlacing(Func<Size, Size> boxOf, Func<Point, Size, PdfOverlay> create)
    {
        if (_previewItem is not { } item)
        {
            MessageBox.Show(_host.Window, "Önce bir sayfa seçin.", "PDF Araçları", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The box is sized from the page that was previewed when placing began. The next canvas
        // click supplies the corner.
        _placing = corner => create(corner, boxOf(item.DisplaySize));
        OverlayCanvas.Cursor = Cursors.Cross;
        _host.SetStatus("Eklemek için sayfada bir yere tıklayın");
    }

    private void OverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_placing is null || _previewItem is not { } item) return;
        var point = e.GetPosition(OverlayCanvas);
        // The click point is turned into a fraction of the canvas size. The overlay is added to
        // the page previewed at click time, and placing mode ends.
        item.Overlays.Add(_placing(new Point(point.X / OverlayCanvas.ActualWidth, point.Y / OverlayCanvas.ActualHeight)));
        _placing = null;
        OverlayCanvas.Cursor = null;
        _dirty = true;
        DrawOverlays();
        _host.SetStatus($"Sayfa {item.Number}: {item.Overlays.Count} ek");
    }

    private void ClearOverlays_Click(object sender, RoutedEventArgs e)
    {
        var selected = Selected();
        // This also returns when nothing is selected, because All on an empty list is true.
        if (selected.All(p => p.Overlays.Count == 0)) return;
        foreach (var item in selected) item.Overlays = [];
        _dirty = true;
        DrawOverlays();
    }

    // --- OCR ------------------------------------------------------------------------------------

    private void Ocr_Click(object sender, RoutedEventArgs e)
    {
        if (_pages.Count == 0) return;
        var engine = PdfOcr.Engine();
        if (engine is null)
        {
            MessageBox.Show(_host.Window, "Bu bilgisayarda Windows metin tanıma (OCR) dili yüklü değil.",
                "PDF Araçları", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Seçim yoksa bütün sayfalar tanınır.
        var targets = Selected();
        // The target list is a snapshot, so edits made during recognition do not change it.
        if (targets.Count == 0) targets = [.. _pages];
        _ = RunAsync("Metin tanınıyor…", async () =>
        {
            int words = 0;
            // Pages are recognised one by one and each page's result is replaced. Progress is a
            // fraction: page 3 of 4 gives 0.75.
            for (int i = 0; i < targets.Count; i++)
            {
                var item = targets[i];
                item.Ocr = await PdfOcr.RecognizeAsync(engine, item.Source, item.Index);
                words += item.Ocr.Count;
                Progress.Value = (i + 1.0) / targets.Count;
            }
            // Recognised text is added to the file only when it is saved, so the document counts
            // as changed.
            _dirty = true;
            _host.SetStatus($"{targets.Count} sayfada {words} kelime tanındı ({PdfOcr.LanguageName(engine)}); kaydedince aranabilir metin olarak eklenir");
        });
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        // Satır numaraları her sayfada yeniden başladığı için metin sayfa sayfa birleştirilir.
        var text = string.Join(Environment.NewLine + Environment.NewLine,
            _pages.Where(p => p.Ocr is { Count: > 0 }).Select(p => PdfOcr.ToText(p.Ocr)));
        if (text.Length == 0)
        {
            MessageBox.Show(_host.Window, "Tanınmış metin yok. Önce \"Metin tanı (OCR)\" çalıştırın.", "PDF Araçları",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Clipboard.SetText(text);
        _host.SetStatus("Tanınan metin panoya kopyalandı");
    }

    // --- Kaydetme ve bölme ------------------------------------------------------------------------

    private PdfSaveOptions Options() => new()
    {
        PageNumbers = PageNumbersBox.IsChecked == true,
        Watermark = WatermarkBox.Text.Trim(),
        WatermarkOpacity = WatermarkOpacitySlider.Value,
        Compression = (PdfCompression)Math.Max(0, CompressionBox.SelectedIndex),
        UserPassword = UserPasswordBox.Password,
        OwnerPassword = OwnerPasswordBox.Password,
        AllowPrint = AllowPrintBox.IsChecked == true,
        AllowCopy = AllowCopyBox.IsChecked == true,
        AllowEdit = AllowEditBox.IsChecked == true,
    };

    private void Save_Click(object sender, RoutedEventArgs e) => _ = SaveAsync();

    private async Task SaveAsync()
    {
        // Returns while busy or when there is nothing to save.
        if (IsBusy || _pages.Count == 0) return;
        var dialog = new SaveFileDialog
        {
            Title = "PDF Kaydet",
            Filter = "PDF dosyaları|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(_documentPath ?? "belge") + ".pdf",
            InitialDirectory = Path.GetDirectoryName(_documentPath) ?? "",
        };
        if (dialog.ShowDialog(_host.Window) != true) return;
        string path = dialog.FileName;
        // The pages and options are copied on the UI thread before PdfWriter runs on a worker
        // thread.
        var pages = _pages.ToList();
        var options = Options();
        await RunAsync("Kaydediliyor…", async () =>
        {
            // Report is called from the worker thread and posts each progress value back to the UI
            // thread.
            var bytes = await Task.Run(() => PdfWriter.Build(pages, options, Report));
            // Kaynaklar bellekte tutulduğundan açılan dosyanın üzerine de yazılabilir.
            await File.WriteAllBytesAsync(path, bytes);
            // This runs only after a successful write. On failure, RunAsync shows the error and
            // _dirty keeps its value.
            _dirty = false;
            _documentPath = path;
            _host.SetStatus($"Kaydedildi: {Path.GetFileName(path)} ({bytes.Length / 1024.0:N0} KB)");
        });
    }

    private void Split_Click(object sender, RoutedEventArgs e) => _ = SplitAsync();

    private async Task SplitAsync()
    {
        if (IsBusy || _pages.Count == 0) return;
        // A null result means the text could not be read as ranges.
        var ranges = PdfWriter.ParseRanges(RangesBox.Text, _pages.Count);
        if (ranges is null)
        {
            MessageBox.Show(_host.Window, $"Aralıklar anlaşılamadı. Örnek: 1-3,5 (sayfalar 1-{_pages.Count}).",
                "PDF Araçları", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new OpenFolderDialog { Title = "Bölünen dosyaların kaydedileceği klasör" };
        if (dialog.ShowDialog(_host.Window) != true) return;
        var pages = _pages.ToList();
        var options = Options();
        string baseName = Path.GetFileNameWithoutExtension(_documentPath ?? "belge");
        await RunAsync("Bölünüyor…", async () =>
        {
            var parts = await Task.Run(() => PdfWriter.Split(pages, ranges, options));
            // Each part is paired with the range at the same index, and ranges are zero-based. (0,
            // 2) names the file "ad (1-3).pdf" and (4, 4) names it "ad (5).pdf".
            for (int i = 0; i < parts.Count; i++)
            {
                var (from, to) = ranges[i];
                string range = from == to ? $"{from + 1}" : $"{from + 1}-{to + 1}";
                await File.WriteAllBytesAsync(FreePath(dialog.FolderName, $"{baseName} ({range})"), parts[i]);
            }
            _host.SetStatus($"{parts.Count} dosya kaydedildi: {dialog.FolderName}");
        });
    }

    /// <summary>"ad.pdf" varsa "ad 2.pdf", "ad 3.pdf"…</summary>
    private static string FreePath(string folder, string name)
    {
        string path = Path.Combine(folder, name + ".pdf");
        // If "ad.pdf" and "ad 2.pdf" both exist, the result is "ad 3.pdf".
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} {n}.pdf");
        return path;
    }

    private void Report(double progress) => Dispatcher.BeginInvoke(() => Progress.Value = progress);

    // --- Ortak ----------------------------------------------------------------------------------

    private async Task RunAsync(string status, Func<Task> action)
    {
        // While the action runs, the workspace is disabled and progress starts at 0. Any exception
        // becomes an error box and a "Hata" status. The finally block always re-enables the
        // workspace and hides the progress bar.
        IsBusy = true;
        Workspace.IsEnabled = false;
        Progress.Value = 0;
        Progress.Visibility = Visibility.Visible;
        _host.SetStatus(status);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _host.SetStatus("Hata");
            MessageBox.Show(_host.Window, ex.Message, "PDF Araçları", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            Workspace.IsEnabled = true;
            Progress.Visibility = Visibility.Hidden;
        }
    }

    /// <summary>Kaydedilmemiş değişiklik varsa vazgeçmek için onay ister.</summary>
    public bool ConfirmDiscard() =>
        !_dirty || _pages.Count == 0
        || MessageBox.Show(_host.Window, "PDF Araçları'nda kaydedilmemiş değişiklikler var. Vazgeçilsin mi?", "Zenmetix",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Açık kaynakları kapatır ve listeyi boşaltır.</summary>
    public void Shutdown()
    {
        // Disposing the sources makes any thumbnail loop still running stop on
        // ObjectDisposedException. Renumber then shows the empty hint and clears the preview.
        _pages.Clear();
        foreach (var source in _sources) source.Dispose();
        _sources.Clear();
        _dirty = false;
        _placing = null;
        Renumber();
    }
}
