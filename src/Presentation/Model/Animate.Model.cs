/*
 * Reads, rebuilds and edits the animation timing tree of a PresentationML slide. Read flattens the
 * slide's main sequence into a list of AnimationEffect copies, each with a simple start trigger.
 * Callers edit that list with Create, Change and the delay and scaling helpers. Write then throws
 * away the slide's timing, builds it again from the list, keeps the other top-level timing
 * branches and renumbers every node id. Sanitize uses Read and Write to drop effects, branches and
 * build entries whose targets name shapes missing from the slide.
 */
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

public static partial class Animations
{
    public static List<AnimationEffect> Read(XElement slideRoot)
    {
        // Walks three levels below the main sequence: click groups, then with/after subgroups
        // inside each click group, then the effect pars themselves. A slide with no main sequence
        // gives an empty list.
        var result = new List<AnimationEffect>();
        var mainSequence = MainSequence(slideRoot);
        if (mainSequence == null)
        {
            return result;
        }

        // Ooxml.Children is given a possibly null childTnLst here; the null checks on the inner
        // levels let a malformed group add nothing instead of failing.
        foreach (var mainPar in Ooxml.Children(Ooxml.Child(mainSequence, "childTnLst"), "par"))
        {
            var mainTn = Ooxml.Child(mainPar, "cTn");
            var seqPars = (mainTn == null ? null : Ooxml.Children(Ooxml.Child(mainTn, "childTnLst"), "par")) ?? [];
            foreach (var seqPar in seqPars)
            {
                var seqTn = Ooxml.Child(seqPar, "cTn");
                var effectPars = (seqTn == null ? null : Ooxml.Child(seqTn, "childTnLst")?.Elements()) ?? [];
                foreach (var effectPar in effectPars)
                {
                    var cTn = Ooxml.Child(effectPar, "cTn");
                    // Only a par whose cTn carries presetClass counts as an effect, so other nodes
                    // at this level are skipped.
                    if (effectPar.Name.LocalName == "par" && cTn != null && Ooxml.Attr(cTn, "presetClass") != null)
                    {
                        // Par is a deep copy, so editing the returned effect does not touch the
                        // slide until Write is called. A nodeType other than withEffect or
                        // afterEffect, or none at all, is read as a click start.
                        result.Add(new AnimationEffect
                        {
                            Par = new XElement(effectPar),
                            Start = Ooxml.Attr(cTn, "nodeType") switch
                            {
                                "withEffect" => "with",
                                "afterEffect" => "after",
                                _ => "click"
                            }
                        });
                    }
                }
            }
        }

        return result;
    }

    private static XElement? MainSequence(XElement slideRoot)
    {
        var timing = slideRoot.Element(Ooxml.P + "timing");
        if (timing == null)
        {
            return null;
        }

        // Takes the first cTn marked mainSeq anywhere under timing, in document order.
        return timing.Descendants(Ooxml.P + "cTn")
                     .FirstOrDefault(c => Ooxml.Attr(c, "nodeType") == "mainSeq");
    }

    public static void Write(XElement slideRoot, IReadOnlyList<AnimationEffect> effects)
    {
        // Every top-level branch under the tmRoot's childTnLst except the main sequence (for
        // example interactive sequences) is copied so it can be put back after the old timing is
        // removed.
        var timing = slideRoot.Element(Ooxml.P + "timing");
        var others = new List<XElement>();
        if (timing != null)
        {
            foreach (var node in timing.Element(Ooxml.P + "tnLst")?
                                      .Element(Ooxml.P + "par")?
                                      .Element(Ooxml.P + "cTn")?
                                      .Element(Ooxml.P + "childTnLst")?
                                      .Elements() ?? [])
            {
                if (node.Name != Ooxml.P + "seq"
                    || node.Element(Ooxml.P + "cTn") is not { } seqTn
                    || Ooxml.Attr(seqTn, "nodeType") != "mainSeq")
                {
                    others.Add(new XElement(node));
                }
            }

            // The old timing is always removed. Effects and preserved branches are re-added only
            // to the new element built below.
            timing.Remove();
        }

        // No effects and nothing else to preserve: no timing at all
        if (effects.Count == 0 && others.Count == 0)
        {
            return;
        }

        var mainChildren = new XElement(Ooxml.P + "childTnLst");
        // Group ids are worked out once and shared by BuildMain and BuildList, so each effect gets
        // the same grpId in both places.
        var groupIds = GroupIds(effects);
        if (effects.Count > 0)
        {
            mainChildren.Add(BuildMain(effects, groupIds));
        }

        mainChildren.Add(others); // other timing branches

        var buildList = BuildList(slideRoot, effects, groupIds);
        // All new nodes carry id 0 or an old id at this point; Renumber gives them their final
        // values.
        timing = new XElement(Ooxml.P + "timing",
            new XElement(Ooxml.P + "tnLst",
                new XElement(Ooxml.P + "par",
                    new XElement(Ooxml.P + "cTn",
                        new XAttribute("id", 1),
                        new XAttribute("dur", "indefinite"),
                        new XAttribute("restart", "never"),
                        new XAttribute("nodeType", "tmRoot"),
                        mainChildren))),
            buildList.HasElements ? buildList : null);
        Renumber(timing);

        // The timing element is placed before extLst when one exists, otherwise it is appended as
        // the last child.
        var ext = slideRoot.Element(Ooxml.P + "extLst");
        if (ext != null)
        {
            ext.AddBeforeSelf(timing);
        }
        else
        {
            slideRoot.Add(timing);
        }
    }

