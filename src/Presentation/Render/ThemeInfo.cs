using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>
/// Read-only view of a theme part (a:theme): colour scheme, font scheme and format scheme.
/// The instance is cached per theme XDocument, so nothing here changes after From.
/// </summary>
public sealed class ThemeInfo
{
    /// <summary>Office's default scheme, used when there is no theme or a colour is missing.</summary>
    private static readonly Dictionary<string, string> DefaultColors = new()
    {
        ["dk1"] = "000000", ["lt1"] = "FFFFFF", ["dk2"] = "44546A", ["lt2"] = "E7E6E6",
        ["accent1"] = "4472C4", ["accent2"] = "ED7D31", ["accent3"] = "A5A5A5", ["accent4"] = "FFC000",
        ["accent5"] = "5B9BD5", ["accent6"] = "70AD47", ["hlink"] = "0563C1", ["folHlink"] = "954F72",
    };

    private ThemeInfo() { }

    /// <summary>Scheme colour name (dk1, lt1, accent1, …) → RRGGBB.</summary>
    public IReadOnlyDictionary<string, string> SchemeColors { get; private init; } = DefaultColors;
    public IReadOnlyList<XElement> FillStyles { get; private init; } = [];
    /// <summary>bgFillStyleLst children, addressed by fill references 1001 and up.</summary>
    public IReadOnlyList<XElement> BackgroundFills { get; private init; } = [];
    public IReadOnlyList<XElement> LineStyles { get; private init; } = [];
    public IReadOnlyList<XElement> EffectStyles { get; private init; } = [];
    public string MajorLatin { get; private init; } = "Calibri Light";
    public string MinorLatin { get; private init; } = "Calibri";
    private string? MajorEastAsian { get; init; }
    private string? MinorEastAsian { get; init; }
    private string? MajorComplex { get; init; }
    private string? MinorComplex { get; init; }

    public static ThemeInfo From(XElement? themeRoot)
    {
        var elements = themeRoot?.Child("themeElements");
        if (elements == null) return new ThemeInfo();
        var colors = new Dictionary<string, string>(DefaultColors);
        foreach (var c in elements.Child("clrScheme")?.Elements() ?? [])
        {
            // dk1/lt1 usually hold a system colour whose lastClr is the value seen on save.
            var value = c.Child("srgbClr")?.Attr("val") ?? c.Child("sysClr")?.Attr("lastClr");
            if (value is { Length: 6 }) colors[c.Name.LocalName] = value;
        }
        var fonts = elements.Child("fontScheme");
        string? Face(string font, string script) =>
            fonts.Child(font)?.Child(script)?.Attr("typeface") is { Length: > 0 } f ? f : null;
        var format = elements.Child("fmtScheme");
        List<XElement> List(string name) => format.Child(name)?.Elements().ToList() ?? [];
        return new ThemeInfo
        {
            SchemeColors = colors,
            FillStyles = List("fillStyleLst"),
            BackgroundFills = List("bgFillStyleLst"),
            LineStyles = List("lnStyleLst"),
            EffectStyles = List("effectStyleLst"),
            MajorLatin = Face("majorFont", "latin") ?? "Calibri Light",
            MinorLatin = Face("minorFont", "latin") ?? "Calibri",
            MajorEastAsian = Face("majorFont", "ea"),
            MinorEastAsian = Face("minorFont", "ea"),
            MajorComplex = Face("majorFont", "cs"),
            MinorComplex = Face("minorFont", "cs"),
        };
    }

    /// <summary>
    /// Theme font references (+mj-lt, +mn-lt, +mj-ea, +mn-ea, +mj-cs, +mn-cs) become the theme's
    /// faces; an empty ea/cs face falls back to the latin one. Null gives the minor latin face;
    /// other names pass through.
    /// </summary>
    public string Font(string? name) => name switch
    {
        null => MinorLatin,
        "+mj-lt" => MajorLatin,
        "+mn-lt" => MinorLatin,
        "+mj-ea" => MajorEastAsian ?? MajorLatin,
        "+mn-ea" => MinorEastAsian ?? MinorLatin,
        "+mj-cs" => MajorComplex ?? MajorLatin,
        "+mn-cs" => MinorComplex ?? MinorLatin,
        _ => name,
    };
}
