/*
 * Wraps another DocumentPaginator for printing: page count, size and source are forwarded to the
 * inner paginator. GetPage returns the inner page with header text and a footer line drawn over
 * it. Both texts are read from the source FlowDocument through DocumentDefaults for each page, and
 * the footer receives the one-based page number and the total count.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Baskıda her sayfanın üstüne üstbilgiyi, altına altbilgi satırını çizer. Belgenin
/// kendi düzeni bozulmaz.
/// </summary>
public sealed class HeaderFooterPaginator : DocumentPaginator
{
    private readonly DocumentPaginator _inner;
    private readonly FlowDocument _source;

    public HeaderFooterPaginator(DocumentPaginator inner, FlowDocument source)
    {
        _inner = inner;
        _source = source;
        // Sayfa sayısı önce hesaplanmalı: altbilgi toplam sayfa sayısını kullanıyor.
        _inner.ComputePageCount();
    }

    private static Brush Freeze(Brush brush) { brush.Freeze(); return brush; }
    private static readonly Brush TextBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80)));

    public override DocumentPage GetPage(int pageNumber)
    {
        var page = _inner.GetPage(pageNumber);

        var margin = DocumentDefaults.GetPageMargins(_source);
        string header = DocumentDefaults.GetHeaderText(_source).Trim();
        // Page numbers are zero-based here, so page 0 is passed as 1.
        string footer = DocumentDefaults.FooterLine(_source, pageNumber + 1, _inner.PageCount);
        // With nothing to draw, the inner page is returned unchanged.
        if (header.Length == 0 && footer.Length == 0) return page;

        // Sayfanın kendi görseli değiştirilmez; üstbilgi ve altbilgi ayrı bir katmanda üstüne bindirilir.
        var frame = new ContainerVisual();
        frame.Children.Add(page.Visual);

        var canvas = new DrawingVisual();
        using (var graphic = canvas.RenderOpen())
        {
            double dpi = VisualTreeHelper.GetDpi(canvas).PixelsPerDip;

            // Text is centred within the page width minus 40 and drawn from x = 20, which leaves
            // 20 px on each side; the width never drops below 10.
            FormattedText Text(string text) => new(
                text,
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
                FlowDirection.LeftToRight,
                new Typeface("Calibri"),
                13,
                TextBrush,
                dpi)
            {
                TextAlignment = TextAlignment.Center,
                MaxTextWidth = Math.Max(10, page.Size.Width - 40)
            };

            if (header.Length > 0)
            {
                var text = Text(header);
                // Centres the header in the top margin, at least 6 px from the edge: a 96 px
                // margin and 16 px text give y = 40.
                graphic.DrawText(text, new Point(20, Math.Max(6, margin.Top / 2 - text.Height / 2)));
            }

            if (footer.Length > 0)
            {
                var text = Text(footer);
                // Mirrors the header in the bottom margin: height 1000, bottom margin 96 and text
                // 16 give y = 1000 − 48 − 8 = 944.
                graphic.DrawText(text, new Point(20, page.Size.Height - Math.Max(6, margin.Bottom / 2) - text.Height / 2));
            }
        }

        frame.Children.Add(canvas);
        // Keeps the inner page's size, bleed box and content box.
        return new DocumentPage(frame, page.Size, page.BleedBox, page.ContentBox);
    }

    public override bool IsPageCountValid => _inner.IsPageCountValid;
    public override int PageCount => _inner.PageCount;
    public override Size PageSize { get => _inner.PageSize; set => _inner.PageSize = value; }
    public override IDocumentPaginatorSource Source => _inner.Source;
}