    /// <summary>
    /// groupId per effect: paragraph effects of a shape that repeat the
    /// preset of that shape's previous effect share its group.
    /// </summary>
    private static int[] GroupIds(IReadOnlyList<AnimationEffect> effects)
    {
        // next holds, per shape, the next unused group number. last holds the key and group of
        // that shape's previous effect. Example: three effects on shape 5, all Class "entr" and
        // PresetId 10, the first two on paragraphs 0 and 1 and the third with no paragraph, get 0,
        // 0, 1. The second matches the first's key; the third has an empty key and takes next = 1.
        var ids = new int[effects.Count];
        var next = new Dictionary<uint, int>();
        var last = new Dictionary<uint, (string Key, int Id)>();
        for (var i = 0; i < effects.Count; i++)
        {
            var e = effects[i];
            // Effects without a paragraph get an empty key, so they never share a group and always
            // take a new number.
            var key = e.Paragraph is { } ? e.Class + ":" + e.PresetId : "";
            if (key.Length > 0 && last.TryGetValue(e.ShapeId, out var prev) && prev.Key == key)
            {
                ids[i] = prev.Id;
                continue;
            }

            ids[i] = next.GetValueOrDefault(e.ShapeId);
            next[e.ShapeId] = ids[i] + 1;
            last[e.ShapeId] = (key, ids[i]);
        }

        return ids;
    }

