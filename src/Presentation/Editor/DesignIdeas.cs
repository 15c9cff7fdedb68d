/*
 * Builds a gallery of layout suggestions for one slide, each a named action that rewrites a slide
 * XML root in place. For reads the slide once: it skips shapes the gallery added earlier, picks
 * out the title, subtitle, body and picture, and keeps their shape ids. It then chooses which
 * ideas fit: cover slides get their own five and nothing else, while other slides get picture,
 * SmartArt, panel and background ideas. Each action first runs Reset, which removes everything
 * named with Prefix, the slide background and the text styling, and only then applies its own
 * layout. Shapes are looked up by id in the root each action receives, so a missing shape (id -1)
 * turns every step that uses it into a no-op.
 */
namespace Zenmetix.App.Modules.Presentation.Editor;

using System.Windows;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

/// <summary>
/// "Daha fazla tasarım fikri" galerisi: her fikir seçili slaytın gerçek içeriğinden (başlık, alt başlık, gövde,
/// resim) seçilir. Fikirlerin eklediği öğeler <see cref="Prefix"/> ile adlandırılır; bir fikir uygulanmadan önce
/// önceki fikrin öğeleri ve zemini düşürülür.
/// </summary>
public static class DesignIdeas
{
    /// <summary>
    /// Marks every shape an idea adds. Analysis skips these shapes, Reset deletes them, and Back
    /// uses them to find where to insert the next one.
    /// </summary>
    private const string Prefix = "Tasarım: ";

