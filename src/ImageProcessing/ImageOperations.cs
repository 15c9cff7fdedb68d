using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.ImageProcessing;

/// <summary>
/// Image IO/transform helpers. Everything funnels through <see cref="Normalize"/> → 32-bit BGRA
/// (96 dpi, frozen). Transparency checks and flattening stream a strip of scanlines at a time so
/// memory stays bounded.
/// </summary>
public static class ImageOperations
{
    public const string OpenFilter =
        "Resim dosyaları|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.webp;*.jxr;*.wdp" +
        "|Tüm dosyalar|*.*";

    public const string SaveFilter = "PNG|*.png|JPEG|*.jpg;*.jpeg|BMP|*.bmp|GIF|*.gif|TIFF|*.tif;*.tiff";
    /// <summary>
    /// This list holds one entry per filter group, in the same order as SaveFilter, so it can be
    /// indexed by the chosen filter.
    /// </summary>
    public static readonly string[] SaveExtensions = [".png", ".jpg", ".bmp", ".gif", ".tiff"];

    /// <summary>
    /// This must accept the same extensions that Save's switch handles, or Save will throw on paths
    /// that pass this check.
    /// </summary>
    public static bool CanSave(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".tiff";

    /// <summary>Decodes the master frame (max pixel area; handles ICO's multiple frames) as 32-bit BGRA.</summary>
    public static BitmapSource Load(string path)
    {
        using var stream = File.OpenRead(path);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // MaxBy picks the frame with the largest pixel area. The area is an int product, so the
        // comparison assumes it stays within int range.
        return Normalize(decoder.Frames.MaxBy(f => f.PixelWidth * f.PixelHeight)!);
    }

    /// <summary>Writes with the format inferred from the extension. Transparency survives only PNG/TIFF.</summary>
    public static void Save(BitmapSource image, string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        BitmapEncoder encoder = ext switch
        {
            ".png" => new PngBitmapEncoder(),
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 90 },
            ".bmp" => new BmpBitmapEncoder(),
            ".gif" => new GifBitmapEncoder(),
            ".tif" or ".tiff" => new TiffBitmapEncoder(),
            _ => throw new NotSupportedException($"'{ext}' biçiminde kaydetme desteklenmiyor."),
        };
        // JPEG/BMP have no alpha: flatten onto white rather than letting the encoder drop it.
        var toWrite = encoder is JpegBitmapEncoder or BmpBitmapEncoder ? Flatten(image, Colors.White) : image;
        // Only one frame is written, so GIF and TIFF output is always single-frame.
        encoder.Frames.Add(BitmapFrame.Create(toWrite));
        // Encode to a sibling temp, then atomically swap over the target — a mid-write cancel or
        // crash must not clobber the original with a truncated file.
        var temp = path + ".zenmetix.tmp";
        try
        {
            using (var stream = File.Create(temp)) encoder.Save(stream);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // When encoding or the move fails, this removes the partial temp file and lets the
            // exception propagate.
            if (File.Exists(temp)) File.Delete(temp); // no-op after the successful move
        }
    }

    // ---------------------------------------------------------------- transforms

    public static BitmapSource Rotate(BitmapSource src, double angle) =>
        Normalize(new TransformedBitmap(src, new RotateTransform(angle)));

    public static BitmapSource FlipHorizontal(BitmapSource src) =>
        Normalize(new TransformedBitmap(src, new ScaleTransform(-1, 1)));

    public static BitmapSource FlipVertical(BitmapSource src) =>
        Normalize(new TransformedBitmap(src, new ScaleTransform(1, -1)));

    /// <summary>
    /// Scales each axis independently to the requested size. When rounding misses the target by a
    /// pixel, a second pass nudges the offending scale factor so the result lands exactly.
    /// </summary>
    public static BitmapSource Resize(BitmapSource src, int width, int height)
    {
        // The source is converted to premultiplied BGRA first, so scaling blends colour weighted
        // by alpha and clear pixels do not bleed dark fringes.
        var basis = src.Format == PixelFormats.Pbgra32 ? src
            : new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
        var sx = (double)width / basis.PixelWidth;
        var sy = (double)height / basis.PixelHeight;
        var scaled = new TransformedBitmap(basis, new ScaleTransform(sx, sy));
        if (scaled.PixelWidth != width || scaled.PixelHeight != height)
        {
            // One corrective pass: nudge the offending axis by a sub-pixel so rounding lands true.
            if (scaled.PixelWidth != width)
                sx = (width + (scaled.PixelWidth < width ? 0.4 : -0.4)) / basis.PixelWidth;
            if (scaled.PixelHeight != height)
                sy = (height + (scaled.PixelHeight < height ? 0.4 : -0.4)) / basis.PixelHeight;
            scaled = new TransformedBitmap(basis, new ScaleTransform(sx, sy));
        }
        return Normalize(scaled);
    }