    private static XElement BuildMain(IReadOnlyList<AnimationEffect> effects, int[] groupIds)
    {
        // Builds the sequence: one outer par per click (delay indefinite). Inside it sits one par
        // per with/after run, started at the elapsed time. Each run holds the effect pars.
        var flow = new XElement(Ooxml.P + "childTnLst");
        XElement? topTn = null;
        double elapsed = 0, overlap = 0;
        XElement? withTn = null;
        for (var i = 0; i < effects.Count; i++)
        {
            var effect = effects[i];
            var start = i == 0 && effect.Start != "click" ? effect.Start : effect.Start;
            // The first effect always opens a group, even when it is not a click start.
            if (i == 0 || start == "click")
            {
                var cond = new XElement(Ooxml.P + "stCondLst",
                    new XElement(Ooxml.P + "cond", new XAttribute("delay", "indefinite")));
                // A first effect that is not a click also gets an onBegin cond that points at tn
                // 2. After Renumber, id 2 is the mainSeq cTn, because ids are given in document
                // order after the tmRoot's 1. Renumber leaves onBegin references unchanged, so the
                // sequence starts by itself.
                if (i == 0 && start != "click")
                {
                    cond.Add(new XElement(Ooxml.P + "cond",
                        new XAttribute("evt", "onBegin"), new XAttribute("delay", "0"),
                        new XElement(Ooxml.P + "tn", new XAttribute("val", 2))));
                }

                topTn = new XElement(Ooxml.P + "childTnLst");
                flow.Add(new XElement(Ooxml.P + "par",
                    new XElement(Ooxml.P + "cTn", new XAttribute("id", 0), new XAttribute("fill", "hold"), cond, topTn)));
                elapsed = 0;
                overlap = 0;
                withTn = null;
            }

            // An after effect starts a new run when the previous run ends. Example: a click effect
            // with delay 0 and duration 500, then a with effect with delay 200 and duration 500,
            // give an overlap of 700. A following after effect therefore opens a run with delay
            // 700.
            if (withTn == null || start == "after")
            {
                if (withTn != null)
                {
                    elapsed += overlap;
                }

                overlap = 0;
                withTn = new XElement(Ooxml.P + "childTnLst");
                topTn!.Add(new XElement(Ooxml.P + "par",
                    new XElement(Ooxml.P + "cTn", new XAttribute("id", 0), new XAttribute("fill", "hold"),
                        new XElement(Ooxml.P + "stCondLst",
                            new XElement(Ooxml.P + "cond", new XAttribute("delay", Ooxml.F(elapsed)))),
                        withTn)));
            }

            // Copying effect.Par keeps the caller's list unchanged. nodeType and grpId are taken
            // from the list position, not from the values read in.
            var par = new XElement(effect.Par);
            var pcTn = par.Element(Ooxml.P + "cTn")!;
            pcTn.SetAttributeValue("nodeType", start switch
            {
                "with" => "withEffect",
                "after" => "afterEffect",
                _ => "clickEffect"
            });
            pcTn.SetAttributeValue("grpId", groupIds[i]);
            pcTn.SetAttributeValue("fill", "hold");
            withTn.Add(par);
            // Delay and Duration come from AnimationEffect. The run ends when its longest
            // delay-plus-duration ends.
            overlap = Math.Max(overlap, effect.Delay + effect.Duration);
        }

        return new XElement(Ooxml.P + "seq",
            new XAttribute("concurrent", 1),
            new XAttribute("nextAc", "seek"),
            new XElement(Ooxml.P + "cTn",
                new XAttribute("id", 0),
                new XAttribute("dur", "indefinite"),
                new XAttribute("nodeType", "mainSeq"),
                flow),
            new XElement(Ooxml.P + "prevCondLst",
                new XElement(Ooxml.P + "cond",
                    new XAttribute("evt", "onPrev"), new XAttribute("delay", 0),
                    new XElement(Ooxml.P + "tgtEl", new XElement(Ooxml.P + "sldTgt")))),
            new XElement(Ooxml.P + "nextCondLst",
                new XElement(Ooxml.P + "cond",
                    new XAttribute("evt", "onNext"), new XAttribute("delay", 0),
                    new XElement(Ooxml.P + "tgtEl", new XElement(Ooxml.P + "sldTgt")))));
    }

    /// <summary>Effect ids are unique within a slide in OOXML.</summary>
    private static void Renumber(XElement timing)
    {
        // Each cTn gets the next id in document order. map links each old non-zero id to its new
        // id, and only the first cTn with a given old id is kept. Id 0 is not mapped, because
        // freshly built nodes all share it.
        var map = new Dictionary<string, string>();
        var next = 1;
        foreach (var cTn in timing.Descendants(Ooxml.P + "cTn"))
        {
            var id = Ooxml.Attr(cTn, "id") ?? "";
            var value = (next++).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (id.Length > 0 && id != "0")
            {
                map.TryAdd(id, value);
            }

            cTn.SetAttributeValue("id", value);
        }

        foreach (var tn in timing.Descendants(Ooxml.P + "tn"))
        {
            var val = Ooxml.Attr(tn, "val");
            // tn references to old ids are redirected to the new ones. References inside onBegin
            // conds are left alone, because BuildMain writes them with their final value.
            if (val != null && map.TryGetValue(val, out var mapped)
                && (tn.Parent == null ? null : Ooxml.Attr(tn.Parent, "evt")) != "onBegin")
            {
                tn.SetAttributeValue("val", mapped);
            }
        }
    }