    /// <summary>
    /// Returns the ideas in display order. Nothing is changed until an idea's action is invoked
    /// with a root.
    /// </summary>
    public static List<DesignIdea> For(PptxDocument doc, ImageCache images, SlidePart slide)
    {
        var root = doc.SlideRoot(slide);
        RenderContext.For(doc, images, slide);
        var size = doc.SlideSize;
        // Fikirlerin ürettiği öğeler (Prefix) slaytta varsa yok sayılır,
        // aşağıdaki düzen analizi bu öğelerin var olmadığı gerçek halden okuyabilsin diye.
        var drawables = Ooxml.Drawables(ShapeOps.Tree(root)).Where(s => !ShapeOps.Name(s).StartsWith(Prefix, StringComparison.Ordinal)).ToList();
        // The first title or centered-title placeholder is used. Later ones are ignored.
        var title = drawables.FirstOrDefault(s => PhType(s) is "title" or "ctrTitle");
        var subtitle = drawables.FirstOrDefault(s => PhType(s) == "subTitle");
        // The body needs at least one non-empty paragraph, so an empty body placeholder counts as
        // no content.
        var content = drawables.FirstOrDefault(s => s.Name.LocalName == "sp" && PhType(s) is "body" or "obj" && Paragraphs(s).Count > 0);
        // Pictures that carry media are excluded, so only still images get cropped and
        // repositioned.
        var picture = drawables.FirstOrDefault(s => s.Name.LocalName == "pic" && !PptxDocument.IsMedia(s, out _));
        // A slide counts as a cover if it has a centered title or any subtitle placeholder.
        var cover = drawables.Any(s => PhType(s) == "ctrTitle") || subtitle is not null;
        // -1 stands for "absent". ShapeById returns null for it, and Place and FillPicture then do
        // nothing.
        var titleId = title is null ? -1 : ShapeOps.Id(title);
        var subtitleId = subtitle is null ? -1 : ShapeOps.Id(subtitle);
        var bodyId = content is null ? -1 : ShapeOps.Id(content);
        var pictureId = picture is null ? -1 : ShapeOps.Id(picture);
        // Paragraphs are read once, here, from the slide as it is now. The SmartArt ideas build
        // from this captured list, not from the root they are later applied to.
        var items = content is null ? [] : Paragraphs(content);
        var ideas = new List<DesignIdea>();
        var W = size.Width;
        var H = size.Height;
        // Cover slides return only the five cover ideas. The picture, SmartArt and background
        // ideas below are never offered for them.
        if (cover && title is not null)
        {
            ideas.Add(Idea("Koyu kapak", ColoredCover));
            ideas.Add(Idea("Renk geçişi", GradientCover));
            ideas.Add(Idea("Sol panel", Panel));
            ideas.Add(Idea("Alt bant", Band));
            ideas.Add(Idea("Çerçeve", Frame));
            return ideas;
        }
        if (picture is not null)
        {
            ideas.Add(Idea("Tam ekran resim", FullPicture));
            // Each pass makes its own lambda with its own copy of left, so the two ideas mirror
            // each other.
            foreach (var left in (bool[])[true, false])
            {
                ideas.Add(Idea(left ? "Resim solda" : "Resim sağda", r =>
                {
                    // The picture takes one half of the slide, and FillPicture crops it to that
                    // half's aspect ratio.
                    FillPicture(ShapeById(r, pictureId), slide, new Rect(left ? 0 : W * 0.5, 0, W * 0.5, H));
                    // The text column sits in the other half. For example, 0.55W + 0.39W ends at
                    // 0.94W on the right side, and 0.06W + 0.39W ends at 0.45W on the left side,
                    // so the text never overlaps the picture.
                    var x = left ? W * 0.55 : W * 0.06;
                    Place(ShapeById(r, titleId), new Rect(x, H * 0.1, W * 0.39, H * 0.24), "dk2", "l", "b");
                    Place(ShapeById(r, bodyId), new Rect(x, H * 0.38, W * 0.39, H * 0.52), null, "l", "t");
                    Back(r, Box("Çizgi", "rect", new Rect(x, H * 0.355, W * 0.08, H * 0.008), Solid("accent1")));
                }));
            }
        }
        // SmartArt needs a title and at least two paragraphs. Each layout below also has limits on
        // the count of top-level items.
        if (title is not null && items.Count >= 2)
        {
            // Only level-0 paragraphs count toward the limits. For example, five level-0 items
            // with no sub-levels give Kartlar, Adımlar, Zaman çizelgesi and Döngü, but not
            // Başlıklı liste.
            var top = items.Where(i => i.lvl == 0).ToList();
            var area = new Rect(W * 0.07, H * 0.30, W * 0.86, H * 0.60);
            void Art(XElement r, string layout)
            {
                // The body shape is removed because its text now lives in the SmartArt.
                ShapeById(r, bodyId)?.Remove();
                Place(ShapeById(r, titleId), new Rect(W * 0.07, H * 0.06, W * 0.86, H * 0.18), null, "l", "b");
                var art = SmartArt.Build(r, SmartArt.Layouts.First(l => l.Id == layout), items, area);
                // The name is set after Build so the new frame carries the idea prefix before the
                // layout's display name, and Reset removes it with the other idea shapes.
                art.Descendants().First(e => e.Name.LocalName == "cNvPr")
                    .SetAttributeValue("name", Prefix + "SmartArt " + SmartArt.Layouts.First(l => l.Id == layout).Name);
                // The frame is appended at the end of the shape tree, so it is drawn above the
                // existing shapes.
                ShapeOps.Tree(r).Add(art);
            }
            ideas.Add(Idea("Kartlar", r => Art(r, "liste")));
            // Kartlar is always offered here. The other layouts are offered only when the item
            // count or nesting suits them.
            if (top.Count <= 6)
            {
                ideas.Add(Idea("Adımlar", r => Art(r, "ok")));
            }
            if (top.Count <= 7)
            {
                ideas.Add(Idea("Zaman çizelgesi", r => Art(r, "zaman")));
            }
            if (items.Any(i => i.lvl > 0))
            {
                ideas.Add(Idea("Başlıklı liste", r => Art(r, "dikey")));
            }
            if (top.Count is >= 3 and <= 6)
            {
                ideas.Add(Idea("Döngü", r => Art(r, "dongu")));
            }
        }
        // These three ideas move both the title and the body, so both must exist.
        if (title is not null && content is not null)
        {
            ideas.Add(Idea("Yan panel", r =>
            {
                // Panel shapes go through Back, so they sit behind the slide's own shapes. 5400000
                // is a 90° gradient angle in DrawingML's 60000ths of a degree.
                Back(r, Box("Panel", "rect", new Rect(0, 0, W * 0.36, H), Gradient("accent1", "dk2", 5400000)));
                Place(ShapeById(r, titleId), new Rect(W * 0.04, H * 0.2, W * 0.28, H * 0.6), "lt1", "l", "ctr");
                Place(ShapeById(r, bodyId), new Rect(W * 0.42, H * 0.14, W * 0.52, H * 0.74), null, "l", "ctr");
            }));
            ideas.Add(Idea("Başlık bandı", r =>
            {
                Back(r, Box("Bant", "rect", new Rect(0, 0, W, H * 0.24), Solid("dk2")));
                Back(r, Box("Çizgi", "rect", new Rect(0, H * 0.24, W, H * 0.012), Solid("accent2")));
                Place(ShapeById(r, titleId), new Rect(W * 0.06, H * 0.03, W * 0.88, H * 0.18), "lt1", "l", "ctr");
                Place(ShapeById(r, bodyId), new Rect(W * 0.07, H * 0.32, W * 0.86, H * 0.58), null, "l", "t");
            }));
            ideas.Add(Idea("Vurgu kutusu", r =>
            {
                // The adjust value sets the roundRect corner-radius guide for this box.
                Back(r, Box("Kutu", "roundRect", new Rect(W * 0.06, H * 0.28, W * 0.88, H * 0.62), Solid("lt2"), adjust: 6000));
                Back(r, Box("Şerit", "rect", new Rect(W * 0.06, H * 0.31, W * 0.008, H * 0.56), Solid("accent1")));
                Place(ShapeById(r, titleId), new Rect(W * 0.06, H * 0.06, W * 0.88, H * 0.18), "dk2", "l", "b");
                // The body box is inset from the card on every side, and its left edge starts just
                // past the accent stripe.
                Place(ShapeById(r, bodyId), new Rect(W * 0.1, H * 0.31, W * 0.8, H * 0.56), "dk1", "l", "ctr");
            }));
        }
        // The three background ideas and the original-layout idea are added for every slide that
        // is not a cover.
        ideas.Add(Idea("Koyu", r =>
        {
            Background(r, Solid("dk2"));
            Recolor(r, "lt1", titleId, bodyId, subtitleId);
        }));
        ideas.Add(Idea("Yumuşak ışıklar", r =>
        {
            Background(r, Solid("lt1"));
            // Both sides are sized from H, so the shapes stay circles. The negative offsets push
            // them partly off the slide.
            Back(r, Box("Işık", "ellipse", new Rect(W * 0.62, -H * 0.5, H * 1.1, H * 1.1), Blob("accent1", 32000)));
            Back(r, Box("Işık", "ellipse", new Rect(-H * 0.4, H * 0.45, H * 0.95, H * 0.95), Blob("accent2", 26000)));
            Recolor(r, "dk1", titleId, bodyId, subtitleId);
        }));
        ideas.Add(Idea("Renk geçişi zemin", r =>
        {
            Background(r, Gradient("accent1", "dk2", 2700000));
            Recolor(r, "lt1", titleId, bodyId, subtitleId);
        }));
        ideas.Add(Idea("Düzenin özgün hali", r =>
        {
            // Yer tutucuların slayttaki konumu düşürülür; yerleşimdeki konumlarına dönerler.
            foreach (var id in (int[])[titleId, subtitleId, bodyId])
            {
                var sh = ShapeById(r, id);
                var xf = sh?.Element(Ooxml.P + "spPr")?.Element(Ooxml.A + "xfrm");
                // Only placeholders lose their xfrm. A non-placeholder shape has no layout
                // position to fall back to.
                if (sh is not null && xf is not null && Placeholders.Ph(sh) is not null)
                {
                    xf.Remove();
                }
            }
        }));
        return ideas;

        // Because of Reset, applying ideas one after another does not stack their shapes or
        // backgrounds.
        DesignIdea Idea(string name, Action<XElement> apply) => new(name, r =>
        {
            Reset(r); // Önceki bir fikrin kendi öğeleri ve zemini önce düşürülür.
            apply(r);
        });

        // Reset undoes what the ideas add: shapes named with Prefix, the slide background, and the
        // lstStyle and anchor written by Place and Recolor. It does not restore positions set by
        // earlier ideas.
        void Reset(XElement r)
        {
            // ToList takes a snapshot first, so removing shapes does not disturb the enumeration.
            foreach (var shape in Ooxml.Drawables(ShapeOps.Tree(r)).Where(s => ShapeOps.Name(s).StartsWith(Prefix, StringComparison.Ordinal)).ToList())
            {
                shape.Remove();
            }
            // With no bg element, the slide shows the background inherited from its layout or
            // master.
            r.Element(Ooxml.P + "cSld")?.Element(Ooxml.P + "bg")?.Remove();
            foreach (var id in (int[])[titleId, subtitleId, bodyId])
            {
                var shape = ShapeById(r, id);
                if (shape is not null)
                {
                    ClearText(shape);
                }
            }
        }

        // Centered title and subtitle in light text on a dark solid background. The subtitle text
        // is drawn at 80% alpha.
        void ColoredCover(XElement r)
        {
            Background(r, Solid("dk2"));
            Place(ShapeById(r, titleId), new Rect(W * 0.1, H * 0.22, W * 0.8, H * 0.32), "lt1", "ctr", "b");
            Place(ShapeById(r, subtitleId), new Rect(W * 0.1, H * 0.6, W * 0.8, H * 0.2), "lt1", "ctr", "t", 80000);
            // The accent line is centered: it starts at W/2 − 0.06W and is 0.12W wide.
            Back(r, Box("Çizgi", "rect", new Rect(W / 2 - W * 0.06, H * 0.56, W * 0.12, H * 0.008), Solid("accent2")));
        }

        void GradientCover(XElement r)
        {
            // 2700000 gives a 45° linear gradient between the two accent colors.
            Background(r, Gradient("accent1", "accent2", 2700000));
            Place(ShapeById(r, titleId), new Rect(W * 0.1, H * 0.24, W * 0.8, H * 0.32), "lt1", "ctr", "b");
            Place(ShapeById(r, subtitleId), new Rect(W * 0.1, H * 0.6, W * 0.8, H * 0.2), "lt1", "ctr", "t", 85000);
            // Width and height are both W * 0.45, so the shape is a circle. At 12% alpha it reads
            // as a faint decoration that runs off the corner.
            Back(r, Box("Daire", "ellipse", new Rect(W * 0.72, -H * 0.3, W * 0.45, W * 0.45), Solid("lt1", 12000)));
            Back(r, Box("Daire", "ellipse", new Rect(-W * 0.12, H * 0.62, W * 0.3, W * 0.3), Solid("lt1", 10000)));
        }

        void Panel(XElement r)
        {
            // The gradient panel covers the left 46% of the slide. The title and subtitle, at
            // 0.05W to 0.42W, sit inside it in light text.
            Back(r, Box("Panel", "rect", new Rect(0, 0, W * 0.46, H), Gradient("accent1", "dk2", 5400000)));
            Back(r, Box("Daire", "ellipse", new Rect(W * 0.58, H * 0.18, H * 0.64, H * 0.64), Solid("accent2", 18000)));
            Back(r, Box("Daire", "ellipse", new Rect(W * 0.74, H * 0.5, H * 0.36, H * 0.36), Solid("accent1", 22000)));
            Place(ShapeById(r, titleId), new Rect(W * 0.05, H * 0.24, W * 0.37, H * 0.34), "lt1", "l", "b");
            Place(ShapeById(r, subtitleId), new Rect(W * 0.05, H * 0.62, W * 0.37, H * 0.2), "lt1", "l", "t", 85000);
        }

        // The accent band fills the bottom 36% of the slide, with a thin second-accent strip just
        // above it. The subtitle is moved onto the band in light text, while the title stays dark
        // on the light area.
        void Band(XElement r)
        {
            Background(r, Solid("lt1"));
            Back(r, Box("Bant", "rect", new Rect(0, H * 0.64, W, H * 0.36), Solid("accent1")));
            Back(r, Box("İnce bant", "rect", new Rect(0, H * 0.62, W, H * 0.02), Solid("accent2")));
            Place(ShapeById(r, titleId), new Rect(W * 0.08, H * 0.18, W * 0.84, H * 0.38), "dk1", "l", "b");
            Place(ShapeById(r, subtitleId), new Rect(W * 0.08, H * 0.7, W * 0.84, H * 0.2), "lt1", "l", "ctr");
        }

        void Frame(XElement r)
        {
            Background(r, Solid("lt2"));
            // The fill is null, so Box writes noFill and only the outline is drawn. The widths
            // 25400 and 6350 are 2 pt and 0.5 pt.
            Back(r, Box("Çerçeve", "rect", new Rect(W * 0.05, H * 0.08, W * 0.9, H * 0.84), null, Line("accent1", 25400)));
            // The inner frame is inset 0.015W and 0.025H from the outer one.
            Back(r, Box("İç çerçeve", "rect", new Rect(W * 0.065, H * 0.105, W * 0.87, H * 0.79), null, Line("accent1", 6350)));
            Place(ShapeById(r, titleId), new Rect(W * 0.12, H * 0.22, W * 0.76, H * 0.32), "dk2", "ctr", "b");
            Place(ShapeById(r, subtitleId), new Rect(W * 0.12, H * 0.58, W * 0.76, H * 0.2), "dk1", "ctr", "t", 75000);
        }

        void FullPicture(XElement r)
        {
            FillPicture(ShapeById(r, pictureId), slide, new Rect(0, 0, W, H));
            // The gradient runs downward from fully transparent dark to 75% alpha, which darkens
            // the lower part of the picture behind the title.
            Front(r, Box("Gölge", "rect", new Rect(0, H * 0.55, W, H * 0.45), Gradient("dk1", "dk1", 5400000, 0, 75000)));
            var heading = ShapeById(r, titleId);
            if (heading is not null)
            {
                Place(heading, new Rect(W * 0.06, H * 0.68, W * 0.88, H * 0.22), "lt1", "l", "b");
                // The title is moved to the end of the tree so that it draws above the shadow that
                // Front just appended.
                heading.Remove();
                ShapeOps.Tree(r).Add(heading);
            }
            ShapeById(r, bodyId)?.Remove();
        }
    }

