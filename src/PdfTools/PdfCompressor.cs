/*
 * Recompresses images inside a PDF document. Recompress walks every page's /XObject resources and
 * resolves each entry to a dictionary. It skips any dictionary already handled, so an image shared
 * by several pages is processed once. It passes each new one to TryShrink with the pixel limit and
 * JPEG quality that Settings picks for the chosen level.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.PdfTools;

/// <summary>
/// Recomprime imagens JPEG dentro do PDF.
/// </summary>
public static partial class PdfCompressor
{
    // (máx. px no maior lado, qualidade JPEG%)
    private static (int max, int quality) Settings(PdfCompression level)
        => level switch
        {
            PdfCompression.Light => (2400, 85),
            PdfCompression.Medium => (1600, 72),
            _ => (1100, 55)
        };

    /// Uma imagem pode ser referenciada por várias páginas: compare sempre por identidade.
    public static void Recompress(PdfDocument document, PdfCompression level, Action<double>? progress = null)
    {
        // Light gives 2400 px and 85%, Medium gives 1600 px and 72%, and any other level falls
        // through to 1100 px and 55%.
        var (maxDim, quality) = Settings(level);
        // Reference equality lets Add return false for a dictionary object met before, whatever
        // its contents.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);

        for (var p = 0; p < document.Pages.Count; p++)
        {
            var xobjects = document.Pages[p].Resources.Elements.GetDictionary("/XObject");
            if (xobjects is not null)
            {
                // ToList copies the keys, so the loop does not enumerate the live collection while
                // entries are handled.
                foreach (var key in xobjects.Elements.Keys.ToList())
                {
                    var image = Resolve(xobjects.Elements[key]);
                    if (image is null || !seen.Add(image)) continue;
                    TryShrink(image, maxDim, quality);
                }
            }
            // With 4 pages, the third page (p = 2) reports 0.75 and the last reports 1.0.
            progress?.Invoke((p + 1.0) / document.Pages.Count);
        }
    }

    /// <summary>
    /// Follows an indirect reference to its target or takes a direct dictionary; anything else
    /// yields null.
    /// </summary>
    private static PdfDictionary? Resolve(PdfItem item)
        => (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;

    /// <summary>
    /// A one-element filter array counts as its single name; null gives "" and any other shape
    /// gives "?".
    /// </summary>
    private static string FilterName(PdfItem filter) => filter switch
    {
        PdfName n => n.Value,
        PdfArray { Elements.Count: 1 } a => (a.Elements[0] as PdfName)?.Value ?? "?",
        _ => filter is null ? "" : "?"
    };

    /// Canais de cor do espaço; 0 = desconhecido.
    private static int Channels(PdfItem colorSpace)
    {
        if (colorSpace is PdfReference r) colorSpace = r.Value;
        return colorSpace switch
        {
            PdfName { Value: "/DeviceGray" } => 1,
            PdfName { Value: "/DeviceRGB" } => 3,
            PdfArray { Elements.Count: 2 } a when a.Elements[0] is PdfName { Value: "/ICCBased" } =>
                Resolve(a.Elements[1])?.Elements.GetInteger("/N") is (1 or 3) and int n ? n : 0,
            _ => 0
        };
    }

    /// CMYK não é suportado: lança NotSupportedException.
    private static BitmapSource Decode(byte[] jpeg)
    {
        // OnLoad decodes all pixels immediately, and PreservePixelFormat keeps the source format
        // so the CMYK check can see it.
        var frame = BitmapDecoder.Create(new MemoryStream(jpeg),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (frame.Format == PixelFormats.Cmyk32) throw new NotSupportedException();
        return frame;
    }

    /// Imagem sem filtro (já descompactada): constrói o bitmap direto dos bytes.
    private static BitmapSource? Raw(PdfDictionary image, int width, int height, int channels)
    {
        var data = image.Stream.UnfilteredValue;
        // One byte per channel: width 100 RGB gives 300 bytes per row, so data shorter than 300 ×
        // height returns null.
        var stride = width * channels;
        if (data.Length < stride * height) return null;
        return channels == 3
            ? BitmapSource.Create(width, height, 72, 72, PixelFormats.Rgb24, null, data, stride)
            : BitmapSource.Create(width, height, 72, 72, PixelFormats.Gray8, null, data, stride);
    }
}
