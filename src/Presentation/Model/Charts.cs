/*
 * Creates and edits charts embedded in presentation slides, keeping each chart part's chartSpace
 * XML and its embedded spreadsheet workbook in step with a ChartTable of categories and named
 * series. Insert and ChangeKind build a whole chartSpace through Build, which uses SeriesElements
 * and the small element builders. Write, SetTitle, SetLegend and SetDataLabels edit the existing
 * XML in place. Read goes the other way, turning series parsed by ChartRenderer back into a
 * rectangular table. Each method that changes chart data ends with WriteWorkbook, which
 * regenerates the workbook and links it through the c:externalData relationship, so the cached
 * values in the XML and the spreadsheet cells stay aligned.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Render;
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

public static class Charts
{
    /// <summary>
    /// Worksheet name used for the workbook's single sheet and in the series name and value
    /// formulas; the category and x-value formulas in SeriesElements spell the same name literally,
    /// so both places must change together.
    /// </summary>
    const string Sheet = "Sayfa1";

    /// <summary>
    /// Content type given to the embedded package part that holds the chart's spreadsheet.
    /// </summary>
    public const string WorkbookType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// Adds a new chart part to the slide, fills it with a freshly built chartSpace and workbook,
    /// and returns a graphicFrame that references the part by relationship id; the frame itself is
    /// not added to the slide here. Pie and doughnut charts take the first series name as title and
    /// get data labels on, other kinds get a fixed title and no labels, and all start with a bottom
    /// legend. With no series, the pie title is null and no title element is written.
    /// </summary>
    public static XElement Insert(PptxDocument doc, SlidePart slide, ChartKind kind, Rect bounds,
        ChartTable? table = null)
    {
        table ??= ChartTable.Sample();
        var part = slide.AddNewPart<ChartPart>();
        var relId = slide.GetIdOfPart(part);
        var xml = doc.Xml(part);
        xml.Add(Build(kind, table,
            kind.Element is "pieChart" or "doughnutChart" ? table.Series.FirstOrDefault().Item1 : "Grafik Başlığı", "b",
            kind.Element is "pieChart" or "doughnutChart"));
        doc.Touch(part);
        // Build leaves a placeholder externalData id, which WriteWorkbook replaces with the id of
        // the newly embedded workbook, so it must run after the XML has been added.
        WriteWorkbook(doc, part, table, kind);
        // The shape id comes from the slide's existing shapes, the display name uses that id minus
        // one, and bounds are converted to EMU for xfrm.
        var id = ShapeOps.NextId(doc.SlideRoot(slide));
        return new XElement(Ooxml.P + "graphicFrame",
            new XElement(Ooxml.P + "nvGraphicFramePr",
                new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"Grafik {id - 1}")),
                new XElement(Ooxml.P + "cNvGraphicFramePr",
                    new XElement(Ooxml.A + "graphicFrameLocks", new XAttribute("noGrp", 1))),
                new XElement(Ooxml.P + "nvPr")),
            new XElement(Ooxml.P + "xfrm",
                new XElement(Ooxml.A + "off", new XAttribute("x", Ooxml.Emu(bounds.X)),
                    new XAttribute("y", Ooxml.Emu(bounds.Y))),
                new XElement(Ooxml.A + "ext", new XAttribute("cx", Ooxml.Emu(bounds.Width)),
                    new XAttribute("cy", Ooxml.Emu(bounds.Height)))),
            new XElement(Ooxml.A + "graphic",
                new XElement(Ooxml.A + "graphicData",
                    new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/chart"),
                    new XElement(Ooxml.C + "chart", new XAttribute(XNamespace.Xmlns + "c", Ooxml.C.NamespaceName),
                        new XAttribute(XNamespace.Xmlns + "r", Ooxml.R.NamespaceName),
                        new XAttribute(Ooxml.R + "id", relId)))));
    }

    /// <summary>Chart part behind a chart graphic frame, or null.</summary>
    public static ChartPart? PartOf(OpenXmlPart owner, XElement frame)
    {
        // Takes the first c:chart element anywhere under the frame and resolves its r:id against
        // the owner's relationships; a missing id, an unknown id or a target that is not a
        // ChartPart all give null.
        var id = frame.Descendants().FirstOrDefault(e => e.Name == Ooxml.C + "chart")
            ?.Attribute(Ooxml.R + "id")?.Value;
        return id != null && owner.TryGetPartById(id, out var p) ? p as ChartPart : null;
    }

    /// <summary>Whether a slide shape holds a chart.</summary>
    public static bool IsChart(XElement shape) =>
        shape.Name.LocalName == "graphicFrame" && shape.Descendants().Any(e => e.Name == Ooxml.C + "chart");

    /// <summary>
    /// Series are collected from every plot-area child whose name ends in "Chart", so a combination
    /// chart yields one flat list. Returns an empty table when no chart type element is found.
    /// </summary>
    public static ChartTable Read(XElement chartSpace)
    {
        var table = new ChartTable();
        if (ChartKind.TypeElement(chartSpace) == null) return table;
        var series = chartSpace.Element(Ooxml.C + "chart")!.Element(Ooxml.C + "plotArea")!.Elements()
            .Where(e => e.Name.LocalName.EndsWith("Chart", StringComparison.Ordinal))
            .SelectMany(ChartRenderer.ReadSeries)
            .ToList();
        // Categories come from the first series only: its numeric X values, formatted with the
        // current culture, when it has any, otherwise its category strings.
        var first = series.FirstOrDefault();
        if (first != null)
            if (first.X.Count > 0)
                table.Categories.AddRange(first.X.Select(x =>
                    x?.ToString(CultureInfo.CurrentCulture) ?? ""));
            else
                table.Categories.AddRange(first.Categories);
        // Makes the table rectangular: with 3 categories and a longest series of 5 values,
        // categories 4 and 5 are generated by name, and a series with only 2 values gets nulls in
        // slots 3 to 5.
        var count = Math.Max(table.Categories.Count,
            series.Count == 0 ? 0 : series.Max(s => s.Values.Count));
        while (table.Categories.Count < count) table.Categories.Add($"Kategori {table.Categories.Count + 1}");
        foreach (var s in series)
            table.Series.Add((s.Name, Enumerable.Range(0, count)
                .Select(i => s.Values.ElementAtOrDefault(i)).ToList()));
        return table;
    }

    /// <summary>
    /// Replaces only the c:ser children of the existing chart type element, leaving title, axes,
    /// labels and other settings untouched. The type element must exist; an unrecognised kind falls
    /// back to the first entry of ChartKind.All.
    /// </summary>
    public static void Write(PptxDocument doc, ChartPart part, ChartTable table)
    {
        var root = doc.Xml(part).Root!;
        var kind = ChartKind.Of(root) ?? ChartKind.All[0];
        var type = ChartKind.TypeElement(root)!;
        var sers = type.Elements(Ooxml.C + "ser").ToList();
        // The insertion point is taken before removal: the element just before the first old
        // series, or else the last of the known leading setting elements, so new series land where
        // the old ones were rather than after dLbls or axId. With neither, they go first.
        var previous = (sers.FirstOrDefault()?.PreviousNode as XElement)
                       ?? type.Elements().LastOrDefault(e => e.Name.LocalName
                           is "varyColors" or "grouping" or "barDir" or "scatterStyle" or "radarStyle");
        foreach (var s in sers) s.Remove();
        // The detached old series are passed in so each new series at the same index reuses its
        // shape properties; ToList runs the lazy iterator before insertion.
        var added = SeriesElements(kind, table, sers).ToList();
        if (previous != null) previous.AddAfterSelf(added);
        else type.AddFirst(added);
        doc.Touch(part);
        WriteWorkbook(doc, part, table, kind);
    }

    /// <summary>Keeps the current title, styling and labels while replacing the plot's chart type.</summary>
    public static void ChangeKind(PptxDocument doc, ChartPart part, ChartKind kind)
    {
        // Rebuilds the whole chartSpace for the new kind from the table read out of the current
        // one, carrying over title text, legend position and whether labels were on.
        var root = doc.Xml(part).Root!;
        var table = Read(root);
        var chart = root.Element(Ooxml.C + "chart")!;
        string? title = chart.Element(Ooxml.C + "title") is { } title2
            ? string.Concat(title2.Descendants(Ooxml.A + "t").Select(x => x.Value)) : null;
        // A title element with no run text still counts as a title, so it gets the default title
        // string rather than being dropped.
        if (chart.Element(Ooxml.C + "title") != null && string.IsNullOrEmpty(title)) title = "Grafik Başlığı";
        // A legend without legendPos is treated as placed on the right.
        var legend = chart.Element(Ooxml.C + "legend")?.Element(Ooxml.C + "legendPos")?.Attr("val")
                     ?? (chart.Element(Ooxml.C + "legend") != null ? "r" : null);
        // Labels count as on if any showVal or showPercent anywhere in the chart is true,
        // including per-series ones.
        var labels = root.Descendants(Ooxml.C + "showVal").Concat(root.Descendants(Ooxml.C + "showPercent"))
            .Any(e => e.AttrBool("val") == true);
        // Series styling is kept only when the family matches once "3D" is stripped, e.g.
        // bar3DChart to barChart; moving to another family gives default series shapes.
        var oldType = ChartKind.TypeElement(root);
        var previous = oldType != null && oldType.Name.LocalName.Replace("3D", "", StringComparison.Ordinal) == kind.Element
            ? oldType.Elements(Ooxml.C + "ser").ToList()
            : [];
        var rebuilt = Build(kind, table, title, legend, labels, previous);
        // Build writes a placeholder externalData id; copying the old element keeps the
        // relationship to the already embedded workbook, which WriteWorkbook then finds and
        // overwrites instead of adding a second part.
        var externalData = root.Element(Ooxml.C + "externalData");
        if (externalData != null)
            rebuilt.Element(Ooxml.C + "externalData")?.ReplaceWith(new XElement(externalData));
        root.ReplaceWith(rebuilt);
        doc.Touch(part);
        WriteWorkbook(doc, part, table, kind);
    }

    /// <summary>
    /// Replaces any title with the given text, or removes it when null. Title and autoTitleDeleted
    /// go to the start of c:chart in that order, matching the layout Build produces;
    /// autoTitleDeleted is 1 only when there is no title.
    /// </summary>
    public static void SetTitle(PptxDocument doc, ChartPart part, string? title)
    {
        var chart = doc.Xml(part).Root!.Element(Ooxml.C + "chart")!;
        chart.Element(Ooxml.C + "title")?.Remove();
        chart.Element(Ooxml.C + "autoTitleDeleted")?.Remove();
        var deleted = new XElement(Ooxml.C + "autoTitleDeleted", new XAttribute("val", title == null ? 1 : 0));
        if (title != null) chart.AddFirst(TitleElement(title), deleted);
        else chart.AddFirst(deleted);
        doc.Touch(part);
    }

    /// <summary>
    /// Removes the legend and, for a non-null position, inserts a new one right after plotArea,
    /// where Build places it.
    /// </summary>
    public static void SetLegend(PptxDocument doc, ChartPart part, string? position)
    {
        var chart = doc.Xml(part).Root!.Element(Ooxml.C + "chart")!;
        chart.Element(Ooxml.C + "legend")?.Remove();
        if (position != null) chart.Element(Ooxml.C + "plotArea")!.AddAfterSelf(LegendElement(position));
        doc.Touch(part);
    }

    /// <summary>
    /// Drops every series-level and group-level dLbls and writes one group-level dLbls after the
    /// last series, or at the end of the type element when there are none. Here pie3DChart also
    /// gets pie-style labels, and only doughnuts skip the centred position. Charts without a
    /// recognised type element are left unchanged.
    /// </summary>
    public static void SetDataLabels(PptxDocument doc, ChartPart part, bool on)
    {
        var type = ChartKind.TypeElement(doc.Xml(part).Root!);
        if (type == null) return;
        var pie = type.Name.LocalName is "pieChart" or "pie3DChart" or "doughnutChart";
        foreach (var s in type.Elements(Ooxml.C + "ser")) s.Element(Ooxml.C + "dLbls")?.Remove();
        type.Element(Ooxml.C + "dLbls")?.Remove();
        var labels = DataLabels(on, pie, type.Name.LocalName == "doughnutChart");
        if (type.Elements(Ooxml.C + "ser").LastOrDefault() is { } last) last.AddAfterSelf(labels);
        else type.Add(labels);
        doc.Touch(part);
    }

    /// <summary>
    /// Null when there is no title element; a title without text runs gives an empty string.
    /// </summary>
    public static string? Title(XElement chartSpace)
    {
        var title = chartSpace.Element(Ooxml.C + "chart")?.Element(Ooxml.C + "title");
        return title == null ? null : string.Concat(title.Descendants(Ooxml.A + "t").Select(t => t.Value));
    }

    /// <summary>
    /// Same rule as ChangeKind: a legend without an explicit position reads as "r", no legend reads
    /// as null.
    /// </summary>
    public static string? LegendPosition(XElement chartSpace) =>
        chartSpace.Element(Ooxml.C + "chart")?.Element(Ooxml.C + "legend")?.Element(Ooxml.C + "legendPos")?.Attr("val")
        ?? (chartSpace.Element(Ooxml.C + "chart")?.Element(Ooxml.C + "legend") != null ? "r" : null);

    /// <summary>
    /// Only dLbls whose own showVal or showPercent is true count, so a dLbls present with both
    /// flags at 0 means labels are off.
    /// </summary>
    public static bool HasDataLabels(XElement chartSpace) => chartSpace.Descendants(Ooxml.C + "dLbls")
        .Any(d => d.Elements().Any(e => e.Name.LocalName is "showVal" or "showPercent" &&
                                        e.AttrBool("val") == true));

    /// <summary>
    /// Text properties for labels and axes. Size is given in points and stored in hundredths,
    /// truncated, so 11.97 becomes sz 1197; the theme colour is adjusted by lumMod and lumOff in
    /// thousandths of a percent.
    /// </summary>
    static XElement Text(double size, bool bold = false, string color = "tx1", int lumMod = 65000, int lumOff = 35000) =>
        new(Ooxml.C + "txPr", new XElement(Ooxml.A + "bodyPr", new XAttribute("rot", 0),
                new XAttribute("spcFirstLastPara", 1), new XAttribute("vertOverflow", "ellipsis"),
                new XAttribute("vert", "horz"), new XAttribute("wrap", "square"), new XAttribute("anchor", "ctr"),
                new XAttribute("anchorCtr", 1)),
            new XElement(Ooxml.A + "lstStyle"),
            new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "pPr",
                    new XElement(Ooxml.A + "defRPr", new XAttribute("sz", (int)(size * 100)),
                        new XAttribute("b", bold ? 1 : 0),
                        new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr",
                            new XAttribute("val", color), new XElement(Ooxml.A + "lumMod", new XAttribute("val", lumMod)),
                            new XElement(Ooxml.A + "lumOff", new XAttribute("val", lumOff)))),
                        new XElement(Ooxml.A + "latin", new XAttribute("typeface", "+mn-lt")))),
                new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR"))));

    /// <summary>
    /// Shape properties with neither fill nor outline.
    /// </summary>
    static XElement NoFill() => new(Ooxml.C + "spPr", new XElement(Ooxml.A + "noFill"),
        new XElement(Ooxml.A + "ln", new XElement(Ooxml.A + "noFill")));

    /// <summary>
    /// Rich title holding the text in a single run at 18.62 pt, not overlaid on the plot area.
    /// </summary>
    static XElement TitleElement(string title) => new(Ooxml.C + "title",
        new XElement(Ooxml.C + "tx", new XElement(Ooxml.C + "rich",
            new XElement(Ooxml.A + "bodyPr", new XAttribute("rot", 0), new XAttribute("spcFirstLastPara", 1),
                new XAttribute("vertOverflow", "ellipsis"), new XAttribute("vert", "horz"),
                new XAttribute("wrap", "square"), new XAttribute("anchor", "ctr"), new XAttribute("anchorCtr", 1)),
            new XElement(Ooxml.A + "lstStyle"),
            new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "pPr", new XElement(Ooxml.A + "defRPr",
                    new XAttribute("sz", 1862), new XAttribute("b", 0),
                    new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr",
                        new XAttribute("val", "tx1"), new XElement(Ooxml.A + "lumMod", new XAttribute("val", 65000)),
                        new XElement(Ooxml.A + "lumOff", new XAttribute("val", 35000)))))),
                new XElement(Ooxml.A + "r", new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR")),
                    new XElement(Ooxml.A + "t", title))))),
        new XElement(Ooxml.C + "overlay", new XAttribute("val", 0)), NoFill());

    /// <summary>
    /// Legend at the given position code, such as "r" or "b", not overlaid on the plot.
    /// </summary>
    static XElement LegendElement(string position) => new(Ooxml.C + "legend",
        new XElement(Ooxml.C + "legendPos", new XAttribute("val", position)),
        new XElement(Ooxml.C + "overlay", new XAttribute("val", 0)),
        NoFill(), Text(11.97));

    /// <summary>
    /// When off, only the show flags remain, all 0, plus leader lines for pies. When on, non-pie
    /// kinds show values in dark text, while pies and doughnuts show percentages in bold
    /// background-colour text; only pies, not doughnuts, get a centred label position.
    /// </summary>
    static XElement DataLabels(bool on, bool pie, bool doughnut = false) => new(Ooxml.C + "dLbls",
        on ? NoFill() : null,
        on ? Text(11.97, pie, pie ? "bg1" : "tx1", pie ? 100000 : 75000, pie ? 0 : 25000) : null,
        on && pie && !doughnut ? new XElement(Ooxml.C + "dLblPos", new XAttribute("val", "ctr")) : null,
        new XElement(Ooxml.C + "showLegendKey", new XAttribute("val", 0)),
        new XElement(Ooxml.C + "showVal", new XAttribute("val", on && !pie ? 1 : 0)),
        new XElement(Ooxml.C + "showCatName", new XAttribute("val", 0)),
        new XElement(Ooxml.C + "showSerName", new XAttribute("val", 0)),
        new XElement(Ooxml.C + "showPercent", new XAttribute("val", on && pie ? 1 : 0)),
        new XElement(Ooxml.C + "showBubbleSize", new XAttribute("val", 0)),
        pie ? new XElement(Ooxml.C + "showLeaderLines", new XAttribute("val", 1)) : null);

    /// <summary>
    /// Converts a zero-based column index to spreadsheet letters. For 26: index becomes 27, (27 -
    /// 1) % 26 = 0 gives "A", index becomes 26 / 26 = 1, giving another "A", so the result is "AA";
    /// 0 gives "A" and 25 gives "Z".
    /// </summary>
    static string Column(int index)
    {
        var name = "";
        for (index++; index > 0; index = (index - 1) / 26)
        {
            var n = (index - 1) % 26;
            var ch = (char)('A' + n);
            name = ch + name;
        }

        return name;
    }

    /// <summary>
    /// String reference holding the formula and a cache of every value, indexed from 0.
    /// </summary>
    static XElement StrRef(string formula, IReadOnlyList<string> values) => new(Ooxml.C + "strRef",
        new XElement(Ooxml.C + "f", formula),
        new XElement(Ooxml.C + "strCache", new XElement(Ooxml.C + "ptCount", new XAttribute("val", values.Count)),
            values.Select((v, i) => new XElement(Ooxml.C + "pt", new XAttribute("idx", i),
                new XElement(Ooxml.C + "v", v)))));

    /// <summary>
    /// Null values produce no pt element, but ptCount still counts them, so later points keep their
    /// idx and gaps stay blank. Numbers use the round-trip format with the invariant culture so the
    /// cache parses back exactly.
    /// </summary>
    static XElement NumRef(string formula, IReadOnlyList<double?> values) => new(Ooxml.C + "numRef",
        new XElement(Ooxml.C + "f", formula),
        new XElement(Ooxml.C + "numCache", new XElement(Ooxml.C + "formatCode", "General"),
            new XElement(Ooxml.C + "ptCount", new XAttribute("val", values.Count)),
            values.Select((v, i) => v is { } number
                ? new XElement(Ooxml.C + "pt", new XAttribute("idx", i),
                    new XElement(Ooxml.C + "v", number.ToString("R", CultureInfo.InvariantCulture)))
                : null)));

    /// <summary>
    /// Lazily yields one c:ser per table series, referring to the layout WriteWorkbook writes:
    /// names in row 1, categories in column A, series i in column Column(i + 1). With 3 categories,
    /// series 0 takes its name from $B$1 and its values from $B$2:$B$4.
    /// </summary>
    static IEnumerable<XElement> SeriesElements(ChartKind kind, ChartTable table,
        IReadOnlyList<XElement>? previous = null)
    {
        // Data starts at row 2, so the last data row is the category count plus one.
        var last = table.Categories.Count;
        var lastString = (last + 1).ToString(CultureInfo.InvariantCulture);
        var scatter = kind.Element == "scatterChart";
        for (var i = 0; i < table.Series.Count; i++)
        {
            var (name, values) = table.Series[i];
            var column = Column(i + 1);
            // Shape properties are copied from the series at the same index in previous when it
            // has them; otherwise the kind's default shape for index i is used.
            var shape = previous?.ElementAtOrDefault(i)?.Element(Ooxml.C + "spPr") is { } source
                ? new XElement(source)
                : DefaultSeriesShape(kind, i);
            var series = new XElement(Ooxml.C + "ser",
                new XElement(Ooxml.C + "idx", new XAttribute("val", i)),
                new XElement(Ooxml.C + "order", new XAttribute("val", i)),
                new XElement(Ooxml.C + "tx", StrRef(Sheet + "!$" + column + "$1", [name])),
                shape);
            switch (kind.Element)
            {
                case "barChart":
                    series.Add(new XElement(Ooxml.C + "invertIfNegative", new XAttribute("val", 0)));
                    break;
                case "lineChart" or "radarChart" or "scatterChart":
                    series.Add(kind.Markers || scatter || kind.Element == "radarChart"
                        ? new XElement(Ooxml.C + "marker", new XElement(Ooxml.C + "symbol",
                            new XAttribute("val", kind.Element == "radarChart" ? "none" : "circle")),
                            new XElement(Ooxml.C + "size", new XAttribute("val", 5)))
                        : new XElement(Ooxml.C + "marker",
                            new XElement(Ooxml.C + "symbol", new XAttribute("val", "none"))));
                    break;
                case "pieChart" or "doughnutChart":
                    // Pie colours belong to points, not the series: one dPt per category, with
                    // accent colours cycling by category index and a light outline.
                    series.Add(Enumerable.Range(0, last).Select(p => new XElement(Ooxml.C + "dPt",
                        new XElement(Ooxml.C + "idx", new XAttribute("val", p)),
                        new XElement(Ooxml.C + "bubble3D", new XAttribute("val", 0)),
                        new XElement(Ooxml.C + "spPr", new XElement(Ooxml.A + "solidFill", Accent(p)),
                            new XElement(Ooxml.A + "ln", new XAttribute("w", 19050),
                                new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr",
                                    new XAttribute("val", "lt1"))))))));
                    break;
            }

            if (scatter)
            {
                // Scatter x values are parsed from the category text, accepting a comma as decimal
                // mark; text that does not parse takes its 1-based position, so "abc" at index 0
                // becomes 1.
                var x = table.Categories.Select((c, k) => double.TryParse(c.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    ? (double?)d
                    : k + 1).ToList();
                series.Add(new XElement(Ooxml.C + "xVal", NumRef("Sayfa1!$A$2:$A$" + lastString, x)));
                series.Add(new XElement(Ooxml.C + "yVal",
                    NumRef(Sheet + "!$" + column + "$2:$" + column + "$" + lastString, values)));
                series.Add(new XElement(Ooxml.C + "smooth", new XAttribute("val", 0)));
            }
            else
            {
                series.Add(new XElement(Ooxml.C + "cat", StrRef("Sayfa1!$A$2:$A$" + lastString, table.Categories)));
                series.Add(new XElement(Ooxml.C + "val",
                    NumRef(Sheet + "!$" + column + "$2:$" + column + "$" + lastString, values)));
                // Line series get an explicit smooth 0 after their values, as scatter series do
                // above.
                if (kind.Element == "lineChart")
                    series.Add(new XElement(Ooxml.C + "smooth", new XAttribute("val", 0)));
            }

            yield return series;
        }
    }

    /// <summary>
    /// Cycles through the six theme accents; indices 6 to 11 reuse them with lumMod 60000, and 12
    /// to 17 repeat the plain ones. Index 7 gives accent2 with lumMod.
    /// </summary>
    static XElement Accent(int index) => new(Ooxml.A + "schemeClr", new XAttribute("val", $"accent{index % 6 + 1}"),
        index / 6 % 2 == 1 ? new XElement(Ooxml.A + "lumMod", new XAttribute("val", 60000)) : null);

    /// <summary>
    /// Line-like kinds draw the series as a 28575 EMU round-capped line in the accent colour; pie
    /// and doughnut series get only a light outline because their dPt elements carry the colours;
    /// other kinds get a solid accent fill with no outline.
    /// </summary>
    static XElement DefaultSeriesShape(ChartKind kind, int i) => kind.Element switch
    {
        "lineChart" or "scatterChart" or "radarChart" => new XElement(Ooxml.C + "spPr",
            new XElement(Ooxml.A + "ln", new XAttribute("w", 28575), new XAttribute("cap", "rnd"),
                new XElement(Ooxml.A + "solidFill", Accent(i)), new XElement(Ooxml.A + "round"))),
        "pieChart" or "doughnutChart" => new XElement(Ooxml.C + "spPr",
            new XElement(Ooxml.A + "ln", new XAttribute("w", 19050), new XElement(Ooxml.A + "solidFill",
                new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "lt1"))))),
        _ => new XElement(Ooxml.C + "spPr", new XElement(Ooxml.A + "solidFill", Accent(i)),
            new XElement(Ooxml.A + "ln", new XElement(Ooxml.A + "noFill")))
    };

    /// <summary>
    /// Children of the type element are added in a fixed order: direction and grouping, style,
    /// varyColors, series, data labels, kind-specific gap or slice settings, then axis ids. Pie and
    /// doughnut charts get no axes and vary colours by point. The externalData element carries a
    /// placeholder relationship id that callers must resolve, as WriteWorkbook and ChangeKind do.
    /// </summary>
    public static XElement Build(ChartKind kind, ChartTable table, string? title, string? legend, bool labels,
        IReadOnlyList<XElement>? previousSeries = null)
    {
        var pie = kind.Element is "pieChart" or "doughnutChart";
        var scatter = kind.Element == "scatterChart";
        var type = new XElement(Ooxml.C + kind.Element);
        if (kind.BarDirection != null) type.Add(new XElement(Ooxml.C + "barDir", new XAttribute("val", kind.BarDirection)));
        if (kind.Element is "barChart" or "lineChart" or "areaChart")
            type.Add(new XElement(Ooxml.C + "grouping", new XAttribute("val", kind.Grouping)));
        if (scatter) type.Add(new XElement(Ooxml.C + "scatterStyle", new XAttribute("val", kind.Extra ?? "lineMarker")));
        if (kind.Element == "radarChart")
            type.Add(new XElement(Ooxml.C + "radarStyle", new XAttribute("val", kind.Extra ?? "marker")));
        type.Add(new XElement(Ooxml.C + "varyColors", new XAttribute("val", pie ? 1 : 0)));
        type.Add(SeriesElements(kind, table, previousSeries));
        type.Add(DataLabels(labels, pie, kind.Element == "doughnutChart"));
        switch (kind.Element)
        {
            case "barChart":
                // Clustered bars get a gap and a slight negative overlap between series; other
                // groupings overlap fully at 100 so stacked segments share one column.
                var bar = kind.Grouping == "clustered";
                type.Add(new XElement(Ooxml.C + "gapWidth", new XAttribute("val", bar ? 219 : 150)));
                type.Add(new XElement(Ooxml.C + "overlap", new XAttribute("val", bar ? -27 : 100)));
                break;
            case "lineChart":
                type.Add(new XElement(Ooxml.C + "marker", new XAttribute("val", 1)));
                break;
            case "pieChart":
                type.Add(new XElement(Ooxml.C + "firstSliceAng", new XAttribute("val", 0)));
                break;
            case "doughnutChart":
                type.Add(new XElement(Ooxml.C + "firstSliceAng", new XAttribute("val", 0)),
                    new XElement(Ooxml.C + "holeSize", new XAttribute("val", 75)));
                break;
        }

        var axes = new List<XElement>(2);
        if (!pie)
        {
            // The two fixed axis ids tie the type element to the axes built below, and each axis
            // names the other through crossAx.
            type.Add(new XElement(Ooxml.C + "axId", new XAttribute("val", 500000001)),
                new XElement(Ooxml.C + "axId", new XAttribute("val", 500000002)));
            // Horizontal bars swap positions: categories on the left, values at the bottom.
            var horizontal = kind.BarDirection == "bar";
            var gridLine = new XElement(Ooxml.C + "majorGridlines", new XElement(Ooxml.C + "spPr",
                new XElement(Ooxml.A + "ln", new XAttribute("w", 9525), new XAttribute("cap", "flat"),
                    new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr",
                        new XAttribute("val", "tx1"), new XElement(Ooxml.A + "lumMod", new XAttribute("val", 15000)),
                        new XElement(Ooxml.A + "lumOff", new XAttribute("val", 85000)))))));
            // Local builder for a value axis; tick labels use a percent format for percentStacked
            // charts, and major gridlines are added only when grid is set, each time as a copy of
            // gridLine.
            XElement ValueAxis(string id, string cross, string pos, bool grid, string between) => new(Ooxml.C + "valAx",
                new XElement(Ooxml.C + "axId", new XAttribute("val", id)),
                new XElement(Ooxml.C + "scaling", new XElement(Ooxml.C + "orientation", new XAttribute("val", "minMax"))),
                new XElement(Ooxml.C + "delete", new XAttribute("val", 0)),
                new XElement(Ooxml.C + "axPos", new XAttribute("val", pos)), grid ? new XElement(gridLine) : null,
                new XElement(Ooxml.C + "numFmt", new XAttribute("formatCode",
                    kind.Grouping == "percentStacked" ? "0%" : "General"), new XAttribute("sourceLinked", 1)),
                new XElement(Ooxml.C + "majorTickMark", new XAttribute("val", "none")),
                new XElement(Ooxml.C + "minorTickMark", new XAttribute("val", "none")),
                new XElement(Ooxml.C + "tickLblPos", new XAttribute("val", "nextTo")), NoFill(), Text(11.97),
                new XElement(Ooxml.C + "crossAx", new XAttribute("val", cross)),
                new XElement(Ooxml.C + "crosses", new XAttribute("val", "autoZero")),
                new XElement(Ooxml.C + "crossBetween", new XAttribute("val", between)));
            var cutLine = new XElement(Ooxml.C + "spPr", new XElement(Ooxml.A + "noFill"),
                new XElement(Ooxml.A + "ln", new XAttribute("w", 9525), new XAttribute("cap", "flat"),
                    new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr",
                        new XAttribute("val", "tx1"), new XElement(Ooxml.A + "lumMod", new XAttribute("val", 25000)),
                        new XElement(Ooxml.A + "lumOff", new XAttribute("val", 75000))))));
            // Scatter charts plot numbers on both axes, so they get two value axes, with gridlines
            // only on the vertical one.
            if (scatter)
            {
                axes.Add(ValueAxis("500000001", "500000002", "b", false, "midCat"));
                axes.Add(ValueAxis("500000002", "500000001", "l", true, "midCat"));
            }
            else
            {
                // The category axis carries gridlines only for radar charts.
                axes.Add(new XElement(Ooxml.C + "catAx", new XElement(Ooxml.C + "axId", new XAttribute("val", 500000001)),
                    new XElement(Ooxml.C + "scaling", new XElement(Ooxml.C + "orientation", new XAttribute("val", "minMax"))),
                    new XElement(Ooxml.C + "delete", new XAttribute("val", 0)),
                    new XElement(Ooxml.C + "axPos", new XAttribute("val", horizontal ? "l" : "b")),
                    kind.Element == "radarChart" ? new XElement(gridLine) : null,
                    new XElement(Ooxml.C + "numFmt", new XAttribute("formatCode", "General"),
                        new XAttribute("sourceLinked", 1)),
                    new XElement(Ooxml.C + "majorTickMark", new XAttribute("val", "none")),
                    new XElement(Ooxml.C + "minorTickMark", new XAttribute("val", "none")),
                    new XElement(Ooxml.C + "tickLblPos", new XAttribute("val", "nextTo")), cutLine, Text(11.97),
                    new XElement(Ooxml.C + "crossAx", new XAttribute("val", 500000002)),
                    new XElement(Ooxml.C + "crosses", new XAttribute("val", "autoZero")),
                    new XElement(Ooxml.C + "auto", new XAttribute("val", 1)),
                    new XElement(Ooxml.C + "lblAlgn", new XAttribute("val", "ctr")),
                    new XElement(Ooxml.C + "lblOffset", new XAttribute("val", 100)),
                    new XElement(Ooxml.C + "noMultiLvlLbl", new XAttribute("val", 0))));
                // Area charts cross at midCat so points sit on the category ticks; other kinds
                // cross between categories.
                axes.Add(ValueAxis("500000002", "500000001", horizontal ? "b" : "l", true,
                    kind.Element == "areaChart" ? "midCat" : "between"));
            }
        }

        // Title, then autoTitleDeleted, then plotArea and the legend right after it: the order
        // SetTitle and SetLegend rely on when editing in place.
        var chart = new XElement(Ooxml.C + "chart", title != null ? TitleElement(title) : null,
            new XElement(Ooxml.C + "autoTitleDeleted", new XAttribute("val", title == null ? 1 : 0)),
            new XElement(Ooxml.C + "plotArea", new XElement(Ooxml.C + "layout"), type, axes, NoFill()),
            legend != null ? LegendElement(legend) : null,
            new XElement(Ooxml.C + "plotVisOnly", new XAttribute("val", 1)),
            new XElement(Ooxml.C + "dispBlanksAs", new XAttribute("val", "gap")));
        return new XElement(Ooxml.C + "chartSpace", new XAttribute(XNamespace.Xmlns + "c", Ooxml.C.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "a", Ooxml.A.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "r", Ooxml.R.NamespaceName),
            new XElement(Ooxml.C + "date1904", new XAttribute("val", 0)),
            new XElement(Ooxml.C + "lang", new XAttribute("val", "tr-TR")),
            new XElement(Ooxml.C + "roundedCorners", new XAttribute("val", 0)), chart, NoFill(),
            new XElement(Ooxml.C + "txPr", new XElement(Ooxml.A + "bodyPr"), new XElement(Ooxml.A + "lstStyle"),
                new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "pPr", new XElement(Ooxml.A + "defRPr")),
                    new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR")))),
            new XElement(Ooxml.C + "externalData", new XAttribute(Ooxml.R + "id", "rIdVeri"),
                new XElement(Ooxml.C + "autoUpdate", new XAttribute("val", 0))));
    }

    /// <summary>
    /// Regenerates the embedded workbook from the table. Row 1 holds series names from column B on;
    /// column A holds categories, stored as numbers for scatter charts when they parse under the
    /// same rule as the x values; null values leave cells empty.
    /// </summary>
    static void WriteWorkbook(PptxDocument doc, ChartPart part, ChartTable table, ChartKind kind)
    {
        byte[] bytes;
        using (var book = new XLWorkbook())
        {
            var sheet = book.Worksheets.Add(Sheet);
            for (var c = 0; c < table.Series.Count; c++) sheet.Cell(1, c + 2).Value = table.Series[c].Item1;
            for (var r = 0; r < table.Categories.Count; r++)
            {
                if (kind.Element == "scatterChart" && double.TryParse(table.Categories[r].Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
                    sheet.Cell(r + 2, 1).Value = x;
                else sheet.Cell(r + 2, 1).Value = table.Categories[r];
                for (var c = 0; c < table.Series.Count; c++)
                    if (table.Series[c].Item2.ElementAtOrDefault(r) is double v) sheet.Cell(r + 2, c + 2).Value = v;
            }

            sheet.Columns().AdjustToContents();
            using var stream = new MemoryStream();
            book.SaveAs(stream);
            bytes = stream.ToArray();
        }

        var root = doc.Xml(part).Root!;
        var external = root.Element(Ooxml.C + "externalData");
        EmbeddedPackagePart? external_part = null;
        // An existing workbook is found through the externalData r:id; a placeholder id such as
        // Build's does not resolve, so a new embedded part is added and the id is rewritten to its
        // real relationship id.
        if (external?.Attribute(Ooxml.R + "id")?.Value is { } id && part.TryGetPartById(id, out var existing))
            external_part = existing as EmbeddedPackagePart;
        if (external_part == null)
        {
            external_part = part.AddEmbeddedPackagePart(WorkbookType);
            var relId = part.GetIdOfPart(external_part);
            if (external == null)
            {
                external = new XElement(Ooxml.C + "externalData", new XElement(Ooxml.C + "autoUpdate",
                    new XAttribute("val", 0)));
                (root.Element(Ooxml.C + "txPr") ??
                    root.Element(Ooxml.C + "spPr") ??
                    root.Element(Ooxml.C + "chart"))!.AddAfterSelf(external);
            }

            external.SetAttributeValue(Ooxml.R + "id", relId);
            doc.Touch(part);
        }

        // FeedData replaces the part's content with the new bytes, and because the part is reused
        // when found, repeated calls keep one workbook per chart.
        using var workbook = new MemoryStream(bytes);
        external_part.FeedData(workbook);
    }
}
