/*
 * Turns a slide's OOXML p:timing tree into click groups of flat Behavior records with start times
 * accumulated from the root, for the animation renderer. Parse walks each seq under the root time
 * node. Pars in the mainSeq become the ordered Main groups, and pars in an interactiveSeq are
 * filed under the shape id of their trigger. Walk recurses through par, seq and excl containers,
 * summing delays into start times and recording preset effects, while Behavior converts each leaf
 * node into one record. A final pass marks targets whose first visibility change makes them
 * visible, so they start hidden.
 */
using System.Windows;
using System.Xml.Linq;

using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>Slide-Timingbaum; Clickgruppen + Nachzüglereffekte (AP_IMPLEMENTIERUNG §6.1, §7.1).</summary>
public sealed class SlideTiming
{
    /// <summary>
    /// Shared instance that Parse returns whenever the slide has no timing tree.
    /// </summary>
    public static readonly SlideTiming Empty = new();

    /// <summary>Clickgruppen des mainSeq, in Reihenfolge.</summary>
    public List<ClickGroup> Main { get; } = new();

    /// <summary>Interaktivgruppen je Auslöse-Shape.</summary>
    public Dictionary<uint, List<ClickGroup>> Interactive { get; } = new();

    /// <summary>Ziele, die per Effekt erst sichtbar werden → Anfangszustand unsichtbar.</summary>
    public HashSet<AnimTarget> InitiallyHidden { get; } = new();

    public bool IsEmpty => Main.Count == 0 && Interactive.Count == 0;

    /// <summary>Erste Clickgruppe beginnt automatisch (Diashow).</summary>
    public bool StartsAutomatically => Main.Count > 0 && Main[0].Auto;

    /// <summary>
    /// Distinct targets of every behavior, across mainSeq and interactive groups alike.
    /// </summary>
    public IEnumerable<AnimTarget> Targets => Main.Concat(Interactive.Values.SelectMany(g => g)).SelectMany(g => g.Behaviors).Select(b => b.Target).Distinct();

    public static SlideTiming Parse(XElement? slideRoot)
    {
        // Only the childTnLst of the root time node is searched; if the slide has no timing or any
        // step of this path is missing, the result is Empty.
        var list = slideRoot?.Element(Ooxml.P + "timing")?.Child("tnLst")?.Child("par")?.Child("cTn")?.Child("childTnLst");
        if (list is null) return Empty;

        var result = new SlideTiming();
        foreach (var seq in list.Elements().Where(e => e.Name.LocalName == "seq"))
        {
            var sc = seq.Child("cTn")!;
            var nodeType = sc.Attr("nodeType") ?? "";
            var groups = new List<ClickGroup>();
            foreach (var clickPar in sc.Child("childTnLst").Children("par"))
            {
                var cTn = clickPar.Child("cTn")!;
                // A group runs without a click if any condition is onBegin. Within the mainSeq,
                // while no group has been kept yet, it also runs automatically if every condition
                // is a plain delay without evt. A stCondLst with no cond elements passes the All
                // test, but a missing stCondLst passes neither test.
                bool auto =
                    // beginnt mit onBegin
                    (cTn.Child("stCondLst")?.Children("cond").Any(c => c.Attr("evt") == "onBegin") == true)
                    // oder nur Verzögerungen ohne Ereignis, als erste Gruppe des mainSeq
                    || (cTn.Child("stCondLst")?.Children("cond").All(c => c.Attr("delay") is not null and not "indefinite" && c.Attr("evt") is null) == true
                        && groups.Count == 0 && nodeType == "mainSeq");
                var group = new ClickGroup { Auto = auto };
                Walk(clickPar, 0, null, group);
                // Pars that yield no supported behaviors are dropped, so they do not count as
                // click steps.
                if (group.Behaviors.Count > 0) groups.Add(group);
            }

            if (nodeType == "mainSeq") result.Main.AddRange(groups);
            else if (nodeType == "interactiveSeq")
            {
                // The trigger shape is the first spTgt anywhere in the sequence's start
                // conditions. Interactive sequences without one are discarded, and so are
                // sequences of any other node type.
                uint? trigger = (uint?)(sc.Child("stCondLst")?.Descendants().FirstOrDefault(e => e.Name.LocalName == "spTgt")?.AttrLong("spid"));
                if (trigger is { } t)
                {
                    if (!result.Interactive.TryGetValue(t, out var l)) result.Interactive[t] = l = new List<ClickGroup>();
                    l.AddRange(groups);
                }
            }
        }

        // Ziele, die per Effekt erst sichtbar werden
        var seen = new HashSet<AnimTarget>();
        // Only the first visibility behavior per target decides. If it switches the target to
        // visible, the target must be invisible before it runs; for example, a Set to visible
        // followed later by a Set to hidden puts the target in InitiallyHidden.
        foreach (var b in result.Main.Concat(result.Interactive.Values.SelectMany(g => g)).SelectMany(g => g.Behaviors))
            if (IsVisibility(b) && seen.Add(b.Target))
            {
                // Set behaviors carry the value in To and Anim behaviors in their first key; with
                // no keys the value is null, and the target stays visible.
                var target = b.Kind == BehaviorKind.Set ? b.To : b.Keys.FirstOrDefault().Item2;
                if (target == "visible") result.InitiallyHidden.Add(b.Target);
            }
        return result;
    }

