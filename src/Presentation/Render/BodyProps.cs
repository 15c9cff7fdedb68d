/*
 * Turns DrawingML bodyPr attributes from an ordered list of candidate elements into pixel insets,
 * anchoring, wrapping and autofit scaling for a text body. Each attribute comes from the first
 * list entry that carries it, and any attribute that no entry sets keeps its field default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>bodyPr attributes for a text body: insets, anchor, column wrap.</summary>
public sealed class BodyProps
{
    /// <summary>
    /// The defaults are the DrawingML insets of 91440 EMU left and right and 45720 EMU top and
    /// bottom, passed through Ooxml.Px.
    /// </summary>
    public double Left = Ooxml.Px(91440), Top = Ooxml.Px(45720), Right = Ooxml.Px(91440), Bottom = Ooxml.Px(45720);
    public string Anchor = "t";
    public bool Wrap = true;
    public bool AnchorCenter;
    public double FontScale = 1;
    public string Vertical;
    public double LineReduction;
    public bool ShrinkOnOverflow;

    public static BodyProps From(IReadOnlyList<XElement> bodyPrs)
    {
        var b = new BodyProps();
        string A(string name) => bodyPrs.Select(p => Ooxml.Attr(p, name)).FirstOrDefault(v => v != null);
        // long.Parse throws on an inset value that is not an integer.
        if (A("lIns") is { } li) b.Left = Ooxml.Px(long.Parse(li, System.Globalization.CultureInfo.InvariantCulture));
        if (A("tIns") is { } ti) b.Top = Ooxml.Px(long.Parse(ti, System.Globalization.CultureInfo.InvariantCulture));
        if (A("rIns") is { } ri) b.Right = Ooxml.Px(long.Parse(ri, System.Globalization.CultureInfo.InvariantCulture));
        if (A("bIns") is { } bi) b.Bottom = Ooxml.Px(long.Parse(bi, System.Globalization.CultureInfo.InvariantCulture));
        b.Anchor = A("anchor") ?? "t";
        b.AnchorCenter = A("anchorCtr") is "1" or "true";
        b.Wrap = A("wrap") != "none";
        b.Vertical = A("vert");
        // The first bodyPr in list order that has one of the three autofit children decides;
        // spAutoFit and noAutofit leave the scaling defaults unchanged.
        var fit = bodyPrs.Select(p => p?.Elements().FirstOrDefault(e => e.Name.LocalName is "normAutofit" or "spAutoFit" or "noAutofit")).FirstOrDefault(e => e != null);
        if (fit?.Name.LocalName == "normAutofit")
        {
            // "Shrink text on overflow" renders the stored reduction
            // (fontScale + lnSpcReduction attrs); otherwise the stored font sizes stand
            b.ShrinkOnOverflow = true;
            // Both attributes are in thousandths of a percent, so fontScale 62500 gives 0.625 and
            // lnSpcReduction 20000 gives 0.2.
            b.FontScale = (Ooxml.AttrDouble(fit, "fontScale") ?? 100000) / 100000;
            b.LineReduction = (Ooxml.AttrDouble(fit, "lnSpcReduction") ?? 0) / 100000;
        }
        return b;
    }
}
