using System.Windows;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>
/// Per-frame clip geometry for the named filter transitions, in the page-local frame.
///
/// <para>randomBar/dissolve order their cells by a shuffle seeded from the filter
/// string, so the order is the same on every run.</para>
/// </summary>
public static class Filters
{
    /// <summary>Clip geometry for a named filter at progress p in the page-local frame.</summary>
    /// <returns>(geometry, position offset)</returns>
    public static (Geometry? Geo, Vector Off) Clip(string filter, double p, bool transitionIn, Size s)
    {
        p = Math.Clamp(p, 0, 1);
        // A transition-in reveals with growing p; a transition-out runs the same shapes mirrored.
        double v = transitionIn ? p : 1 - p;
        string kind = filter, param = "";
        int i = filter.IndexOf('(');
        // Only an opening bracket after the first character splits off a parameter; otherwise the
        // whole string is the kind and the parameter is empty.
        if (i > 0) { kind = filter[..i]; param = filter[(i + 1)..].TrimEnd(')'); }
        // Sizes are floored at 1 so empty layouts still yield non-degenerate geometry.
        double w = Math.Max(s.Width, 1), h = Math.Max(s.Height, 1);
        var full = new Rect(0, 0, w, h);

        switch (kind)
        {
            case "wipe":
                {
                    Geometry g = param switch
                    {
                        "up" => new RectangleGeometry(new Rect(0, h * (1 - v), w, h * v)),
                        "left" => new RectangleGeometry(new Rect(w * (1 - v), 0, w * v, h)),
                        "right" => new RectangleGeometry(new Rect(0, 0, w * v, h)),
                        _ => new RectangleGeometry(new Rect(0, 0, w, h * v)), // down
                    };
                    return (g, default);
                }
            case "barn":
                {
                    bool vert = param.Contains("Vertical", StringComparison.Ordinal);
                    // An "out" barn opens from the centre line; otherwise two halves close in from
                    // the edges.
                    if (param.StartsWith("out", StringComparison.Ordinal))
                        return (vert
                            ? new RectangleGeometry(new Rect(w * (1 - v) / 2, 0, w * v, h))
                            : new RectangleGeometry(new Rect(0, h * (1 - v) / 2, w, h * v)), default);
                    var gg = new GeometryGroup();
                    if (vert)
                    {
                        gg.Children.Add(new RectangleGeometry(new Rect(0, 0, w * v / 2, h)));
                        gg.Children.Add(new RectangleGeometry(new Rect(w - w * v / 2, 0, w * v / 2, h)));
                    }
                    else
                    {
                        gg.Children.Add(new RectangleGeometry(new Rect(0, 0, w, h * v / 2)));
                        gg.Children.Add(new RectangleGeometry(new Rect(0, h - h * v / 2, w, h * v / 2)));
                    }
                    return (gg, default);
                }
            case "box":
                return (InOut(param, v, full, (k, c) => new RectangleGeometry(
                    new Rect(c.X - w * k / 2, c.Y - h * k / 2, w * k, h * k))), default);
            case "circle":
                return (InOut(param, v, full, (k, c) =>
                    new EllipseGeometry(c, w * 0.71 * k, h * 0.71 * k)), default);
            case "diamond":
                return (InOut(param, v, full, (k, c) => Polygon(
                    new Point(c.X, c.Y - h * k), new Point(c.X + w * k, c.Y),
                    new Point(c.X, c.Y + h * k), new Point(c.X - w * k, c.Y))), default);
            case "plus":
                return (InOut(param, v, full, (k, c) => new GeometryGroup
                {
                    FillRule = FillRule.Nonzero,
                    Children = { new RectangleGeometry(new Rect(c.X - w * k / 2, 0, w * k, h)),
                                 new RectangleGeometry(new Rect(0, c.Y - h * k / 2, w, h * k)) }
                }), default);
            case "blinds":
                {
                    var g = new GeometryGroup();
                    bool vert = param == "vertical";
                    for (int bl = 0; bl < 6; bl++)
                        g.Children.Add(vert
                            ? new RectangleGeometry(new Rect(bl * w / 6, 0, w / 6 * v, h))
                            : new RectangleGeometry(new Rect(0, bl * h / 6, w, h / 6 * v)));
                    return (g, default);
                }
            case "checkerboard":
                {
                    var g = new GeometryGroup();
                    bool down = param == "down";
                    double cw = w / 8, ch = h / 8;
                    for (int col = 0; col < 8; col++)
                        for (int row = -1; row < 8; row++)
                        {
                            // Odd columns are shifted by half a cell to give the staggered checker
                            // pattern.
                            double phase = col % 2 == 0 ? 0 : 0.5;
                            g.Children.Add(down
                                ? new RectangleGeometry(new Rect(col * cw, (row + phase) * ch, cw, ch * v))
                                : new RectangleGeometry(new Rect((row + phase) * cw, col * ch, cw * v, ch)));
                        }
                    return (g, default);
                }
            case "randombar":
                {
                    var g = new GeometryGroup();
                    bool vert = param == "vertical";
                    int[] order = Order(60, filter);
                    // Cells are added in shuffled order until the share reached matches v; e.g. v
                    // 0.5 shows 30 of 60 bars.
                    for (int n = 0; n < (int)Math.Round(60 * v); n++)
                    {
                        int cell = order[n];
                        g.Children.Add(vert
                            ? new RectangleGeometry(new Rect(cell * w / 60d, 0, w / 60d + .5, h))
                            : new RectangleGeometry(new Rect(0, cell * h / 60d, w, h / 60d + .5)));
                    }
                    return (g, default);
                }
            case "dissolve":
                {
                    var g = new GeometryGroup();
                    int[] order = Order(24 * 18, filter);
                    // 432 is the 24 x 18 cell count passed to Order, so n never exceeds the order
                    // array.
                    for (int n = 0; n < (int)Math.Round(432 * v); n++)
                    {
                        int cell = order[n];
                        g.Children.Add(new RectangleGeometry(new Rect(cell % 24 * w / 24d, cell / 24 * h / 18d,
                            w / 24d + .5, h / 18d + .5)));
                    }
                    return (g, default);
                }
            case "strips":
                {
                    // One diagonal sheet grows out from the corner named by the direction;
                    // a plain (or unrecognised) `strips` is downLeft.
                    var c = param switch
                    {
                        "upLeft" => new Point(w, h),
                        "upRight" => new Point(0, h),
                        "downRight" => new Point(0, 0),
                        _ => new Point(w, 0), // "downLeft", bare, anything else
                    };
                    double len = (w + h) * v;
                    // Each sheet grows toward the interior, away from its corner; the legs are
                    // len, which reaches w + h, so the hypotenuse sweeps the whole page by v = 1.
                    double dx = c.X == 0 ? 1 : -1, dy = c.Y == 0 ? 1 : -1;
                    return (Polygon(c, new Point(c.X + dx * len, c.Y), new Point(c.X, c.Y + dy * len)), default);
                }
            case "wedge":
                // A radius of the diagonal reaches every corner from the centre; the start angle
                // moves back by half the sweep so the wedge opens symmetrically about the top.
                return (Pie(new Point(w / 2, h / 2), Math.Sqrt(w * w + h * h),
                    -90 - 180 * v, 360 * v), default);
            case "wheel":
                // A missing, unparsable or non-positive spoke count falls back to a single spoke.
                int spokes = int.TryParse(param, out int n2) && n2 > 0 ? n2 : 1;
                var wg = new GeometryGroup();
                for (int t = 0; t < spokes; t++)
                    wg.Children.Add(Pie(new Point(w / 2, h / 2), Math.Sqrt(w * w + h * h),
                        -90 + t * 360.0 / spokes, 360.0 / spokes * v));
                return (wg, default);
            case "slide":
                Vector off = param switch
                {
                    "fromTop" => new Vector(0, -h * (1 - v)),
                    "fromBottom" => new Vector(0, h * (1 - v)),
                    "fromLeft" => new Vector(-w * (1 - v), 0),
                    _ => new Vector(w * (1 - v), 0),
                };
                // The clip is shifted opposite to the offset so it stays over the page while the
                // content slides.
                return (new RectangleGeometry(new Rect(-off.X, -off.Y, w, h)), off);
            // Unknown filter kinds return no clip, leaving the content unclipped.
            default:
                return (null, default);
        }
    }

