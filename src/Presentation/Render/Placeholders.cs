/*
 * Finds a shape's placeholder element and builds its inheritance chain from slide to layout to
 * master. Chain always puts the shape first. It then adds the layout placeholder matched by index
 * and then by type, and the master placeholder matched by the type family from MasterType. Layout
 * and master roots come from the RenderContext. Type, TextStyle and Prompt map placeholder types
 * to defaults, style names and hint text.
 */
using System.Xml.Linq;
namespace Zenmetix.App.Modules.Presentation.Render;

using static Zenmetix.App.Modules.Presentation.Model.Ooxml;

public static class Placeholders
{
    /// <summary>
    /// Looks in the first child whose name starts with "nv", then its nvPr, then ph. Any missing
    /// step gives null.
    /// </summary>
    public static XElement? Ph(XElement shape) =>
        shape.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("nv", StringComparison.Ordinal))
            ?.Child("nvPr")?.Child("ph");
    /// <summary>
    /// A placeholder without a type attribute is treated as "obj".
    /// </summary>
    public static string Type(XElement ph) => ph.Attr("type") ?? "obj";

    /// <summary>Slayt tipini şablondaki ilgili slayt-ana yer tutucu tipine eşler (OOXML kural haritası).</summary>
    public static string MasterType(string type) => type switch
    {
        "title" or "ctrTitle" => "title",
        "dt" or "ftr" or "sldNum" or "hdr" => type,
        _ => "body",
    };

    /// <summary>Yer tutucu türü için slayt-ana metin stilinin adı.</summary>
    public static string TextStyle(string type) => type switch
    {
        "title" or "ctrTitle" => "titleStyle",
        "body" or "subTitle" or "obj" => "bodyStyle",
        _ => "otherStyle",
    };

    /// <summary>Şeklin devralma zinciri: şeklin kendisi, düzendeki karşılığı (yalnız slaytlarda)
    /// ve slayt-anadaki karşılığı.</summary>
    public static List<XElement> Chain(XElement shape, RenderContext ctx)
    {
        // A shape without ph returns a chain holding only itself.
        var chain = new List<XElement> { shape };
        var ph = Ph(shape);
        if (ph == null) return chain;
        XElement? layoutMatch = null;
        // Layout lookup happens only when rendering a slide. On a layout sheet the shape itself is
        // the layout-level element.
        if (ctx.Sheet is DocumentFormat.OpenXml.Packaging.SlidePart && ctx.LayoutRoot != null)
        {
            layoutMatch = Find(ctx.LayoutRoot, ph, byIndex: true);
            if (layoutMatch != null) chain.Add(layoutMatch);
        }
        // A master sheet has no higher level to inherit from, so the lookup is skipped there.
        if (ctx.Sheet is not DocumentFormat.OpenXml.Packaging.SlideMasterPart && ctx.MasterRoot != null)
        {
            // When a layout match exists, its ph is used for the master lookup, so the master is
            // reached through the layout's type rather than the slide's.
            var probe = layoutMatch != null ? Ph(layoutMatch) : null;
            var inherited = Find(ctx.MasterRoot, probe ?? ph, byIndex: false);
            if (inherited != null) chain.Add(inherited);
        }
        return chain;
    }

    private static XElement? Find(XElement sheet, XElement ph, bool byIndex)
    {
        // Candidates are the items in the sheet's shape tree that carry a ph.
        var all = Drawables(sheet.Element(P + "cSld")?.Element(P + "spTree"))
            .Where(s => Ph(s) != null).ToList();
        string type = Type(ph);
        string? idx = ph.Attr("idx");
        // Index "0" is not matched by index at this step, so it falls through to the type match
        // below.
        if (byIndex && idx != null && idx != "0")
        {
            var byIdx = all.FirstOrDefault(c => Ph(c)!.Attr("idx") == idx);
            if (byIdx != null) return byIdx;
        }
        // Layout fallbacks, in order: the same type, then any title-family placeholder for title
        // or ctrTitle, then the raw idx, which covers idx "0".
        if (byIndex)
        {
            var exact = all.FirstOrDefault(c => Type(Ph(c)!) == type);
            if (exact != null) return exact;
            if (type is "title" or "ctrTitle") return all.FirstOrDefault(c => Type(Ph(c)!) is "title" or "ctrTitle");
            if (idx != null) { var byIdxOnly = all.FirstOrDefault(c => Ph(c)!.Attr("idx") == idx); if (byIdxOnly != null) return byIdxOnly; }
            return null;
        }
        // Master matching compares type families. subTitle and obj both become body, and ctrTitle
        // becomes title, so they find the master's body or title placeholder.
        string wanted = MasterType(type);
        return all.FirstOrDefault(c => MasterType(Type(Ph(c)!)) == wanted);
    }

    /// <summary>Boş yer tutucu için düzenleme ipucu metni; alt bilgi türlerinde boştur.</summary>
    public static string Prompt(string type) => type switch
    {
        "title" or "ctrTitle" => "Başlık eklemek için tıklayın",
        "subTitle" => "Alt başlık eklemek için tıklayın",
        "pic" => "Resim eklemek için tıklayın",
        "tbl" => "Tablo eklemek için tıklayın",
        "chart" => "Grafik eklemek için tıklayın",
        "ftr" or "hdr" or "dt" or "sldNum" => "",
        _ => "Metin eklemek için tıklayın",
    };
}
