/*
 * Works out every animated shape's state at one presentation time by replaying a slide's click
 * groups in order into a shared dictionary of per-target states. Evaluate applies finished groups
 * at infinite time, then the playing group at the given time, then any extra groups at their own
 * trigger times. Apply turns each behavior's progress into changes on that target's state, with
 * AnimValue working out the animated value and Assign writing it to a state field. Because later
 * groups write into the same states, call order decides which assignment wins and which scales,
 * rotations and opacities pile up.
 */
using System.Globalization;
using System.Windows;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>
/// Evaluates a slide's click sequence at a presentation time: where every shape
/// ends up and which shapes are still hidden, returned as a <see cref="TargetState"/>
/// per target.
/// </summary>
public static class TimingEvaluator
{
    /// <summary>
    /// Resolve the state of every target at <paramref name="time"/>: the first
    /// <paramref name="completed"/> groups have played fully, the
    /// <paramref name="playing"/> one is replayed up to <paramref name="time"/>,
    /// <paramref name="extra"/> groups are applied (each clipped to its own trigger
    /// time) and everything after is at its start.
    /// </summary>
    public static Dictionary<AnimTarget, TargetState> Evaluate(
        SlideTiming timing, IReadOnlyList<ClickGroup> sequence, int completed,
        int? playing, double time, Func<AnimTarget, Formula.Variables> baseOf,
        IEnumerable<(ClickGroup Group, double At)>? extra = null)
    {
        var states = new Dictionary<AnimTarget, TargetState>();
        // Creates a target's state on first use; it starts hidden only if the slide lists it as
        // initially hidden.
        TargetState State(AnimTarget t)
        {
            if (!states.TryGetValue(t, out var s))
                states[t] = s = new TargetState { Visible = !timing.InitiallyHidden.Contains(t) };
            return s;
        }

        // Seeds every initially hidden target so it appears in the result even when no behavior
        // touches it.
        foreach (var t in timing.InitiallyHidden) State(t);

        // Infinite time drives each behavior in the finished groups to its end.
        for (int i = 0; i < Math.Min(completed, sequence.Count); i++)
            Apply(sequence[i], double.PositiveInfinity, State, baseOf);

        // A playing index outside the sequence is ignored.
        if (playing is int p && p >= 0 && p < sequence.Count)
            Apply(sequence[p], time, State, baseOf);

        // Applied last, so extra groups write over or add to what the click sequence produced.
        foreach (var (g, at) in extra ?? Array.Empty<(ClickGroup, double)>())
            Apply(g, at, State, baseOf);

        return states;
    }

    static void Apply(ClickGroup group, double time,
        Func<AnimTarget, TargetState> state, Func<AnimTarget, Formula.Variables> baseOf)
    {
        foreach (var b in group.Behaviors)
        {
            double? progress;
            if (b.Kind == BehaviorKind.Command)
            {
                // Command behaviors don't animate: they count as done from their
                // start time, for their duration or for good when held.
                progress = time >= b.Start && (b.Hold || time < b.Start + Math.Max(b.Duration, 1)) ? 1 : null;
            }
            else progress = b.Progress(time);

            if (progress is not { } rawP) continue;
            double p = rawP;
            if (b.Kind == BehaviorKind.Command) continue;

            var s = state(b.Target);
            var baseVars = baseOf(b.Target);
            // Positions and sizes set earlier win over the base values, so formulas in later
            // behaviors see the moved or resized shape.
            var vars = baseVars with
            {
                X = s.X ?? baseVars.X,
                Y = s.Y ?? baseVars.Y,
                W = s.W ?? baseVars.W,
                H = s.H ?? baseVars.H,
            };

            switch (b.Kind)
            {
                case BehaviorKind.Set:
                    Assign(s, b.Attr, b.To, vars, null);
                    break;

                case BehaviorKind.Anim:
                    AnimValue(b, p, vars, out string? text, out double? number);
                    Assign(s, b.Attr, text, vars, number);
                    break;

                case BehaviorKind.Effect:
                    // Effects only act while they play; once finished they leave
                    // no state behind.
                    if (time >= b.End) break;
                    // A fade multiplies opacity by p when coming in and by 1 - p when going out,
                    // so at p = 0.25 a fade-in gives 0.25 of the current opacity.
                    if (b.Filter.StartsWith("fade", StringComparison.Ordinal))
                        s.Opacity *= b.TransitionIn ? p : 1 - p;
                    else if (b.Filter is { Length: > 0 } filter && filter != "image")
                    {
                        s.Filter = filter;
                        s.FilterProgress = p;
                        s.FilterIn = b.TransitionIn;
                    }
                    break;

                case BehaviorKind.Scale:
                    // Relative scaling: ScaleBy (2, 1) at p = 0.5 multiplies ScaleX by 1 + (2 - 1)
                    // * 0.5 = 1.5 and leaves ScaleY alone.
                    if (b.ScaleBy is { } by) { s.ScaleX *= 1 + (by.X - 1) * p; s.ScaleY *= 1 + (by.Y - 1) * p; }
                    else if (b.ScaleTo is { } to)
                    {
                        var from = b.ScaleFrom ?? new Vector(1, 1);
                        s.ScaleX *= from.X + (to.X - from.X) * p;
                        s.ScaleY *= from.Y + (to.Y - from.Y) * p;
                    }
                    break;

                case BehaviorKind.Rotate:
                    // RotateBy adds to the rotation so far, while RotateTo replaces it; with no
                    // RotateFrom and RotateTo 90, p = 0.5 gives 45.
                    if (b.RotateBy is { } rotBy) s.Rotation += rotBy * p;
                    else if (b.RotateTo is { } rotTo)
                        s.Rotation = (b.RotateFrom ?? 0) + (rotTo - (b.RotateFrom ?? 0)) * p;
                    break;

                case BehaviorKind.Motion:
                    // Motion overwrites the path offset rather than adding to it, so the last
                    // motion applied wins.
                    var point = b.Path.At(p);
                    s.MotionX = point.X;
                    s.MotionY = point.Y;
                    break;
            }
        }
    }

