/*
 * Turns an indented bullet list into grouped, theme-colored OOXML shapes for one of eleven
 * layouts, and reads such groups back into bullets. ParseItems and FormatItems convert between
 * editor text and (Text, Level) items. Build and Shapes both send the items through Lay, which
 * switches on the layout id and places every shape through one shared Builder. Each item's shape
 * is named "Öğe {index} d{level}", and Read depends on that naming to recover the item order and
 * levels. FromDataModel rebuilds items and a matching layout from a diagram data part by walking
 * its parent-of connections.
 */
using System.Windows;
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>Built-in SmartArt layouts — each one generates grouped, theme-colored geometry from a bullet list. Hierarchy text is indentation.</summary>
public static class SmartArt
{
    /// <summary>
    /// Lay switches on the first value, the id, and FromDataModel looks layouts up by it. Build
    /// writes the second value, the name, into the group name after "SmartArt ", and Read matches
    /// on it. Read falls back to the first entry for an unknown name, so the order of this list
    /// matters.
    /// </summary>
    public static readonly IReadOnlyList<SmartArtLayout> Layouts =
    [
        new("liste", "Temel Blok Listesi", "Liste", "\uE80A", "Eşit önemdeki maddeler kutular halinde"),
        new("dikey", "Dikey Madde Listesi", "Liste", "\uE8FD", "Başlıklar ve altlarında maddeler"),
        new("islem", "Temel İşlem", "İşlem", "\uE72A", "Adımlar oklarla soldan sağa"),
        new("ok", "Ok İşlemi", "İşlem", "\uE76C", "Birbirine geçen ok adımlar"),
        new("zaman", "Zaman Çizelgesi", "İşlem", "\uE823", "Bir çizgi üzerinde olaylar"),
        new("dongu", "Temel Döngü", "Döngü", "\uE895", "Tekrarlanan adımlar daire üzerinde"),
        new("radyal", "Radyal", "Döngü", "\uE7C8", "Ortadaki fikre bağlı öğeler (ilk satır ortada)"),
        new("hiyerarsi", "Organizasyon Şeması", "Hiyerarşi", "\uE902", "Yönetici ve bağlı birimler (girintiyle)"),
        new("piramit", "Temel Piramit", "Piramit", "\uE7B5", "Temelden tepeye katmanlar"),
        new("venn", "Temel Venn", "İlişki", "\uE7C9", "Kesişen kümeler"),
        new("matris", "Temel Matris", "Matris", "\uE80A", "Dört çeyrek"),
    ];

    /// <summary>True for any SmartArt group we generated, also one a design idea added under its "Tasarım: " prefix.</summary>
    public static bool IsSmartArt(XElement shape) => shape.Name.LocalName == "grpSp" && GroupName(shape).StartsWith("SmartArt ", StringComparison.Ordinal);

    /// <summary>
    /// Only one leading "Tasarım: " is removed, so a group named "Tasarım: SmartArt X" is read as
    /// "SmartArt X".
    /// </summary>
    private static string GroupName(XElement group) => ShapeOps.Name(group) is var name && name.StartsWith("Tasarım: ", StringComparison.Ordinal) ? name["Tasarım: ".Length..] : name;