    private static Geometry InOut(string param, double v, Rect full, Func<double, Point, Geometry> shape)
    {
        var c = new Point(full.Width / 2, full.Height / 2);
        // For "out" the shape grows from the centre; otherwise the page minus a shrinking shape is
        // shown, so the reveal closes inward.
        if (param == "out") return shape(v, c);   // covering: shape grows, new slide clipped by it
        // transition-in: clipped to full minus the shrinking shape
        return new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(full), shape(1 - v, c));
    }

    private static Geometry Polygon(params Point[] points)
    {
        var f = new PathFigure { StartPoint = points[0], IsClosed = true, IsFilled = true };
        foreach (var pt in points.Skip(1)) f.Segments.Add(new LineSegment(pt, true));
        return new PathGeometry(new[] { f });
    }

    public static Geometry Pie(Point center, double radius, double startAngle, double sweep)
    {
        Point At(double a) => new(center.X + radius * Math.Cos(a * Math.PI / 180),
                                  center.Y + radius * Math.Sin(a * Math.PI / 180));
        // A near-full sweep is drawn as a circle because an arc whose end meets its start draws
        // nothing.
        if (sweep >= 359.99) return new EllipseGeometry(center, radius, radius);
        // Zero or negative sweep reveals nothing.
        if (sweep <= 0) return Geometry.Empty;
        var f = new PathFigure { StartPoint = center, IsClosed = true, IsFilled = true };
        f.Segments.Add(new LineSegment(At(startAngle), true));
        f.Segments.Add(new ArcSegment(At(startAngle + sweep), new Size(radius, radius),
            0, sweep > 180, SweepDirection.Clockwise, true));
        return new PathGeometry(new[] { f });
    }

    public static int[] Order(int n, string seed)
    {
        // The seed is a hash of the whole filter string including its parameter, so each variant
        // gets its own fixed, repeatable order; int overflow just wraps in the default unchecked
        // context.
        var rng = new Random(seed.Aggregate(17, (h, c) => h * 31 + c));
        var arr = Enumerable.Range(0, n).ToArray();
        rng.Shuffle(arr);
        return arr;
    }
}

