/*
 * Applies DrawingML picture recolor effects to a bitmap. It converts the bitmap to a 32-bit BGRA
 * byte array, runs each supported child of the blip in document order over those bytes, and builds
 * a new frozen bitmap. Has and Key let the image cache skip work when there is nothing to apply
 * and tell different effect sets apart. Colours come from the ColorResolver, with the placeholder
 * colour passed through.
 */
using System.Xml.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Zenmetix.App.Modules.Presentation.Model.Ooxml;

namespace Zenmetix.App.Modules.Presentation.Render;

public static class ImageEffects
{
    /// <summary>
    /// Children with other names are ignored by Has and Key, and fall through Apply's switch
    /// untouched.
    /// </summary>
    private static readonly string[] Supported = { "clrChange", "lum", "grayscl", "duotone", "biLevel" };

    public static bool Has(XElement blip) => blip.Elements().Any(e => Supported.Contains(e.Name.LocalName));
    /// <summary>
    /// Joins the unformatted XML of the supported children in order, so any change of attribute,
    /// child colour or order gives a different key.
    /// </summary>
    public static string Key(XElement blip) => string.Concat(blip.Elements().Where(e => Supported.Contains(e.Name.LocalName)).Select(e => e.ToString(SaveOptions.DisableFormatting)));

    public static BitmapSource Apply(BitmapSource source, XElement blip, ColorResolver colors, Color? placeholder)
    {
        // In Bgra32, each pixel occupies indices i, i+1, i+2 and i+3 as blue, green, red and
        // alpha. Every loop below steps by 4.
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);
        // Effects run in element order, and each one sees the output of the previous one.
        foreach (var effect in blip.Elements())
            switch (effect.Name.LocalName)
            {
                case "clrChange":
                    var from = colors.FromContainer(effect.Child("clrFrom"), placeholder);
                    var to = colors.FromContainer(effect.Child("clrTo"), placeholder);
                    // If either colour cannot be resolved, the effect is skipped.
                    if (from is not { } f || to is not { } t) break;
                    // Matches colour channels within ±10 and ignores alpha. For example, a "from"
                    // colour of R200 G100 B50 also catches R205 G95 B60.
                    for (int i = 0; i < pixels.Length; i += 4)
                        if (Math.Abs(pixels[i] - f.B) <= 10 && Math.Abs(pixels[i + 1] - f.G) <= 10 && Math.Abs(pixels[i + 2] - f.R) <= 10)
                        {
                            pixels[i] = t.B; pixels[i + 1] = t.G; pixels[i + 2] = t.R;
                            // Scales the existing alpha by the target alpha, so a pixel at 255
                            // becomes 128 when the target alpha is 128.
                            pixels[i + 3] = (byte)(pixels[i + 3] * t.A / 255);
                        }
                    break;
                case "lum":
                    // Values are in thousandths of a percent, so 100000 means 1.0. A missing
                    // attribute means no change.
                    double brightness = (effect.AttrDouble("bright") ?? 0) / 100000d;
                    double contrast = (effect.AttrDouble("contrast") ?? 0) / 100000d;
                    // Builds one 256-entry lookup table shared by all three colour channels; alpha
                    // is left as it is.
                    var toned = new byte[256];
                    for (int v = 0; v < 256; v++)
                    {
                        double c = v / 255d;
                        // Positive contrast stretches around mid-grey by dividing by 1 − contrast,
                        // with a floor that avoids division by zero at 100%. Negative contrast
                        // compresses toward grey. At contrast 0.2, value 204 (0.8) becomes 0.3 /
                        // 0.8 + 0.5 = 0.875, which is 223.
                        c = contrast >= 0 ? (c - .5) / Math.Max(.0001, 1 - contrast) + .5
                                          : (c - .5) * (1 + contrast) + .5;
                        // Positive brightness blends toward white and negative brightness scales
                        // toward black. A value of 0.5 with brightness 0.2 becomes 0.6, which is
                        // 153.
                        c = brightness >= 0 ? c + (1 - c) * brightness : c * (1 + brightness);
                        toned[v] = (byte)Math.Round(Math.Clamp(c, 0, 1) * 255);
                    }
                    for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = toned[pixels[i]]; pixels[i + 1] = toned[pixels[i + 1]]; pixels[i + 2] = toned[pixels[i + 2]]; }
                    break;
                case "grayscl":
                    for (int i = 0; i < pixels.Length; i += 4)
                    {
                        // Uses BT.709 weights applied in BGRA order, so 0.0722 goes to blue and
                        // 0.2126 to red.
                        byte y = Luma(pixels, i);
                        pixels[i] = pixels[i + 1] = pixels[i + 2] = y;
                    }
                    break;
                case "biLevel":
                    // The default of 50000 gives a threshold of 127.5. Luma at or above the
                    // threshold turns white; anything below turns black.
                    double threshold = (effect.AttrDouble("thresh") ?? 50000) / 100000d * 255;
                    for (int i = 0; i < pixels.Length; i += 4)
                    {
                        byte y = Luma(pixels, i) >= threshold ? (byte)255 : (byte)0;
                        pixels[i] = pixels[i + 1] = pixels[i + 2] = y;
                    }
                    break;
                case "duotone":
                    // Colour children that cannot be resolved are dropped. Only the first two
                    // survivors are used; with fewer than two, the effect does nothing.
                    var palette = effect.Elements().Select(e => colors.Resolve(e, placeholder)).Where(c => c != null).Select(c => c!.Value).ToList();
                    if (palette.Count >= 2)
                    {
                        var dark = palette[0]; var light = palette[1];
                        for (int i = 0; i < pixels.Length; i += 4)
                        {
                            // Luma 0 maps to the dark colour, 255 to the light one, and 127 to
                            // about the midpoint (ratio ≈ 0.498).
                            double ratio = Luma(pixels, i) / 255d;
                            pixels[i] = (byte)(dark.B + (light.B - dark.B) * ratio);
                            pixels[i + 1] = (byte)(dark.G + (light.G - dark.G) * ratio);
                            pixels[i + 2] = (byte)(dark.R + (light.R - dark.R) * ratio);
                            // Kaynak alfası korunur: şeffaf desen alanları dikdörtgen olarak basılmaz.
                        }
                    }
                    break;
            }
        // Keeps the source DPI so that the result lays out at the same size as the original.
        var result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze(); return result;
    }

    /// <summary>
    /// The clamp keeps rounding at the top of the range from exceeding the byte range.
    /// </summary>
    private static byte Luma(byte[] px, int i) => (byte)Math.Clamp(0.0722 * px[i] + 0.7152 * px[i + 1] + 0.2126 * px[i + 2], 0, 255);
}
