using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>
/// The effective paragraph properties of one level: the chain from TextStyleChain.Levels, innermost
/// first; the first level that states a property wins. A null entry is the fontRef slot.
/// </summary>
public sealed class ParagraphStyle
{
    private static readonly string[] BulletKinds = ["buNone", "buChar", "buAutoNum", "buBlip"];

    public ParagraphStyle(List<XElement?> levels) => Levels = levels;

    public IReadOnlyList<XElement?> Levels { get; }

    public string? Attr(string name) =>
        Levels.Select(l => l.Attr(name)).FirstOrDefault(v => v != null);

    public XElement? Child(string name) =>
        Levels.Select(l => l.Child(name)).FirstOrDefault(c => c != null);

    /// <summary>The bullet type of the first level that states one (buNone, buChar, buAutoNum, buBlip).</summary>
    public XElement? Bullet() => BulletChild(BulletKinds);

    /// <summary>
    /// The first level holding any of the alternatives names (e.g. buFont or buFontTx) decides, so
    /// an inner "follow text" choice hides an outer explicit one.
    /// </summary>
    public XElement? BulletChild(params string[] names) =>
        Levels.Select(l => l?.Elements().FirstOrDefault(e => names.Contains(e.Name.LocalName)))
            .FirstOrDefault(e => e != null);

    /// <summary>The run's own attribute, else the first level's defRPr that has it.</summary>
    public string? RunAttr(XElement? rPr, string name) =>
        rPr.Attr(name) ?? Levels.Select(l => l.Child("defRPr").Attr(name)).FirstOrDefault(v => v != null);
}