/// <summary>A target shape plus optional sub-paragraph range.</summary>
public readonly record struct AnimTarget(uint ShapeId, TargetKind Kind, int First = 0, int Last = 0);

public sealed class Behavior
{
    public AnimTarget Target { get; init; }
    public BehaviorKind Kind { get; init; }
    /// <summary>Seconds from timeline zero.</summary>
    public double Start { get; init; }
    /// <summary>Single simple-duration in seconds; infinity for indefinite.</summary>
    public double Duration { get; init; }
    /// <summary>Reverse once per iteration, doubling the active period.</summary>
    public bool AutoReverse { get; init; }
    /// <summary>Acceleration fraction 0-1.</summary>
    public double Accel { get; init; }
    /// <summary>Deceleration fraction 0-1.</summary>
    public double Decel { get; init; }
    /// <summary>Hold when inactive; false = Remove.</summary>
    public bool Hold { get; init; }

    /// <summary>Scalar end value.</summary>
    public string? To { get; init; }

    /// <summary>Start value.</summary>
    public string? From { get; init; }

    /// <summary>By offset.</summary>
    public string? By { get; init; }
    public string Attr { get; init; } = "";

    public double Repeat { get; init; } = 1; // infinity for indefinite
    /// <summary>(time 0-1, value, formula applied to the value or null).</summary>
    public List<(double Time, string Value, string? Xform)> Keys { get; init; } = new();
    /// <summary>Discrete keyframes.</summary>
    public bool Discrete { get; init; }

