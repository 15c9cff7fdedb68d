using PdfSharp.Pdf;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.PdfTools;

public static partial class PdfCompressor
{
    /// <summary>
    /// Reduz uma imagem para no máx. <paramref name="maxDim"/> px no maior lado e a regrava como
    /// JPEG; o fluxo só é trocado quando o resultado fica menor.
    /// </summary>
    private static void TryShrink(PdfDictionary image, int maxDim, int quality)
    {
        var elements = image.Elements;
        // Apenas imagens; máscaras (ImageMask) ficam como estão.
        if (elements.GetName("/Subtype") != "/Image" || image.Stream is null || elements.GetBoolean("/ImageMask")) return;
        int width = elements.GetInteger("/Width"), height = elements.GetInteger("/Height");
        if (width <= 0 || height <= 0) return;

        BitmapSource? source;
        var filter = FilterName(elements["/Filter"]);
        try
        {
            if (filter == "/DCTDecode")
                source = Decode(image.Stream.Value);
            // Sem filtro ou só Flate sem preditor: os bytes descompactados são os pixels (8 bits).
            else if (filter is "" or "/FlateDecode" && elements["/DecodeParms"] is null
                     && elements.GetInteger("/BitsPerComponent") == 8
                     && Channels(elements["/ColorSpace"]) is (1 or 3) and var channels)
                source = Raw(image, width, height, channels);
            else
                return;
        }
        catch (NotSupportedException)
        {
            return; // CMYK
        }
        if (source is null) return;

        var scale = Math.Min(1.0, (double)maxDim / Math.Max(width, height));
        BitmapSource bitmap = scale < 1 ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : source;
        // O codificador JPEG aceita cinza e RGB; o resto vira BGR de 24 bits.
        var gray = bitmap.Format == PixelFormats.Gray8;
        if (!gray && bitmap.Format != PixelFormats.Bgr24)
            bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0);

        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        if (memory.Length >= image.Stream.Length) return;

        image.Stream.Value = memory.ToArray();
        elements.SetName("/Filter", "/DCTDecode");
        elements.Remove("/DecodeParms");
        elements.SetInteger("/Width", bitmap.PixelWidth);
        elements.SetInteger("/Height", bitmap.PixelHeight);
        elements.SetInteger("/BitsPerComponent", 8);
        elements.SetName("/ColorSpace", gray ? "/DeviceGray" : "/DeviceRGB");
    }
}
