using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zenmetix.App.Documents;

/// <summary>
/// Belgenin varsayılanları ve belgeyle birlikte taşınan ayarları: sayfa boyutu, kenar boşlukları,
/// üst/alt bilgi, sayfa numarası, içe aktarma notları, paragraf stilleri ve satır aralığı.
/// Ayarlar ekli özellik olarak FlowDocument'ın (stil işareti Paragraph'ın) üzerinde durur; böylece
/// belge hangi sekmeye ya da dosyaya giderse gitsin onlarla birlikte gider.
/// </summary>
public static class DocumentDefaults
{
    /// <summary>2,5 cm: DocxWriter ve PdfExporter da NaN kenar boşluğunda bu değere düşer.</summary>
    private const double DefaultMarginPx = 94.5;

    public static readonly DependencyProperty PageSizeProperty = DependencyProperty.RegisterAttached(
        "PageSize", typeof(Size), typeof(DocumentDefaults), new PropertyMetadata(new Size(CmToPx(21), CmToPx(29.7))));

    public static readonly DependencyProperty PageMarginsProperty = DependencyProperty.RegisterAttached(
        "PageMargins", typeof(Thickness), typeof(DocumentDefaults), new PropertyMetadata(new Thickness(DefaultMarginPx)));

    public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.RegisterAttached(
        "HeaderText", typeof(string), typeof(DocumentDefaults), new PropertyMetadata(""));

    public static readonly DependencyProperty FooterTextProperty = DependencyProperty.RegisterAttached(
        "FooterText", typeof(string), typeof(DocumentDefaults), new PropertyMetadata(""));

    public static readonly DependencyProperty PageNumbersProperty = DependencyProperty.RegisterAttached(
        "PageNumbers", typeof(bool), typeof(DocumentDefaults), new PropertyMetadata(false));

    public static readonly DependencyProperty ImportNotesProperty = DependencyProperty.RegisterAttached(
        "ImportNotes", typeof(string), typeof(DocumentDefaults), new PropertyMetadata(null));

    /// <summary>The paragraph's style id; unset (null) means a plain Normal paragraph.</summary>
    public static readonly DependencyProperty StyleIdProperty = DependencyProperty.RegisterAttached(
        "StyleId", typeof(string), typeof(DocumentDefaults), new PropertyMetadata(null));

    /// <summary>[0] Normal'dır; başlık kimlikleri "Heading" + tek rakamdır (DocxWriter anahat düzeyini son rakamdan okur).</summary>
    public static IReadOnlyList<ParagraphStyleInfo> ParagraphStyles { get; } =
    [
        new("Normal", "Normal", null, 11),
        new("Title", "Konu Başlığı", "Calibri Light", 26, "#1F3864"),
        new("Subtitle", "Alt Başlık", null, 13, "#595959", Italic: true),
        new("Heading1", "Başlık 1", "Calibri Light", 16, "#2F5496", Bold: true),
        new("Heading2", "Başlık 2", "Calibri Light", 13, "#2F5496", Bold: true),
        new("Heading3", "Başlık 3", "Calibri Light", 12, "#1F3864", Bold: true),
        new("Heading4", "Başlık 4", null, 11, "#2F5496", Bold: true, Italic: true),
        new("Quote", "Alıntı", null, 11, "#404040", Italic: true, IndentPx: 57.6, Centered: true),
    ];

    public static IReadOnlyList<PaperSize> PaperSizes { get; } =
    [
        new("A4", CmToPx(21), CmToPx(29.7)),
        new("A3", CmToPx(29.7), CmToPx(42)),
        new("A5", CmToPx(14.8), CmToPx(21)),
        new("B5", CmToPx(17.6), CmToPx(25)),
        new("Letter", CmToPx(21.59), CmToPx(27.94)),
        new("Legal", CmToPx(21.59), CmToPx(35.56)),
    ];