    public static AnimationEffect Create(AnimationPreset preset, uint shapeId, int? paragraph = null, string start = "click")
    {
        // Extra attributes from the preset are copied one by one into the new cTn. The template is
        // added as a deep copy, so the preset can be used again.
        var effect = new XElement(Ooxml.P + "cTn",
            new XAttribute("id", 0),
            new XAttribute("presetID", preset.Id),
            new XAttribute("presetClass", preset.Class),
            new XAttribute("presetSubtype", preset.Subtype),
            preset.Attributes?.Attributes().Select(a => new XAttribute(a.Name, a.Value)),
            new XAttribute("fill", "hold"),
            new XAttribute("grpId", 0),
            new XAttribute("nodeType", "clickEffect"),
            new XElement(Ooxml.P + "stCondLst",
                new XElement(Ooxml.P + "cond", new XAttribute("delay", 0))),
            new XElement(preset.Template));

        // Every spTgt in the template is pointed at shapeId. A paragraph index narrows it to a
        // single-paragraph range, for example st=2 end=2.
        foreach (var tgt in effect.Descendants().Where(e => e.Name.LocalName == "spTgt"))
        {
            tgt.SetAttributeValue("spid", shapeId);
            tgt.RemoveNodes(); // drop the existing target
            if (paragraph is { } para)
            {
                tgt.Add(new XElement(Ooxml.P + "txEl",
                    new XElement(Ooxml.P + "pRg",
                        new XAttribute("st", para), new XAttribute("end", para))));
            }
        }

        foreach (var cTn in effect.Descendants(Ooxml.P + "cTn"))
        {
            // Sets the root cTn and all nested cTn ids to 0.
            cTn.SetAttributeValue("id", 0); // Write renumbers all nodes
        }

        return new AnimationEffect { Par = new XElement(Ooxml.P + "par", effect), Start = start };
    }

    /// <summary>
    /// Changes effect's preset while preserving its target shape, paragraph,
    /// start trigger, delay and repeat settings.
    /// </summary>
    public static AnimationEffect Change(AnimationEffect effect, AnimationPreset preset)
    {
        var replacement = Create(preset, effect.ShapeId, effect.Paragraph, effect.Start);
        replacement.Delay = effect.Delay;
        replacement.Repeat = effect.Repeat;
        return replacement;
    }

    /// <summary>
    /// Returns the first cond delay that Ooxml.AttrDouble can read. It returns 0 when there is no
    /// stCondLst or no such cond.
    /// </summary>
    internal static double DelayOf(XElement cTn) =>
        cTn.Element(Ooxml.P + "stCondLst")?.Elements(Ooxml.P + "cond")
            .Select(c => Ooxml.AttrDouble(c, "delay"))
            .FirstOrDefault(d => d != null) ?? 0;

    /// <summary>
    /// Replaces every existing cond, including any event trigger, with a single delay. The delay is
    /// rounded to whole milliseconds and set to 0 if negative. When stCondLst is missing, it is
    /// created as the first child of cTn.
    /// </summary>
    internal static void SetDelay(XElement cTn, double value)
    {
        var cond = cTn.Element(Ooxml.P + "stCondLst");
        if (cond == null)
        {
            cond = new XElement(Ooxml.P + "stCondLst");
            cTn.AddFirst(cond);
        }

        cond.RemoveNodes();
        cond.Add(new XElement(Ooxml.P + "cond",
            new XAttribute("delay", Ooxml.F(Math.Max(0, Math.Round(value))))));
    }

    /// <summary>
    /// Full effect length in milliseconds (nested delays + durations including
    /// autoReverse duplicates and iteration repeats).
    /// </summary>
    internal static double Length(XElement effectTn)
    {
        // For each nested cTn with a numeric dur, the start is the sum of the delays on it and on
        // its cTn ancestors, up to but not including effectTn. A dur that does not parse is
        // skipped. repeatCount is read in thousandths. Example: delay 250, dur 500, repeatCount
        // 2000, autoRev true give 250 + 500·2·2 = 2250.
        var length = 0.0;
        foreach (var tn in effectTn.Descendants(Ooxml.P + "cTn"))
        {
            var dur = Ooxml.Attr(tn, "dur");
            if (dur == null || !double.TryParse(dur, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var duration))
            {
                continue;
            }

            var start = 0.0;
            for (var node = tn; node != null && !ReferenceEquals(node, effectTn); node = node.Parent)
            {
                if (node.Name == Ooxml.P + "cTn")
                {
                    start += DelayOf(node);
                }
            }

            var repeat = Ooxml.AttrDouble(tn, "repeatCount") is { } rc ? rc / 1000 : 1.0;
            length = Math.Max(length, start + duration * repeat * (Ooxml.AttrBool(tn, "autoRev") == true ? 2 : 1));
        }

        return length;
    }

