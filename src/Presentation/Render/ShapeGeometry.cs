using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render;

/// One resolved path of a shape outline: the geometry plus its fill/stroke
/// flags, and whether the path came out open (no closing segments).
public sealed record GeometryPath(Geometry Geometry, string Fill, bool Stroke, bool IsOpen);

/// A shape's resolved outline: its paths and the inner text rectangle.
public sealed record ShapeOutline(IReadOnlyList<GeometryPath> Paths, Rect TextRect);

/// The DrawingML preset-geometry catalog ("<a:prstGeom>"): the adjustment
/// value math of each shape and its outline paths, read from the bundled
/// preset definition file. Every preset in it renders; unknown presets fall
/// back to "rect". <see cref="Build"/> also handles a literal "<a:custGeom>"
/// tree, using its own guides and adjustment list.
public static class ShapeGeometry
{
    // Radians per DrawingML angle unit (1/60000 of a degree).
    private const double AngleUnit = 2.9088820866572157e-07;

    // DrawingML angle units per degree.
    private const double AngleUnitsPerDegree = 60000d;

    // Preset name → preset element, read once from the bundled definition file.
    private static Dictionary<string, XElement>? _presets;

    private static Dictionary<string, XElement> Presets
    {
        get
        {
            if (_presets is not null)
            {
                return _presets;
            }

            // The resource is read only on the first access, and the result is cached.
            // ToDictionary throws if two preset elements share the same local name.
            using var stream = typeof(ShapeGeometry).Assembly
                .GetManifestResourceStream(
                    "Zenmetix.App.Modules.Presentation.Render.presetShapeDefinitions.xml")!;
            _presets = XDocument.Load(stream).Root!.Elements().ToDictionary(e => e.Name.LocalName);
            return _presets;
        }
    }

    public static bool IsPreset(string name) => Presets.ContainsKey(name);

    /// Builds a <paramref name="w"/> × <paramref name="h"/> outline.
    public static ShapeOutline Build(XElement? geometry, double w, double h)
    {
        // 1. Resolve the definition source: a preset element or a literal custGeom tree.
        XElement definition;
        XElement? avLst = null;
        if (geometry?.Name.LocalName == "prstGeom")
        {
            var name = geometry.Attr("prst") ?? "rect";
            // A name not found in the catalog silently renders as a rectangle.
            if (!Presets.TryGetValue(name, out definition!))
            {
                definition = Presets["rect"];
            }

            avLst = geometry.Child("avLst");
        }
        else if (geometry?.Name.LocalName == "custGeom")
        {
            definition = geometry;
        }
        else
        {
            definition = Presets["rect"];
        }

        // "textNoShape" is the spec's text-box preset: it has no outline and
        // no fill, only the full text rectangle.
        if (IsTextOnly(geometry))
        {
            return new ShapeOutline(Array.Empty<GeometryPath>(), new Rect(0, 0, w, h));
        }

        // 2. Evaluate guides: built-ins, avLst adjustments, then the definition's gdLst.
        var g = Builtins(w, h);
        foreach (var gd in definition.Child("avLst").Children("gd")) Evaluate(gd, g);
        foreach (var gd in avLst.Children("gd")) Evaluate(gd, g);
        foreach (var gd in definition.Child("gdLst").Children("gd")) Evaluate(gd, g);

        // 3. Build paths, scaling from the path coordinate space to w × h.
        var paths = new List<GeometryPath>();
        foreach (var path in definition.Child("pathLst").Children("path"))
        {
            var gp = BuildPath(path, g, w, h);
            if (gp is not null) paths.Add(gp);
        }

        // 4. Inner text rectangle (optional; defaults to the whole shape).
        var textRect = new Rect(0, 0, w, h);
        var rect = definition.Child("rect");
        if (rect is not null)
        {
            double l = Value(rect.Attr("l"), g), t = Value(rect.Attr("t"), g);
            double r = Value(rect.Attr("r"), g), b = Value(rect.Attr("b"), g);
            // An inverted text rectangle from odd adjustment values is discarded in favor of the
            // whole shape.
            if (r >= l && b >= t) textRect = new Rect(l, t, r - l, b - t);
        }

        return new ShapeOutline(paths, textRect);
    }

    /// Whether the geometry is the spec's "textNoShape" text-box preset,
    /// which has no outline and no fill.
    private static bool IsTextOnly(XElement? geometry) =>
        geometry?.Attr("prst") == "textNoShape";