    private static bool IsVisibility(Behavior b) => b.Attr == "style.visibility" && b.Kind is BehaviorKind.Set or BehaviorKind.Anim;

    /// <summary>Sammelt die Verhaltensknoten eines geklickten par. Gruppen-Kontext (Eingangs-/Ausgangseffekt, presetClass) fällt eine Ebene tiefer (AP_IMPLEMENTIERUNG §7.1).</summary>
    private static void Walk(XElement node, double parentStart, XElement? effect, ClickGroup group)
    {
        var name = node.Name.LocalName;
        // Time containers recurse, and every other node is passed to Behavior as a leaf.
        if (name is "par" or "seq" or "excl")
        {
            var cTn = node.Child("cTn");
            if (cTn is null) return;
            // Delays add up down the tree, so each start time counts from the start of the click
            // group.
            var start = parentStart + Delay(cTn);
            // Eine par mit presetClass ist selbst eine Effektgruppe; sonst wird der Effektknoten
            // des übergeordneten Knotens geerbt.
            var eff = cTn.Attr("presetClass") is not null ? cTn : effect;
            int before = group.Behaviors.Count;
            double seqStart = start;
            foreach (var c in cTn.Child("childTnLst")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                // Children of a seq run one after another: each starts at the latest End among the
                // behaviors this container has added so far, with an infinite End counted as its
                // Start. Children of par and excl all begin together at start. For example, a seq
                // at 0 whose first child ends at 500 starts its second child at 500 plus that
                // child's own delay.
                Walk(c, name == "seq" ? seqStart : start, eff, group);
                if (name == "seq" && group.Behaviors.Count > before)
                    seqStart = group.Behaviors.Skip(before).Max(b => double.IsInfinity(b.End) ? b.Start : b.End);
            }
            var preset = cTn.Attr("presetClass");
            // A preset container records one EffectInfo spanning the earliest start and latest end
            // of the behaviors it added, attributed to the target of the first one; a missing
            // presetID or presetSubtype becomes 0.
            if (preset is not null && group.Behaviors.Count > before)
            {
                var added = group.Behaviors.Skip(before).ToList();
                group.Effects.Add(new EffectInfo(added[0].Target, preset,
                    (int?)cTn.AttrInt("presetID") ?? 0, (int?)cTn.AttrInt("presetSubtype") ?? 0,
                    cTn.Attr("nodeType") ?? "", added.Min(b => b.Start),
                    added.Max(b => double.IsInfinity(b.End) ? b.Start : b.End)));
            }
            return;
        }
        if (Behavior(node, parentStart, effect) is { } bh) group.Behaviors.Add(bh);
    }

