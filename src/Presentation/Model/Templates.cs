/*
 * Lists slide templates for a gallery and turns a chosen one into a new presentation. All puts the
 * built-in designs first, then .potx/.pptx files from the user folder, then .potx files found in
 * Office template folders. Create either generates a package from a built-in design or opens the
 * entry's file, then makes sure there is a first slide. Build writes the package part by part with
 * the Open XML SDK, using XML built with LINQ to XML: the theme from the design's colors and
 * fonts, eight layouts, and then the master, which must list the layout relationship ids already
 * created. Backgrounds and decorative shapes are chosen by the design's Style string and by where
 * they go ("master", "title" or "section"). Shape ids come from one static counter that every
 * build shares.
 */
using System.IO;
using System.Windows;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>Slayt şablonları: tasarım (renk şeması, yazı tipleri, dekoratif şekiller) içeren
///  geçerli .pptx paketleri. Yerleşik olanlar kod içinde üretilir. İlk slayt düzenin başlık
///  slaydıdır, yer tutucular hazır gelir.</summary>
public static class Templates
{
    /// <summary>
    /// Slide width and height in EMU, at 914400 per inch, so the slide is 13.333 × 7.5 inches.
    /// Every coordinate below uses this unit, and edge decorations are computed from these values:
    /// a bottom strip 76200 tall starts at H - 76200.
    /// </summary>
    public const long W = 12192000, H = 6858000; // 16:9

    /// <summary>Kullanıcı şablonlarının klasörü (.potx dosyaları).</summary>
    public static string UserFolder =>
        Path.Combine(PresentationPaths.Root, "Şablonlar");