    // The built-in guide set per OOXML: corners, center, cd2/cd4/cd8, 3cd4/3cd8,
    // 5cd8/7cd8, wd{n}/hd{n}/ssd{n} for n in {2,3,4,5,6,8,10,12,32}.
    private static Dictionary<string, double> Builtins(double w, double h)
    {
        var ss = Math.Min(w, h);
        var g = new Dictionary<string, double>(64)
        {
            ["w"] = w, ["h"] = h, ["ss"] = ss, ["ls"] = Math.Max(w, h),
            ["l"] = 0d, ["t"] = 0d, ["r"] = w, ["b"] = h,
            ["hc"] = w / 2d, ["vc"] = h / 2d,
            ["cd2"] = 10800000d, ["cd4"] = 5400000d, ["cd8"] = 2700000d,
            ["3cd4"] = 16200000d, ["3cd8"] = 8100000d, ["5cd8"] = 13500000d, ["7cd8"] = 18900000d,
        };
        foreach (var n in new[] { 2, 3, 4, 5, 6, 8, 10, 12, 32 })
        {
            g["wd" + n] = w / n;
            g["hd" + n] = h / n;
            g["ssd" + n] = ss / n;
        }

        return g;
    }

    // Formulas are "op a b c"; operands are numbers or earlier guide names.
    private static void Evaluate(XElement gd, Dictionary<string, double> guides)
    {
        var name = gd.Attr("name") ?? "";
        var formula = gd.Attr("fmla") ?? "";
        if (name.Length > 0) guides[name] = Formula(formula, guides);
    }

    private static double Formula(string formula, Dictionary<string, double> g)
    {
        var parts = formula.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double A(int i) => i < parts.Length ? Value(parts[i], g) : 0d;
        return parts.Length == 0 ? 0d : parts[0] switch
        {
            "val" => A(1),
            "*/" => A(3) == 0 ? 0d : A(1) * A(2) / A(3),
            "+-" => A(1) + A(2) - A(3),
            "+/" => A(3) == 0 ? 0d : (A(1) + A(2)) / A(3),
            "?:" => A(1) > 0 ? A(2) : A(3),
            "abs" => Math.Abs(A(1)),
            "at2" => Math.Atan2(A(2), A(1)) / AngleUnit,
            "cat2" => A(1) * Math.Cos(Math.Atan2(A(3), A(2))),
            "sat2" => A(1) * Math.Sin(Math.Atan2(A(3), A(2))),
            "cos" => A(1) * Math.Cos(A(2) * AngleUnit),
            "sin" => A(1) * Math.Sin(A(2) * AngleUnit),
            "tan" => A(1) * Math.Tan(A(2) * AngleUnit),
            "max" => Math.Max(A(1), A(2)),
            "min" => Math.Min(A(1), A(2)),
            "mod" => Math.Sqrt(A(1) * A(1) + A(2) * A(2) + A(3) * A(3)),
            "pin" => A(2) < A(1) ? A(1) : A(2) > A(3) ? A(3) : A(2),
            "sqrt" => Math.Sqrt(Math.Max(0, A(1))),
            _ => 0d,
        };
    }

    private static double Value(string? token, Dictionary<string, double> g)
    {
        if (string.IsNullOrEmpty(token)) return 0d;
        // Guide names are checked before numbers are parsed, so a guide name takes precedence.
        // Empty or unknown tokens evaluate to 0.
        if (g.TryGetValue(token, out var guide)) return guide;
        return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0d;
    }

    // State shared by BuildPath's path commands.
    private sealed class PathState
    {
        public Dictionary<string, double> g = null!;
        public double sx, sy;
        public PathFigure? figure;
        public Point current;
        public PathGeometry geometry = null!;

        // Point from an <a:pt x y> element, scaled into the shape's w × h.
        public Point ToPoint(XElement pt) =>
            new(Value(pt.Attr("x"), g) * sx, Value(pt.Attr("y"), g) * sy);

        // A path may open with a drawing command instead of an explicit
        // moveTo (e.g. arcs); figures start at the current point lazily.
        public void EnsureFigure()
        {
            if (figure is not null) return;
            figure = new PathFigure { StartPoint = current, IsFilled = true };
            geometry.Figures.Add(figure);
        }
    }