    // --------------------------------------------------------------- pixel effects

    public static BitmapSource Grayscale(BitmapSource src) => MapPixels(src, px =>
    {
        for (var i = 0; i < px.Length; i += 4)
        {
            // Weights apply to B, G, R in buffer order (0.114 B, 0.587 G, 0.299 R); alpha is left
            // untouched.
            var y = ToByte(0.114 * px[i] + 0.587 * px[i + 1] + 0.299 * px[i + 2]);
            px[i] = px[i + 1] = px[i + 2] = y;
        }
    });

    public static BitmapSource Invert(BitmapSource src) => MapPixels(src, px =>
    {
        for (var i = 0; i < px.Length; i += 4)
        {
            px[i] = (byte)(255 - px[i]);
            px[i + 1] = (byte)(255 - px[i + 1]);
            px[i + 2] = (byte)(255 - px[i + 2]);
        }
    });

    public static BitmapSource Sepia(BitmapSource src) => MapPixels(src, px =>
    {
        for (var i = 0; i < px.Length; i += 4)
        {
            // The original channels are copied first because every output channel reads all three
            // inputs.
            var b = px[i]; var g = px[i + 1]; var r = px[i + 2];
            px[i] = ToByte(0.272 * r + 0.534 * g + 0.131 * b);
            px[i + 1] = ToByte(0.349 * r + 0.686 * g + 0.168 * b);
            px[i + 2] = ToByte(0.393 * r + 0.769 * g + 0.189 * b);
        }
    });

    /// <summary>
    /// Picks the color sampled at (<paramref name="x"/>,<paramref name="y"/>) — image coordinates —
    /// and clears alpha to 0 for the colors it matches. <paramref name="contiguous"/> = flood fill
    /// from the seed; otherwise every matching pixel in the image is cleared.
    /// </summary>
    public static BitmapSource MakeTransparent(BitmapSource src, int x, int y, int tolerance, bool contiguous) =>
        MapPixels(src, px =>
        {
            var width = src.PixelWidth;
            var height = src.PixelHeight;
            // The seed must lie inside the image; the sampled colour is read from the normalized
            // BGRA copy, not from src.
            var seed = (y * width + x) * 4;
            byte tb = px[seed], tg = px[seed + 1], tr = px[seed + 2];
            // Tolerance is a percent, mapped to a per-channel distance in 0–255. Example: 10 gives
            // round(25.5), which is 26.
            var threshold = (int)Math.Round(tolerance * 255d / 100d);

            // Pixels that are already clear count as matches, so a contiguous fill can pass
            // through clear holes and a second pick keeps earlier clearing.
            bool Match(int i) => px[i + 3] == 0 || // already clear stays clear, and keeps a fill connected through it
                                 (Math.Abs(px[i] - tb) <= threshold
                                     && Math.Abs(px[i + 1] - tg) <= threshold
                                     && Math.Abs(px[i + 2] - tr) <= threshold);

            if (!contiguous)
            {
                for (var i = 0; i < px.Length; i += 4)
                    if (Match(i)) px[i + 3] = 0;
                return;
            }

            var visited = new bool[width * height];
            var stack = new Stack<int>();
            void Push(int index)
            {
                // Marking a pixel when it is pushed, not when it is popped, keeps each pixel on
                // the stack at most once, so the stack stays within width*height entries.
                if (!visited[index]) { visited[index] = true; stack.Push(index); }
            }
            Push(y * width + x);
            while (stack.Count > 0)
            {
                var index = stack.Pop();
                var at = index * 4;
                // Non-matching pixels are popped and skipped here, so a fill never spreads past
                // the edge of the region.
                if (!Match(at)) continue;
                px[at + 3] = 0;
                var px1 = index % width;
                var py1 = index / width;
                if (px1 > 0) Push(index - 1);
                if (px1 < width - 1) Push(index + 1);
                if (py1 > 0) Push(index - width);
                if (py1 < height - 1) Push(index + width);
            }
        });

    /// <summary>Multiplies alpha by <paramref name="percent"/> (0–100), making the whole image translucent.</summary>
    public static BitmapSource SetOpacity(BitmapSource src, int percent) => MapPixels(src, px =>
    {
        var factor = Math.Clamp(percent, 0, 100) / 100d;
        // Starting at 3 and stepping by 4 touches only the alpha bytes. Example: 50% turns alpha
        // 255 into 128.
        for (var i = 3; i < px.Length; i += 4)
            px[i] = ToByte(px[i] * factor);
    });