    /// <summary>
    /// Joins all a:t runs of each paragraph and trims the result. The level comes from pPr lvl and
    /// defaults to 0. Blank paragraphs are dropped, and a shape without txBody gives an empty list.
    /// </summary>
    private static List<(string text, int lvl)> Paragraphs(XElement shape)
    {
        var body = shape.Element(Ooxml.P + "txBody");
        return body?.Elements(Ooxml.A + "p")
            .Select(p => (text: string.Concat(p.Descendants(Ooxml.A + "t").Select(t => t.Value)).Trim(), lvl: Ooxml.AttrInt(p.Element(Ooxml.A + "pPr"), "lvl") ?? 0))
            .Where(p => p.text.Length > 0).ToList() ?? [];
    }

    /// <summary>
    /// The alpha child is written only when a value is given. A null argument adds nothing to the
    /// XElement.
    /// </summary>
    private static XElement Scheme(string name, int? alpha = null) => new(Ooxml.A + "schemeClr",
        new XAttribute("val", name), alpha is { } a ? new XElement(Ooxml.A + "alpha", new XAttribute("val", a)) : null);

    private static XElement Solid(string color, int? alpha = null) => new(Ooxml.A + "solidFill", Scheme(color, alpha));

    /// <summary>
    /// Two stops, at 0 and 100000 (100%), give a linear gradient at the given angle. Each stop can
    /// have its own alpha.
    /// </summary>
    private static XElement Gradient(string from, string to, int angle, int? fromAlpha = null, int? toAlpha = null) => new(Ooxml.A + "gradFill",
        new XAttribute("rotWithShape", 1),
        new XElement(Ooxml.A + "gsLst",
            new XElement(Ooxml.A + "gs", new XAttribute("pos", 0), Scheme(from, fromAlpha)),
            new XElement(Ooxml.A + "gs", new XAttribute("pos", 100000), Scheme(to, toAlpha))),
        new XElement(Ooxml.A + "lin", new XAttribute("ang", angle), new XAttribute("scaled", 0)));

