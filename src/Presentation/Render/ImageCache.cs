/*
 * Loads the picture that a blip element points to. If the blip has supported recolor children, it
 * applies them and caches the result by part URI and effect key. Decode turns encoded bytes into a
 * frozen bitmap whose longest edge is at most 2600 pixels. It probes the size first, then tries a
 * decoder-scaled BitmapImage, and falls back to a full decode followed by a TransformedBitmap.
 * Metafile rasterizes a vector metafile through System.Drawing at about 1200 pixels on the long
 * edge. Clear empties both dictionaries together.
 */
using System.IO;
using System.Xml.Linq;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using static Zenmetix.App.Modules.Presentation.Model.Ooxml;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>Resim parçasının bayt içeriğini çözen, parçaya göre önbellekleyen çözücü.</summary>
public sealed partial class ImageCache
{
    /// <summary>
    /// Decoded pictures keyed by part URI; Clear empties this along with the processed cache.
    /// </summary>
    private readonly Dictionary<Uri, BitmapSource> _images = new();
    /// <summary>
    /// The key joins the part URI with the effect markup and the placeholder colour text. The same
    /// picture with different effects or a different placeholder colour gets its own entry.
    /// </summary>
    private readonly Dictionary<(Uri Part, string Key), BitmapSource> _processed = new();

    /// <summary>
    /// The placeholder colour is passed on to colour resolution inside the effects. A null result
    /// from the raw load is returned as is.
    /// </summary>
    public BitmapSource? Load(OpenXmlPart owner, XElement blip, ColorResolver colors, System.Windows.Media.Color? placeholder = null)
    {
        var id = blip.Attribute(R + "embed")?.Value;
        var raw = Load(owner, id); if (raw == null) return null;
        // Returns the unprocessed bitmap when no supported effect child exists or the embed id
        // does not resolve to a part, so nothing is stored in the processed cache.
        if (!ImageEffects.Has(blip) || !owner.TryGetPartById(id!, out var part)) return raw;
        // Concatenating a null Color? adds nothing to the string, so a call without a placeholder
        // keys only on the effect markup.
        var key = (part.Uri, ImageEffects.Key(blip) + placeholder);
        if (_processed.TryGetValue(key, out var output)) return output;
        // If an effect throws one of the listed exceptions, the raw image is used instead. That
        // fallback is cached too, so the failing effect is not retried for the same key.
        try { output = ImageEffects.Apply(raw, blip, colors, placeholder); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException) { output = raw; }
        _processed[key] = output; return output;
    }

    public void Clear() { _images.Clear(); _processed.Clear(); }

    /// <summary>
    /// Bellekteki baytı çözer; bir kenarı 2600 pikseli aşan görselleri bu sınıra küçültür.
    /// </summary>
    private static BitmapSource Decode(MemoryStream bytes)
    {
        // Önce yalnız boyutları oku; pikselleri çözme.
        int width, height;
        // Wraps the same buffer in a separate read-only stream for the size probe, so the caller's
        // stream is not used for it.
        using (var probe = new MemoryStream(bytes.GetBuffer(), 0, (int)bytes.Length, writable: false))
        {
            var probeFrame = BitmapDecoder.Create(probe, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
            width = probeFrame.PixelWidth; height = probeFrame.PixelHeight;
        }
        // Rewinds so that both decode paths below read from the first byte, whatever position the
        // caller left.
        bytes.Position = 0;
        const int maxEdge = 2600;
        if (width > maxEdge || height > maxEdge)
        {
            // Çözücü ölçeklemeyi desteklemezse tam çözüp TransformedBitmap ile küçült.
            try
            {
                var scaled = new BitmapImage();
                scaled.BeginInit();
                scaled.CacheOption = BitmapCacheOption.OnLoad;
                scaled.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                // Only one decode dimension is set, so the other follows the aspect ratio:
                // 5200×3000 decodes as 2600×1500, and 3000×5200 as 1500×2600.
                if (width >= height) scaled.DecodePixelWidth = maxEdge;
                else scaled.DecodePixelHeight = maxEdge;
                // OnLoad makes EndInit read the whole stream, so the result does not depend on the
                // stream afterwards.
                scaled.StreamSource = bytes;
                scaled.EndInit(); scaled.Freeze();
                return scaled;
            }
            catch (Exception ex) when (ex is NotSupportedException or System.IO.FileFormatException or ArgumentException or InvalidOperationException) { bytes.Position = 0; }
        }
        // Reached for pictures within the limit, or after the scaled decode threw and the position
        // was reset.
        var decoder = BitmapDecoder.Create(bytes, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];
        if (frame.PixelWidth > maxEdge || frame.PixelHeight > maxEdge)
        {
            // The longest edge sets the factor: 8000×4000 gives f = 0.325, which yields 2600×1300.
            var f = (double)maxEdge / Math.Max(frame.PixelWidth, frame.PixelHeight);
            var shrunk = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(f, f));
            // Küçültülmüş pikselleri kopyala; tam boyutlu kaynağa başvuru tutma.
            int stride = (shrunk.PixelWidth * shrunk.Format.BitsPerPixel + 7) / 8;
            // The stride rounds bits per row up to whole bytes, so formats below 8 bits per pixel
            // still get a full last byte.
            var px = new byte[stride * shrunk.PixelHeight];
            shrunk.CopyPixels(px, stride, 0);
            frame = BitmapSource.Create(shrunk.PixelWidth, shrunk.PixelHeight, shrunk.DpiX, shrunk.DpiY,
                shrunk.Format, shrunk.Palette, px, stride);
        }
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        frame.Freeze(); return frame;
    }

    /// <summary>Vektörel metafile görselini, uzun kenarı yaklaşık 1200 piksel olan bir piksel haritasına çevirir.</summary>
    private static BitmapSource Metafile(MemoryStream bytes)
    {
        using var meta = new System.Drawing.Imaging.Metafile(bytes);
        _ = meta.GetMetafileHeader();
        // A floor of 1 keeps the scale division below from dividing by zero when the header
        // reports a zero size.
        var sourceWidth = Math.Max(1, meta.Width);
        var sourceHeight = Math.Max(1, meta.Height);
        // Aims for 1200 pixels on the long edge, bounded to between ×0.25 and ×8. For example,
        // 300×150 gives ×4 (1200×600), 100×50 is capped at ×8 (800×400), and 20000 wide is raised
        // to ×0.25 (5000).
        var scale = Math.Clamp(1200.0 / Math.Max(sourceWidth, sourceHeight), .25, 8);
        var width = Math.Max(1, (int)(sourceWidth * scale));
        var height = Math.Max(1, (int)(sourceHeight * scale));
        // A premultiplied 32-bit ARGB raster has the same in-memory layout as WPF's Pbgra32, so
        // the locked bytes are handed over without per-pixel conversion.
        using var raster = new System.Drawing.Bitmap(width, height,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(raster))
        {
            // Clears to transparent so that areas the metafile leaves undrawn stay see-through.
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.DrawImage(meta, new System.Drawing.Rectangle(0, 0, width, height));
        }
        var data = raster.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, raster.PixelFormat);
        try
        {
            // The WPF bitmap is created while the bits are still locked; the finally block unlocks
            // them only after this returns or throws.
            var converted = BitmapSource.Create(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32, null, data.Scan0,
                data.Stride * height, data.Stride);
            converted.Freeze();
            return converted;
        }
        finally { raster.UnlockBits(data); }
    }
}
