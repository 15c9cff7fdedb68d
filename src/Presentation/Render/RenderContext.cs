/*
 * Holds the per-sheet state used while rendering: slide, layout and master parts with their XML
 * roots, the theme, and a colour resolver. For builds it from one sheet part and walks up from
 * slide to layout to master. It takes the master's theme, or the presentation theme if there is
 * none, caches ThemeInfo per theme XDocument, and merges the colour-map layers. The With methods
 * return copies that differ only in relationship owner or group fill and share everything else.
 */
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>
/// Bir sayfa parçasını çizerken kullanılan çözümleme bağlamı: düzen, slayt-ana, tema ve renk eşlemesi.
/// </summary>
public sealed class RenderContext
{
    /// <summary>
    /// Instances come only from For and Clone, which set the null!-initialized properties before
    /// returning.
    /// </summary>
    private RenderContext(PptxDocument doc, ImageCache images) { Doc = doc; Images = images; }

    public PptxDocument Doc { get; }
    public ImageCache Images { get; }
    public int SlideNumber { get; init; } = 1;
    public ThemeInfo Theme { get; private set; } = null!;
    public ColorResolver Colors { get; private set; } = null!;

    /// <summary>Şu anda geçerli ilişki sahibi (r:embed, r:id çözümü bunun üzerinden).</summary>
    public OpenXmlPart Owner { get; private set; } = null!;
    /// <summary>Grup içi geçişlerde değişmeyen, grubun üst sayfa parçası.</summary>
    public OpenXmlPart Sheet { get; private set; } = null!;
    public XElement SheetRoot { get; private set; } = null!;
    public SlideLayoutPart? Layout { get; private set; }
    public XElement? LayoutRoot { get; private set; }
    public SlideMasterPart? Master { get; private set; }
    public XElement? MasterRoot { get; private set; }
    public bool EditMode { get; init; }
    /// <summary>Grup içindeki şekillerin <c>grpFill</c> için kullandığı grup dolgusu.</summary>
    public XElement? GroupFill { get; init; }

    /// <summary>Grup dolgusuyla birlikte aktarılan grup çerçevesi.</summary>
    public Rect GroupBounds { get; init; }

    public DocumentFormat.OpenXml.Packaging.ThemePart? ThemePart { get; private set; }

    public static RenderContext For(PptxDocument doc, ImageCache images, OpenXmlPart sheet, int slideNumber = 1, bool editMode = false)
    {
        var ctx = new RenderContext(doc, images){ SlideNumber = slideNumber, EditMode = editMode };
        // Owner starts equal to Sheet. WithOwner and WithThemeOwner later change only Owner.
        ctx.Sheet = sheet; ctx.Owner = sheet; ctx.SheetRoot = doc.Xml(sheet).Root!;
        switch (sheet)
        {
            // The null-conditional chain leaves Layout or Master null when the relationship is
            // absent.
            case SlidePart s: ctx.Layout = s.SlideLayoutPart; ctx.Master = ctx.Layout?.SlideMasterPart; break;
            case SlideLayoutPart l: ctx.Layout = l; ctx.Master = l.SlideMasterPart; break;
            case SlideMasterPart m: ctx.Master = m; break;
        }
        ctx.LayoutRoot = ctx.Layout == null ? null : doc.Xml(ctx.Layout).Root;
        ctx.MasterRoot = ctx.Master == null ? null : doc.Xml(ctx.Master).Root;
        // Falls back to the presentation's own theme when there is no master or the master has no
        // theme part.
        var theme = ctx.Master?.ThemePart ?? doc.Main.ThemePart;
        ctx.ThemePart = theme;
        // A theme document object is parsed into ThemeInfo once. The entry is dropped when that
        // XDocument is collected.
        ctx.Theme = ThemeCache(doc, theme);
        ctx.Colors = new ColorResolver(ctx.Theme, ColorMap(ctx));
        return ctx;
    }

    private static ThemeInfo ThemeCache(PptxDocument doc, DocumentFormat.OpenXml.Packaging.ThemePart? part)
    {
        // Without a theme part, ThemeInfo is built from null on each call and not cached.
        if (part == null) return ThemeInfo.From(null);
        var xml = doc.Xml(part);
        return Themes.GetValue(xml, x => ThemeInfo.From(x.Root));
    }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<XDocument, ThemeInfo> Themes = new();

    /// <summary>Üç katmanlı renk eşlemesi: şablon varsayılanı ← düzen geçersizlemesi ← slayt geçersizlemesi.</summary>
    private static Dictionary<string, string> ColorMap(RenderContext ctx)
    {
        // Later layers overwrite keys set by earlier ones. If the master maps bg1 to lt1 and the
        // layout overrides bg1 to dk1, the result is dk1.
        var map = new Dictionary<string, string>();
        void readMapping(XElement? e) { foreach (var a in e?.Attributes() ?? Enumerable.Empty<XAttribute>()) map[a.Name.LocalName] = a.Value; }
        readMapping(ctx.MasterRoot?.Element(Ooxml.P + "clrMap"));
        // For a layout sheet, Layout is the sheet itself, so its own override is read here.
        readMapping(ctx.LayoutRoot?.Element(Ooxml.P + "clrMapOvr")?.Child("overrideClrMapping"));
        // Only a slide's own override is read from SheetRoot; layout and master sheets are already
        // covered above.
        if (ctx.Sheet is SlidePart)
            readMapping(ctx.SheetRoot.Element(Ooxml.P + "clrMapOvr")?.Child("overrideClrMapping"));
        return map;
    }

    /// <summary>
    /// Keeps the current group fill and bounds; only relationship resolution moves to the new part.
    /// </summary>
    public RenderContext WithOwner(OpenXmlPart owner) => Clone(owner, GroupFill, GroupBounds);
    /// <summary>İlişkileri tema parçası üzerinden çözen bir kopya döndürür.</summary>
    public RenderContext WithThemeOwner() => ThemePart == null ? this : Clone(ThemePart, GroupFill, GroupBounds);
    public RenderContext WithGroupFill(XElement? fill, Rect bounds) => Clone(Owner, fill, bounds);
    /// <summary>
    /// Copies references, so Theme and Colors are shared with the original, not rebuilt.
    /// </summary>
    private RenderContext Clone(OpenXmlPart owner, XElement? groupFill, Rect groupBounds) => new(Doc, Images)
    {
        GroupBounds = groupBounds,
        ThemePart = ThemePart,
        SlideNumber = SlideNumber,
        EditMode = EditMode,
        GroupFill = groupFill,
        Theme = Theme, Colors = Colors, Owner = owner, Sheet = Sheet, SheetRoot = SheetRoot,
        Layout = Layout, LayoutRoot = LayoutRoot, Master = Master, MasterRoot = MasterRoot,
    };

    public Color? Color(XElement? container, Color? placeholder = null) => Colors.FromContainer(container, placeholder);
}