    private static GeometryPath? BuildPath(XElement path, Dictionary<string, double> g, double w, double h)
    {
        var st = new PathState();
        st.g = g;

        double pw = path.AttrDouble("w") ?? 0, ph = path.AttrDouble("h") ?? 0;
        // A path w or h of 0 or missing means its coordinates are already in shape units, so the
        // scale is 1. Otherwise, path w = 100 on a 200-wide shape gives sx = 2.
        st.sx = pw > 0 ? w / pw : 1d;
        st.sy = ph > 0 ? h / ph : 1d;

        // EvenOdd makes overlapping figures in one path cut holes instead of filling solid.
        st.geometry = new PathGeometry { FillRule = System.Windows.Media.FillRule.EvenOdd };
        st.figure = null;
        st.current = new Point(0, 0);
        bool open = false;

        foreach (var cmd in path.Elements())
        {
            switch (cmd.Name.LocalName)
            {
                case "moveTo":
                    // moveTo always starts a new figure, even if the previous one was not closed.
                    st.current = st.ToPoint(cmd.Child("pt"));
                    st.figure = new PathFigure { StartPoint = st.current, IsFilled = true };
                    st.geometry.Figures.Add(st.figure);
                    break;
                case "lnTo":
                    st.EnsureFigure();
                    st.current = st.ToPoint(cmd.Child("pt"));
                    st.figure!.Segments.Add(new LineSegment(st.current, isStroked: true));
                    break;
                case "cubicBezTo":
                    st.EnsureFigure();
                    var cp = cmd.Children("pt").Select(st.ToPoint).ToArray();
                    // A command with the wrong point count adds no segment, but EnsureFigure has
                    // already started a figure at the current point.
                    if (cp.Length == 3)
                    {
                        st.figure!.Segments.Add(new BezierSegment(cp[0], cp[1], cp[2], isStroked: true));
                        st.current = cp[2];
                    }
                    break;
                case "quadBezTo":
                    st.EnsureFigure();
                    var qp = cmd.Children("pt").Select(st.ToPoint).ToArray();
                    if (qp.Length == 2)
                    {
                        st.figure!.Segments.Add(new QuadraticBezierSegment(qp[0], qp[1], isStroked: true));
                        st.current = qp[1];
                    }
                    break;
                case "arcTo":
                    st.EnsureFigure();
                    var wR = Value(cmd.Attr("wR"), st.g) * st.sx;
                    var hR = Value(cmd.Attr("hR"), st.g) * st.sy;
                    st.current = Arc(st.figure!, st.current, wR, hR,
                        Value(cmd.Attr("stAng"), st.g) / AngleUnitsPerDegree,
                        Value(cmd.Attr("swAng"), st.g) / AngleUnitsPerDegree);
                    break;
                case "close":
                    // A close before any figure exists is ignored.
                    if (st.figure is not null)
                    {
                        st.figure.IsClosed = true;
                        // After a close, the next command continues from the figure's start point,
                        // as a later arcTo relies on the current point.
                        st.current = st.figure.StartPoint;
                    }
                    break;
            }
        }

        // Paths without any figure are dropped, so Paths can be empty even for a non-text shape.
        if (st.geometry.Figures.Count == 0) return null;
        // A path is open when any of its figures is left unclosed.
        open = st.geometry.Figures.Any(f => !f.IsClosed);
        st.geometry.Freeze();
        // A missing fill attribute means "norm".
        var fill = path.Attr("fill") ?? "norm";
        // A missing stroke attribute means the path is stroked.
        var stroke = path.AttrBool("stroke") ?? true;
        return new GeometryPath(st.geometry, fill, stroke, open);
    }

    // a:arcTo: returns the arc end point; segments are appended to the figure.
    private static Point Arc(PathFigure figure, Point current,
                             double wR, double hR, double stDeg, double swDeg)
    {
        // A zero or negative radius, or a zero sweep, adds no segment and leaves the current point
        // unchanged.
        if (wR <= 0 || hR <= 0 || swDeg == 0) return current;

        // Parametric angle of the start point, its center from the current point.
        double Param(double deg) => Math.Atan2(wR * Math.Sin(deg * Math.PI / 180d), hR * Math.Cos(deg * Math.PI / 180d));
        double p1 = Param(stDeg);
        // The current point lies on the ellipse at the start angle, so the center is found by
        // stepping back from it. The arc's position is therefore never given directly.
        double cx = current.X - wR * Math.Cos(p1);
        double cy = current.Y - hR * Math.Sin(p1);

        const double tau = 2 * Math.PI;
        double delta;
        // WPF's ArcSegment draws nothing when the end point equals the start point, so a sweep of
        // about 360° is split into two half arcs through the opposite point.
        if (Math.Abs(swDeg) >= 360 - 1e-3)
        {
            // Full circle: two semi-ellipse segments back to the current point.
            var sign = Math.Sign(swDeg);
            Point mid = new(cx - wR * Math.Cos(p1), cy - hR * Math.Sin(p1));
            var dir = sign > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
            figure.Segments.Add(new ArcSegment(mid, new Size(wR, hR), 0, false, dir, true));
            figure.Segments.Add(new ArcSegment(current, new Size(wR, hR), 0, false, dir, true));
            return current;
        }

        delta = Param(stDeg + swDeg) - p1;
        // Param returns values in (−π, π], so the raw difference can have the wrong sign for the
        // sweep direction. This step adds or subtracts whole turns until the sign matches swDeg.
        if (swDeg > 0) { while (delta < 0) delta += tau; }
        else { while (delta > 0) delta -= tau; }
        // A sweep over 180° must span more than half a turn. If the normalized delta is still
        // under π, one more turn in the sweep direction is added.
        if (Math.Abs(swDeg) > 180 && Math.Abs(delta) < Math.PI)
            delta += Math.Sign(swDeg) * 2 * Math.PI;

        Point end = new(cx + wR * Math.Cos(p1 + delta), cy + hR * Math.Sin(p1 + delta));
        figure.Segments.Add(new ArcSegment(
            end, new Size(wR, hR), 0,
            isLargeArc: Math.Abs(delta) > Math.PI,
            swDeg > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
            true));
        return end;
    }
}
