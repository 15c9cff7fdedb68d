/*
 * Turns a slide transition and a progress value into one TransitionFrame that says how the
 * outgoing and incoming slides are drawn at that moment. Frame clamps progress, derives an eased
 * value and reads the transition's options, then dispatches on the transition kind to set
 * transforms, clips, opacities, hide flags and a colour overlay on a fresh frame. The prstTrans
 * kind is handed to Preset, which switches again on the "prst" option. Small helpers build
 * pixel-based translations, centred scales, transform groups and filter clips from the slide size,
 * so callers pass fractions of the slide rather than pixels.
 */
using System.Windows;
using System.Windows.Media;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>Maps a slide transition and a progress value (0-1) to a <see cref="TransitionFrame"/>: the outgoing slide being overlaid by the incoming one under the requested geometric clip and transform.</summary>
public static class TransitionRenderer
{
    /// <summary>Renders one frame of a transition. Progress is clamped to the 0-1 range first.</summary>
    public static TransitionFrame Frame(SlideTransition t, double p, Size size)
    {
        // Clamping here keeps every later formula in range; for example, sin(πp) never goes
        // negative and 1 - e never exceeds one.
        p = Math.Clamp(p, 0, 1);
        double w = size.Width, h = size.Height;
        // Linear progress p is kept for fades, flashes and bar or dissolve patterns, and eased
        // progress e drives motion and most shape clips.
        double e = Smooth(p);
        var f = new TransitionFrame();
        // A missing "dir" option becomes the empty string, so the string comparisons and Dir below
        // never see null.
        string dir = t.Option("dir") ?? "";
        bool thru = t.Option("thruBlk") == "1";

        // Cases are tried in order, so a guarded case such as "fade" when thru must stay ahead of
        // the general "fade" case. Kinds not listed fall through to a plain linear cross-fade.
        switch (t.Kind)
        {
            case "cut" or "none":
                // "none" always swaps at once; "cut" swaps at once unless thruBlk is "1", in which
                // case it dips through black.
                if (t.Kind == "none" || !thru) f.HideOld = true;
                else Through(f, p);
                break;
            case "fade" when thru: Through(f, p); break;
            // Random and morph are drawn as the same linear cross-fade as an ordinary fade.
            case "fade" or "random" or "morph":
                f.NewOpacity = p; break;

            case "push" or "pan" or "conveyor":
                {
                    // Dir defaults to left, so with no direction d is (-1,0): the old slide slides
                    // left and the new one starts a full width to the right (-d at amount 1) and
                    // arrives at amount 0.
                    var d = Dir(dir);
                    f.OldTransform = T(d, e, ref size);
                    f.NewTransform = T(-d, 1 - e, ref size);
                    if (t.Kind == "conveyor")
                    {
                        // z dips to 0.88 at p = 0.5 and returns to 1 at both ends. Grouping
                        // applies the centred scale before the translation.
                        double z = 1 - .12 * Math.Sin(Math.PI * p);
                        f.OldTransform = Group(Scale(z, z, .5, .5, ref size), T(d, e, ref size));
                        f.NewTransform = Group(Scale(z, z, .5, .5, ref size), T(-d, 1 - e, ref size));
                    }
                    break;
                }
            case "ferris" or "gallery":
                {
                    var d = Dir(dir);
                    // Here the shrink reaches 0.75 at mid-transition, and both translations are
                    // stretched by 1.1 so the two slides leave a gap between them while moving.
                    double z = 1 - .25 * Math.Sin(Math.PI * p);
                    f.OldTransform = Group(Scale(z, z, .5, .5, ref size), T(d, e * 1.1, ref size));
                    f.NewTransform = Group(Scale(z, z, .5, .5, ref size), T(-d, (1 - e) * 1.1, ref size));
                    break;
                }
            case "wipe":
                {
                    var d = Dir(dir);
                    // Only the vector's signs pick the wipe. Diagonals with positive X wipe right,
                    // "lu" wipes up, "ld" wipes down, and left, empty or unknown names wipe left.
                    if (d.X > 0) f.NewClip = Clip("wipe(right)", e, ref size);
                    else if (d.Y < 0) f.NewClip = Clip("wipe(up)", e, ref size);
                    else if (d.Y > 0) f.NewClip = Clip("wipe(down)", e, ref size);
                    else f.NewClip = Clip("wipe(left)", e, ref size);
                    break;
                }

            case "split":
                {
                    bool vert = t.Option("orient") == "vert", inward = dir == "in";
                    // The filter name is assembled from two options; for example, orient "vert"
                    // with dir "in" gives "barn(inVertical)".
                    f.NewClip = Clip($"barn({(inward ? "in" : "out")}{(vert ? "Vertical" : "Horizontal")})", e, ref size);
                    break;
                }
            case "reveal":
                {
                    var d = Dir(dir);
                    // With thruBlk the reveal runs in two halves. In the first half the old slide
                    // moves 30% of the slide and fades out while the new one is hidden; in the
                    // second half the new slide moves in and fades up while the old one is hidden.
                    if (thru)
                    {
                        if (p < .5) { f.HideNew = true; f.OldTransform = T(d, Smooth(p * 2) * .3, ref size); f.OldOpacity = 1 - p * 2; }
                        else { f.HideOld = true; f.NewTransform = T(-d, (1 - Smooth((p - .5) * 2)) * .3, ref size); f.NewOpacity = (p - .5) * 2; }
                        f.Overlay = Colors.Black;
                    }
                    else
                    {
                        // Without thruBlk both slides move 30% of a slide length and cross-fade at
                        // the same time.
                        f.OldTransform = T(d, e * .3, ref size);
                        f.OldOpacity = 1 - e;
                        f.NewTransform = T(-d, (1 - e) * .3, ref size);
                        f.NewOpacity = e;
                    }
                    break;
                }
            // Random bars grow with linear progress. Any dir other than "vert" gives horizontal
            // bars.
            case "randomBar": f.NewClip = Clip(dir == "vert" ? "randombar(vertical)" : "randombar(horizontal)", p, ref size); break;
            case "circle": f.NewClip = Clip("circle(out)", e, ref size); break;
            case "diamond": f.NewClip = Clip("diamond(out)", e, ref size); break;
            case "plus": f.NewClip = Clip("plus(out)", e, ref size); break;
            // dir "in" gives a box closing inwards; anything else opens outwards.
            case "zoom": f.NewClip = Clip(dir == "in" ? "box(in)" : "box(out)", e, ref size); break;
            case "cover":
                {
                    var d = Dir(dir);
                    // Only the incoming slide moves, sliding over a stationary outgoing slide.
                    f.NewTransform = T(-d, 1 - e, ref size);
                    break;
                }
            case "pull":
                {
                    var d = Dir(dir);
                    // The outgoing slide is put on top and moved away, uncovering the incoming
                    // slide, which is left untransformed.
                    f.OldOnTop = true;
                    f.OldTransform = T(d, e, ref size);
                    break;
                }

            case "flash":
                f.Overlay = Colors.White;
                // The white overlay peaks at full opacity at p = 0.5, which is exactly where the
                // hidden slide switches from the new one to the old one.
                f.OverlayOpacity = Math.Sin(Math.PI * p);
                if (p < .5) f.HideNew = true; else f.HideOld = true;
                break;
            case "dissolve": f.NewClip = Clip("dissolve", p, ref size); break;
            case "glitter" or "honeycomb":
                // The clip follows eased progress while opacity follows linear progress. Opacity
                // reaches 1 at p ≈ 0.67.
                f.NewClip = Clip("dissolve", e, ref size);
                f.NewOpacity = Math.Min(1, p * 1.5);
                break;
            case "shred":
                // dir "out" shrinks the old slide away on top (clip amount 1 - p); otherwise the
                // new slide is built up beneath it. The "rectangle" pattern uses dissolve squares,
                // and any other pattern uses vertical bars.
                if (dir == "out")
                {
                    f.OldOnTop = true;
                    f.OldClip = Clip(t.Option("pattern") == "rectangle" ? "dissolve" : "randombar(vertical)", 1 - p, ref size);
                }
                else f.NewClip = Clip(t.Option("pattern") == "rectangle" ? "dissolve" : "randombar(vertical)", p, ref size);
                break;
            case "checker": f.NewClip = Clip(dir == "vert" ? "checkerboard(down)" : "checkerboard(across)", p, ref size); break;
            case "blinds": f.NewClip = Clip(dir == "vert" ? "blinds(vertical)" : "blinds(horizontal)", e, ref size); break;
            case "wheel" or "wheelReverse":
                // The spoke count is passed as text, with "4" when the option is absent.
                // wheelReverse is drawn the same way as wheel.
                f.NewClip = Clip($"wheel({t.Option("spokes") ?? "4"})", e, ref size);
                break;
            case "wedge":
                f.NewClip = Clip("wedge", e, ref size);
                break;
            case "strips":
                // "ru", "ld" and "rd" map to their own strip names; "lu", empty and any other
                // direction give upLeft.
                f.NewClip = Clip($"strips({(dir == "ru" ? "upRight" : dir == "ld" ? "downLeft" : dir == "rd" ? "downRight" : "upLeft")})", e, ref size);
                break;

            case "comb":
                {
                    var g = new GeometryGroup();
                    bool vert = dir == "vert";
                    // Eight bands alternate: even bands grow back from the far edge (their start
                    // is h·(1-e)), odd bands grow from zero. With w = 800, vertical band 3 is at x
                    // = 300 with width 100.5; the extra half unit makes neighbouring bands overlap
                    // rather than meet edge to edge.
                    for (int i = 0; i < 8; i++)
                    {
                        bool even = i % 2 == 0;
                        g.Children.Add(vert
                            ? new RectangleGeometry(new Rect(i * w / 8, even ? h * (1 - e) : 0, w / 8 + .5, h * e))
                            : (Geometry)new RectangleGeometry(new Rect(even ? w * (1 - e) : 0, i * h / 8, w * e, h / 8 + .5)));
                    }
                    f.NewClip = g;
                    break;
                }
            case "newsflash":
                // The 0.001 floor keeps the scale from being exactly zero at the start. The
                // rotation begins two full turns away and unwinds to 0 as e reaches 1.
                f.NewTransform = Group(Scale(Math.Max(e, .001), Math.Max(e, .001), .5, .5, ref size), new RotateTransform(720 * (1 - e), w / 2, h / 2));
                break;
            case "warp":
                // With "in", the old slide grows to 1.6× while fading and the new slide grows from
                // 0.6× to full. Otherwise the old slide shrinks to 0.6× and the new slide settles
                // from 1.6× down to 1.
                if (dir == "in")
                {
                    f.OldTransform = Scale(1 + .6 * e, 1 + .6 * e, .5, .5, ref size); f.OldOpacity = 1 - e;
                    f.NewTransform = Scale(.6 + .4 * e, .6 + .4 * e, .5, .5, ref size); f.NewOpacity = e;
                }
                else
                {
                    f.OldTransform = Scale(1 - .4 * e, 1 - .4 * e, .5, .5, ref size); f.OldOpacity = 1 - e;
                    f.NewTransform = Scale(1.6 - .6 * e, 1.6 - .6 * e, .5, .5, ref size); f.NewOpacity = e;
                }
                break;
            case "flythrough":
                {
                    bool depart = dir == "out";
                    // The bounce is a small overshoot that peaks near p ≈ 0.42 and is back to zero
                    // from p ≈ 0.83 onwards. It is added only to the arriving scale.
                    double bounce = t.Option("hasBounce") == "1" ? .06 * Math.Sin(Math.PI * Math.Min(1, p * 1.2)) : 0;
                    double newS = depart ? 1.5 - .5 * e : .5 + .5 * e + bounce;
                    double oldS = depart ? 1 - .5 * e : 1 + .8 * e;
                    f.OldTransform = Scale(oldS, oldS, .5, .5, ref size);
                    // The fades complete by e ≈ 0.67, earlier than the scaling, so the two slides
                    // stop overlapping before the motion ends.
                    f.OldOpacity = 1 - Math.Min(1, e * 1.5);
                    f.NewTransform = Scale(newS, newS, .5, .5, ref size);
                    f.NewOpacity = Math.Min(1, e * 1.5);
                    break;
                }
            case "vortex":
                // This is like newsflash but with one counter-clockwise turn. The new slide is
                // fully opaque by p = 0.5.
                f.NewTransform = Group(Scale(Math.Max(e, .001), Math.Max(e, .001), .5, .5, ref size), new RotateTransform(-360 * (1 - e), w / 2, h / 2));
                f.NewOpacity = Math.Min(1, p * 2);
                f.OldOpacity = 1 - e;
                break;
            case "ripple":
                {
                    var center = dir switch
                    {
                        "lu" => new Point(0, 0),
                        "ru" => new Point(w, 0),
                        "ld" => new Point(0, h),
                        "rd" => new Point(w, h),
                        _ => new Point(w / 2, h / 2),
                    };
                    // The radius scales with the slide diagonal. For an 800×600 slide the diagonal
                    // is 1000, so a corner ripple reaches 1000 at e = 1; with no direction it is
                    // centred and capped at 600, which still exceeds the 500 from the centre to a
                    // corner.
                    double radius = Math.Sqrt(w * w + h * h) * e * (dir.Length > 0 ? 1 : .6);
                    f.NewClip = new EllipseGeometry(center, radius, radius);
                    f.NewOpacity = Math.Min(1, p * 1.6);
                    break;
                }
            case "flip" or "switch":
                {
                    // Only "l" flips the sideways drift; every other direction, including empty,
                    // drifts right first.
                    double sign = dir == "l" ? -1 : 1;
                    // The first half narrows the old slide almost to nothing while it drifts 15%
                    // of the width. The second half widens the new slide from the opposite side,
                    // with the height dipping to 0.9 at the turn.
                    if (p < .5)
                    {
                        double q = Smooth(p * 2);
                        f.HideNew = true;
                        f.OldTransform = Group(Scale(Math.Max(1 - q, .001), 1 - .1 * q, .5, .5, ref size),
                            T(new Vector(sign * .15, 0), q, ref size));
                    }
                    else
                    {
                        double q = Smooth((p - .5) * 2);
                        f.HideOld = true;
                        f.NewTransform = Group(Scale(Math.Max(q, .001), .9 + .1 * q, .5, .5, ref size),
                            T(new Vector(-sign * .15, 0), 1 - q, ref size));
                    }
                    break;
                }
            case "prism":
                {
                    var d = Dir(dir);
                    // Left, right, empty and unknown directions are horizontal; "u", "d" and the
                    // diagonals collapse vertically.
                    bool horizontal = d.Y == 0;
                    double inv = t.Option("isInverted") == "1" ? .15 : 0;
                    if (horizontal)
                    {
                        // The pivots sit on opposite edges. For the default left direction the old
                        // slide collapses towards x = 0 while the new one grows from the right
                        // edge. isInverted adds a 15% bulge on the other axis at mid-transition.
                        double off = d.X < 0 ? 0 : 1, on = 1 - off;
                        f.OldTransform = Scale(Math.Max(1 - e, .001), 1 - inv * Math.Sin(Math.PI * p), off, .5, ref size);
                        f.NewTransform = Scale(Math.Max(e, .001), 1 - inv * Math.Sin(Math.PI * p), on, .5, ref size);
                    }
                    else
                    {
                        double off = d.Y < 0 ? 0 : 1, on = 1 - off;
                        f.OldTransform = Scale(1 - inv * Math.Sin(Math.PI * p), Math.Max(1 - e, .001), .5, off, ref size);
                        f.NewTransform = Scale(1 - inv * Math.Sin(Math.PI * p), Math.Max(e, .001), .5, on, ref size);
                    }
                    break;
                }
            case "window" or "doors":
                {
                    bool vert = dir == "vert";
                    f.OldOnTop = true;
                    // The outgoing slide stays on top and is cut away by a barn clip closing
                    // towards the centre, while the new slide behind it scales up (from 0.75 for
                    // doors, 0.85 for window) and fades in from 30% opacity.
                    f.OldClip = Filters.Clip(vert ? "barn(inVertical)" : "barn(inHorizontal)", 1 - e, true, size).Item1;
                    double s = t.Kind == "doors" ? .75 + .25 * e : .85 + .15 * e;
                    f.NewTransform = Scale(s, s, .5, .5, ref size);
                    f.NewOpacity = Math.Min(1, .3 + e);
                    break;
                }

            case "prstTrans":
                // Preset switches on the "prst" option and works from the same p and e values.
                Preset(f, t, p, e, size);
                break;
            // Any kind not matched above falls back to a linear cross-fade.
            default: f.NewOpacity = p; break;
        }
        return f;
    }

