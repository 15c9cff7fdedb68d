/*
 * Exports the active presentation as slide images, a PDF or a printout, all drawn with the same
 * slide rendering used for preview. PDF and print first ask for page options in a modal dialog,
 * which returns a PageOptions value holding a layout key, 1-based slide numbers, and grayscale and
 * frame flags. Pages then yields one white canvas per output page. WritePdf lays out, rasterizes
 * and JPEG-encodes each canvas into a PDF page, while Print hands the same sequence to
 * PagePaginator, which pulls pages on demand. PageCount must match what Pages yields, because the
 * paginator reports that count before any page exists.
 */
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Zenmetix.App.Modules.Presentation.Render;
using Path = System.IO.Path;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Sunum dışa aktarma: resim, PDF, yazdırma. Sayfalar önizlemedeki slayt çizim hattından üretilir.</summary>
public static class Export
{
    /// <summary>
    /// Pairs each slide part with its 1-based position in document order, so the third slide gets
    /// number 3.
    /// </summary>
    static List<(SlidePart Slide, int Number)> Slides(PresentationSession session) =>
        [.. session.Document.Slides.Select((s, i) => (s.Part, i + 1))];

    /// <summary>
    /// The slide is drawn by SlideRenderer and snapshotted at the requested pixel width. In gray
    /// mode the bitmap is converted to 8-bit grayscale and frozen, which makes the converted bitmap
    /// immutable.
    /// </summary>
    static BitmapSource Render(PresentationSession session, SlidePart slide, int number, double width, bool gray = false)
    {
        var bmp = SlideList.Snapshot(SlideRenderer.Render(RenderContext.For(session.Document, session.Images, slide, number)), session.Document.SlideSize, width);
        if (!gray) return bmp;
        var g = new FormatConvertedBitmap(bmp, PixelFormats.Gray8, null, 0);
        g.Freeze();
        return g;
    }

    /// <summary>Uzantısız dosya adı; kayıtlı yol yoksa sunumun adından.</summary>
    static string BaseName(PresentationSession session) =>
        Path.GetFileNameWithoutExtension(session.Path ?? session.Name);

