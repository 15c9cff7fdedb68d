using System.Globalization;
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// A slide transition, kept with the namespace it was authored in.
/// <para/>
/// <b>Writing.</b> A transition with an effect is always wrapped in a
/// <see cref="Ooxml.Mc"/> AlternateContent: the Choice holds the effect with
/// its <c>p14:dur</c>, the Fallback holds a <c>p:</c> transition with the same
/// effect when it is a <c>p:</c> one, else <c>fade</c>. A transition without
/// an effect is written bare, carrying only its advance settings.
/// </summary>
public sealed record SlideTransition(
    /// <summary>Effect name without any namespace: <c>fade</c>, <c>vortex</c>…</summary>
    string Kind,
    /// <summary><c>p</c>, <c>p14</c>, <c>p15</c> or <c>p159</c>.</summary>
    string Namespace,
    /// <summary>Direction/effect attributes, e.g. <c>dir="l"</c>, <c>orient="vert"</c>.</summary>
    IReadOnlyDictionary<string, string> Options,
    double Duration,
    bool OnClick = true,
    double? After = null)
{
    /// <summary>The <c>p15</c> and <c>p159</c> namespaces.</summary>
    public static readonly XNamespace P15 = XNamespace.Get("http://schemas.microsoft.com/office/powerpoint/2012/main");
    public static readonly XNamespace P159 = XNamespace.Get("http://schemas.microsoft.com/office/powerpoint/2015/09/main");

    /// <summary>No transition effect.</summary>
    public static SlideTransition None { get; } =
        new("none", "p", new Dictionary<string, string>(), 0);

    public string? Option(string name) => Options.TryGetValue(name, out var v) ? v : null;

    public bool IsNone => Kind == "none";

    /// <summary>
    /// The slide's transition, either the bare element or the one resolved
    /// from an AlternateContent.
    /// </summary>
    public static SlideTransition Read(XElement slideRoot)
    {
        // A bare p:transition wins over any wrapped one.
        var element = slideRoot.Element(Ooxml.P + "transition");
        if (element is null)
            foreach (var ac in slideRoot.Elements(Ooxml.Mc + "AlternateContent"))
                if (Ooxml.Resolve(ac)?.Element(Ooxml.P + "transition") is { } inChoice)
                { element = inChoice; break; }
        // A slide with no transition at all reads as None with its zero duration.
        if (element is null) return None;

        // Sound and extension children are skipped, so the first remaining child is the effect.
        var effect = element.Elements().FirstOrDefault(e => e.Name.LocalName is not ("sndAc" or "extLst"));

        // p14:dur holds the duration in milliseconds; the p:spd bucket is
        // only the fallback when it is missing.
        var dur = element.Attribute(Ooxml.P14 + "dur");
        // Example: p14:dur="1200" gives 1200; absent with spd="slow" gives 1000; absent with no
        // spd gives 750.
        var duration = dur is not null && double.TryParse(dur.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : Ooxml.Attr(element, "spd") switch { "fast" => 500, "slow" => 1000, _ => 750 };

        var advanceMs = Ooxml.AttrDouble(element, "advTm");
        // Only an explicit false turns click-advance off; a missing attribute keeps it on.
        var onClick = Ooxml.AttrBool(element, "advClick") != false;
        // Advance settings survive even without an effect, so Write can still emit them.
        if (effect is null) return None with { Duration = duration, OnClick = onClick, After = advanceMs };

        // Any namespace other than the three known ones is recorded as p.
        var ns = effect.Name.Namespace == Ooxml.P14 ? "p14"
               : effect.Name.Namespace == P15 ? "p15"
               : effect.Name.Namespace == P159 ? "p159"
               : "p";
        var options = effect.Attributes()
            .Where(a => !a.IsNamespaceDeclaration)
            .ToDictionary(a => a.Name.LocalName, a => a.Value);
        // Options are keyed by local name only; any prefix on an attribute is dropped.
        return new SlideTransition(effect.Name.LocalName, ns, options,
            // A plain cut without thruBlk plays instantly.
            effect.Name.LocalName == "cut" && !options.ContainsKey("thruBlk") ? 0 : duration,
            onClick, advanceMs);
    }

    public static void Write(XElement slideRoot, SlideTransition t)
    {
        // PowerPoint writes the element immediately before p:timing / p:extLst.
        slideRoot.Element(Ooxml.P + "transition")?.Remove();

        // Any AlternateContent that holds a transition.
        foreach (var ac in slideRoot.Elements(Ooxml.Mc + "AlternateContent")
                     .Where(a => a.Descendants(Ooxml.P + "transition").Any())
                     .ToList())
            ac.Remove();

        // Both transition forms were removed above, so a default None leaves the slide with no
        // transition element.
        if (t.IsNone && t.OnClick && t.After is null) return;

        // <p:transition>'s own spd attribute: Fast up to 500 ms, Medium up to
        // 750 ms, else Slow.
        var spd = t.Duration <= 500 ? "fast" : t.Duration <= 750 ? "med" : "slow";

        // Attributes equal to their defaults are omitted; advTm is truncated, e.g. 2500.9 becomes
        // 2500.
        XAttribute[] Advance() =>
            [
                .. t.OnClick ? [] : new[] { new XAttribute("advClick", "0") },
                .. t.After is { } after ? new[] { new XAttribute("advTm", ((long)after).ToString(CultureInfo.InvariantCulture)) } : [],
            ];

        // A fresh Advance() array is built per call, so the Choice and Fallback each get their own
        // attribute objects.
        XElement Build()
        {
            if (t.IsNone)
                return new XElement(Ooxml.P + "transition", Advance());

            // The effect element itself.
            XElement Effect(XNamespace ns, string kind, IEnumerable<KeyValuePair<string, string>> options) =>
                new(ns + kind, options.Select(o => new XAttribute(o.Key, o.Value)));

            var effectNs = t.Namespace switch
            {
                "p14" => Ooxml.P14,
                "p15" => P15,
                "p159" => P159,
                _ => Ooxml.P,
            };

            // Plain p effects are still wrapped under a p14 Choice so that p14:dur can be written.
            var key = t.Namespace is "p15" or "p159" ? t.Namespace : "p14";
            var wrappedNs = key == "p15" ? P15 : key == "p159" ? P159 : Ooxml.P14;
            var choice = new XElement(Ooxml.Mc + "Choice",
                new XAttribute(XNamespace.Xmlns + key, wrappedNs.NamespaceName),
                new XAttribute("Requires", key),
                new XElement(Ooxml.P + "transition",
                    new XAttribute("spd", spd),
                    new XAttribute(XNamespace.Xmlns + "p14", Ooxml.P14.NamespaceName),
                    new XAttribute(Ooxml.P14 + "dur", ((long)t.Duration).ToString(CultureInfo.InvariantCulture)),
                    Advance(),
                    Effect(effectNs, t.Kind, t.Options)));

            // Fallback = a p:-only element, else fade.
            var fallback = effectNs == Ooxml.P
                ? Effect(Ooxml.P, t.Kind, t.Options)
                : new(Ooxml.P + "fade");

            // The Fallback carries only spd, never p14:dur, so readers without p14 see a plain
            // transition.
            var ac = new XElement(Ooxml.Mc + "AlternateContent",
                new XAttribute(XNamespace.Xmlns + "mc", Ooxml.Mc.NamespaceName),
                choice,
                new XElement(Ooxml.Mc + "Fallback",
                    new XElement(Ooxml.P + "transition",
                        new XAttribute("spd", spd),
                        Advance(),
                        fallback)));
            return ac;
        }

        // Every earlier transition was removed, so exactly one is inserted here.
        var node = Build();
        // Must land before <p:timing>/<p:extLst> (CT_Slide).
        var before = slideRoot.Elements().FirstOrDefault(e => e.Name == Ooxml.P + "timing" || e.Name == Ooxml.P + "extLst");
        if (before is not null) before.AddBeforeSelf(node);
        else slideRoot.Add(node);
    }
}