    public Vector? ScaleBy { get; init; }
    public Vector? ScaleFrom { get; init; }
    public Vector? ScaleTo { get; init; }
    public double? RotateBy { get; init; }
    public double? RotateFrom { get; init; }
    public double? RotateTo { get; init; }
    public MotionPath? Path { get; init; }
    public string Filter { get; init; } = "";
    /// <summary>For filter behaviours: true for a transition-in (reveal), false for transition-out (cover).</summary>
    public bool TransitionIn { get; init; } = true;
    /// <summary>cmd behaviours: the command string.</summary>
    public string? Command { get; init; }

    /// <summary>Duration times the repeat count, doubled for auto-reverse; infinite when the duration is.</summary>
    public double ActiveDuration => double.IsInfinity(Duration)
        ? double.PositiveInfinity
        : Duration * Math.Max(Repeat, 0.001) * (AutoReverse ? 2 : 1);
    public double End => Start + ActiveDuration;

    /// <summary>Progress 0-1 at time t given playback started at Start, or null when inactive.
    /// The simple period is the whole cycle including the return; after the active period a
    /// held auto-reversing behaviour rests at 0.</summary>
    public double? Progress(double t)
    {
        if (t < Start) return null;
        var local = t - Start;
        // Past the active period a held behaviour freezes at its end state, which is the start
        // again (0) when it auto-reverses; an unheld one becomes inactive.
        if (local >= ActiveDuration) return Hold ? (AutoReverse ? 0 : Ease(1)) : null;
        // A zero or indefinite simple duration has no meaningful fraction, so it is treated as
        // already complete.
        if (Duration <= 0 || double.IsInfinity(Duration)) return Ease(1);
        var period = Duration * (AutoReverse ? 2 : 1);
        // Progress is measured in simple durations within one cycle, so with AutoReverse p runs 0
        // to 2 and folds back; e.g. Duration 2, local 3 gives p 1.5, mirrored to 0.5.
        var p = (local % period) / Duration;
        if (AutoReverse && p > 1) p = 2 - p;
        return Ease(Math.Clamp(p, 0, 1));
    }

    /// <summary>Accel/decel blend.</summary>
    private double Ease(double p)
    {
        double a = Math.Clamp(Accel, 0, 1), d = Math.Clamp(Decel, 0, 1);
        // An accel and decel that sum past 1 cannot form a valid profile, so the input passes
        // through linearly, as it does when both are zero.
        if (a + d <= 0 || a + d > 1) return p;
        // k rescales the trapezoid velocity profile so the eased curve still ends at 1; e.g. a
        // 0.2, d 0.2 gives k 1/0.8 = 1.25 and Ease(1) = 1.25 * (0.8 - 0.1 + 0.2 - 0.1) = 1.
        double k = 1.0 / (1 - a / 2 - d / 2);
        if (p < a) return k * p * p / (2 * a);
        if (p <= 1 - d) return k * (p - a / 2);
        // r is time into the decel phase; the quadratic term slows the curve to a stop at p = 1.
        double r = p - (1 - d);
        return k * (1 - d - a / 2 + r - r * r / (2 * d));
    }
}

public sealed record EffectInfo(AnimTarget Target, string PresetClass, int PresetId, int Subtype,
    string NodeType, double Start, double End);

/// <summary>A click-scoped set of behaviours and effects.</summary>
public sealed class ClickGroup
{
    /// <remarks>Repeat count at or above which a behaviour counts as repeating forever.</remarks>
    public const double ForeverRepeat = 1000;
    public bool Auto { get; init; }
    public List<Behavior> Behaviors { get; } = new();
    public List<EffectInfo> Effects { get; } = new();
    /// <summary>
    /// An indefinite behaviour contributes only its start time, so the group length stays finite.
    /// </summary>
    public double Length => Behaviors.Count == 0 ? 0 : Behaviors.Max(b => double.IsInfinity(b.End) ? b.Start : b.End);

    /// <summary>Length with forever-repeating behaviours counted for one cycle.</summary>
    public double OneCycleLength => Behaviors.Count == 0 ? 0 : Behaviors.Max(b =>
        b.Repeat >= ForeverRepeat && !double.IsInfinity(b.Duration)
        ? b.Start + b.Duration * (b.AutoReverse ? 2 : 1)
        : (double.IsInfinity(b.End) ? b.Start : b.End));
}