    /// <summary>Renders a preset (prstTrans family) transition by its preset name.</summary>
    private static void Preset(TransitionFrame f, SlideTransition t, double p, double e, Size size)
    {
        // invX mirrors the horizontal skews, rotations, drifts and pivots through sign and inv.
        double w = size.Width, h = size.Height;
        bool inv = t.Option("invX") == "1";
        double sign = inv ? -1 : 1;
        // Each case below animates the outgoing slide on top. Prestige and the fallback clear this
        // flag because they change the incoming slide instead.
        f.OldOnTop = true; // default: outgoing on top

        switch (t.Option("prst"))
        {
            case "fallOver":
                // The pivot is the bottom centre, so the slide folds down onto its lower edge
                // while skewing sideways.
                f.OldTransform = Group(new ScaleTransform(1 - .1 * e, Math.Max(1 - e, .001), w / 2, h),
                    new SkewTransform(sign * 20 * e, 0, w / 2, h));
                f.OldOpacity = 1 - e * .6;
                break;
            case "curtains":
                f.OldClip = Filters.Clip("barn(inVertical)", 1 - e, true, size).Item1;
                break;
            case "wind":
                f.OldTransform = Group(new SkewTransform(-sign * 25 * e, 0, w / 2, h / 2),
                    new TranslateTransform(sign * w * e, -h * .1 * e));
                f.OldOpacity = 1 - e;
                break;
            case "prestige":
                f.OldTransform = new ScaleTransform(1 - .3 * e, 1 - .3 * e, w / 2, h / 2);
                f.OldOpacity = 1 - e;
                f.OldOnTop = false;
                f.NewTransform = new TranslateTransform(0, h * .25 * (1 - e));
                f.NewOpacity = e;
                break;
            case "fracture" or "crush":
                f.OldTransform = new ScaleTransform(1 - .4 * e, 1 - .4 * e, w / 2, h / 2);
                // This clip uses linear progress while the shrink uses eased progress.
                f.OldClip = Filters.Clip("dissolve", 1 - p, true, size).Item1;
                break;
            case "peelOff" or "pageCurlSingle" or "pageCurlDouble":
                f.OldClip = Filters.Clip(inv ? "strips(upRight)" : "strips(upLeft)", 1 - e, true, size).Item1;
                break;
            case "drape":
                f.OldClip = Filters.Clip(inv ? "wipe(right)" : "wipe(left)", 1 - e, true, size).Item1;
                // The stretch is pinned to the top edge and peaks at 5% mid-transition.
                f.OldTransform = new ScaleTransform(1, 1 + .05 * Math.Sin(Math.PI * p), w / 2, 0);
                break;
            case "airplane":
                // The transforms run in order: shrink to 15% about the centre, tilt 30°, then move
                // up and sideways by 80% of the slide.
                f.OldTransform = Group(new ScaleTransform(1 - .85 * e, 1 - .85 * e, w / 2, h / 2),
                    new RotateTransform(sign * 30 * e, w / 2, h / 2),
                    new TranslateTransform(sign * w * .8 * e, -h * .8 * e));
                break;
            case "origami":
                // The slide collapses horizontally onto its left edge, or onto its right edge when
                // invX is set.
                f.OldTransform = new ScaleTransform(Math.Max(1 - e, .001), 1, inv ? w : 0, h / 2);
                break;
            default: // any other preset: cross fade
                f.OldOnTop = false;
                f.NewOpacity = p;
                break;
        }
    }