    /// <summary>Galerideki şablonlar: yerleşik + kullanıcı + sistemde bulunan Office şablonları.</summary>
    public static IReadOnlyList<TemplateEntry> All()
    {
        // Built-in entries get the group "Zenmetix" and carry their design. User and Office
        // entries carry a null design and a file path, and Create uses that difference to choose
        // how to make the document.
        var list = BuiltIn.Select(d => new TemplateEntry(d.Name, "Zenmetix", d)).ToList();
        // A missing user folder is skipped, not created; only AddUserTemplate creates it.
        // Extensions are lowercased before the check, so "X.POTX" is listed too, and files are
        // sorted by path.
        if (Directory.Exists(UserFolder))
            foreach (var f in Directory.EnumerateFiles(UserFolder)
                .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".potx" or ".pptx").OrderBy(f => f))
                list.Add(new TemplateEntry(Path.GetFileNameWithoutExtension(f), "Şablonlarım", null, f));
        // Office templates come last. Their file-name duplicates have already been removed inside
        // OfficeTemplateFiles.
        foreach (var f in OfficeTemplateFiles())
            list.Add(new TemplateEntry(Path.GetFileNameWithoutExtension(f), "Office", null, f));
        return list;
    }

    /// <summary>Sistemde PowerPoint/Office ile gelen ve kullanıcının Office klasörlerindeki şablonlar (.potx).</summary>
    static IEnumerable<string> OfficeTemplateFiles()
    {
        // Candidate roots are the two numbered language subfolders under the Office templates root
        // in both Program Files folders, the roaming Microsoft\Templates folder, and two
        // custom-template folders under Documents with English and Turkish names. Their order
        // decides which file wins when names repeat.
        var roots = new List<string>();
        // If both Program Files paths resolve to the same folder, the same roots are added twice.
        // The seen set below keeps their files from being yielded twice.
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                   Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            foreach (var dir in new[] { "1055", "1033" })
                roots.Add(Path.Combine(pf, "Microsoft Office", "root", "Templates", dir));
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Templates"));
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Custom Office Templates"));
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Özel Office Şablonları"));
        // Deduplication compares only the file name, ignoring case. The first root in list order
        // wins, so a "Foo.potx" under Program Files hides a "Foo.potx" in the user's Templates
        // folder.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Roots that do not exist on this machine are dropped before any listing. Because this
        // method is an iterator, none of this runs until All enumerates it.
        foreach (var root in roots.Where(Directory.Exists))
        {
            IEnumerable<string> files;
            // ToList forces the listing inside the try block, so an IO or access error while
            // reading a root is caught here and only that root is skipped. A lazy sequence would
            // throw later in the foreach, outside the catch. Only the top level of each root is
            // searched.
            try { files = Directory.EnumerateFiles(root, "*.potx").OrderBy(f => f).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Add returns false for a name already seen, so only the first file with each name is
            // yielded.
            foreach (var f in files)
                if (seen.Add(Path.GetFileName(f))) yield return f;
        }
    }

    /// <summary>Dosyayı kullanıcı şablonlarına kopyalar (yüklenen .potx/.pptx).</summary>
    public static string AddUserTemplate(string path)
    {
        // CreateDirectory does nothing when the folder already exists. The copy keeps the source
        // file name and overwrites an existing template with that name. The source extension is
        // not checked here, but All lists only .potx and .pptx files from this folder.
        Directory.CreateDirectory(UserFolder);
        var dest = Path.Combine(UserFolder, Path.GetFileName(path));
        File.Copy(path, dest, true);
        return dest;
    }

    /// <summary>Yeni bir sunum oluşturur: düzen + ilk boş slayt.</summary>
    public static PptxDocument Create(TemplateEntry entry)
    {
        // Entries with a design are generated in memory. Entries without one are expected to carry
        // a file path, which the null-forgiving File! access relies on.
        if (entry.Design is { } design)
        {
            // Build returns the bytes of a package with masters and layouts but an empty slide
            // list, so a slide has to be added before the document is handed out.
            var doc = PptxDocument.FromTemplate(Build(design));
            // Build writes the title layout first, so the first entry here is expected to be the
            // title layout. Its second tuple item is ignored.
            var (layout, _) = doc.Layouts.First();
            // The slide is inserted at index 0, and the history is cleared only after that, so the
            // document starts with the slide already in place.
            doc.AddSlide(layout, 0);
            doc.ClearHistory();
            return doc;
        }
        // Opened files are returned unchanged if they already have slides.
        var file = PptxDocument.Open(entry.File!);
        // A template with layouts but no slides gets one slide from its first layout, in the same
        // add-then-clear order as above. A file with neither slides nor layouts is returned with
        // no slides.
        if (file.Slides.Count == 0 && file.Layouts.Count > 0)
        {
            file.AddSlide(file.Layouts[0].Item1, 0);
            file.ClearHistory();
        }
        return file;
    }

    /// <summary>Seçilen tasarımlarla geçerli bir .pptx tuvali oluşturur.</summary>
    public static byte[] Build(TemplateDesign d)
    {
        // The PresentationDocument has to be disposed at the end of the inner using block before
        // ToArray, because disposing writes its parts into the stream.
        using var stream = new MemoryStream();
        using (var pres = PresentationDocument.Create(stream, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
        {
            // Relationship ids: the master is rId1 of the presentation part. The theme is created
            // under the master as rId100 and the same part is then also related from the
            // presentation as rId2. Using rId100 on the master keeps it clear of the layout ids
            // rId1 to rId8 that the loop below adds to the master.
            var pp = pres.AddPresentationPart();
            var master = pp.AddNewPart<SlideMasterPart>("rId1");
            var theme = master.AddNewPart<ThemePart>("rId100");
            pp.AddPart(theme, "rId2");
            Write(theme, Theme(d));

            // Each layout part is kept together with its relationship id, because the master XML
            // written later must reference these ids.
            var layouts = new List<(SlideLayoutPart Part, string Rid)>();
            // n starts at 1, so the eight layouts become rId1 to rId8 under the master. Each
            // layout relates back to the master as its own rId1.
            int n = 1;
            foreach (var layoutRoot in Layouts(d))
            {
                var rid = "rId" + n++;
                var lp = master.AddNewPart<SlideLayoutPart>(rid);
                lp.AddPart(master, "rId1");
                Write(lp, layoutRoot);
                layouts.Add((lp, rid));
            }
            // The master is written last because its sldLayoutIdLst needs the ids created in the
            // loop. They are passed in creation order, which is the order Layouts yields.
            Write(master, Master(d, layouts.Select(l => l.Rid).ToList()));

            // Presentation properties, view properties and table styles take rId3 to rId5, after
            // the master (rId1) and theme (rId2) on the same part.
            Write(pp.AddNewPart<PresentationPropertiesPart>("rId3"), new XElement(Ooxml.P + "presentationPr", NsAttrs()));
            Write(pp.AddNewPart<ViewPropertiesPart>("rId4"), new XElement(Ooxml.P + "viewPr", NsAttrs(),
                new XElement(Ooxml.P + "normalViewPr",
                    new XElement(Ooxml.P + "restoredLeft", new XAttribute("sz", 15620)),
                    new XElement(Ooxml.P + "restoredTop", new XAttribute("sz", 94660))),
                new XElement(Ooxml.P + "gridSpacing", new XAttribute("cx", 76200), new XAttribute("cy", 76200))));
            Write(pp.AddNewPart<TableStylesPart>("rId5"), new XElement(Ooxml.A + "tblStyleLst",
                new XAttribute(XNamespace.Xmlns + "a", Ooxml.A), new XAttribute("def", "{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}")));
            // The master is referenced as rId1 with id 0x80000000 (2147483648), and the layout ids
            // in Master start one above it at 2147483649. sldIdLst is empty, so there are no
            // slides yet. The slide size is W × H; the notes size 6858000 × 9144000 is 7.5 × 10
            // inches in portrait.
            Write(pp, new XElement(Ooxml.P + "presentation", NsAttrs(), new XAttribute("saveSubsetFonts", 1),
                new XElement(Ooxml.P + "sldMasterIdLst",
                    new XElement(Ooxml.P + "sldMasterId", new XAttribute("id", 0x80000000u), new XAttribute(Ooxml.R + "id", "rId1"))),
                new XElement(Ooxml.P + "sldIdLst"),
                new XElement(Ooxml.P + "sldSz", new XAttribute("cx", W), new XAttribute("cy", H)),
                new XElement(Ooxml.P + "notesSz", new XAttribute("cx", 6858000), new XAttribute("cy", 9144000)),
                DefaultTextStyle()));
            // The package title is the design name, which is the same value the gallery shows for
            // built-in entries.
            pres.PackageProperties.Title = d.Name;
            pres.PackageProperties.Creator = "Zenmetix";
        }
        return stream.ToArray();
    }

    /// <summary>
    /// FileMode.Create replaces whatever the part held, so each part is written once, from a
    /// complete element, with a UTF-8 declaration and no indentation. Every part in Build is
    /// written through this method.
    /// </summary>
    static void Write(DocumentFormat.OpenXml.Packaging.OpenXmlPart part, XElement root)
    {
        using var s = part.GetStream(FileMode.Create, FileAccess.Write);
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(s, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Returns new attribute objects on each call, so each root element gets its own xmlns
    /// declarations for the a, r and p prefixes. The array is passed as content and the XElement
    /// constructor flattens it into attributes.
    /// </summary>
    static object[] NsAttrs() =>
    [
        new XAttribute(XNamespace.Xmlns + "a", Ooxml.A),
        new XAttribute(XNamespace.Xmlns + "r", Ooxml.R),
        new XAttribute(XNamespace.Xmlns + "p", Ooxml.P)
    ];

    // ---------- Tema ----------
    static XElement Theme(TemplateDesign d)
    {
        // The twelve theme color slots in order. d.Colors is read by position, so it must hold at
        // least twelve hex values in this order; for example Colors[4] becomes accent1 and
        // Colors[10] becomes hlink. Fewer values make the Select below throw.
        string[] names = { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" };
        var scheme = new XElement(Ooxml.A + "clrScheme", new XAttribute("name", d.Name),
            names.Select((n, i) => new XElement(Ooxml.A + n, new XElement(Ooxml.A + "srgbClr", new XAttribute("val", d.Colors[i])))));
        // Only the Latin typeface is set from the design. The East Asian and complex-script faces
        // are written as empty strings.
        XElement Font(string name, string face) => new(Ooxml.A + name,
            new XElement(Ooxml.A + "latin", new XAttribute("typeface", face)),
            new XElement(Ooxml.A + "ea", new XAttribute("typeface", "")),
            new XElement(Ooxml.A + "cs", new XAttribute("typeface", "")));
        // Color transform child with a value in thousandths of a percent, so lumMod 110000 means
        // 110% luminance.
        XElement Mod(string name, int val) => new(Ooxml.A + name, new XAttribute("val", val));
        // Theme line style that uses phClr, so the line takes the color of whatever shape refers
        // to the style. The width is in EMU, and 12700 EMU is one point.
        XElement Line(int w) => new(Ooxml.A + "ln", new XAttribute("w", w), new XAttribute("cap", "flat"),
            new XAttribute("cmpd", "sng"), new XAttribute("algn", "ctr"),
            new XElement(Ooxml.A + "solidFill", PhColor()), new XElement(Ooxml.A + "prstDash", new XAttribute("val", "solid")),
            new XElement(Ooxml.A + "miter", new XAttribute("lim", 800000)));
        // Each of the four lists has three entries. Fill: a solid fill and two gradients. Line:
        // 6350, 12700 and 19050 EMU, which is 0.5, 1 and 1.5 pt. Effect: two empty lists and one
        // soft shadow. Background: two solid fills and a gradient. The shadow direction 5400000 is
        // in 60000ths of a degree, so it is 90°, straight down, at 63% opacity.
        var format = new XElement(Ooxml.A + "fmtScheme", new XAttribute("name", d.Name),
            new XElement(Ooxml.A + "fillStyleLst",
                new XElement(Ooxml.A + "solidFill", PhColor()),
                PhGradient((0, PhColor(Mod("lumMod", 110000), Mod("satMod", 105000), Mod("tint", 67000))),
                    (50000, PhColor(Mod("lumMod", 105000), Mod("satMod", 103000), Mod("tint", 73000))),
                    (100000, PhColor(Mod("lumMod", 105000), Mod("satMod", 109000), Mod("tint", 81000)))),
                PhGradient((0, PhColor(Mod("satMod", 103000), Mod("lumMod", 102000), Mod("tint", 94000))),
                    (50000, PhColor(Mod("satMod", 110000), Mod("lumMod", 100000), Mod("shade", 100000))),
                    (100000, PhColor(Mod("lumMod", 99000), Mod("satMod", 120000), Mod("shade", 78000))))),
            new XElement(Ooxml.A + "lnStyleLst", Line(6350), Line(12700), Line(19050)),
            new XElement(Ooxml.A + "effectStyleLst",
                new XElement(Ooxml.A + "effectStyle", new XElement(Ooxml.A + "effectLst")),
                new XElement(Ooxml.A + "effectStyle", new XElement(Ooxml.A + "effectLst")),
                new XElement(Ooxml.A + "effectStyle", new XElement(Ooxml.A + "effectLst",
                    new XElement(Ooxml.A + "outerShdw", new XAttribute("blurRad", 57150), new XAttribute("dist", 19050),
                        new XAttribute("dir", 5400000), new XAttribute("algn", "ctr"), new XAttribute("rotWithShape", 0),
                        new XElement(Ooxml.A + "srgbClr", new XAttribute("val", "000000"),
                            new XElement(Ooxml.A + "alpha", new XAttribute("val", 63000))))))),
            new XElement(Ooxml.A + "bgFillStyleLst",
                new XElement(Ooxml.A + "solidFill", PhColor()),
                new XElement(Ooxml.A + "solidFill", PhColor(Mod("tint", 95000), Mod("satMod", 170000))),
                PhGradient((0, PhColor(Mod("tint", 93000), Mod("satMod", 150000), Mod("shade", 98000), Mod("lumMod", 102000))),
                    (50000, PhColor(Mod("tint", 98000), Mod("satMod", 130000), Mod("shade", 90000), Mod("lumMod", 103000))),
                    (100000, PhColor(Mod("shade", 63000), Mod("satMod", 120000))))));
        // The major font (headings) and minor font (body) come from the design. objectDefaults and
        // extraClrSchemeLst are written empty.
        return new XElement(Ooxml.A + "theme", new XAttribute(XNamespace.Xmlns + "a", Ooxml.A), new XAttribute("name", d.Name),
            new XElement(Ooxml.A + "themeElements", scheme,
                new XElement(Ooxml.A + "fontScheme", new XAttribute("name", d.Name),
                    Font("majorFont", d.MajorFont), Font("minorFont", d.MinorFont)),
                format),
            new XElement(Ooxml.A + "objectDefaults"),
            new XElement(Ooxml.A + "extraClrSchemeLst"));
    }

    // ---------- Ana slayt ----------
    static XElement Master(TemplateDesign d, List<string> layoutRids)
    {
        // Decorations are added before the placeholders, so they come first in the shape tree and
        // draw behind the text. Their ids start at 100 and do not collide with the placeholder ids
        // 2 to 6 here.
        var tree = Tree();
        tree.Add(Decorations(d, "master"));
        // The title placeholder has no idx, and the body is idx 1. Title and Body are the
        // rectangles defined near the end of this class, with bottom anchoring for the title.
        tree.Add(Placeholder(2, "Başlık Yer Tutucusu 1", "title", null, Title, "b", "Asıl başlık stilini düzenlemek için tıklayın"));
        tree.Add(Placeholder(3, "Metin Yer Tutucusu 2", "body", 1, Body, null, null, BodyPrompt()));
        // The footer row sits at y 6356350 and is 365125 tall, so its bottom is 6721475, inside H.
        // Date spans 838200 to 3581400, the footer text spans 4038600 to 8153400, and the slide
        // number ends at 8610600 + 2743200 = 11353800 = W - 838200, matching the left margin.
        tree.Add(Placeholder(4, "Tarih Yer Tutucusu 3", "dt", 2, new Rect(838200, 6356350, 2743200, 365125), "ctr", null, null, smallTarget: true));
        tree.Add(Placeholder(5, "Alt Bilgi Yer Tutucusu 4", "ftr", 3, new Rect(4038600, 6356350, 4114800, 365125), "ctr", null, null, smallTarget: true, align: "ctr"));
        // field: true replaces the prompt with a slide-number field paragraph, and align "r"
        // right-aligns it within the quarter-size style.
        tree.Add(Placeholder(6, "Slayt Numarası Yer Tutucusu 5", "sldNum", 4, new Rect(8610600, 6356350, 2743200, 365125), "ctr", null, null, smallTarget: true, align: "r", field: true));
        // For dark designs the map swaps roles: bg1 uses dk1 and tx1 uses lt1, so styles that name
        // tx1 or bg1 get light text on a dark background while the theme colors stay the same. For
        // "gece", bg1 becomes 101827 and tx1 becomes F8FAFC. The local names stand for the
        // bg1/tx1/bg2/tx2 targets.
        string lt1 = d.Dark ? "dk1" : "lt1", tx1 = d.Dark ? "lt1" : "dk1", lt2 = d.Dark ? "dk2" : "lt2", tx2 = d.Dark ? "lt2" : "dk2";
        return new XElement(Ooxml.P + "sldMaster", NsAttrs(),
            new XElement(Ooxml.P + "cSld", Background(d, "master"), tree),
            new XElement(Ooxml.P + "clrMap", new XAttribute("bg1", lt1), new XAttribute("tx1", tx1), new XAttribute("bg2", lt2), new XAttribute("tx2", tx2),
                Enumerable.Range(1, 6).Select(i => new XAttribute("accent" + i, "accent" + i)),
                new XAttribute("hlink", "hlink"), new XAttribute("folHlink", "folHlink")),
            new XElement(Ooxml.P + "sldLayoutIdLst",
                layoutRids.Select((rid, i) => new XElement(Ooxml.P + "sldLayoutId", new XAttribute("id", (uint)(2147483649 + i)), new XAttribute(Ooxml.R + "id", rid)))),
            new XElement(Ooxml.P + "txStyles", TitleStyle(d), BodyStyle(d), OtherStyle()));
    }

    /// <summary>
    /// Shape-tree root with group id 1 and an all-zero transform, followed by the content. XElement
    /// flattens nested sequences and ignores nulls, so callers can pass Decorations results,
    /// Footers().Elements() or null placeholders.
    /// </summary>
    static XElement Tree(params object[] content) => new(Ooxml.P + "spTree",
        new XElement(Ooxml.P + "nvGrpSpPr",
            new XElement(Ooxml.P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
            new XElement(Ooxml.P + "cNvGrpSpPr"), new XElement(Ooxml.P + "nvPr")),
        new XElement(Ooxml.P + "grpSpPr", new XElement(Ooxml.A + "xfrm",
            new XElement(Ooxml.A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
            new XElement(Ooxml.A + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0)),
            new XElement(Ooxml.A + "chOff", new XAttribute("x", 0), new XAttribute("y", 0)),
            new XElement(Ooxml.A + "chExt", new XAttribute("cx", 0), new XAttribute("cy", 0)))),
        content);

    /// <summary>
    /// Five prompt paragraphs for outline levels 0 to 4. A new array is built on each call because
    /// an XElement can have only one parent.
    /// </summary>
    static XElement[] BodyPrompt() =>
    [
        Para("Asıl metin stillerini düzenlemek için tıklayın", 0),
        Para("İkinci düzey", 1), Para("Üçüncü düzey", 2), Para("Dördüncü düzey", 3), Para("Beşinci düzey", 4)
    ];

    /// <summary>
    /// A level-0 paragraph gets no pPr unless one is passed in; deeper levels get an lvl attribute.
    /// Every run is tagged tr-TR.
    /// </summary>
    static XElement Para(string text, int level, XElement? pPr = null) => new(Ooxml.A + "p",
        pPr ?? (level > 0 ? new XElement(Ooxml.A + "pPr", new XAttribute("lvl", level)) : null),
        new XElement(Ooxml.A + "r", new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR")),
            new XElement(Ooxml.A + "t", text)));

    /// <summary>
    /// The type "obj" omits the type attribute, and a null idx omits idx. smallTarget marks the
    /// shape quarter-size and, unless lstStyle is given, adds a 12 pt level-1 style in tx1 at 75%
    /// tint. A null rect omits both xfrm and geometry, so the position is inherited. Rect
    /// coordinates are truncated to long. noBodyPr writes a bare bodyPr; otherwise insets are
    /// 91440/45720 EMU (0.1/0.05 inch), and only text-holding types get normAutofit. Paragraph
    /// choice: explicit paragraphs, else a slide-number field, else the prompt, else one empty
    /// paragraph.
    /// </summary>
    static XElement Placeholder(int id, string name, string type, int? idx, Rect? rect, string? anchor, string? prompt,
        XElement[]? paragraphs = null, bool smallTarget = false, string? align = null, bool field = false, XElement? lstStyle = null,
        bool noBodyPr = false) => new(Ooxml.P + "sp",
        new XElement(Ooxml.P + "nvSpPr", new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)),
            new XElement(Ooxml.P + "cNvSpPr", new XElement(Ooxml.A + "spLocks", new XAttribute("noGrp", 1))),
            new XElement(Ooxml.P + "nvPr", new XElement(Ooxml.P + "ph",
                type == "obj" ? null : new XAttribute("type", type),
                idx != null ? new XAttribute("idx", idx.Value) : null,
                smallTarget ? new XAttribute("sz", "quarter") : null))),
        new XElement(Ooxml.P + "spPr", rect is Rect r
            ? new XElement(Ooxml.A + "xfrm", new XElement(Ooxml.A + "off", new XAttribute("x", (long)r.X), new XAttribute("y", (long)r.Y)),
                new XElement(Ooxml.A + "ext", new XAttribute("cx", (long)r.Width), new XAttribute("cy", (long)r.Height)))
            : null,
            rect == null ? null : new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", "rect"), new XElement(Ooxml.A + "avLst"))),
        new XElement(Ooxml.P + "txBody",
            noBodyPr ? new XElement(Ooxml.A + "bodyPr") : new XElement(Ooxml.A + "bodyPr",
                new XAttribute("vert", "horz"), new XAttribute("lIns", 91440), new XAttribute("tIns", 45720),
                new XAttribute("rIns", 91440), new XAttribute("bIns", 45720), new XAttribute("rtlCol", 0),
                anchor == null ? null : new XAttribute("anchor", anchor),
                (type is "title" or "ctrTitle" or "body" or "obj" or "subTitle")
                    ? new XElement(Ooxml.A + "normAutofit") : null),
            lstStyle ?? new XElement(Ooxml.A + "lstStyle", smallTarget
                ? new XElement(Ooxml.A + "lvl1pPr", align == null ? null : new XAttribute("algn", align),
                    new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 1200), new XElement(Ooxml.A + "solidFill",
                        new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "tx1"),
                            new XElement(Ooxml.A + "tint", new XAttribute("val", 75000)))))) : null),
            paragraphs ?? new[] { field
                ? new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "fld",
                        new XAttribute("id", "{B6F15528-21DE-4FAA-801E-634DDDAF4B2B}"), new XAttribute("type", "slidenum"),
                        new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR")),
                        new XElement(Ooxml.A + "t", "‹#›")),
                    new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR")))
                : prompt is null ? new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR")))
                : Para(prompt, 0) }));

    // ---------- Metin stilleri ----------
    static XElement TitleStyle(TemplateDesign d) => new(Ooxml.P + "titleStyle", new XElement(Ooxml.A + "lvl1pPr",
        new XAttribute("algn", "l"), new XAttribute("defTabSz", 914400), new XAttribute("rtl", 0), new XAttribute("eaLnBrk", 1),
        new XAttribute("latinLnBrk", 0), new XAttribute("hangingPunct", 1),
        new XElement(Ooxml.A + "lnSpc", new XElement(Ooxml.A + "spcPct", new XAttribute("val", 90000))),
        new XElement(Ooxml.A + "spcBef", new XElement(Ooxml.A + "spcPct", new XAttribute("val", 0))),
        new XElement(Ooxml.A + "buNone"),
        new XElement(Ooxml.A + "defRPr", new XAttribute("sz", d.Style is "satis" or "gunbatimi" ? 4000 : 4400), new XAttribute("kern", 1200),
            new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", TitleColor(d)))),
            new XElement(Ooxml.A + "latin", new XAttribute("typeface", "+mj-lt")),
            new XElement(Ooxml.A + "ea", new XAttribute("typeface", "+mj-ea")),
            new XElement(Ooxml.A + "cs", new XAttribute("typeface", "+mj-cs")))));

    /// <summary>
    /// Scheme color for title text, also used for cover text when the cover is not colored.
    /// kurumsal, doga and zarif always use tx2. teknoloji, zenmetix and satis use tx1 when Dark and
    /// tx2 when light. All other styles use tx1. TitleStyle above also uses 40 pt for satis and
    /// gunbatimi and 44 pt otherwise, with sizes in hundredths of a point.
    /// </summary>
    static string TitleColor(TemplateDesign d) => d.Style switch
    {
        "kurumsal" or "doga" or "zarif" => "tx2",
        "teknoloji" or "zenmetix" or "satis" => d.Dark ? "tx1" : "tx2",
        _ => "tx1"
    };

    /// <summary>
    /// Nine body levels. The left margin is 228600 + i × 457200 (0.25 inch plus 0.5 inch per
    /// level), and the hanging indent of -228600 puts each bullet 0.25 inch to the left of the
    /// text. Level 1 text starts at 228600 with its bullet at 0, and level 3 text starts at
    /// 1143000. Space before is 10 pt on level 1 and 5 pt below it. Bullets alternate between • and
    /// – by level parity and are colored accent1.
    /// </summary>
    static XElement BodyStyle(TemplateDesign d)
    {
        // One size per level index 0 to 8, which matches Range(0, 9): 28, 24 and 20 pt for the
        // first three levels, then 18 pt.
        int[] sizes = { 2800, 2400, 2000, 1800, 1800, 1800, 1800, 1800, 1800 };
        return new XElement(Ooxml.P + "bodyStyle", Enumerable.Range(0, 9).Select(i => new XElement(Ooxml.A + $"lvl{i + 1}pPr",
            new XAttribute("marL", 228600 + i * 457200), new XAttribute("indent", -228600), new XAttribute("algn", "l"),
            new XAttribute("defTabSz", 914400), new XAttribute("rtl", 0), new XAttribute("eaLnBrk", 1), new XAttribute("latinLnBrk", 0), new XAttribute("hangingPunct", 1),
            new XElement(Ooxml.A + "lnSpc", new XElement(Ooxml.A + "spcPct", new XAttribute("val", 90000))),
            new XElement(Ooxml.A + "spcBef", new XElement(Ooxml.A + "spcPts", new XAttribute("val", i == 0 ? 1000 : 500))),
            new XElement(Ooxml.A + "buClr", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "accent1"))),
            new XElement(Ooxml.A + "buFont", new XAttribute("typeface", "Arial")),
            new XElement(Ooxml.A + "buChar", new XAttribute("char", i % 2 == 0 ? "•" : "–")),
            new XElement(Ooxml.A + "defRPr", new XAttribute("sz", sizes[i]), new XAttribute("kern", 1200),
                new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "tx1"))),
                new XElement(Ooxml.A + "latin", new XAttribute("typeface", "+mn-lt")),
                new XElement(Ooxml.A + "ea", new XAttribute("typeface", "+mn-ea")),
                new XElement(Ooxml.A + "cs", new XAttribute("typeface", "+mn-cs"))))));
    }

    /// <summary>
    /// Style for text outside placeholders: margins of i × 457200 with no hanging indent, and 18 pt
    /// minor-font text in tx1 on every level.
    /// </summary>
    static XElement OtherStyle() => new(Ooxml.P + "otherStyle", new XElement(Ooxml.A + "defPPr",
            new XElement(Ooxml.A + "defRPr", new XAttribute("lang", "tr-TR"))),
        Enumerable.Range(0, 9).Select(i => new XElement(Ooxml.A + $"lvl{i + 1}pPr", new XAttribute("marL", i * 457200),
            new XAttribute("algn", "l"), new XAttribute("defTabSz", 914400),
            new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 1800), new XAttribute("kern", 1200),
                new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "tx1"))),
                new XElement(Ooxml.A + "latin", new XAttribute("typeface", "+mn-lt")),
                new XElement(Ooxml.A + "ea", new XAttribute("typeface", "+mn-ea")),
                new XElement(Ooxml.A + "cs", new XAttribute("typeface", "+mn-cs"))))));

    /// <summary>
    /// Same shape as OtherStyle, plus direction and line-break attributes. Build places it in the
    /// presentation part as the package-wide default.
    /// </summary>
    static XElement DefaultTextStyle() => new(Ooxml.P + "defaultTextStyle", new XElement(Ooxml.A + "defPPr",
            new XElement(Ooxml.A + "defRPr", new XAttribute("lang", "tr-TR"))),
        Enumerable.Range(0, 9).Select(i => new XElement(Ooxml.A + $"lvl{i + 1}pPr", new XAttribute("marL", i * 457200),
            new XAttribute("algn", "l"), new XAttribute("defTabSz", 914400), new XAttribute("rtl", 0), new XAttribute("eaLnBrk", 1),
            new XAttribute("latinLnBrk", 0), new XAttribute("hangingPunct", 1),
            new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 1800), new XAttribute("kern", 1200),
                new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "tx1"))),
                new XElement(Ooxml.A + "latin", new XAttribute("typeface", "+mn-lt")),
                new XElement(Ooxml.A + "ea", new XAttribute("typeface", "+mn-ea")),
                new XElement(Ooxml.A + "cs", new XAttribute("typeface", "+mn-cs"))))));

    // ---------- Düzenler ----------
    static IEnumerable<XElement> Layouts(TemplateDesign d)
    {
        // Styles whose title slide gets a colored or dark cover, from Background or from a
        // full-width block in Decorations. On these covers the title text is light (lt1).
        bool mastersBg = d.Style is "kurumsal" or "bolunmus" or "gunbatimi" or "teknoloji" or "satis" or "zenmetix" or "okyanus";
        // bolunmus is excluded because its colored block ends at y 3560000, while the subtitle
        // starts at 3602038 on the plain background below it. Its subtitle therefore keeps the
        // dark tx1 styling.
        bool accentCover = mastersBg && d.Style != "bolunmus";
        string coverTextColor = mastersBg ? "lt1" : TitleColor(d);
        // The title layout hides master shapes (hideMaster true) and supplies its own decorations
        // and background. The 60 pt centered title is bottom-anchored. On an accent cover the
        // subtitle is lt1 at 90% opacity; otherwise it is tx1 lightened with lumMod 75% and lumOff
        // 25%.
        yield return Layout("title", "Başlık Slaydı", Tree(Decorations(d, "title"),
            Placeholder(2, "Başlık 1", "ctrTitle", null, new Rect(1524000, 1122363, 9144000, 2387600), "b", "Asıl başlık stilini düzenlemek için tıklayın",
                lstStyle: new XElement(Ooxml.A + "lstStyle", new XElement(Ooxml.A + "lvl1pPr", new XAttribute("algn", "ctr"),
                    new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 6000), new XElement(Ooxml.A + "solidFill",
                        new XElement(Ooxml.A + "schemeClr", new XAttribute("val", coverTextColor))))))),
            Placeholder(3, "Alt Başlık 2", "subTitle", 1, new Rect(1524000, 3602038, 9144000, 1655762), null, "Asıl alt başlık stilini düzenlemek için tıklayın",
                lstStyle: new XElement(Ooxml.A + "lstStyle", new XElement(Ooxml.A + "lvl1pPr",
                    new XAttribute("marL", 0), new XAttribute("indent", 0), new XAttribute("algn", "ctr"), new XElement(Ooxml.A + "buNone"), new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 2400),
                        new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", accentCover ? "lt1" : "tx1"),
                            accentCover ? new XElement(Ooxml.A + "alpha", new XAttribute("val", 90000)) : new XElement(Ooxml.A + "lumMod", new XAttribute("val", 75000)),
                            accentCover ? null : new XElement(Ooxml.A + "lumOff", new XAttribute("val", 25000)))))))),
            Footers().Elements()), true, Background(d, "title"));
        // Neither placeholder has a rect, and both use a bare bodyPr, so their position and
        // text-frame settings come from the master.
        yield return Layout("obj", "Başlık ve İçerik", Tree(
            Placeholder(2, "Başlık 1", "title", null, null, null, "Asıl başlık stilini düzenlemek için tıklayın", noBodyPr: true),
            Placeholder(3, "İçerik Yer Tutucusu 2", "obj", 1, null, null, null, BodyPrompt(), noBodyPr: true),
            Footers().Elements()));
        // Decorations with "section" yield only the vertical bar added at the end of Decorations.
        // The title here is 60 pt and bottom-anchored, and the body below it is 24 pt tx1 with no
        // bullets.
        yield return Layout("secHead", "Bölüm Üst Bilgisi", Tree(Decorations(d, "section"),
            Placeholder(2, "Başlık 1", "title", null, new Rect(831850, 1709738, 10515600, 2852737), "b", "Asıl başlık stilini düzenlemek için tıklayın",
                lstStyle: new XElement(Ooxml.A + "lstStyle", new XElement(Ooxml.A + "lvl1pPr", new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 6000))))),
            Placeholder(3, "Metin Yer Tutucusu 2", "body", 1, new Rect(831850, 4589463, 10515600, 1500187), null, "Asıl metin stillerini düzenlemek için tıklayın", lstStyle: ListStyle(2400, bullets: false, color: "tx1")),
            Footers().Elements()));
        // Two equal columns, each 5181600 wide. The left one starts at 838200 and the right one at
        // 6172200, which leaves a 152400 gap; the right edge is 11353800, the same as the master
        // body.
        yield return Layout("twoObj", "İki İçerik", Tree(
            Placeholder(2, "Başlık 1", "title", null, null, null, "Asıl başlık stilini düzenlemek için tıklayın", noBodyPr: true),
            Placeholder(3, "İçerik Yer Tutucusu 2", "obj", 1, new Rect(838200, 1825625, 5181600, 4351338), null, null, BodyPrompt()),
            Placeholder(4, "İçerik Yer Tutucusu 3", "obj", 2, new Rect(6172200, 1825625, 5181600, 4351338), null, null, BodyPrompt()),
            Footers().Elements()));
        // The headers are bold, unbulleted and bottom-anchored. Each content box starts at
        // 2505075, which is exactly the header's y 1681163 plus its height 823912.
        yield return Layout("twoTxTwoObj", "Karşılaştırma", Tree(
            Placeholder(2, "Başlık 1", "title", null, new Rect(839788, 365125, 10515600, 1325563), null, "Asıl başlık stilini düzenlemek için tıklayın"),
            Placeholder(3, "Metin Yer Tutucusu 2", "body", 1, new Rect(839788, 1681163, 5157787, 823912), "b", "Asıl metin stillerini düzenlemek için tıklayın", lstStyle: ListStyle(2400, align: "l", bullets: false, bold: true)),
            Placeholder(4, "İçerik Yer Tutucusu 3", "obj", 2, new Rect(839788, 2505075, 5157787, 3684588), null, null, BodyPrompt()),
            Placeholder(5, "Metin Yer Tutucusu 4", "body", 3, new Rect(6172200, 1681163, 5183188, 823912), "b", "Asıl metin stillerini düzenlemek için tıklayın", lstStyle: ListStyle(2400, align: "l", bullets: false, bold: true)),
            Placeholder(6, "İçerik Yer Tutucusu 5", "obj", 4, new Rect(6172200, 2505075, 5183188, 3684588), null, null, BodyPrompt()),
            Footers().Elements()));
        // Only a title with inherited geometry, plus the footers.
        yield return Layout("titleOnly", "Yalnızca Başlık", Tree(
            Placeholder(2, "Başlık 1", "title", null, null, null, "Asıl başlık stilini düzenlemek için tıklayın", noBodyPr: true),
            Footers().Elements()));
        // Footers().Elements() unwraps the three footer placeholders (idx 10 to 12, quarter size,
        // no position, bare bodyPr) from a throwaway container so they can be passed as tree
        // content.
        yield return Layout("blank", "Boş", Tree(Footers().Elements()));
        // The title and a 16 pt text column share the left 3932237-wide strip, and the picture
        // placeholder fills the right side from x 5183188.
        yield return Layout("picTx", "Resimli Başlık", Tree(
            Placeholder(2, "Başlık 1", "title", null, new Rect(839788, 457200, 3932237, 1600200), "b", "Asıl başlık stilini düzenlemek için tıklayın",
                lstStyle: new XElement(Ooxml.A + "lstStyle", new XElement(Ooxml.A + "lvl1pPr", new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 3200))))),
            Placeholder(3, "Resim Yer Tutucusu 2", "pic", 1, new Rect(5183188, 987425, 6172200, 4873625), null, null,
                lstStyle: new XElement(Ooxml.A + "lstStyle", new XElement(Ooxml.A + "lvl1pPr", new XAttribute("marL", 0), new XAttribute("indent", 0),
                    new XElement(Ooxml.A + "buNone"), new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 3200))))),
            Placeholder(4, "Metin Yer Tutucusu 3", "body", 2, new Rect(839788, 2057400, 3932237, 3811588), null, "Asıl metin stillerini düzenlemek için tıklayın", lstStyle: ListStyle(1600, bullets: false)),
            Footers().Elements()));
    }

    /// <summary>
    /// A scheme color with optional transforms, so Scheme("accent1", ("alpha", 15000)) gives
    /// accent1 at 15% opacity.
    /// </summary>
    static XElement Scheme(string name, params (string M, int V)[] mods) =>
        new(Ooxml.A + "schemeClr", new XAttribute("val", name), mods.Select(m => new XElement(Ooxml.A + m.M, new XAttribute("val", m.V))));
    /// <summary>
    /// Wraps a single color in a solid fill.
    /// </summary>
    static XElement Solid(XElement color) => new(Ooxml.A + "solidFill", color);
    /// <summary>
    /// The angle is in 60000ths of a degree: 0 runs left to right, 2700000 is 45° and 5400000 is
    /// 90°, top to bottom. Stop positions run from 0 to 100000.
    /// </summary>
    static XElement Gradient(int angle, params (int Pos, XElement Color)[] stops) => new(Ooxml.A + "gradFill", new XAttribute("rotWithShape", 1),
        new XElement(Ooxml.A + "gsLst", stops.Select(s => new XElement(Ooxml.A + "gs", new XAttribute("pos", s.Pos), s.Color))),
        new XElement(Ooxml.A + "lin", new XAttribute("ang", angle), new XAttribute("scaled", 0)));

    /// <summary>Düzene özel arka plan; null ise ana slayttan gelir.</summary>
    static XElement? Background(TemplateDesign d, string where)
    {
        // Arms are tested in order, so style-specific master arms such as okyanus, rapor and doga
        // must stay above the (_, "master") fallback. (style, _) arms apply to both master and
        // title. Every master gets a fill, with bg1 as the fallback. A title with no matching arm
        // gets null and keeps the master background; for example pastel's title is lt2 and its
        // master is bg1.
        XElement? fill = (d.Style, where) switch
        {
            ("kurumsal", "title") => Gradient(5400000, (0, Scheme("dk2")), (100000, Scheme("dk2", ("lumMod", 75000)))),
            ("gunbatimi", "title") => Gradient(2700000, (0, Scheme("accent1")), (100000, Scheme("accent2"))),
            ("satis", "title") => Solid(Scheme("accent1")),
            ("zenmetix", "title") => Gradient(2700000, (0, Scheme("accent1")), (100000, Scheme("accent2"))),
            ("okyanus", "master") => Gradient(5400000, (0, Scheme("dk2")), (100000, Scheme("dk1"))),
            ("okyanus", "title") => Gradient(2700000, (0, Scheme("accent2", ("lumMod", 60000))), (55000, Scheme("dk2")), (100000, Scheme("dk1"))),
            ("karbon", "title") => Gradient(2700000, (0, Scheme("dk2")), (100000, Scheme("dk1"))),
            ("pastel", "title") => Solid(Scheme("lt2")),
            ("gece", _) => Gradient(5400000, (0, Scheme("dk2")), (100000, Scheme("dk1"))),
            ("teknoloji", _) => Gradient(2700000, (0, Scheme("dk2")), (100000, Scheme("dk1"))),
            ("zarif", _) => Solid(Scheme("lt1")),
            ("cam", _) => Gradient(2700000, (0, Scheme("dk2")), (100000, Scheme("dk1"))),
            ("rapor", "master") => Solid(Scheme("lt2")),
            ("doga", "master") => Solid(Scheme("lt2")),
            (_, "master") => new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "bg1"))),
            _ => null
        };
        // With no fill, no bg element is produced, and the null passed into Layout's cSld is
        // ignored.
        return fill == null ? null : new XElement(Ooxml.P + "bg",
            new XElement(Ooxml.P + "bgPr", fill, new XElement(Ooxml.A + "effectLst")));
    }

    // ---------- Dekoratif şekiller: renk şeması %100 tema renkleriyle ----------
    static XElement Shape(string name, string preset, long x, long y, long w, long h, XElement? fill,
        XElement? line = null, long rot = 0) => new(Ooxml.P + "sp",
        new XElement(Ooxml.P + "nvSpPr",
            new XElement(Ooxml.P + "cNvPr", new XAttribute("id", _decorId++), new XAttribute("name", name)),
            new XElement(Ooxml.P + "cNvSpPr"), new XElement(Ooxml.P + "nvPr", new XAttribute("userDrawn", 1))),
        new XElement(Ooxml.P + "spPr",
            new XElement(Ooxml.A + "xfrm", rot == 0 ? null : new XAttribute("rot", rot),
                new XElement(Ooxml.A + "off", new XAttribute("x", x), new XAttribute("y", y)),
                new XElement(Ooxml.A + "ext", new XAttribute("cx", w), new XAttribute("cy", h))),
            new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", preset), new XElement(Ooxml.A + "avLst")),
            fill ?? new XElement(Ooxml.A + "noFill"), line ?? new XElement(Ooxml.A + "ln", new XElement(Ooxml.A + "noFill"))));

    /// <summary>
    /// A solid outline of the given width in EMU; 19050 is 1.5 pt and 6350 is 0.5 pt.
    /// </summary>
    static XElement LineOf(XElement color, int width) => new(Ooxml.A + "ln",
        new XAttribute("w", width), new XElement(Ooxml.A + "solidFill", color));

    /// <summary>
    /// Shapes are chosen by Style and by where ("master" or "title"). An unmatched style, such as
    /// "bos", yields none. Since this is an iterator and Shape takes _decorId as it builds each
    /// element, ids are assigned when the parent XElement consumes the sequence, not when this
    /// method is called.
    /// </summary>
    static IEnumerable<XElement> Decorations(TemplateDesign d, string where)
    {
        // Bölüm üst bilgisinde yalnızca aşağıdaki çubuk çizilir.
        var style = where == "section" ? null : d.Style;
        switch (style)
        {
            // The master gets a 76200-tall strip along the bottom edge. The title slide's short
            // line is centered, because 5181600 + 1828800 / 2 = 6096000 = W / 2, and its bottom
            // strip is twice as tall.
            case "sade":
                if (where == "master")
                    yield return Shape("Alt şerit", "rect", 0, H - 76200, W, 76200, Solid(Scheme("accent1")));
                else
                {
                    yield return Shape("Çizgi", "rect", 5181600, 3540000, 1828800, 50800, Solid(Scheme("accent1")));
                    yield return Shape("Alt şerit", "rect", 0, H - 152400, W, 152400, Solid(Scheme("accent1")));
                }
                break;

            // A dark band 228600 wide with a gold line right beside it at x 228600. On the title
            // slide the line spans 1524000 to 10668000, exactly the width of the title
            // placeholder.
            case "kurumsal":
                if (where == "master")
                {
                    yield return Shape("Sol şerit", "rect", 0, 0, 228600, H, Solid(Scheme("dk2")));
                    yield return Shape("Altın çizgi", "rect", 228600, 0, 38100, H, Solid(Scheme("accent2")));
                }
                else
                    yield return Shape("Altın çizgi", "rect", 1524000, 3540000, 9144000, 25400, Solid(Scheme("accent2")));
                break;

            // Translucent accent circles partly pushed off the slide through negative coordinates,
            // so only arcs show in the corners.
            case "gece":
                if (where == "master")
                {
                    yield return Shape("Daire", "ellipse", 10820400, -685800, 2057400, 2057400, Solid(Scheme("accent1", ("alpha", 15000))));
                    yield return Shape("Alt çizgi", "rect", 838200, 6218000, 10515600, 12700, Solid(Scheme("accent1", ("alpha", 60000))));
                }
                else
                {
                    yield return Shape("Büyük daire", "ellipse", 8763000, -1828800, 5486400, 5486400, Solid(Scheme("accent1", ("alpha", 12000))));
                    yield return Shape("Daire", "ellipse", -1371600, 4572000, 3200400, 3200400, Solid(Scheme("accent2", ("alpha", 14000))));
                    yield return Shape("Çizgi", "rect", 5181600, 3540000, 1828800, 38100, Solid(Scheme("accent1")));
                }
                break;

            // The master gets a 114300-tall accent1-to-accent2 band across the top. The title
            // slide gets faint lt1 circles over its gradient background.
            case "gunbatimi":
                if (where == "master")
                    yield return GradientBand(0, 0, W, 114300, "accent1", "accent2");
                else
                {
                    yield return Shape("Daire", "ellipse", 9448800, 4114800, 4114800, 4114800, Solid(Scheme("lt1", ("alpha", 12000))));
                    yield return Shape("Daire", "ellipse", -1143000, -1143000, 2743200, 2743200, Solid(Scheme("lt1", ("alpha", 10000))));
                }
                break;

            // big selects larger leaves for the title slide. Both ellipses are offset from the
            // bottom-right corner and overflow it; the first big leaf starts at x = W - 3200400 =
            // 8991600 and is 4114800 wide, so 914400 hangs past the right edge.
            case "doga":
            {
                bool big = where == "title";
                yield return Shape("Yaprak", "ellipse", W - (big ? 3200400 : 1828800), H - (big ? 2286000 : 1143000),
                    big ? 4114800 : 2286000, big ? 3200400 : 1600200, Solid(Scheme("accent1", ("alpha", 25000))));
                yield return Shape("Yaprak", "ellipse", W - (big ? 2057400 : 1143000), H - (big ? 1600200 : 800100),
                    big ? 3200400 : 1828800, big ? 2286000 : 1143000, Solid(Scheme("accent2", ("alpha", 35000))));
                break;
            }

            // Master lines are inset 457200 on each side (width W - 914400). The title frame runs
            // from 457200 to 6400800 = H - 457200. The inner frame is inset 571500 on every side:
            // 571500 + 11049000 = W - 571500 and 571500 + 5715000 = H - 571500.
            case "zarif":
                if (where == "master")
                {
                    yield return Shape("Üst çizgi", "rect", 457200, 228600, W - 914400, 9525, Solid(Scheme("accent1")));
                    yield return Shape("Alt çizgi", "rect", 457200, H - 238125, W - 914400, 9525, Solid(Scheme("accent1")));
                }
                else
                {
                    yield return Shape("Çerçeve", "rect", 457200, 457200, W - 914400, 5943600, null, LineOf(Scheme("accent1"), 19050));
                    yield return Shape("İç çerçeve", "rect", 571500, 571500, 11049000, 5715000, null, LineOf(Scheme("accent1"), 6350));
                }
                break;

            // Slanted parallelogram strips: two small ones at the top right of the master, and on
            // the title slide three longer ones across the bottom and top, some starting
            // off-slide.
            case "teknoloji":
                if (where == "master")
                {
                    yield return Shape("Şerit", "parallelogram", 9448800, 0, 2971800, 304800, Solid(Scheme("accent1", ("alpha", 70000))));
                    yield return Shape("Şerit", "parallelogram", 10363200, 380000, 1828800, 76200, Solid(Scheme("accent2")));
                }
                else
                {
                    yield return Shape("Şerit", "parallelogram", -914400, 5486400, 7315200, 457200, Solid(Scheme("accent1", ("alpha", 80000))));
                    yield return Shape("Şerit", "parallelogram", 4572000, 6019800, 9144000, 152400, Solid(Scheme("accent2")));
                    yield return Shape("Şerit", "parallelogram", 5791200, 457200, 7315200, 76200, Solid(Scheme("accent1")));
                }
                break;

            // The corner triangle is a 2286000 square flush with the bottom-right corner. It is
            // rotated 10800000, which is 180°, so its right angle sits in that corner.
            case "satis":
                if (where == "master")
                {
                    yield return Shape("Kare", "rect", 457200, 685800, 228600, 685800, Solid(Scheme("accent1")));
                }
                else
                {
                    yield return Shape("Çizgi", "rect", 4724400, 3540000, 2743200, 57150, Solid(Scheme("lt1")));
                    yield return Shape("Köşe", "rtTriangle", W - 2286000, H - 2286000, 2286000, 2286000,
                        Solid(Scheme("accent2")), rot: 10800000);
                }
                break;

            // The master paints a 1828800-tall lt1 header area with a thin accent line just below
            // it at y 1828800. The title slide shows only a full-height accent block on the left.
            case "rapor":
                if (where == "master")
                {
                    yield return Shape("Başlık alanı", "rect", 0, 0, W, 1828800, Solid(Scheme("lt1")));
                    yield return Shape("Başlık çizgisi", "rect", 0, 1828800, W, 28575, Solid(Scheme("accent1")));
                }
                else
                    yield return Shape("Sol blok", "rect", 0, 0, 457200, H, Solid(Scheme("accent1")));
                break;

            // s scales both size and offset by 1.6 on the title slide. The first circle is placed
            // at about -731520 and is about 2194560 across there, against -457200 and 1371600
            // elsewhere. Products are truncated to long. Each circle uses a different accent at
            // 70% opacity.
            case "egitim":
            {
                double s = where == "title" ? 1.6 : 1.0;
                yield return Shape("Daire", "ellipse", -(long)(457200 * s), -(long)(457200 * s), (long)(1371600 * s), (long)(1371600 * s), Solid(Scheme("accent1", ("alpha", 70000))));
                yield return Shape("Daire", "ellipse", W - (long)(914400 * s), -(long)(304800 * s), (long)(1143000 * s), (long)(1143000 * s), Solid(Scheme("accent2", ("alpha", 70000))));
                yield return Shape("Daire", "ellipse", W - (long)(685800 * s), H - (long)(685800 * s), (long)(1143000 * s), (long)(1143000 * s), Solid(Scheme("accent3", ("alpha", 70000))));
                yield return Shape("Daire", "ellipse", -(long)(304800 * s), H - (long)(609600 * s), (long)(914400 * s), (long)(914400 * s), Solid(Scheme("accent4", ("alpha", 70000))));
                break;
            }

            // The master band is only 3048000 wide, a quarter of W, and 76200 tall, at the
            // top-left corner.
            case "zenmetix":
                if (where == "master")
                    yield return GradientBand(0, 0, 3048000, 76200, "accent1", "accent2");
                else
                {
                    yield return Shape("Daire", "ellipse", 8534400, -1828800, 5486400, 5486400, Solid(Scheme("lt1", ("alpha", 10000))));
                    yield return Shape("Daire", "ellipse", -1371600, 4114800, 4114800, 4114800, Solid(Scheme("lt1", ("alpha", 8000))));
                }
                break;

            // Blob takes x, y, a diameter, an accent name and the center opacity in thousandths of
            // a percent. Its radial fill fades to fully transparent at 70% of the way out from the
            // center. The title slide's first blob uses H as its diameter.
            case "aurora":
                if (where == "master")
                {
                    yield return Blob("Işık", 9448800, -1371600, 3657600, "accent1", 30000);
                    yield return Blob("Işık", -1371600, 4572000, 3200400, "accent3", 24000);
                }
                else
                {
                    yield return Blob("Işık", 7162800, -2743200, H, "accent1", 45000);
                    yield return Blob("Işık", -2286000, 2743200, 6400800, "accent2", 38000);
                    yield return Blob("Işık", 8534400, 3657600, 5029200, "accent3", 35000);
                }
                break;

            // The title slide adds a rounded panel with a 9% lt1 fill and a 28% lt1 outline. It
            // spans 1219200 to 10972800 = W - 1219200, so it is centered horizontally.
            case "cam":
                if (where == "master")
                {
                    yield return Blob("Işık", 8991600, -1828800, 4572000, "accent1", 45000);
                    yield return Blob("Işık", -1828800, 4114800, 4114800, "accent2", 35000);
                }
                else
                {
                    yield return Blob("Işık", 6705600, -3200400, 7315200, "accent1", 60000);
                    yield return Blob("Işık", -2743200, 2286000, 6858000, "accent2", 50000);
                    yield return Shape("Cam panel", "roundRect", 1219200, 914400, 9753600, 5029200,
                        Solid(Scheme("lt1", ("alpha", 9000))), LineOf(Scheme("lt1", ("alpha", 28000)), 12700));
                }
                break;

            // A single accent square on the master. On the title slide the line (5638800 + 457200)
            // and the dot (5981700 + 114300) both center on 6096000 = W / 2.
            case "minimal":
                if (where == "master")
                    yield return Shape("Nokta", "rect", 838200, 228600, 228600, 228600, Solid(Scheme("accent1")));
                else
                {
                    yield return Shape("Çizgi", "rect", 5638800, 3560000, 914400, 38100, Solid(Scheme("accent1")));
                    yield return Shape("Nokta", "rect", 5981700, 762000, 228600, 228600, Solid(Scheme("accent1")));
                }
                break;

            // A 45720-tall gradient band runs along the master's bottom edge, with a glow blob at
            // the top right. The title slide's band spans 4267200 to 7924800 and is centered on W
            // / 2.
            case "neon":
                if (where == "master")
                {
                    yield return GradientBand(0, H - 45720, W, 45720, "accent1", "accent2");
                    yield return Blob("Işıltı", 9906000, -1371600, 3200400, "accent1", 22000);
                }
                else
                {
                    yield return Blob("Işıltı", -1828800, -1828800, 5486400, "accent1", 35000);
                    yield return Blob("Işıltı", 8534400, 3200400, 5486400, "accent2", 35000);
                    yield return GradientBand(4267200, 3560000, 3657600, 45720, "accent1", "accent2");
                }
                break;

            // Soft translucent circles in several accents, mostly overflowing the corners; the
            // fourth one sits 1600200 above the bottom edge.
            case "pastel":
                if (where == "master")
                {
                    yield return Shape("Daire", "ellipse", 10820400, -914400, 2286000, 2286000, Solid(Scheme("accent1", ("alpha", 35000))));
                    yield return Shape("Daire", "ellipse", 11506200, 914400, 914400, 914400, Solid(Scheme("accent3", ("alpha", 45000))));
                }
                else
                {
                    yield return Shape("Daire", "ellipse", -1143000, -1143000, 3657600, 3657600, Solid(Scheme("accent1", ("alpha", 45000))));
                    yield return Shape("Daire", "ellipse", 9448800, 3886200, 4114800, 4114800, Solid(Scheme("accent2", ("alpha", 40000))));
                    yield return Shape("Daire", "ellipse", 8077200, 457200, 1143000, 1143000, Solid(Scheme("accent3", ("alpha", 55000))));
                    yield return Shape("Daire", "ellipse", 1371600, H - 1600200, 685800, 685800, Solid(Scheme("accent4", ("alpha", 50000))));
                }
                break;

            // Right triangles rotated 10800000 (180°) in the master's top-right corner and
            // 16200000 (270°) on the title slide. The unrotated third triangle fills the top-left
            // corner.
            case "geometrik":
                if (where == "master")
                {
                    yield return Shape("Üçgen", "rtTriangle", 10820400, 0, 1371600, 1371600, Solid(Scheme("accent1")), rot: 10800000);
                    yield return Shape("Üçgen", "rtTriangle", 11506200, 0, 685800, 685800, Solid(Scheme("accent2")), rot: 10800000);
                }
                else
                {
                    yield return Shape("Üçgen", "rtTriangle", 7620000, 2286000, 4572000, 4572000, Solid(Scheme("accent1")), rot: 16200000);
                    yield return Shape("Üçgen", "rtTriangle", 9448800, 4114800, 2743200, 2743200, Solid(Scheme("accent2")), rot: 16200000);
                    yield return Shape("Üçgen", "rtTriangle", 0, 0, 2286000, 2286000, Solid(Scheme("accent3", ("alpha", 70000))));
                }
                break;

            // The title block covers the top 3560000 with accent1 fading to 75% luminance. The
            // accent2 bar sits on its lower edge, centered because 5410200 + 685800 = 6096000.
            case "bolunmus":
                if (where == "master")
                    yield return Shape("Sütun", "rect", 0, 0, 114300, H, Solid(Scheme("accent1")));
                else
                {
                    yield return Shape("Renk bloğu", "rect", 0, 0, W, 3560000, Gradient(0,
                        (0, Scheme("accent1")), (100000, Scheme("accent1", ("lumMod", 75000)))));
                    yield return Shape("Vurgu", "rect", 5410200, 3560000, 1371600, 76200, Solid(Scheme("accent2")));
                }
                break;

            // The waves start left of the slide and are wider than W (for example -457200 with W +
            // 914400), so their ends fall outside both side edges.
            case "dalga":
                if (where == "master")
                {
                    yield return Shape("Dalga", "wave", -457200, H - 457200, W + 914400, 685800, Gradient(0,
                        (0, Scheme("accent1", ("alpha", 85000))), (100000, Scheme("accent2", ("alpha", 85000)))));
                }
                else
                {
                    yield return Shape("Dalga", "wave", -914400, H - 1828800, W + 1828800, 2286000, Gradient(0,
                        (0, Scheme("accent2", ("alpha", 55000))), (100000, Scheme("accent1", ("alpha", 55000)))));
                    yield return Shape("Dalga", "wave", -457200, H - 1143000, W + 914400, 1600200, Gradient(0,
                        (0, Scheme("accent1")), (100000, Scheme("accent2"))));
                }
                break;

            // Translucent wave shapes along the bottom, plus one blob on the title slide; the
            // backgrounds come from the okyanus arms in Background.
            case "okyanus":
                if (where == "master")
                    yield return Shape("Dalga", "wave", -457200, H - 304800, W + 914400, 457200, Solid(Scheme("accent1", ("alpha", 35000))));
                else
                {
                    yield return Blob("Işık", 7620000, -2286000, 6400800, "accent2", 35000);
                    yield return Shape("Dalga", "wave", -914400, H - 1371600, W + 1828800, 1828800, Solid(Scheme("accent1", ("alpha", 30000))));
                    yield return Shape("Dalga", "wave", -457200, H - 914400, W + 914400, 1371600, Solid(Scheme("accent2", ("alpha", 35000))));
                }
                break;

            // A short accent tab on the master's left edge. The title slide adds two full-height
            // slanted strips on the right and a line at the same height as the other title
            // dividers.
            case "karbon":
                if (where == "master")
                    yield return Shape("Vurgu", "rect", 0, 571500, 152400, 1143000, Solid(Scheme("accent1")));
                else
                {
                    yield return Shape("Şerit", "parallelogram", 9677400, 0, 1600200, H, Solid(Scheme("accent1", ("alpha", 90000))));
                    yield return Shape("Şerit", "parallelogram", 11049000, 0, 914400, H, Solid(Scheme("accent2", ("alpha", 85000))));
                    yield return Shape("Çizgi", "rect", 4724400, 3560000, 2743200, 45720, Solid(Scheme("accent1")));
                }
                break;
        }

        // Added after the switch, and only for the section layout, where style was forced to null.
        // Every style except "bos" gets the accent bar at x 609600 spanning y 3200400 to 4572000.
        if (where == "section" && d.Style != "bos")
            yield return Shape("Çubuk", "rect", 609600, 3200400, 76200, 1371600, Solid(Scheme("accent1")));
    }

    /// <summary>Bulanık ışık lekesi: merkezden kenara doğru saydamlaşan dairesel renk geçişli elips
    /// (gerçek bulanıklık efekti kullanılmadan).</summary>
    static XElement Blob(string name, long x, long y, long size, string color, int alpha) =>
        Shape(name, "ellipse", x, y, size, size, new XElement(Ooxml.A + "gradFill", new XAttribute("rotWithShape", 1),
            new XElement(Ooxml.A + "gsLst",
                new XElement(Ooxml.A + "gs", new XAttribute("pos", 0), Scheme(color, ("alpha", alpha))),
                new XElement(Ooxml.A + "gs", new XAttribute("pos", 70000), Scheme(color, ("alpha", 0)))),
            new XElement(Ooxml.A + "path", new XAttribute("path", "circle"),
                new XElement(Ooxml.A + "fillToRect", new XAttribute("l", 50000), new XAttribute("t", 50000), new XAttribute("r", 50000), new XAttribute("b", 50000)))));

    /// <summary>
    /// A rectangle filled with a left-to-right (angle 0) gradient between two scheme colors.
    /// </summary>
    static XElement GradientBand(long x, long y, long w, long h, string from, string to) =>
        Shape("Renk şeridi", "rect", x, y, w, h, Gradient(0, (0, Scheme(from)), (100000, Scheme(to))));

    /// <summary>
    /// The colors in each entry follow the slot order in Theme, so the fifth value is accent1. The
    /// flag before the last value is Dark, which is true for gece, teknoloji, cam, neon, okyanus
    /// and karbon and selects the swapped color map in Master. The final string is the Style key
    /// matched by Background, Decorations, TitleColor and Layouts.
    /// </summary>
    public static readonly IReadOnlyList<TemplateDesign> BuiltIn =
    [
        new("bos", "Boş Sunum", "Beyaz, sade",
            new[] { "000000", "FFFFFF", "44546A", "E7E6E6", "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47", "0563C1", "954F72" },
            "Segoe UI Semibold", "Segoe UI", false, "bos"),
        new("sade", "Sade Mavi", "Beyaz zemin, mavi vurgular",
            new[] { "1F2937", "FFFFFF", "1E3A8A", "EEF2FF", "2563EB", "0EA5E9", "F59E0B", "10B981", "8B5CF6", "EF4444", "2563EB", "7C3AED" },
            "Segoe UI Semibold", "Segoe UI", false, "sade"),
        new("kurumsal", "Kurumsal", "Lacivert şerit, ciddi",
            new[] { "1B2533", "FFFFFF", "1F3B5F", "E8EDF3", "1F3B5F", "C8A04B", "4F7CAC", "6B8F71", "9C6B98", "D96C4F", "1F3B5F", "6B4C8C" },
            "Calibri", "Calibri", false, "kurumsal"),
        new("gece", "Gece", "Koyu zemin, turkuaz vurgu",
            new[] { "101827", "F8FAFC", "1E293B", "CBD5E1", "22D3EE", "A78BFA", "F472B6", "FBBF24", "34D399", "60A5FA", "67E8F9", "C4B5FD" },
            "Segoe UI Semibold", "Segoe UI", true, "gece"),
        new("gunbatimi", "Gün Batımı", "Turuncudan pembeye renk geçişi",
            new[] { "2D1B2E", "FFFFFF", "7A2E4E", "FFF1EB", "F97316", "EC4899", "8B5CF6", "FBBF24", "14B8A6", "EF4444", "EC4899", "8B5CF6" },
            "Segoe UI Black", "Segoe UI", false, "gunbatimi"),
        new("doga", "Doğa", "Yeşil tonlar, yumuşak",
            new[] { "1F3A2B", "FFFFFF", "2F5D3A", "F1F5EC", "4D7C3A", "9BBF4B", "D4A373", "6B9080", "E9C46A", "A3B18A", "2F5D3A", "6B9080" },
            "Candara", "Candara", false, "doga"),
        new("zarif", "Zarif", "Krem zemin, altın çizgiler, tırnaklı yazı",
            new[] { "2B2620", "FFFDF8", "5A4632", "F5EFE3", "B08D57", "7A5C3E", "8C9A84", "A35D4E", "4F6D7A", "C9A66B", "7A5C3E", "4F6D7A" },
            "Georgia", "Constantia", false, "zarif"),
        new("teknoloji", "Teknoloji", "Koyu mavi, neon vurgular",
            new[] { "0B1220", "E6F1FF", "0F2744", "9FB3C8", "00E5FF", "7C4DFF", "00E676", "FF4081", "FFD740", "40C4FF", "00E5FF", "7C4DFF" },
            "Bahnschrift SemiBold", "Bahnschrift", true, "teknoloji"),
        new("satis", "Satış Sunumu", "Canlı kırmızı, güçlü başlıklar",
            new[] { "1A1A1A", "FFFFFF", "3A3A3A", "F4F4F4", "D62828", "F77F00", "FCBF49", "003049", "2A9D8F", "6D597A", "D62828", "003049" },
            "Segoe UI Black", "Segoe UI", false, "satis"),
        new("rapor", "Rapor", "Açık gri, düzenli, tablo ve grafiklere uygun",
            new[] { "222831", "FFFFFF", "393E46", "F2F4F7", "0F766E", "2563EB", "D97706", "7C3AED", "DC2626", "64748B", "0F766E", "7C3AED" },
            "Corbel", "Corbel", false, "rapor"),
        new("egitim", "Eğitim", "Renkli daireler, eğlenceli",
            new[] { "263238", "FFFFFF", "37474F", "FFF8E1", "FF7043", "29B6F6", "66BB6A", "FFCA28", "AB47BC", "EC407A", "1E88E5", "8E24AA" },
            "Trebuchet MS", "Trebuchet MS", false, "egitim"),
        new("zenmetix", "Zenmetix", "Mor renk geçişi, modern",
            new[] { "1E1B4B", "FFFFFF", "312E81", "EEF2FF", "4F46E5", "7C3AED", "06B6D4", "F59E0B", "10B981", "EC4899", "4F46E5", "7C3AED" },
            "Segoe UI Semibold", "Segoe UI", false, "zenmetix"),
        new("aurora", "Aurora", "Beyaz zemin, yumuşak renkli ışık lekeleri",
            new[] { "1E293B", "FFFFFF", "312E81", "F5F7FF", "6366F1", "EC4899", "14B8A6", "F59E0B", "8B5CF6", "0EA5E9", "6366F1", "8B5CF6" },
            "Segoe UI Semibold", "Segoe UI", false, "aurora"),
        new("cam", "Cam", "Koyu renk geçişi, buzlu cam panel",
            new[] { "0F172A", "FFFFFF", "1E1B4B", "C7D2FE", "818CF8", "F472B6", "22D3EE", "FBBF24", "34D399", "A78BFA", "A5B4FC", "F9A8D4" },
            "Segoe UI Semibold", "Segoe UI", true, "cam"),
        new("minimal", "Minimal", "Bol beyaz alan, büyük yazı, tek vurgu rengi",
            new[] { "111111", "FFFFFF", "111111", "F4F4F4", "FF5A36", "111111", "6B7280", "F59E0B", "0EA5E9", "10B981", "FF5A36", "6B7280" },
            "Segoe UI Light", "Segoe UI", false, "minimal"),
        new("neon", "Neon", "Siyah zemin, parlak renk çizgileri",
            new[] { "09090B", "FAFAFA", "18181B", "A1A1AA", "E879F9", "22D3EE", "A3E635", "FB7185", "FACC15", "818CF8", "22D3EE", "E879F9" },
            "Segoe UI Semibold", "Segoe UI", true, "neon"),
        new("pastel", "Pastel", "Krem zemin, yumuşak yuvarlak şekiller",
            new[] { "3F3D56", "FFFDF7", "3F3D56", "FFF4E6", "FF8A80", "4DB6AC", "FFB74D", "9575CD", "64B5F6", "81C784", "FF8A80", "9575CD" },
            "Segoe UI Semibold", "Segoe UI", false, "pastel"),
        new("geometrik", "Geometrik", "Cesur üçgenler ve renk blokları",
            new[] { "0B2545", "FFFFFF", "13315C", "EEF4ED", "13315C", "F4A259", "8DA9C4", "5B8E7D", "BC4B51", "134074", "13315C", "BC4B51" },
            "Bahnschrift SemiBold", "Bahnschrift", false, "geometrik"),
        new("bolunmus", "Bölünmüş", "Üstü renkli kapak, sade ve ferah içerik",
            new[] { "1F2937", "FFFFFF", "0F766E", "F0FDFA", "0F766E", "F97316", "0EA5E9", "84CC16", "6366F1", "E11D48", "0F766E", "6366F1" },
            "Segoe UI Semibold", "Segoe UI", false, "bolunmus"),
        new("dalga", "Dalga", "Alt kısımda renk dalgaları",
            new[] { "1E293B", "FFFFFF", "0C4A6E", "F0F9FF", "0284C7", "06B6D4", "22C55E", "F59E0B", "8B5CF6", "EF4444", "0284C7", "8B5CF6" },
            "Segoe UI Semibold", "Segoe UI", false, "dalga"),
        new("okyanus", "Okyanus", "Turkuazdan derin maviye renk geçişi",
            new[] { "082F49", "FFFFFF", "0C4A6E", "BAE6FD", "38BDF8", "2DD4BF", "FDE68A", "F472B6", "A78BFA", "4ADE80", "7DD3FC", "5EEAD4" },
            "Segoe UI Semibold", "Segoe UI", true, "okyanus"),
        new("karbon", "Karbon", "Antrasit zemin, turuncu vurgu",
            new[] { "18181B", "F4F4F5", "27272A", "A1A1AA", "F97316", "FACC15", "38BDF8", "4ADE80", "F43F5E", "A78BFA", "FB923C", "FDE047" },
            "Bahnschrift SemiBold", "Bahnschrift", true, "karbon")
    ];

    /// <summary>
    /// Master title and body rectangles. Both start at x 838200 and end at 11353800 = W - 838200.
    /// The body runs from 1825625 down to 6176963, above the footer row at 6356350.
    /// </summary>
    static readonly Rect Title = new(838200, 365125, 10515600, 1325563);
    static readonly Rect Body = new(838200, 1825625, 10515600, 4351338);

    /// <summary>
    /// Shape ids for decorations start at 100 and rise by one for each decoration built. The
    /// counter is static and never reset, so ids keep growing across Build calls while staying
    /// above placeholder ids 1 to 12.
    /// </summary>
    static int _decorId = 100;

    /// <summary>Tema biçim listeleri için yer tutucu renk (phClr), isteğe bağlı renk dönüşümleriyle.</summary>
    static XElement PhColor(params XElement[] mods) => new(Ooxml.A + "schemeClr",
        new XAttribute("val", "phClr"), mods);

    /// <summary>Yer tutucu renk duraklarından dikey doğrusal renk geçişi.</summary>
    static XElement PhGradient(params (int Pos, XElement Color)[] stops) => new(Ooxml.A + "gradFill", new XAttribute("rotWithShape", 1),
        new XElement(Ooxml.A + "gsLst", stops.Select(s => new XElement(Ooxml.A + "gs", new XAttribute("pos", s.Pos), s.Color))),
        new XElement(Ooxml.A + "lin", new XAttribute("ang", 5400000), new XAttribute("scaled", 0)));

    /// <summary>Slayt düzeni kökü; hideMaster ana slayt şekillerini gizler, bg düzene özel arka plandır.</summary>
    static XElement Layout(string type, string name, XElement tree, bool hideMaster = false, XElement? bg = null) => new(Ooxml.P + "sldLayout", NsAttrs(),
        new XAttribute("type", type), new XAttribute("preserve", 1), hideMaster ? new XAttribute("showMasterSp", 0) : null,
        new XElement(Ooxml.P + "cSld", new XAttribute("name", name), bg, tree),
        new XElement(Ooxml.P + "clrMapOvr", new XElement(Ooxml.A + "masterClrMapping")));

    /// <summary>Tarih, alt bilgi ve slayt numarası yer tutucuları; alt öğeleri düzenlere eklenir.</summary>
    static XElement Footers() =>
        new("x", Placeholder(10, "Tarih Yer Tutucusu", "dt", 10, null, null, null, null, true, null, false, null, true),
            Placeholder(11, "Alt Bilgi Yer Tutucusu", "ftr", 11, null, null, null, null, true, null, false, null, true),
            Placeholder(12, "Slayt Numarası Yer Tutucusu", "sldNum", 12, null, null, null, null, true, null, true, null, true));

    /// <summary>
    /// Level-1 override for a placeholder. With bullets it uses the body's 228600 margin and
    /// -228600 indent; without bullets both are 0 and buNone is set. The size is in hundredths of a
    /// point (2400 is 24 pt). bold adds b=1, and a null color leaves the inherited one.
    /// </summary>
    static XElement ListStyle(int size, string align = "l", bool bullets = true, string? color = null, bool bold = false) =>
        new(Ooxml.A + "lstStyle", new XElement(Ooxml.A + "lvl1pPr", new XAttribute("marL", bullets ? 228600 : 0),
            new XAttribute("indent", bullets ? -228600 : 0), new XAttribute("algn", align), bullets ? null : new XElement(Ooxml.A + "buNone"),
            new XElement(Ooxml.A + "defRPr", new XAttribute("sz", size), bold ? new XAttribute("b", 1) : null,
                color == null ? null : new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", color))))));
}
