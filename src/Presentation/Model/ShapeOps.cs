/*
 * Builds and edits PresentationML shape XML with LINQ to XML. It creates text boxes, preset
 * shapes, connectors, pictures, tables and groups, moves and resizes them, and changes fill,
 * outline, run and paragraph formatting. Most methods edit only the XElement they are given, while
 * AddImage, Picture, Table and EnsureTableStyle also add or write package parts. New shapes take
 * their cNvPr id from NextId, which scans the slide root, so each returned element must be
 * inserted into the tree before the next shape is created, or ids repeat. Xfrm is the shared
 * lookup that SetBounds, Flip, Group, Ungroup, SetFill and SetLine use to find or create a shape's
 * transform.
 */
using System.IO;
using System.Windows;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// On-slide geometry, pictures, groups, tables, styling and text
/// paragraphs for slides (and, through the shared shape schema, layouts and masters).
/// </summary>
public static class ShapeOps
{
    // The conventional "Medium Style 2 - Accent 1" table style every office suite ships.
    public const string DefaultTableStyle = "{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}";

    #region Geometry

    /// <summary>a:xfrm — in a:spPr for shapes, p:xfrm for graphic frames/groups.</summary>
    public static XElement? Xfrm(XElement shape, bool create = false)
    {
        // Graphic frames keep their transform as p:xfrm directly under the frame, not inside a
        // properties element.
        if (shape.Name.LocalName == "graphicFrame")
        {
            var f = shape.Element(Ooxml.P + "xfrm");
            if (f is null && create)
            {
                f = new XElement(Ooxml.P + "xfrm");
                // The schema puts p:xfrm right after the nvGraphicFramePr block. First throws if
                // the frame has no nv* child.
                shape.Elements().First(e => e.Name.LocalName.StartsWith("nv")).AddAfterSelf(f);
            }
            return f;
        }
        // Shapes, pictures and connectors hold spPr, and groups hold grpSpPr.
        var pr = Ooxml.Child(shape, "spPr") ?? Ooxml.Child(shape, "grpSpPr");
        if (pr is null)
        {
            if (!create) return null;
            // A missing properties element is always created as p:spPr, even on a group, and
            // placed right after the nv block.
            pr = new XElement(Ooxml.P + "spPr");
            shape.Elements().First(e => e.Name.LocalName.StartsWith("nv")).AddAfterSelf(pr);
        }
        var x = pr.Element(Ooxml.A + "xfrm");
        if (x is null && create)
        {
            x = new XElement(Ooxml.A + "xfrm");
            // a:xfrm is the first child of spPr in the schema, so a new one goes to the front.
            pr.AddFirst(x);
        }
        return x;
    }

    /// <summary>
    /// Only off/ext are written, along with rot when rotation is given. A null rotation leaves any
    /// existing rot alone, and flip flags are never touched.
    /// </summary>
    public static void SetBounds(XElement shape, Rect bounds, double? rotation = null)
    {
        var xfrm = Xfrm(shape, true)!;
        // off must precede ext, so a new off goes first and a new ext directly after off.
        var off = xfrm.Element(Ooxml.A + "off") ?? AddFirst(xfrm, new XElement(Ooxml.A + "off"));
        var ext = xfrm.Element(Ooxml.A + "ext") ?? AddAfter(off, new XElement(Ooxml.A + "ext"));
        off.SetAttributeValue("x", Ooxml.Emu(bounds.X));
        off.SetAttributeValue("y", Ooxml.Emu(bounds.Y));
        // Negative sizes are clamped to zero, since ext extents cannot be negative.
        ext.SetAttributeValue("cx", Math.Max(0, Ooxml.Emu(bounds.Width)));
        ext.SetAttributeValue("cy", Math.Max(0, Ooxml.Emu(bounds.Height)));
        // For a group without a child frame, chOff/chExt are set equal to the new frame so the
        // children map one-to-one. An existing child frame is kept, so resizing a group rescales
        // its children through the ratio of ext to chExt.
        if (shape.Name.LocalName == "grpSp" && xfrm.Element(Ooxml.A + "chOff") is null)
        {
            ext.AddAfterSelf(
                new XElement(Ooxml.A + "chOff", new XAttribute("x", Ooxml.Emu(bounds.X)), new XAttribute("y", Ooxml.Emu(bounds.Y))),
                new XElement(Ooxml.A + "chExt", new XAttribute("cx", Ooxml.Emu(bounds.Width)), new XAttribute("cy", Ooxml.Emu(bounds.Height))));
        }
        if (rotation is { } r)
        {
            // The angle is normalised into 0..360 and stored in 60000ths of a degree. For example,
            // -90 gives (-90 % 360 + 360) % 360 = 270, stored as 16200000. A result within 0.01 of
            // zero removes the attribute.
            r = (r % 360 + 360) % 360;
            xfrm.SetAttributeValue("rot", Math.Abs(r) < 0.01 ? null : (object)(long)Math.Round(r * 60000));
        }
    }

    /// <summary>
    /// These insert the child and return it, so they can sit inside the ?? expressions in
    /// SetBounds.
    /// </summary>
    static XElement AddFirst(XElement parent, XElement child) { parent.AddFirst(child); return child; }
    static XElement AddAfter(XElement sibling, XElement child) { sibling.AddAfterSelf(child); return child; }

    /// <summary>
    /// Toggles the flag: a flag already true is removed, and an absent or false one becomes "1".
    /// </summary>
    public static void Flip(XElement shape, bool horizontal)
    {
        var xfrm = Xfrm(shape, true)!;
        var name = horizontal ? "flipH" : "flipV";
        xfrm.SetAttributeValue(name, Ooxml.AttrBool(xfrm, name) == true ? null : (object)"1");
    }

    /// <summary>
    /// The ! operators only silence nullable warnings; they check nothing at run time.
    /// </summary>
    public static XElement Tree(XElement slideRoot) =>
        slideRoot.Element(Ooxml.P + "cSld")!.Element(Ooxml.P + "spTree")!;

