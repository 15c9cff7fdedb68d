/*
 * Builds the ribbon for the presentation workspace and handles embedding of video and audio files.
 * Media insertion runs from the file dialog in InsertMedia to InsertMediaFile, which prepares a
 * poster image, works out the shape bounds, makes the edit inside Run and doc.Edit, deletes the
 * temporary poster, and selects the new shape. BuildRibbon builds the tabs in a fixed order, and
 * SelectHomeTab depends on that order. HomeTab stores the font, size and style controls in fields
 * that other parts of the class read, and the shape fill and outline buttons are added to
 * _needsSelection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>The presentation workspace with its ribbon.</summary>
public sealed partial class PresentationView : DockPanel
{
    /// <summary>
    /// Declared async void because it is called from ribbon buttons. It does nothing when no
    /// document is open or the editor has no current slide, and the slide is captured before the
    /// dialog opens.
    /// </summary>
    private async void InsertMedia(bool video) {
        if (Doc == null || _editor.Slide is not { } slide) return;
        var extensions = video ? PptxDocument.VideoExtensions : PptxDocument.AudioExtensions;
        var dlg = new Microsoft.Win32.OpenFileDialog {
            Title = video ? "Video ekle" : "Ses ekle",
            Filter = (video ? "Videolar" : "Ses dosyaları") + "|" + string.Join(";", extensions.Select(e => "*" + e)) + "|Tüm dosyalar|*.*"
        };
        // ShowDialog returns a nullable bool, so both a cancel (false) and null stop here. Only an
        // explicit true goes on to the insert.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        await InsertMediaFile(slide, dlg.FileName, video);
    }

    /// <summary>Embeds a video or audio file onto the slide: a poster image is prepared, the media shape is inserted centred on the slide
    /// (<see cref="PptxDocument.InsertMedia"/>) and then selected.</summary>
    internal async Task InsertMediaFile(DocumentFormat.OpenXml.Packaging.SlidePart slide, string path, bool video) {
        // Doc is read once before the await, so the rest of the method works on the document that
        // was active when insertion began, even if the user switches documents while the poster is
        // prepared.
        var doc = Doc;
        if (doc == null) return;
        _module.Host.SetStatus("Medya hazırlanıyor…");
        // Only video awaits poster generation. The audio poster comes back synchronously. Natural
        // is the media's pixel size and is used only to size video shapes.
        var (poster, natural) = video ? await MediaPoster.Video(path) : MediaPoster.Audio();
        // The document may have been closed while the poster was prepared; one switched away from
        // still takes the media.
        if (!_sessions.Any(s => ReferenceEquals(s.Document, doc))) {
            // The poster file is never embedded on this path, so it is deleted here. Only
            // IOException is ignored; any other exception from File.Delete propagates.
            try { File.Delete(poster); } catch (IOException) { }
            UpdateStatus();
            return;
        }
        var slideSize = doc.SlideSize;
        // The scale fits the media into 60% of the slide on both axes and keeps its aspect ratio.
        // Math.Max(1, …) prevents division by zero for a reported size of 0. Example: a 960×540
        // slide and a 1920×1080 video give min(576/1920, 324/1080) = 0.3. A 320×240 video gives
        // min(1.8, 1.35) = 1.35, so small videos are enlarged.
        var scale = Math.Min(slideSize.Width * 0.6 / Math.Max(1, natural.Width), slideSize.Height * 0.6 / Math.Max(1, natural.Height));
        // A video is centred at its scaled size. With the 0.3 example the box is 576×324 at (192,
        // 108).
        var bounds = video
            ? new Rect((slideSize.Width - natural.Width * scale) / 2, (slideSize.Height - natural.Height * scale) / 2, natural.Width * scale, natural.Height * scale)
            : new Rect((slideSize.Width - 48) / 2, (slideSize.Height - 48) / 2, 48, 48);
        var label = video ? "Video ekle" : "Ses ekle";
        // Assigned inside the edit callback, so it stays null if Run or doc.Edit never calls the
        // callback.
        System.Xml.Linq.XElement? shape = null;
        // Run's result decides whether the new shape is selected. The edit is given the label and
        // the slide. Inside it, InsertMedia creates the shape element, and the shape is then added
        // to the slide root's shape tree.
        var done = Run(() => doc.Edit(label, () => {
            shape = doc.InsertMedia(slide, path, poster, bounds);
            ShapeOps.Tree(doc.SlideRoot(slide)).Add(shape);
        }, slide));
        // The poster is deleted once the edit is over, whether it succeeded or not. InsertMedia
        // has already been given its path, so the file is not needed afterwards.
        try { File.Delete(poster); } catch (IOException) { }
        // The shape is selected only when Run reported success and the callback actually produced
        // a shape.
        if (done && shape != null) _editor.Select([shape]);
        UpdateStatus();
    }

    /// <summary>
    /// Tab order matters: index 0 is Dosya and index 1 is Giriş, and SelectHomeTab uses those
    /// indices directly.
    /// </summary>
    private TabControl BuildRibbon() => Ribbon.Tabs([
        ("Dosya", FileTab()),
        ("Giriş", HomeTab()),
        ("Ekle", InsertTab()),
        ("Tasarım", DesignTab()),
        ("Geçişler", TransitionsTab()),
        ("Animasyonlar", AnimationsTab()),
        ("Düzen", ArrangeTab()),
        ("Slayt Gösterisi", ShowTab()),
        ("Görünüm", ViewTab()),
    ]);

    /// <summary>Switches from the Dosya tab to Giriş when Dosya is selected.</summary>
    private void SelectHomeTab() {
        // Has no effect when any tab other than the first is selected.
        if (_ribbon.SelectedIndex == 0) _ribbon.SelectedIndex = 1; // Giriş
    }

    /// <summary>
    /// Most export and print actions go through Run. The Video export calls VideoExport.Show
    /// directly. Kapat does nothing when there is no active session.
    /// </summary>
    private UIElement FileTab() => Ribbon.Strip(
        Ribbon.Group("Sunum", Ribbon.Large("\uE8A5", "Yeni", "Yeni sunum: şablon seçin (Ctrl+N)", ShowStart),
            Ribbon.Large("\uE8E5", "Aç", "Sunum aç (Ctrl+O)", _module.OpenDialog),
            Ribbon.Large("\uE74E", "Kaydet", "Kaydet (Ctrl+S)", () => _module.Save(Active)),
            Ribbon.Column(Ribbon.Small("\uE792", "Farklı kaydet…", "Farklı kaydet (Ctrl+Shift+S)", () => _module.SaveAs(Active)),
                Ribbon.Small("\uE8F4", "Şablon olarak kaydet…", "Bu sunumu şablon (.potx) olarak kaydeder; Yeni sunum ekranında \"Şablonlarım\"da görünür", () => _module.SaveAsTemplate(Active)),
                Ribbon.Small("\uE711", "Kapat", "Sunumu kapat (Ctrl+W)", () => { if (Active is { } s) _module.Close(s); }))),
        Ribbon.Group("Dışa aktar",
            Ribbon.Large(PdfIcon(), "PDF", "PDF olarak dışa aktar", () => Run(() => Export.Pdf(this))),
            Ribbon.Large("\uEB9F", "Resim", "Slaytları resim (PNG / JPG) olarak dışa aktar", () => Run(() => Export.Images(this))),
            Ribbon.Large("\uE714", "Video", "Sunumu MP4 video olarak dışa aktar (geçişler ve animasyonlarla)", () => VideoExport.Show(this)),
            Ribbon.Large("\uE749", "Yazdır", "Yazdır (Ctrl+P)", () => Run(() => Export.Print(this))))
    );

    /// <summary>A red document glyph for the Dışa aktar ▸ PDF button.</summary>
    private static UIElement PdfIcon() => new TextBlock {
        Text = "\uEA90", FontFamily = Ribbon.Icons, FontSize = 26, Foreground = Brushes.Firebrick, HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// Besides returning the tab, this assigns _fontBox, _sizeBox, _bold, _italic, _underline and
    /// _strike. Anything that reads those fields needs HomeTab to have run first.
    /// </summary>
    private UIElement HomeTab() {
        _fontBox = new ComboBox { Width = 150, IsEditable = true, ToolTip = "Yazı tipi", Margin = new Thickness(1) };
        // Font names are sorted case-insensitively by the current culture. Each item is drawn in
        // its own font so the list shows a preview.
        foreach (var name in Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
            _fontBox.Items.Add(new ComboBoxItem { Content = name, FontFamily = new FontFamily(name), FontSize = 13 });
        // The font is applied only when the drop-down closes or Enter is pressed, not on every
        // keystroke or selection change.
        _fontBox.DropDownClosed += (_, _) => ApplyFont();
        _fontBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplyFont(); };

        _sizeBox = new ComboBox { Width = 58, IsEditable = true, ToolTip = "Yazı boyutu (punto)", Margin = new Thickness(1) };
        // Preset sizes are formatted with the invariant culture, so the list text does not depend
        // on the user's locale.
        foreach (var size in new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96 })
            _sizeBox.Items.Add(size.ToString(CultureInfo.InvariantCulture));
        _sizeBox.DropDownClosed += (_, _) => ApplySize();
        _sizeBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplySize(); };

        // Each toggle passes ToggleRun a short tag and the matching WPF value for that style.
        _bold = Ribbon.Toggle("\uE8DD", "Kalın (Ctrl+B)", () => ToggleRun("b", FontWeights.Bold));
        _italic = Ribbon.Toggle("\uE8DB", "İtalik (Ctrl+I)", () => ToggleRun("i", FontStyles.Italic));
        _underline = Ribbon.Toggle("\uE8DC", "Altı çizili (Ctrl+U)", () => ToggleRun("u", TextDecorations.Underline));
        _strike = Ribbon.Toggle("\uEDE0", "Üstü çizili", () => ToggleRun("strike", TextDecorations.Strikethrough));

        // Yazı rengi / Vurgu open a colour palette (PickColor) next to their button.
        Button? fontColor = null;
        // The variable is declared null first so the click lambda can pass the button itself to
        // PickColor as the anchor. The lambda reads it only when clicked, which is after the
        // assignment.
        fontColor = Ribbon.Small(ColorIcon("\uE8D3", Brushes.Firebrick), null, "Yazı rengi", () => PickColor(fontColor!, "Otomatik", (el, c) => ApplyTextColor(el, c)));
        Button? highlight = null;
        highlight = Ribbon.Small(ColorIcon("\uE7E6", Brushes.Yellow), null, "Vurgu (yazı arka plan rengi)", () => PickColor(highlight!, "Vurgu yok", (el, c) => ApplyHighlight(el, c)));
        return Ribbon.Strip(
            Ribbon.Group("Pano", Ribbon.Large("\uE77F", "Yapıştır", "Yapıştır (Ctrl+V)", Paste),
                Ribbon.Column(Ribbon.Small("\uE8C6", "Kes", "Kes (Ctrl+X)", Cut),
                    Ribbon.Small("\uE8C8", "Kopyala", "Kopyala (Ctrl+C)", Copy),
                    Ribbon.Small("\uE7A7", "Geri al", "Geri al (Ctrl+Z)", Undo))),
            Ribbon.Group("Slaytlar",
                Ribbon.Menu(Ribbon.Large("\uE710", "Yeni slayt", "Yeni slayt (Ctrl+M): düzen seçin", () => { }), LayoutMenu),
                Ribbon.Column(Ribbon.Menu(Ribbon.Small("\uE8A9", "Düzen", "Slaydın düzenini değiştir", () => { }), () => LayoutMenu(change: true)),
                    Ribbon.Small("\uE8C8", "Çoğalt", "Slaydı çoğalt (Ctrl+D)", DuplicateSlide),
                    Ribbon.Small("\uE8FD", "Bölüm…", "Bu slayttan başlayan bir bölüm ekle", () => AddSection(Active?.Current)))),
            Ribbon.Group("Yazı Tipi",
                Ribbon.Column(
                    Ribbon.Row(_fontBox, _sizeBox, Ribbon.Small(GrowIcon(true), null, "Yazıyı büyüt (Ctrl+])", () => StepSize(+1)),
                        Ribbon.Small(GrowIcon(false), null, "Yazıyı küçült (Ctrl+[)", () => StepSize(-1))),
                    Ribbon.Row(_bold, _italic, _underline, _strike, fontColor, highlight,
                        Ribbon.Small(ClearIcon(), null, "Biçimi temizle", ClearFormatting)))),
            Ribbon.Group("Paragraf",
                Ribbon.Column(
                    Ribbon.Row(Ribbon.Small("\uE8FD", null, "Madde işaretleri", () => SetBullets("bullet")),
                        Ribbon.Small(NumberIcon(), null, "Numaralandırma", () => SetBullets("number")),
                        Ribbon.Small("\uE291", null, "Düzeyi azalt (Shift+Tab)", () => ChangeLevel(-1)),
                        Ribbon.Small("\uE290", null, "Düzeyi artır (Tab)", () => ChangeLevel(1)),
                        Ribbon.Menu(Ribbon.Small(LineSpacingIcon(), null, "Satır aralığı", () => { }), LineSpacingMenu)),
                    Ribbon.Row(Ribbon.Small("\uE8E4", null, "Sola hizala (Ctrl+L)", () => Align("l")),
                        Ribbon.Small("\uE8E3", null, "Ortala (Ctrl+E)", () => Align("ctr")),
                        Ribbon.Small("\uE8E2", null, "Sağa hizala (Ctrl+R)", () => Align("r")),
                        Ribbon.Small(JustifyIcon(), null, "İki yana yasla (Ctrl+J)", () => Align("just")),
                        Ribbon.Menu(Ribbon.Small(AnchorIcon(), null, "Metni hizala: üst / orta / alt", () => { }), AnchorMenu)))),
            Ribbon.Group("Çizim",
                Ribbon.Large(ShapesIcon(), "Şekiller", "Şekil ekle: seçip slayta çizin", () => ShowShapes(_ribbon)),
                Ribbon.Column(ShapeFillButton(), ShapeLineButton(), Ribbon.Menu(Ribbon.Small("\uE8A9", "Yerleştir", "Öne / arkaya getir, grupla, hizala", () => { }), ArrangeMenu))),
            Ribbon.Group("Düzenleme",
                Ribbon.Column(Ribbon.Small("\uE721", "Bul", "Bul (Ctrl+F)", () => FindReplace(false)),
                    Ribbon.Small("\uE8EE", "Değiştir", "Değiştir (Ctrl+H)", () => FindReplace(true)),
                    Ribbon.Small("\uE8B3", "Tümünü seç", "Slayttaki bütün şekilleri seç (Ctrl+A)", _editor.SelectAll)))
        );
    }

    /// <summary>A swatch button face: the glyph with a coloured bar along its bottom edge.</summary>
    private static UIElement ColorIcon(string glyph, Brush bar) {
        // A single-cell Grid layers both children in the same 18×18 area, with the 3-pixel colour
        // bar pinned to the bottom.
        var grid = new Grid { Width = 18, Height = 18 };
        grid.Children.Add(new TextBlock { Text = glyph, FontFamily = Ribbon.Icons, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center });
        grid.Children.Add(new Border { Height = 3, VerticalAlignment = VerticalAlignment.Bottom, Background = bar });
        return grid;
    }

    /// <summary>"A" with an up- or down-pointing triangle (grow / shrink).</summary>
    private static UIElement GrowIcon(bool grow) {
        var tb = new TextBlock { FontFamily = new FontFamily("Segoe UI") };
        tb.FontSize = grow ? 14 : 11;
        tb.FontWeight = FontWeights.SemiBold;
        tb.Inlines.Add(new Run("A"));
        // Only the triangle run gets the smaller size of 9. The "A" keeps 14 when growing and 11
        // when shrinking.
        tb.Inlines.Add(new Run(grow ? "▴" : "▾") { FontSize = 9 });
        return tb;
    }

    /// <summary>"A" with a strikethrough (“remove formatting”).</summary>
    private static UIElement ClearIcon() => new TextBlock {
        Text = "A", FontSize = 14, TextDecorations = TextDecorations.Strikethrough, FontFamily = new FontFamily("Segoe UI"),
    };

    /// <summary>An ordered list glyph (“1.” lines).</summary>
    private static UIElement NumberIcon() => new TextBlock { Text = "1≡", FontSize = 13, FontFamily = new FontFamily("Segoe UI") };

    /// <summary>Line spacing with a double-headed arrow.</summary>
    private static UIElement LineSpacingIcon() => new TextBlock { Text = "↕≡", FontSize = 13, FontFamily = new FontFamily("Segoe UI") };

    private static UIElement JustifyIcon() => new TextBlock { Text = "\uE8E4", FontFamily = Ribbon.Icons, FontSize = 15 };

    /// <summary>An arrow to a bar (text anchoring).</summary>
    private static UIElement AnchorIcon() => new TextBlock { Text = "⤒", FontSize = 14, FontFamily = new FontFamily("Segoe UI Symbol") };

    /// <summary>A rectangle overlapped by a circle (Şekiller).</summary>
    private static UIElement ShapesIcon() {
        // The rectangle spans x 1–16 and the ellipse x 12–26, so they overlap by 4 units. The
        // ellipse sits higher, from y 2, while the rectangle starts at y 10.
        var canvas = new Canvas { Width = 28, Height = 26 };
        var rect = new Rectangle { Width = 15, Height = 13, Stroke = Brushes.DimGray, StrokeThickness = 1.3, Fill = Brushes.White };
        Canvas.SetLeft(rect, 1); Canvas.SetTop(rect, 10);
        var ellipse = new Ellipse { Width = 14, Height = 14, Stroke = Ribbon.Accent, StrokeThickness = 1.5, Fill = Brushes.White };
        Canvas.SetLeft(ellipse, 12); Canvas.SetTop(ellipse, 2);
        canvas.Children.Add(rect);
        canvas.Children.Add(ellipse);
        return canvas;
    }

    /// <summary>Seçili şekillerin dolgu rengi: yazı rengi / vurgu ile aynı renk paletini açar (PickColor).</summary>
    private Button ShapeFillButton() {
        Button? button = null;
        // PickColor's colour argument is discarded; only its element result is passed to
        // ShapeOps.SetFill for each selected shape, under the undo label "Şekil dolgusu".
        button = Ribbon.Small(ColorIcon("\uE771", Ribbon.Accent), "Şekil dolgusu", "Seçili şekillerin dolgu rengi",
            () => PickColor(button!, "Dolgu yok", (el, _) => {
                _editor.ApplyToSelection("Şekil dolgusu", s => ShapeOps.SetFill(s, el));
            }));
        // Added to _needsSelection along with the outline button.
        _needsSelection.Add(button);
        return button;
    }

    /// <summary>Seçili şekillerin anahattı: renk, kalınlık ve çizgi stili menüsü.</summary>
    private Button ShapeLineButton() {
        Button? button = null;
        // The menu is built by the factory passed to Ribbon.Menu. Renk… reopens the shared palette
        // anchored on this same button.
        button = Ribbon.Menu(Ribbon.Small(ColorIcon("\uE70F", Brushes.DimGray), "Şekil anahattı", "Çizgi rengi, kalınlığı ve stili", () => { }), () => {
            var palette = new ContextMenu();
            palette.Items.Add(Ribbon.Item("Renk…", () => PickColor(button!, "Anahat yok", (el, _) => _editor.ApplyToSelection("Şekil anahattı", s => ShapeOps.SetLine(s, el)))));
            var thickness = new MenuItem { Header = "Kalınlık" };
            // Thickness labels use the current culture, so 1.5 appears as "1,5 nk" under a Turkish
            // culture. Each item captures its own pt, because foreach creates a new variable per
            // iteration.
            foreach (var pt in new[] { 0.25, 0.5, 0.75, 1, 1.5, 2.25, 3, 4.5, 6 })
                thickness.Items.Add(Ribbon.Item(pt.ToString(CultureInfo.CurrentCulture) + " nk", () => _editor.ApplyToSelection("Anahat kalınlığı", s => ShapeOps.SetLine(s, widthPt: pt))));
            palette.Items.Add(thickness);
            var dash = new MenuItem { Header = "Çizgi stili" };
            // The value strings are passed unchanged to ShapeOps.SetLine as the dash style. The
            // labels are only display text.
            foreach (var (label, value) in new[] { ("Düz", "solid"), ("Noktalı", "sysDot"), ("Kısa çizgili", "sysDash"), ("Çizgili", "dash"), ("Uzun çizgili", "lgDash"), ("Çizgi-nokta", "dashDot") })
                dash.Items.Add(Ribbon.Item(label, () => _editor.ApplyToSelection("Çizgi stili", s => ShapeOps.SetLine(s, dash: value))));
            palette.Items.Add(dash);
            return palette;
        });
        _needsSelection.Add(button);
        return button;
    }

    /// <summary>Ekle sekmesi: Slaytlar, grafik, SmartArt, Tablolar, Görüntüler, Medya ve Metin grupları.</summary>
    private UIElement InsertTab() => Ribbon.Strip(
        Ribbon.Group("Slaytlar", Ribbon.Menu(Ribbon.Large("\uE710", "Yeni slayt", "Yeni slayt (Ctrl+M)", () => { }), () => LayoutMenu())),
        ChartGroup(),
        Ribbon.Group("SmartArt", Ribbon.Menu(Ribbon.Large("\uE902", "SmartArt", "SmartArt grafiği ekle: liste, işlem, döngü, hiyerarşi…", () => { }), SmartArtMenu)),
        Ribbon.Group("Tablolar", Ribbon.Menu(Ribbon.Large("\uE80A", "Tablo", "Tablo ekle", () => { }), TableMenu)),
        Ribbon.Group("Görüntüler",
            Ribbon.Large("\uEB9F", "Resim", "Bilgisayardan resim ekle", InsertPicture),
            Ribbon.Large(ShapesIcon(), "Şekiller", "Şekil ekle", () => ShowShapes(_ribbon))),
        Ribbon.Group("Medya",
            Ribbon.Large("\uE714", "Video", "Bilgisayardan video ekle (sunuma gömülür)", () => InsertMedia(video: true)),
            Ribbon.Large("\uE767", "Ses", "Bilgisayardan ses ekle (sunuma gömülür)", () => InsertMedia(video: false))),
        Ribbon.Group("Metin",
            Ribbon.Large(TextBoxIcon(), "Metin kutusu", "Metin kutusu çiz: slayta tıklayın ya da sürükleyin", () => _editor.BeginInsert("textbox", "Metin Kutusu")),
            Ribbon.Large(WordArtIcon(), "WordArt", "Büyük, renkli başlık yazısı", InsertWordArt),
            Ribbon.Column(Ribbon.Small("\uE787", "Tarih ve saat", "Bugünün tarihini metin kutusu olarak ekle", InsertDate),
                Ribbon.Small("#", "Slayt numarası", "Slayt numarası alanı ekle (sayfa değişince kendiliğinden güncellenir)", InsertSlideNumber)))
    );
}
