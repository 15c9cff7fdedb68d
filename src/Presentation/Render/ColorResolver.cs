/*
 * Turns a DrawingML colour element into a packed 0xAARRGGBB value. Argb picks the base colour by
 * element kind, sending scheme names through the colour map and then the theme's scheme colours.
 * It splits the value into four channels from 0 to 1, runs every child through Transform with a
 * clamp after each step, and packs the result. Lightness, saturation and hue transforms round-trip
 * through HSL; tint, shade and the per-channel transforms work in linear light through the
 * Linear/Gamma pair.
 */
using System.Globalization;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>
/// DrawingML colour resolution: srgbClr, schemeClr (through the colour map; phClr is the
/// placeholder colour), sysClr, prstClr, scrgbClr and hslClr, then the child transforms in
/// document order. The arithmetic works on ARGB values; only Resolve/FromContainer hand out
/// WPF colours.
/// </summary>
public sealed class ColorResolver
{
    /// <summary>
    /// ArgbOf takes the first child whose name is in this set, passing over children with any other
    /// name.
    /// </summary>
    private static readonly HashSet<string> Kinds = ["srgbClr", "schemeClr", "sysClr", "prstClr", "scrgbClr", "hslClr"];

    /// <summary>Used for names the master's clrMap does not list.</summary>
    private static readonly Dictionary<string, string> DefaultMap = new()
    {
        ["bg1"] = "lt1", ["tx1"] = "dk1", ["bg2"] = "lt2", ["tx2"] = "dk2",
    };

    private readonly ThemeInfo _theme;
    private readonly Dictionary<string, string> _map;

    public ColorResolver(ThemeInfo theme, Dictionary<string, string> clrMap)
    {
        _theme = theme;
        _map = clrMap;
    }

    /// <summary>
    /// A WPF placeholder is packed to ARGB for schemeClr phClr; a null result means the element
    /// named no known colour.
    /// </summary>
    public Color? Resolve(XElement colorElement, Color? placeholder = null) =>
        ToColor(Argb(colorElement, placeholder is { } p ? FromColor(p) : null));

    /// <summary>The first colour child of the container (solidFill, fgClr, gs, buClr, …); null if it has none.</summary>
    public Color? FromContainer(XElement? container, Color? placeholder = null) =>
        ToColor(ArgbOf(container, placeholder is { } p ? FromColor(p) : null));

    internal uint? ArgbOf(XElement? container, uint? placeholder = null) =>
        container?.Elements().FirstOrDefault(e => Kinds.Contains(e.Name.LocalName)) is { } c ? Argb(c, placeholder) : null;

