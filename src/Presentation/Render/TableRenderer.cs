/*
 * Builds a WPF Grid from a DrawingML table, with one fixed-width column per gridCol and one
 * auto-height row per a:tr whose h sets the minimum height. Render walks every row and cell, skips
 * hMerge and vMerge continuation cells, and collects the table-style parts that apply at each cell
 * position in priority order. Style resolves the style element once per table. Cell reads the part
 * list to choose the fill, the borders and the default text formatting, then wraps the text that
 * TextRenderer lays out in a Border.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>a:tbl → a Grid: column widths from a:tblGrid, row heights from a:tr@h, each
/// a:tc laid out as a full TextBlock stack (its own a:txBody) on its fills, with
/// gridSpan/rowSpan and the table-style conditional formatting bands; merged-away
/// cells (v/hMerge) just disappear under their owner.</summary>
public static class TableRenderer
{
    public static FrameworkElement Render(XElement table, RenderContext ctx, Size size)
    {
        var grid = new Grid { SnapsToDevicePixels = true };
        var cols = Ooxml.Children(Ooxml.Child(table, "tblGrid"), "gridCol")
            .Select(c => Ooxml.Px(Ooxml.AttrLong(c, "w") ?? 0)).ToList();
        // Widths are clamped to at least 1 so that a zero or missing w still gives a column.
        foreach (var w in cols) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1, w)) });
        var rows = Ooxml.Children(table, "tr").ToList();
        var tblPr = Ooxml.Child(table, "tblPr");
        var style = Style(tblPr, ctx);
        bool firstRow = Ooxml.AttrBool(tblPr, "firstRow") == true, lastRow = Ooxml.AttrBool(tblPr, "lastRow") == true,
             firstCol = Ooxml.AttrBool(tblPr, "firstCol") == true, lastCol = Ooxml.AttrBool(tblPr, "lastCol") == true,
             bandRow = Ooxml.AttrBool(tblPr, "bandRow") == true, bandCol = Ooxml.AttrBool(tblPr, "bandCol") == true;
        for (int r = 0; r < rows.Count; r++)
        {
            double rh = Ooxml.Px(Ooxml.AttrLong(rows[r], "h") ?? 0);
            // Auto height lets a row grow when its text needs more room; h only sets the floor.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = rh });
            var cells = Ooxml.Children(rows[r], "tc").ToList();
            // The cell index doubles as the grid column, which works because hMerge cells stay in
            // the list and are only skipped. Cells past the gridCol count are dropped.
            for (int c = 0; c < cells.Count && c < cols.Count; c++)
            {
                var tc = cells[c];
                if (Ooxml.AttrBool(tc, "hMerge") == true || Ooxml.AttrBool(tc, "vMerge") == true) continue;
                int span = Math.Max(1, Ooxml.AttrInt(tc, "gridSpan") ?? 1);
                int rowSpan = Math.Max(1, Ooxml.AttrInt(tc, "rowSpan") ?? 1);
                var parts = new List<XElement>();
                // Parts are added most specific first, and Cell takes the first part that supplies
                // a fill or border, so firstRow beats the bands and wholeTbl is the last fallback.
                // Without a style, nulls are added and are later read through null-conditional
                // access.
                if (firstRow && r == 0) parts.Add(style != null ? Ooxml.Child(style, "firstRow") : null);
                if (lastRow && r == rows.Count - 1) parts.Add(style != null ? Ooxml.Child(style, "lastRow") : null);
                if (firstCol && c == 0) parts.Add(style != null ? Ooxml.Child(style, "firstCol") : null);
                // lastCol is matched on the cell's right edge, so a spanning cell that ends in the
                // last column also gets it.
                if (lastCol && c + span == cols.Count) parts.Add(style != null ? Ooxml.Child(style, "lastCol") : null);
                // Band indices skip a header row or column: with firstRow set, row 1 has band 0
                // (band1H) and row 2 has band 1 (band2H).
                int band = r - (firstRow ? 1 : 0), bandC = c - (firstCol ? 1 : 0);
                // Header and total rows get no horizontal band, but vertical bands apply to the
                // first and last columns too.
                if (bandRow && !(firstRow && r == 0) && !(lastRow && r == rows.Count - 1))
                    parts.Add(style != null ? Ooxml.Child(style, band % 2 == 0 ? "band1H" : "band2H") : null);
                if (bandCol) parts.Add(style != null ? Ooxml.Child(style, bandC % 2 == 0 ? "band1V" : "band2V") : null);
                parts.Add(style != null ? Ooxml.Child(style, "wholeTbl") : null);
                // Sums the spanned column widths and the declared h of the spanned rows, clipped
                // to the table. For example, span 2 over widths 100 and 50 gives 150 px. Rows that
                // grow from Auto height are not counted here.
                var cellSize = new Size(cols.Skip(c).Take(span).Sum(), Enumerable.Range(r, Math.Min(rowSpan, rows.Count - r)).Sum(i => Ooxml.Px(Ooxml.AttrLong(rows[i], "h") ?? 0)));
                // The edge flags let CellBorder choose between the style's outer side lines and
                // its insideH or insideV lines.
                var cell = Cell(tc, parts, ctx, cellSize, topRow: r == 0, leftCol: c == 0, bottomRow: r + rowSpan >= rows.Count, rightCol: c + span >= cols.Count);
                Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
                Grid.SetColumnSpan(cell, Math.Min(span, cols.Count - c)); Grid.SetRowSpan(cell, Math.Min(rowSpan, rows.Count - r));
                grid.Children.Add(cell);
            }
        }
        return grid;
    }

    /// <summary>The table style referenced by tblPr: an embedded a:tblStyle, else via tableStyleId
    /// (or the part's default) in the presentation's table-styles part.</summary>
    private static XElement Style(XElement tblPr, RenderContext ctx)
    {
        var id = tblPr != null ? Ooxml.Child(tblPr, "tableStyleId")?.Value : null;
        var embed = tblPr != null ? Ooxml.Child(tblPr, "tblStyle") : null;
        if (embed != null) return embed;
        var part = ctx.Doc.Main.TableStylesPart;
        if (part == null) return null;
        var root = ctx.Doc.Xml(part).Root;
        // When the table has no tableStyleId, the def attribute on the table-styles root supplies
        // the id.
        id ??= Ooxml.Attr(root, "def");
        return root?.Elements().FirstOrDefault(e => Ooxml.Attr(e, "styleId") == id);
    }

    /// <summary>One cell: a:tcPr fill (else the merged conditional-formatting fills),
    /// a:tcPr borders (else the merged band/whole-table a:tcBdr lines — ln over lnRef),
    /// then a:txBody laid out as a text stack at tcPr's margins (91440/45720 EMU DrawingML
    /// defaults), with anchor from tcPr@anchor and the table style's conditional a:tcTxStyle
    /// as the paragraphs' default run properties.</summary>
    private static FrameworkElement Cell(XElement tc, List<XElement> styleParts, RenderContext ctx, Size size, bool topRow, bool leftCol, bool bottomRow, bool rightCol)
    {
        var tcPr = Ooxml.Child(tc, "tcPr");
        var local = new Rect(0, 0, size.Width, size.Height);
        Brush bg = null;
        var fill = SlideRenderer.FillElement(tcPr);
        // A fill in tcPr overrides every style part.
        if (fill != null) bg = SlideRenderer.Fill(fill, ctx, local);
        else foreach (var p in styleParts)
        {
            // an embedded tcStyle/fill precedes a fillRef — an explicit noFill doesn't
            // fall through to the theme fill underneath
            var tcStyle = p?.Child("tcStyle");
            var fillEl = tcStyle?.Child("fill");
            if (fillEl != null && (fill = SlideRenderer.FillElement(fillEl)) != null) { bg = SlideRenderer.Fill(fill, ctx, local); break; }
            var fr = tcStyle?.Child("fillRef");
            // fillRef resolves only to a solid colour. If ctx.Color cannot resolve it, the search
            // still stops and the cell has no background.
            if (fr != null) { bg = ctx.Color(fr) is Color c ? TextRenderer.Frozen(c) : null; break; }
        }
        var (bl, bcl) = CellBorder("lnL", "left", "insideV", leftCol);
        var (bt, bct) = CellBorder("lnT", "top", "insideH", topRow);
        var (br, bcr) = CellBorder("lnR", "right", "insideV", rightCol);
        var (bb, bcb) = CellBorder("lnB", "bottom", "insideH", bottomRow);
        (double W, Brush B) CellBorder(string own, string styleName, string inside, bool outer)
        {
            var ln = tcPr?.Child(own);
            if (ln == null)
                foreach (var sp in styleParts)
                {
                    var tcBdr = sp?.Child("tcStyle")?.Child("tcBdr");
                    // Outer edges use the named side of tcBdr and inner edges use insideV or
                    // insideH, falling back to the named side when the inside line is absent.
                    var b = tcBdr?.Child(outer ? styleName : inside) ?? tcBdr?.Child(styleName);
                    ln = b?.Child("ln");
                    if (ln != null) break;
                    // An lnRef with a resolvable colour returns a fixed 1 px line at once, so
                    // later parts are not examined.
                    if (b?.Child("lnRef") is { } lr && ctx.Color(lr) is Color tint)
                        return (1, TextRenderer.Frozen(tint));
                }
            var lnFill = ln != null ? SlideRenderer.FillElement(ln) : null;
            if (lnFill == null || lnFill.Name.LocalName == "noFill") return (0, null);
            // The width defaults to 12700 EMU (one point) and is kept at least 0.5 px.
            double w = Math.Max(0.5, Ooxml.Px(Ooxml.AttrLong(ln, "w") ?? 12700));
            return (w, SlideRenderer.Fill(lnFill, ctx, local));
        }
        // Lookup order runs from the cell's own lstStyle, through lstStyles built from the table
        // style's tcTxStyle parts in priority order, to the presentation's defaultTextStyle and
        // the master's otherStyle.
        var defaultStyles = new List<XElement> { Ooxml.Child(tc, "txBody")?.Child("lstStyle") };
        foreach (var sp in styleParts)
        {
            var tcTxStyle = sp?.Child("tcTxStyle");
            if (tcTxStyle == null) continue;
            var rpr = new XElement(Ooxml.A + "defRPr");
            // tcTxStyle uses on/off values, while defRPr expects 1, so only "on" is translated.
            if (Ooxml.Attr(tcTxStyle, "b") == "on") rpr.SetAttributeValue("b", "1");
            if (Ooxml.Attr(tcTxStyle, "i") == "on") rpr.SetAttributeValue("i", "1");
            var col = tcTxStyle.Elements().FirstOrDefault(e => e.Name.LocalName is "schemeClr" or "srgbClr" or "prstClr" or "sysClr");
            // new XElement(col) copies the colour element, so the table-style document keeps its
            // own node.
            if (col != null) rpr.Add(new XElement(Ooxml.A + "solidFill", new XElement(col)));
            // without an explicit colour, take the colour off the tcTxStyle's fontRef
            else if (tcTxStyle.Child("fontRef") is { } fontRef && fontRef.Elements().FirstOrDefault() is { } fc)
                rpr.Add(new XElement(Ooxml.A + "solidFill", new XElement(fc)));
            defaultStyles.Add(new XElement(Ooxml.A + "lstStyle", new XElement(Ooxml.A + "lvl1pPr", rpr)));
        }
        defaultStyles.Add(ctx.Doc.Root.Element(Ooxml.P + "defaultTextStyle"));
        defaultStyles.Add(ctx.MasterRoot?.Element(Ooxml.P + "txStyles")?.Element(Ooxml.P + "otherStyle"));
        var chain = new TextStyleChain(defaultStyles, defaultStyles.Count, null, null);
        // tcPr margins fall back to the same DrawingML defaults as BodyProps, and tcPr's anchor
        // defaults to top.
        var body = new BodyProps
        {
            Left = Ooxml.Px(Ooxml.AttrLong(tcPr, "marL") ?? 91440), Right = Ooxml.Px(Ooxml.AttrLong(tcPr, "marR") ?? 91440),
            Top = Ooxml.Px(Ooxml.AttrLong(tcPr, "marT") ?? 45720), Bottom = Ooxml.Px(Ooxml.AttrLong(tcPr, "marB") ?? 45720),
            Anchor = Ooxml.Attr(tcPr, "anchor") ?? "t",
        };
        var txt = TextRenderer.Render(Ooxml.Child(tc, "txBody"), chain, body, size, ctx);
        txt.Height = double.NaN; txt.MinHeight = size.Height; // stretch to the row so Middle/Bottom anchoring can place the text
        // half-width strokes with a matching negative margin, so adjoining cells'
        // borders overlap on one line
        return new Border
        {
            Background = bg,
            BorderBrush = bcl ?? bct ?? bcr ?? bcb,
            BorderThickness = new Thickness(bl / 2, bt / 2, br / 2, bb / 2),
            Child = txt, Margin = new Thickness(-bl / 2, -bt / 2, -br / 2, -bb / 2),
        };
    }
}
