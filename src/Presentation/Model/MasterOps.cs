/*
 * Reads and edits the slide masters, their layouts and the theme of an open presentation. It works
 * on the XML trees the PptxDocument hands out through doc.Xml and reports each changed part
 * through doc.Touch, or through doc.Replace for theme edits made on a copy. Masters resolves
 * sldMasterIdLst and each master's sldLayoutIdLst into part objects, and most other methods take a
 * part found that way. Layouts are added with a fresh id and a title placeholder, and are removed
 * only from their master's list. PurgeLayouts later deletes layout parts that no list names and no
 * slide uses.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// Part edits reached from the master editor, on the part objects named in sldMasterIdLst —
/// the same in-memory tree every slide and the renderer already read, rather than a side copy.
///
/// Deleting a layout touches the master's sldLayoutIdLst, so a layout still used by a slide is
/// refused here rather than left dangling at the package exit.
/// Adding needs a unique `id` and starts the layout with a title placeholder.
/// </summary>
public static class MasterOps
{
    /// <summary>
    /// Returns each master in sldMasterIdLst order, paired with its layouts in sldLayoutIdLst
    /// order. An entry whose r:id is missing, does not resolve, or resolves to a part of another
    /// kind is skipped rather than raising, so the result may be shorter than the lists.
    /// </summary>
    public static List<(SlideMasterPart Master, List<SlideLayoutPart> Layouts)> Masters(PptxDocument doc)
    {
        var result = new List<(SlideMasterPart, List<SlideLayoutPart>)>();
        // A presentation without sldMasterIdLst yields an empty list.
        var ids = doc.Root.Element(Ooxml.P + "sldMasterIdLst")?.Elements(Ooxml.P + "sldMasterId")
                  ?? Enumerable.Empty<XElement>();
        foreach (var id in ids)
        {
            var rid = id.Attribute(Ooxml.R + "id")?.Value;
            // The master's relationship id is looked up on the main presentation part, since that
            // part owns the relationship to the master.
            if (rid is null || !doc.Main.TryGetPartById(rid, out var op) ||
                op is not SlideMasterPart master) continue;
            var layouts = new List<SlideLayoutPart>();
            // Layout ids are resolved against the master part, not the main part, because the
            // master holds the layout relationships. The list is read from the in-memory tree, so
            // edits not yet written are seen.
            foreach (var lid in doc.Xml(master).Root?.Element(Ooxml.P + "sldLayoutIdLst")?.Elements(Ooxml.P + "sldLayoutId")
                               ?? Enumerable.Empty<XElement>())
            {
                var lrid = lid.Attribute(Ooxml.R + "id")?.Value;
                if (lrid is null || !master.TryGetPartById(lrid, out var lp) ||
                    lp is not SlideLayoutPart layout) continue;
                layouts.Add(layout);
            }
            // A master with no resolvable layouts is still returned, with an empty list.
            result.Add((master, layouts));
        }
        return result;
    }

    /// <summary>a part's own name, or a role fallback</summary>
    public static string Name(PptxDocument doc, OpenXmlPart sheet)
    {
        // An empty name counts as missing, so "" falls through to the role fallback just as an
        // absent attribute does.
        var name = doc.Xml(sheet).Root?.Element(Ooxml.P + "cSld")?.Attribute("name")?.Value;
        return name is { Length: > 0 } ? name
            : sheet is SlideMasterPart ? "Asıl Slayt" : "Düzen";
    }

    /// <summary>
    /// Counts slides whose layout part is the very same object, compared by reference. Zero means
    /// no slide depends on the layout, which RemoveLayout requires.
    /// </summary>
    public static int UsageCount(PptxDocument doc, SlideLayoutPart layout)
        => doc.Slides.Count(s => ReferenceEquals(s.Part.SlideLayoutPart, layout));

    public static SlideLayoutPart AddLayout(PptxDocument doc, SlideMasterPart master, string name)
    {
        // AddNewPart creates the layout and a relationship from the master to it. The next line
        // adds the reverse relationship, so the layout can resolve its master.
        var layout = master.AddNewPart<SlideLayoutPart>();
        layout.AddPart(master);                                  // its rels point back at the master
        // The new layout holds an empty group-shape root with zeroed transforms and one title
        // placeholder with shape id 2, since id 1 is the tree's own cNvPr. The clrMapOvr with
        // masterClrMapping makes it follow the master's colour mapping.
        doc.Xml(layout).Add(new XElement(Ooxml.P + "sldLayout",
            new XAttribute(XNamespace.Xmlns + "a", Ooxml.A.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "r", Ooxml.R.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "p", Ooxml.P.NamespaceName),
            new XAttribute("preserve", 1), new XAttribute("userDrawn", 1),
            new XElement(Ooxml.P + "cSld", new XAttribute("name", name),
                new XElement(Ooxml.P + "spTree",
                    new XElement(Ooxml.P + "nvGrpSpPr",
                        new XElement(Ooxml.P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
                        new XElement(Ooxml.P + "cNvGrpSpPr"), new XElement(Ooxml.P + "nvPr")),
                    new XElement(Ooxml.P + "grpSpPr", new XElement(Ooxml.A + "xfrm",
                        new XElement(Ooxml.A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                        new XElement(Ooxml.A + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0)),
                        new XElement(Ooxml.A + "chOff", new XAttribute("x", 0), new XAttribute("y", 0)),
                        new XElement(Ooxml.A + "chExt", new XAttribute("cx", 0), new XAttribute("cy", 0)))),
                    Placeholder(2, "Başlık 1", "title", null, null, "Asıl başlık stilini düzenlemek için tıklayın"))),
            new XElement(Ooxml.P + "clrMapOvr", new XElement(Ooxml.A + "masterClrMapping"))));
        doc.Touch(layout);

        var root = doc.Xml(master).Root!;
        // sldLayoutIdLst is created on demand and placed right after clrMap, which precedes it in
        // the schema order. This assumes the master has a clrMap element.
        var list = root.Element(Ooxml.P + "sldLayoutIdLst");
        if (list is null)
        {
            list = new XElement(Ooxml.P + "sldLayoutIdLst");
            root.Element(Ooxml.P + "clrMap")!.AddAfterSelf(list);
        }
        // The entry pairs a numeric id above all existing ones with the r:id of the relationship
        // made above, which is how Masters finds the layout again.
        list.Add(new XElement(Ooxml.P + "sldLayoutId",
            new XAttribute("id", NextLayoutId(doc)),
            new XAttribute(Ooxml.R + "id", master.GetIdOfPart(layout))));
        // The master is touched separately because its list changed, not only the new layout part.
        doc.Touch(master);
        return layout;
    }

    /// <summary>above every existing master and layout id, starting past 0x80000000</summary>
    private static long NextLayoutId(PptxDocument doc)
    {
        // The maximum is seeded at 2^31, so the result is never below 2147483649. For example,
        // with master id 2147483648 and layout ids up to 2147483660, the next id is 2147483661.
        var max = 2147483648L;
        // Master ids are counted too, since here master and layout ids are kept in one range. A
        // missing or unparsable id counts as 0 and so never raises the maximum.
        foreach (var a in doc.Root.Element(Ooxml.P + "sldMasterIdLst")?.Elements()
                          ?? Enumerable.Empty<XElement>())
            max = Math.Max(max, Ooxml.AttrLong(a, "id") ?? 0);
        foreach (var (master, _) in Masters(doc))
            foreach (var l in doc.Xml(master).Root?.Element(Ooxml.P + "sldLayoutIdLst")?.Elements()
                          ?? Enumerable.Empty<XElement>())
                max = Math.Max(max, Ooxml.AttrLong(l, "id") ?? 0);
        return max + 1;
    }

    /// <returns>false when it's in use, or when the master would be left with none</returns>
    public static bool RemoveLayout(PptxDocument doc, SlideLayoutPart layout)
    {
        // Refused when any slide still uses the layout, or when the layout has no master part to
        // list it in.
        if (UsageCount(doc, layout) > 0 || layout.SlideMasterPart is not { } master) return false;
        // The r:id under which the master relates to this layout is the value its sldLayoutIdLst
        // entry carries.
        var rid = master.GetIdOfPart(layout);
        var entry = doc.Xml(master).Root?.Element(Ooxml.P + "sldLayoutIdLst")
            ?.Elements(Ooxml.P + "sldLayoutId")
            .FirstOrDefault(e => e.Attribute(Ooxml.R + "id")?.Value == rid);
        // Also refused when no entry matches, or when that entry is the list's only element, so a
        // master keeps at least one listed layout. The count covers every child element of the
        // list.
        if (entry is null || doc.Xml(master).Root!.Element(Ooxml.P + "sldLayoutIdLst")!
                .Elements().Count() <= 1) return false;
        // Only the list entry is removed; the relationship from master to layout stays in place.
        // That leaves the state PurgeLayouts looks for: related but not listed.
        entry.Remove();
        doc.Touch(master);
        return true;      // the part itself is purged at the exit
    }

    // ---------------- naming + placeholders --------------------------------

    public static void Rename(PptxDocument doc, OpenXmlPart sheet, string name)
    {
        // Assumes the part's root has a cSld element. The name set here is what Name reads back.
        doc.Xml(sheet).Root!.Element(Ooxml.P + "cSld")!.SetAttributeValue("name", name);
        doc.Touch(sheet);
    }

    /// <summary>
    /// Builds a p:sp placeholder. The type and idx attributes are left out when null, and spPr
    /// stays empty without bounds, so the shape takes its position from the placeholder it inherits
    /// from. Bounds are converted with Ooxml.Emu. With body true, the default, it carries one
    /// paragraph holding the prompt as a run tagged tr-TR.
    /// </summary>
    private static XElement Placeholder(int id, string name, string? type, int? idx, Rect? bounds, string prompt, bool body = true) =>
        new XElement(Ooxml.P + "sp",
            new XElement(Ooxml.P + "nvSpPr",
                new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)),
                new XElement(Ooxml.P + "cNvSpPr", new XElement(Ooxml.A + "spLocks", new XAttribute("noGrp", 1))),
                new XElement(Ooxml.P + "nvPr", new XElement(Ooxml.P + "ph",
                    type is null ? null : new XAttribute("type", type),
                    idx is null ? null : new XAttribute("idx", idx.Value)))),
            new XElement(Ooxml.P + "spPr", bounds is { } b
                ? new XElement(Ooxml.A + "xfrm",
                    new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(b.X)), new XAttribute("y", Ooxml.Emu(b.Y))),
                    new XElement(Ooxml.A + "ext", new XAttribute("cx", Ooxml.Emu(b.Width)), new XAttribute("cy", Ooxml.Emu(b.Height))))
                : null),
            body
                ? new XElement(Ooxml.P + "txBody",
                    new XElement(Ooxml.A + "bodyPr"), new XElement(Ooxml.A + "lstStyle"),
                    new XElement(Ooxml.A + "p",
                        new XElement(Ooxml.A + "r",
                            new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR")),
                            new XElement(Ooxml.A + "t", prompt)),
                        new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR"))))
                : null);

    /// <summary>label, placeholder type (null for a content placeholder) and prompt text</summary>
    public static readonly (string Label, string? Type, string Prompt)[] PlaceholderKinds =
    {
        ("İçerik", null, "Metin eklemek için tıklayın"), ("Metin", "body", "Metin eklemek için tıklayın"),
        ("Resim", "pic", "Resim"), ("Grafik", "chart", "Grafik"), ("Tablo", "tbl", "Tablo"),
        ("SmartArt", "dgm", "SmartArt"), ("Medya", "media", "Medya"),
    };

    /// <summary>a placeholder of the given kind at the given bounds on the layout</summary>
    public static XElement AddPlaceholder(PptxDocument doc, SlideLayoutPart layout, int kind, Rect bounds)
    {
        var root = doc.Xml(layout).Root!;
        // The new idx is one past the highest idx on the layout, but at least 10. With no
        // placeholders, the empty sequence defaults to 0 and gives 10; with idx 3 and 12 present
        // it gives 13. A shape whose first ph has no idx counts as 0.
        var tree = ShapeOps.Tree(root);
        // the idx has to be unique among the layout's own, or the second one is dropped
        var idx = Math.Max(10, Ooxml.Drawables(tree)
            .Select(s => s.Descendants(Ooxml.P + "ph").FirstOrDefault() is { } p ? Ooxml.AttrInt(p, "idx") ?? 0 : 0)
            .DefaultIfEmpty().Max() + 1);
        // kind indexes PlaceholderKinds directly, so it must lie in 0 to 6. For example, kind 2
        // gives a pic placeholder with the prompt "Resim".
        var (label, type, prompt) = PlaceholderKinds[kind];
        var id = ShapeOps.NextId(root);
        // The shape name joins the label with id - 1. For example, new id 5 with kind 0 gives
        // "İçerik Yer Tutucusu 4".
        var ph = Placeholder(id, $"{label} Yer Tutucusu {id - 1}", type, idx, bounds, prompt);
        tree.Add(ph);
        doc.Touch(layout);
        // Returns the element already inserted, so the caller edits the live tree.
        return ph;
    }

    /// <summary>whether the layout has a title placeholder</summary>
    public static bool HasTitle(PptxDocument doc, SlideLayoutPart layout) =>
        Ooxml.Drawables(ShapeOps.Tree(doc.Xml(layout).Root!)).Any(s =>
        {
            // Only the first ph under each drawable is read, and a placeholder with no type does
            // not count as a title.
            var t = s.Descendants(Ooxml.P + "ph").FirstOrDefault() is { } p ? Ooxml.Attr(p, "type") : null;
            return t is "title" or "ctrTitle";
        });

    /// <summary>
    /// Turning the title off removes every title or ctrTitle placeholder. Turning it on adds one
    /// only when none exists, so repeated calls do not duplicate it.
    /// </summary>
    public static void SetTitle(PptxDocument doc, SlideLayoutPart layout, bool on)
    {
        var tree = ShapeOps.Tree(doc.Xml(layout).Root!);
        var existing = Ooxml.Drawables(tree).Where(s =>
        {
            var t = s.Descendants(Ooxml.P + "ph").FirstOrDefault() is { } p ? Ooxml.Attr(p, "type") : null;
            return t is "title" or "ctrTitle";
        }).ToList();
        // A new title goes right after grpSpPr, making it the first shape of the tree. It has no
        // bounds, so it takes its position from the master's title.
        if (!on) existing.ForEach(e => e.Remove());
        else if (existing.Count == 0)
            tree.Elements().First(e => e.Name.LocalName == "grpSpPr")
                .AddAfterSelf(Placeholder(ShapeOps.NextId(doc.Xml(layout).Root!), "Başlık 1",
                    "title", null, null, "Asıl başlık stilini düzenlemek için tıklayın"));
        // The layout is touched even when nothing changed, for example when switching on a title
        // that already exists.
        doc.Touch(layout);
    }

    /// <summary>the date, footer and page-number boxes a deck turns on together</summary>
    public static bool HasFooters(PptxDocument doc, SlideLayoutPart layout) =>
        Ooxml.Drawables(ShapeOps.Tree(doc.Xml(layout).Root!)).Any(s =>
        {
            // Any one of the three placeholder types is enough for true.
            var t = s.Descendants(Ooxml.P + "ph").FirstOrDefault() is { } p ? Ooxml.Attr(p, "type") : null;
            return t is "dt" or "ftr" or "sldNum";
        });

    /// <summary>
    /// Re-copied from the layout's master, which is where a slide's own footers get their
    /// position.
    /// </summary>
    public static void SetFooters(PptxDocument doc, SlideLayoutPart layout, bool on)
    {
        var root = doc.Xml(layout).Root!;
        var tree = ShapeOps.Tree(root);
        var existing = Ooxml.Drawables(tree).Where(s =>
        {
            var t = s.Descendants(Ooxml.P + "ph").FirstOrDefault() is { } p ? Ooxml.Attr(p, "type") : null;
            return t is "dt" or "ftr" or "sldNum";
        }).ToList();
        // Turning off removes all date, footer and slide-number placeholders. Turning on copies
        // them from the master only when the layout has none of the three, so a layout holding
        // just one of them is left as it is.
        if (!on) existing.ForEach(e => e.Remove());
        else if (existing.Count == 0 && layout.SlideMasterPart is { } master)
        {
            // Copies get consecutive shape ids starting from ShapeOps.NextId. For example, NextId
            // 7 and three master footers give ids 7, 8 and 9.
            var next = ShapeOps.NextId(root);
            foreach (var s in Ooxml.Drawables(ShapeOps.Tree(doc.Xml(master).Root!)).Where(s =>
            {
                var t = s.Descendants(Ooxml.P + "ph").FirstOrDefault() is { } p ? Ooxml.Attr(p, "type") : null;
                return t is "dt" or "ftr" or "sldNum";
            }))
            {
                // The XElement copy constructor makes a deep copy, so the master's own shape is
                // untouched.
                var copy = new XElement(s);
                // The first cNvPr in document order is the shape's own, under nvSpPr.
                copy.Descendants().First(e => e.Name.LocalName == "cNvPr").SetAttributeValue("id", next++);
                copy.Element(Ooxml.P + "spPr")?.RemoveNodes();   // inherits, which is what it means
                tree.Add(copy);
            }
        }
        doc.Touch(layout);
    }

    // ---------------- colours + fonts from the part's theme -----------------

    /// <summary>the first master's theme, else the presentation's own</summary>
    public static ThemePart? ThemeOf(PptxDocument doc)
        => doc.Main.SlideMasterParts.FirstOrDefault()?.ThemePart ?? doc.Main.ThemePart;

    /// <summary>writes the scheme's twelve colours into a copy of the theme's clrScheme</summary>
    public static void ApplyColors(PptxDocument doc, ThemePart theme, ColorScheme scheme)
    {
        // Edits go to a deep copy of the theme XML and reach the document only through doc.Replace
        // at the end. If the theme has no clrScheme, nothing is replaced.
        var copy = new XDocument(doc.Xml(theme));
        var el = copy.Root?.Element(Ooxml.A + "themeElements")?.Element(Ooxml.A + "clrScheme");
        if (el is null) return;
        el.SetAttributeValue("name", scheme.Name);
        // Slot order matches ColorScheme.Colors, so Colors[i] lands in slots[i]. Colors needs an
        // entry for every slot the theme has. A slot absent from the theme is skipped, and its
        // colour is dropped.
        var slots = new[] { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" };
        for (var i = 0; i < slots.Length; i++)
        {
            var slot = el.Element(Ooxml.A + slots[i]);
            if (slot is null) continue;
            // The old colour child is cleared first, so each slot ends up with exactly one colour
            // element.
            slot.RemoveNodes();
            // black and white keep the sysClr PowerPoint writes them as, with the colour in it
            if (i == 0 && scheme.Colors[0] == "000000")
                slot.Add(new XElement(Ooxml.A + "sysClr", new XAttribute("val", "windowText"), new XAttribute("lastClr", "000000")));
            else if (i == 1 && scheme.Colors[1] == "FFFFFF")
                slot.Add(new XElement(Ooxml.A + "sysClr", new XAttribute("val", "window"), new XAttribute("lastClr", "FFFFFF")));
            else
                slot.Add(new XElement(Ooxml.A + "srgbClr", new XAttribute("val", scheme.Colors[i])));
        }
        doc.Replace(theme, copy);
    }

    /// <summary>sets the latin typeface of the major and minor fonts</summary>
    public static void ApplyFonts(PptxDocument doc, ThemePart theme, string name, string major, string minor)
    {
        // Uses the same copy-then-Replace pattern as ApplyColors. Only the latin typefaces change;
        // any other font entries keep their old values.
        var copy = new XDocument(doc.Xml(theme));
        var el = copy.Root?.Element(Ooxml.A + "themeElements")?.Element(Ooxml.A + "fontScheme");
        if (el is null) return;
        el.SetAttributeValue("name", name);
        // A missing majorFont, minorFont or latin element is skipped silently. The name is still
        // set, and the copy still replaces the theme.
        el.Element(Ooxml.A + "majorFont")?.Element(Ooxml.A + "latin")?.SetAttributeValue("typeface", major);
        el.Element(Ooxml.A + "minorFont")?.Element(Ooxml.A + "latin")?.SetAttributeValue("typeface", minor);
        doc.Replace(theme, copy);
    }

    /// <summary>the built-in colour schemes offered in the master editor</summary>
    public static readonly IReadOnlyList<ColorScheme> ColorSchemes = new[]
    {
        new ColorScheme("Office", new[] { "000000", "FFFFFF", "0E2841", "E8E8E8", "156082", "E97132", "196B24", "0F9ED5", "A02B93", "4EA72E", "467886", "96607D" }),
        new ColorScheme("Office 2013-2022", new[] { "000000", "FFFFFF", "44546A", "E7E6E6", "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47", "0563C1", "954F72" }),
        new ColorScheme("Office 2007-2010", new[] { "000000", "FFFFFF", "1F497D", "EEECE1", "4F81BD", "C0504D", "9BBB59", "8064A2", "4BACC6", "F79646", "0000FF", "800080" }),
        new ColorScheme("Gri Tonlama", new[] { "000000", "FFFFFF", "000000", "F8F8F8", "DDDDDD", "B2B2B2", "969696", "808080", "5F5F5F", "4D4D4D", "5F5F5F", "919191" }),
        new ColorScheme("Mavi", new[] { "000000", "FFFFFF", "17406D", "DBEFF9", "0F6FC6", "009DD9", "0BD0D9", "10CF9B", "7CCA62", "A5C249", "F49100", "85DFD0" }),
        new ColorScheme("Mavi Yeşil", new[] { "000000", "FFFFFF", "373545", "CEDBE6", "3494BA", "58B6C0", "75BDA7", "7A8C8E", "84ACB6", "2683C6", "6B9F25", "9F6715" }),
        new ColorScheme("Yeşil", new[] { "000000", "FFFFFF", "455F51", "E3DED1", "549E39", "8AB833", "C0CF3A", "029676", "4AB5C4", "0989B1", "6B9F25", "BA6906" }),
        new ColorScheme("Sarı Turuncu", new[] { "000000", "FFFFFF", "4E3B30", "FBEEC9", "F0A22E", "A5644E", "B58B80", "C3986D", "A19574", "C17529", "AD1F1F", "FFC42F" }),
        new ColorScheme("Turuncu Kırmızı", new[] { "000000", "FFFFFF", "505046", "EEECE1", "E84C22", "FFBD47", "B64926", "FF8427", "CC9900", "B22600", "CC9900", "666699" }),
        new ColorScheme("Kırmızı", new[] { "000000", "FFFFFF", "323232", "E5C243", "A5300F", "D55816", "E19825", "B19C7D", "7F5F52", "B27D49", "6B9F25", "B26B02" }),
        new ColorScheme("Kırmızı Mor", new[] { "000000", "FFFFFF", "454551", "D8D9DC", "E32D91", "C830CC", "4EA6DC", "4775E7", "8971E1", "D54773", "6B9F25", "8C8C8C" }),
        new ColorScheme("Mor", new[] { "000000", "FFFFFF", "373545", "DCD8DC", "AD84C6", "8784C7", "5D739A", "6997AF", "84ACB6", "6F8183", "69A020", "8C8C8C" }),
        new ColorScheme("Kağıt", new[] { "000000", "FFFFFF", "444D26", "FEFAC9", "A5B592", "F3A447", "E7BC29", "D092A7", "9C85C0", "809EC2", "8E58B6", "7F6F6F" }),
        new ColorScheme("Zenmetix", new[] { "1F2937", "FFFFFF", "312E81", "EEF2FF", "4F46E5", "7C3AED", "0EA5E9", "10B981", "F59E0B", "EF4444", "4F46E5", "7C3AED" }),
    };

    /// <summary>name, major (headings), minor (body)</summary>
    public static readonly IReadOnlyList<(string Name, string Major, string Minor)> FontSchemes = new[]
    {
        ("Office", "Aptos Display", "Aptos"),
        ("Office 2013-2022", "Calibri Light", "Calibri"),
        ("Office 2007-2010", "Cambria", "Calibri"),
        ("Arial", "Arial", "Arial"),
        ("Times New Roman", "Times New Roman", "Times New Roman"),
        ("Georgia", "Georgia", "Georgia"),
        ("Segoe UI", "Segoe UI Light", "Segoe UI"),
        ("Verdana", "Verdana", "Verdana"),
        ("Trebuchet MS", "Trebuchet MS", "Trebuchet MS"),
        ("Tahoma", "Tahoma", "Tahoma"),
        ("Century Gothic", "Century Gothic", "Century Gothic"),
        ("Garamond", "Garamond", "Garamond"),
        ("Corbel", "Corbel", "Corbel"),
        ("Candara", "Candara", "Candara"),
    };

    /// <summary>name, then the twelve hexes in slot order dk1..folHlink</summary>
    public sealed record ColorScheme(string Name, string[] Colors);

    /// <summary>the colour and font scheme names of the theme</summary>
    public static (string? Colors, string? Fonts) ThemeNames(PptxDocument doc)
    {
        // Reads from the theme that ThemeOf picks, so for a deck with several masters only the
        // first master's theme is reported.
        var theme = ThemeOf(doc); if (theme is null) return (null, null);
        var te = doc.Xml(theme).Root?.Element(Ooxml.A + "themeElements"); if (te is null) return (null, null);
        // Either name can be null on its own when that scheme or its name attribute is missing.
        return (te.Element(Ooxml.A + "clrScheme")?.Attribute("name")?.Value,
                te.Element(Ooxml.A + "fontScheme")?.Attribute("name")?.Value);
    }

    /// <summary>the existing one removed first — a second p:bg would be ignored silently</summary>
    public static void SetBackground(PptxDocument doc, OpenXmlPart sheet, XElement? color)
    {
        // Assumes the sheet root has a cSld element.
        var cSld = doc.Xml(sheet).Root!.Element(Ooxml.P + "cSld")!;
        // A null colour only removes the background, leaving the sheet to inherit one.
        cSld.Element(Ooxml.P + "bg")?.Remove();
        // p:bg is added as the first child of cSld, ahead of spTree as the schema orders them. The
        // given colour element is wrapped in solidFill, followed by an empty effectLst.
        if (color is not null)
            cSld.AddFirst(new XElement(Ooxml.P + "bg",
                new XElement(Ooxml.P + "bgPr", new XElement(Ooxml.A + "solidFill", color), new XElement(Ooxml.A + "effectLst"))));
        doc.Touch(sheet);
    }

    // ---------------- orphan purge (exit) ----------------------------------

    /// <summary>a layout no slide uses and no master lists</summary>
    internal static void PurgeLayouts(PresentationPart main)
    {
        // Works on a PresentationPart rather than a PptxDocument, loading each master from its
        // part stream instead of doc.Xml. ToList snapshots the masters and relationships, so
        // DeletePart can run inside the loops.
        foreach (var master in main.SlideMasterParts.ToList())
        {
            XDocument m; using (var s = master.GetStream(FileMode.Open, FileAccess.Read)) m = XDocument.Load(s);
            var listed = (m.Root?.Element(Ooxml.P + "sldLayoutIdLst")
                ?.Elements(Ooxml.P + "sldLayoutId") ?? Enumerable.Empty<XElement>())
                .Select(e => e.Attribute(Ooxml.R + "id")?.Value).ToHashSet();
            // A layout is deleted only when the master relates to it without listing its r:id and
            // no slide in the package uses it. A layout dropped by RemoveLayout qualifies, since
            // RemoveLayout already required it to be unused.
            foreach (var pair in master.Parts.Where(p => p.OpenXmlPart is SlideLayoutPart && !listed.Contains(p.RelationshipId)).ToList())
                if (!Enumerable.Any(main.SlideParts, sp => ReferenceEquals(sp.SlideLayoutPart, pair.OpenXmlPart)))
                    master.DeletePart(pair.RelationshipId);
        }
    }

    /// <summary>
    /// Formats a long with the invariant culture, so the text does not depend on the current
    /// culture. For example, 2147483649 becomes "2147483649".
    /// </summary>
    public static string F(long v) => v.ToString(CultureInfo.InvariantCulture);
}