    /// <summary>
    /// This dips through black: the overlay rises to full at p = 0.5 while the old slide shows,
    /// then falls while the new slide shows. For example, p = 0.25 gives 0.5 over the old slide.
    /// </summary>
    private static void Through(TransitionFrame f, double p)
    {
        f.Overlay = Colors.Black;
        if (p < .5) { f.HideNew = true; f.OverlayOpacity = p * 2; }
        else { f.HideOld = true; f.OverlayOpacity = (1 - p) * 2; }
    }

    /// <summary>
    /// This is a symmetric ease-in-out that is continuous at 0.5, where both branches give 0.5. For
    /// example, 0.25 maps to 0.125 and 0.75 to 0.875.
    /// </summary>
    private static double Smooth(double p) => p < .5 ? 2 * p * p : 1 - Math.Pow(-2 * p + 2, 2) / 2;

    /// <summary>A unit direction vector from "l"/"r"/"u"/"d" (or diagonal) names; an empty name uses the fallback, an unknown one means left.</summary>
    internal static Vector Dir(string d, string fallback = "l") => (d.Length == 0 ? fallback : d) switch
    {
        "r" => new Vector(1, 0),
        "u" => new Vector(0, -1),
        "d" => new Vector(0, 1),
        "lu" => new Vector(-1, -1),
        "ru" => new Vector(1, -1),
        "ld" => new Vector(-1, 1),
        "rd" => new Vector(1, 1),
        _ => new Vector(-1, 0),
    };

    /// <summary>
    /// Converts a direction and a fraction into pixels. For example, (-1,0) at 0.5 on an 800-wide
    /// slide moves -400 in X.
    /// </summary>
    private static Transform T(Vector v, double amount, ref Size size) => new TranslateTransform(v.X * size.Width * amount, v.Y * size.Height * amount);

    /// <summary>
    /// The centre is given as fractions of the slide, so (0.5, 0.5) scales about the middle and (0,
    /// 0.5) about the left edge.
    /// </summary>
    private static Transform Scale(double sx, double sy, double cx, double cy, ref Size size) => new ScaleTransform(sx, sy, size.Width * cx, size.Height * cy);

    internal static TransformGroup Group(params Transform[] transforms)
    {
        var g = new TransformGroup();
        // Children are added in argument order, which is the order the group applies them.
        // Swapping a scale and a translation in a call would therefore change the motion.
        foreach (var t in transforms) g.Children.Add(t);
        return g;
    }

    /// <summary>
    /// Only the geometry in the first tuple item is used.
    /// </summary>
    private static Geometry Clip(string filter, double v, ref Size size) => Filters.Clip(filter, v, true, size).Item1;
}
