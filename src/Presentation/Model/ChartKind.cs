using System;
using System.Linq;
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// An Excel chart type resolved from the chart XML: the authored type element plus the handful of modelling
/// params (bar direction, grouping, markers, line smoothing) that distinguish visually different subtypes sharing
/// one element. Kept pure (no UI) so it is unit-testable.
/// </summary>
public sealed record ChartKind(string Name, string Group, string Element,
    string BarDirection = null, string Grouping = "clustered", bool Markers = false, string Extra = null)
{
    /// <summary>The authored subtypes.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<ChartKind> All = new[]
    {
        new ChartKind("Kümelenmiş Sütun", "Sütun", "barChart", "col", "clustered"),
        new ChartKind("Yığılmış Sütun", "Sütun", "barChart", "col", "stacked"),
        new ChartKind("%100 Yığılmış Sütun", "Sütun", "barChart", "col", "percentStacked"),
        new ChartKind("Kümelenmiş Çubuk", "Çubuk", "barChart", "bar", "clustered"),
        new ChartKind("Yığılmış Çubuk", "Çubuk", "barChart", "bar", "stacked"),
        new ChartKind("%100 Yığılmış Çubuk", "Çubuk", "barChart", "bar", "percentStacked"),

        new ChartKind("Çizgi", "Çizgi", "lineChart", Grouping: "standard"),
        new ChartKind("İşaretçili Çizgi", "Çizgi", "lineChart", Grouping: "standard", Markers: true),
        new ChartKind("Yığılmış Çizgi", "Çizgi", "lineChart", Grouping: "stacked"),

        new ChartKind("Pasta", "Pasta", "pieChart", Grouping: ""),
        new ChartKind("Halka", "Pasta", "doughnutChart", Grouping: ""),

        new ChartKind("Alan", "Alan", "areaChart", Grouping: "standard"),
        new ChartKind("Yığılmış Alan", "Alan", "areaChart", Grouping: "stacked"),
        new ChartKind("%100 Yığılmış Alan", "Alan", "areaChart", Grouping: "percentStacked"),

        new ChartKind("Dağılım (XY)", "Dağılım", "scatterChart", Grouping: "", Extra: "lineMarker"),
        new ChartKind("Radar", "Radar", "radarChart", Grouping: "", Extra: "marker"),
    };

    /// <summary>Resolves a chart (its c:chart child) to its authored kind; for line charts the markers flag is set
    /// when any series has a marker symbol other than none and the chart-level marker flag is not off.</summary>
    public static ChartKind Of(XElement chartSpace)
    {
        var typeEl = TypeElement(chartSpace);
        if (typeEl == null)
            return null;
        // The 3D variants (e.g. bar3DChart) are folded onto their flat kind, so "bar3DChart"
        // resolves as "barChart".
        var element = typeEl.Name.LocalName.Replace("3D", "", StringComparison.Ordinal);
        var dir = typeEl.Element(Ooxml.C + "barDir") is { } bd ? Ooxml.Attr(bd, "val") : null;
        // A missing grouping, or one without a val, becomes "" rather than null. A kind that needs
        // a grouping then fails the first match and falls through to the first kind with the same
        // element.
        var grouping = typeEl.Element(Ooxml.C + "grouping") is { } g ? Ooxml.Attr(g, "val") ?? "" : "";
        var markers = element == "lineChart"
                      && typeEl.Elements(Ooxml.C + "ser").Any(s =>
                      {
                          // A series with no marker or no symbol counts as having markers, because
                          // only an explicit "none" symbol turns them off.
                          var sym = s.Element(Ooxml.C + "marker")?.Element(Ooxml.C + "symbol") is { } sy
                              ? Ooxml.Attr(sy, "val")
                              : null;
                          return sym != "none";
                      })
                      && (typeEl.Element(Ooxml.C + "marker") is not { } tm || Ooxml.AttrBool(tm, "val") != false);
        // Pie, doughnut, scatter and radar kinds have an empty Grouping, so they match on element
        // alone. Stacked line ignores the markers flag, so a stacked line chart with markers still
        // resolves to "Yığılmış Çizgi".
        return All.FirstOrDefault(k => k.Element == element
                                       && (k.BarDirection == null || k.BarDirection == dir)
                                       && (k.Grouping == "" || k.Grouping == grouping)
                                       && (element != "lineChart" || k.Markers == markers ||
                                           k.Grouping == "stacked"))
               ?? All.FirstOrDefault(k => k.Element == element);
    }

    /// <summary>The authored type element of a c:chartSpace (e.g. barChart), or null when there is no c:chart
    /// or c:plotArea body.</summary>
    public static XElement TypeElement(XElement chartSpace)
    {
        // Returns null when c:chart is absent. Of then returns null too.
        var chart = chartSpace.Element(Ooxml.C + "chart");
        var plot = chart?.Element(Ooxml.C + "plotArea");
        // Only the first child whose name ends in "Chart" is taken, so in a combo chart the kind
        // comes from the first plotted type.
        return plot?.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith("Chart", StringComparison.Ordinal));
    }
}