    /// <summary>Scales delays and durations of an effect to the new length.</summary>
    internal static void Scale(XElement effectTn, double newLength)
    {
        var length = Length(effectTn);
        // Lengths of 1 ms or less, and new lengths of 0 or less, leave the effect unchanged.
        if (length <= 1 || newLength <= 0)
        {
            return;
        }

        // Example: length 1000 and newLength 500 give ratio 0.5, so dur 500 becomes 250 and delay
        // 200 becomes 100. Durations are kept at 1 ms or more. Zero delays and repeat or autoRev
        // settings are not changed, so the whole effect still scales in proportion.
        var ratio = newLength / length;
        foreach (var cTn in effectTn.Descendants(Ooxml.P + "cTn"))
        {
            if (Ooxml.AttrDouble(cTn, "dur") is { } dur && dur > 1)
            {
                cTn.SetAttributeValue("dur", Ooxml.F(Math.Max(1, Math.Round(dur * ratio))));
            }

            foreach (var cond in cTn.Element(Ooxml.P + "stCondLst")?.Elements(Ooxml.P + "cond") ?? [])
            {
                if (Ooxml.AttrDouble(cond, "delay") is { } delay && delay > 0)
                {
                    cond.SetAttributeValue("delay", Ooxml.F(Math.Round(delay * ratio)));
                }
            }
        }
    }

    /// <summary>
    /// Removes timing nodes that refer to non-existing shapes. Returns true if
    /// anything was changed.
    /// </summary>
    public static bool Sanitize(XElement slideRoot)
    {
        var timing = slideRoot.Element(Ooxml.P + "timing");
        if (timing == null)
        {
            return false;
        }

        // ids holds the cNvPr id of every drawable on the slide and of everything nested inside
        // it.
        var drawables = Ooxml.Drawables(ShapeOps.Tree(slideRoot));
        var ids = drawables.SelectMany(s => s.DescendantsAndSelf())
            .Where(e => e.Name.LocalName == "cNvPr")
            .Select(e => Ooxml.AttrLong(e, "id") ?? -1)
            .ToHashSet();
        var changed = false;
        var effects = Read(slideRoot);
        // An effect is kept only if its own shape exists and every spTgt in it points at an
        // existing shape.
        var kept = effects.Where(e => ids.Contains(e.ShapeId)
                                      && !e.Par.Descendants().Any(t => t.Name.LocalName == "spTgt"
                                                                       && !ids.Contains(Ooxml.AttrLong(t, "spid") ?? -1)))
            .ToList();
        if (kept.Count != effects.Count)
        {
            // When the first effect is removed, a with or after effect could become first.
            // BuildMain would then make it start on its own through onBegin, so the original click
            // start is given to it instead.
            if (kept.Count > 0 && kept[0].Start != "click" && effects[0].Start == "click")
            {
                kept[0].Start = "click"; // the first effect keeps the click trigger
            }

            Write(slideRoot, kept);
            changed = true;
            // Write replaced the timing element, so it is looked up again. It may now be gone.
            timing = slideRoot.Element(Ooxml.P + "timing");
        }

        if (timing == null)
        {
            return changed;
        }

        // other timing branches with targets on non-existing shapes
        var branch = timing.Element(Ooxml.P + "tnLst")?
            .Element(Ooxml.P + "par")?.Element(Ooxml.P + "cTn")?.Element(Ooxml.P + "childTnLst");
        // ToList lets nodes be removed while the loop runs.
        foreach (var node in branch?.Elements().ToList() ?? [])
        {
            if (node.Name == Ooxml.P + "seq"
                && node.Element(Ooxml.P + "cTn") is { } seqTn
                && Ooxml.Attr(seqTn, "nodeType") == "mainSeq")
            {
                continue;
            }

            if (node.Descendants().Any(t => t.Name.LocalName == "spTgt"
                                            && !ids.Contains(Ooxml.AttrLong(t, "spid") ?? -1)))
            {
                node.Remove();
                changed = true;
            }
        }

        if (timing.Element(Ooxml.P + "bldLst") is { } buildList)
        {
            foreach (var bld in buildList.Elements().ToList())
            {
                if (Ooxml.AttrLong(bld, "spid") is { } id && !ids.Contains(id))
                {
                    bld.Remove();
                    changed = true;
                }
            }
        }

        // Once no branches are left under the tmRoot, the whole timing element is removed.
        if (branch != null && !branch.HasElements)
        {
            timing.Remove();
            changed = true;
        }

        return changed;
    }
}
