using System.Globalization;
using System.Windows;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>
/// A motion path: a polyline through absolute points, plus arc-length
/// parameterization so a behavior can walk it at a constant speed. Geometry is read
/// from a subset of SVG path data (M/L/C/Z/E) produced by PowerPoint; curves are
/// flattened to short segments.
/// </summary>
public sealed class MotionPath
{
    /// <summary>
    /// Each entry of _lengths is the arc length from the first point up to the matching point, so
    /// both lists are the same length once measured.
    /// </summary>
    readonly List<Point> _points = [];
    readonly List<double> _lengths = [];

    /// <summary>The absolute-coordinate points the path passes through, in order.</summary>
    public IReadOnlyList<Point> Points => _points;

    /// <summary>A straight path from the shape's origin (0, 0) to <paramref name="to"/>.</summary>
    public static MotionPath Line(Point to)
    {
        var path = new MotionPath();
        path._points.Add(new Point(0, 0));
        path._points.Add(to);
        path.Measure();
        return path;
    }

    /// <summary>
    /// Parse SVG path data in PowerPoint's y-down coordinate system (relative unit
    /// space, origin at the shape's initial position). Returns <c>null</c> when the
    /// data isn't a usable motion path.
    /// </summary>
    public static MotionPath? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Tokens are materialized so Num can index ahead and fail cleanly past the end.
        var tokens = Tokens(text).ToList();
        var path = new MotionPath();
        Point pos = new(0, 0), start = pos;
        int i = 0;

        double Num()
        {
            if (i < tokens.Count && double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                i++;
                return v;
            }
            // Running out of numbers or hitting a non-number ends parsing through the catch below.
            throw new FormatException();
        }

        char cmd = 'M';
        try
        {
            while (i < tokens.Count)
            {
                // A token that is a single letter starts a command; otherwise the
                // previous command repeats with its implicit arity.
                if (tokens[i].Length == 1 && char.IsLetter(tokens[i][0]))
                    cmd = tokens[i++][0];

                bool relative = char.IsLower(cmd);
                switch (char.ToUpperInvariant(cmd))
                {
                    case 'M':
                        var moveTo = new Point(Num(), Num());
                        pos = relative ? pos + (Vector)moveTo : moveTo;
                        start = pos;
                        path._points.Add(pos);
                        // Coordinate pairs after a move continue as line-tos, matching SVG's
                        // implicit command rule.
                        cmd = relative ? 'l' : 'L';
                        break;
                    case 'L':
                        var lineTo = new Point(Num(), Num());
                        pos = relative ? pos + (Vector)lineTo : lineTo;
                        path._points.Add(pos);
                        break;
                    case 'C':
                        var c1 = new Point(Num(), Num());
                        var c2 = new Point(Num(), Num());
                        var end = new Point(Num(), Num());
                        if (relative) { c1 = pos + (Vector)c1; c2 = pos + (Vector)c2; end = pos + (Vector)end; }
                        var p0 = pos;
                        // Sixteen straight segments per cubic Bézier; the start point is already
                        // in the list, so sampling begins at s = 1.
                        const int steps = 16;
                        for (int s = 1; s <= steps; s++)
                        {
                            double t = s / (double)steps, u = 1 - t;
                            path._points.Add(new Point(
                                u * u * u * p0.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * end.X,
                                u * u * u * p0.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * end.Y));
                        }
                        pos = end;
                        break;
                    case 'Z':
                        pos = start;
                        path._points.Add(pos);
                        // Close has no arity, so stray numbers after it fall to the skipping default.
                        cmd = '\0';
                        break;
                    case 'E':
                        // E ends the path; anything after it is ignored.
                        i = tokens.Count;
                        break;
                    default:
                        // Unknown commands skip one token, which keeps the loop moving toward the
                        // end.
                        i++;
                        break;
                }
            }
        }
        catch (FormatException)
        {
            // Malformed data — keep whatever parsed, if anything.
        }

        // A path needs at least two points to have a direction; a lone move-to gives null.
        if (path._points.Count < 2) return null;
        path.Measure();
        return path;
    }

    static IEnumerable<string> Tokens(string text)
    {
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c) || c == ',') { i++; continue; }
            // Every letter is its own token, including an exponent E that isn't followed by a
            // digit or minus.
            if (char.IsLetter(c)) { yield return c.ToString(); i++; continue; }
            int start = i++;
            // A minus only continues a number right after an exponent, so "1-2" splits into "1"
            // and "-2".
            while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'
                || ((text[i] == 'E' || text[i] == 'e') && i + 1 < text.Length
                    && (char.IsDigit(text[i + 1]) || text[i + 1] == '-'))
                || (text[i] == '-' && (text[i - 1] == 'E' || text[i - 1] == 'e'))))
                i++;
            yield return text[start..i];
        }
    }

    void Measure()
    {
        _lengths.Add(0);
        for (int i = 1; i < _points.Count; i++)
            _lengths.Add(_lengths[^1] + (_points[i] - _points[i - 1]).Length);
    }

    /// <summary>The absolute point at progress <paramref name="p"/>, by arc length.</summary>
    public Point At(double p)
    {
        double total = _lengths[^1];
        // A zero-length path stays on its last point at every progress.
        if (total <= 0) return _points[^1];
        // Progress outside [0,1] is clamped, so the point stays on the path's ends.
        double d = Math.Clamp(p, 0, 1) * total;
        int i = 1;
        while (i < _lengths.Count - 1 && _lengths[i] < d) i++;
        double seg = _lengths[i] - _lengths[i - 1];
        double f = seg <= 0 ? 0 : (d - _lengths[i - 1]) / seg;
        return _points[i - 1] + (_points[i] - _points[i - 1]) * f;
    }
}