    /// <summary>Boş belge: Calibri 11 pt, tr-TR, paragraf sonrası 8 pt, A4, 2,5 cm kenar boşluğu; hiç blok içermez.</summary>
    public static FlowDocument CreateDocument()
    {
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Calibri"),
            FontSize = PtToPx(11),
            TextAlignment = TextAlignment.Left,
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("tr-TR"),
        };
        // Paragraphs without their own margin get no space before and 8 pt after, as in Word.
        var paragraph = new Style(typeof(Paragraph));
        paragraph.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0, 0, 0, PtToPx(8))));
        document.Resources.Add(typeof(Paragraph), paragraph);
        return document;
    }

    // ---------------------------------------------------------------- sayfa

    public static Size GetPageSize(FlowDocument document) => (Size)document.GetValue(PageSizeProperty);
    public static void SetPageSize(FlowDocument document, Size size) => document.SetValue(PageSizeProperty, size);

    public static Thickness GetPageMargins(FlowDocument document) => (Thickness)document.GetValue(PageMarginsProperty);
    public static void SetPageMargins(FlowDocument document, Thickness margins) => document.SetValue(PageMarginsProperty, margins);

    /// <summary>Metin alanının genişliği: sayfa genişliği eksi sol ve sağ kenar boşluğu.</summary>
    public static double ContentWidth(FlowDocument document)
    {
        var margins = GetPageMargins(document);
        return GetPageSize(document).Width - margins.Left - margins.Right;
    }

    public static double ContentHeight(FlowDocument document)
    {
        var margins = GetPageMargins(document);
        return GetPageSize(document).Height - margins.Top - margins.Bottom;
    }

    // ---------------------------------------------------------------- üst/alt bilgi

    public static string GetHeaderText(FlowDocument document) => (string)document.GetValue(HeaderTextProperty) ?? "";
    public static void SetHeaderText(FlowDocument document, string text) => document.SetValue(HeaderTextProperty, text ?? "");

    public static string GetFooterText(FlowDocument document) => (string)document.GetValue(FooterTextProperty) ?? "";
    public static void SetFooterText(FlowDocument document, string text) => document.SetValue(FooterTextProperty, text ?? "");

    public static bool GetPageNumbers(FlowDocument document) => (bool)document.GetValue(PageNumbersProperty);
    public static void SetPageNumbers(FlowDocument document, bool on) => document.SetValue(PageNumbersProperty, on);

    /// <summary>
    /// Bir sayfanın alt bilgi satırı: alt bilgi metni, sayfa numarası açıksa dört boşlukla ardından
    /// "Sayfa 3 / 10"; ikisi de yoksa boş metin (PdfExporter'ın yazdığıyla aynı satır).
    /// </summary>
    public static string FooterLine(FlowDocument document, int page, int count)
    {
        var text = GetFooterText(document).Trim();
        var numbers = GetPageNumbers(document) ? $"Sayfa {page} / {count}" : "";
        return text.Length > 0 && numbers.Length > 0 ? text + "    " + numbers : text + numbers;
    }

    // ---------------------------------------------------------------- içe aktarma notları

    /// <summary>Açılışta aktarılamayan içerik için kullanıcıya gösterilen notlar ('\n' ile ayrılır); yoksa null.</summary>
    public static string? GetImportNotes(FlowDocument document) => (string?)document.GetValue(ImportNotesProperty);
    public static void SetImportNotes(FlowDocument document, string notes) => document.SetValue(ImportNotesProperty, notes);

    // ---------------------------------------------------------------- paragraflar

    /// <summary>Satır aralığı, yazı boyunun katı olarak (1 = tek satır).</summary>
    public static double GetLineSpacing(Paragraph paragraph)
    {
        if (double.IsNaN(paragraph.LineHeight)) return 1;
        var single = paragraph.FontSize * paragraph.FontFamily.LineSpacing;
        return single > 0 ? Math.Round(paragraph.LineHeight / single, 2) : 1;
    }

    public static void SetLineSpacing(Paragraph paragraph, double multiple) =>
        SetLineSpacing(paragraph, multiple, paragraph.FontSize, paragraph.FontFamily);

    /// <summary>
    /// Satır yüksekliği verilen yazı tipi ve boyuna göre hesaplanır. Tek satır aralığı değerleri
    /// temizler; ResetParagraphFormat da aynı iki değeri temizler.
    /// </summary>
    public static void SetLineSpacing(Paragraph paragraph, double multiple, double fontSizePx, FontFamily family)
    {
        if (Math.Abs(multiple - 1) <= 0.01)
        {
            paragraph.ClearValue(Block.LineHeightProperty);
            paragraph.ClearValue(Block.LineStackingStrategyProperty);
            return;
        }
        paragraph.LineHeight = multiple * fontSizePx * family.LineSpacing;
        paragraph.LineStackingStrategy = LineStackingStrategy.MaxHeight;
    }

    /// <summary>Paragraf yeni sayfadan başlar; sayfalama, DocxWriter ve PdfExporter BreakPageBefore'u okur.</summary>
    public static void MarkPageBreak(Paragraph paragraph) => paragraph.BreakPageBefore = true;

    /// <summary>Paragraftaki tüm satır içi öğeler, Span'ların içindekiler de, belge sırasıyla.</summary>
    public static IEnumerable<Inline> Inlines(Paragraph paragraph) => Flatten(paragraph.Inlines);

    private static IEnumerable<Inline> Flatten(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            yield return inline;
            if (inline is Span span)
            {
                foreach (var inner in Flatten(span.Inlines))
                    yield return inner;
            }
        }
    }

    // ---------------------------------------------------------------- stiller

    /// <summary>Paragrafın stili; düz (Normal) paragraf için null.</summary>
    public static ParagraphStyleInfo? StyleOf(Paragraph paragraph) =>
        paragraph.GetValue(StyleIdProperty) is string id ? ParagraphStyles.FirstOrDefault(s => s.Id == id) : null;

    /// <summary>
    /// Stilin yazı tipini, boyunu, rengini, kalınlığını, aralığını, girintisini ve hizasını paragrafa
    /// uygular. Normal stil işareti kaldırır: paragraf yeniden düz olur.
    /// </summary>
    public static void ApplyStyle(Paragraph paragraph, ParagraphStyleInfo style)
    {
        if (style.Id == ParagraphStyles[0].Id)
            paragraph.ClearValue(StyleIdProperty);
        else
            paragraph.SetValue(StyleIdProperty, style.Id);

        if (style.FontName is { } font)
            paragraph.FontFamily = new FontFamily(font);
        else
            paragraph.ClearValue(TextElement.FontFamilyProperty);
        paragraph.FontSize = PtToPx(style.SizePt);
        paragraph.FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
        paragraph.FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal;
        if (style.Color is { } color)
            paragraph.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        else
            paragraph.ClearValue(TextElement.ForegroundProperty);

        var margin = StyleMargin(style);
        paragraph.Margin = new Thickness(style.IndentPx, margin.Top, style.IndentPx, margin.Bottom);
        paragraph.TextAlignment = style.Centered ? TextAlignment.Center : TextAlignment.Left;
        paragraph.KeepWithNext = style.Id == "Title" || style.Id.StartsWith("Heading");
    }

    /// <summary>Stilin paragraf aralığı: Top önce, Bottom sonra (piksel).</summary>
    public static Thickness StyleMargin(ParagraphStyleInfo style)
    {
        var (before, after) = style.Id switch
        {
            "Title" => (0d, 12d),
            "Subtitle" => (0d, 12d),
            "Heading1" => (12d, 4d),
            "Heading2" or "Heading3" => (8d, 4d),
            "Heading4" => (6d, 2d),
            "Quote" => (8d, 8d),
            _ => (0d, 8d),
        };
        return new Thickness(0, PtToPx(before), 0, PtToPx(after));
    }

    /// <summary>Word'deki yerleşik stil adı: "Heading2" → "heading 2", diğerleri kimlikleriyle aynı.</summary>
    public static string WordName(ParagraphStyleInfo style) =>
        style.Id.StartsWith("Heading") ? "heading " + style.Id[^1..] : style.Id;

    // ---------------------------------------------------------------- birimler (96 dpi)

    public static double PtToPx(double pt) => pt * 96 / 72;
    public static double PxToPt(double px) => px * 72 / 96;
    public static double CmToPx(double cm) => cm * 96 / 2.54;
    public static double PxToCm(double px) => px * 2.54 / 96;
    /// <summary>1 px = 15 twip (1/1440 inç).</summary>
    public static int PxToTwips(double px) => (int)Math.Round(px * 15);
    /// <summary>1 px = 9525 EMU.</summary>
    public static long PxToEmu(double px) => (long)Math.Round(px * 9525);
}