    /// <summary>
    /// A radial gradient whose fillToRect of 50% on every side centers it. The color fades from the
    /// given alpha to fully transparent at 70% of the radius.
    /// </summary>
    private static XElement Blob(string color, int alpha) => new(Ooxml.A + "gradFill",
        new XAttribute("rotWithShape", 1),
        new XElement(Ooxml.A + "gsLst",
            new XElement(Ooxml.A + "gs", new XAttribute("pos", 0), Scheme(color, alpha)),
            new XElement(Ooxml.A + "gs", new XAttribute("pos", 70000), Scheme(color, 0))),
        new XElement(Ooxml.A + "path", new XAttribute("path", "circle"),
            new XElement(Ooxml.A + "fillToRect", new XAttribute("l", 50000), new XAttribute("t", 50000), new XAttribute("r", 50000), new XAttribute("b", 50000))));

    private static XElement Line(string color, int width) => new(Ooxml.A + "ln", new XAttribute("w", width), Solid(color));

    /// <summary>
    /// Assumes cSld exists. Any existing bg is replaced, and the new one is put first, ahead of the
    /// shape tree, as the schema orders it.
    /// </summary>
    private static void Background(XElement root, XElement fill)
    {
        var csld = root.Element(Ooxml.P + "cSld")!;
        csld.Element(Ooxml.P + "bg")?.Remove();
        csld.AddFirst(new XElement(Ooxml.P + "bg", new XElement(Ooxml.P + "bgPr", fill, new XElement(Ooxml.A + "effectLst"))));
    }