    /// <summary>
    /// Uses the first condition whose delay parses as a number; indefinite or absent delays are
    /// skipped, and the result is 0 if none parses.
    /// </summary>
    private static double Delay(XElement? cTn) =>
        (cTn?.Child("stCondLst")?.Children("cond") ?? Enumerable.Empty<XElement>())
        .Select(c => double.TryParse(c.Attr("delay"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (double?)null)
        .FirstOrDefault(d => d is not null) ?? 0;

    /// <summary>
    /// A missing or unparsable duration is 0, and indefinite is positive infinity.
    /// </summary>
    private static double Duration(string? dur) =>
        dur switch
        {
            null => 0,
            "indefinite" => double.PositiveInfinity,
            var v => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0,
        };

    private static Behavior? Behavior(XElement node, double parentStart, XElement? effect)
    {
        var name = node.Name.LocalName;
        var cBhvr = node.Child("cBhvr");
        var bhvrTn = cBhvr?.Child("cTn");
        // Nodes without a behavior time node or a resolvable shape target produce no behavior.
        if (cBhvr is null || bhvrTn is null) return null;
        var target = Target(cBhvr.Child("tgtEl"));
        if (target is null) return null;

        double start = parentStart + Delay(bhvrTn);
        string attr = cBhvr.Child("attrNameLst")?.Children("attrName").FirstOrDefault()?.Value.Trim() ?? "";
        // repeatCount is divided by 1000, so 2000 means two repeats. Indefinite becomes 1000
        // repeats, and a missing or unparsable value means one.
        double repeat = bhvrTn.Attr("repeatCount") switch { null => 1, "indefinite" => 1000, var v => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d / 1000 : 1 };
        // Acceleration and deceleration come from the behavior, else from the enclosing preset
        // effect node, else 0. They are divided by 100000, so 50000 becomes 0.5.
        double accel = (bhvrTn.AttrDouble("accel") ?? effect?.AttrDouble("accel") ?? 0) / 100000;
        double decel = (bhvrTn.AttrDouble("decel") ?? effect?.AttrDouble("decel") ?? 0) / 100000;
        bool hold = bhvrTn.Attr("fill") is "hold" or "freeze";
        double dur = Duration(bhvrTn.Attr("dur"));
        bool autoRev = bhvrTn.AttrBool("autoRev") ?? false;

        switch (name)
        {
            case "set":
                return new Behavior { Target = target.Value, Kind = BehaviorKind.Set, Attr = attr, Start = start, Duration = dur, Hold = hold, To = Value(node.Child("to")) };
            case "anim":
                {
                    var keys = new List<(double f, string v, string? fmla)>();
                    var tavs = node.Child("tavLst")?.Children("tav").ToList() ?? new List<XElement>();
                    for (int i = 0; i < tavs.Count; i++)
                    {
                        var tm = tavs[i].Attr("tm");
                        // Key times are fractions of the duration, tm divided by 100000. Keys
                        // without tm are spaced evenly by index, so three keys get 0, 0.5 and 1,
                        // and a lone key gets 0.
                        double f = tm is not null && double.TryParse(tm, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t)
                            ? t / 100000 : tavs.Count == 1 ? 0 : (double)i / (tavs.Count - 1);
                        keys.Add((f, Value(tavs[i].Child("val")) ?? "", tavs[i].Attr("fmla")));
                    }
                    return new Behavior { Target = target.Value, Kind = BehaviorKind.Anim, Attr = attr, Start = start, Duration = dur, Repeat = repeat, AutoReverse = autoRev,
                        Accel = accel, Decel = decel, Hold = hold, Keys = keys,
                        From = node.Attr("from"), To = node.Attr("to"), By = node.Attr("by"),
                        Discrete = node.Attr("calcmode") == "discrete" || node.Attr("valueType") == "str" };
                }
            // TransitionIn is false only for an explicit transition of out; an absent attribute
            // counts as in.
            case "animEffect":
                return new Behavior { Target = target.Value, Kind = BehaviorKind.Effect, Attr = attr, Start = start, Duration = dur,
                    Repeat = repeat, AutoReverse = autoRev, Accel = accel, Decel = decel, Hold = hold,
                    Filter = node.Attr("filter") ?? "", TransitionIn = node.Attr("transition") != "out" };
            case "animScale":
                return new Behavior { Target = target.Value, Kind = BehaviorKind.Scale, Attr = attr, Start = start, Duration = dur,
                    Repeat = repeat, AutoReverse = autoRev, Accel = accel, Decel = decel, Hold = hold,
                    ScaleBy = Vec(node.Child("by")), ScaleFrom = Vec(node.Child("from")), ScaleTo = Vec(node.Child("to")) };
            // Angles are divided by 60000, so 5400000 becomes 90; absent attributes stay null.
            case "animRot":
                return new Behavior { Target = target.Value, Kind = BehaviorKind.Rotate, Attr = attr, Start = start, Duration = dur,
                    Repeat = repeat, AutoReverse = autoRev, Accel = accel, Decel = decel, Hold = hold,
                    RotateBy = node.AttrDouble("by") / 60000, RotateFrom = node.AttrDouble("from") / 60000, RotateTo = node.AttrDouble("to") / 60000 };
            case "animMotion":
                {
                    var path = MotionPath.Parse(node.Attr("path"));
                    // Without a parsable path attribute, a by offset becomes a straight line, with
                    // x and y divided by 100000. With neither, the node is dropped.
                    if (path is null && node.Child("by") is { } by)
                        path = MotionPath.Line(new Point((by.AttrDouble("x") ?? 0) / 100000, (by.AttrDouble("y") ?? 0) / 100000));
                    if (path is null) return null;
                    return new Behavior { Target = target.Value, Kind = BehaviorKind.Motion, Attr = attr, Start = start, Duration = dur,
                        Repeat = repeat, AutoReverse = autoRev, Accel = accel, Decel = decel, Hold = hold, Path = path };
                }
            case "cmd":
                return new Behavior { Target = target.Value, Kind = BehaviorKind.Command, Start = start, Duration = dur, Command = node.Attr("cmd") };
            // Other behavior elements produce nothing and are skipped.
            default:
                return null;
        }
    }

    /// <summary>
    /// Only the first child counts, and only as a string, float, int or bool value; any other kind
    /// yields null.
    /// </summary>
    private static string? Value(XElement? container) =>
        container?.Elements().FirstOrDefault() is { } v && (v.Name.LocalName is "strVal" or "fltVal" or "intVal" or "boolVal") ? v.Attr("val") : null;

    /// <summary>
    /// A missing x or y counts as 100000, a factor of 1; x=150000 gives 1.5.
    /// </summary>
    private static Vector? Vec(XElement? e) => e is null ? null : new Vector((e.AttrDouble("x") ?? 100000) / 100000, (e.AttrDouble("y") ?? 100000) / 100000);

    /// <summary>
    /// Backgrounds and paragraph ranges become their own target kinds, and a txEl without pRg falls
    /// back to the whole shape. A pRg without end covers only paragraph st.
    /// </summary>
    private static AnimTarget? Target(XElement? tgtEl)
    {
        var sp = tgtEl?.Child("spTgt");
        if (sp?.AttrLong("spid") is not { } s) return null;
        uint spid = (uint)s;
        if (sp.Child("bg") is not null) return new AnimTarget(spid, TargetKind.Background, 0, 0);
        if (sp.Child("txEl") is { } tx)
        {
            if (tx.Child("pRg") is { } pr)
                return new AnimTarget(spid, TargetKind.Text, (int)(pr.AttrInt("st") ?? 0), (int)(pr.AttrInt("end") ?? pr.AttrInt("st") ?? 0));
            return new AnimTarget(spid, TargetKind.Shape, 0, 0);
        }
        return new AnimTarget(spid, TargetKind.Shape, 0, 0);
    }
}
