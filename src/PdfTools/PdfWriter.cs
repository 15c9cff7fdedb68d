using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace Zenmetix.App.Modules.PdfTools;

/// <summary>
/// Operations that work on the whole document and produce files directly:
/// building, splitting and image to PDF.
/// </summary>
public static class PdfWriter
{
    /// <summary>Writes the page list (each page from its own source) as one document.</summary>
    public static byte[] Build(IReadOnlyList<PdfPageItem> pages, PdfSaveOptions options,
        Action<double>? progress = null)
    {
        // An empty list would produce a document with no pages, so it is refused up front.
        if (pages.Count == 0) throw new InvalidOperationException("Kaydedilecek sayfa yok.");
        // One reader per source, so a file that supplies many pages is parsed only once. The
        // readers stay open until the output has been saved, and the finally block disposes them.
        var readers = new Dictionary<PdfSource, PdfDocument>();
        var output = new PdfDocument();
        output.Options.CompressContentStreams = true;
        // Smaller streams, written a little slower.
        output.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
        try
        {
            for (var index = 0; index < pages.Count; index++)
            {
                var item = pages[index];
                if (!readers.TryGetValue(item.Source, out var reader))
                {
                    reader = PdfReader.Open(new MemoryStream(item.Source.Bytes),
                        item.Source.Password, PdfDocumentOpenMode.Import);
                    readers[item.Source] = reader;
                }
                var page = output.AddPage(reader.Pages[item.Index]);
                // Bake the rotation in: the content was drawn for what the user
                // saw, so the result must carry it regardless of viewer support.
                var rotate = ((page.Rotate + item.Rotation) % 360 + 360) % 360;
                page.Rotate = rotate;

                // The graphics context is opened only when something will be drawn, so untouched
                // pages are copied as they are.
                if (item.Overlays.Count > 0 || item.Ocr is { Count: > 0 } || options.Watermark.Length > 0 || options.PageNumbers)
                {
                    using var gfx = XGraphics.FromPdfPage(page);
                    // Everything is drawn in the displayed frame, so place them
                    // there rather than where the media box says up is.
                    var (width, height) = DisplayFrame(gfx, page, rotate);
                    if (item.Ocr is { Count: > 0 }) DrawOcr(gfx, item.Ocr, width, height);
                    foreach (var overlay in item.Overlays) DrawOverlay(gfx, overlay, width, height);
                    if (options.Watermark.Length > 0) DrawWatermark(gfx, options.Watermark, options.WatermarkOpacity, width, height);
                    if (options.PageNumbers) DrawPageNumber(gfx, $"Sayfa {index + 1} / {pages.Count}", width, height);
                }
                // With compression on, the page loop fills 0–0.6 and recompression fills 0.6–1.
                // Without it, the loop alone reaches 1. For example, page 5 of 10 reports 0.3 with
                // compression.
                progress?.Invoke((index + 1.0) / pages.Count * (options.Compression == PdfCompression.None ? 1 : 0.6));
            }

            if (options.Compression != PdfCompression.None)
                PdfCompressor.Recompress(output, options.Compression, p => progress?.Invoke(0.6 + p * 0.4));

            if (options.Encrypted)
            {
                var security = output.SecuritySettings;
                security.UserPassword = options.UserPassword;
                // An empty owner password is replaced. The user password is reused only when every
                // permission is granted. Otherwise a random 32-hex-digit password is used, so the
                // user password cannot lift the restrictions.
                security.OwnerPassword = options.OwnerPassword.Length > 0 ? options.OwnerPassword
                    : options.UserPassword.Length > 0 && options.AllowPrint && options.AllowCopy && options.AllowEdit
                        ? options.UserPassword : Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                security.PermitPrint = security.PermitFullQualityPrint = options.AllowPrint;
                security.PermitExtractContent = options.AllowCopy;
                security.PermitModifyDocument = security.PermitAnnotations = security.PermitAssembleDocument = security.PermitFormsFill = options.AllowEdit;
                output.SecurityHandler.SetEncryptionToV4UsingAES(false);
            }

            using var stream = new MemoryStream();
            output.Save(stream, false);
            return stream.ToArray();
        }
        finally
        {
            foreach (var reader in readers.Values) reader.Dispose();
            output.Dispose();
        }
    }