    /// <summary>Next free cNvPr id (1 is the group's own id).</summary>
    public static int NextId(XElement slideRoot) =>
        slideRoot.Descendants().Where(e => e.Name.LocalName == "cNvPr")
            .Select(e => Ooxml.AttrInt(e, "id") ?? 0).DefaultIfEmpty(1).Max() + 1;

    /// <summary>The p:cNvPr of a shape (non-visual id/name live in the nv* block).</summary>
    public static XElement NonVisual(XElement shape) =>
        shape.Elements().First(e => e.Name.LocalName.StartsWith("nv")).Elements().First();

    /// <summary>
    /// Extension method. When AttrInt yields null, the id reads as 0.
    /// </summary>
    public static int Id(this XElement shape) => Ooxml.AttrInt(NonVisual(shape), "id") ?? 0;
    /// <summary>
    /// A shape without a name attribute gives an empty string, not null.
    /// </summary>
    public static string Name(XElement shape) => Ooxml.Attr(NonVisual(shape), "name") ?? "";

    /// <summary>Renumber a subtree's ids starting at <paramref name="next"/> (group paste).</summary>
    public static void Renumber(XElement shape, ref int next)
    {
        // Ids are assigned in document order, starting with the subtree's own cNvPr, because the
        // nv block comes first. On return, next is one past the last id used, so the caller can
        // keep numbering further pasted shapes.
        foreach (var cNvPr in shape.DescendantsAndSelf().Where(e => e.Name.LocalName == "cNvPr"))
            cNvPr.SetAttributeValue("id", next++);
    }

    #endregion

    #region Creation

