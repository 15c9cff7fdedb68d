/*
 * Renders a DrawingML chart (a c:chartSpace element) onto a WPF Canvas using rectangles, lines,
 * paths and text blocks. Render wraps Draw. Draw reads every series of each "*Chart" group through
 * ReadSeries, Strings and Numbers, then places the title and legend by shrinking an outer
 * rectangle. It then dispatches on the first group's type to the pie, radar or axis-based drawing.
 * The axis path computes value-axis ranges with NiceScale, reserves margins for tick labels, and
 * hands each group to DrawBars, DrawLines or DrawScatter, which map values through Scale into the
 * plot rectangle. Shapes are appended in drawing order, so later ones paint over earlier ones.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;

/// <summary>
/// Draws a c:chartSpace part on a Canvas (plot area, axes, bars, lines, areas,
/// scatter and pies) using the native WPF controls and vector shapes.
/// </summary>
public static class ChartRenderer {
	/// <summary>
	/// Culture used for every formatted number, upper-cased label and fallback category number;
	/// parsing of cached XML values uses the invariant culture instead.
	/// </summary>
	static readonly System.Globalization.CultureInfo Turkish =
		System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

	/// <summary>
	/// One c:ser element as read by ReadSeries. Values and Categories are indexed by the point's
	/// idx, with gaps left null or empty. Group holds the local name of the owning chart-type
	/// element and is used to match series back to their group. Index is c:idx when present, else
	/// the series' position within its group.
	/// </summary>
	public sealed class Series {
		public string Name = "";
		public List<string> Categories = [];
		public List<double?> Values = [];
		/// <summary>
		/// Filled only when the series has c:xVal; when empty, DrawScatter uses 1-based point
		/// positions as x.
		/// </summary>
		public List<double?> X = [];
		public string Group = "";
		public XElement Element = null!;
		/// <summary>
		/// Format code of the value cache, used when a data label or value axis has no format of
		/// its own.
		/// </summary>
		public string? FormatCode;
		public int Index;
	}

	/// <summary>
	/// Resolved run properties for chart text. Size is in WPF pixels, so the default 13.3 matches a
	/// 10 pt font at 96/72 (10 × 96 / 72 ≈ 13.33).
	/// </summary>
	sealed class TextStyle {
		public double Size = 13.3;
		public Brush Brush = TextRenderer.Frozen(Color.FromRgb(89, 89, 89));
		public FontFamily Family = new("Segoe UI");
		public bool Bold;
		public bool Caps;
	}

	/// <summary>
	/// Axis settings read from catAx, valAx, dateAx or serAx. Min, Max and Major are only computed
	/// for value axes; category axes keep zeros, so Ticks yields nothing for them.
	/// </summary>
	sealed class Axis {
		public string Id = "";
		public string Kind = "";
		public XElement Element = null!;
		public bool Deleted;
		/// <summary>
		/// Axis side from c:axPos; "l" and "r" rotate the axis title.
		/// </summary>
		public string Position = "b";
		public double Min, Max, Major;
		/// <summary>
		/// True for orientation maxMin; Scale then mirrors the fraction, and for category axes the
		/// drawing order of slots is reversed.
		/// </summary>
		public bool Reverse;
		public string? Format;
		public bool Gridlines;
		public Brush? GridBrush;
		public string CrossesAt = "autoZero";
	}

	/// <summary>
	/// Data-label settings from one c:dLbls element. The four content flags pick which parts the
	/// label text contains. Deleted and Offsets come from per-point c:dLbl entries, keyed by point
	/// idx.
	/// </summary>
	sealed class LabelInfo {
		public XElement? Element;
		public bool Value, Percent, Category, SeriesName;
		public string? Position, Format;
		public XElement? Style;
		public HashSet<int> Deleted = [];
		public Dictionary<int, Vector> Offsets = [];
		/// <summary>
		/// A point gets a label only when its idx is not deleted and at least one content flag is
		/// on.
		/// </summary>
		public bool Show(int i) =>
			!Deleted.Contains(i) && (Value || Percent || Category || SeriesName);
		public Vector? Offset(int i) => Offsets.TryGetValue(i, out var o) ? o : null;
		/// <summary>
		/// Builds the label in the fixed order series name, category, value, percent, joined by ";
		/// ". Example: with SeriesName and Value on, a series named "Sales" and value 12.5 with no
		/// format gives "Sales; 12,5", because Format uses the Turkish decimal comma.
		/// </summary>
		public string Text(Series s, int i, double value, double? share) {
			var parts = new List<string>();
			if (SeriesName) parts.Add(s.Name);
			if (Category) parts.Add(s.Categories.ElementAtOrDefault(i) ?? "");
			// The label's own number format wins over the series' cached format code.
			if (Value) parts.Add(ChartRenderer.Format(value, Format ?? s.FormatCode));
			// Percent uses the label format only if it contains '%'; otherwise "0%", so a share of
			// 0.25 prints "25%".
			if (Percent && share != null)
				parts.Add(ChartRenderer.Format(share.Value, Format is { } f && f.Contains('%') ? f : "0%"));
			return string.Join("; ", parts);
		}
	}

	/// <summary>
	/// Each helper returns null when the element is absent, so callers can supply a default with
	/// ??.
	/// </summary>
	static bool? ValBool(XElement? e) => e == null ? null : Ooxml.AttrBool(e, "val");
	static int? ValInt(XElement? e) => e == null ? null : Ooxml.AttrInt(e, "val");
	static double? ValDouble(XElement? e) => e == null ? null : Ooxml.AttrDouble(e, "val");
	static string? Val(XElement? e) => e == null ? null : Ooxml.Attr(e, "val");

	/// <summary>
	/// Creates a clipped canvas of the requested size and lets Draw fill it. The canvas is returned
	/// even when drawing fails.
	/// </summary>
	public static FrameworkElement Render(XElement chartSpace, RenderContext ctx, Size size) {
		var host = new Canvas { Width = size.Width, Height = size.Height, ClipToBounds = true };
		// Only the listed exception types are caught; any other type propagates to the caller.
		try {
			Draw(host, chartSpace, ctx, size);
		} catch (Exception ex) when (ex is FormatException or ArgumentException
			or InvalidOperationException or OverflowException or NullReferenceException) {
			// Removes whatever shapes were drawn before the failure, so the fallback message is
			// the only visible content.
			host.Children.Clear();
			host.Children.Add(new TextBlock {
				Text = "Grafik çizilemedi",
				Foreground = Brushes.Gray,
				Margin = new Thickness(8)
			});
		}
		return host;
	}

	/// <summary>
	/// Reads the c:ser children of one chart-type element in document order. Categories come from
	/// c:cat, or from c:xVal for scatter series. Values come from c:val, or c:yVal, and the value
	/// cache also supplies FormatCode.
	/// </summary>
	public static List<Series> ReadSeries(XElement typeElement) {
		var result = new List<Series>();
		int n = 0;
		foreach (var ser in typeElement.Elements(Ooxml.C + "ser")) {
			var series = new Series {
				Element = ser,
				Index = ValInt(ser.Element(Ooxml.C + "idx")) ?? n,
				Group = typeElement.Name.LocalName
			};
			// Falls back to "Seri" plus a 1-based ordinal when c:tx yields no string.
			series.Name = Strings(ser.Element(Ooxml.C + "tx")).FirstOrDefault() ?? $"Seri {n + 1}";
			var cat = ser.Element(Ooxml.C + "cat") ?? ser.Element(Ooxml.C + "xVal");
			series.Categories = Strings(cat);
			var val = ser.Element(Ooxml.C + "val") ?? ser.Element(Ooxml.C + "yVal");
			series.Values = Numbers(val, out series.FormatCode);
			// xVal is read twice: once above as strings for category labels, and here as numbers
			// for scatter x positions.
			if (ser.Element(Ooxml.C + "xVal") is { } xv)
				series.X = Numbers(xv, out _);
			result.Add(series);
			n++;
		}
		return result;
	}

	/// <summary>
	/// Finds the first string or numeric cache anywhere under the container. Numeric points are
	/// turned into formatted strings. Without a cache it uses only the first level of a multi-level
	/// string cache, then a bare c:v literal. If none of these exists, it returns an empty list.
	/// </summary>
	public static List<string> Strings(XElement? container) {
		var cache = container?.Descendants().FirstOrDefault(e =>
			e.Name.LocalName is "strCache" or "strLit" or "numCache" or "numLit");
		if (cache is null) {
			var multi = container?.Descendants()
				.FirstOrDefault(e => e.Name.LocalName == "multiLvlStrCache");
			var lvl = multi?.Elements(Ooxml.C + "lvl").FirstOrDefault();
			if (lvl is not null) cache = lvl;
			else {
				var v = container?.Element(Ooxml.C + "v");
				if (v is not null) return [v.Value];
				return [];
			}
		}
		// The list length comes from ptCount, or from the number of c:pt elements when ptCount is
		// missing. The list is prefilled with empty strings, so points absent from the cache stay
		// "".
		int count = ValInt(cache.Element(Ooxml.C + "ptCount"))
			?? cache.Elements(Ooxml.C + "pt").Count();
		var result = Enumerable.Repeat("", count).ToList();
		var format = cache.Element(Ooxml.C + "formatCode")?.Value;
		foreach (var pt in cache.Elements(Ooxml.C + "pt")) {
			// A point without idx lands at index 0. Points whose idx is outside [0, count) are
			// dropped.
			int idx = Ooxml.AttrInt(pt, "idx") ?? 0;
			string v = pt.Element(Ooxml.C + "v")?.Value ?? "";
			// A numeric point uses its own formatCode attribute before the cache's format. For
			// example, "0.5" with "0%" becomes "50%".
			if (cache.Name.LocalName is "numCache" or "numLit"
				&& double.TryParse(v, System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out var num))
				v = Format(num, Ooxml.Attr(pt, "formatCode") ?? format);
			if (idx >= 0 && idx < count) result[idx] = v;
		}
		return result;
	}

	/// <summary>
	/// Reads only numeric caches; a string-only container gives an empty list and a null format.
	/// Unlike Strings, a point without idx gets -1 and is skipped.
	/// </summary>
	public static List<double?> Numbers(XElement? container, out string? format) {
		format = null;
		var cache = container?.Descendants().FirstOrDefault(e =>
			e.Name.LocalName is "numCache" or "numLit");
		if (cache is null) return [];
		format = cache.Element(Ooxml.C + "formatCode")?.Value;
		int count = ValInt(cache.Element(Ooxml.C + "ptCount"))
			?? cache.Elements(Ooxml.C + "pt").Count();
		var result = Enumerable.Repeat<double?>(null, count).ToList();
		foreach (var pt in cache.Elements(Ooxml.C + "pt")) {
			int idx = Ooxml.AttrInt(pt, "idx") ?? -1;
			if (idx < 0 || idx >= count) continue;
			// Unparsable or missing c:v text leaves the slot null, which the drawing methods treat
			// as a gap.
			if (double.TryParse(pt.Element(Ooxml.C + "v")?.Value,
				System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out var d))
				result[idx] = d;
		}
		return result;
	}

	/// <summary>
	/// Draws in a fixed order: background, title, legend, then the plot. The outer rectangle
	/// shrinks after each non-overlaid title or legend, and the plot is fitted into what remains.
	/// </summary>
	static void Draw(Canvas canvas, XElement space, RenderContext ctx, Size size) {
		var chart = space.Element(Ooxml.C + "chart");
		if (chart is null) return;
		// The base font starts from the theme's minor Latin font, "+mn-lt", with Calibri as the
		// fallback; chart-level txPr then overrides it.
		var textStyle = TextFrom(space.Element(Ooxml.C + "txPr"), ctx,
			new TextStyle { Family = TextRenderer.Font(ctx.Theme.Font("+mn-lt") ?? "Calibri") });
		Brush? background = SlideRenderer.Fill(
			SlideRenderer.FillElement(space.Element(Ooxml.C + "spPr")), ctx,
			new Rect(size));
		var outline = Line(space.Element(Ooxml.C + "spPr"), ctx);
		// A rectangle covering the whole canvas is added first, so every other element paints on
		// top of the chart background and outline.
		canvas.Children.Add(new Rectangle {
			Width = size.Width, Height = size.Height, Fill = background,
			Stroke = outline?.Brush, StrokeThickness = outline?.Thickness ?? 0
		});

		var plotArea = chart.Element(Ooxml.C + "plotArea");
		// Chart groups are the plot-area children whose local name ends in "Chart", kept in XML
		// order; the first one decides the drawing path.
		var groups = plotArea?.Elements()
			.Where(e => e.Name.LocalName.EndsWith("Chart", StringComparison.Ordinal)).ToList()
			?? [];
		var allSeries = groups.SelectMany(ReadSeries).ToList();

		var outer = new Rect(size).InflateNonEmpty(-7, -7);
		var titleEl = chart.Element(Ooxml.C + "title");
		bool autoTitleDeleted = ValBool(chart.Element(Ooxml.C + "autoTitleDeleted")) == true;
		// With a c:title element, the text is its rich text, else the single series' name, else a
		// fixed default. Without one, a title appears only for pie or doughnut charts with exactly
		// one series and autoTitleDeleted not set, and it is that series' name.
		string? title = titleEl != null
			? RichText(titleEl.Element(Ooxml.C + "tx"))
				?? (allSeries.Count == 1 ? allSeries[0].Name : "Grafik Başlığı")
			: (!autoTitleDeleted && allSeries.Count == 1
				&& groups.All(t => t.Name.LocalName.StartsWith("pie", StringComparison.Ordinal)
					|| t.Name.LocalName == "doughnutChart"))
				? allSeries[0].Name : null;
		if (title is { Length: > 0 }) {
			// The title style comes from txPr, or else the rich body. Its default size is 1.4 ×
			// the base size, e.g. 13.3 × 1.4 ≈ 18.6.
			var titleStyle = TextFrom(titleEl?.Element(Ooxml.C + "txPr")
				?? titleEl?.Element(Ooxml.C + "tx")?.Element(Ooxml.C + "rich"), ctx, new TextStyle {
					Size = textStyle.Size * 1.4, Brush = textStyle.Brush, Family = textStyle.Family
				});
			var label = Text(title, titleStyle);
			label.MaxWidth = outer.Width;
			label.TextWrapping = TextWrapping.Wrap;
			label.TextAlignment = TextAlignment.Center;
			// Measuring with the outer width as the limit fixes the wrapped height before the
			// label is centred horizontally.
			label.Measure(new Size(outer.Width, double.PositiveInfinity));
			bool overlay = ValBool(titleEl?.Element(Ooxml.C + "overlay")) == true;
			Place(canvas, label, outer.X + (outer.Width - label.DesiredSize.Width) / 2, outer.Y);
			// A non-overlay title pushes the remaining area down by its height plus 6 px. The
			// remaining height never goes below 10.
			if (!overlay)
				outer = new Rect(outer.X, outer.Y + label.DesiredSize.Height + 6,
					outer.Width, Math.Max(10, outer.Height - label.DesiredSize.Height - 6));
		}

		var legend = chart.Element(Ooxml.C + "legend");
		// The legend is skipped when no series were read; DrawLegend returns the area left after
		// it.
		if (legend != null && allSeries.Count > 0)
			outer = DrawLegend(canvas, legend, groups, allSeries, ctx, textStyle, outer);

		// Title and legend have already been drawn, so an empty plot area still shows them.
		if (plotArea is null || groups.Count == 0) return;

		var plot = outer.InflateNonEmpty(-4, -4);
		var layout = plotArea.Element(Ooxml.C + "layout")?.Element(Ooxml.C + "manualLayout");
		bool inner = false;
		// A manual layout gives x, y, w and h as fractions of the whole canvas and replaces the
		// rectangle left by title and legend. Example: x = 0.1 and w = 0.8 on a 500 px canvas
		// gives plot X = 50 and width 400. layoutTarget "inner" means the margin reservation for
		// tick labels is skipped later.
		if (layout?.Element(Ooxml.C + "w") != null) {
			double x = ValDouble(layout.Element(Ooxml.C + "x")) ?? 0;
			double y = ValDouble(layout.Element(Ooxml.C + "y")) ?? 0;
			double w = ValDouble(layout.Element(Ooxml.C + "w")) ?? 1;
			double h = ValDouble(layout.Element(Ooxml.C + "h")) ?? 1;
			plot = new Rect(x * size.Width, y * size.Height,
				Math.Max(1, w * size.Width), Math.Max(1, h * size.Height));
			inner = layout.Element(Ooxml.C + "layoutTarget")
				?.Attribute("val")?.Value == "inner";
		}

		// The plot fill is resolved against the plot rectangle before any axis margins are taken
		// out of it.
		Brush? plotFill = SlideRenderer.Fill(
			SlideRenderer.FillElement(plotArea.Element(Ooxml.C + "spPr")), ctx, plot);

		// Only the first group decides the path. Pies draw just the series of that group's type,
		// while radar receives every series.
		var firstType = groups[0].Name.LocalName;
		if (firstType is "pieChart" or "pie3DChart" or "doughnutChart" or "ofPieChart") {
			DrawPie(canvas, groups[0],
				allSeries.Where(s => s.Group == firstType).ToList(), ctx, textStyle, plot);
		} else if (firstType == "radarChart") {
			DrawRadar(canvas, groups[0], allSeries, ctx, textStyle, plot);
		} else {
			DrawAxesCharts(canvas, plotArea, groups, allSeries, ctx, textStyle, plot,
				inner, plotFill);
		}
	}

	/// <summary>
	/// Builds legend entries, lays them out in a WrapPanel, and positions it on the side given by
	/// legendPos (default "r"). It returns the area left for the plot, which is unchanged when the
	/// legend overlays it.
	/// </summary>
	static Rect DrawLegend(Canvas canvas, XElement legend, List<XElement> types, List<Series> series,
		RenderContext ctx, TextStyle baseText, Rect area) {
		var style = TextFrom(legend.Element(Ooxml.C + "txPr"), ctx, baseText);
		string pos = legend.Element(Ooxml.C + "legendPos")?.Attribute("val")?.Value ?? "r";
		bool overlay = ValBool(legend.Element(Ooxml.C + "overlay")) == true;
		// Hidden entries are collected by idx; an entry without idx records -1, which matches no
		// point or series.
		var deleted = legend.Elements(Ooxml.C + "legendEntry")
			.Where(e => ValBool(e.Element(Ooxml.C + "delete")) == true)
			.Select(e => ValInt(e.Element(Ooxml.C + "idx")) ?? -1).ToHashSet();
		var entries = new List<(string Text, Brush? Swatch, Pen? Line, bool Stroke)>();
		// Per-point legend entries apply only to a single group whose varyColors is not explicitly
		// false.
		bool varyColors = types.Count == 1
			&& ValBool(types[0].Element(Ooxml.C + "varyColors")) != false;
		// Pie-type groups list one entry per category of the first series, coloured with the same
		// per-point palette DrawPie uses.
		if (varyColors && types[0].Name.LocalName is "pieChart" or "pie3DChart" or "doughnutChart" or "ofPieChart") {
			var s = series[0];
			for (int i = 0; i < s.Categories.Count; i++)
				if (!deleted.Contains(i))
					entries.Add((s.Categories[i], PointFill(s, i, ctx, true), null, false));
		} else {
			// With clustered horizontal bars and a top or bottom legend, entries are reversed.
			bool bars = types.Any(t =>
				t.Element(Ooxml.C + "barDir")?.Attribute("val")?.Value == "bar"
				&& (t.Element(Ooxml.C + "grouping")?.Attribute("val")?.Value is null
					or "clustered"));
			var order = pos is "b" or "t" && bars ? series.AsEnumerable().Reverse() : series;
			foreach (var s in order) {
				// Deleted legend entries are matched against the series' c:idx, not against its
				// position in the list.
				if (deleted.Contains(s.Index)) continue;
				// Line-like groups get a short line sample using the series pen; all other groups
				// get a filled square.
				bool stroke = s.Group is "lineChart" or "line3DChart" or "scatterChart"
					or "radarChart";
				entries.Add((s.Name, stroke ? null : SeriesFill(s, ctx),
					stroke ? SeriesLine(s, ctx) : null, stroke));
			}
		}
		if (entries.Count == 0) return area;
		// Swatch size is 0.75 of the font size, but at least 7 px; at 13.3 px text it is about 10
		// px.
		double swatch = Math.Max(7, style.Size * 0.75);
		var items = entries.Select(e => {
			var sp = new StackPanel { Orientation = Orientation.Horizontal };
			sp.Margin = new Thickness(4, 1, 8, 1);
			FrameworkElement shape;
			if (!e.Stroke)
				shape = new Rectangle { Width = swatch, Height = swatch, Fill = e.Swatch,
					VerticalAlignment = VerticalAlignment.Center };
			else shape = new Line {
				X1 = 0, X2 = swatch * 2, Y1 = swatch / 2, Y2 = swatch / 2,
				Stroke = e.Line?.Brush ?? Brushes.Gray, StrokeThickness = Math.Max(1.5, e.Line?.Thickness ?? 2),
				Width = swatch * 2, Height = swatch, VerticalAlignment = VerticalAlignment.Center
			};
			sp.Children.Add(shape);
			var label = Text(e.Text, style);
			label.Margin = new Thickness(4, 0, 0, 0);
			label.VerticalAlignment = VerticalAlignment.Center;
			sp.Children.Add(label);
			sp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return sp;
		}).ToList();
		// Side legends stack vertically and are measured against half the area width. Top and
		// bottom legends flow horizontally and are measured against half the area height.
		var panel = new WrapPanel {
			Orientation = pos is "r" or "l" or "tr" ? Orientation.Vertical : Orientation.Horizontal
		};
		foreach (var item in items) panel.Children.Add(item);
		if (pos is "r" or "l" or "tr") {
			panel.MaxHeight = area.Height;
			panel.Measure(new Size(area.Width / 2, area.Height));
		} else {
			panel.MaxWidth = area.Width;
			panel.Measure(new Size(area.Width, area.Height / 2));
		}
		Size size = panel.DesiredSize;
		double x, y;
		// "t" centres at the top, "l" centres on the left, and "r" or "tr" sit at the right edge,
		// with "tr" at the top. Any other value centres at the bottom. When not overlaid, each
		// case removes the legend size plus 4 px from that side, keeping at least 10 px.
		switch (pos) {
			case "t": x = area.X + (area.Width - size.Width) / 2; y = area.Y;
				if (!overlay) area = new Rect(area.X, area.Y + size.Height + 4,
					area.Width, Math.Max(10, area.Height - size.Height - 4)); break;
			case "l": x = area.X; y = area.Y + (area.Height - size.Height) / 2;
				if (!overlay) area = new Rect(area.X + size.Width + 4, area.Y,
					Math.Max(10, area.Width - size.Width - 4), area.Height); break;
			case "r" or "tr": x = area.Right - size.Width;
				y = pos == "tr" ? area.Y : area.Y + (area.Height - size.Height) / 2;
				if (!overlay) area = new Rect(area.X, area.Y,
					Math.Max(10, area.Width - size.Width - 4), area.Height); break;
			default: x = area.X + (area.Width - size.Width) / 2; y = area.Bottom - size.Height;
				if (!overlay)
					area = new Rect(area.X, area.Y, area.Width,
						Math.Max(10, area.Height - size.Height - 4));
				break;
		}
		// A manual layout moves the panel to fractions of the canvas size. The area already
		// reserved by the switch above is kept.
		var manual = legend.Element(Ooxml.C + "layout")?.Element(Ooxml.C + "manualLayout");
		if (manual?.Element(Ooxml.C + "x") != null && canvas.Width > 0) {
			x = ValDouble(manual.Element(Ooxml.C + "x")) ?? 0;
			x *= canvas.Width;
			y = ValDouble(manual.Element(Ooxml.C + "y")) ?? 0;
			y *= canvas.Height;
		}
		Place(canvas, panel, x, y);
		return area;
	}

	/// <summary>
	/// Draws charts that have axes. It builds the axes, pairs every group with a category and a
	/// value axis, computes each value axis range, and reserves margins for labels. It then draws
	/// gridlines and tick labels, the series, the category axis line and labels, and finally the
	/// axis titles.
	/// </summary>
	static void DrawAxesCharts(Canvas canvas, XElement plotArea, List<XElement> types,
		List<Series> allSeries, RenderContext ctx, TextStyle baseText, Rect plot,
		bool inner, Brush? plotFill) {
		// Axes keep document order. A number format is taken only when numFmt is not
		// source-linked; otherwise it is resolved later from the series.
		var axes = plotArea.Elements().Where(e => e.Name.LocalName is "catAx" or "valAx"
			or "dateAx" or "serAx").Select(e => new Axis {
				Id = Val(e.Element(Ooxml.C + "axId")) ?? "", Kind = e.Name.LocalName,
				Element = e, Deleted = ValBool(e.Element(Ooxml.C + "delete")) == true,
				Position = Val(e.Element(Ooxml.C + "axPos")) ?? "b",
				Reverse = e.Element(Ooxml.C + "scaling")
					?.Element(Ooxml.C + "orientation")?.Attribute("val")?.Value == "maxMin",
				Format = e.Element(Ooxml.C + "numFmt") is { } fmt
				&& Ooxml.AttrBool(fmt, "sourceLinked") != true ? Ooxml.Attr(fmt, "formatCode") : null,
				Gridlines = e.Element(Ooxml.C + "majorGridlines") != null,
				GridBrush = Line(e.Element(Ooxml.C + "majorGridlines")?.Element(Ooxml.C + "spPr"), ctx)?.Brush,
				CrossesAt = Val(e.Element(Ooxml.C + "crosses")) ?? "autoZero"
			}).ToList();
		if (axes.Count == 0) return;
		// Each group looks up its axes by c:axId. The category axis is the first referenced
		// non-value axis, or else the first referenced axis, so scatter charts get their x value
		// axis here. The value axis is the last referenced valAx other than that, or else the
		// first valAx in the plot.
		var groups = types.Select(t => {
			var ids = t.Elements(Ooxml.C + "axId").Select(a => Ooxml.Attr(a, "val") ?? "").ToList();
			var cat = axes.FirstOrDefault(a => ids.Contains(a.Id) && a.Kind != "valAx")
				?? axes.FirstOrDefault(a => ids.Contains(a.Id));
			var val = axes.LastOrDefault(a => ids.Contains(a.Id) && a.Kind == "valAx" && a != cat)
				?? axes.FirstOrDefault(a => a.Kind == "valAx");
			// Series are matched on both group name and element membership, so two groups of the
			// same type keep their own series.
			return (t, Series: allSeries.Where(s => s.Group == t.Name.LocalName
				&& t.Elements(Ooxml.C + "ser").Contains(s.Element)).ToList(), Cat: cat, Val: val);
		}).ToList();
		// One horizontal bar group switches the layout of the whole plot: value labels go along
		// the bottom and category labels down the left.
		bool horizontalBars = types.Any(t =>
			t.Name.LocalName is "barChart" or "bar3DChart"
			&& t.Element(Ooxml.C + "barDir")?.Attribute("val")?.Value == "bar");
		// The slot count is the longest value or category list across all series, never less than
		// 1.
		int categories = Math.Max(1, allSeries.Count == 0 ? 1 : allSeries.Max(s =>
			Math.Max(s.Values.Count, s.Categories.Count)));
		// Category labels come from the first series that has any. Otherwise they are "1".."n", so
		// the list is never empty.
		var labels = allSeries.Select(s => s.Categories).FirstOrDefault(c => c.Count > 0)
			?? Enumerable.Range(1, categories).Select(i => i.ToString(Turkish)).ToList();

		// Scales.
		foreach (var axis in axes.Where(a => a.Kind == "valAx")) {
			// A value axis scales every group that uses it for values, plus scatter groups that
			// use it as their x axis.
			var g = groups.Where(g => g.Val == axis || (g.Cat == axis && g.t.Name.LocalName == "scatterChart")).ToList();
			double min = double.MaxValue, max = double.MinValue;
			foreach (var gr in g) {
				string grouping = gr.t.Element(Ooxml.C + "grouping")?.Attribute("val")?.Value ?? "clustered";
				bool scatterValue = gr.Cat == axis && gr.t.Name.LocalName == "scatterChart";
				// Stacked groups take each category's positive and negative sums separately.
				// Example: values 30, -10 and 20 give pos 50 and neg -10. In percentStacked the
				// total magnitude is 60, so the range becomes about -0.167..0.833.
				if ((grouping is "stacked" or "percentStacked") && !scatterValue) {
					for (int i = 0; i < categories; i++) {
						double neg = 0, pos = 0;
						foreach (var s in gr.Series) {
							double v = s.Values.ElementAtOrDefault(i) ?? 0;
							if (v >= 0) pos += v; else neg += v;
						}
						if (grouping == "percentStacked") {
							double t = pos - neg;
							pos = t > 0 ? pos / t : 0;
							neg = t > 0 ? neg / t : 0;
						}
						min = Math.Min(min, neg); max = Math.Max(max, pos);
					}
				} else {
					// Unstacked groups scan every non-null value, or the x list when this axis is
					// a scatter group's x axis.
					foreach (var s in gr.Series)
						foreach (var v in scatterValue ? s.X : s.Values)
							if (v is double d) { min = Math.Min(min, d); max = Math.Max(max, d); }
				}
			}
			// With no numeric data at all, the range falls back to 0..1.
			if (min == double.MaxValue) { min = 0; max = 1; }
			bool percent = g.Any(g => g.t.Element(Ooxml.C + "grouping")?.Attribute("val")?.Value == "percentStacked");
			var box = axis.Element.Element(Ooxml.C + "scaling");
			double? cmin = ValDouble(box?.Element(Ooxml.C + "min"));
			double? cmax = ValDouble(box?.Element(Ooxml.C + "max"));
			double? major = ValDouble(axis.Element.Element(Ooxml.C + "majorUnit"));
			// Bars and areas always include zero. Other types start at zero only when the data is
			// non-negative and the minimum is below 60 % of the maximum. Example: line values
			// 10..100 start at 0, while 80..100 start at 80.
			bool bar = g.Any(g => g.t.Name.LocalName is "barChart" or "bar3DChart"
				or "areaChart" or "area3DChart");
			(axis.Min, axis.Max, axis.Major) = NiceScale(cmin ?? (!bar && !(min >= 0
				&& max > 0 && min < max * 0.6) ? min : Math.Min(0, min)), cmax ?? max, major, percent);
			// Explicit scaling min and max replace the rounded ends from NiceScale exactly, but
			// the step NiceScale chose is kept.
			if (cmin != null) axis.Min = cmin.Value;
			if (cmax != null) axis.Max = cmax.Value;
			if (percent && axis.Format == null) axis.Format = "0%";
			// Without an axis format, the first series format code found among the axis' groups is
			// used.
			axis.Format ??= g.SelectMany(g => g.Series).Select(s => s.FormatCode).FirstOrDefault(f => f != null);
		}
		// TextFrom with no txPr returns an independent copy of the base style.
		var labelStyle = TextFrom(null, ctx, baseText);
		// Margins, the zero line and category labels follow the first group's axes. A secondary
		// axis is any other visible value axis that some group plots against, and its labels go on
		// the right.
		var valueAxis = groups.First().Val;
		var catAxis = groups.First().Cat;
		var secondary = axes.FirstOrDefault(a => a.Kind == "valAx" && a != valueAxis
			&& !a.Deleted && groups.Any(g => g.Val == a));
		// Reserve room for the tick labels and category names around the plot.
		if (!inner) {
			// Margins are measured from the real tick label text. For horizontal bars the value
			// labels sit under the plot, so their height is reserved at the bottom instead of
			// their width on the left.
			double left = 0, bottom = 0, right = 0;
			if (valueAxis != null && !valueAxis.Deleted) {
				double w = Ticks(valueAxis).Select(v => Measure(Format(v, valueAxis.Format),
					TextFrom(valueAxis.Element.Element(Ooxml.C + "txPr"), ctx, labelStyle))
					).DefaultIfEmpty().Max(s => horizontalBars ? s.Height : s.Width);
				if (horizontalBars) bottom = w + 6; else left = w + 6;
			}
			if (catAxis != null && !catAxis.Deleted) {
				var style = TextFrom(catAxis.Element.Element(Ooxml.C + "txPr"), ctx, labelStyle);
				var sizes = labels.Select(c => Measure(c, style)).ToList();
				if (horizontalBars) left = Math.Max(left, sizes.Max(s => s.Width) + 6);
				else {
					// If any category label is wider than its slot, about 2.1 line heights are
					// reserved. For example, a 400 px plot with 8 labels gives 50 px slots.
					double slot = plot.Width / Math.Max(1, labels.Count);
					bool rotated = sizes.Any(s => s.Width > slot);
					bottom = Math.Max(bottom, (rotated ? 2.1 : 1) * sizes.Max(s => s.Height) + 6);
				}
			}
			if (secondary != null)
				right = Ticks(secondary).Select(v => Measure(Format(v,
					secondary.Format), labelStyle).Width).DefaultIfEmpty(0).Max() + 6;
			// The plot also loses 4 px at the top, and both sides are kept at least 10 px.
			plot = new Rect(plot.X + left, plot.Y + 4,
				Math.Max(10, plot.Width - left - right), Math.Max(10, plot.Height - bottom - 4));
		}

		// Plot area background (c:plotArea → c:spPr).
		if (plotFill != null)
			canvas.Children.Add(Positioned(new Rectangle { Width = plot.Width, Height = plot.Height,
				Fill = plotFill }, plot.X, plot.Y));

		// Grid & axis text.
		foreach (var axis in axes.Where(a => a.Kind == "valAx")) {
			// The value axis runs vertically unless it is a scatter x axis or the bars are
			// horizontal; its gridlines and labels follow that direction.
			bool vertical = !groups.Any(g => g.Cat == axis && g.t.Name.LocalName == "scatterChart")
				&& !horizontalBars;
			var style = TextFrom(axis.Element.Element(Ooxml.C + "txPr"), ctx, labelStyle);
			foreach (double v in Ticks(axis)) {
				// Scale returns a 0..1 fraction along the axis. Vertical positions are measured up
				// from the plot bottom, so y = Bottom − p × Height.
				double p = Scale(axis, v);
				if (axis.Gridlines) {
					// Gridlines without their own line colour use a light gray.
					var gridline = axis.GridBrush
						?? TextRenderer.Frozen(Color.FromRgb(217, 217, 217));
					canvas.Children.Add(vertical
						? new Line { X1 = plot.X, X2 = plot.Right,
							Y1 = plot.Bottom - p * plot.Height,
							Y2 = plot.Bottom - p * plot.Height,
							Stroke = gridline,
							StrokeThickness = 0.75 }
						: new Line { X1 = plot.X + p * plot.Width, X2 = plot.X + p * plot.Width,
							Y1 = plot.Y, Y2 = plot.Bottom,
							Stroke = gridline,
							StrokeThickness = 0.75 });
				}
				// Tick labels are skipped for deleted axes and for tickLblPos "none", but
				// gridlines are still drawn.
				if (!axis.Deleted && axis.Element.Element(Ooxml.C + "tickLblPos")
					?.Attribute("val")?.Value != "none") {
					var label = Text(Format(v, axis.Format), style);
					label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					bool right = axis == secondary;
					if (vertical)
						Place(canvas, label, (right ? plot.Right + 4 : plot.X - label.DesiredSize.Width - 4),
							plot.Bottom - p * plot.Height - label.DesiredSize.Height / 2);
					else
						Place(canvas, label, plot.X + p * plot.Width - label.DesiredSize.Width / 2, plot.Bottom + 3);
				}
			}
		}

		// Plot. Bars and points follow the category labels' order.
		bool reverse = catAxis is { Kind: not "valAx", Reverse: true };
		// Groups are drawn in plot-area order, so later groups paint over earlier ones; groups
		// without any value axis are skipped.
		foreach (var g in groups) {
			if (g.Val == null) continue;
			switch (g.t.Name.LocalName) {
				case "barChart": case "bar3DChart":
					DrawBars(canvas, g.t, g.Series, g.Val, categories, plot, ctx, labelStyle,
						horizontalBars, reverse);
					break;
				case "lineChart": case "line3DChart": case "stockChart":
					DrawLines(canvas, g.t, g.Series, g.Val, categories, plot, ctx, labelStyle, false, reverse);
					break;
				case "areaChart": case "area3DChart":
					DrawLines(canvas, g.t, g.Series, g.Val, categories, plot, ctx, labelStyle, true, reverse);
					break;
				// Scatter and bubble groups are drawn only when their paired x axis is a value
				// axis.
				case "scatterChart" or "bubbleChart":
					if (g.Cat != null && g.Cat.Kind == "valAx")
						DrawScatter(canvas, g.t, g.Series, g.Cat, g.Val, plot, ctx, labelStyle);
					break;
			}
		}

		// Category axis line and labels, then axis titles.
		var gridBrush = TextRenderer.Frozen(Color.FromRgb(191, 191, 191));
		// The category axis line sits where the value is zero, clamped into the axis range.
		// Example: with Min -20 and Max 80, Scale(0) = 0.2, so the line is 20 % up from the plot
		// bottom.
		if (catAxis is { Kind: not "valAx"} ca) {
			var line = Line(ca.Element.Element(Ooxml.C + "spPr"), ctx);
			double zero = valueAxis == null ? 0
				: Scale(valueAxis, Math.Clamp(0, valueAxis.Min, valueAxis.Max));
			if (horizontalBars)
				canvas.Children.Add(new Line { X1 = plot.X + zero * plot.Width, X2 = plot.X + zero * plot.Width,
					Y1 = plot.Y, Y2 = plot.Bottom, Stroke = line?.Brush ?? gridBrush,
					StrokeThickness = line?.Thickness ?? 0.75 });
			else
				canvas.Children.Add(new Line { X1 = plot.X, X2 = plot.Right,
					Y1 = plot.Bottom - zero * plot.Height, Y2 = plot.Bottom - zero * plot.Height,
					Stroke = line?.Brush ?? gridBrush, StrokeThickness = line?.Thickness ?? 0.75 });
			// Each label is centred in its slot along the category direction. A reversed axis
			// mirrors the slot order; horizontal bars count slots up from the bottom.
			if (!ca.Deleted && ca.Element.Element(Ooxml.C + "tickLblPos")?.Attribute("val")?.Value != "none") {
				var style = TextFrom(ca.Element.Element(Ooxml.C + "txPr"), ctx, labelStyle);
				for (int i = 0; i < labels.Count; i++) {
					double slot = (horizontalBars ? plot.Height : plot.Width) / labels.Count;
					int ordinal = ca.Reverse ? labels.Count - 1 - i : i;
					var label = Text(labels[i], style);
					label.TextAlignment = TextAlignment.Center;
					if (horizontalBars) {
						label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
						double cy = plot.Bottom - (ordinal + 0.5) * slot;
						Place(canvas, label, plot.X - label.DesiredSize.Width - 4,
							cy - label.DesiredSize.Height / 2);
					} else {
						// Vertical-chart labels wrap within their slot width, but the width is
						// never less than 20 px.
						label.MaxWidth = Math.Max(20, slot);
						label.TextWrapping = TextWrapping.Wrap;
						label.Measure(new Size(Math.Max(20, slot), double.PositiveInfinity));
						double cx = plot.X + (ordinal + 0.5) * slot;
						Place(canvas, label, cx - label.DesiredSize.Width / 2, plot.Bottom + 3);
					}
				}
			}
		}
		// Titles of visible axes use the title's rich text, or else a fixed default.
		foreach (var axis in axes.Where(a => !a.Deleted
			&& a.Element.Element(Ooxml.C + "title") != null)) {
			var label = Text(RichText(axis.Element.Element(Ooxml.C + "title")
				!.Element(Ooxml.C + "tx")) ?? "Eksen Başlığı",
				TextFrom(axis.Element.Element(Ooxml.C + "title")
					?.Element(Ooxml.C + "txPr"), ctx, labelStyle));
			label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			// Left and right titles are rotated by -90° and measured again, so DesiredSize
			// describes the rotated box before it is placed about 30 px outside the plot. Other
			// titles go 22 px below the plot, kept inside the canvas height.
			if (axis.Position is "l" or "r") {
				label.LayoutTransform = new RotateTransform(-90);
				label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				Place(canvas, label, axis.Position == "l"
					? Math.Max(0, plot.X - label.DesiredSize.Width - 34) : plot.Right + 30,
						plot.Y + (plot.Height - label.DesiredSize.Height) / 2);
			} else {
				Place(canvas, label, plot.X + (plot.Width - label.DesiredSize.Width) / 2,
					Math.Min(canvas.Height - label.DesiredSize.Height,
						plot.Bottom + 22));
			}
		}
	}

	/// <summary>
	/// Maps a value to its fraction of the axis range, e.g. 50 on 0..200 gives 0.25, or 0.75 when
	/// reversed. An empty or inverted range gives 0, or 1 when reversed.
	/// </summary>
	static double Scale(Axis axis, double v) {
		double p = axis.Max <= axis.Min ? 0 : (v - axis.Min) / (axis.Max - axis.Min);
		return axis.Reverse ? 1 - p : p;
	}

	/// <summary>
	/// Yields ticks from Min upward in steps of Major, with a small tolerance so Max itself is
	/// included. It stops after 60 ticks. Each value is rounded to a multiple of Major, so
	/// floating-point drift such as 0.30000000000000004 does not reach the labels.
	/// </summary>
	static IEnumerable<double> Ticks(Axis axis) {
		if (axis.Major <= 0 || axis.Max <= axis.Min) yield break;
		int count = 0;
		for (double v = axis.Min; v <= axis.Max + axis.Major * 1e-6 && count < 60;
			v += axis.Major, count++)
			yield return Math.Round(v / axis.Major) * axis.Major;
	}

	/// <summary>
	/// Percent-stacked ranges floor the minimum to a tenth, never above 0, and use a maximum of at
	/// least 1 with a default step of 0.1. Example: min -0.167 becomes -0.2.
	/// </summary>
	static (double Min, double Max, double Major) NiceScale(double min, double max,
		double? major, bool percent) {
		if (percent) return (Math.Min(0, Math.Floor(min * 10) / 10), Math.Max(1, max)
			, major ?? 0.1);
		// An empty range is widened by one unit, and a positive minimum then drops to zero; 5..5
		// becomes 0..6.
		if (max <= min) { max = min + 1; if (min > 0) min = 0; }
		// Without an explicit major unit, 5 % headroom is added and the step aims at about eight
		// intervals. Example: 0..100 becomes 0..105, 105 / 8 = 13.1 rounds to step 20, and the
		// range becomes 0..120.
		if (max > 0 && major == null) max += (max - Math.Min(min, 0)) * 0.05;
		double span = max - min;
		double step = major ?? NiceStep(span / 8);
		double lo = Math.Floor(min / step) * step;
		double hi = Math.Ceiling(max / step) * step;
		if (hi <= max && major == null) hi += step * 0;
		// Keeps at least one step between the ends, so Scale and Ticks never see an empty range
		// here.
		if (hi == lo) hi = lo + step;
		return (lo, hi, step);
	}

	/// <summary>
	/// Rounds a raw step up to 1, 2, 5 or 10 times a power of ten, e.g. 0.37 becomes 0.5. The 1e-12
	/// floor keeps Log10 away from zero and negative input.
	/// </summary>
	static double NiceStep(double raw) {
		double mag = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(raw, 1e-12))));
		double f = raw / mag;
		return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * mag;
	}

	/// <summary>
	/// Draws one bar group. gapWidth (default 150) and overlap (default 100 when stacked, else 0)
	/// are percentages of one bar's width. Example: a 100 px slot with two clustered series gives
	/// bars of 100 / 3.5 ≈ 28.6 px, a 57.1 px cluster and a 21.4 px inset on each side.
	/// </summary>
	static void DrawBars(Canvas canvas, XElement type, List<Series> series, Axis axis,
		int categories, Rect plot, RenderContext ctx, TextStyle labelStyle, bool horizontal, bool reverse) {
		string grouping = type.Element(Ooxml.C + "grouping")?.Attribute("val")?.Value ?? "clustered";
		bool stacked = grouping is "stacked" or "percentStacked";
		double gap = (ValDouble(type.Element(Ooxml.C + "gapWidth")) ?? 150) / 100;
		double overlap = (ValDouble(type.Element(Ooxml.C + "overlap")) ?? (stacked ? 100 : 0)) / 100;
		double slot = (horizontal ? plot.Height : plot.Width) / categories;
		int n = stacked ? 1 : Math.Max(1, series.Count);
		double barH = slot / (n - (n - 1) * overlap + gap);
		double barW = barH * (n - (n - 1) * overlap);
		// Fraction of the zero line inside the axis range; unstacked bars grow from here.
		double zero = Scale(axis, Math.Clamp(0, axis.Min, axis.Max));
		// Running positive and negative totals per category, so stacked segments continue where
		// the previous series ended.
		var pos = new double[categories];
		var neg = new double[categories];
		var pctSum = new double[categories];
		// For percentStacked, the divisor per category is the sum of absolute values.
		if (grouping == "percentStacked")
			for (int i = 0; i < categories; i++)
				pctSum[i] = series.Sum(s => Math.Abs(s.Values.ElementAtOrDefault(i) ?? 0));
		var labels = DataLabels(type);
		for (int si = 0; si < series.Count; si++) {
			var s = series[si];
			var fill = SeriesFill(s, ctx);
			var line = Line(s.Element.Element(Ooxml.C + "spPr"), ctx);
			bool invert = ValBool(s.Element.Element(Ooxml.C + "invertIfNegative")) == true;
			var seriesLabels = DataLabels(s.Element) ?? labels;
			for (int i = 0; i < categories; i++) {
				// Null or missing values draw no bar. k is the slot after applying the reversed
				// category order, while i still indexes the data.
				if (s.Values.ElementAtOrDefault(i) is not double raw) continue;
				int k = reverse ? categories - 1 - i : i;
				double v = grouping == "percentStacked" && pctSum[i] > 0 ? raw / pctSum[i] : raw;
				double from, to;
				if (stacked) {
					// Positive values stack upward and negative values downward, each from its own
					// running total.
					if (v >= 0) { from = pos[i]; pos[i] += v; to = pos[i]; } else { from = neg[i]; neg[i] += v; to = neg[i]; }
				} else { from = 0; to = v; }
				// Clamping to the axis range keeps bars inside the plot when min or max is fixed
				// narrower than the data.
				double scaledFrom = Scale(axis, Math.Clamp(from, axis.Min, axis.Max));
				double scaledTo = Scale(axis, Math.Clamp(to, axis.Min, axis.Max));
				if (!stacked) scaledFrom = zero;
				double inset = (slot - barW) / 2 + (stacked ? 0 : si * barH * (1 - overlap));
				Rect r;
				if (horizontal) {
					double y = plot.Bottom - (k + 1) * slot + inset;
					r = new Rect(plot.X + Math.Min(scaledFrom, scaledTo) * plot.Width,
						y + (stacked ? 0 : 0), Math.Abs(scaledTo - scaledFrom) * plot.Width,
						stacked ? barW : barH);
					// Horizontal clustered bars are placed from series 0 at the bottom of the slot
					// upward.
					if (!stacked) r.Y = plot.Bottom - (k + 1) * slot + (slot - barW) / 2 + (n - 1 - si) * barH * (1 - overlap);
				} else {
					r = new Rect(plot.X + k * slot + inset, plot.Bottom - Math.Max(scaledFrom, scaledTo) * plot.Height,
						stacked ? barW : barH, Math.Abs(scaledTo - scaledFrom) * plot.Height);
				}
				// A per-point dPt fill wins. Otherwise negative values of an invertIfNegative
				// series turn white, and everything else uses the series fill.
				var color = PointOverride(s, i, ctx) ?? (invert && raw < 0 ? Brushes.White : fill)!;
				canvas.Children.Add(Positioned(new Rectangle {
					Width = Math.Max(0, r.Width), Height = Math.Max(0, r.Height), Fill = color,
					Stroke = line?.Brush, StrokeThickness = line?.Thickness ?? 0
				}, r.X, r.Y));
				var label = seriesLabels;
				if (label is { } && label.Show(i)) {
					var text = Text(label.Text(s, i, raw, grouping == "percentStacked" ? v : null),
						TextFrom(label.Style, ctx, labelStyle));
					text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					// Default label position is "ctr" for stacked and "outEnd" otherwise; unknown
					// positions are treated like "outEnd".
					string p = label.Position ?? (stacked ? "ctr" : "outEnd");
					var pt = horizontal
						? p switch {
							"ctr" => new Point(r.X + r.Width / 2 - text.DesiredSize.Width / 2, r.Y + r.Height / 2 - text.DesiredSize.Height / 2),
							"inEnd" => new Point(r.Right - text.DesiredSize.Width - 2, r.Y + r.Height / 2 - text.DesiredSize.Height / 2),
							"inBase" => new Point(r.X + 2, r.Y + r.Height / 2 - text.DesiredSize.Height / 2),
							_ => new Point(r.Right + 3, r.Y + r.Height / 2 - text.DesiredSize.Height / 2)
						}
						: p switch {
							"ctr" => new Point(r.X + r.Width / 2 - text.DesiredSize.Width / 2, r.Y + r.Height / 2 - text.DesiredSize.Height / 2),
							"inEnd" => new Point(r.X + r.Width / 2 - text.DesiredSize.Width / 2, r.Y + 2),
							"inBase" => new Point(r.X + r.Width / 2 - text.DesiredSize.Width / 2, r.Bottom - text.DesiredSize.Height - 2),
							_ => new Point(r.X + r.Width / 2 - text.DesiredSize.Width / 2, r.Y - text.DesiredSize.Height - 1)
						};
					Place(canvas, text, pt.X, pt.Y);
				}
			}
		}
	}

	/// <summary>
	/// Draws a line or area group. Points sit at slot centres, or on slot edges for midCat axes.
	/// Stacked values accumulate per category, and null values leave gaps only when not stacked.
	/// </summary>
	static void DrawLines(Canvas canvas, XElement type, List<Series> series,
		Axis axis, int categories, Rect plot, RenderContext ctx, TextStyle labelStyle, bool area, bool reverse) {
		string grouping = type.Element(Ooxml.C + "grouping")?.Attribute("val")?.Value ?? "standard";
		bool stacked = grouping is "stacked" or "percentStacked";
		double step = plot.Width / categories;
		var acc = new double[categories];
		var pctAcc = new double[categories];
		if (grouping == "percentStacked")
			for (int i = 0; i < categories; i++)
				pctAcc[i] = series.Sum(s => Math.Abs(s.Values.ElementAtOrDefault(i) ?? 0));
		// Group markers are on unless c:marker is present with val false.
		bool markers = type.Element(Ooxml.C + "marker") == null
			|| ValBool(type.Element(Ooxml.C + "marker")) != false;
		var labels = DataLabels(type);
		// Baselines start on the zero line. In stacked groups each series' top becomes the
		// baseline of the next series, so areas stack without overlapping.
		double[] baseline = Enumerable.Repeat(Scale(axis, Math.Clamp(0, axis.Min, axis.Max)), categories).ToArray();
		for (int si = 0; si < series.Count; si++) {
			var s = series[si];
			var points = new List<Point?>();
			var bases = new List<Point>();
			for (int i = 0; i < categories; i++) {
				double v = s.Values.ElementAtOrDefault(i) ?? 0;
				if (grouping == "percentStacked" && pctAcc[i] > 0) v /= pctAcc[i];
				if (stacked) { acc[i] += v; v = acc[i]; }
				int k = reverse ? categories - 1 - i : i;
				// With crossBetween "midCat", the first and last points touch the plot edges.
				// Example: a 300 px plot with 4 categories puts points at offsets 0, 100, 200 and
				// 300, instead of 37.5, 112.5, 187.5 and 262.5.
				double x = axis.Element.Element(Ooxml.C + "crossBetween")?.Attribute("val")?.Value == "midCat" && categories > 1
					? plot.X + k * plot.Width / (categories - 1)
					: plot.X + (k + 0.5) * step;
				double y = plot.Bottom - Scale(axis, Math.Clamp(v, axis.Min, axis.Max)) * plot.Height;
				// An unstacked missing value becomes a null point, i.e. a gap. Stacked series keep
				// the accumulated point so the stack stays continuous.
				points.Add(s.Values.ElementAtOrDefault(i) is null && !stacked
					? (Point?)null : new Point(x, y));
				bases.Add(new Point(x, plot.Bottom - baseline[i] * plot.Height));
				// The baseline is recorded for this series before it is raised to this series'
				// top.
				if (stacked) baseline[i] = Scale(axis, Math.Clamp(v, axis.Min, axis.Max));
			}
			if (area) {
				var fill = SeriesFill(s, ctx);
				// The area outline goes along the valid points, then back along their baselines in
				// reverse, and is closed. Gaps are bridged, not split.
				var figure = new PathFigure { IsClosed = true, IsFilled = true };
				var valid = points.Select((p, i) => (p, i)).Where(t => t.p != null).ToList();
				// A series with no valid points also gets no data labels, because this skips the
				// rest of the loop.
				if (valid.Count == 0) continue;
				figure.StartPoint = bases[valid[0].i];
				foreach (var (p, _) in valid) figure.Segments.Add(new LineSegment(p!.Value, true));
				foreach (var (_, i) in valid.AsEnumerable().Reverse()) figure.Segments.Add(new LineSegment(bases[i], true));
				var strokePen = Line(s.Element.Element(Ooxml.C + "spPr"), ctx);
				canvas.Children.Add(new Path { Data = new PathGeometry([figure]), Fill = fill,
					Stroke = strokePen?.Brush, StrokeThickness = strokePen?.Thickness ?? 0 });
			} else {
				var pen = SeriesLine(s, ctx);
				bool smooth = ValBool(s.Element.Element(Ooxml.C + "smooth")) == true;
				// No line is drawn when a:ln has noFill. Otherwise the points are split at gaps
				// into separate paths.
				var lineBrush = s.Element.Element(Ooxml.C + "spPr")?.Element(Ooxml.A + "ln")?.Element(Ooxml.A + "noFill") != null
					? Enumerable.Empty<List<Point>>() : Runs(points);
				foreach (var run in lineBrush) {
					canvas.Children.Add(new Path {
						Data = Polyline(run, smooth),
						Stroke = pen.Brush, StrokeThickness = pen.Thickness,
						StrokeLineJoin = PenLineJoin.Round,
						StrokeDashArray = pen.DashStyle?.Dashes
					});
				}
				DrawMarkers(canvas, s, points, ctx, markers, pen);
			}
			var seriesLabels = DataLabels(s.Element) ?? labels;
			if (seriesLabels != null) {
				for (int i = 0; i < points.Count; i++) {
					// Labels show the series' own value, not the accumulated one, but are placed
					// at the stacked point. The default side is right of the point for lines and
					// centred for areas.
					if (points[i] is not { } p || !seriesLabels.Show(i)
						|| s.Values.ElementAtOrDefault(i) is not double v) continue;
					var text = Text(seriesLabels.Text(s, i, v, null), TextFrom(seriesLabels.Style, ctx, labelStyle));
					text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					string p2 = seriesLabels.Position ?? (area ? "ctr" : "r");
					var offset = p2 switch {
						"t" => new Point(p.X - text.DesiredSize.Width / 2, p.Y - text.DesiredSize.Height - 4),
						"b" => new Point(p.X - text.DesiredSize.Width / 2, p.Y + 4),
						"l" => new Point(p.X - text.DesiredSize.Width - 5, p.Y - text.DesiredSize.Height / 2),
						"ctr" => new Point(p.X - text.DesiredSize.Width / 2, p.Y - text.DesiredSize.Height / 2),
						_ => new Point(p.X + 5, p.Y - text.DesiredSize.Height / 2)
					};
					Place(canvas, text, offset.X, offset.Y);
				}
			}
		}
	}

	/// <summary>
	/// Splits a point list at nulls into contiguous runs, e.g. [A, B, null, C] gives [A, B] and
	/// [C]. An empty run is never yielded.
	/// </summary>
	static IEnumerable<List<Point>> Runs(List<Point?> points) {
		var run = new List<Point>();
		foreach (var p in points) {
			if (p is { } v) run.Add(v);
			else if (run.Count > 0) { yield return run; run = []; }
		}
		if (run.Count > 0) yield return run;
	}

	/// <summary>
	/// Expects at least one point. With smoothing and more than two points, each segment is a cubic
	/// Bézier whose control points are a sixth of the neighbouring chord. End neighbours are
	/// clamped to the first or last point.
	/// </summary>
	static Geometry Polyline(List<Point> points, bool smooth) {
		var figure = new PathFigure { StartPoint = points[0], IsClosed = false, IsFilled = false };
		if (smooth && points.Count > 2) {
			for (int i = 0; i < points.Count - 1; i++) {
				var p0 = points[Math.Max(0, i - 1)];
				var p1 = points[i];
				var p2 = points[i + 1];
				var p3 = points[Math.Min(points.Count - 1, i + 2)];
				var c1 = p1 + (p2 - p0) / 6;
				var c2 = p2 - (p3 - p1) / 6;
				figure.Segments.Add(new BezierSegment(c1, c2, p2, true));
			}
		} else
			foreach (var p in points.Skip(1)) figure.Segments.Add(new LineSegment(p, true));
		return new PathGeometry([figure]);
	}

	/// <summary>
	/// Draws one marker per non-null point, centred on it. Without its own symbol, a series uses a
	/// circle when group markers are on, else none.
	/// </summary>
	static void DrawMarkers(Canvas canvas, Series s, List<Point?> points, RenderContext ctx,
		bool groupMarkers, Pen pen) {
		var marker = s.Element.Element(Ooxml.C + "marker");
		string symbol = marker?.Element(Ooxml.C + "symbol")?.Attribute("val")?.Value
			?? (groupMarkers ? "circle" : "none");
		if (symbol == "none") return;
		// Size defaults to 5 and is scaled by 1.2, so the default marker is 6 px.
		double size = ValDouble(marker?.Element(Ooxml.C + "size")) ?? 5;
		size *= 1.2;
		// c:marker → c:spPr supplies the marker fill and outline.
		var fill = SlideRenderer.Fill(SlideRenderer.FillElement(marker?.Element(Ooxml.C + "spPr")),
			ctx, new Rect(0, 0, size, size)) ?? pen.Brush;
		var stroke = Line(marker?.Element(Ooxml.C + "spPr"), ctx);
		foreach (var p in points) {
			if (p is not { } v) continue;
			Shape shape = symbol switch {
				"square" => new Rectangle { Width = size, Height = size },
				"diamond" => new Polygon { Points = [new Point(size / 2, 0), new Point(size, size / 2), new Point(size / 2, size), new Point(0, size / 2)] },
				"triangle" => new Polygon { Points = [new Point(size / 2, 0), new Point(size, size), new Point(0, size)] },
				"x" or "star" or "plus" or "dash" or "dot" => new Rectangle { Width = size, Height = size / 3 },
				_ => new Ellipse { Width = size, Height = size },
			};
			shape.Fill = fill;
			shape.Stroke = stroke?.Brush ?? pen.Brush;
			shape.StrokeThickness = stroke?.Thickness ?? 0.75;
			Place(canvas, shape, v.X - size / 2, v.Y - size / 2);
		}
	}

	/// <summary>
	/// Draws scatter series. x comes from the series' x list, or 1-based positions when it is
	/// empty, and y from the values. A point missing either coordinate becomes a gap.
	/// </summary>
	static void DrawScatter(Canvas canvas, XElement type, List<Series> series, Axis xAxis,
		Axis yAxis, Rect plot, RenderContext ctx, TextStyle labelStyle) {
		// The default style "marker" draws points only; any other style also connects points
		// within each run, with smoothing for styles containing "smooth" or series with c:smooth
		// set.
		string style = type.Element(Ooxml.C + "scatterStyle")?.Attribute("val")?.Value ?? "marker";
		foreach (var s in series) {
			var points = new List<Point?>();
			for (int i = 0; i < s.Values.Count; i++) {
				double? x = s.X.Count > 0 ? s.X.ElementAtOrDefault(i) : i + 1;
				if (s.Values[i] is not double y || x is not double xv) { points.Add(null); continue; }
				points.Add(new Point(plot.X + Scale(xAxis, xv) * plot.Width,
					plot.Bottom - Scale(yAxis, y) * plot.Height));
			}
			var scatterPen = SeriesLine(s, ctx);
			// Connecting lines only when a:ln isn't noFill and the style isn't markers only.
			if (s.Element.Element(Ooxml.C + "spPr")?.Element(Ooxml.A + "ln")?.Element(Ooxml.A + "noFill") == null
				&& style != "marker") {
				foreach (var run in Runs(points))
					canvas.Children.Add(new Path { Data = Polyline(run, style.Contains(
						"smooth", StringComparison.OrdinalIgnoreCase) || ValBool(
						s.Element.Element(Ooxml.C + "smooth")) == true), Stroke = scatterPen.Brush,
						StrokeThickness = scatterPen.Thickness });
			}
			// Markers are always requested here and take their default colour from the series
			// fill.
			DrawMarkers(canvas, s, points, ctx, true, new Pen(SeriesFill(s, ctx) ?? scatterPen.Brush, scatterPen.Thickness));
		}
	}

	/// <summary>
	/// Draws a pie, or concentric doughnut rings. A pie uses only the first series; a doughnut
	/// gives each series a ring, with series 0 outermost.
	/// </summary>
	static void DrawPie(Canvas canvas, XElement type, List<Series> series, RenderContext ctx,
		TextStyle baseText, Rect plot) {
		if (series.Count == 0) return;
		bool doughnut = type.Name.LocalName == "doughnutChart";
		double holePct = doughnut
			? (ValDouble(type.Element(Ooxml.C + "holeSize")) ?? 50) / 100 : 0;
		double startAngle = ValDouble(type.Element(Ooxml.C + "firstSliceAng")) ?? 0;
		var labels = DataLabels(type);
		// The outer radius is 92 % of half the shorter plot side.
		double outer = Math.Min(plot.Width, plot.Height) / 2 * .92;
		var center = new Point(plot.X + plot.Width / 2, plot.Y + plot.Height / 2);
		int rings = doughnut ? series.Count : 1;
		// Ring width splits the space outside the hole evenly. Example: outer 100, hole 50 % and
		// two series give 25 px rings, 100..75 and 75..50.
		double ringWidth = doughnut ? outer * (1 - holePct) / rings : outer;
		for (int si = 0; si < rings; si++) {
			var s = series[si];
			// Slices are sized by absolute value; a series whose total is zero draws nothing.
			double total = s.Values.Sum(v => Math.Abs(v ?? 0));
			if (total <= 0) continue;
			double o = outer - si * ringWidth;
			double ri = doughnut ? o - ringWidth : 0;
			// Subtracting 90 makes firstSliceAng 0 start at twelve o'clock. Angles grow clockwise
			// because screen y points down.
			double angle = startAngle - 90;
			var labelsForSeries = DataLabels(s.Element) ?? labels;
			for (int i = 0; i < s.Values.Count; i++) {
				double v = Math.Abs(s.Values[i] ?? 0);
				double sweep = v / total * 360;
				if (sweep <= 0) continue;
				var dPt = s.Element.Elements(Ooxml.C + "dPt")
					.FirstOrDefault(d => ValInt(d.Element(Ooxml.C + "idx")) == i);
				// Explosion comes from the point's dPt, else from the series, as a percentage. The
				// slice moves along its mid-angle by explode / 100 × radius × 0.5, e.g. 20 on a
				// 100 px radius gives 10 px.
				double explode = ValDouble(dPt?.Element(Ooxml.C + "explosion"))
					?? ValDouble(s.Element.Element(Ooxml.C + "explosion")) ?? 0;
				double offset = explode / 100 * o * 0.5;
				double mid = (angle + sweep / 2) * Math.PI / 180;
				var c = center + new Vector(Math.Cos(mid), Math.Sin(mid)) * offset;
				// Slices always use per-point palette colours unless a dPt sets a fill.
				var fill = PointFill(s, i, ctx, true)!;
				var stroke = Line(dPt?.Element(Ooxml.C + "spPr"), ctx) ?? Line(
					s.Element.Element(Ooxml.C + "spPr"), ctx);
				var path = Slice(c, o, ri, angle, sweep);
				canvas.Children.Add(new Path { Data = path, Fill = fill,
					Stroke = stroke?.Brush ?? Brushes.White, StrokeThickness = stroke?.Thickness ?? 1,
					StrokeLineJoin = PenLineJoin.Round });
				if (labelsForSeries is { } label && label.Show(i)) {
					double pv = s.Values[i] ?? 0;
					var text = Text(label.Text(s, i, pv, v / total), TextFrom(label.Style, ctx, baseText));
					text.TextAlignment = TextAlignment.Center;
					text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					string p = label.Position ?? "bestFit";
					// "outEnd" puts the label centre 6 px plus half the larger text dimension
					// beyond the edge. The default "bestFit" uses 65 % of the radius on pies and
					// the ring middle on doughnuts.
					double dist = p switch {
						"outEnd" => o + 6 + Math.Max(text.DesiredSize.Width, text.DesiredSize.Height) / 2,
						"inEnd" => o * 0.78,
						"ctr" => (o + ri) / 2,
						_ => doughnut ? (o + ri) / 2 : o * 0.65
					};
					var pt = c + new Vector(Math.Cos(mid), Math.Sin(mid)) * dist;
					Place(canvas, text, pt.X - text.DesiredSize.Width / 2, pt.Y - text.DesiredSize.Height / 2);
				}
				angle += sweep;
			}
		}
	}

	/// <summary>
	/// Builds one slice geometry, with angles in degrees measured from the positive x axis.
	/// </summary>
	static Geometry Slice(Point center, double outer, double inner, double startAngle, double sweep) {
		Point At(double r, double a) => new(center.X + r * Math.Cos(a * Math.PI / 180),
			center.Y + r * Math.Sin(a * Math.PI / 180));
		// Near-full sweeps are drawn as ellipses, because an arc whose start and end coincide
		// draws nothing. EvenOdd turns the inner ellipse into the doughnut hole.
		if (sweep >= 359.99) {
			var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
			group.Children.Add(new EllipseGeometry(center, outer, outer));
			if (inner > 0) group.Children.Add(new EllipseGeometry(center, inner, inner));
			return group;
		}
		// A pie wedge starts at the centre. A ring segment goes out along the start radius,
		// clockwise around the outer arc, in to the inner radius, and counter-clockwise back.
		var figure = new PathFigure { StartPoint = inner > 0 ? At(inner, startAngle) : center, IsClosed = true, IsFilled = true };
		figure.Segments.Add(new LineSegment(At(outer, startAngle), true));
		figure.Segments.Add(new ArcSegment(At(outer, startAngle + sweep), new Size(outer, outer), 0, sweep > 180, SweepDirection.Clockwise, true));
		if (inner > 0) {
			figure.Segments.Add(new LineSegment(At(inner, startAngle + sweep), true));
			figure.Segments.Add(new ArcSegment(At(inner, startAngle), new Size(inner, inner), 0, sweep > 180, SweepDirection.Counterclockwise, true));
		}
		return new PathGeometry([figure]);
	}

	/// <summary>
	/// Draws a radar chart. The spoke count is the longest value list, and fewer than 3 spokes
	/// draws nothing. The scale runs from 0 to the NiceScale top of the largest value, with nulls
	/// counted as 0.
	/// </summary>
	static void DrawRadar(Canvas canvas, XElement type, List<Series> series, RenderContext ctx,
		TextStyle baseText, Rect plot) {
		int n = series.Max(s => s.Values.Count);
		if (n < 3) return;
		double max = series.SelectMany(s => s.Values).Max(v => v ?? 0);
		var (_, top, step) = NiceScale(0, max, null, false);
		// The radius is 86 % of half the shorter plot side.
		double radius = Math.Min(plot.Width, plot.Height) / 2 * .86;
		var center = new Point(plot.X + plot.Width / 2, plot.Y + plot.Height / 2);
		var grid = TextRenderer.Frozen(Color.FromRgb(217, 217, 217));
		// Contour value labels run along the vertical axis between the centre and the top.
		for (double v = 0; v <= top + 1e-9; v += step) {
			var text = Text(Format(v, null), baseText);
			text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			Place(canvas, text, center.X - text.DesiredSize.Width - 3,
				center.Y - v / top * radius - text.DesiredSize.Height / 2);
		}
		// Spoke i points i/n of a full turn clockwise from straight up; with n = 4, spoke 1 points
		// right.
		Point Pt(int i, double r) => center + new Vector(Math.Sin(2 * Math.PI * i / n), -Math.Cos(2 * Math.PI * i / n)) * r;
		// Contour polygons start at the first step, because the zero contour would collapse to the
		// centre.
		for (double v = step; v <= top + 1e-9; v += step) {
			var shape = new Polygon { Points = new PointCollection(Enumerable.Range(0, n).Select(i => Pt(i, v / top * radius))) };
			shape.Stroke = grid; shape.StrokeThickness = .75;
			canvas.Children.Add(shape);
		}
		var labels = series[0].Categories;
		for (int i = 0; i < n; i++) {
			canvas.Children.Add(new Line { X1 = center.X, Y1 = center.Y, X2 = Pt(i, radius).X,
				Y2 = Pt(i, radius).Y, Stroke = grid, StrokeThickness = .75 });
			// Category names sit 12 px beyond each spoke tip, with 1-based numbers when the first
			// series has fewer names.
			var text = Text(labels.ElementAtOrDefault(i) ?? (i + 1).ToString(Turkish), baseText);
			text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			var p = Pt(i, radius + 12);
			Place(canvas, text, p.X - text.DesiredSize.Width / 2, p.Y - text.DesiredSize.Height / 2);
		}
		var radarStyle = type.Element(Ooxml.C + "radarStyle")?.Attribute("val")?.Value;
		bool filled = radarStyle == "filled";
		foreach (var s in series) {
			// Values scale linearly from the centre. Nulls are drawn at the centre, and values
			// above the scale top extend past the outer ring.
			var points = Enumerable.Range(0, n).Select(i => Pt(i, (s.Values.ElementAtOrDefault(i) ?? 0) / top * radius)).ToList();
			var stroke = SeriesLine(s, ctx);
			// The radar polygon honours the line fill (a:ln/a:solidFill), else the palette/line colour fallback.
			var shape = new Polygon {
				Points = new PointCollection(points),
				Stroke = stroke.Brush, StrokeThickness = stroke.Thickness,
				Fill = filled ? SeriesFill(s, ctx) : null, Opacity = filled ? .8 : 1
			};
			canvas.Children.Add(shape);
		}
	}

	/// <summary>
	/// Uses the series' spPr fill when it has one, else the theme palette colour for the series'
	/// Index. A fixed 100×100 rectangle is passed as the fill bounds.
	/// </summary>
	static Brush? SeriesFill(Series s, RenderContext ctx) {
		var spPr = SlideRenderer.FillElement(s.Element.Element(Ooxml.C + "spPr"));
		return spPr != null
			? SlideRenderer.Fill(spPr, ctx, new Rect(0, 0, 100, 100))
			: TextRenderer.Frozen(Palette(s.Index, ctx));
	}

	/// <summary>
	/// Returns the series' a:ln pen when Line resolves one. When a:ln is missing, noFill or
	/// unresolvable, it returns a palette-coloured pen using the line's w attribute if given, else
	/// 3 px wide.
	/// </summary>
	static Pen SeriesLine(Series s, RenderContext ctx) {
		var ln = s.Element.Element(Ooxml.C + "spPr")?.Element(Ooxml.A + "ln");
		var line = Line(s.Element.Element(Ooxml.C + "spPr"), ctx);
		if (line is { }) return line;
		double w = ln != null && Ooxml.AttrLong(ln, "w") is { } v ? Ooxml.Px(v) : 3;
		return new Pen(TextRenderer.Frozen(Palette(s.Index, ctx)), w);
	}

	/// <summary>
	/// A dPt fill wins. Otherwise varied charts colour by point index and others use the series
	/// fill.
	/// </summary>
	static Brush? PointFill(Series s, int i, RenderContext ctx, bool vary) =>
		PointOverride(s, i, ctx) ?? (vary ? TextRenderer.Frozen(Palette(i, ctx))
			: SeriesFill(s, ctx));

	/// <summary>
	/// Returns the fill of the first dPt whose idx matches, or null when there is no such dPt or it
	/// has no fill.
	/// </summary>
	static Brush? PointOverride(Series s, int i, RenderContext ctx) {
		var dPt = s.Element.Elements(Ooxml.C + "dPt").FirstOrDefault(d =>
			ValInt(d.Element(Ooxml.C + "idx")) == i);
		var spPr = SlideRenderer.FillElement(dPt?.Element(Ooxml.C + "spPr"));
		return spPr == null ? null : SlideRenderer.Fill(spPr, ctx, new Rect(0, 0, 100, 100));
	}

	/// <summary>
	/// The first six indices use theme accents 1–6, and SteelBlue stands in when an accent does not
	/// resolve. Later rounds alternate darker and lighter. Example: index 7 is accent2 × 0.6, and
	/// index 13 is accent2 moved 40 % toward white.
	/// </summary>
	static Color Palette(int index, RenderContext ctx) {
		string[] accents = ["accent1", "accent2", "accent3", "accent4", "accent5", "accent6"];
		var c = ctx.Colors.Resolve(new XElement(Ooxml.A + "schemeClr",
			new XAttribute("val", accents[index % 6]))) ?? Colors.SteelBlue;
		int round = index / 6;
		if (round == 0) return c;
		double factor = round % 2 == 1 ? .6 : 1.4;
		byte F(byte e) => (byte)Math.Clamp(round % 2 == 1 ? e * factor
			: e + (255 - e) * .4, 0, 255);
		return Color.FromRgb(F(c.R), F(c.G), F(c.B));
	}

	/// <summary>
	/// Returns null when a:ln is missing, set to noFill, or has no resolvable fill. A missing w
	/// defaults to 9525, and the converted width is never below 0.5.
	/// </summary>
	static Pen? Line(XElement? spPr, RenderContext ctx) {
		var ln = spPr?.Element(Ooxml.A + "ln");
		if (ln == null || ln.Element(Ooxml.A + "noFill") != null) return null;
		var brush = SlideRenderer.Fill(SlideRenderer.FillElement(ln),
			ctx, new Rect(0, 0, 100, 100));
		if (brush == null) return null;
		double w = Math.Max(.5, Ooxml.Px(Ooxml.AttrLong(ln, "w") ?? 9525));
		var pen = new Pen(brush, w);
		var dash = ln.Element(Ooxml.A + "prstDash")?.Attribute("val")?.Value;
		// Preset dashes containing "Dot" get a short 1-on/2-off pattern; any other non-solid
		// preset gets 4-on/3-off.
		if (dash is not null and not "solid")
			pen.DashStyle = new System.Windows.Media.DashStyle(
				dash.Contains("Dot", StringComparison.Ordinal) || dash == "sysDot"
					? new[] { 1d, 2 } : new[] { 4d, 3 }, 0);
		return pen;
	}

	/// <summary>
	/// Returns null for a missing or deleted dLbls. This lets callers fall back from a series'
	/// labels to the group's labels.
	/// </summary>
	static LabelInfo? DataLabels(XElement? owner) {
		var d = owner?.Element(Ooxml.C + "dLbls");
		if (d is null || ValBool(d.Element(Ooxml.C + "delete")) == true) return null;
		bool On(string name) => ValBool(d.Element(Ooxml.C + name)) == true;
		var result = new LabelInfo {
			Element = d,
			Value = On("showVal"), Percent = On("showPercent"),
			Category = On("showCatName"), SeriesName = On("showSerName"),
			Position = d.Element(Ooxml.C + "dLblPos")?.Attribute("val")?.Value,
			Style = d.Element(Ooxml.C + "txPr"),
			Format = d.Element(Ooxml.C + "numFmt") is { } fmt
				&& Ooxml.AttrBool(fmt, "sourceLinked") != true ? Ooxml.Attr(fmt, "formatCode") : null
		};
		// Per-point entries either hide that idx or record its manual x/y offset. An entry without
		// idx is stored under -1.
		foreach (var entry in d.Elements(Ooxml.C + "dLbl")) {
			int idx = ValInt(entry.Element(Ooxml.C + "idx")) ?? -1;
			if (ValBool(entry.Element(Ooxml.C + "delete")) == true) result.Deleted.Add(idx);
			else if (entry.Element(Ooxml.C + "layout")?.Element(Ooxml.C + "manualLayout")
				?.Element(Ooxml.C + "x") != null)
				result.Offsets[idx] = new Vector(
					ValDouble(entry.Element(Ooxml.C + "layout")
						?.Element(Ooxml.C + "manualLayout")?.Element(Ooxml.C + "x")) ?? 0,
					ValDouble(entry.Element(Ooxml.C + "layout")
						?.Element(Ooxml.C + "manualLayout")?.Element(Ooxml.C + "y")) ?? 0);
		}
		// Null when no content flag is on, so an empty series-level dLbls defers to the group's
		// settings.
		return result.Show(-1) || result.Value || result.Percent ? result : null;
	}

	/// <summary>
	/// Copies the fallback, then applies the first defRPr or rPr found under txPr. sz is in
	/// hundredths of a point, so 1000 becomes 10 pt × 96 / 72 ≈ 13.3 px.
	/// </summary>
	static TextStyle TextFrom(XElement? txPr, RenderContext ctx, TextStyle fallback) {
		var run = txPr?.Descendants(Ooxml.A + "defRPr").FirstOrDefault()
			?? txPr?.Descendants(Ooxml.A + "rPr").FirstOrDefault();
		var style = new TextStyle { Size = fallback.Size, Brush = fallback.Brush,
			Family = fallback.Family, Bold = fallback.Bold, Caps = fallback.Caps };
		if (run is null) return style;
		if (Ooxml.AttrDouble(run, "sz") is { } size) style.Size = size / 100 * 96 / 72;
		if (Ooxml.AttrBool(run, "b") is { } b) style.Bold = b;
		var cap = Ooxml.Attr(run, "cap");
		// Any cap value other than "all" turns capitals off, even if the fallback had them on.
		if (cap != null) style.Caps = cap == "all";
		if (ctx.Colors.FromContainer(run.Element(Ooxml.A + "solidFill")) is { } color)
			style.Brush = TextRenderer.Frozen(color);
		// The typeface goes through the theme font lookup first, so theme references resolve;
		// otherwise the name is used as given.
		if (run.Element(Ooxml.A + "latin") is { } latin && Ooxml.Attr(latin, "typeface") is { } font)
			style.Family = TextRenderer.Font(ctx.Theme.Font(font) ?? font);
		return style;
	}

	/// <summary>
	/// Rich text joins paragraphs with newlines and concatenates their runs. A string reference
	/// gives its first cached string, and anything else gives null.
	/// </summary>
	static string? RichText(XElement? tx) {
		var rich = tx?.Element(Ooxml.C + "rich");
		if (rich != null)
			return string.Join("\n", rich.Elements(Ooxml.A + "p").Select(p =>
				string.Concat(p.Descendants(Ooxml.A + "t").Select(t => t.Value))));
		var strRef = tx?.Element(Ooxml.C + "strRef");
		if (strRef != null) return Strings(strRef).FirstOrDefault();
		return null;
	}

	/// <summary>
	/// Capitals use Turkish casing rules, and the font size is never below 4.
	/// </summary>
	static TextBlock Text(string text, TextStyle style) => new() {
		Text = style.Caps ? text.ToUpper(Turkish) : text,
		FontSize = Math.Max(4, style.Size), Foreground = style.Brush, FontFamily = style.Family,
		FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal
	};

	/// <summary>
	/// Measures unconstrained text without adding it to the canvas, for margin calculations.
	/// </summary>
	static Size Measure(string text, TextStyle style) {
		var t = Text(text, style);
		t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		return t.DesiredSize;
	}

	/// <summary>
	/// Place positions and adds the element; Positioned only sets the position and leaves adding to
	/// the caller.
	/// </summary>
	static void Place(Canvas canvas, UIElement element, double x, double y) {
		Canvas.SetLeft(element, x);
		Canvas.SetTop(element, y);
		canvas.Children.Add(element);
	}

	static UIElement Positioned(UIElement element, double x, double y) {
		Canvas.SetLeft(element, x);
		Canvas.SetTop(element, y);
		return element;
	}

	/// <summary>
	/// Formats a number with a simplified spreadsheet format code, always using Turkish separators.
	/// Empty or "General" codes use up to ten decimals, e.g. 1234.5 gives "1234,5". Magnitudes of
	/// 1e15 or more, and nonzero ones below 1e-9, switch to six significant digits.
	/// </summary>
	public static string Format(double value, string? code) {
		if (string.IsNullOrEmpty(code) || code.Equals("General", StringComparison.OrdinalIgnoreCase))
			return Math.Abs(value) >= 1e15 || value != 0 && Math.Abs(value) < 1e-9
				? value.ToString("G6", Turkish)
				: Math.Round(value, 10).ToString("0.##########", Turkish);
		string[] sections = code.Split(';');
		// Code sections are split on ';'. Negative values use the second section and drop their
		// sign, and zero uses the third when present.
		string format = value < 0 && sections.Length > 1 ? sections[1]
			: value == 0 && sections.Length > 2 ? sections[2] : sections[0];
		if (value < 0 && sections.Length > 1) value = -value;
		// Bracketed parts such as colours or conditions are removed before parsing.
		format = System.Text.RegularExpressions.Regex.Replace(format, @"\[[^\]]*\]", "");
		var literals = new System.Text.StringBuilder();
		var number = new System.Text.StringBuilder();
		bool quoted = false;
		// Quoted text and other characters become literal text, and digit placeholders with '.',
		// ',' and '%' form the number pattern. '*', '\\' and '_' are dropped, while the characters
		// after them stay as literals.
		foreach (char c in format) {
			if (c == '"') { quoted = !quoted; continue; }
			if (quoted) literals.Append(c);
			else if ("0#?.,%".Contains(c)) number.Append(c);
			else if (c is not ('*' or '\\' or '_')) literals.Append(c);
		}
		string pattern = number.ToString();
		bool percent = pattern.Contains('%');
		if (percent) value *= 100;
		int dot = pattern.IndexOf('.');
		// Decimals are counted from '0' and '#' after the dot, and a comma before it turns on
		// thousands grouping. Example: "#,##0.00" formats 1234.5 as "1.234,50".
		int decimals = dot < 0 ? 0 : pattern[(dot + 1)..].Count(c => c is '#' or '0');
		bool grouping = (dot < 0 ? pattern : pattern[..dot]).Contains(',');
		string magnitude = value.ToString((grouping ? "#,##0" : "0")
			+ (decimals > 0 ? "." + new string('0', decimals) : ""), Turkish);
		string prefix = "", rest = literals.ToString();
		// Text before the first digit placeholder becomes a prefix and is removed from the front
		// of the literals. Example: "Total: 0" with 5 gives "Total: 5", while "0 kg" gives "5 kg".
		int at = format.IndexOfAny(['0', '#']);
		if (at > 0) {
			string textPrefix = System.Text.RegularExpressions.Regex.Replace(
				format[..at].Replace("\"", ""), @"\[[^\]]*\]", "");
			if (textPrefix.Trim().Length > 0) {
				prefix = textPrefix;
				rest = rest.Length >= textPrefix.Length ? rest[textPrefix.Length..] : rest;
			}
		}
		// One percent sign follows the number, and any other '%' is removed from the literal text.
		return prefix + magnitude + (percent ? "%" : "") + rest.Replace("%", "");
	}
}