    /// <summary>
    /// Size of the page as displayed and sets the axes up so that (0,0) is its
    /// top-left corner in that frame. Content after this is written the way
    /// everything else — text, stamps, images — is drawn.
    /// </summary>
    internal static (double Width, double Height) DisplayFrame(XGraphics gfx, PdfPage page, int rotation)
    {
        var box = page.MediaBox;
        var width = box.Width;
        var height = box.Height;
        switch (rotation)
        {
            case 90:
                // Rotates the axes so that (0,0) is the top-left corner of the page as it appears
                // after a 90° turn. Width and height swap to match.
                gfx.MultiplyTransform(new XMatrix(0, -1, 1, 0, 0, height));
                return (height, width);
            case 180:
                gfx.MultiplyTransform(new XMatrix(-1, 0, 0, -1, width, height));
                return (width, height);
            case 270:
                gfx.MultiplyTransform(new XMatrix(0, 1, -1, 0, width, 0));
                return (height, width);
            default:
                return (width, height);
        }
    }

    private static void DrawOverlay(XGraphics gfx, PdfOverlay overlay, double width, double height)
    {
        var rect = new XRect(overlay.Box.X * width, overlay.Box.Y * height,
            overlay.Box.Width * width, overlay.Box.Height * height);
        if (overlay is ImageOverlay image)
        {
            using var memory = new MemoryStream(image.Image);
            using var xImage = XImage.FromStream(memory);
            gfx.DrawImage(xImage, rect);
        }
        else if (overlay is TextOverlay text)
        {
            var font = Font(text.FontSize);
            var brush = new XSolidBrush(XColor.FromArgb(text.Color.A, text.Color.R, text.Color.G, text.Color.B));
            var line = font.GetHeight();
            var y = rect.Y;
            foreach (var row in text.Text.Replace("\r", "").Split('\n'))
            {
                // DrawString places text on its baseline, so each row is pushed down by about one
                // font size to sit inside the box.
                gfx.DrawString(row, font, brush, new XPoint(rect.X, y + font.Size * 0.95));
                y += line;
            }
        }
    }

    private static void DrawWatermark(XGraphics gfx, string text, double opacity, double width, double height)
    {
        var state = gfx.Save();
        // The size grows with the shorter side and shrinks with longer text. For example, a
        // 595×842 page with 6 letters gives 595 / 6 × 1.6 ≈ 159 pt. The floor of 4 keeps very
        // short text from becoming huge.
        var font = Font(Math.Min(width, height) / Math.Max(4, text.Length) * 1.6, bold: true);
        gfx.TranslateTransform(width / 2, height / 2);
        // Tilts the text along the diagonal from bottom-left to top-right of the displayed frame.
        gfx.RotateTransform(-Math.Atan2(height, width) * 180 / Math.PI);
        // Opacity is clamped so the alpha runs from about 7 to 255. The watermark never becomes
        // fully invisible.
        var brush = new XSolidBrush(XColor.FromArgb((int)(Math.Clamp(opacity, 0.03, 1) * 255), 128, 128, 128));
        var size = gfx.MeasureString(text, font);
        gfx.DrawString(text, font, brush, new XPoint(-size.Width / 2, size.Height / 3));
        gfx.Restore(state);
    }

    private static void DrawPageNumber(XGraphics gfx, string text, double width, double height)
    {
        var font = Font(9);
        var size = gfx.MeasureString(text, font);
        gfx.DrawString(text, font, new XSolidBrush(XColor.FromArgb(255, 90, 90, 90)), new XPoint((width - size.Width) / 2, height - 18));
    }