    /// <summary>Bullets with indentation levels — the text editing format.</summary>
    public static List<(string Text, int Level)> ParseItems(string text)
    {
        List<(string, int)> result = [];
        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.Trim().Length == 0) continue;
            // A tab counts as two columns and a space as one, and counting stops at the first
            // other character.
            int indent = 0;
            for (int i = 0; i < raw.Length && (raw[i] == '\t' || raw[i] == ' '); i++) indent += raw[i] == '\t' ? 2 : 1;
            // Level is half the indent, capped at 4. For example, "  - Alt" has indent 2 and gives
            // ("Alt", 1), and three tabs give indent 6 and level 3. Any run of leading '-', '•' or
            // '*' characters is dropped together with the surrounding spaces.
            result.Add((raw.Trim().TrimStart('-', '•', '*').Trim(), Math.Min(4, indent / 2)));
        }
        return result;
    }

    /// <summary>
    /// One tab per level, so ParseItems turns this text back into the same levels, since a tab
    /// counts as two columns.
    /// </summary>
    public static string FormatItems(IEnumerable<(string Text, int Level)> items) => string.Join("\r\n", items.Select(i => new string('\t', i.Level) + i.Text));

    /// <summary>Reconstructs the bullets and layout of a SmartArt group from its point labels ("Öğe n dL").</summary>
    public static (SmartArtLayout Layout, List<(string Text, int Level)> Items)? Read(XElement group)
    {
        if (!IsSmartArt(group)) return null;
        // Index 9 is the length of "SmartArt ", which IsSmartArt has already checked for.
        string name = GroupName(group)[9..];
        SmartArtLayout layout = Layouts.FirstOrDefault(l => l.Name == name) ?? Layouts[0];
        List<(int Index, string Text, int Level)> items = [];
        foreach (XElement shape in group.Elements().Where(e => e.Name.LocalName == "sp"))
        {
            // Decoration shapes ("Süs …") and connectors ("Bağlayıcı …") fail this pattern, so
            // only item boxes contribute.
            var match = System.Text.RegularExpressions.Regex.Match(ShapeOps.Name(shape), @"^Öğe (\d+) d(\d+)$");
            if (!match.Success) continue;
            // Paragraph texts are joined with spaces, so a box with several paragraphs comes back
            // as one item.
            string text = string.Join(" ", shape.Element(Ooxml.P + "txBody")?.Elements(Ooxml.A + "p").Select(p => string.Concat(p.Descendants(Ooxml.A + "t").Select(t => t.Value))) ?? []).Trim();
            // Removes the "• " prefix that the "dikey" layout adds to child rows, so a second
            // build does not double it.
            if (text.StartsWith("• ", StringComparison.Ordinal)) text = text[2..];
            items.Add((int.Parse(match.Groups[1].Value), text, int.Parse(match.Groups[2].Value)));
        }
        // Sorting by the index stored in the name restores the original bullet order, whatever the
        // z-order of the shapes.
        return (layout, items.OrderBy(i => i.Index).Select(i => (i.Text, i.Level)).ToList());
    }

    /// <summary>Accent theme palette used for single-color SmartArt.</summary>
    private static string Accent(int i) => $"accent{i % 6 + 1}";

    /// <summary>
    /// Picks a point size that fits the box height and the longest word and text. For a 200×100 box
    /// holding "Hello world", byHeight is 32×0.75 = 24 and byWidth is min(170/2.9, 440/6.38)×0.75 ≈
    /// 44, so the result is 24, which lies inside the 8–28 clamp.
    /// </summary>
    private static double FontFor(double boxW, double boxH, IEnumerable<string> texts)
    {
        // The floors of 4 characters and 3 letters keep very short or empty texts from producing
        // huge fonts.
        int longest = Math.Max(4, texts.DefaultIfEmpty("").Max(t => t.Length));
        // The result is 32% of the box height, converted from 96-per-inch units to points by
        // 72/96.
        double byHeight = boxH * 0.32 * 72 / 96;
        int longestWord = Math.Max(3, texts.SelectMany(t => t.Split(' ')).DefaultIfEmpty("").Max(w => w.Length));
        // approximate character width at ~0.58em; fit the longest word within 85% of the box
        double byWidth = Math.Min(boxW * 0.85 / (longestWord * 0.58), boxW * 2.2 / (longest * 0.58)) * 72 / 96;
        return Math.Clamp(Math.Min(byHeight, byWidth), 8d, 28d);
    }

    public static XElement Build(XElement slideRoot, SmartArtLayout layout, IReadOnlyList<(string Text, int Level)> items, Rect bounds)
    {
        // The builder starts one past the slide's next free id, so that free id goes to the group
        // and each child takes the ids after it.
        var b = new Builder(ShapeOps.NextId(slideRoot) + 1);
        int groupId = b.Next - 1;
        // An empty list becomes a single "Metin" box, and Lay relies on having at least one item.
        if (items.Count == 0) items = [("Metin", 0)];
        Lay(b, layout.Id, items, bounds);
        // chOff and chExt equal off and ext, so child shapes use slide coordinates with no
        // scaling.
        return new XElement(Ooxml.P + "grpSp",
            new XElement(Ooxml.P + "nvGrpSpPr", new XElement(Ooxml.P + "cNvPr", new XAttribute("id", groupId), new XAttribute("name", "SmartArt " + layout.Name)), new XElement(Ooxml.P + "cNvGrpSpPr"), new XElement(Ooxml.P + "nvPr")),
            new XElement(Ooxml.P + "grpSpPr", new XElement(Ooxml.A + "xfrm", new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(bounds.X)), new XAttribute("y", Ooxml.Emu(bounds.Y))), new XElement(Ooxml.A + "ext", new XAttribute("cx", Ooxml.Emu(bounds.Width)), new XAttribute("cy", Ooxml.Emu(bounds.Height))), new XElement(Ooxml.A + "chOff", new XAttribute("x", Ooxml.Emu(bounds.X)), new XAttribute("y", Ooxml.Emu(bounds.Y))), new XElement(Ooxml.A + "chExt", new XAttribute("cx", Ooxml.Emu(bounds.Width)), new XAttribute("cy", Ooxml.Emu(bounds.Height))))),
            b.Shapes);
    }

    private static void Lay(Builder b, string id, IReadOnlyList<(string Text, int Level)> items, Rect area)
    {
        // Each level-0 item keeps its index into the full list. Children uses these indices to
        // find the items that belong under it.
        List<(string, int, int)> top = items.Select((it, i) => (it.Text, it.Level, i)).Where(x => x.Item2 == 0).ToList();
        // With no level-0 item at all, every item becomes top-level, so n is never zero.
        if (top.Count == 0) top = items.Select((it, i) => (it.Text, 0, i)).ToList();
        int n = top.Count;
        switch (id)
        {
            case "dikey":
            {
                double gap = area.Height * 0.03;
                // The rows count each title once and each child once. Because a title is 1.6 rows
                // tall, the divisor is rows + 0.6n. Two titles with three children in a height of
                // 500 give rowH = 485/6.2 ≈ 78.
                int rows = n + items.Count(i => i.Level > 0);
                double rowH = (area.Height - gap * (n - 1)) / Math.Max(1, rows + n * 0.6);
                double y = area.Y;
                double fL = FontFor(area.Width, rowH * 1.6, top.Select(t => t.Item1));
                for (int k = 0; k < n; k++)
                {
                    var kids = Children(k);
                    double titleH = rowH * 1.6;
                    // Titles carry level 0 and their original index, so Read restores both.
                    b.Box("roundRect", new Rect(area.X, y, area.Width, titleH), top[k].Item1, top[k].Item3, 0, Accent(k), fL);
                    y += titleH;
                    foreach (var kid in kids)
                    {
                        // Child rows are indented by 4%, use a light fill and dark text, are
                        // anchored at the top, and store their own level.
                        b.Box("rect", new Rect(area.X + area.Width * 0.04, y, area.Width * 0.96, rowH), "• " + kid.Item1, kid.Item3, kid.Item2, Accent(k), fL * 0.75, true, 0, null, 1, "lt1", "t");
                        y += rowH;
                    }
                    y += gap;
                }
                break;
            }
            case "islem":
            {
                double arrow = area.Width * 0.06;
                // Each gap between boxes is 1.6 arrow widths. With a width of 1000 and three
                // steps, arrow is 60, the gaps are 96 and w = (1000−192)/3 ≈ 269.
                double w = (area.Width - arrow * 1.6 * (n - 1)) / n;
                double h = Math.Min(area.Height, w * 0.75);
                double y = area.Y + (area.Height - h) / 2;
                double fL = FontFor(w, h, top.Select(t => t.Item1));
                for (int i = 0; i < n; i++)
                {
                    double x = area.X + i * (w + arrow * 1.6);
                    b.Box("roundRect", new Rect(x, y, w, h), top[i].Item1, top[i].Item3, 0, Accent(i), fL);
                    // The arrow gets index −1, so it is named as a decoration and Read ignores it.
                    // It starts 0.3 arrow widths after the box, which centers it in the 1.6-wide
                    // gap.
                    if (i < n - 1) b.Box("rightArrow", new Rect(x + w + arrow * 0.3, y + h / 2 - arrow * 0.6, arrow, arrow * 1.2), "", -1, 0, Accent(i), fL, true);
                }
                break;
            }
            case "ok":
            {
                double overlap = 0.12;
                // Each shape starts at i×w×0.88, so the last one ends at w×(n−0.12(n−1)), which is
                // exactly the area width. For four steps, w = width/3.64.
                double w = area.Width / (n - (n - 1) * overlap);
                double h = Math.Min(area.Height, w * 0.45);
                double y = area.Y + (area.Height - h) / 2;
                double fL = FontFor(w * 0.7, h, top.Select(t => t.Item1));
                // The first step is a flat-backed homePlate and the rest are chevrons that nest
                // into it. The font uses 70% of the width because the pointed ends take the rest.
                for (int i = 0; i < n; i++) b.Box(i == 0 ? "homePlate" : "chevron", new Rect(area.X + i * w * (1 - overlap), y, w, h), top[i].Item1, top[i].Item3, 0, Accent(i), fL);
                break;
            }
            case "zaman":
            {
                double y = area.Y + area.Height / 2;
                b.Box("rightArrow", new Rect(area.X, y - area.Height * 0.04, area.Width, area.Height * 0.08), "", -1, 0, "accent1", 10, true);
                // Centers fall at slot×(i+0.75). The first is 0.75 slot from the left, and the
                // last is W−(n−0.25)×slot from the left, leaving the same 0.75 slot on the right.
                double slot = area.Width / (n + 0.5);
                double dot = Math.Min(slot * 0.25, area.Height * 0.08), boxW = slot * 0.95, boxH = area.Height * 0.32;
                double fL = FontFor(boxW, boxH, top.Select(t => t.Item1));
                for (int i = 0; i < n; i++)
                {
                    double x = area.X + slot * (i + 0.75);
                    b.Box("ellipse", new Rect(x - dot / 2, y - dot / 2, dot, dot), "", -1, 0, Accent(i), 10);
                    bool up = i % 2 == 0;
                    // Even items sit above the line and odd items below, alternating so that
                    // neighboring labels do not collide.
                    b.Box("roundRect", new Rect(x - boxW / 2, up ? y - dot - boxH : y + dot, boxW, boxH), top[i].Item1, top[i].Item3, 0, Accent(i), fL, true);
                }
                break;
            }
            case "dongu":
            {
                Point c = new(area.X + area.Width / 2, area.Y + area.Height / 2);
                double ring = Math.Min(area.Width, area.Height) * 0.36;
                // Adjacent centers on the ring are 2·ring·sin(π/n) apart, so 1.9·ring·sin(π/n) is
                // 95% of that distance and keeps circles from touching. The second term caps
                // circles for small n.
                double d = Math.Min(ring * 1.9 * Math.Sin(Math.PI / Math.Max(n, 2)), Math.Min(area.Width, area.Height) * 0.3);
                double fL = FontFor(d * 0.72, d * 0.8, top.Select(t => t.Item1));
                for (int i = 0; i < n; i++)
                {
                    // Angles start at the top (−90°) and grow clockwise, because screen y points
                    // down.
                    double angle = -Math.PI / 2 + 2 * Math.PI * i / n;
                    Point pos = c + new Vector(Math.Cos(angle), Math.Sin(angle)) * ring;
                    b.Box("ellipse", new Rect(pos.X - d / 2, pos.Y - d / 2, d, d), top[i].Item1, top[i].Item3, 0, Accent(i), fL);
                    double mid = angle + Math.PI / n;
                    Point arrowPos = c + new Vector(Math.Cos(mid), Math.Sin(mid)) * ring;
                    double size = d * 0.32;
                    // Each arrow sits on the ring halfway to the next item. Rotating it by mid+90°
                    // in degrees turns the right-pointing arrow along the clockwise tangent. For
                    // four items, i=0 gives mid −45° and a rotation of 45°. With one item, the
                    // arrow lands opposite it.
                    b.Box("rightArrow", new Rect(arrowPos.X - size / 2, arrowPos.Y - size * 0.35, size, size * 0.7), "", -1, 0, Accent(i), 10, true, mid * 180 / Math.PI + 90);
                }
                break;
            }
            case "radyal":
            {
                var center = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
                double ring = Math.Min(area.Width, area.Height) * 0.36;
                // The first top-level item is the hub, and the others sit on the ring.
                var outer = top.Skip(1).ToList();
                double cRad = Math.Min(area.Width, area.Height) * 0.30;
                // cRad serves as the hub's diameter. Outer circles are at most 85% of the hub and
                // 90% of the chord between ring neighbors, using at least three slots so that one
                // or two items do not grow oversized.
                double d = Math.Min(cRad * 0.85, ring * 1.8 * Math.Sin(Math.PI / Math.Max(outer.Count, 3)));
                double fL = FontFor(d * 0.72, d * 0.8, top.Select(t => t.Item1));
                for (int i = 0; i < outer.Count; i++)
                {
                    double angle = -Math.PI / 2 + 2 * Math.PI * i / outer.Count;
                    var pos = center + new Vector(Math.Cos(angle), Math.Sin(angle)) * ring;
                    // Line inserts at the front of the shape list, so spokes stay behind every
                    // circle whatever order they are drawn in.
                    b.Line(center, pos);
                    // Accent(i + 1) starts outer circles at accent2, leaving accent1 for the hub.
                    b.Box("ellipse", new Rect(pos.X - d / 2, pos.Y - d / 2, d, d), outer[i].Item1, outer[i].Item3, 0, Accent(i + 1), fL);
                }
                // The hub is added last, so it draws above the spokes and outer circles, with a
                // 15% larger font.
                b.Box("ellipse", new Rect(center.X - cRad / 2, center.Y - cRad / 2, cRad, cRad), top[0].Item1, top[0].Item3, 0, "accent1", fL * 1.15);
                break;
            }
            case "hiyerarsi":
                // The org chart uses every item and its level, not just the top-level ones.
                Hierarchy(b, items, area);
                break;
            case "piramit":
            {
                double h = area.Height / n;
                double fL = FontFor(area.Width / n * 1.4, h, top.Select(t => t.Item1));
                double cx = area.X + area.Width / 2;
                for (int i = 0; i < n; i++)
                {
                    // Band i widens from W·i/n at its top edge to W·(i+1)/n at its bottom edge, so
                    // each side steps in by W/(2n) per band.
                    double tl = area.Width * i / n, br = area.Width * (i + 1) / n;
                    var rect = new Rect(cx - br / 2, area.Y + i * h, br, h);
                    // The top band has zero width at its apex, so it is a triangle with its text
                    // anchored at the bottom, where there is room.
                    if (i == 0) b.Box("triangle", rect, top[i].Item1, top[i].Item3, 0, Accent(i), fL, false, 0, null, 1, "lt1", "b");
                    else
                    {
                        // The trapezoid's adj is the side inset in 100000ths of the shorter side.
                        // With a width of 600, a height of 300 and three bands, band 1 is 400×100
                        // with an inset of 100, so adj = 100000.
                        int adj = (int)((br - tl) / 2 * 100000 / Math.Min(rect.Width, rect.Height));
                        b.Box("trapezoid", rect, top[i].Item1, top[i].Item3, 0, Accent(i), fL, false, 0, [("adj", adj)]);
                    }
                }
                break;
            }
            case "venn":
            {
                var center = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
                // Circle size and center offset shrink as circles are added: one circle takes 90%
                // and sits centered, two are placed side by side, and three or more are spread
                // around from the top.
                double d = Math.Min(area.Width, area.Height) * (n <= 1 ? 0.9 : (n == 2 ? 0.62 : 0.55));
                double offset = n <= 1 ? 0 : d * (n == 2 ? 0.36 : 0.42);
                double fL = FontFor(d * 0.6, d * 0.4, top.Select(t => t.Item1));
                for (int i = 0; i < n; i++)
                {
                    double angle = n == 2 ? Math.PI * i : -Math.PI / 2 + 2 * Math.PI * i / n;
                    Point pos = center + new Vector(Math.Cos(angle), Math.Sin(angle)) * offset;
                    // Circles are 50% transparent so overlaps show through, and they use dark
                    // text.
                    var el = b.Box("ellipse", new Rect(pos.X - d / 2, pos.Y - d / 2, d, d), top[i].Item1, top[i].Item3, 0, Accent(i), fL, false, 0, null, 0.5, "tx1").Element(Ooxml.P + "txBody")!.Element(Ooxml.A + "bodyPr")!;
                    double pad = d * 0.18;
                    // The default insets are replaced so the text is pushed away from the center
                    // into each circle's own part. A circle right of center gets a left inset of
                    // 18% of d, and for two circles, i=0 gets only lIns and i=1 gets only rIns.
                    el.SetAttributeValue("lIns", Ooxml.Emu(Math.Max(0, Math.Cos(angle)) * pad));
                    el.SetAttributeValue("rIns", Ooxml.Emu(Math.Max(0, -Math.Cos(angle)) * pad));
                    el.SetAttributeValue("tIns", Ooxml.Emu(Math.Max(0, Math.Sin(angle)) * pad));
                    el.SetAttributeValue("bIns", Ooxml.Emu(Math.Max(0, -Math.Sin(angle)) * pad));
                }
                break;
            }
            case "matris":
            {
                double side = Math.Min(area.Width, area.Height), gap = 0.03;
                double cell = side / 2 * (1 - gap);
                Point corner = new(area.X + (area.Width - side) / 2, area.Y + (area.Height - side) / 2);
                // Quadrants are squares of half the side less 3%, in a square centered in the
                // area. The font is sized from the first four items only.
                double fL = FontFor(cell, cell * 0.6, top.Take(4).Select(t => t.Item1));
                // Items fill the quadrants left to right, then top to bottom, using i%2 for the
                // column and i/2 for the row.
                for (int i = 0; i < Math.Min(4, n); i++) b.Box("roundRect", new Rect(corner.X + (i % 2) * side / 2, corner.Y + (i / 2) * side / 2, cell, cell), top[i].Item1, top[i].Item3, 0, Accent(i), fL);
                if (n >= 5)
                {
                    double r = side * 0.34;
                    // A fifth item becomes a light square over the center, and the layout places
                    // no further items.
                    b.Box("roundRect", new Rect(corner.X + (side - r) / 2, corner.Y + (side - r) / 2, r, r), top[4].Item1, top[4].Item3, 0, "accent1", fL, true);
                }
                break;
            }
            default:
            {
                // Columns are chosen so the grid roughly follows the area's aspect ratio. With
                // width 900, height 500 and five items, 5×1.8/1.5 = 6 and √6 ≈ 2.45, giving 3
                // columns and 2 rows.
                int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n * area.Width / area.Height / 1.5)));
                int rows = (int)Math.Ceiling(n / (double)cols);
                double gap = area.Width * 0.03, vgap = area.Height * 0.04;
                double bw = (area.Width - gap * (cols - 1)) / cols;
                // Boxes are capped at 0.62 of their width in height, and the block is then
                // centered vertically.
                double bh = Math.Min((area.Height - vgap * (rows - 1)) / rows, bw * 0.62);
                double originY = area.Y + (area.Height - (bh * rows + vgap * (rows - 1))) / 2;
                double fL = FontFor(bw, bh, top.Select(t => t.Item1));
                for (int i = 0; i < n; i++)
                {
                    int row = i / cols, col = i % cols;
                    int rowCount = Math.Min(cols, n - row * cols);
                    // Each row is centered on its own box count, so a short last row stays
                    // centered. In the five-item example, the second row holds two boxes.
                    double originX = area.X + (area.Width - (bw * rowCount + gap * (rowCount - 1))) / 2;
                    b.Box("rect", new Rect(originX + col * (bw + gap), originY + row * (bh + vgap), bw, bh), top[i].Item1, top[i].Item3, 0, Accent(i), fL);
                }
                break;
            }
        }

        List<(string Text, int Level, int Index)> Children(int topIndex)
        {
            List<(string, int, int)> kids = [];
            // The children of a top item are all items between it and the next top item, or the
            // end of the list, at any level.
            int start = top[topIndex].Item3 + 1, end = topIndex + 1 < top.Count ? top[topIndex + 1].Item3 : items.Count;
            for (int i = start; i < end; i++) kids.Add((items[i].Text, items[i].Level, i));
            return kids;
        }
    }

    /// <summary>Org chart/tree: depth = indentation, children centered under their parent.</summary>
    private static void Hierarchy(Builder b, IReadOnlyList<(string Text, int Level)> items, Rect area)
    {
        // Each node keeps its original index and level, so Read can rebuild the list from the
        // drawn boxes.
        List<Node> nodes = items.Select((it, i) => new Node { Text = it.Text, Level = it.Level, Index = i }).ToList();
        List<Node> roots = [];
        Stack<Node> stack = [];
        foreach (Node node in nodes)
        {
            while (stack.Count > 0 && stack.Peek().Level >= node.Level) stack.Pop();
            if (stack.Count == 0) roots.Add(node);
            else stack.Peek().Children.Add(node);
            stack.Push(node);
        }
        // Every leaf gets a column and every depth gets a row.
        int maxDepth = nodes.Max(n => Depth(n, nodes)), leaves = roots.Sum(Leaves);
        double colW = area.Width / Math.Max(1, leaves), rowH = area.Height / (maxDepth + 1);
        // Boxes are at most 30% of the area wide, and at most 60% of a row or of their own width
        // high.
        double boxW = Math.Min(colW * 0.86, area.Width * 0.30), boxH = Math.Min(rowH * 0.6, boxW * 0.6);
        double font = FontFor(boxW, boxH, nodes.Select(n => n.Text));
        double cursor = 0;
        // Positioning must finish before drawing, because Draw reads the X values of children.
        foreach (Node root in roots) Position(root, 0);
        foreach (Node root in roots) Draw(root, 0);

        void Position(Node node, int row)
        {
            // Leaves take consecutive columns from the shared cursor, left to right in depth-first
            // order.
            if (node.Children.Count == 0) { node.X = area.X + (cursor + 0.5) * colW; cursor++; }
            else
            {
                foreach (Node child in node.Children) Position(child, row + 1);
                // A parent is centered between its first and last child. For A(B, C(D, E)), the
                // leaves B, D and E take columns 0.5, 1.5 and 2.5, C sits at 2.0 and A at 1.25 (in
                // colW units).
                node.X = (node.Children[0].X + node.Children[^1].X) / 2;
            }
            node.Y = area.Y + row * rowH + (rowH - boxH) / 2;
        }
        void Draw(Node node, int color)
        {
            b.Box("roundRect", new Rect(node.X - boxW / 2, node.Y, boxW, boxH), node.Text, node.Index, node.Level, Accent(color), font);
            if (node.Children.Count == 0) return;
            // Elbow connectors meet at branchY, halfway through the gap below the parent's box.
            double branchY = node.Y + boxH + (rowH - boxH) / 2;
            b.Line(new Point(node.X, node.Y + boxH), new Point(node.X, branchY));
            // A horizontal bar is needed only when there are several children. A single child is
            // reached by its vertical drop alone.
            if (node.Children.Count > 1) b.Line(new Point(node.Children[0].X, branchY), new Point(node.Children[^1].X, branchY));
            foreach (Node child in node.Children)
            {
                b.Line(new Point(child.X, branchY), new Point(child.X, child.Y));
                // Color follows depth, so each generation takes the next accent.
                Draw(child, color + 1);
            }
        }
    }

    /// <summary>
    /// A node with no children counts as one leaf and sets the width in columns.
    /// </summary>
    private static int Leaves(Node n) => n.Children.Count == 0 ? 1 : n.Children.Sum(Leaves);
    /// <summary>
    /// Leaves have depth 0. The deepest chain sets the number of rows less one.
    /// </summary>
    private static int Depth(Node n, List<Node> all) => n.Children.Count == 0 ? 0 : 1 + n.Children.Max(c => Depth(c, all));

    /// <summary>Recovers bullets and layout from a full SmartArt diagram data part (dgm:dataModel).</summary>
    public static (SmartArtLayout, List<(string Text, int Level)>) FromDataModel(XElement dataModel, string? layoutId)
    {
        var points = dataModel.Element(Ooxml.Dgm + "ptLst")?.Elements(Ooxml.Dgm + "pt").ToList() ?? [];
        // Only parent-of connections count, and a connection with no type is treated as parent-of.
        // srcOrd, defaulting to 0, sets the sibling order.
        var connections = dataModel.Element(Ooxml.Dgm + "cxnLst")?.Elements(Ooxml.Dgm + "cxn").Where(c => (Ooxml.Attr(c, "type") ?? "parOf") == "parOf").Select(c => (Src: Ooxml.Attr(c, "srcId") ?? "", Dst: Ooxml.Attr(c, "destId") ?? "", Ord: Ooxml.AttrInt(c, "srcOrd") ?? 0)).ToList() ?? [];
        // If several points share a model id, the first one wins.
        var byId = points.Where(p => Ooxml.Attr(p, "modelId") != null).GroupBy(p => Ooxml.Attr(p, "modelId")!).ToDictionary(g => g.Key, g => g.First());
        XElement? docPoint = points.FirstOrDefault(p => Ooxml.Attr(p, "type") == "doc");
        List<(string Text, int Level)> items = [];
        string? docId = docPoint == null ? null : Ooxml.Attr(docPoint, "modelId");
        // The items are the descendants of the document point. Its direct children get level 0,
        // and without a document point the list stays empty.
        if (docId != null) Walk(docId, 0);
        string kind = (layoutId ?? "").ToLowerInvariant();
        // Tests run in order, so the first match wins. An id containing both "cycle" and "process"
        // maps to "dongu", and one containing "arrow" and "process" maps to "ok". Anything
        // unmatched becomes "liste".
        string normalized = kind.Contains("hierarchy") || kind.Contains("orgchart") ? "hiyerarsi" : kind.Contains("cycle") ? "dongu" : kind.Contains("radial") ? "radyal" : kind.Contains("chevron") || kind.Contains("arrow") ? "ok" : kind.Contains("process") ? "islem" : kind.Contains("pyramid") ? "piramit" : kind.Contains("venn") ? "venn" : kind.Contains("matrix") ? "matris" : kind.Contains("timeline") ? "zaman" : kind.Contains("vlist") || kind.Contains("vertical") ? "dikey" : "liste";
        return (Layouts.First(l => l.Id == normalized), items);

        void Walk(string id, int level)
        {
            // The visited set stops a cycle or a shared child from emitting a point twice. Levels
            // are not capped here, unlike ParseItems.
            HashSet<string> visited = new() { id };
            Stack<(string Id, string Text, int Level)> pending = new();
            PushChildren(id, level);
            while (pending.Count > 0)
            {
                var next = pending.Pop();
                items.Add((next.Text, next.Level));
                PushChildren(next.Id, next.Level + 1);
            }

            void PushChildren(string parent, int childLevel)
            {
                List<(string Id, string Text, int Level)> children = [];
                foreach (var c in connections.Where(c => c.Src == parent).OrderBy(c => c.Ord))
                {
                    if (!byId.TryGetValue(c.Dst, out XElement? p)) continue;
                    string type = Ooxml.Attr(p, "type") ?? "node";
                    // Points of other types are skipped along with everything beneath them,
                    // because they are never pushed.
                    if (type is not ("node" or "asst")) continue;
                    if (!visited.Add(c.Dst)) continue;
                    string text = string.Join(" ", p.Element(Ooxml.Dgm + "t")?.Elements(Ooxml.A + "p").Select(x => string.Concat(x.Descendants(Ooxml.A + "t").Select(t => t.Value))) ?? []).Trim();
                    children.Add((c.Dst, text, childLevel));
                }
                // Pushing in reverse makes the stack pop siblings in srcOrd order, which gives a
                // depth-first pre-order walk.
                for (int i = children.Count - 1; i >= 0; i--) pending.Push(children[i]);
            }
        }
    }

    /// <summary>Lays out the given bullets as shapes filling an area of the given size.</summary>
    public static List<XElement> Shapes(SmartArtLayout layout, IReadOnlyList<(string Text, int Level)> items, Size size)
    {
        Builder b = new(1);
        // Shapes are laid out at the origin with ids from 1 and returned without a wrapping group.
        // An empty list becomes one blank item.
        Lay(b, layout.Id, items.Count == 0 ? [("", 0)] : items, new Rect(0, 0, size.Width, size.Height));
        return b.Shapes;
    }

    /// <summary>Shape builder shared by all layouts.</summary>
    private sealed class Builder
    {
        /// <summary>
        /// Next is the id for the next shape. Every Box and Line call takes one id, so ids stay
        /// unique within a single build.
        /// </summary>
        public int Next;
        /// <summary>
        /// List order is z-order, with the first element at the back.
        /// </summary>
        public readonly List<XElement> Shapes;
        public Builder(int firstId) { Next = firstId; Shapes = []; }

        public XElement Box(string preset, Rect r, string text, int index, int level, string color, double fontPt, bool light = false, double rotation = 0, (string, int)[]? adjust = null, double alpha = 1, string textColor = "lt1", string anchor = "ctr")
        {
            int id = Next++;
            // A light fill is the scheme color tinted toward white, using lumMod 20% and lumOff
            // 80%. Alpha is written in 100000ths, so 0.5 becomes 50000.
            var fill = new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", color), light ? new XElement(Ooxml.A + "lumMod", new XAttribute("val", 20000)) : null, light ? new XElement(Ooxml.A + "lumOff", new XAttribute("val", 80000)) : null, alpha < 1 ? new XElement(Ooxml.A + "alpha", new XAttribute("val", (int)(alpha * 100000))) : null));
            // Item boxes are named "Öğe {index} d{level}", which is the exact pattern Read parses,
            // and decorations with a negative index become "Süs {id}". Rotation is stored in
            // 60000ths of a degree, and width and height are kept at least 1. The outline is 12700
            // EMU (1 pt) in lt1, and the text insets are 45720 EMU (0.05 in). A run is written
            // only for non-empty text, with its size in hundredths of a point. Light boxes always
            // use tx1 text.
            var sp = new XElement(Ooxml.P + "sp",
                new XElement(Ooxml.P + "nvSpPr", new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", index >= 0 ? $"Öğe {index} d{level}" : $"Süs {id}")), new XElement(Ooxml.P + "cNvSpPr"), new XElement(Ooxml.P + "nvPr")),
                new XElement(Ooxml.P + "spPr",
                    new XElement(Ooxml.A + "xfrm", rotation != 0 ? new XAttribute("rot", (long)(rotation * 60000)) : null, new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(r.X)), new XAttribute("y", Ooxml.Emu(r.Y))), new XElement(Ooxml.A + "ext", new XAttribute("cx", Ooxml.Emu(Math.Max(1, r.Width))), new XAttribute("cy", Ooxml.Emu(Math.Max(1, r.Height))))),
                    new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", preset), new XElement(Ooxml.A + "avLst", adjust?.Select(a => new XElement(Ooxml.A + "gd", new XAttribute("name", a.Item1), new XAttribute("fmla", $"val {a.Item2}"))))),
                    fill,
                    new XElement(Ooxml.A + "ln", new XAttribute("w", 12700), new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "lt1"))))),
                new XElement(Ooxml.P + "txBody", new XElement(Ooxml.A + "bodyPr", new XAttribute("lIns", 45720), new XAttribute("tIns", 45720), new XAttribute("rIns", 45720), new XAttribute("bIns", 45720), new XAttribute("anchor", anchor), new XElement(Ooxml.A + "normAutofit")), new XElement(Ooxml.A + "lstStyle"), new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "pPr", new XAttribute("algn", "ctr")), text.Length > 0 ? new XElement(Ooxml.A + "r", new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR"), new XAttribute("sz", (int)(fontPt * 100)), new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", light ? "tx1" : textColor)))), new XElement(Ooxml.A + "t", text)) : null, new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR"), new XAttribute("sz", (int)(fontPt * 100))))));
            Shapes.Add(sp);
            // The shape is returned so a caller can edit it further, as the Venn layout does with
            // the insets.
            return sp;
        }

        public void Line(Point a, Point b)
        {
            int id = Next++;
            // The rect is the bounding box of the two points, and the flip flags restore the
            // line's direction within it.
            Rect r = new(a, b);
            bool flipH = b.X < a.X, flipV = b.Y < a.Y;
            // Connectors are inserted at the front so that they draw behind boxes added earlier.
            // Lines are 19050 EMU (1.5 pt) in accent1 shaded to 60%.
            Shapes.Insert(0, new XElement(Ooxml.P + "cxnSp",
                new XElement(Ooxml.P + "nvCxnSpPr", new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"Bağlayıcı {id}")), new XElement(Ooxml.P + "cNvCxnSpPr"), new XElement(Ooxml.P + "nvPr")),
                new XElement(Ooxml.P + "spPr", new XElement(Ooxml.A + "xfrm", flipH ? new XAttribute("flipH", 1) : null, flipV ? new XAttribute("flipV", 1) : null, new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(r.X)), new XAttribute("y", Ooxml.Emu(r.Y))), new XElement(Ooxml.A + "ext", new XAttribute("cx", Ooxml.Emu(r.Width)), new XAttribute("cy", Ooxml.Emu(r.Height)))), new XElement(Ooxml.A + "prstGeom", new XAttribute("prst", "line"), new XElement(Ooxml.A + "avLst")), new XElement(Ooxml.A + "ln", new XAttribute("w", 19050), new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "accent1"), new XElement(Ooxml.A + "shade", new XAttribute("val", 60000))))))));
        }
    }

    /// <summary>
    /// Holds one org-chart item. Hierarchy fills Children while building the tree, and Position
    /// sets X and Y before Draw reads them.
    /// </summary>
    private sealed class Node
    {
        public string Text = "";
        public int Level, Index;
        public double X, Y;
        public List<Node> Children = [];
    }
}
