using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// Helpers for reading OOXML DrawingML directly via LINQ to XML. The strict PowerPoint schema
/// makes the namespace-qualified names verbose, so everything goes through
/// <see cref="Child(System.Xml.Linq.XElement, string)"/> and <see cref="Path(System.Xml.Linq.XElement, string[])"/>,
/// which match on local name only. That keeps the renderer readable and resilient to the few places
/// where producers bend the rules.
/// </summary>
public static class Ooxml
{
    public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    public static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    public static readonly XNamespace P14 = "http://schemas.microsoft.com/office/powerpoint/2010/main";
    public static readonly XNamespace A14 = "http://schemas.microsoft.com/office/drawing/2010/main";
    public static readonly XNamespace Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";
    public static readonly XNamespace Dsp = "http://schemas.microsoft.com/office/drawing/2008/diagram";
    public static readonly XNamespace Dgm = "http://schemas.openxmlformats.org/drawingml/2006/diagram";
    public static readonly XNamespace C = "http://schemas.openxmlformats.org/drawingml/2006/chart";

    public const string TableUri = "http://schemas.openxmlformats.org/drawingml/2006/table";
    public const string ChartUri = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    public const string DiagramUri = "http://schemas.openxmlformats.org/drawingml/2006/diagram";

    /// <summary>
    /// Example: a 10-inch slide width of 9144000 EMU gives 960 px.
    /// </summary>
    public const double EmuPerPixel = 9525.0; // 914400 EMU per inch / 96 dpi

    public static double Px(long emu) => emu / EmuPerPixel;
    /// <summary>
    /// Rounds to the nearest EMU, so Emu(Px(x)) returns x for the values a slide holds.
    /// </summary>
    public static long Emu(double px) => (long)System.Math.Round(px * EmuPerPixel);

    public static XElement? Child(this XElement? e, string localName)
    {
        if (e == null) return null;
        // Returns the first match in document order; later siblings with the same local name are
        // ignored.
        foreach (var c in e.Elements()) if (c.Name.LocalName == localName) return c;
        return null;
    }

    public static IEnumerable<XElement> Children(this XElement? e, string localName)
        => e == null ? System.Array.Empty<XElement>() : e.Elements().Where(c => c.Name.LocalName == localName);

    public static XElement? Path(this XElement? e, params string[] localNames)
    {
        // A null at any step stays null for the rest of the path, so a missing link yields null
        // rather than throwing.
        foreach (var n in localNames) e = e.Child(n);
        return e;
    }

    public static string? Attr(this XElement? e, string name) => e?.Attribute(name)?.Value;

    /// <summary>
    /// Null both when the attribute is missing and when it does not parse, for example "12.5" or a
    /// value beyond the long range.
    /// </summary>
    public static long? AttrLong(this XElement? e, string name)
        => long.TryParse(e.Attr(name), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    public static int? AttrInt(this XElement? e, string name)
        => int.TryParse(e.Attr(name), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    public static double? AttrDouble(this XElement? e, string name)
        => double.TryParse(e.Attr(name), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Only these six spellings count; any other value, including "True", gives null.
    /// </summary>
    public static bool? AttrBool(this XElement? e, string name) => e.Attr(name) switch
    {
        "1" or "true" or "on" => true,
        "0" or "false" or "off" => false,
        _ => null,
    };

    /// <summary>
    /// mc:AlternateContent offers Choice branches and a Fallback. Pick the first Choice whose
    /// required prefixes all belong to a subset we understand; otherwise the fallback.
    /// </summary>
    public static XElement? Resolve(XElement alternate)
    {
        foreach (var ch in alternate.Elements(Mc + "Choice"))
        {
            // An absent Requires attribute gives [""], which fails the prefix test, so such a
            // Choice is skipped; a double space also yields an empty entry and rejects the branch.
            var requires = (ch.Attr("Requires") ?? "").Split(' ');
            // Prefixes are compared as written, not resolved to namespaces, so a Choice that
            // declares a known namespace under another prefix is not taken.
            bool understood = requires.All(prefix => prefix == "p14" || prefix == "a14"
                || prefix == "p15" || prefix == "a16" || prefix == "p159" || prefix == "v");
            if (understood) return ch;
        }
        // Null when neither an understood Choice nor a Fallback exists; the caller then gets
        // nothing for that element.
        return alternate.Element(Mc + "Fallback");
    }

    /// <summary>
    /// Yields the shape elements of a drawing tree, descending into mc:AlternateContent. Group
    /// shapes are yielded as they are; the caller descends into them itself.
    /// </summary>
    public static IEnumerable<XElement> Drawables(XElement? tree)
    {
        if (tree == null) yield break;
        foreach (var el in tree.Elements())
        {
            if (el.Name == Mc + "AlternateContent")
            {
                // Every child of the chosen branch is yielded without the shape-name filter
                // applied to ordinary children, and nested AlternateContent inside it is not
                // resolved again.
                var resolved = Resolve(el);
                if (resolved != null)
                    foreach (var d in resolved.Elements())
                        yield return d;
            }
            else if (el.Name.LocalName is "sp" or "pic" or "grpSp" or "graphicFrame"
                     || el.Name.LocalName is "cxnSp" or "contentPart")
            {
                yield return el;
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as "." whatever the user's locale.
    /// </summary>
    public static string F(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>A slide in the deck: its id, its relationship id and the OpenXml part.</summary>
public sealed class SlideRef
{
    public SlideRef(uint id, string relationshipId, DocumentFormat.OpenXml.Packaging.SlidePart part)
    {
        Id = id;
        RelationshipId = relationshipId;
        Part = part;
    }

    public uint Id { get; }
    public string RelationshipId { get; }
    public DocumentFormat.OpenXml.Packaging.SlidePart Part { get; }
}