    /// <summary>Whether the image has any pixel below full opacity (enables transparency-aware ops).</summary>
    public static bool HasTransparency(BitmapSource src)
    {
        var bgra = Normalize(src);
        var found = false;
        // Block-streamed so a huge image checks without one giant byte[] — and the scan stops at the
        // first partially-clear pixel instead of reading the rest of the image.
        ForEachRowBlock(bgra, (px, _, rows) =>
        {
            // Only the first rows of the shared buffer are current, which matters on the final,
            // shorter strip.
            var end = rows * bgra.PixelWidth * 4;
            for (var i = 3; i < end; i += 4)
                if (px[i] != 255) { found = true; return false; }
            return true;
        });
        return found;
    }

    /// <summary>
    /// Only these formats keep alpha, because Save flattens JPEG and BMP onto white.
    /// </summary>
    public static bool SupportsTransparency(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".png" or ".tif" or ".tiff";

    // ------------------------------------------------------------------ plumbing

    private static BitmapSource MapPixels(BitmapSource src, Action<byte[]> mutate)
    {
        var bgra = Normalize(src);
        var stride = bgra.PixelWidth * 4;
        var px = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(px, stride, 0);
        mutate(px);
        return Create(bgra.PixelWidth, bgra.PixelHeight, px);
    }

    /// <summary>Composites a BGRA image over an opaque background, producing a 24bpp Bgr24 copy.</summary>
    private static BitmapSource Flatten(BitmapSource src, Color background)
    {
        var bgra = Normalize(src);
        var width = bgra.PixelWidth;
        var outStride = width * 3;
        var output = new byte[outStride * bgra.PixelHeight];
        ForEachRowBlock(bgra, (px, y0, rows) =>
        {
            for (var row = 0; row < rows; row++)
            {
                var s = row * width * 4;
                var d = (y0 + row) * outStride;
                for (var x = 0; x < width; x++)
                {
                    // Standard "over" compositing with straight (un-premultiplied) source values:
                    // out = source * alpha/255 + background * (1 - alpha/255)
                    int a = px[s + 3], inv = 255 - a;
                    // The +127 rounds to nearest instead of truncating. Example: value 200, alpha
                    // 128, white background gives (25600 + 32385 + 127) / 255 = 227.
                    output[d] = (byte)((px[s] * a + background.B * inv + 127) / 255);
                    output[d + 1] = (byte)((px[s + 1] * a + background.G * inv + 127) / 255);
                    output[d + 2] = (byte)((px[s + 2] * a + background.R * inv + 127) / 255);
                    s += 4;
                    d += 3;
                }
            }
            return true;
        });
        var flat = BitmapSource.Create(width, bgra.PixelHeight, 96, 96, PixelFormats.Bgr24,
            null, output, outStride);
        flat.Freeze();
        return flat;
    }

    /// <summary>
    /// Visits the image in horizontal strips of at most ~4 MiB, so a huge source is read as
    /// bounded blocks instead of one giant copy. <paramref name="visit"/> returns false to stop.
    /// </summary>
    private static void ForEachRowBlock(BitmapSource bgra, Func<byte[], int, int, bool> visit)
    {
        var width = bgra.PixelWidth;
        var height = bgra.PixelHeight;
        var stride = width * 4;
        const int BlockBudget = 4 * 1024 * 1024;
        // The strip holds as many whole rows as fit in 4 MiB, at least one and at most the image
        // height. Example: width 4000 gives a stride of 16000 bytes, so 262 rows per strip; a row
        // wider than the budget still gets a one-row strip.
        var stripRows = Math.Clamp(BlockBudget / Math.Max(1, stride), 1, Math.Max(1, height));
        var buffer = new byte[stride * stripRows];
        for (var y0 = 0; y0 < height; y0 += stripRows)
        {
            // The last strip can be shorter than the others, and the buffer keeps stale rows past
            // it, so visitors must stop at rows * stride.
            var rows = Math.Min(stripRows, height - y0);
            bgra.CopyPixels(new Int32Rect(0, y0, width, rows), buffer, stride, 0);
            if (!visit(buffer, y0, rows)) return;
        }
    }

    /// <summary>
    /// Converts to 96-dpi 32-bit BGRA and freezes the result. A source that is already frozen
    /// 96-dpi BGRA is returned as is, without a copy.
    /// </summary>
    private static BitmapSource Normalize(BitmapSource src)
    {
        // Returning the input unchanged is only valid because it is frozen, so callers can never
        // mutate the shared instance.
        if (src.Format == PixelFormats.Bgra32 && src.DpiX == 96 && src.DpiY == 96 && src.IsFrozen)
            return src;
        var basis = src.Format == PixelFormats.Bgra32 ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var stride = basis.PixelWidth * 4;
        var px = new byte[stride * basis.PixelHeight];
        basis.CopyPixels(px, stride, 0);
        return Create(basis.PixelWidth, basis.PixelHeight, px);
    }

    private static BitmapSource Create(int width, int height, byte[] px)
    {
        var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, px, width * 4);
        bmp.Freeze();
        return bmp;
    }

    private static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