    static void AnimValue(Behavior b, double p, Formula.Variables vars, out string? text, out double? number)
    {
        text = null;
        number = null;

        if (b.Keys.Count > 0)
        {
            // The latest key point at or before p (key points sorted by time).
            int i = 0;
            while (i + 1 < b.Keys.Count && b.Keys[i + 1].Time <= p) i++;
            // When p has reached the last key, a non-discrete animation steps back one key so the
            // last pair is interpolated with local clamped to 1; keys at 0 and 1 with p = 1 give i
            // = 0 and the second key's value.
            if (i + 1 >= b.Keys.Count && i > 0 && !b.Discrete) i--;
            var k = b.Keys[i];
            double? value = Formula.Evaluate(k.Value, vars);

            // Discrete keys, keys whose value is not a number, and a single remaining key are used
            // as they stand, with no blending.
            if (b.Discrete || value is null || i + 1 >= b.Keys.Count)
            {
                text = k.Value;
                // The key's Xform formula is evaluated with Dollar bound to the key's numeric
                // value.
                number = value is { } n && k.Xform is { } x ? Formula.Evaluate(x, vars with { Dollar = n }) : value;
                return;
            }

            var next = b.Keys[i + 1];
            double nextValue = Formula.Evaluate(next.Value, vars) ?? value.Value;
            double within = next.Time - k.Time;
            // Keys sharing a time count as fully reached instead of dividing by zero.
            double local = within <= 0 ? 1 : Math.Clamp((p - k.Time) / within, 0, 1);
            double eased = value.Value + (nextValue - value.Value) * local;
            number = k.Xform is { } xf ? Formula.Evaluate(xf, vars with { Dollar = eased }) ?? eased : eased;
            return;
        }

        double? from = Formula.Evaluate(b.From, vars);
        double? to = Formula.Evaluate(b.To, vars);
        double? by = Formula.Evaluate(b.By, vars);
        double current = Current(b.Attr, vars);

        // A missing From falls back to the attribute's current value: with To = 100, X = 20 and p
        // = 0.25, the result is 20 + 80 * 0.25 = 40.
        if (to is { } t)            number = from.GetValueOrDefault(current) + (t - from.GetValueOrDefault(current)) * p;
        else if (by is { } dv)      number = from.GetValueOrDefault(current) + dv * p;
        else if (b.To is { } verbatim) text = verbatim;
    }

    /// <summary>The attribute's value before any progress, from the base variables.</summary>
    static double Current(string attr, Formula.Variables vars) => attr switch
    {
        "ppt_x" => vars.X,
        "ppt_y" => vars.Y,
        "ppt_w" => vars.W,
        "ppt_h" => vars.H,
        "style.opacity" => 1,
        _ => 0,
    };

    static void Assign(TargetState s, string attr, string? text, Formula.Variables vars, double? number)
    {
        // With no numeric value supplied, the text is tried first as a formula and then as a plain
        // invariant-culture number.
        if (number is null)
            number = Formula.Evaluate(text!, vars)
                ?? (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null);

        switch (attr)
        {
            case "style.visibility":
                // Visibility changes only on the exact words "visible" or "hidden"; any other text
                // leaves it as it is.
                if (text is "visible" or "hidden") s.Visible = text == "visible";
                break;
            case "ppt_x" when number is { } x: s.X = x; break;
            case "ppt_y" when number is { } y: s.Y = y; break;
            case "ppt_w" when number is { } w: s.W = w; break;
            case "ppt_h" when number is { } h: s.H = h; break;
            case "r" or "style.rotation" when number is { } r: s.Rotation = r; break;
            // Opacity multiplies rather than replaces, so stacked behaviors compound; the factor
            // is clamped to [0, 1].
            case "style.opacity" when number is { } o: s.Opacity *= Math.Clamp(o, 0, 1); break;
        }
    }
}