    private static Color? ToColor(uint? argb) => argb is { } v
        ? Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v) : null;

    private static uint FromColor(Color c) => (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    /// <summary>0xAARRGGBB of a colour element, or null when it names nothing known.</summary>
    internal uint? Argb(XElement colorElement, uint? placeholder = null)
    {
        uint? baseColor = colorElement.Name.LocalName switch
        {
            "srgbClr" => Hex(colorElement.Attr("val")),
            "schemeClr" => Scheme(colorElement.Attr("val"), placeholder),
            "sysClr" => Hex(colorElement.Attr("lastClr")) ?? (colorElement.Attr("val") is "window" or "btnHighlight" or "highlightText" ? 0xFFFFFFFFu : 0xFF000000u),
            "prstClr" => Preset(colorElement.Attr("val")),
            "scrgbClr" => FromLinear(Pct(colorElement, "r"), Pct(colorElement, "g"), Pct(colorElement, "b")),
            "hslClr" => FromHsl(Angle(colorElement.Attr("hue")), Pct(colorElement, "sat"), Pct(colorElement, "lum"), 1),
            _ => null,
        };
        // An unknown kind or an unresolvable value returns null here, before any transform runs.
        if (baseColor is not { } argb) return null;
        // 0xFF3366CC becomes a = 1, r = 0.2, g = 0.4, b = 0.8.
        double a = (argb >> 24) / 255.0, r = (argb >> 16 & 0xFF) / 255.0, g = (argb >> 8 & 0xFF) / 255.0, b = (argb & 0xFF) / 255.0;
        // Children are applied in document order, so lumMod then lumOff differs from the reverse;
        // names that Transform does not know only re-clamp.
        foreach (var t in colorElement.Elements())
            Transform(t, ref a, ref r, ref g, ref b);
        return Pack(a, r, g, b);
    }

    private uint? Scheme(string? name, uint? placeholder)
    {
        if (name == null) return null;
        // If phClr has no placeholder, it resolves to opaque black.
        if (name == "phClr") return placeholder ?? 0xFF000000;
        // Mapping is a single step: the master's map wins, DefaultMap covers bg1, tx1, bg2 and tx2
        // when it lacks them, and names found in neither pass unchanged to the theme.
        if (_map.TryGetValue(name, out var mapped) || DefaultMap.TryGetValue(name, out mapped)) name = mapped;
        return _theme.SchemeColors.TryGetValue(name, out var hex) ? Hex(hex) : null;
    }

    private static uint? Hex(string? hex) =>
        hex is { Length: 6 } && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? 0xFF000000 | v : null;

    /// <summary>ST_PresetColorVal names are the CSS names with dk/lt/med for dark/light/medium.</summary>
    private static uint? Preset(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // dkBlue becomes darkBlue, ltGray becomes lightGray and medSeaGreen becomes
        // mediumSeaGreen; names already starting with medium are kept.
        var css = name.StartsWith("dk") ? "dark" + name[2..]
            : name.StartsWith("lt") ? "light" + name[2..]
            : name.StartsWith("med") && !name.StartsWith("medium") ? "medium" + name[3..] : name;
        var known = System.Drawing.Color.FromName(css);
        return known.IsKnownColor ? (uint)known.ToArgb() : null;
    }

    /// <summary>ST_Percentage: thousandths of a percent ("50000"), or "50%" in the strict form.</summary>
    private static double Pct(XElement e, string attr = "val")
    {
        var s = e.Attr(attr);
        if (s == null) return 0;
        if (s.EndsWith('%'))
            return double.TryParse(s[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p / 100 : 0;
        // "75000" gives 0.75 and "50%" gives 0.5; a missing or unparseable value gives 0.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v / 100000 : 0;
    }

    /// <summary>ST_Angle: 60000ths of a degree, as degrees.</summary>
    private static double Angle(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v / 60000 : 0;

    private static void Transform(XElement t, ref double a, ref double r, ref double g, ref double b)
    {
        string name = t.Name.LocalName;
        switch (name)
        {
            case "alpha": a = Pct(t); break;
            case "alphaMod": a *= Pct(t); break;
            case "alphaOff": a += Pct(t); break;
            case "lumMod" or "lumOff" or "sat" or "satMod" or "satOff" or "hue" or "hueMod" or "hueOff" or "comp":
            {
                // Each HSL transform converts, changes one component and converts back, so a
                // lumMod of 75000 on lightness 0.8 leaves 0.6.
                var (h, s, l) = ToHsl(r, g, b);
                switch (name)
                {
                    case "lumMod": l *= Pct(t); break;
                    case "lumOff": l += Pct(t); break;
                    case "sat": s = Pct(t); break;
                    case "satMod": s *= Pct(t); break;
                    case "satOff": s += Pct(t); break;
                    case "hue": h = Angle(t.Attr("val")); break;
                    case "hueMod": h *= Pct(t); break;
                    case "hueOff": h += Angle(t.Attr("val")); break;
                    case "comp": h += 180; break;
                }
                (r, g, b) = Rgb(h, Math.Clamp(s, 0, 1), Math.Clamp(l, 0, 1));
                break;
            }
            case "inv": r = 1 - r; g = 1 - g; b = 1 - b; break;
            // Weights the gamma-encoded channels 0.3, 0.59 and 0.11 and sets all three to the
            // result.
            case "gray": r = g = b = 0.3 * r + 0.59 * g + 0.11 * b; break;
            // tint mixes with white and shade with black, both in linear RGB.
            case "tint":
            {
                double f = Pct(t);
                // With f = 1 the channel is unchanged and with f = 0 it turns white; with f = 0.5
                // a linear 0.2 becomes 1 - 0.8 × 0.5 = 0.6 before re-encoding.
                r = Gamma(1 - (1 - Linear(r)) * f); g = Gamma(1 - (1 - Linear(g)) * f); b = Gamma(1 - (1 - Linear(b)) * f);
                break;
            }
            case "shade":
            {
                double f = Pct(t);
                // f scales the linear value toward zero, so f = 0 gives black and f = 1 keeps the
                // channel.
                r = Gamma(Linear(r) * f); g = Gamma(Linear(g) * f); b = Gamma(Linear(b) * f);
                break;
            }
            case "gamma": r = Gamma(r); g = Gamma(g); b = Gamma(b); break;
            case "invGamma": r = Linear(r); g = Linear(g); b = Linear(b); break;
            // The direct channel values are treated as linear and re-encoded: red 50000 gives
            // about 0.735 after Gamma.
            case "red": r = Gamma(Pct(t)); break;
            case "redMod": r = Gamma(Linear(r) * Pct(t)); break;
            case "redOff": r = Gamma(Linear(r) + Pct(t)); break;
            case "green": g = Gamma(Pct(t)); break;
            case "greenMod": g = Gamma(Linear(g) * Pct(t)); break;
            case "greenOff": g = Gamma(Linear(g) + Pct(t)); break;
            case "blue": b = Gamma(Pct(t)); break;
            case "blueMod": b = Gamma(Linear(b) * Pct(t)); break;
            case "blueOff": b = Gamma(Linear(b) + Pct(t)); break;
        }
        // Clamping after each transform keeps an out-of-range result from carrying into the next
        // one.
        a = Math.Clamp(a, 0, 1); r = Math.Clamp(r, 0, 1); g = Math.Clamp(g, 0, 1); b = Math.Clamp(b, 0, 1);
    }

    private static uint Pack(double a, double r, double g, double b)
    {
        // Rounds to the nearest byte: 0.5 × 255 = 127.5 becomes 128.
        static uint B(double v) => (uint)Math.Round(Math.Clamp(v, 0, 1) * 255);
        return B(a) << 24 | B(r) << 16 | B(g) << 8 | B(b);
    }

    /// <summary>
    /// This is the sRGB transfer pair: Linear decodes a gamma-encoded channel, and Gamma clamps and
    /// then encodes a linear one.
    /// </summary>
    private static double Linear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    private static double Gamma(double c)
    {
        c = Math.Clamp(c, 0, 1);
        return c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;
    }

    private static uint FromLinear(double r, double g, double b) => Pack(1, Gamma(r), Gamma(g), Gamma(b));

    private static uint FromHsl(double h, double s, double l, double a)
    {
        var (r, g, b) = Rgb(h, Math.Clamp(s, 0, 1), Math.Clamp(l, 0, 1));
        return Pack(a, r, g, b);
    }

    private static (double H, double S, double L) ToHsl(double r, double g, double b)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double l = (max + min) / 2, d = max - min;
        if (d == 0) return (0, 0, l);
        double s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        // The hue sector is chosen by the largest channel, in units of 60 degrees. For (1, 0, 0)
        // this gives l = 0.5, s = 1 and h = 0, and the +6 keeps hues with g < b positive.
        double h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        return (h * 60, s, l);
    }

    private static (double R, double G, double B) Rgb(double h, double s, double l)
    {
        // Wraps any hue, negative or above 360, into a fraction of a turn: -90 becomes 0.75.
        h = ((h % 360) + 360) % 360 / 360;
        if (s == 0) return (l, l, l);
        // q and p are the upper and lower channel levels for this lightness and saturation; each
        // channel then reads the hue shifted by a third of a turn.
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
        static double Channel(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            return t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
        }
        return (Channel(p, q, h + 1.0 / 3), Channel(p, q, h), Channel(p, q, h - 1.0 / 3));
    }
}
