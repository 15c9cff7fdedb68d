/*
 * Builds the ready-made documents offered as templates. The All list pairs a name, a description
 * and a glyph with a factory method, and each factory assembles a FlowDocument from small block
 * builders. P, Field, Styled, Bullets, Numbered and Grid produce paragraphs, lists and tables
 * whose spacing is converted from points or centimetres through DocumentDefaults. New places the
 * blocks in a document from DocumentDefaults.CreateDocument. The date in a template is read from
 * the clock when its factory runs, not when the class loads.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Hazır belge şablonları: her biri kullanıcının silip kendi metnini yazacağı düzeni içerir.
/// </summary>
public static class DocumentTemplates
{
    /// <summary>
    /// Used only by Today, so dates follow Turkish culture settings whatever the machine's culture
    /// is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Frozen so one instance can be shared by table headers, the letterhead name and rule lines
    /// across every document built here.
    /// </summary>
    private static readonly Brush Accent = Frozen(Color.FromRgb(0x2F, 0x54, 0x96));

    /// <summary>
    /// Holds method groups rather than documents, so building this list creates no FlowDocument.
    /// </summary>
    public static IReadOnlyList<DocumentTemplate> All { get; } =
    [
        new DocumentTemplate("Dilekçe", "Kurumlara verilen resmi dilekçe", "\uE70B", Petition),
        new DocumentTemplate("Resmi yazı", "Antetli kurum yazısı / mektup", "\uE715", Letter),
        new DocumentTemplate("Rapor", "Başlıklı, bölümlü rapor", "\uE9F9", Report),
        new DocumentTemplate("Toplantı tutanağı", "Katılımcılar, gündem ve kararlar", "\uE716", Minutes),
        new DocumentTemplate("Özgeçmiş", "Sade bir CV", "\uE77B", Resume)
    ];

    private static Brush Frozen(Color color)
    {
        var b = new SolidColorBrush(color);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// With empty text the paragraph has no inlines; the templates use these as blank spacer lines.
    /// </summary>
    private static Paragraph P(string text = "", TextAlignment alignment = TextAlignment.Left, bool bold = false, bool placeholder = false)
    {
        var paragraph = new Paragraph { TextAlignment = alignment };
        if (text.Length > 0) paragraph.Inlines.Add(Text(text, bold, placeholder));
        return paragraph;
    }

    private static Run Text(string text, bool bold = false, bool placeholder = false)
    {
        var run = new Run(text);
        if (bold) run.FontWeight = FontWeights.Bold;
        return run;
    }

    /// <summary>
    /// A form line such as "Adres: …" with the label and colon in bold, then the hint, and a 2 pt
    /// gap below so stacked fields stay close together.
    /// </summary>
    private static Paragraph Field(string label, string hint) => new()
    {
        Margin = new Thickness(0, 0, 0, DocumentDefaults.PtToPx(2)),
        Inlines = { Text(label + ": ", bold: true), Text(hint, placeholder: true) }
    };

    /// <summary>
    /// Looks the style up by Id; First throws InvalidOperationException when no style matches, so
    /// Title, Subtitle, Heading1 and Heading2 must exist in DocumentDefaults.ParagraphStyles.
    /// </summary>
    private static Paragraph Styled(string id, string text)
    {
        var paragraph = new Paragraph(new Run(text));
        DocumentDefaults.ApplyStyle(paragraph, DocumentDefaults.ParagraphStyles.First(s => s.Id == id));
        return paragraph;
    }

    /// <summary>
    /// Disc list with an 8 pt gap below and 18 pt left padding for the markers; item paragraphs get
    /// zero margin so no paragraph spacing appears between items.
    /// </summary>
    private static List Bullets(params string[] items)
    {
        var list = new List
        {
            MarkerStyle = TextMarkerStyle.Disc,
            Margin = new Thickness(0, 0, 0, DocumentDefaults.PtToPx(8)),
            Padding = new Thickness(DocumentDefaults.PtToPx(18), 0, 0, 0)
        };

        foreach (var item in items)
        {
            list.ListItems.Add(new ListItem(new Paragraph(Text(item, placeholder: true)) { Margin = new Thickness(0) }));
        }

        return list;
    }

    /// <summary>
    /// Reuses Bullets so both list kinds share margins and item spacing, then changes only the
    /// marker.
    /// </summary>
    private static List Numbered(params string[] items)
    {
        var list = Bullets(items);
        list.MarkerStyle = TextMarkerStyle.Decimal;
        return list;
    }

    /// <summary>
    /// The header flag is passed as Text's bold argument, so header cells are bold and also take
    /// the Accent background and white text; every cell gets a 0.75 px border and small padding.
    /// </summary>
    private static TableCell Cell(string text, bool header = false, bool placeholder = false)
    {
        var cell = new TableCell(new Paragraph(Text(text, header, placeholder)) { Margin = new Thickness(0) })
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x8E, 0xAA, 0xDB)),
            BorderThickness = new Thickness(0.75),
            Padding = new Thickness(5, 3, 5, 3)
        };

        if (header)
        {
            cell.Background = Accent;
            cell.Foreground = Brushes.White;
        }

        return cell;
    }

    /// <summary>
    /// Builds a single row group: one column per width, a header row only when header is non-empty,
    /// then the body rows; each row's cell count follows its own length, not the number of widths.
    /// </summary>
    private static Table Grid(double[] widths, string[] header, params string[][] rows)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, DocumentDefaults.PtToPx(10)) };
        // Widths are device-independent pixels; each table in these templates adds up to 600, e.g.
        // 40 + 300 + 140 + 120 in the decisions table of Minutes.
        foreach (var width in widths) table.Columns.Add(new TableColumn { Width = new GridLength(width) });

        var group = new TableRowGroup();
        if (header.Length > 0)
        {
            var headerRow = new TableRow();
            foreach (var h in header) headerRow.Cells.Add(Cell(h, header: true));
            group.Rows.Add(headerRow);
        }

        foreach (var row in rows)
        {
            var tr = new TableRow();
            // With a header, every body cell is a placeholder and none is bold; without one,
            // column 0 is a bold label and later columns are placeholders, so in Minutes "Tarih"
            // is bold and the date next to it is a placeholder.
            for (int i = 0; i < row.Length; i++) tr.Cells.Add(BodyCell(row[i], bold: header.Length == 0 && i == 0, placeholder: header.Length > 0 || i > 0));
            group.Rows.Add(tr);
        }

        table.RowGroups.Add(group);
        return table;
    }

    private static TableCell BodyCell(string text, bool bold, bool placeholder)
    {
        var cell = Cell(text, placeholder: placeholder);
        // Cell always builds exactly one Paragraph as its block, so this cast holds; the run
        // inherits the bold weight from the paragraph.
        if (bold) ((Paragraph)cell.Blocks.FirstBlock).FontWeight = FontWeights.Bold;
        return cell;
    }

    /// <summary>
    /// Evaluated on every access: day and month with leading zeros and a four-digit year, separated
    /// by dots.
    /// </summary>
    private static string Today => DateTime.Today.ToString("dd.MM.yyyy", Turkish);

    private static FlowDocument New(params Block[] blocks)
    {
        var doc = DocumentDefaults.CreateDocument();
        doc.Blocks.AddRange(blocks);
        // When the last block is a list or table, as in Petition, Report and Minutes, an empty
        // paragraph is appended so there is somewhere to type after it.
        if (doc.Blocks.LastBlock is not Paragraph) doc.Blocks.Add(new Paragraph());
        return doc;
    }

    private static void SetLineSpacingSafe(this Paragraph paragraph, double multiple)
    {
        // Passes the multiple with a fixed 11 pt size and the Calibri family; only Petition's body
        // uses this.
        DocumentDefaults.SetLineSpacing(paragraph, multiple, DocumentDefaults.PtToPx(11), new FontFamily("Calibri"));
    }

    // ---------------------------------------------------------------- şablonlar

    private static FlowDocument Petition()
    {
        // Justified body with a 1.25 cm first-line indent and 1.5 line spacing; the dotted runs
        // mark where the user fills in text.
        var body = P("Kurumunuzda …………………… konusunda ………………………………………………………………………………… Gereğinin yapılmasını saygılarımla arz ederim.", TextAlignment.Justify, placeholder: true);
        body.TextIndent = DocumentDefaults.CmToPx(1.25);
        body.SetLineSpacingSafe(1.5);

        return New(
            P(Today, TextAlignment.Right),
            P(),
            P("…………………………………… MÜDÜRLÜĞÜNE", TextAlignment.Center, bold: true),
            P("…………………… (İl / İlçe)", TextAlignment.Center, placeholder: true),
            P(),
            body,
            P(),
            P("Ad Soyad", TextAlignment.Right, bold: true),
            P("İmza", TextAlignment.Right, placeholder: true),
            P(),
            Field("T.C. Kimlik No", "…………………"),
            Field("Adres", "…………………………………………………………"),
            Field("Telefon", "…………………"),
            Field("E-posta", "…………………"),
            P(),
            P("Ekler:", bold: true),
            Numbered("……………………"));
    }

    private static FlowDocument Letter()
    {
        var company = P("ŞİRKET ADI", bold: true);
        // Letterhead name at 16 pt in Accent, with zero margin so the address line sits directly
        // under it.
        company.FontSize = DocumentDefaults.PtToPx(16);
        company.Foreground = Accent;
        company.Margin = new Thickness(0);

        var address = P("Adres · Telefon · E-posta · Web", placeholder: true);
        // The address paragraph doubles as the letterhead rule: a 1.5 px Accent bottom border, 6
        // px padding above it and an 18 pt gap before the rest of the letter.
        address.BorderBrush = Accent;
        address.BorderThickness = new Thickness(0, 0, 0, 1.5);
        address.Padding = new Thickness(0, 0, 0, 6);
        address.Margin = new Thickness(0, 0, 0, DocumentDefaults.PtToPx(18));

        // Built run by run because a bold label and a plain value share one paragraph, which P
        // cannot produce.
        var subject = new Paragraph();
        subject.Inlines.Add(Text("Konu: ", bold: true));
        subject.Inlines.Add(Text("……………………………………", placeholder: true));

        var number = new Paragraph();
        number.Inlines.Add(Text("Sayı: ", bold: true));
        number.Inlines.Add(Text("……………", placeholder: true));

        var body = P("İlgi yazınız ile ……………………………………………… hususu bildirilmiştir. " +
                     "……………………………………………………………………………", TextAlignment.Justify, placeholder: true);
        body.TextIndent = DocumentDefaults.CmToPx(1.25);

        var close = P("Bilgilerinize sunar, iyi çalışmalar dileriz.", TextAlignment.Justify);
        close.TextIndent = DocumentDefaults.CmToPx(1.25);

        return New(
            company,
            address,
            number,
            P(Today, TextAlignment.Right),
            subject,
            P(),
            P("…………………………………… A.Ş.", bold: true),
            P("Sayın ……………………", placeholder: true),
            P(),
            body,
            close,
            P(),
            P("Saygılarımızla,", TextAlignment.Right),
            P(),
            P("Ad Soyad", TextAlignment.Right, bold: true),
            P("Unvan", TextAlignment.Right, placeholder: true));
    }

    private static FlowDocument Report()
    {
        // Two label and value pairs in one paragraph; the leading spaces before "Tarih" separate
        // them.
        var byline = new Paragraph();
        byline.Inlines.Add(Text("Hazırlayan: ", bold: true));
        byline.Inlines.Add(Text("Ad Soyad", placeholder: true));
        byline.Inlines.Add(Text("    Tarih: ", bold: true));
        byline.Inlines.Add(Text(Today));

        return New(
            Styled("Title", "Rapor Başlığı"),
            Styled("Subtitle", "Kısa açıklama ya da alt başlık"),
            byline,
            Styled("Heading1", "Özet"),
            P("Raporun en önemli bulgularını ve önerilerini birkaç cümleyle özetleyin.", TextAlignment.Justify, placeholder: true),
            Styled("Heading1", "Giriş"),
            P("Raporun amacı, kapsamı ve yöntemi.", TextAlignment.Justify, placeholder: true),
            Styled("Heading1", "Bulgular"),
            Styled("Heading2", "Birinci bulgu"),
            P("Ayrıntılar, rakamlar ve tablolar.", TextAlignment.Justify, placeholder: true),
            Grid(new[] { 200.0, 200.0, 200.0 }, new[] { "Konu", "Değer", "Açıklama" },
                new[] { new[] { "…", "…", "…" }, new[] { "…", "…", "…" } }),
            Styled("Heading2", "İkinci bulgu"),
            P("Ayrıntılar.", TextAlignment.Justify, placeholder: true),
            Styled("Heading1", "Sonuç ve öneriler"),
            Bullets("Birinci öneri", "İkinci öneri", "Üçüncü öneri"));
    }

    private static FlowDocument Minutes() => New(
        Styled("Title", "Toplantı Tutanağı"),
        Grid(new[] { 150.0, 450.0 }, Array.Empty<string>(),
            new[]
            {
                new[] { "Tarih", Today },
                new[] { "Saat", "…:… – …:…" },
                new[] { "Yer", "……………………" },
                new[] { "Toplantı başkanı", "……………………" },
                new[] { "Katılımcılar", "……………………, ……………………, ……………………" },
                new[] { "Tutanağı tutan", "……………………" }
            }),
        Styled("Heading1", "Gündem"),
        Numbered("Açılış ve gündemin okunması", "……………………", "……………………", "Dilek ve temenniler"),
        Styled("Heading1", "Görüşmeler"),
        P("Gündem maddelerinde konuşulanların özeti.", TextAlignment.Justify, placeholder: true),
        Styled("Heading1", "Alınan kararlar"),
        Grid(new[] { 40.0, 300.0, 140.0, 120.0 }, new[] { "No", "Karar", "Sorumlu", "Son tarih" },
            new[] { new[] { "1", "……………………", "……………", "……………" }, new[] { "2", "……………………", "……………", "……………" } }),
        P(),
        Grid(new[] { 200.0, 200.0, 200.0 }, new[] { "Katılımcı", "Katılımcı", "Katılımcı" },
            new[] { new[] { "Ad Soyad / İmza", "Ad Soyad / İmza", "Ad Soyad / İmza" } }));

    private static FlowDocument Resume()
    {
        // Line for a job or degree: bold title, then a separator and the place, with a 4 pt gap
        // above.
        Paragraph Job(string title, string place)
        {
            var p = new Paragraph { Margin = new Thickness(0, DocumentDefaults.PtToPx(4), 0, 0) };
            p.Inlines.Add(Text(title, bold: true));
            p.Inlines.Add(Text("  ·  " + place, placeholder: true));
            return p;
        }

        var name = Styled("Title", "Ad Soyad");
        var contact = P("Telefon · E-posta · Şehir · LinkedIn", placeholder: true);
        // Same rule line as the letter's address, but without the extra gap below.
        contact.BorderBrush = Accent;
        contact.BorderThickness = new Thickness(0, 0, 0, 1.5);
        contact.Padding = new Thickness(0, 0, 0, 6);

        return New(
            name,
            contact,
            Styled("Heading1", "Hakkımda"),
            P("Kendinizi, uzmanlık alanınızı ve hedefinizi iki üç cümleyle anlatın.", TextAlignment.Justify, placeholder: true),
            Styled("Heading1", "İş deneyimi"),
            Job("Pozisyon", "Şirket · 2021 – bugün"),
            Bullets("Sorumluluk ya da başarı", "Sorumluluk ya da başarı"),
            Job("Pozisyon", "Şirket · 2018 – 2021"),
            Bullets("Sorumluluk ya da başarı"),
            Styled("Heading1", "Eğitim"),
            Job("Bölüm", "Üniversite · Mezuniyet yılı"),
            Styled("Heading1", "Beceriler"),
            Bullets("Yabancı dil: ……………", "Bilgisayar: ……………", "Ehliyet: ……………"),
            Styled("Heading1", "Referanslar"),
            P("İstenildiğinde verilecektir.", placeholder: true));
    }
}