    /// <summary>
    /// Builds the nv* block every new shape starts with: cNvPr with id and name, the kind-specific
    /// cNv*Pr, and an empty p:nvPr. Any kind other than sp, pic or grpSp is treated as a graphic
    /// frame. LINQ to XML ignores null content, so the null! arguments simply leave out an
    /// attribute or lock element. Pictures get an aspect-ratio lock unless locks is given.
    /// </summary>
    static XElement Nv(string kind, int id, string name, XElement? locks = null, bool textBox = false)
    {
        var c = kind switch
        {
            "sp" => new XElement(Ooxml.P + "cNvSpPr", textBox ? new XAttribute("txBox", 1) : null!, locks!),
            "pic" => new XElement(Ooxml.P + "cNvPicPr", locks ?? new XElement(Ooxml.A + "picLocks", new XAttribute("noChangeAspect", 1))),
            "grpSp" => new XElement(Ooxml.P + "cNvGrpSpPr"),
            _ => new XElement(Ooxml.P + "cNvGraphicFramePr", locks!),
        };
        // The wrapper name is chosen from the same kind as the inner element, so the two always
        // match.
        return new XElement(Ooxml.P + (kind == "sp" ? "nvSpPr" : kind == "pic" ? "nvPicPr" : kind == "grpSp" ? "nvGrpSpPr" : "nvGraphicFramePr"),
            new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)),
            c, new XElement(Ooxml.P + "nvPr"));
    }

    /// <summary>
    /// Creates a fresh a:xfrm with off and ext only: no rot, no flip, no child frame, and no
    /// clamping of sizes.
    /// </summary>
    static XElement XfrmOf(Rect r) => new(Ooxml.A + "xfrm",
        new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(r.X)), new XAttribute("y", Ooxml.Emu(r.Y))),
        new XElement(Ooxml.A + "ext", new XAttribute("cx", Ooxml.Emu(r.Width)), new XAttribute("cy", Ooxml.Emu(r.Height))));

    /// <summary>
    /// The number in the name is id - 1; for example, next free id 5 gives a name ending in 4.
    /// spAutoFit lets the box height follow its text, and wrap square wraps lines at the box width.
    /// noFill keeps the box transparent.
    /// </summary>
    public static XElement TextBox(XElement slideRoot, Rect bounds, string text = "")
    {
        var id = NextId(slideRoot);
        return new XElement(Ooxml.P + "sp",
            Nv("sp", id, $"Metin Kutusu {id - 1}", textBox: true),
            new XElement(Ooxml.P + "spPr", XfrmOf(bounds), new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", "rect"), new XElement(Ooxml.A + "avLst")), new XElement(Ooxml.A + "noFill")),
            new XElement(Ooxml.P + "txBody",
                new XElement(Ooxml.A + "bodyPr", new XAttribute("wrap", "square"), new XAttribute("rtlCol", 0), new XElement(Ooxml.A + "spAutoFit")),
                new XElement(Ooxml.A + "lstStyle"),
                Paragraph(text)));
    }

    /// <summary>
    /// An empty string gives a paragraph holding only endParaRPr. Any other text becomes exactly
    /// one run carrying the same language.
    /// </summary>
    public static XElement Paragraph(string text) => new(Ooxml.A + "p",
        text.Length == 0 ? null! : new XElement(Ooxml.A + "r",
            new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR"), new XAttribute("dirty", 0)),
            new XElement(Ooxml.A + "t", text)),
        new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR"), new XAttribute("dirty", 0)));

    /// <summary>
    /// Lines and the three connector presets become p:cxnSp elements without a text body. Their
    /// style references line style 1 in accent1 and fill style 0. straightConnector1 also gets an
    /// explicit 1.5 pt (19050 EMU) line with a triangle tail end, which makes it an arrow.
    /// </summary>
    public static XElement PresetShape(XElement slideRoot, string preset, Rect bounds, string displayName)
    {
        var id = NextId(slideRoot);
        if (preset is "line" or "straightConnector1" or "bentConnector3" or "curvedConnector3")
        {
            return new XElement(Ooxml.P + "cxnSp",
                new XElement(Ooxml.P + "nvCxnSpPr",
                    new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"{displayName} {id - 1}")),
                    new XElement(Ooxml.P + "cNvCxnSpPr"),
                    new XElement(Ooxml.P + "nvPr")),
                new XElement(Ooxml.P + "spPr", XfrmOf(bounds),
                    new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", preset == "line" ? "line" : preset), new XElement(Ooxml.A + "avLst")),
                    preset == "straightConnector1" ? new XElement(Ooxml.A + "ln",
                        new XAttribute("w", 19050),
                        new XElement(Ooxml.A + "tailEnd", new XAttribute("type", "triangle"))) : null!),
                new XElement(Ooxml.P + "style",
                    new XElement(Ooxml.A + "lnRef", new XAttribute("idx", 1), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "accent1"))),
                    new XElement(Ooxml.A + "fillRef", new XAttribute("idx", 0), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "accent1"))),
                    new XElement(Ooxml.A + "effectRef", new XAttribute("idx", 0), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "accent1"))),
                    new XElement(Ooxml.A + "fontRef", new XAttribute("idx", "minor"), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "tx1")))));
        }
        // Any other preset becomes a p:sp. The preset string is written unchecked. The style uses
        // fill style 1 in accent1, a line in accent1 shaded to 50% at style 2, and lt1 as font
        // colour. The text body is a single empty centred paragraph, anchored at the centre.
        return new XElement(Ooxml.P + "sp",
            Nv("sp", id, $"{displayName} {id - 1}"),
            new XElement(Ooxml.P + "spPr", XfrmOf(bounds), new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", preset), new XElement(Ooxml.A + "avLst"))),
            new XElement(Ooxml.P + "style",
                new XElement(Ooxml.A + "lnRef", new XAttribute("idx", 2), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "accent1"), new XElement(Ooxml.A + "shade", new XAttribute("val", 50000)))),
                new XElement(Ooxml.A + "fillRef", new XAttribute("idx", 1), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "accent1"))),
                new XElement(Ooxml.A + "effectRef", new XAttribute("idx", 0), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "accent1"))),
                new XElement(Ooxml.A + "fontRef", new XAttribute("idx", "minor"), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "lt1")))),
            new XElement(Ooxml.P + "txBody",
                new XElement(Ooxml.A + "bodyPr", new XAttribute("rtlCol", 0), new XAttribute("anchor", "ctr")),
                new XElement(Ooxml.A + "lstStyle"),
                new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "pPr", new XAttribute("algn", "ctr")), new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR")))));
    }

    /// <summary>
    /// The image is only ever shrunk, never enlarged, and is centred in area. For example, native
    /// 800x600 into a 400x400 area gives scale min(1, 0.5, 0.667) = 0.5, size 400x300, and a y
    /// offset of (400 - 300) / 2 = 50.
    /// </summary>
    public static XElement Picture(SlidePart slide, XElement slideRoot, string path, Rect area)
    {
        var (image, rId) = AddImage(slide, path);
        var native = ImagePixelSize(image);
        // Max(1, ...) keeps a zero-size native image from dividing by zero.
        var scale = Math.Min(1, Math.Min(area.Width / Math.Max(1, native.Width), area.Height / Math.Max(1, native.Height)));
        // Each side stays at 8 or more after scaling, which can change the aspect ratio of a very
        // thin image.
        var w = Math.Max(8, native.Width * scale);
        var h = Math.Max(8, native.Height * scale);
        var bounds = new Rect(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        var id = NextId(slideRoot);
        return new XElement(Ooxml.P + "pic",
            Nv("pic", id, $"Resim {id - 1}"),
            new XElement(Ooxml.P + "blipFill",
                new XElement(Ooxml.A + "blip", new XAttribute(Ooxml.R + "embed", rId)),
                new XElement(Ooxml.A + "stretch", new XElement(Ooxml.A + "fillRect"))),
            new XElement(Ooxml.P + "spPr", XfrmOf(bounds), new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", "rect"), new XElement(Ooxml.A + "avLst"))));
    }

    /// <summary>Adds an image part to a slide/layout/master and returns its relationship id.</summary>
    public static (ImagePart Part, string RelationshipId) AddImage(OpenXmlPartContainer owner, string path)
    {
        // The type is picked from the extension alone. Any extension not listed, .jpg and .jpeg
        // included, is stored as JPEG.
        var type = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => ImagePartType.Png,
            ".gif" => ImagePartType.Gif,
            ".bmp" => ImagePartType.Bmp,
            ".tif" or ".tiff" => ImagePartType.Tiff,
            ".emf" => ImagePartType.Emf,
            ".wmf" => ImagePartType.Wmf,
            ".svg" => ImagePartType.Svg,
            _ => ImagePartType.Jpeg
        };
        // AddImagePart is defined separately on each concrete part type, hence the switch. Any
        // other container throws NotSupportedException before the file is opened.
        var part = owner switch
        {
            SlidePart s => s.AddImagePart(type),
            SlideLayoutPart l => l.AddImagePart(type),
            SlideMasterPart m => m.AddImagePart(type),
            _ => throw new NotSupportedException()
        };
        // The file is copied into the part and closed before the relationship id is read back from
        // the owner.
        using (var fs = File.OpenRead(path)) part.FeedData(fs);
        return (part, owner.GetIdOfPart(part));
    }

    /// <summary>Image's native pixel size (layout math is in 1/96"), with a sane fallback.</summary>
    public static Size ImagePixelSize(ImagePart part)
    {
        // Converts pixels to 1/96-inch units using the image's own DPI. For example, a 300x300 px
        // image at 192 dpi gives 150x150. DelayCreation lets the frame report its size without
        // decoding the pixels up front.
        try
        {
            using var stream = part.GetStream();
            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None);
            // A DPI reported below 1 is treated as 1.
            return new Size(frame.PixelWidth * 96 / Math.Max(1, frame.DpiX), frame.PixelHeight * 96 / Math.Max(1, frame.DpiY));
        }
        catch (Exception ex) when (ex is NotSupportedException or System.IO.FileFormatException or IOException or ArgumentException)
        {
            // Only the four listed exception types fall back to 400x300; anything else propagates
            // to the caller.
            return new Size(400, 300);
        }
    }

    #endregion

    #region Tables

    /// <summary>
    /// The style is embedded into the deck before the table references it by id. Columns share
    /// bounds.Width equally and every row gets the fixed height 370840 EMU. So the frame height is
    /// rows times that value and ignores bounds.Height. firstRow and bandRow switch on the style's
    /// header and banded-row formatting.
    /// </summary>
    public static XElement Table(PptxDocument doc, XElement slideRoot, int rows, int columns, Rect bounds)
    {
        EnsureTableStyle(doc, DefaultTableStyle);
        var id = NextId(slideRoot);
        // Rounding happens per column, so colW * columns can differ slightly from bounds.Width.
        var colW = Ooxml.Emu(bounds.Width / columns);
        var rowH = 370840L;
        var tbl = new XElement(Ooxml.A + "tbl",
            new XElement(Ooxml.A + "tblPr", new XAttribute("firstRow", 1), new XAttribute("bandRow", 1),
                new XElement(Ooxml.A + "tableStyleId", DefaultTableStyle)),
            new XElement(Ooxml.A + "tblGrid", Enumerable.Range(0, columns).Select(_ => new XElement(Ooxml.A + "gridCol", new XAttribute("w", colW)))),
            Enumerable.Range(0, rows).Select(a => new XElement(Ooxml.A + "tr", new XAttribute("h", rowH),
                Enumerable.Range(0, columns).Select(_ => Cell()))));
        // The frame's ext is derived from the grid, not from bounds, so it matches the table
        // exactly. noGrp stops the frame from being grouped in an editor.
        return new XElement(Ooxml.P + "graphicFrame",
            Nv("graphicFrame", id, $"Tablo {id - 1}", new XElement(Ooxml.A + "graphicFrameLocks", new XAttribute("noGrp", 1))),
            new XElement(Ooxml.P + "xfrm",
                new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(bounds.X)), new XAttribute("y", Ooxml.Emu(bounds.Y))),
                new XElement(Ooxml.A + "ext", new XAttribute("cx", colW * columns), new XAttribute("cy", rowH * rows))),
            new XElement(Ooxml.A + "graphic", new XElement(Ooxml.A + "graphicData",
                new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/table"), tbl)));
    }

    /// <summary>
    /// tcPr must follow txBody in a:tc. SetFill later puts table cell fills into this tcPr.
    /// </summary>
    public static XElement Cell(string text = "") => new(Ooxml.A + "tc",
        new XElement(Ooxml.A + "txBody", new XElement(Ooxml.A + "bodyPr"), new XElement(Ooxml.A + "lstStyle"), Paragraph(text)),
        new XElement(Ooxml.A + "tcPr"));

    /// <summary>
    /// Embeds the default table style into the deck's TableStylesPart (creating the part and
    /// p:tblStyleLst when a deck has none — otherwise tblStyleId points at nothing and every
    /// viewer falls back to flat black).
    /// </summary>
    public static void EnsureTableStyle(PptxDocument doc, string styleId)
    {
        // doc.Main.TableStylesPart is reused when present, so styles already in the deck stay
        // untouched.
        var part = doc.Main.TableStylesPart ?? doc.Main.AddNewPart<TableStylesPart>();
        var xml = doc.Xml(part);
        // A newly added part has no root yet, so a tblStyleLst with the default style as def is
        // created first.
        if (xml.Root is null)
        {
            xml.Add(new XElement(Ooxml.A + "tblStyleLst",
                new XAttribute(XNamespace.Xmlns + "a", Ooxml.A),
                new XAttribute("def", DefaultTableStyle)));
        }
        // An already embedded style is never added twice. Other style ids return unchanged, since
        // only the default style's definition is built here.
        if (xml.Root!.Elements(Ooxml.A + "tblStyle").Any(e => Ooxml.Attr(e, "styleId") == styleId)) return;
        if (styleId != DefaultTableStyle) return;

        // Border draws a solid lt1 line of width w EMU: 12700 is 1 pt and 38100 is 3 pt.
        XElement Border(string side, long w) => new(Ooxml.A + side, new XElement(Ooxml.A + "ln",
            new XAttribute("w", w), new XAttribute("cmpd", "sng"),
            new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "lt1")))));
        XElement Fill(XElement color) => new(Ooxml.A + "fill", new XElement(Ooxml.A + "solidFill", color));
        // Text sets an optional bold flag, the minor theme font, and the given scheme colour as
        // text colour.
        XElement Text(bool bold, string color) => new(Ooxml.A + "tcTxStyle",
            bold ? new XAttribute("b", "on") : null!,
            new XElement(Ooxml.A + "fontRef", new XAttribute("idx", "minor"), new XElement(Ooxml.A + "prstClr", new XAttribute("val", "black"))),
            new XElement(Ooxml.A + "schemeClr", new XAttribute("val", color)));

        // The whole table gets dk1 text, 1 pt lt1 borders on every side and inner line, and a 20%
        // accent1 tint fill. Odd row and column bands use a 40% tint. The first and last rows and
        // columns are solid accent1 with bold lt1 text, with 3 pt lines under the header row and
        // above the last row.
        xml.Root.Add(new XElement(Ooxml.A + "tblStyle",
            new XAttribute("styleId", DefaultTableStyle), new XAttribute("styleName", "Medium Style 2 - Accent 1"),
            new XElement(Ooxml.A + "wholeTbl",
                Text(false, "dk1"),
                new XElement(Ooxml.A + "tcStyle",
                    new XElement(Ooxml.A + "tcBdr", Border("left", 12700), Border("right", 12700), Border("top", 12700), Border("bottom", 12700),
                        Border("insideH", 12700), Border("insideV", 12700)),
                    Fill(Accent1Color(20000)))),
            new XElement(Ooxml.A + "band1H", new XElement(Ooxml.A + "tcStyle", new XElement(Ooxml.A + "tcBdr"), Fill(Accent1Color(40000)))),
            new XElement(Ooxml.A + "band2H", new XElement(Ooxml.A + "tcStyle", new XElement(Ooxml.A + "tcBdr"))),
            new XElement(Ooxml.A + "band1V", new XElement(Ooxml.A + "tcStyle", new XElement(Ooxml.A + "tcBdr"), Fill(Accent1Color(40000)))),
            new XElement(Ooxml.A + "band2V", new XElement(Ooxml.A + "tcStyle", new XElement(Ooxml.A + "tcBdr"))),
            new XElement(Ooxml.A + "lastCol", Text(true, "lt1"), new XElement(Ooxml.A + "tcStyle", new XElement(Ooxml.A + "tcBdr"), Fill(Accent1Color()))),
            new XElement(Ooxml.A + "firstCol", Text(true, "lt1"), new XElement(Ooxml.A + "tcStyle", new XElement(Ooxml.A + "tcBdr"), Fill(Accent1Color()))),
            new XElement(Ooxml.A + "lastRow", Text(true, "lt1"), new XElement(Ooxml.A + "tcStyle", new XElement(Ooxml.A + "tcBdr", Border("top", 38100)), Fill(Accent1Color()))),
            new XElement(Ooxml.A + "firstRow", Text(true, "lt1"), new XElement(Ooxml.A + "tcStyle", new XElement(Ooxml.A + "tcBdr", Border("bottom", 38100)), Fill(Accent1Color())))));
        // This is reached only when the style element was just added; the early returns skip it.
        doc.Touch(part);
    }

    #endregion

    #region Groups

    /// <summary>
    /// mc:AlternateContent counts as one drawable, so wrapped content is reordered and ungrouped
    /// together with its siblings. nv and grpSpPr children never match.
    /// </summary>
    public static bool IsDrawable(XElement e) =>
        e.Name.LocalName is "sp" or "pic" or "grpSp" or "graphicFrame" or "cxnSp" or "contentPart"
        || e.Name == Ooxml.Mc + "AlternateContent";

    /// <summary>
    /// Ungrouping: children move out of the group into its transform (anchored at off/ext,
    /// child space mapped through chOff/chExt), the group frame disappears.
    /// </summary>
    public static List<XElement> Ungroup(XElement group)
    {
        // Missing transform values read as 0. Each child offset maps as off + (child - chOff) *
        // ext / chExt. For example, with group off 100, ext 200, chOff 0 and chExt 100, a child at
        // x 50 with width 20 ends at 100 + 50 * 2 = 200 with width 40.
        var grpSpPr = Ooxml.Child(group, "grpSpPr");
        var gxfrm = grpSpPr is null ? null : Ooxml.Child(grpSpPr, "xfrm");
        var ox = Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(gxfrm, "off"), "x") ?? 0);
        var oy = Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(gxfrm, "off"), "y") ?? 0);
        var gw = Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(gxfrm, "ext"), "cx") ?? 0);
        var gh = Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(gxfrm, "ext"), "cy") ?? 0);
        var cx = Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(gxfrm, "chOff"), "x") ?? 0);
        var cy = Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(gxfrm, "chOff"), "y") ?? 0);
        var cw = Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(gxfrm, "chExt"), "cx") ?? 0);
        var ch = Ooxml.Px(Ooxml.AttrLong(Ooxml.Child(gxfrm, "chExt"), "cy") ?? 0);
        // A zero child extent means a scale of 1 instead of dividing by zero.
        var sx = cw > 0 ? gw / cw : 1;
        var sy = ch > 0 ? gh / ch : 1;
        // rot is stored in 60000ths of a degree, so this yields degrees.
        var rot = (Ooxml.AttrDouble(gxfrm, "rot") ?? 0) / 60000;

        // The list is taken before any removal, so the loop is not disturbed by children leaving
        // the group.
        var children = group.Elements().Where(IsDrawable).ToList();
        foreach (var child in children)
        {
            // A child without off and ext keeps its XML as it is, but it still leaves the group.
            var xfrm = Xfrm(child, false);
            var off = xfrm is null ? null : Ooxml.Child(xfrm, "off");
            var ext = off is null ? null : Ooxml.Child(xfrm!, "ext");
            if (ext is not null)
            {
                var b = new Rect(
                    ox + (Ooxml.Px(Ooxml.AttrLong(off, "x") ?? 0) - cx) * sx,
                    oy + (Ooxml.Px(Ooxml.AttrLong(off, "y") ?? 0) - cy) * sy,
                    Ooxml.Px(Ooxml.AttrLong(ext, "cx") ?? 0) * sx,
                    Ooxml.Px(Ooxml.AttrLong(ext, "cy") ?? 0) * sy);
                if (rot != 0)
                {
                    // Whole group turned: carry each child's centre around the group centre.
                    var center = new Point(ox + gw / 2, oy + gh / 2);
                    var childCenter = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
                    var m = new System.Windows.Media.Matrix();
                    // RotateAt with a positive angle turns clockwise in y-down coordinates, the
                    // same sense as rot. Only the centre moves; the box keeps its size.
                    m.RotateAt(rot, center.X, center.Y);
                    var moved = m.Transform(childCenter);
                    b = new Rect(moved.X - b.Width / 2, moved.Y - b.Height / 2, b.Width, b.Height);
                }
                // The child's rotation plus the group's becomes the new rot, which SetBounds
                // normalises; for example, 300 + 90 = 390 becomes 30.
                SetBounds(child, b, (Ooxml.AttrDouble(xfrm, "rot") ?? 0) / 60000 + rot);
            }
            // Each child is detached first so it can be re-added without being copied.
            child.Remove();
        }
        // The children take the group's place in their original order, so their z-order relative
        // to other shapes is kept.
        group.AddBeforeSelf(children);
        group.Remove();
        return children;
    }


    /// <summary>
    /// Grouping: a new p:grpSp takes the shapes' place (at the first one's position) and holds
    /// them in their tree order. The frame is the union of their bounds and chOff/chExt equal
    /// the frame, so the children keep their coordinates. A shape without its own xfrm gets its
    /// drawn (raw) bounds written.
    /// </summary>
    public static XElement Group(XElement slideRoot, IReadOnlyList<XElement> shapes, IReadOnlyList<Rect> rawBounds)
    {
        // The union starts from Rect.Empty. A shape whose bounds come from neither its xfrm nor
        // rawBounds is left out of the frame, but it is still moved into the group.
        var frame = Rect.Empty;
        for (var i = 0; i < shapes.Count; i++)
        {
            var xfrm = Xfrm(shapes[i]);
            var off = Ooxml.Child(xfrm, "off");
            var ext = Ooxml.Child(xfrm, "ext");
            Rect b;
            if (off is not null && ext is not null)
                b = new Rect(Ooxml.Px(Ooxml.AttrLong(off, "x") ?? 0), Ooxml.Px(Ooxml.AttrLong(off, "y") ?? 0),
                    Ooxml.Px(Ooxml.AttrLong(ext, "cx") ?? 0), Ooxml.Px(Ooxml.AttrLong(ext, "cy") ?? 0));
            else
            {
                // rawBounds is matched to shapes by index and may be shorter than shapes.
                b = i < rawBounds.Count ? rawBounds[i] : Rect.Empty;
                if (b.IsEmpty) continue;
                // Only the xfrm's child nodes are replaced, so its rot and flip attributes
                // survive.
                var own = Xfrm(shapes[i], true)!;
                own.RemoveNodes();
                own.Add(XfrmOf(b).Elements());
            }
            frame.Union(b);
        }
        // Rect.Empty has infinite coordinates, so an all-empty input becomes a zero frame at the
        // origin.
        if (frame.IsEmpty) frame = new Rect(0, 0, 0, 0);

        // Document order, not selection order, keeps the shapes' z-order inside the group. An
        // empty list throws at ordered[0].
        var ordered = shapes.OrderBy(s => s, XNode.DocumentOrderComparer).ToList();
        var id = NextId(slideRoot);
        var gxfrm = XfrmOf(frame);
        gxfrm.Add(new XElement(Ooxml.A + "chOff", new XAttribute("x", Ooxml.Emu(frame.X)), new XAttribute("y", Ooxml.Emu(frame.Y))),
            new XElement(Ooxml.A + "chExt", new XAttribute("cx", Ooxml.Emu(frame.Width)), new XAttribute("cy", Ooxml.Emu(frame.Height))));
        var group = new XElement(Ooxml.P + "grpSp",
            Nv("grpSp", id, $"Grup {id - 1}"),
            new XElement(Ooxml.P + "grpSpPr", gxfrm));
        // The group is inserted before any shape moves, so ordered[0] still has its parent here.
        ordered[0].AddBeforeSelf(group);
        foreach (var shape in ordered)
        {
            shape.Remove();
            group.Add(shape);
        }
        return group;
    }

    /// <summary>
    /// Z-order within each shape's parent tree: +1/-1 one step forward/backward past the next
    /// drawable sibling; int.MaxValue/int.MinValue to the front/back. Selected shapes keep their
    /// order among themselves.
    /// </summary>
    public static void Reorder(IReadOnlyList<XElement> shapes, int delta)
    {
        // Shapes without a parent are dropped. Positions are counted among drawable siblings only,
        // so nv and grpSpPr elements never move.
        if (delta == 0) return;
        var selected = shapes.Where(s => s.Parent is not null).ToHashSet();
        var ordered = selected.OrderBy(s => s, XNode.DocumentOrderComparer).ToList();
        bool forward = delta > 0;
        // MaxValue and MinValue mean a full move to the front or back; any other positive or
        // negative value means one step.
        bool all = delta is int.MaxValue or int.MinValue;
        // Front moves go in document order and back moves in reverse, so each moved shape lands
        // beside the previous one in the same relative order.
        if (forward != all) ordered.Reverse();
        foreach (var shape in ordered)
        {
            // Siblings are recomputed for each shape, because earlier moves change the positions.
            var siblings = shape.Parent!.Elements().Where(IsDrawable).ToList();
            var index = siblings.IndexOf(shape);
            if (all)
            {
                var edge = forward ? siblings[^1] : siblings[0];
                // A shape already at the edge stays where it is.
                if (edge == shape) continue;
                shape.Remove();
                if (forward) edge.AddAfterSelf(shape); else edge.AddBeforeSelf(shape);
                continue;
            }
            var target = forward ? index + 1 : index - 1;
            // A shape never steps past a selected neighbour, which keeps the selection's internal
            // order. At either end of the tree, nothing happens.
            if (target < 0 || target >= siblings.Count || selected.Contains(siblings[target])) continue;
            shape.Remove();
            if (forward) siblings[target].AddAfterSelf(shape); else siblings[target].AddBeforeSelf(shape);
        }
    }
    #endregion

    #region Line support

    /// <summary>
    /// Sets a shape's fill. <paramref name="colorElement"/> is an a:srgbClr/schemeClr/etc;
    /// null → noFill. The order of child elements must follow a:spPr's schema sequence:
    /// fill goes after a:prstGeom/a:custGeom and before a:ln.
    /// </summary>
    public static void SetFill(XElement shape, XElement? colorElement)
    {
        if (shape.Name.LocalName == "graphicFrame")
        {
            // A graphic frame has no spPr; a table takes the fill in each cell's tcPr instead.
            foreach (var tcPr in shape.Descendants(Ooxml.A + "tcPr").ToList())
            {
                // Every existing fill kind is removed first, so a cell holds exactly one fill.
                foreach (var old in tcPr.Elements().Where(e => e.Name.LocalName is "noFill" or "solidFill" or "gradFill"
                                                                 or "blipFill" or "pattFill" or "grpFill").ToList())
                    old.Remove();
                var cellFill = colorElement is null ? new XElement(Ooxml.A + "noFill") : new XElement(Ooxml.A + "solidFill", colorElement);
                // In tcPr the fill follows the border lines and cell3D.
                var last = tcPr.Elements().LastOrDefault(e => e.Name.LocalName.StartsWith("ln") || e.Name.LocalName == "cell3D");
                // With no line or cell3D children, the fill goes first in tcPr.
                if (last is not null) last.AddAfterSelf(cellFill); else tcPr.AddFirst(cellFill);
            }
            return;
        }
        // Without spPr, Xfrm with create finds or makes the properties element (grpSpPr for
        // groups), and its parent is used. This also adds an empty a:xfrm when none exists.
        var pr = Ooxml.Child(shape, "spPr") ?? Xfrm(shape, true)!.Parent!;
        foreach (var old in pr.Elements().Where(e => e.Name.LocalName is "noFill" or "solidFill" or "gradFill"
                                                      or "blipFill" or "pattFill" or "grpFill").ToList())
            old.Remove();
        var fill = colorElement is null ? new XElement(Ooxml.A + "noFill") : new XElement(Ooxml.A + "solidFill", colorElement);
        // The fill goes right after the last transform or geometry child; if there are none, it
        // goes first.
        var anchor = pr.Elements().LastOrDefault(e => e.Name.LocalName is "xfrm" or "prstGeom" or "custGeom");
        if (anchor is not null) anchor.AddAfterSelf(fill); else pr.AddFirst(fill);
    }

    /// <summary>
    /// Only the given parts change. widthPt sets w in points times 12700 EMU, so 2.25 pt gives
    /// 28575. dash replaces prstDash, and colorElement replaces the line fill. A call with no
    /// arguments sets noFill, which hides the outline.
    /// </summary>
    public static void SetLine(XElement shape, XElement? colorElement = null, double? widthPt = null, string? dash = null)
    {
        // A graphic frame has no spPr to hold a line, and a:ln is not allowed directly in it.
        if (shape.Name.LocalName == "graphicFrame") return;
        var pr = Ooxml.Child(shape, "spPr") ?? Xfrm(shape, true)!.Parent!;
        var ln = pr.Element(Ooxml.A + "ln");
        if (ln is null)
        {
            ln = new XElement(Ooxml.A + "ln");
            // a:ln follows the geometry and any shape fill in spPr, so it goes after the last of
            // those. With none present, it is appended.
            var anchor = pr.Elements().LastOrDefault(e => e.Name.LocalName is "xfrm" or "prstGeom" or "custGeom"
                                                          or "pattFill" or "gradFill" or "blipFill"
                                                          or "noFill" or "solidFill" or "grpFill");
            if (anchor is not null) anchor.AddAfterSelf(ln); else pr.Add(ln);
        }
        if (widthPt is { } w) ln.SetAttributeValue("w", (long)Math.Round(w * 12700));
        // The line fill is replaced when a colour is given, or when the call sets nothing else (a
        // null colour then means no line).
        if (colorElement is not null || (widthPt is null && dash is null))
        {
            foreach (var old in ln.Elements().Where(e => e.Name.LocalName is "noFill" or "solidFill" or "gradFill" or "pattFill").ToList())
                old.Remove();
            // The fill is the first child of a:ln in the schema.
            ln.AddFirst(colorElement is null ? new XElement(Ooxml.A + "noFill") : new XElement(Ooxml.A + "solidFill", colorElement));
        }
        if (dash is not null)
        {
            ln.Element(Ooxml.A + "prstDash")?.Remove();
            var prstDash = new XElement(Ooxml.A + "prstDash", new XAttribute("val", dash));
            var anchor = ln.Elements().LastOrDefault(e => e.Name.LocalName is "noFill" or "solidFill" or "gradFill" or "pattFill");
            // prstDash follows the line fill; with no fill, it goes first.
            if (anchor is not null) anchor.AddAfterSelf(prstDash); else ln.AddFirst(prstDash);
        }
    }

    /// <summary>
    /// Alpha is dropped. For example, R=255, G=128, B=0 gives FF8000.
    /// </summary>
    public static XElement Rgb(System.Windows.Media.Color c) => new(Ooxml.A + "srgbClr",
        new XAttribute("val", $"{c.R:X2}{c.G:X2}{c.B:X2}"));

    /// <summary>
    /// lumMod and lumOff are in thousandths of a percent, so 75000 means 75%. A null argument
    /// leaves that element out.
    /// </summary>
    public static XElement Scheme(string name, int? lumMod = null, int? lumOff = null) => new(Ooxml.A + "schemeClr",
        new XAttribute("val", name),
        lumMod is null ? null! : new XElement(Ooxml.A + "lumMod", new XAttribute("val", lumMod)),
        lumOff is null ? null! : new XElement(Ooxml.A + "lumOff", new XAttribute("val", lumOff)));

    #endregion

    #region Text formatting

    /// <summary>a:txBody under a shape — its own, the table cells' ones, or the ones inside a group.</summary>
    public static IEnumerable<XElement> TextBodies(this XElement shape) =>
        shape.Name.LocalName == "graphicFrame"
            ? shape.Descendants(Ooxml.A + "tc").Select(tc => tc.Element(Ooxml.A + "txBody")).OfType<XElement>()
            : shape.Name.LocalName == "grpSp"
                ? shape.Descendants().Where(e => e.Name.LocalName == "txBody")
                : shape.Elements().Where(e => e.Name.LocalName == "txBody");

    /// <summary>Run properties for every run in the shape (selection granularity is the shape).</summary>
    public static void SetRunAttribute(XElement shape, string name, string? value)
    {
        // Missing rPr elements are created, so every run and end mark gets the attribute. A null
        // value removes it instead.
        foreach (var rPr in RunProperties(shape, true))
            rPr.SetAttributeValue(name, value);
    }

    /// <summary>
    /// make is called once per rPr, so each receives its own element.
    /// </summary>
    public static void SetRunChild(XElement shape, Func<XElement?> make, params string[] replaces)
    {
        foreach (var rPr in RunProperties(shape, true))
            SetChild(rPr, make()!, replaces);
    }

    /// <summary>
    /// Schema sequence of a:rPr children, used by SetChild to rank insert positions.
    /// </summary>
    static readonly string[] s_rPrOrder =
    {
        "ln", "noFill", "solidFill", "gradFill", "blipFill", "pattFill", "grpFill", "effectLst",
        "effectDag", "highlight", "uLnTx", "uLn", "uFillTx", "uFill", "latin", "ea", "cs", "sym", "hlinkClick",
        "hlinkMouseOver", "rtl", "extLst"
    };

    /// <summary>Replaces/inserts child element in a:rPr keeping the schema's order.</summary>
    public static void SetChild(XElement rPr, XElement child, params string[] replaces)
    {
        // The listed names are removed first, so alternatives such as other fill kinds do not
        // linger. The new child goes before the first child ranked later. A name missing from the
        // list ranks -1, so a new child with such a name lands before the first listed child.
        foreach (var old in rPr.Elements().Where(e => replaces.Contains(e.Name.LocalName)).ToList()) old.Remove();
        var rank = Array.IndexOf(s_rPrOrder, child.Name.LocalName);
        var next = rPr.Elements().FirstOrDefault(e => Array.IndexOf(s_rPrOrder, e.Name.LocalName) > rank);
        if (next is not null) next.AddBeforeSelf(child); else rPr.Add(child);
    }

    /// <summary>
    /// This is a lazy iterator: with create, missing rPr and endParaRPr elements are added only as
    /// enumeration reaches them. Runs, fields and line breaks are covered, plus each paragraph's
    /// end mark.
    /// </summary>
    public static IEnumerable<XElement> RunProperties(XElement shape, bool create)
    {
        // The bodies are snapshotted, and so are the runs below, because elements are added while
        // the loop yields.
        foreach (var body in TextBodies(shape).ToList())
        {
            foreach (var p in body.Elements(Ooxml.A + "p"))
            {
                foreach (var run in p.Elements().Where(e => e.Name.LocalName is "r" or "fld" or "br").ToList())
                {
                    var rPr = run.Element(Ooxml.A + "rPr");
                    // rPr must be the first child of a run. New ones always get the tr-TR
                    // language.
                    if (rPr is null && create) { rPr = new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR")); run.AddFirst(rPr); }
                    if (rPr is not null) yield return rPr;
                }
                var end = p.Element(Ooxml.A + "endParaRPr");
                if (end is null && create) { end = new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR")); p.Add(end); }
                if (end is not null) yield return end;
            }
        }
    }

    /// <summary>
    /// There is no create flag here: a missing pPr is always added as the paragraph's first child,
    /// which the schema requires. Also lazy, so nothing changes until enumerated.
    /// </summary>
    public static IEnumerable<XElement> ParagraphProperties(XElement shape)
    {
        foreach (var body in TextBodies(shape).ToList())
            foreach (var p in body.Elements(Ooxml.A + "p"))
            {
                var pPr = p.Element(Ooxml.A + "pPr");
                if (pPr is null) { pPr = new XElement(Ooxml.A + "pPr"); p.AddFirst(pPr); }
                yield return pPr;
            }
    }

    /// <summary>
    /// Schema sequence of a:pPr children that SetBullets inserts against.
    /// </summary>
    static readonly string[] s_pPrOrder =
    {
        "lnSpc", "spcBef", "spcAft", "buClrTx", "buClr", "buSzTx", "buSzPct", "buSzPts", "buFontTx", "buFont",
        "buNone", "buAutoNum", "buChar", "buBlip", "tabLst", "defRPr", "extLst"
    };

    /// <summary>none = buNone, bullet = •, number = 1. with the deck theme's bullet font.</summary>
    public static void SetBullets(XElement pPr, string kind)
    {
        // Every marker and bullet-font element is removed, while bullet colour and size are kept.
        // The new elements are then placed in schema order.
        foreach (var old in pPr.Elements().Where(e => e.Name.LocalName is "buNone" or "buChar" or "buAutoNum" or "buBlip" or "buFont" or "buFontTx").ToList())
            old.Remove();
        // "bullet" uses • in Arial, "number" uses arabicPeriod with the theme's major Latin font
        // (+mj-lt), and any other kind turns bullets off.
        XElement[] mark = kind switch
        {
            "bullet" => new[] { new XElement(Ooxml.A + "buFont", new XAttribute("typeface", "Arial")), new XElement(Ooxml.A + "buChar", new XAttribute("char", "•")) },
            "number" => new[] { new XElement(Ooxml.A + "buFont", new XAttribute("typeface", "+mj-lt")), new XElement(Ooxml.A + "buAutoNum", new XAttribute("type", "arabicPeriod")) },
            _ => new[] { new XElement(Ooxml.A + "buNone") }
        };
        foreach (var m in mark)
        {
            var rank = Array.IndexOf(s_pPrOrder, m.Name.LocalName);
            var next = pPr.Elements().FirstOrDefault(x => Array.IndexOf(s_pPrOrder, x.Name.LocalName) > rank);
            if (next is not null) next.AddBeforeSelf(m); else pPr.Add(m);
        }
        // Adds a hanging indent: the margin is 342900 EMU (27 pt) and the first line is pulled
        // back by the same amount, so the text lines up after the marker. An existing marL is left
        // alone.
        if (kind != "none" && Ooxml.Attr(pPr, "marL") is null)
        {
            pPr.SetAttributeValue("marL", 342900);
            pPr.SetAttributeValue("indent", -342900);
        }
        // Turning bullets off undoes only a hanging (negative) indent; a positive indent stays.
        if (kind == "none" && (Ooxml.AttrLong(pPr, "indent") ?? 0) < 0)
        {
            pPr.SetAttributeValue("marL", 0);
            pPr.SetAttributeValue("indent", 0);
        }
    }

    /// <summary>Line spacing as a multiple (a:lnSpc > a:spcPct).</summary>
    public static void SetLineSpacing(XElement pPr, double factor)
    {
        // lnSpc comes first in pPr, so it is re-added at the front. For example, factor 1.5 gives
        // spcPct 150000.
        pPr.Element(Ooxml.A + "lnSpc")?.Remove();
        pPr.AddFirst(new XElement(Ooxml.A + "lnSpc", new XElement(Ooxml.A + "spcPct",
            new XAttribute("val", (long)Math.Round(factor * 100000)))));
    }

    #endregion

    /// <summary>The accent1 theme colour, with an optional a:tint.</summary>
    internal static XElement Accent1Color(int? tint = null) => new(Ooxml.A + "schemeClr",
        new XAttribute("val", "accent1"),
        tint is null ? null! : new XElement(Ooxml.A + "tint", new XAttribute("val", tint)));
}
