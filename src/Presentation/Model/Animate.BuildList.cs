using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

public static partial class Animations
{
    /// <summary>
    /// p:bldLst for the main sequence: a p:bldP per (shape, group) of a text shape — build="p"
    /// when the group animates paragraphs, animBg otherwise — and a p:bldGraphic for graphic
    /// frames. Pictures, connectors and groups get no entry. May come back empty.
    /// </summary>
    private static XElement BuildList(XElement slideRoot, IReadOnlyList<AnimationEffect> effects, int[] groupIds)
    {
        var list = new XElement(Ooxml.P + "bldLst");
        var seen = new HashSet<(uint, int)>();
        var tree = ShapeOps.Tree(slideRoot);
        for (var i = 0; i < effects.Count; i++)
        {
            var effect = effects[i];
            if (!seen.Add((effect.ShapeId, groupIds[i])))
            {
                continue;
            }

            // cNvPr sits in the shape's nv*Pr element, so its grandparent is the shape.
            var shape = tree.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "cNvPr" && Ooxml.AttrLong(e, "id") == effect.ShapeId)
                ?.Parent?.Parent;
            switch (shape?.Name.LocalName)
            {
                case "sp":
                    list.Add(new XElement(Ooxml.P + "bldP",
                        new XAttribute("spid", effect.ShapeId),
                        new XAttribute("grpId", groupIds[i]),
                        effect.Paragraph is { } ? new XAttribute("build", "p") : new XAttribute("animBg", 1)));
                    break;
                case "graphicFrame":
                    list.Add(new XElement(Ooxml.P + "bldGraphic",
                        new XAttribute("spid", effect.ShapeId),
                        new XAttribute("grpId", groupIds[i]),
                        new XElement(Ooxml.P + "bldAsOne")));
                    break;
            }
        }

        return list;
    }
}