    /// <summary>Özel sayfa düzeni: ne basılacak (slayt / notlu slayt / dağıtı) ve hangi slaytlar.</summary>
    public static PageOptions? AskOptions(PresentationView view, string title, string action)
    {
        // With no active session there is nothing to export, and the null result is treated by
        // callers the same as a cancel.
        var session = view.Active;
        if (session is null) return null;
        var doc = session.Document;

        var layout = new ComboBox { Margin = new Thickness(0, 2, 0, 10) };
        (string Key, string Label)[] layouts =
        [
            ("slayt", "Tam sayfa slaytlar"),
            ("not", "Not sayfaları (slayt ve konuşmacı notları)"),
            ("dagitim1", "Dağıtım: sayfa başına 1 slayt"),
            ("dagitim2", "Dağıtım: sayfa başına 2 slayt"),
            ("dagitim3", "Dağıtım: sayfa başına 3 slayt (not satırlarıyla)"),
            ("dagitim4", "Dağıtım: sayfa başına 4 slayt"),
            ("dagitim6", "Dağıtım: sayfa başına 6 slayt"),
            ("dagitim9", "Dağıtım: sayfa başına 9 slayt"),
        ];
        // Only labels go into the combo box; the key is recovered later by SelectedIndex into the
        // layouts array, so the item order must match the array order.
        foreach (var l in layouts) layout.Items.Add(l.Label);
        layout.SelectedIndex = 0;

        var all = new RadioButton { Content = "Bütün slaytlar", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
        var current = new RadioButton { Content = "Geçerli slayt", Margin = new Thickness(0, 2, 0, 2) };
        var custom = new RadioButton { Content = "Slaytlar:", VerticalAlignment = VerticalAlignment.Center };
        var range = new TextBox { Width = 160, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Örnek: 1-3, 5, 8" };
        // Clicking or tabbing into the range box selects the custom option, so typing a range is
        // enough to use it.
        range.GotKeyboardFocus += (_, _) => custom.IsChecked = true;

        var hidden = new CheckBox { Content = "Gizli slaytları da ekle", Margin = new Thickness(0, 8, 0, 2) };
        var grayscale = new CheckBox { Content = "Gri tonlamalı", Margin = new Thickness(0, 2, 0, 2) };
        var frame = new CheckBox { Content = "Slaytları çerçevele", Margin = new Thickness(0, 2, 0, 2) };

        var ok = new Button { Content = action, IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 12, 8, 0),
            Padding = new Thickness(8, 2, 8, 2) };
        var cancel = new Button { Content = "Vazgeç", IsCancel = true, Width = 86, Margin = new Thickness(0, 12, 0, 0) };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Ne", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(layout);
        panel.Children.Add(new TextBlock { Text = "Hangi slaytlar", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(all);
        panel.Children.Add(current);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2),
            Children = { custom, range } });
        panel.Children.Add(hidden);
        panel.Children.Add(grayscale);
        panel.Children.Add(frame);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok, cancel } });

        var window = new Window { Title = title, Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            Owner = Window.GetWindow(view), ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        // Setting DialogResult closes the modal window; the cancel button closes it through
        // IsCancel without setting true.
        ok.Click += (_, _) => { window.DialogResult = true; };

        // Cancel, Esc or closing the window all leave DialogResult not true, so the caller gets
        // null.
        if (window.ShowDialog() != true) return null;

        var total = doc.Slides.Count;
        // If "current slide" is checked but the session has no current slide, the choice falls
        // through to the custom check and then to all slides.
        IEnumerable<int> selection = current.IsChecked == true && session.Current is { } cur ? new[] { doc.IndexOf(cur) + 1 }
            : custom.IsChecked == true ? ParseRange(range.Text, total)
            : Enumerable.Range(1, total);
        // Hidden slides are dropped only for the "all slides" choice with the hidden box
        // unchecked; slides picked explicitly stay even if hidden. The short-circuit also means
        // the index into Slides only happens in the all-slides case, where n runs over 1..total.
        var slides = selection.Where(n => hidden.IsChecked == true || current.IsChecked == true || custom.IsChecked == true
            || !doc.IsHidden(doc.Slides[n - 1].Part)).ToList();
        // An empty result, such as range text that matches no slide, returns null just like a
        // cancel.
        return slides.Count == 0 ? null : new PageOptions(layouts[layout.SelectedIndex].Key, slides,
            grayscale.IsChecked == true, frame.IsChecked == true);
    }

    /// <summary>"2, 4-7, 9" → sıralı, 1'den başlar; sığmayanlar atılır.</summary>
    public static List<int> ParseRange(string text, int count)
    {
        // The sorted set removes duplicates and orders the numbers. For example, "9, 2, 4-7, 4"
        // with count 6 gives 2, 4, 5, 6: 9 is out of range and 4-7 is clipped to 4-6.
        var set = new SortedSet<int>();
        foreach (var part in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Both a hyphen and an en dash separate range ends. A part with more than two ends,
            // such as "1-2-3", falls to the single-number parse, fails and is ignored.
            var ends = part.Split('-', '–');
            // Reversed ends like "7-4" work the same as "4-7" through Min and Max, and the loop
            // clamps to 1..count, so a range entirely outside the deck adds nothing.
            if (ends.Length == 2 && int.TryParse(ends[0], out var a) && int.TryParse(ends[1], out var b))
                for (var n = Math.Max(1, Math.Min(a, b)); n <= Math.Min(count, Math.Max(a, b)); n++) set.Add(n);
            else if (int.TryParse(part, out var one) && one is >= 1 && one <= count) set.Add(one);
        }
        // Empty or unparsable text yields an empty list.
        return [.. set];
    }

    /// <summary>Tek sayfanın genişlik × yüksekliği: tam sayfa slaytta slaydın kendi boyutu,
    /// diğer düzenlerde A4.</summary>
    public static Size PageSize(PresentationSession session, PageOptions options) =>
        options.Layout == "slayt"
            ? session.Document.SlideSize
            : new Size(A4.Width, A4.Height);

    /// <summary>
    /// A4 in WPF device-independent units: 210 / 25.4 × 96 ≈ 793.7 and 297 / 25.4 × 96 ≈ 1122.5.
    /// </summary>
    static readonly Size A4 = new(793.7, 1122.5); // 210 × 297 mm, 96 dpi

    /// <summary>Kaç sayfa basılacak: slayt sayısı, dağıtıda (sayfa başına k) yukarı yuvarlanmış.</summary>
    public static int PageCount(PageOptions options) =>
        options.Layout is "slayt" or "not" ? options.Slides.Count
            : (options.Slides.Count + PerPage(options) - 1) / PerPage(options);

    /// <summary>
    /// Reads the digits after the "dagitim" prefix, so "dagitim6" gives 6; it is only meaningful
    /// for handout keys. PageCount uses it for a ceiling division, for example 7 slides at 4 per
    /// page gives (7 + 3) / 4 = 2 pages.
    /// </summary>
    static int PerPage(PageOptions options) =>
        int.Parse(options.Layout["dagitim".Length..], System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Seçili slaytların sayfaları — aynı çizgiden hem PDF'e hem yazıcıya gider.
    /// Slayt numaraları tüm slaytlara göre: seçim "Geçerli slayt" olsa da 5. slayt hâlâ Slayt5.</summary>
    public static IEnumerable<FrameworkElement> Pages(PresentationSession session, PageOptions options, Size page, double imageWidth)
    {
        // This is an iterator, so nothing is built until the caller enumerates. Each yielded
        // canvas is a fresh page of size page.
        var doc = session.Document;
        (SlidePart Slide, int Number) Of(int n) => (doc.Slides[n - 1].Part, n);
        // Selected slide numbers map to parts while keeping their deck numbers, so rendering and
        // labels use the real position.
        var list = options.Slides.Select(Of).ToList();

        var title = BaseName(session);
        // The date is formatted once per call with Turkish month names, so every page shows the
        // same text.
        var date = DateTime.Now.ToString("d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        Canvas Page()
        {
            // The white background keeps rasterized and printed pages from being transparent.
            var c = new Canvas { Width = page.Width, Height = page.Height, Background = Brushes.White };
            return c;
        }
        void SlideImage(Canvas canvas, (SlidePart Slide, int Number) s, Rect r, bool frame)
        {
            // Stretch.Fill forces the render into the rectangle. Callers size rectangles with the
            // slide's aspect ratio, or, for full slides, with a page equal to the slide size, so
            // the slide is not distorted.
            var image = new Image
            {
                Source = Render(session, s.Slide, s.Number, imageWidth, options.Grayscale),
                Width = r.Width, Height = r.Height, Stretch = Stretch.Fill,
            };
            Canvas.SetLeft(image, r.X);
            Canvas.SetTop(image, r.Y);
            canvas.Children.Add(image);
            if (frame)
            {
                // The border is added after the image, so it draws on top of the slide's edge.
                var border = new Rectangle { Width = r.Width, Height = r.Height, Stroke = Brushes.Gray, StrokeThickness = 0.75 };
                Canvas.SetLeft(border, r.X);
                Canvas.SetTop(border, r.Y);
                canvas.Children.Add(border);
            }
        }
        // Üstte sunum adı ve tarih, altta sayfa numarası.
        void Header(Canvas canvas, int pageNumber)
        {
            // The title fills the left half starting 48 px in. The date is right-aligned in a
            // half-width box ending 48 px from the right edge; on A4 it starts at 348.85 and ends
            // at 745.7. The page number sits in the same column, 40 px above the bottom.
            Text(canvas, title, 48, 26, page.Width / 2, 11, TextAlignment.Left, Brushes.DimGray);
            Text(canvas, date, page.Width / 2 - 48, 26, page.Width / 2, 11, TextAlignment.Right, Brushes.DimGray);
            Text(canvas, pageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                page.Width / 2 - 48, page.Height - 40, page.Width / 2, 11, TextAlignment.Right, Brushes.DimGray);
        }

        // Height over width; for example, a 1280 × 720 slide gives 0.5625. All thumbnails use this
        // ratio to keep their proportions.
        var slideHeightRatio = doc.SlideSize.Height / doc.SlideSize.Width;
        if (options.Layout == "slayt")
            foreach (var s in list)
            {
                var canvas = Page();
                // A full-slide page has no header. The slide covers the whole page, whose size
                // PageSize sets equal to the slide size.
                SlideImage(canvas, s, new Rect(0, 0, page.Width, page.Height), options.Frame);
                yield return canvas;
            }
        else if (options.Layout == "not")
        {
            var pageNumber = 0;
            foreach (var s in list)
            {
                var canvas = Page();
                // One-inch (96 px) margins on each side; on A4 this leaves 601.7 px, and a 16:9
                // slide is then about 338.5 px tall.
                var width = page.Width - 96 * 2;
                var slideRect = new Rect(96, 96, width, width * slideHeightRatio);
                SlideImage(canvas, s, slideRect, true);
                // Vertical-tab characters in the notes text become line breaks so the TextBlock
                // wraps them as separate lines. The notes start 40 px below the slide.
                Text(canvas, doc.NotesText(s.Slide).Replace("\v", "\n"), 96, slideRect.Bottom + 40, width, 13);
                // Page numbers count output pages from 1, not slide numbers.
                Header(canvas, ++pageNumber);
                yield return canvas;
            }
        }
        else
        {
            var perPage = PerPage(options);
            // Each pass takes up to perPage slides, so the last page may be partly filled.
            for (var from = 0; from < list.Count; from += perPage)
            {
                var canvas = Page();
                // Page number from the batch start; for example, from = 8 with 4 per page gives
                // page 3.
                Header(canvas, from / perPage + 1);
                var batch = list.Skip(from).Take(perPage).ToList();

                // The left and right margin is 72 px. On A4 the content area is 793.7 − 144 =
                // 649.7 wide and 1122.5 − 70 − 80 = 972.5 tall.
                const double margin = 36 * 2;
                const double contentTop = 70;
                var areaWidth = page.Width - margin * 2;
                var areaHeight = page.Height - contentTop - 80;

                if (perPage == 3)
                {
                    // Three equal rows of about 324.2 px on A4. The thumbnail takes 48% of the
                    // width, about 311.9 px, which is about 175.4 px tall for a 16:9 slide,
                    // centred vertically in its row.
                    var rowHeight = areaHeight / 3;
                    for (var i = 0; i < batch.Count; i++)
                    {
                        var s = batch[i];
                        var rowTop = contentTop + i * rowHeight;
                        // Slayt solda; sağında not almak için 6 yatay çizgi.
                        var thumbWidth = areaWidth * 0.48;
                        var thumbHeight = thumbWidth * slideHeightRatio;
                        var imageTop = rowTop + (rowHeight - thumbHeight) / 2;
                        SlideImage(canvas, s, new Rect(margin, imageTop, thumbWidth, thumbHeight), true);
                        const int lines = 6;
                        for (var y = 0; y < lines; y++)
                        {
                            // Six note lines are spread over the thumbnail's height starting 10 px
                            // down and then shifted a further 8 px. They run from 24 px right of
                            // the thumbnail to the area's right edge.
                            var line = imageTop + 10 + y * (thumbHeight - 10) / lines;
                            canvas.Children.Add(new Line { X1 = margin + thumbWidth + 24, X2 = margin + areaWidth,
                                Y1 = line + 8, Y2 = line + 8, Stroke = Brushes.LightGray, StrokeThickness = 0.75 });
                        }
                    }
                }
                else
                {
                    // 1 or 2 per page use a single column, 4 or 6 use two columns, and 9 falls to
                    // the default of three. Rows are rounded up: 2→2, 4→2, 6→3, 9→3.
                    var columns = perPage switch { 1 or 2 or 3 => 1, 4 or 6 => 2, _ => 3 };
                    var rows = (int)Math.Ceiling(perPage / (double)columns);
                    var cellWidth = areaWidth / columns;
                    var cellHeight = areaHeight / rows;
                    // The thumbnail fits within 90% of the cell width and 86% of the cell height.
                    // For 4 per page on A4 with 16:9: cells are 324.85 × 486.25, min(292.4, 743.4)
                    // = 292.4 wide, 164.5 tall.
                    var thumbWidth = Math.Min(cellWidth * 0.9, cellHeight * 0.86 / slideHeightRatio);
                    var thumbHeight = thumbWidth * slideHeightRatio;
                    for (var i = 0; i < batch.Count; i++)
                    {
                        // Slides fill the grid row by row, left to right.
                        var row = i / columns;
                        var col = i % columns;
                        var x = margin + col * cellWidth + (cellWidth - thumbWidth) / 2;
                        var y = contentTop + row * cellHeight + (cellHeight - thumbHeight) / 2;
                        SlideImage(canvas, batch[i], new Rect(x, y, thumbWidth, thumbHeight), true);
                    }
                }
                yield return canvas;
            }
        }
    }

    /// <summary>PDF olarak dışa aktar: sayfa seçenekleri sorulur, kaydedince açılması önerilir.</summary>
    public static void Pdf(PresentationView view)
    {
        var session = view.Active;
        if (session is null) return;
        // Pending edits are committed first so the export reflects text still being typed.
        view.CommitPendingEdits();
        if (AskOptions(view, "PDF olarak dışa aktar", "Kaydet…") is not { } options) return;
        // The suggested name gets a notes or handout suffix. With no saved path, GetDirectoryName
        // yields null and the initial directory becomes empty.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "PDF olarak dışa aktar", Filter = "PDF|*.pdf",
            FileName = BaseName(session) + (options.Layout == "not" ? " (notlar)"
                : options.Layout.StartsWith("dagitim", StringComparison.Ordinal) ? " (dağıtım)" : ""),
            InitialDirectory = Path.GetDirectoryName(session.Path) ?? "", DefaultExt = ".pdf",
        };
        if (dialog.ShowDialog(Window.GetWindow(view)) != true) return;
        // A wait cursor is shown while writing. An exception still restores the cursor and then
        // propagates, skipping the open prompt.
        Mouse(() => WritePdf(session, dialog.FileName, options));
        // The saved PDF opens through the shell's file association only if the user answers Yes.
        if (MessageBox.Show(Window.GetWindow(view), "PDF kaydedildi. Şimdi açmak ister misiniz?",
                "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }

    /// <summary>
    /// The override cursor is cleared in finally, so it never stays stuck as a wait cursor.
    /// </summary>
    static void Mouse(Action action)
    {
        System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
        try { action(); } finally { System.Windows.Input.Mouse.OverrideCursor = null; }
    }

    /// <summary>Varsayılan düzen: bütün slaytlar, tam sayfa.</summary>
    public static void WritePdf(PresentationSession session, string path) =>
        WritePdf(session, path, new PageOptions("slayt", [.. Enumerable.Range(1, session.Document.Slides.Count)], false, false));

    /// <summary>PDF dışa aktarımı: aynı sayfalar (<see cref="Pages"/>) resme çevrilip JPEG olarak
    /// gömülür — ekranda, PDF'te ve baskıda aynı görünüm.</summary>
    public static void WritePdf(PresentationSession session, string path, PageOptions options)
    {
        // Full-slide pages use the slide's own size and all other layouts use A4, in
        // device-independent pixels.
        var page = PageSize(session, options);
        using var pdf = new PdfDocument();
        pdf.Info.Title = BaseName(session);
        pdf.Info.Creator = "Zenmetix";

        // Tam sayfa slaytta slayt resmi 2400 px genişlikte; not ve dağıtım sayfalarında 1600 px,
        // sayfa başına 6-9 slaytlı dağıtımda 900 px.
        var imageWidth = options.Layout == "slayt" ? 2400.0 : options.Layout is "dagitim9" or "dagitim6" ? 900 : 1600;
        // Full slides are rasterized so that the page is 2400 px wide. Other layouts use 2.2×, so
        // A4 becomes about 1746 × 2470 px. The DPI is scaled by the same factor, so the canvas in
        // DIPs fills the bitmap exactly.
        var scale = options.Layout == "slayt" ? 2400.0 / page.Width : 2.2; // rasterizasyon ölçeği
        foreach (var canvas in Pages(session, options, page, imageWidth))
        {
            // The canvas is not in any window, so it must be measured, arranged and laid out here;
            // otherwise its children would have no positions when rendered.
            canvas.Measure(page);
            canvas.Arrange(new Rect(page));
            canvas.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)Math.Round(page.Width * scale), (int)Math.Round(page.Height * scale),
                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bitmap.Render(canvas);
            BitmapSource pageImage = bitmap;
            if (options.Grayscale)
                pageImage = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0); // JPEG'e düşmeden önce — boya değil L kanalı
            var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            encoder.Frames.Add(BitmapFrame.Create(pageImage));
            // The JPEG is encoded into memory, and the stream is rewound so XImage reads from the
            // start.
            var ms = new MemoryStream();
            encoder.Save(ms);
            ms.Position = 0;

            var pdfPage = pdf.AddPage();
            // DIPs convert to points at 72/96; an A4 width of 793.7 becomes about 595.3 pt.
            pdfPage.Width = XUnit.FromPoint(page.Width * 72 / 96);
            pdfPage.Height = XUnit.FromPoint(page.Height * 72 / 96);
            using var gfx = XGraphics.FromPdfPage(pdfPage);
            using var image = XImage.FromStream(ms);
            // The page image is stretched over the whole PDF page, so its aspect matches the page
            // set above.
            gfx.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
        }
        // The file is written once, after every page has been added.
        pdf.Save(path);
    }

    /// <summary>Tuvale konumlu, satır kaydıran bir metin kutusu ekler.</summary>
    internal static void Text(Canvas canvas, string text, double x, double y, double width, double size,
        TextAlignment align = TextAlignment.Left, Brush? brush = null)
    {
        // Text wraps within the given width and has no height limit, so long text keeps growing
        // downward.
        var t = new TextBlock { Text = text, FontSize = size, Width = width, TextAlignment = align, TextWrapping = TextWrapping.Wrap,
            Foreground = brush ?? Brushes.Black, FontFamily = new FontFamily("Segoe UI") };
        Canvas.SetLeft(t, x);
        Canvas.SetTop(t, y);
        canvas.Children.Add(t);
    }

    // ── Resim olarak kaydet ──

    public static void Images(PresentationView view)
    {
        var session = view.Active;
        if (session is null) return;
        view.CommitPendingEdits();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Slaytları resim olarak kaydet",
            Filter = "PNG resmi|*.png|JPEG resmi|*.jpg",
            FileName = BaseName(session),
            InitialDirectory = Path.GetDirectoryName(session.Path) ?? "",
        };
        if (dialog.ShowDialog(Window.GetWindow(view)) != true) return;
        // Yes saves every slide into a folder, No saves only the current slide, and Cancel aborts;
        // the file dialog has already run before this question.
        var all = MessageBox.Show(Window.GetWindow(view), "Bütün slaytlar mı kaydedilsin?\n\nEvet: bütün slaytlar (bir klasöre, Slayt1, Slayt2…)\nHayır: yalnızca geçerli slayt",
            "Zenmetix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (all == MessageBoxResult.Cancel) return;

        // The format follows the extension of the chosen name; anything other than .jpg is saved
        // as PNG.
        var jpg = Path.GetExtension(dialog.FileName).Equals(".jpg", StringComparison.OrdinalIgnoreCase);
        if (all == MessageBoxResult.No)
        {
            // With no current slide, nothing is saved and no message is shown.
            if (session.Current is { } slide)
                Save(Render(session, slide, session.Document.IndexOf(slide) + 1, 1920), dialog.FileName, jpg);
        }
        else
        {
            // Bütün slaytlar seçilen adla bir klasöre: Ad\Slayt1.png, Ad\Slayt2.png…
            var folder = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, Path.GetFileNameWithoutExtension(dialog.FileName));
            // The folder is created beside the chosen file and named after it without its
            // extension. Existing Slayt files in it are overwritten, because Save uses
            // File.Create.
            Directory.CreateDirectory(folder);
            foreach (var (slide, number) in Slides(session))
                Save(Render(session, slide, number, 1920), Path.Combine(folder, $"Slayt{number}{(jpg ? ".jpg" : ".png")}"), jpg);
            // The folder opens in Explorer once all slides are written.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
    }

    static void Save(BitmapSource bmp, string file, bool jpg)
    {
        // JPEG uses the same quality of 92 as the PDF pages.
        BitmapEncoder encoder = jpg ? new JpegBitmapEncoder { QualityLevel = 92 } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var stream = File.Create(file);
        encoder.Save(stream);
    }

    public static void Print(PresentationView view)
    {
        var session = view.Active;
        if (session is null) return;
        view.CommitPendingEdits();
        if (AskOptions(view, "Yazdır", "Yazdır…") is not { } options) return;
        var dialog = new System.Windows.Controls.PrintDialog();
        // Only full-slide pages print in landscape; notes and handouts are portrait A4.
        var landscape = options.Layout == "slayt";
        dialog.PrintTicket.PageOrientation = landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
        if (dialog.ShowDialog() != true) return;

        // Yazdırılabilir alan seçilen yöne çevrilir; yatay slaytlarda kenarlarda 24 px boşluk kalır.
        var margin = landscape ? 24.0 : 0;
        var printable = new System.Windows.Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        // The printable area is swapped if it disagrees with the chosen orientation; for example,
        // 816 × 1056 for landscape becomes 1056 × 816.
        if (landscape ? printable.Width < printable.Height : printable.Width > printable.Height)
            printable = new System.Windows.Size(printable.Height, printable.Width);

        var page = PageSize(session, options);
        // The paginator receives a factory so it can restart the lazy page sequence. PageCount
        // must equal the number of pages Pages yields; 2000 px is the slide render width for
        // printing.
        var paginator = new PagePaginator(() => Pages(session, options, page, 2000), PageCount(options), printable, page, margin);
        Mouse(() => dialog.PrintDocument(paginator, BaseName(session)));
    }

    /// <summary>Sayfaları yazıcıya ihtiyaç oldukça tek tek üreterek verir; her sayfa kâğıda
    /// ortalanıp oranı korunarak sığdırılır.</summary>
    sealed class PagePaginator : DocumentPaginator
    {
        /// <summary>
        /// pages recreates the sequence, _enumerator is the current pass over it, _next counts
        /// elements already consumed, and _last caches the most recent page.
        /// </summary>
        readonly Func<IEnumerable<FrameworkElement>> pages;
        readonly int count;
        readonly Size paper;
        readonly Size pageSize;
        readonly double margin;
        System.Collections.Generic.IEnumerator<FrameworkElement>? _enumerator;
        int _next;
        (int Index, DocumentPage Page)? _last;

        public PagePaginator(Func<IEnumerable<FrameworkElement>> pages, int count, Size paper, Size pageSize, double margin)
        {
            this.pages = pages;
            this.count = count;
            this.paper = paper;
            this.pageSize = pageSize;
            this.margin = margin;
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => count;
        /// <summary>
        /// The paper size is fixed at construction, so assignments to PageSize are ignored.
        /// </summary>
        public override Size PageSize { get => paper; set { } }
        public override IDocumentPaginatorSource? Source => null;

        /// <summary>
        /// Pages are produced in order from one enumerator, so sequential requests render each page
        /// only once.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            if (pageNumber < 0 || pageNumber >= count) return DocumentPage.Missing;
            // A repeated request for the same page returns the cached page without rendering
            // again.
            if (_last is { } last && last.Index == pageNumber) return last.Page;
            // An enumerator cannot rewind, so a request behind the current position starts a new
            // pass. For example, after page 5, a request for page 2 re-enumerates and consumes
            // three elements.
            if (_enumerator is null || pageNumber < _next)
            {
                _enumerator?.Dispose();
                _enumerator = pages().GetEnumerator();
                _next = 0;
            }
            FrameworkElement? element = null;
            while (_next <= pageNumber)
            {
                // If the sequence ends before the requested index, the page is reported as
                // missing.
                if (!_enumerator.MoveNext()) return DocumentPage.Missing;
                element = _enumerator.Current;
                _next++;
            }
            // Uniform scale that fits inside the margins. For example, on 1056 × 816 paper with a
            // 24 px margin, a 1280 × 720 page gives min(0.7875, 1.067) = 0.7875, which is 1008 ×
            // 567, centred at top 124.5.
            var scale = Math.Min((paper.Width - 2 * margin) / pageSize.Width, (paper.Height - 2 * margin) / pageSize.Height);
            var viewbox = new Viewbox
            {
                Child = element,
                Width = pageSize.Width * scale,
                Height = pageSize.Height * scale,
                Stretch = Stretch.Uniform,
            };
            var wrapper = new FixedPage { Width = paper.Width, Height = paper.Height };
            FixedPage.SetLeft(viewbox, (paper.Width - viewbox.Width) / 2);
            FixedPage.SetTop(viewbox, (paper.Height - viewbox.Height) / 2);
            wrapper.Children.Add(viewbox);
            // The FixedPage is laid out by hand before being handed to the printer, for the same
            // reason as the PDF canvases.
            wrapper.Measure(paper);
            wrapper.Arrange(new Rect(paper));
            wrapper.UpdateLayout();
            var page = new DocumentPage(wrapper, paper, new Rect(paper), new Rect(paper));
            _last = (pageNumber, page);
            // After the last page the enumerator is released; a later request creates a new one.
            if (_next >= count)
            {
                _enumerator.Dispose();
                _enumerator = null;
            }
            return page;
        }
    }

    /// <summary>
    /// Layout is one of the dialog's keys; Slides holds 1-based deck numbers. Grayscale affects
    /// both slide renders and PDF pages, while Frame only affects full-slide pages, because notes
    /// and handouts always draw a border.
    /// </summary>
    public sealed record PageOptions(string Layout, IReadOnlyList<int> Slides, bool Grayscale, bool Frame);
}