    /// <summary>Draws each recognized line as invisible text exactly where it is printed.</summary>
    private static void DrawOcr(XGraphics gfx, List<OcrWord> ocr, double width, double height)
    {
        // Alpha 0 draws nothing visible, but the text still exists in the page, so it can be
        // searched and selected.
        var brush = new XSolidBrush(XColor.FromArgb(0, 0, 0, 0));
        foreach (var line in ocr.GroupBy(w => w.Line).Select(g =>
                     new OcrWord(string.Join(" ", g.Select(w => w.Text)), g.Select(w => w.Box).Aggregate(Rect.Union), g.Key)))
        {
            var boxHeight = line.Box.Height * height;
            var boxWidth = line.Box.Width * width;
            // Lines with an empty text or a box under one point are skipped, which also avoids a
            // degenerate font size.
            if (boxHeight < 1 || boxWidth < 1 || line.Text.Length == 0) continue;
            var font = Font(Math.Max(1, boxHeight * 0.9));
            // Stretch the run of letters to fill the line — searching matches
            // whereabouts, not glyph-perfect positions.
            var naturalWidth = gfx.MeasureString(line.Text, font).Width;
            var state = gfx.Save();
            // Starts at the line's left edge and places the baseline 15% of the box height above
            // its bottom, leaving room for descenders.
            gfx.TranslateTransform(line.Box.X * width, (line.Box.Y + line.Box.Height) * height - boxHeight * 0.15);
            if (naturalWidth > 0) gfx.ScaleTransform(boxWidth / naturalWidth, 1);
            gfx.DrawString(line.Text, font, brush, new XPoint(0, 0));
            gfx.Restore(state);
        }
    }

    private static XFont Font(double size, bool bold = false) =>
        new("Arial", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));

    /// <summary>Ranges like "1-3,5,8-10" become separate documents.</summary>
    public static List<byte[]> Split(IReadOnlyList<PdfPageItem> pages,
        IEnumerable<(int From, int To)> ranges, PdfSaveOptions options) =>
        [.. ranges.Select(r => Build(pages.Skip(r.From).Take(r.To - r.From + 1).ToList(), options))];

    /// <summary>Parses "1-3,5" into 0-based inclusive ranges, or null if malformed.</summary>
    public static List<(int From, int To)>? ParseRanges(string text, int count)
    {
        var ranges = new List<(int From, int To)>();
        foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var bounds = part.Split('-', StringSplitOptions.TrimEntries);
            // "5" yields one bound, so from and to are both 5. Input such as "1-2-3" or "-3" fails
            // here.
            if (bounds.Length is < 1 or > 2 || !int.TryParse(bounds[0], out var from)
                || !int.TryParse(bounds[^1], out var to))
                return null;
            // Input is 1-based. Reversed or out-of-range bounds reject the whole text rather than
            // being clamped.
            if (from < 1 || to > count || from > to) return null;
            ranges.Add((from - 1, to - 1));
        }
        // Text with no ranges at all counts as malformed.
        return ranges.Count > 0 ? ranges : null;
    }

    /// <summary>A single picture becomes a one page document — not PDF editing
    /// at all, but something people do reach for while working with PDFs.</summary>
    public static byte[] ImageToPdf(byte[] image)
    {
        using var document = new PdfDocument();
        using var memory = new MemoryStream(image);
        using var xImage = XImage.FromStream(memory);
        var page = document.AddPage();
        // An A4 page for a small photo is mostly margin, but matching the
        // picture exactly is worse once it is large — cap it near A4.
        var (width, height) = (xImage.PointWidth, xImage.PointHeight);
        // The image is never enlarged, only shrunk to fit within 842×595 in either orientation.
        // For example, 2000×1000 pt gives min(0.421, 0.595) = 0.421, so the page is about 842×421.
        var scale = Math.Min(1.0, Math.Min(842 / Math.Max(width, height), 595 / Math.Min(width, height)));
        page.Width = XUnit.FromPoint(width * scale);
        page.Height = XUnit.FromPoint(height * scale);
        using (var gfx = XGraphics.FromPdfPage(page))
            gfx.DrawImage(xImage, 0, 0, width * scale, height * scale);
        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }
}