    /// <summary>
    /// The id 0 is replaced by Back or Front. The Prefix name is what lets Reset and the analysis
    /// recognise the shape. With no fill or line given, both default to noFill.
    /// </summary>
    private static XElement Box(string name, string preset, Rect r, XElement? fill, XElement? line = null, int? adjust = null) => new(Ooxml.P + "sp",
        new XElement(Ooxml.P + "nvSpPr", new XElement(Ooxml.P + "cNvPr", new XAttribute("id", 0), new XAttribute("name", Prefix + name)), new XElement(Ooxml.P + "cNvSpPr"), new XElement(Ooxml.P + "nvPr")),
        new XElement(Ooxml.P + "spPr", new XElement(Ooxml.A + "xfrm", new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(r.X)), new XAttribute("y", Ooxml.Emu(r.Y))), new XElement(Ooxml.A + "ext", new XAttribute("cx", Ooxml.Emu(r.Width)), new XAttribute("cy", Ooxml.Emu(r.Height)))),
            new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", preset), new XElement(Ooxml.A + "avLst", adjust is { } a ? new XElement(Ooxml.A + "gd", new XAttribute("name", "adj"), new XAttribute("fmla", $"val {a}")) : null)),
            fill ?? new XElement(Ooxml.A + "noFill"), line ?? new XElement(Ooxml.A + "ln", new XElement(Ooxml.A + "noFill"))));

    /// <summary>
    /// Inserts after the tree's grpSpPr, or after the last prefixed sp if one exists. The first
    /// added shape therefore lands behind every slide shape, and each later one lands just above
    /// the previous one.
    /// </summary>
    private static void Back(XElement root, XElement shape)
    {
        var tree = ShapeOps.Tree(root);
        shape.Descendants().First(e => e.Name.LocalName == "cNvPr").SetAttributeValue("id", ShapeOps.NextId(root));
        tree.Elements().LastOrDefault(e => e.Name.LocalName == "grpSpPr" || (e.Name.LocalName == "sp" && ShapeOps.Name(e).StartsWith(Prefix, StringComparison.Ordinal)))!.AddAfterSelf(shape);
    }

    /// <summary>
    /// Appending puts the shape above everything currently in the tree.
    /// </summary>
    private static void Front(XElement root, XElement shape)
    {
        shape.Descendants().First(e => e.Name.LocalName == "cNvPr").SetAttributeValue("id", ShapeOps.NextId(root));
        ShapeOps.Tree(root).Add(shape);
    }

    /// <summary>
    /// Sets bounds even when the shape has no text. For a text shape it also sets the anchor and
    /// rewrites lstStyle with alignment and an optional color for levels 1 to 3 only. Deeper levels
    /// keep their inherited style.
    /// </summary>
    private static void Place(XElement? shape, Rect r, string? color, string align, string anchor, int? alpha = null)
    {
        if (shape is null)
        {
            return;
        }
        ShapeOps.SetBounds(shape, r);
        if (shape.Element(Ooxml.P + "txBody") is not { } tx)
        {
            return;
        }
        var bodyPr = tx.Element(Ooxml.A + "bodyPr");
        if (bodyPr is null)
        {
            bodyPr = new XElement(Ooxml.A + "bodyPr");
            // bodyPr is inserted first and lstStyle right after it, which is the child order
            // txBody requires.
            tx.AddFirst(bodyPr);
        }
        bodyPr.SetAttributeValue("anchor", anchor);
        var list = tx.Element(Ooxml.A + "lstStyle");
        if (list is null)
        {
            list = new XElement(Ooxml.A + "lstStyle");
            bodyPr.AddAfterSelf(list);
        }
        list.RemoveNodes();
        for (var i = 1; i <= 3; i++)
        {
            list.Add(new XElement(Ooxml.A + $"lvl{i}pPr", new XAttribute("algn", align), color is null ? null : new XElement(Ooxml.A + "defRPr", Solid(color, alpha))));
        }
    }

    /// <summary>
    /// Overwrites all lstStyle children with a color alone, so alignment written earlier by Place
    /// is lost. The ideas here call it only right after Reset.
    /// </summary>
    private static void Recolor(XElement root, string color, params int[] ids)
    {
        foreach (var shape in Ooxml.Drawables(ShapeOps.Tree(root)).Where(s => ids.Contains(ShapeOps.Id(s))))
        {
            if (shape.Element(Ooxml.P + "txBody") is not { } tx)
            {
                continue;
            }
            var list = tx.Element(Ooxml.A + "lstStyle");
            if (list is null)
            {
                list = new XElement(Ooxml.A + "lstStyle");
                (tx.Element(Ooxml.A + "bodyPr") ?? tx.Elements().First()).AddAfterSelf(list);
            }
            list.RemoveNodes();
            for (var i = 1; i <= 3; i++)
            {
                list.Add(new XElement(Ooxml.A + $"lvl{i}pPr", new XElement(Ooxml.A + "defRPr", Solid(color))));
            }
        }
    }

    /// <summary>
    /// Empties lstStyle and drops the anchor, which removes what Place and Recolor write. Size and
    /// position are not touched.
    /// </summary>
    private static void ClearText(XElement shape)
    {
        if (shape.Element(Ooxml.P + "txBody") is not { } tx)
        {
            return;
        }
        tx.Element(Ooxml.A + "lstStyle")?.RemoveNodes();
        tx.Element(Ooxml.A + "bodyPr")?.Attribute("anchor")?.Remove();
    }

    /// <summary>
    /// Moves the picture into the area, then crops it around the center to match the area's aspect
    /// ratio. If the blip does not resolve to an image part, only the bounds change.
    /// </summary>
    private static void FillPicture(XElement? pic, SlidePart slide, Rect area)
    {
        if (pic is null)
        {
            return;
        }
        ShapeOps.SetBounds(pic, area);
        var fill = pic.Element(Ooxml.P + "blipFill");
        var embed = fill?.Element(Ooxml.A + "blip")?.Attribute(Ooxml.R + "embed")?.Value;
        if (fill is null || embed is null || !slide.TryGetPartById(embed, out var part) || part is not ImagePart ip)
        {
            return;
        }
        var size = ShapeOps.ImagePixelSize(ip);
        // Math.Max(1, …) keeps a zero height from dividing by zero.
        var img = size.Width / Math.Max(1, size.Height);
        var slot = area.Width / Math.Max(1, area.Height);
        // Any earlier crop is removed, so the crop always comes from the full image.
        fill.Element(Ooxml.A + "srcRect")?.Remove();
        XElement rect;
        if (img > slot)
        {
            // Crop values are in thousandths of a percent. For example, a 16:9 image (1.778) in a
            // 480×540 slot (0.889) gives (1 − 0.5) / 2 = 25000, so 25% is cut from the left and
            // 25% from the right.
            var crop = (int)Math.Round((1 - slot / img) / 2 * 100000);
            rect = new XElement(Ooxml.A + "srcRect", new XAttribute("l", crop), new XAttribute("r", crop));
        }
        else
        {
            var crop = (int)Math.Round((1 - img / slot) / 2 * 100000);
            rect = new XElement(Ooxml.A + "srcRect", new XAttribute("t", crop), new XAttribute("b", crop));
        }
        // srcRect goes right after blip, matching the blipFill child order.
        fill.Element(Ooxml.A + "blip")!.AddAfterSelf(rect);
    }

    /// <summary>
    /// Returns null for shapes that are not placeholders.
    /// </summary>
    internal static string? PhType(XElement s) => Placeholders.Ph(s) is { } ph ? Placeholders.Type(ph) : null;
    /// <summary>
    /// A negative id short-circuits to null without searching.
    /// </summary>
    internal static XElement? ShapeById(XElement r, int id) => id >= 0 ? Ooxml.Drawables(ShapeOps.Tree(r)).FirstOrDefault(s => ShapeOps.Id(s) == id) : null;
}
