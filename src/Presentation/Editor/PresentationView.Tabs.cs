/*
 * Builds the Design, Arrange, Slide Show and View ribbon tabs of the presentation editor. It also
 * builds the context menus for show setup, the SmartArt gallery and effect options, and keeps
 * ribbon controls in step with the editor's selection and current slide. Tab builders wire buttons
 * straight to editor actions. Controls added to _needsSelection are enabled or disabled later by
 * UpdateRibbonState. Document changes go through Doc.Edit with a label and the parts or slide they
 * touch. Menu builders read document state when they run, so their check marks reflect the
 * settings at that moment.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Tasarım, Düzen, Slayt Gösterisi ve Görünüm sekmeleri; şeridin seçime göre güncellenmesi; SmartArt ve efekt seçenekleri menüleri.</summary>
public sealed partial class PresentationView : DockPanel
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Animasyon sınıflarının renkleri: giriş yeşil, vurgu sarı, çıkış kırmızı, yol mavi.</summary>
    public static readonly Brush EntranceBrush = Ribbon.Frozen(Color.FromRgb(0x3A, 0x9A, 0x3A));
    public static readonly Brush EmphasisBrush = Ribbon.Frozen(Color.FromRgb(0xE0, 0xA8, 0x00));
    public static readonly Brush ExitBrush = Ribbon.Frozen(Color.FromRgb(0xC8, 0x3A, 0x2E));
    public static readonly Brush PathBrush = Ribbon.Frozen(Color.FromRgb(0x2F, 0x6F, 0xC4));

    /// <summary>Yazıyı büyüt/küçült kademeleri (punto).</summary>
    private static readonly double[] Steps = [8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96];

    /// <summary>
    /// The Colors and Fonts buttons have empty click actions; what they do comes from
    /// ThemeColorsMenu and ThemeFontsMenu, attached through Ribbon.Menu.
    /// </summary>
    private UIElement DesignTab() => Ribbon.Strip(
        Ribbon.Group("Temalar",
            Ribbon.Menu(Ribbon.Large("\uE790", "Renkler", "Tema renk şemasını değiştir", () => { }), ThemeColorsMenu),
            Ribbon.Menu(Ribbon.Large("\uE8D2", "Yazı tipleri", "Tema yazı tiplerini değiştir", () => { }), ThemeFontsMenu)),
        Ribbon.Group("Arka plan",
            Ribbon.Column(
                Ribbon.Small("\uE790", "Arka plan rengi…", "Bu slaydın arka plan rengi", () => BackgroundColor(false)),
                Ribbon.Small("\uEB9F", "Arka plan resmi…", "Bu slaydın arka planına resim koy", BackgroundPicture),
                Ribbon.Small("\uE8B3", "Tümüne uygula", "Bu slaydın arka planını bütün slaytlara uygula", ApplyBackgroundToAll))),
        Ribbon.Group("Tasarımcı",
            Ribbon.Large("\uE7A6", "Tasarım fikirleri", "Bu slayt için tasarım önerileri", ToggleDesignPane)),
        Ribbon.Group("Asıl",
            Ribbon.Large("\uE8A9", "Asıl slayt", "Slayt asılları ve düzenleri görünümü", ToggleMasterView)));

    /// <summary>
    /// Besides building the tab, this assigns the four size and position boxes to _x, _y, _w and
    /// _h. UpdateRibbonState fills those boxes only after it finds _x non-null, so they are live
    /// only once this tab has been built.
    /// </summary>
    private UIElement ArrangeTab()
    {
        // Each box commits its value through ApplyNumbers on Enter and again on losing keyboard
        // focus. It is registered in _needsSelection, so it is disabled while nothing is selected.
        TextBox Box(string tip)
        {
            var box = new TextBox { Width = 52, Margin = new Thickness(2), ToolTip = tip, VerticalContentAlignment = VerticalAlignment.Center };
            box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) ApplyNumbers(); };
            box.LostKeyboardFocus += (_, _) => ApplyNumbers();
            _needsSelection.Add(box);
            return box;
        }
        // The boxes show centimetres; UpdateRibbonState converts the selection's pixel bounds
        // before writing them here.
        _x = Box("Soldan uzaklık (cm)");
        _y = Box("Üstten uzaklık (cm)");
        _w = Box("Genişlik (cm)");
        _h = Box("Yükseklik (cm)");
        // Registers a button for selection-dependent enabling and returns the same button, so it
        // can be wrapped inline inside the group definitions.
        Button Needs(Button b) { _needsSelection.Add(b); return b; }
        // Reorder gets +1 or -1 for a single step, and int.MaxValue or int.MinValue for moving all
        // the way to the front or the back.
        return Ribbon.Strip(
            Ribbon.Group("Sırala",
                Ribbon.Column(
                    Needs(Ribbon.Small("\uE74A", "Öne getir", "Bir kat öne getir (Ctrl+])", () => Reorder(+1))),
                    Needs(Ribbon.Small("\uE74B", "Arkaya gönder", "Bir kat arkaya gönder (Ctrl+[)", () => Reorder(-1)))),
                Ribbon.Column(
                    Needs(Ribbon.Small("\uE74A", "En öne getir", "En öne getir (Ctrl+Shift+])", () => Reorder(int.MaxValue))),
                    Needs(Ribbon.Small("\uE74B", "En arkaya gönder", "En arkaya gönder (Ctrl+Shift+[)", () => Reorder(int.MinValue))))),
            Ribbon.Group("Grupla",
                Ribbon.Column(
                    Needs(Ribbon.Small("\uF168", "Grupla", "Seçili şekilleri grupla (Ctrl+G)", Group)),
                    Needs(Ribbon.Small("\uF169", "Grubu çöz", "Grubu çöz (Ctrl+Shift+G)", Ungroup)))),
            Ribbon.Group("Döndür",
                Ribbon.Column(
                    Needs(Ribbon.Small("\uE7AD", "Sağa 90°", "Sağa 90° döndür", () => Rotate(90))),
                    Needs(Ribbon.Small("\uE7A7", "Sola 90°", "Sola 90° döndür", () => Rotate(-90))))),
            Ribbon.Group("Boyut ve konum",
                Ribbon.Column(LabeledField("Yatay:", _x, "cm"), LabeledField("Dikey:", _y, "cm")),
                Ribbon.Column(LabeledField("Genişlik:", _w, "cm"), LabeledField("Yükseklik:", _h, "cm"))),
            Ribbon.Group("Seçim",
                Ribbon.Large("\uE8FD", "Seçim bölmesi", "Slayttaki şekillerin listesi: seç, gizle, yeniden adlandır", ShowSelectionPane)));
    }

    /// <summary>
    /// Per the tooltips, StartShow(false) starts from the first slide and StartShow(true) from the
    /// current slide. The extra true argument opens presenter view.
    /// </summary>
    private UIElement ShowTab() => Ribbon.Strip(
        Ribbon.Group("Slayt gösterisini başlat",
            Ribbon.Large("\uE768", "Baştan", "Gösteriyi ilk slayttan başlat (F5)", () => StartShow(false)),
            Ribbon.Large("\uE7F4", "Geçerli slayttan", "Gösteriyi bu slayttan başlat (Shift+F5)", () => StartShow(true)),
            Ribbon.Large("\uE7F8", "Sunucu görünümü", "Notlar ve sonraki slaytla sunucu görünümü (Alt+F5)", () => StartShow(false, true))),
        Ribbon.Group("Ayarla",
            Ribbon.Menu(Ribbon.Large("\uE713", "Gösteriyi ayarla", "Döngü, zamanlamalar, animasyonlar, bilgi noktası", () => { }), ShowSetupMenu),
            Ribbon.Menu(Ribbon.Large("\uE7F4", "Ekran", "Gösterinin açılacağı ekran ve sunucu görünümü", () => { }), ScreenMenu)));

    /// <summary>
    /// Normal view is reached by toggling off whichever of sorter or master view is active. In
    /// normal view the button changes nothing, because both checks fail.
    /// </summary>
    private UIElement ViewTab() => Ribbon.Strip(
        Ribbon.Group("Sunu görünümleri",
            Ribbon.Large("\uE8A1", "Normal", "Slayt düzenleme görünümü", () => { if (_sorter) ToggleSorter(); if (InMasterView) ToggleMasterView(); }),
            Ribbon.Large("\uF0E2", "Slayt sıralayıcı", "Bütün slaytları küçük resim olarak göster ve sırala", ToggleSorter),
            Ribbon.Large("\uE8A9", "Asıl slayt", "Slayt asılları ve düzenleri", ToggleMasterView)),
        Ribbon.Group("Göster",
            Ribbon.Large("\uE70B", "Notlar", "Konuşmacı notları bölmesini göster / gizle", ToggleNotes)),
        Ribbon.Group("Yakınlaştır",
            Ribbon.Large("\uE9A6", "Pencereye sığdır", "Slaydı pencereye sığdır", _editor.FitZoom)));

    /// <summary>p:showPr seçenekleri: her biri işaretlenince sunuya yazılır (geri alınabilir).</summary>
    private ContextMenu ShowSetupMenu()
    {
        var menu = new ContextMenu();
        // Without an open document the menu comes back empty.
        if (Doc is not { } doc) return menu;
        // Read once, only to set the initial check marks and to prefill the range prompt.
        var props = ShowProperties.Read(doc);
        // The click handler re-reads ShowProperties inside the edit instead of using the captured
        // props, so each toggle flips the current stored flag even if settings changed after the
        // menu was built.
        MenuItem Check(string header, bool on, Func<ShowProperties, ShowProperties> change)
        {
            var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = on };
            item.Click += (_, _) =>
            {
                // The presentation-properties part is passed to Edit when the package has one;
                // otherwise an empty part array is passed.
                var parts = doc.Main.PresentationPropertiesPart is { } p ? new DocumentFormat.OpenXml.Packaging.OpenXmlPart[] { p } : [];
                doc.Edit("Gösteri ayarları", () => change(ShowProperties.Read(doc)).Write(doc), parts);
            };
            return item;
        }
        menu.Items.Add(Check("Esc'e basılana kadar sürekli döngü", props.Loop, p => p with { Loop = !p.Loop }));
        menu.Items.Add(Check("Zamanlamaları kullan", props.UseTimings, p => p with { UseTimings = !p.UseTimings }));
        menu.Items.Add(Check("Animasyonlarla göster", props.ShowAnimation, p => p with { ShowAnimation = !p.ShowAnimation }));
        menu.Items.Add(Check("Bilgi noktasında gözatma (tam ekran)", props.Kiosk, p => p with { Kiosk = !p.Kiosk }));
        menu.Items.Add(new Separator());
        menu.Items.Add(Ribbon.Item("Slayt aralığı…", () =>
        {
            // Prefill example: From 2 and To 5 give "2-5", From 3 with no To gives "3-3", and no
            // From gives an empty string.
            var current = props.From is { } f ? $"{f}-{props.To ?? f}" : "";
            var text = Prompt("Slayt aralığı", "Gösterilecek slaytlar (ör. 2-5; boş: tümü):", current);
            // A null result (cancelled prompt) aborts. An empty answer continues and clears the
            // range, since both bounds parse to null.
            if (text is null) return;
            var range = text.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // "2-5" yields from 2 and to 5. "7" yields 7 to 7. "5-2" keeps to at 5 because 2 < 5.
            // "0" or "abc" leave both bounds null, which means all slides.
            int? from = range.Length > 0 && int.TryParse(range[0], out var a) && a > 0 ? a : null;
            int? to = from is null ? null : range.Length > 1 && int.TryParse(range[1], out var b) && b >= from ? b : from;
            var parts = doc.Main.PresentationPropertiesPart is { } p ? new DocumentFormat.OpenXml.Packaging.OpenXmlPart[] { p } : [];
            // Only From and To are replaced on a freshly read copy, so the other show flags are
            // kept as stored.
            doc.Edit("Gösteri ayarları", () => (ShowProperties.Read(doc) with { From = from, To = to }).Write(doc), parts);
        }));
        return menu;
    }

    /// <summary>SmartArt galerisi: düzen grupları ve her düzen için örnek öğelerle ekleme.</summary>
    private ContextMenu SmartArtMenu()
    {
        var menu = new ContextMenu();
        // GroupBy keeps groups in the order their first layout appears in SmartArt.Layouts, so
        // submenus follow the list order.
        foreach (var group in SmartArt.Layouts.GroupBy(l => l.Group))
        {
            var parent = new MenuItem { Header = group.Key };
            foreach (var layout in group)
            {
                var item = Ribbon.Item(layout.Name, () => InsertSmartArt(layout), layout.Glyph);
                item.ToolTip = layout.Description;
                parent.Items.Add(item);
            }
            menu.Items.Add(parent);
        }
        return menu;
    }

    private void InsertSmartArt(SmartArtLayout layout)
    {
        // Needs both a document and a current slide. Any open text edit is ended before inserting.
        if (Doc is null || _editor.Slide is not { } slide) return;
        _editor.EndTextEdit();
        var size = Doc.SlideSize;
        // The frame takes 10% and 25% offsets and an 80% by 65% size of the slide; a 960×540 slide
        // gives x 96, y 135, width 768, height 351.
        var bounds = new Rect(size.Width * 0.1, size.Height * 0.25, size.Width * 0.8, size.Height * 0.65);
        // The diagram starts with three placeholder items, all at top level 0.
        List<(string Text, int Level)> items = [("Metin", 0), ("Metin", 0), ("Metin", 0)];
        XElement? group = null;
        // The group is built and appended to the slide's shape tree inside the edit. It is
        // captured in an outer variable so it can be selected afterwards.
        Doc.Edit("SmartArt ekle", () =>
        {
            var root = Doc.SlideRoot(slide);
            group = SmartArt.Build(root, layout, items, bounds);
            ShapeOps.Tree(root).Add(group);
        }, slide);
        // If the edit did not assign the group, nothing is selected and no dialog opens.
        if (group is null) return;
        _editor.Select([group]);
        // The text dialog opens immediately, so the placeholder items can be replaced right away.
        EditSmartArt(group);
    }

    /// <summary>SmartArt metin bölmesi: her satır bir öğe, sekme girintisi seviye; düzen değiştirilebilir.</summary>
    private void EditSmartArt(XElement group)
    {
        // Nothing happens unless SmartArt.Read recognises the group.
        if (Doc is null || _editor.Slide is not { } slide || SmartArt.Read(group) is not { } read) return;
        var text = new TextBox
        {
            Text = SmartArt.FormatItems(read.Items), AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap,
            Height = 220, Width = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 8),
        };
        var layouts = new ComboBox { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var l in SmartArt.Layouts) layouts.Items.Add(l.Name);
        // FindIndex returns -1 when the stored layout id is not in the list, leaving no selection;
        // the fallback after the dialog then keeps read.Layout.
        layouts.SelectedIndex = SmartArt.Layouts.ToList().FindIndex(l => l.Id == read.Layout.Id);
        var ok = new Button { Content = "Tamam", IsDefault = true, Width = 80, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Vazgeç", IsCancel = true, Width = 80 };
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = "Düzen" });
        panel.Children.Add(layouts);
        panel.Children.Add(new TextBlock { Text = "Metin (her satır bir öğe; Sekme ile alt seviye)" });
        panel.Children.Add(text);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        var dialog = new Window
        {
            Title = "SmartArt metni", Content = panel, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ShowInTaskbar = false,
        };
        // OK closes the dialog with a true result. Cancel, being IsCancel, closes it with false,
        // as Esc does.
        ok.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true) return;

        // Without a chosen layout the diagram keeps its current one.
        var layout = layouts.SelectedIndex >= 0 ? SmartArt.Layouts[layouts.SelectedIndex] : read.Layout;
        var items = SmartArt.ParseItems(text.Text);
        // The rebuild reuses the group's current offset and extent, converted with Ooxml.Px.
        // Missing attributes count as 0, so a move or resize made earlier is kept.
        var xfrm = ShapeOps.Xfrm(group);
        var bounds = new Rect(
            Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(xfrm, "off"), "x") ?? 0), Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(xfrm, "off"), "y") ?? 0),
            Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(xfrm, "ext"), "cx") ?? 0), Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(xfrm, "ext"), "cy") ?? 0));
        XElement? rebuilt = null;
        Doc.Edit("SmartArt düzenle", () =>
        {
            // If the group has left the tree, nothing is replaced, rebuilt stays null and the
            // selection is left alone.
            if (group.Parent is null) return;
            rebuilt = SmartArt.Build(Doc.SlideRoot(slide), layout, items, bounds);
            // The whole group is replaced by a fresh build rather than patched, so the layout and
            // item changes take effect together.
            group.ReplaceWith(rebuilt);
        }, slide);
        if (rebuilt is not null) _editor.Select([rebuilt]);
    }

    /// <summary>Seçili efektin yönü (AnimationPresets.Options) ve metnin tümüyle mi paragraf paragraf mı geleceği.</summary>
    private ContextMenu EffectOptionsMenu()
    {
        var menu = new ContextMenu();
        var effects = SelectedEffects();
        // With no selected effect, document or slide, the menu holds a single disabled hint.
        if (effects.Count == 0 || Doc is null || _editor.Slide is not { } slide)
        {
            menu.Items.Add(new MenuItem { Header = "(önce bir efekt seçin)", IsEnabled = false });
            return menu;
        }
        // Direction options are listed for the first selected effect only.
        var first = effects[0];
        // Preset variants whose Option text is null are not offered.
        foreach (var option in AnimationPresets.Options(first.Class, first.PresetId).Where(o => o.Option != null))
        {
            // The change runs over every selected effect. Only effects with the same class and
            // preset and a different subtype are changed; all others are returned unchanged.
            var item = Ribbon.Item(option.Option, () => EditEffects("Efekt seçenekleri", _ => { },
                e => e.Class == option.Class && e.PresetId == option.Id && e.Subtype != option.Subtype ? Keep(Animations.Change(e, option), e) : e));
            item.IsCheckable = true;
            // Checked when this variant's subtype equals the first effect's subtype.
            item.IsChecked = option.Subtype == first.Subtype;
            menu.Items.Add(item);
        }
        // The animated shape is located by comparing its id, cast to uint, with the effect's
        // ShapeId.
        var shape = Ooxml.Drawables(ShapeOps.Tree(Doc.SlideRoot(slide))).FirstOrDefault(s => (uint)ShapeOps.Id(s) == first.ShapeId);
        // Whole-object versus by-paragraph is offered only when the shape has more than one
        // paragraph index.
        if (shape is not null && ParagraphIndices(shape).Count > 1)
        {
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            var whole = Ribbon.Item("Tek nesne olarak", () => Regroup(shape, first, false));
            whole.IsCheckable = true;
            // Paragraph null on the first effect means it animates the whole object.
            whole.IsChecked = first.Paragraph is null;
            var byParagraph = Ribbon.Item("Paragraf paragraf", () => Regroup(shape, first, true));
            byParagraph.IsCheckable = true;
            byParagraph.IsChecked = first.Paragraph is not null;
            menu.Items.Add(whole);
            menu.Items.Add(byParagraph);
        }
        // If neither section added anything, a disabled "no options" item stands in.
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "(seçenek yok)", IsEnabled = false });
        return menu;
    }

    private static UIElement TextBoxIcon()
    {
        // A bordered "A" centred in a 26×24 grid.
        var grid = new Grid { Width = 26, Height = 24 };
        grid.Children.Add(new Border { BorderBrush = Ribbon.Muted, BorderThickness = new Thickness(1), Margin = new Thickness(1, 2, 1, 2) });
        grid.Children.Add(new TextBlock { Text = "A", FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        return grid;
    }

    /// <summary>
    /// An italic bold "A" filled with a 90-degree linear gradient from blue to red.
    /// </summary>
    private static UIElement WordArtIcon() => new TextBlock
    {
        Text = "A", FontSize = 24, FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic, HorizontalAlignment = HorizontalAlignment.Center,
        Foreground = new LinearGradientBrush(Color.FromRgb(0x2F, 0x6F, 0xC4), Color.FromRgb(0xB7, 0x47, 0x2A), 90),
    };

    /// <summary>Etiket, kutu ve birimden oluşan şerit satırı.</summary>
    private static UIElement LabeledField(string label, FrameworkElement box, string? unit)
    {
        // An empty label omits the label block and a null unit omits the unit text. Labels have a
        // fixed width of 62, so boxes line up across rows.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        if (label.Length > 0)
            row.Children.Add(new TextBlock { Text = label, Width = 62, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(box);
        if (unit != null) row.Children.Add(Unit(unit));
        return row;
    }

    /// <summary>Metni olmayan (ve resmi doldurulmamış) bir yer tutucu şekli.</summary>
    private static bool IsEmptyPlaceholder(XElement shape) =>
        shape.Name.LocalName == "sp" && Placeholders.Ph(shape) is not null
        && !shape.Descendants(Ooxml.A + "t").Any(t => t.Value.Length > 0)
        && !shape.Descendants(Ooxml.A + "blip").Any();

    /// <summary>Metin düzenlenirken imlecin, yoksa ilk seçili şeklin ilk metin parçasının biçimi.</summary>
    private (double? Size, bool Bold, bool Italic, bool Underline, bool Strike) CurrentFormat()
    {
        // While text is being edited, formatting comes from the rich text box selection instead of
        // the shape XML.
        if (_editor.TextSession is { } session)
        {
            var sel = session.Box.Selection;
            // The WPF size is converted to points (×72/96), divided by the session's font scale,
            // then rounded to the nearest half point. Example: 21.6 px at scale 1.2 gives 16.2 /
            // 1.2 = 13.5. A mixed selection returns no double, so the size becomes null.
            double? size = sel.GetPropertyValue(TextElement.FontSizeProperty) is double px && session.FontScale > 0
                ? Math.Round(px * 72 / 96 / session.FontScale * 2) / 2 : null;
            var decorations = sel.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
            return (size,
                sel.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight w && w.ToOpenTypeWeight() >= 600,
                sel.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle s && s == FontStyles.Italic,
                decorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true,
                decorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true);
        }
        // Otherwise the first run properties of the first selected shape are read, with create
        // false so reading adds nothing.
        var rPr = _editor.Selection.FirstOrDefault() is { } shape ? ShapeOps.RunProperties(shape, create: false).FirstOrDefault() : null;
        // The sz attribute is in hundredths of a point, so 1800 becomes 18. u and strike count as
        // on unless absent or set to "none" or "noStrike".
        return (Ooxml.AttrDouble(rPr, "sz") is { } sz ? sz / 100 : null,
            Ooxml.AttrBool(rPr, "b") == true,
            Ooxml.AttrBool(rPr, "i") == true,
            Ooxml.Attr(rPr, "u") is { } u && u != "none",
            Ooxml.Attr(rPr, "strike") is { } st && st != "noStrike");
    }

    private string? CurrentFont()
    {
        if (_editor.TextSession is { } session)
            return (session.Box.Selection.GetPropertyValue(TextElement.FontFamilyProperty) as FontFamily)?.Source;
        // Takes the latin typeface of the first run that has one; runs without a latin typeface
        // are skipped.
        return _editor.Selection.FirstOrDefault() is { } shape
            ? ShapeOps.RunProperties(shape, create: false).Select(r => Ooxml.Attr(Ooxml.Child(r, "latin"), "typeface")).FirstOrDefault(f => f != null)
            : null;
    }

    /// <summary>Şeridi seçime göre eşitler: yazı tipi kutuları, düğme durumları, konum/boyut kutuları.</summary>
    private void UpdateRibbonState()
    {
        // Returns before the Home font controls exist.
        if (_fontBox is null) return;
        // _updatingRibbon is set while controls are rewritten and cleared in finally, even if a
        // read throws.
        _updatingRibbon = true;
        try
        {
            // An open text session counts as a selection, so the selection-dependent controls stay
            // enabled while typing.
            bool any = _editor.Selection.Count > 0 || _editor.TextSession is not null;
            foreach (var control in _needsSelection) control.IsEnabled = any;
            var format = CurrentFormat();
            // Invariant format "0.#" shows 13.5 as "13.5" and 18 as "18".
            _sizeBox.Text = format.Size is { } size ? size.ToString("0.#", CultureInfo.InvariantCulture) : "";
            _fontBox.Text = CurrentFont() ?? "";
            _bold.IsChecked = format.Bold;
            _italic.IsChecked = format.Italic;
            _underline.IsChecked = format.Underline;
            _strike.IsChecked = format.Strike;
            if (_x is not null)
            {
                // 96 pixels per inch and 2.54 cm per inch: 378 px gives 10.0013, shown as "10".
                // The current culture supplies the decimal separator.
                static string Cm(double px) => (px / 96 * 2.54).ToString("0.##", CultureInfo.CurrentCulture);
                var bounds = _editor.SelectedBounds;
                _x.Text = bounds is { } b1 ? Cm(b1.X) : "";
                _y.Text = bounds is { } b2 ? Cm(b2.Y) : "";
                _w.Text = bounds is { } b3 ? Cm(b3.Width) : "";
                _h.Text = bounds is { } b4 ? Cm(b4.Height) : "";
            }
        }
        finally { _updatingRibbon = false; }
        // Animation state is refreshed after the flag is cleared.
        UpdateAnimationState();
    }

    private void UpdateChartState()
    {
        bool chart = SelectedChart() is not null;
        // Chart-only controls are enabled only when SelectedChart finds a chart.
        foreach (var control in _needsChart) control.IsEnabled = chart;
    }

    /// <summary>Geçişler sekmesini geçerli slaydın geçişiyle doldurur.</summary>
    private void UpdateTransitionState()
    {
        // Skips until the transition controls exist and a slide is current.
        if (_transName is null || Doc is null || _editor.Slide is not { } slide) return;
        var t = SlideTransition.Read(Doc.SlideRoot(slide));
        var entry = TransitionCatalog.Find(t);
        var choice = entry is null ? null : TransitionCatalog.FindChoice(entry, t);
        // Shows "Yok" for no transition. Otherwise it shows the catalog name, or the raw Kind when
        // the catalog has no entry, plus " · choice" only when that entry has more than one
        // choice.
        _transName.Text = t.IsNone ? "Yok" : (entry?.Name ?? t.Kind) + (choice is { } c && entry!.Choices.Count > 1 ? " · " + c.Name : "");
        _transDuration.Text = t.IsNone ? "" : Seconds(t.Duration);
        // Without a transition the duration box is emptied and disabled.
        _transDuration.IsEnabled = !t.IsNone;
        _transOnClick.IsChecked = t.OnClick;
        // The after-delay box is checked and filled only when the transition has an After time.
        _transAfterCheck.IsChecked = t.After is not null;
        _transAfter.Text = t.After is { } after ? Seconds(after) : "";
    }
}
