/*
 * Exercises the presentation module through its public entry points without running the app. It
 * covers the animation formula evaluator, theme colour and font resolution, XML-level shape,
 * animation, transition and chart helpers, the per-user stores, and whole .pptx packages built in
 * memory and saved to temp files. Pure tests build their input XML inline. Store and document
 * tests create and delete their own temp folders, and the store tests point an environment
 * variable at theirs for each test.
 */
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Editor;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using Zenmetix.App.Modules.Presentation.Render.Animation;

namespace Zenmetix.Tests;

public class PresentationFormulaTests
{
    /// <summary>
    /// The expected results below pin the arguments: #ppt_x is 0.2, #ppt_y 0.4, #ppt_w 0.3, #ppt_h
    /// 0.1 and $ 0.5. For example, "0-#ppt_w/2" is 0 - 0.3/2 = -0.15. The fifth value is not read
    /// by any case here.
    /// </summary>
    private static readonly Formula.Variables V = new(0.2, 0.4, 0.3, 0.1, 45, 0.5);

    [Theory]
    [InlineData("#ppt_x+0.1", 0.3)]
    [InlineData("1+#ppt_h/2", 1.05)]
    [InlineData("0-#ppt_w/2", -0.15)]
    [InlineData("-ppt_y*2", -0.8)]
    [InlineData("2^3*2", 16)]
    [InlineData("2^-1", 0.5)]
    [InlineData("7%4", 3)]
    [InlineData("(1+2)*$", 1.5)]
    [InlineData("sin(pi/2)+max(1, 3)+abs(-2)", 6)]
    [InlineData("cos(rad(180))", -1)]
    [InlineData("1e-1+.5", 0.6)]
    [InlineData("2*e", 2 * Math.E)]
    public void EvaluatesTheAnimationFormulaLanguage(string text, double expected) =>
        Assert.Equal(expected, Formula.Evaluate(text, V)!.Value, 9);

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("visible")]
    [InlineData("1+")]
    [InlineData("(1")]
    [InlineData("max()")]
    [InlineData("1/0")]
    public void NonNumericOrMalformedTextGivesNull(string? text) => Assert.Null(Formula.Evaluate(text, V));

    [Fact]
    public void DollarComesFromTheVariablesCopy() =>
        Assert.Equal(0.9, Formula.Evaluate("$+#ppt_x", V with { Dollar = 0.7 })!.Value, 9);
}

public class PresentationColorTests
{
    private static readonly XNamespace A = Ooxml.A;

    /// <summary>
    /// Builds a resolver over a small theme. dk1 is a system colour that carries a lastClr, and
    /// only accent1 of the accents is defined. Unless the caller passes a map, the colour map sends
    /// tx1 to dk1 and bg1 to lt1.
    /// </summary>
    private static ColorResolver Resolver(Dictionary<string, string>? map = null)
    {
        var theme = XElement.Parse($"""
            <a:theme xmlns:a="{A}"><a:themeElements>
              <a:clrScheme name="t">
                <a:dk1><a:sysClr val="windowText" lastClr="111111"/></a:dk1><a:lt1><a:srgbClr val="FAFAFA"/></a:lt1>
                <a:dk2><a:srgbClr val="222222"/></a:dk2><a:lt2><a:srgbClr val="EEEEEE"/></a:lt2>
                <a:accent1><a:srgbClr val="4472C4"/></a:accent1>
              </a:clrScheme>
              <a:fontScheme name="f"><a:majorFont><a:latin typeface="Georgia"/><a:ea typeface=""/></a:majorFont>
                <a:minorFont><a:latin typeface="Verdana"/></a:minorFont></a:fontScheme>
              <a:fmtScheme name="m"><a:fillStyleLst><a:solidFill/><a:gradFill/></a:fillStyleLst><a:bgFillStyleLst><a:solidFill/></a:bgFillStyleLst></a:fmtScheme>
            </a:themeElements></a:theme>
            """);
        return new ColorResolver(ThemeInfo.From(theme), map ?? new() { ["tx1"] = "dk1", ["bg1"] = "lt1" });
    }

    /// <summary>
    /// Wraps a colour element in a:solidFill, which is the shape ArgbOf is given here.
    /// </summary>
    private static XElement Color(string inner) => XElement.Parse($"<a:solidFill xmlns:a=\"{A}\">{inner}</a:solidFill>");

    /// <summary>
    /// The placeholder argument is the colour that phClr stands for, and the map argument replaces
    /// the default tx1/bg1 colour map.
    /// </summary>
    private static uint? Of(string inner, uint? placeholder = null, Dictionary<string, string>? map = null) =>
        Resolver(map).ArgbOf(Color(inner), placeholder);

    [Fact]
    public void ColourKindsResolve()
    {
        // The results are packed as 0xAARRGGBB with alpha FF when no transform changes it.
        Assert.Equal(0xFF123456u, Of("<a:srgbClr val=\"123456\"/>"));
        // tx1 goes through the colour map to dk1, whose system colour keeps its last value.
        Assert.Equal(0xFF111111u, Of("<a:schemeClr val=\"tx1\"/>"));
        // Even with an empty colour map, bg1 still resolves to lt1's FAFAFA, so the resolver has
        // its own fallback for that name.
        Assert.Equal(0xFFFAFAFAu, Of("<a:schemeClr val=\"bg1\"/>", map: new()));
        Assert.Equal(0xFF4472C4u, Of("<a:schemeClr val=\"accent1\"/>"));
        // phClr takes the placeholder colour passed in by the caller.
        Assert.Equal(0xFFABCDEFu, Of("<a:schemeClr val=\"phClr\"/>", 0xFFABCDEF));
        Assert.Equal(0xFF00008Bu, Of("<a:prstClr val=\"dkBlue\"/>"));
        Assert.Equal(0xFFFF0000u, Of("<a:prstClr val=\"red\"/>"));
        // scrgbClr channels are in thousandths of a percent, so 100000 on each channel means full
        // intensity, which is white.
        Assert.Equal(0xFFFFFFFFu, Of("<a:scrgbClr r=\"100000\" g=\"100000\" b=\"100000\"/>"));
        // Hue 0, saturation 100% and luminance 50% in HSL is pure red.
        Assert.Equal(0xFFFF0000u, Of("<a:hslClr hue=\"0\" sat=\"100000\" lum=\"50000\"/>"));
        // A system colour without lastClr still resolves by its name, here to white.
        Assert.Equal(0xFFFFFFFFu, Of("<a:sysClr val=\"window\"/>"));
        // A scheme name the theme does not define, and noFill, both give null instead of a default
        // colour.
        Assert.Null(Of("<a:schemeClr val=\"accent6x\"/>"));
        Assert.Null(Of("<a:noFill/>"));
    }

    [Fact]
    public void TransformsApplyInDocumentOrder()
    {
        // lumMod 50% of pure red (L = 0.5) gives L = 0.25: 0x800000.
        Assert.Equal(0xFF800000u, Of("<a:srgbClr val=\"FF0000\"><a:lumMod val=\"50000\"/></a:srgbClr>"));
        // lumMod then lumOff: black's L = 0 becomes 0.25, a dark grey.
        Assert.Equal(0xFF404040u, Of("<a:srgbClr val=\"000000\"><a:lumMod val=\"75000\"/><a:lumOff val=\"25000\"/></a:srgbClr>"));
        // An alpha of 50000 (50%) becomes 0x80 in the top byte, and the RGB part is left alone.
        Assert.Equal(0x80FF0000u, Of("<a:srgbClr val=\"FF0000\"><a:alpha val=\"50000\"/></a:srgbClr>"));
        // shade 0 darkens any colour fully to black, and tint 0 lightens any colour fully to
        // white.
        Assert.Equal(0xFF000000u, Of("<a:srgbClr val=\"FFFFFF\"><a:shade val=\"0\"/></a:srgbClr>"));
        Assert.Equal(0xFFFFFFFFu, Of("<a:srgbClr val=\"000000\"><a:tint val=\"0\"/></a:srgbClr>"));
        // Both the complement and the inverse of pure red come out as cyan.
        Assert.Equal(0xFF00FFFFu, Of("<a:srgbClr val=\"FF0000\"><a:comp/></a:srgbClr>"));
        Assert.Equal(0xFF00FFFFu, Of("<a:srgbClr val=\"FF0000\"><a:inv/></a:srgbClr>"));
        // Order matters: inverting after a lumMod differs from a lumMod after inverting.
        Assert.NotEqual(Of("<a:srgbClr val=\"FF0000\"><a:inv/><a:lumMod val=\"50000\"/></a:srgbClr>"),
                        Of("<a:srgbClr val=\"FF0000\"><a:lumMod val=\"50000\"/><a:inv/></a:srgbClr>"));
    }

    [Fact]
    public void ThemeFontsAndStyles()
    {
        // The theme has no colour scheme, which shows that fonts and fill styles are read on their
        // own.
        var theme = ThemeInfo.From(XElement.Parse($"""
            <a:theme xmlns:a="{A}"><a:themeElements><a:fontScheme name="f">
            <a:majorFont><a:latin typeface="Georgia"/><a:ea typeface=""/></a:majorFont><a:minorFont><a:latin typeface="Verdana"/></a:minorFont>
            </a:fontScheme><a:fmtScheme name="m"><a:fillStyleLst><a:solidFill/><a:gradFill/></a:fillStyleLst></a:fmtScheme></a:themeElements></a:theme>
            """));
        // "+mj-…" picks the major font. The empty ea typeface falls back to the major Latin font,
        // and a null request gives the minor Latin font.
        Assert.Equal("Georgia", theme.Font("+mj-lt"));
        Assert.Equal("Georgia", theme.Font("+mj-ea"));
        Assert.Equal("Verdana", theme.Font(null));
        // A concrete typeface name is passed through unchanged.
        Assert.Equal("Arial", theme.Font("Arial"));
        // Fill styles keep their document order.
        Assert.Equal(["solidFill", "gradFill"], theme.FillStyles.Select(f => f.Name.LocalName));
        // With no theme at all, the minor Latin font defaults to Calibri.
        Assert.Equal("Calibri", ThemeInfo.From(null).MinorLatin);
    }
}

public class PresentationModelTests
{
    private static readonly XNamespace P = Ooxml.P, A = Ooxml.A;

    /// <summary>
    /// Builds a p:sld whose spTree holds the required group header, then one text shape per id, in
    /// the order given.
    /// </summary>
    private static XElement Slide(params int[] ids) => new(P + "sld",
        new XAttribute(XNamespace.Xmlns + "p", P.NamespaceName), new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName),
        new XElement(P + "cSld", new XElement(P + "spTree",
            new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
                new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
            new XElement(P + "grpSpPr"),
            ids.Select(id => new XElement(P + "sp",
                new XElement(P + "nvSpPr", new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", "Şekil " + id)),
                    new XElement(P + "cNvSpPr"), new XElement(P + "nvPr")),
                new XElement(P + "spPr"),
                new XElement(P + "txBody", new XElement(A + "bodyPr"), new XElement(A + "p", new XElement(A + "r", new XElement(A + "t", "a")))))))));

    [Fact]
    public void ZOrderMovesWithinTheTreeKeepingTheSelectionsOrder()
    {
        var tree = Slide(2, 3, 4, 5).Descendants(P + "spTree").Single();
        // Reads the current stacking order as shape ids, so every assertion sees the tree as it is
        // after the last Reorder.
        int[] Order() => [.. Ooxml.Drawables(tree).Select(s => s.Id())];
        XElement S(int id) => Ooxml.Drawables(tree).Single(s => s.Id() == id);
        // int.MaxValue sends the selection to the front, which is the end of the tree, and
        // int.MinValue sends it to the back. In both cases the selected shapes keep their order
        // relative to each other.
        ShapeOps.Reorder([S(2), S(3)], int.MaxValue);
        Assert.Equal([4, 5, 2, 3], Order());
        ShapeOps.Reorder([S(2), S(3)], int.MinValue);
        Assert.Equal([2, 3, 4, 5], Order());
        // One step forward swaps 3 with the shape after it: [2,3,4,5] becomes [2,4,3,5].
        ShapeOps.Reorder([S(3)], +1);
        Assert.Equal([2, 4, 3, 5], Order());
        // From [2,4,3,5], shape 3 steps back past 4, giving [2,3,4,5], and shape 5 steps back past
        // 4, giving [2,3,5,4].
        ShapeOps.Reorder([S(3), S(5)], -1);
        Assert.Equal([2, 3, 5, 4], Order());
    }

    [Fact]
    public void FillOfATableFrameGoesIntoItsCells()
    {
        var frame = new XElement(P + "graphicFrame", new XElement(P + "nvGraphicFramePr"), new XElement(P + "xfrm"),
            new XElement(A + "graphic", new XElement(A + "graphicData", new XElement(A + "tbl", new XElement(A + "tr",
                new XElement(A + "tc", new XElement(A + "txBody"), new XElement(A + "tcPr", new XElement(A + "lnL"), new XElement(A + "noFill"))))))));
        // For a table frame, SetFill adds no spPr to the frame. It replaces each cell's existing
        // fill in tcPr, noFill here, and leaves lnL where it was.
        ShapeOps.SetFill(frame, new XElement(A + "srgbClr", new XAttribute("val", "FF0000")));
        Assert.Equal(["nvGraphicFramePr", "xfrm", "graphic"], frame.Elements().Select(e => e.Name.LocalName));
        Assert.Equal(["lnL", "solidFill"], frame.Descendants(A + "tcPr").Single().Elements().Select(e => e.Name.LocalName));
    }

    [Fact]
    public void AnimationsRoundTripWithBuildList()
    {
        var slide = Slide(2, 3);
        // Preset ids are looked up by class and number; the third argument picks a subtype (8
        // here).
        var fade = AnimationPresets.Find("entr", 10)!;
        var fly = AnimationPresets.Find("entr", 2, 8)!;
        // Effects created without a start default to "click". paragraph: 0 targets the first
        // paragraph instead of the whole shape.
        Animations.Write(slide, [Animations.Create(fade, 2), Animations.Create(fly, 3, paragraph: 0, start: "after")]);

        var read = Animations.Read(slide);
        Assert.Equal([(2u, "entr", 10, "click"), (3u, "entr", 2, "after")], read.Select(e => (e.ShapeId, e.Class, e.PresetId, e.Start)));
        Assert.Equal(8, read[1].Subtype);
        Assert.Equal(0, read[1].Paragraph);
        var bld = slide.Element(P + "timing")!.Element(P + "bldLst")!.Elements().ToList();
        // The build list has one entry per shape. A paragraph-targeted effect is marked build="p",
        // and a whole-shape effect carries no build attribute.
        Assert.Equal(["2:", "3:p"], bld.Select(b => b.Attr("spid") + ":" + b.Attr("build")));
        // Every cTn id is unique after renumbering.
        var ids = slide.Descendants(P + "cTn").Select(c => c.Attr("id")).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());

        // Writing an empty effect list removes the whole p:timing element rather than leaving it
        // empty.
        Animations.Write(slide, []);
        Assert.Null(slide.Element(P + "timing"));
    }

    [Fact]
    public void ParagraphFanSharesOneGroupAndTimingScales()
    {
        var slide = Slide(2);
        var wipe = AnimationPresets.Find("entr", 22)!;
        var first = Animations.Create(wipe, 2, paragraph: 0);
        // The wipe preset's default duration is 500 ms. Duration and Delay are settable and must
        // survive the write and read.
        Assert.Equal(500, first.Duration);
        first.Duration = 1500;
        first.Delay = 250;
        // Two wipes on paragraphs 0 and 1 of the same shape, then an emphasis effect on that
        // shape.
        Animations.Write(slide, [first, Animations.Create(wipe, 2, paragraph: 1, start: "after"), Animations.Create(AnimationPresets.Find("emph", 8)!, 2)]);

        var read = Animations.Read(slide);
        Assert.Equal((1500d, 250d), (read[0].Duration, read[0].Delay));
        var groups = read.Select(e => e.Par.Descendants(P + "cTn").First().Attr("grpId")).ToList();
        // Both paragraph wipes share group 0, and the emphasis effect gets group 1. That gives two
        // bldP entries instead of three: one paragraph build and one plain.
        Assert.Equal(["0", "0", "1"], groups);
        Assert.Equal(["0:p", "1:"], slide.Descendants(P + "bldP").Select(b => b.Attr("grpId") + ":" + b.Attr("build")));
    }

    [Fact]
    public void SanitizeDropsEffectsOfDeletedShapes()
    {
        var slide = Slide(2, 3);
        var fade = AnimationPresets.Find("entr", 10)!;
        Animations.Write(slide, [Animations.Create(fade, 2), Animations.Create(fade, 3, start: "with")]);
        // Removing the first p:sp deletes shape 2 while its effect still refers to it.
        slide.Descendants(P + "sp").First().Remove(); // shape 2

        // Sanitize returns true when it changed something. The effect on shape 3 started "with"
        // the removed one, and is expected to come back as "click" now that it is first. A second
        // pass finds nothing to change and returns false.
        Assert.True(Animations.Sanitize(slide));
        var left = Animations.Read(slide);
        Assert.Single(left);
        Assert.Equal((3u, "click"), (left[0].ShapeId, left[0].Start));
        Assert.DoesNotContain(slide.Descendants(P + "bldP"), b => b.Attr("spid") == "2");
        Assert.False(Animations.Sanitize(slide));
    }

    [Fact]
    public void ShippedAnimationPresetsFillTheGalleries()
    {
        // Every gallery entry must resolve to a shipped preset whose template targets a shape (an
        // spTgt element).
        foreach (var (cls, id) in AnimationPresets.Gallery)
        {
            var preset = AnimationPresets.Find(cls, id);
            Assert.True(preset is not null, $"{cls} {id}");
            Assert.Contains(preset!.Template!.Descendants(), e => e.Name.LocalName == "spTgt");
        }
        Assert.Equal("Soldurma", AnimationPresets.Name("entr", 10));
        Assert.Equal("Uçarak Gitme", AnimationPresets.Name("exit", 2));
        Assert.Equal("Daire", AnimationPresets.Name("path", 1));
        // An unknown preset id gets a generic display name instead of null.
        Assert.Equal("Özel efekt", AnimationPresets.Name("entr", 999));
        // Options lists a preset's subtypes in a fixed order, and the chosen subtype's display
        // text is exposed as Option.
        Assert.Equal(["Üstten", "Sağdan", "Sağ üstten", "Alttan"], AnimationPresets.Options("entr", 2).Take(4).Select(o => o.Option));
        Assert.Equal("Sola", AnimationPresets.Find("exit", 2, 8)!.Option);
    }

    [Fact]
    public void TransitionsRoundTripThroughAlternateContent()
    {
        var slide = Slide(2);
        // Takes the first catalog entry from the p14 namespace, so the transition has to be stored
        // inside mc:AlternateContent.
        var vortex = TransitionCatalog.All.First(e => e.Namespace == "p14");
        // After is given as 2500.9 ms and is expected back as 2500, so the fractional part is
        // dropped rather than rounded up.
        var written = vortex.Create(duration: 1200) with { OnClick = false, After = 2500.9 };
        SlideTransition.Write(slide, written);

        Assert.NotNull(slide.Element(Ooxml.Mc + "AlternateContent"));
        var read = SlideTransition.Read(slide);
        Assert.Equal((vortex.Kind, "p14", 1200d, false, 2500d), (read.Kind, read.Namespace, read.Duration, read.OnClick, read.After));
        // Find returns the same catalog instance for a transition it has read back, and FindChoice
        // locates the matching choice.
        Assert.Same(vortex, TransitionCatalog.Find(read));
        Assert.NotNull(TransitionCatalog.FindChoice(vortex, read));

        // Writing None removes the AlternateContent wrapper, and reading gives IsNone.
        SlideTransition.Write(slide, SlideTransition.None);
        Assert.Empty(slide.Elements(Ooxml.Mc + "AlternateContent"));
        Assert.True(SlideTransition.Read(slide).IsNone);
    }

    [Fact]
    public void TransitionSpeedBucketsAndCut()
    {
        var slide = Slide(2);
        // A plain p:transition with spd="slow" reads as 1000 ms. advClick="0" turns
        // advance-on-click off.
        slide.Add(new XElement(P + "transition", new XAttribute("spd", "slow"), new XAttribute("advClick", "0"), new XElement(P + "fade")));
        var t = SlideTransition.Read(slide);
        Assert.Equal(("fade", 1000d, false), (t.Kind, t.Duration, t.OnClick));
        slide.Element(P + "transition")!.ReplaceNodes(new XElement(P + "cut"));
        // A cut has no duration, so it reads as 0.
        Assert.Equal(0d, SlideTransition.Read(slide).Duration);
        // A transition created from the catalog with no arguments advances on click by default.
        Assert.True(TransitionCatalog.All.First(e => e.Kind == "fade").Create().OnClick);
    }

    [Fact]
    public void ChartKindFromTheTypeElement()
    {
        XNamespace c = Ooxml.C;
        // Builds a chartSpace whose plotArea holds the given chart-type element after a layout
        // element.
        XElement Chart(params object[] body) => new(c + "chartSpace", new XElement(c + "chart", new XElement(c + "plotArea", new XElement(c + "layout"), body)));
        // The name comes from the type element together with its barDir and grouping, so a stacked
        // horizontal bar gets a name of its own.
        Assert.Equal("Yığılmış Çubuk", ChartKind.Of(Chart(new XElement(c + "bar3DChart",
            new XElement(c + "barDir", new XAttribute("val", "bar")), new XElement(c + "grouping", new XAttribute("val", "stacked"))))).Name);
        // A series whose marker symbol is "none" is named as a plain line. A series with no marker
        // element is named as a line with markers, so markers are assumed when nothing is stated.
        Assert.Equal("Çizgi", ChartKind.Of(Chart(new XElement(c + "lineChart", new XElement(c + "grouping", new XAttribute("val", "standard")),
            new XElement(c + "ser", new XElement(c + "marker", new XElement(c + "symbol", new XAttribute("val", "none"))))))).Name);
        Assert.Equal("İşaretçili Çizgi", ChartKind.Of(Chart(new XElement(c + "lineChart", new XElement(c + "grouping", new XAttribute("val", "standard")),
            new XElement(c + "ser")))).Name);
        // A chartSpace with no chart gives null.
        Assert.Null(ChartKind.Of(new XElement(c + "chartSpace")));
    }

    [Fact]
    public void OoxmlHelpers()
    {
        // 914400 EMU is one inch, which is 96 px, and converting back to EMU gives the same whole
        // number.
        Assert.Equal(914400, Ooxml.Emu(Ooxml.Px(914400)));
        Assert.Equal(96, Ooxml.Px(914400), 9);
        var e = new XElement("x", new XAttribute("a", "on"), new XAttribute("b", "True"), new XAttribute("c", "12.5"));
        // AttrBool accepts "on" but gives null for "True", so matching is case-sensitive. AttrLong
        // refuses "12.5", while AttrDouble reads it.
        Assert.Equal((true, (bool?)null, (long?)null, 12.5), (e.AttrBool("a")!.Value, e.AttrBool("b"), e.AttrLong("c"), e.AttrDouble("c")!.Value));

        XNamespace mc = Ooxml.Mc;
        var ac = new XElement(mc + "AlternateContent",
            new XElement(mc + "Choice", new XAttribute("Requires", "p999"), new XElement("unknown")),
            new XElement(mc + "Choice", new XAttribute("Requires", "p14"), new XElement("known")),
            new XElement(mc + "Fallback", new XElement("fallback")));
        // Resolve skips a Choice whose Requires namespace it does not know (p999) and takes the
        // first one it knows (p14). With no known Choice left, it falls back to the Fallback
        // branch.
        Assert.Equal("known", Ooxml.Resolve(ac)!.Elements().Single().Name.LocalName);
        ac.Elements(mc + "Choice").Last().Remove();
        Assert.Equal("fallback", Ooxml.Resolve(ac)!.Elements().Single().Name.LocalName);

        var tree = Slide(2, 3).Descendants(P + "spTree").Single();
        tree.Add(new XElement(mc + "AlternateContent", new XElement(mc + "Choice", new XAttribute("Requires", "p14"),
            new XElement(P + "pic", new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", 4)))))));
        // Drawables walks the tree in order, skips the group header, and also returns a pic found
        // inside an AlternateContent Choice.
        Assert.Equal(["sp", "sp", "pic"], Ooxml.Drawables(tree).Select(d => d.Name.LocalName));
    }

    [Fact]
    public void BodyPropsAndPlaceholderRules()
    {
        var inner = new XElement(A + "bodyPr", new XAttribute("wrap", "none"), new XAttribute("lIns", "0"));
        var outer = new XElement(A + "bodyPr", new XAttribute("lIns", "182880"), new XAttribute("anchor", "ctr"),
            new XElement(A + "normAutofit", new XAttribute("fontScale", "62500"), new XAttribute("lnSpcReduction", "10000")));
        // The bodyPr list runs from most specific to least. Left inset 0 comes from the inner
        // element and overrides 182880, and the anchor is inherited from the outer one.
        // wrap="none" gives Wrap false. fontScale 62500 becomes 0.625 and lnSpcReduction 10000
        // becomes 0.1.
        var b = BodyProps.From([inner, outer]);
        Assert.Equal((0d, "ctr", false, 0.625, 0.1, true), (b.Left, b.Anchor, b.Wrap, b.FontScale, b.LineReduction, b.ShrinkOnOverflow));
        // A more specific noAutofit hides the inherited normAutofit.
        Assert.Equal(1d, BodyProps.From([new XElement(A + "bodyPr", new XElement(A + "noAutofit")), outer]).FontScale);

        // MasterType maps a slide placeholder type to the master type it inherits from, for
        // example ctrTitle to title and obj to body.
        Assert.Equal(("title", "body", "sldNum"), (Placeholders.MasterType("ctrTitle"), Placeholders.MasterType("obj"), Placeholders.MasterType("sldNum")));
        // TextStyle picks the master text style list. A subtitle uses bodyStyle, and a type such
        // as dt uses otherStyle.
        Assert.Equal(("titleStyle", "bodyStyle", "otherStyle"), (Placeholders.TextStyle("title"), Placeholders.TextStyle("subTitle"), Placeholders.TextStyle("dt")));
        // Footer placeholders have no prompt text, so Prompt returns an empty string.
        Assert.Equal(("Başlık eklemek için tıklayın", ""), (Placeholders.Prompt("title"), Placeholders.Prompt("ftr")));
    }

    [Fact]
    public void ParagraphStyleTakesTheFirstLevelThatStatesAProperty()
    {
        var own = new XElement(A + "pPr", new XElement(A + "buFontTx"));
        var list = new XElement(A + "lvl1pPr", new XAttribute("algn", "ctr"), new XElement(A + "buFont", new XAttribute("typeface", "Wingdings")),
            new XElement(A + "buChar", new XAttribute("char", "§")), new XElement(A + "defRPr", new XAttribute("sz", "2400")));
        // Levels are searched in the order given and null levels are skipped. The paragraph's own
        // pPr comes first, then the list level.
        var style = new ParagraphStyle([own, null, list]);
        // The alignment and the bullet come from the list level, because the paragraph's own pPr
        // states neither.
        Assert.Equal("ctr", style.Attr("algn"));
        Assert.Equal("buChar", style.Bullet()!.Name.LocalName);
        // The paragraph's "follow text" choice hides the list's explicit bullet font.
        Assert.Equal("buFontTx", style.BulletChild("buFont", "buFontTx")!.Name.LocalName);
        // With no alternative names, the list's buFont is found even though the paragraph has
        // buFontTx.
        Assert.Equal("buFont", style.BulletChild("buFont")!.Name.LocalName);
        // With no run properties, size falls back to the level's defRPr (2400). A run's own sz
        // (1200) wins over it.
        Assert.Equal("2400", style.RunAttr(null, "sz"));
        Assert.Equal("1200", style.RunAttr(new XElement(A + "rPr", new XAttribute("sz", "1200")), "sz"));
    }
}

/// <summary>Both stores live under ZENMETIX_PRESENTATION_ROOT, so they share one class (no parallel runs).</summary>
public class PresentationStoreTests : IDisposable
{
    /// <summary>
    /// A fresh temp root for each test instance, so runs never see each other's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zenmetix-sunum-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The variable's earlier value is kept so that Dispose can restore it, or clear it if it was
    /// unset.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("ZENMETIX_PRESENTATION_ROOT");

    public PresentationStoreTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("ZENMETIX_PRESENTATION_ROOT", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZENMETIX_PRESENTATION_ROOT", _previous);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void RecentFilesKeepTwelveNewestExistingWithoutDuplicates()
    {
        var files = Enumerable.Range(1, 14).Select(i => Path.Combine(_root, $"sunu{i}.pptx")).ToList();
        // Empty files are enough, because only the path has to exist.
        foreach (var f in files) { File.WriteAllText(f, ""); RecentFiles.Add(f); }
        var list = RecentFiles.List();
        // Fourteen additions keep only the newest twelve, newest first: files 14 down to 3.
        Assert.Equal(files.AsEnumerable().Reverse().Take(12), list);

        // Re-opening a listed file moves it to the top instead of adding it twice.
        RecentFiles.Add(files[5]);
        list = RecentFiles.List();
        Assert.Equal(12, list.Count);
        Assert.Equal(files[5], list[0]);
        Assert.Single(list, files[5]);

        // A file deleted from disk is filtered out when List runs, without being removed through
        // RecentFiles.
        File.Delete(files[13]);
        Assert.DoesNotContain(files[13], RecentFiles.List());
    }

    [Fact]
    public void ShowSettingsPersistUnderTheRoot()
    {
        // These are the defaults in an empty root: no screen chosen (-1) and presenter view on.
        Assert.Equal(-1, ShowSettings.Screen);
        Assert.True(ShowSettings.UsePresenterView);
        ShowSettings.Screen = 1;
        ShowSettings.UsePresenterView = false;
        Assert.Equal((1, false), (ShowSettings.Screen, ShowSettings.UsePresenterView));
        // Setting a value writes it to a file under the root, which is what lets it persist.
        Assert.True(File.Exists(Path.Combine(_root, "gosteri.txt")));
    }
}

public class PresentationDocumentTests : IDisposable
{
    private static readonly XNamespace P = Ooxml.P, A = Ooxml.A, R = Ooxml.R;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenmetix-pptx-test-" + Guid.NewGuid().ToString("N"));

    public PresentationDocumentTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Creates a presentation-namespace root element with the p, a and r prefixes declared, so
    /// saved parts use the usual prefixes.
    /// </summary>
    private static XElement Root(string name, params object[] content) => new(P + name,
        new XAttribute(XNamespace.Xmlns + "p", P.NamespaceName), new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName), content);

    /// <summary>
    /// The group header (id 1, nvGrpSpPr and grpSpPr) comes before any shapes, as the slide schema
    /// requires.
    /// </summary>
    private static XElement Tree(params object[] shapes) => new(P + "cSld", new XElement(P + "spTree",
        new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")), new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
        new XElement(P + "grpSpPr"), shapes));

    private static XElement Shape(int id) => new(P + "sp",
        new XElement(P + "nvSpPr", new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", "Şekil " + id)), new XElement(P + "cNvSpPr"), new XElement(P + "nvPr")),
        new XElement(P + "spPr"), new XElement(P + "txBody", new XElement(A + "bodyPr"), new XElement(A + "p", new XElement(A + "r", new XElement(A + "t", "metin")))));

    /// <summary>
    /// FileMode.Create replaces whatever the part already held with the serialized element.
    /// </summary>
    private static void Feed(DocumentFormat.OpenXml.Packaging.OpenXmlPart part, XElement root)
    {
        using var stream = part.GetStream(FileMode.Create, FileAccess.Write);
        new XDocument(root).Save(stream);
    }

    /// <summary>Two listed slides (the first animates a shape that is not there), an unlisted slide and a layout the master does not list.</summary>
    private string Deck()
    {
        var path = Path.Combine(_dir, "deste.pptx");
        using var pkg = DocumentFormat.OpenXml.Packaging.PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
        var pres = pkg.AddPresentationPart();
        // The theme is created under the master and is also related from the presentation part
        // under the same id.
        var master = pres.AddNewPart<DocumentFormat.OpenXml.Packaging.SlideMasterPart>("rIdM");
        var theme = master.AddNewPart<DocumentFormat.OpenXml.Packaging.ThemePart>("rIdT");
        pres.AddPart(theme, "rIdT");
        Feed(theme, new XElement(A + "theme", new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName), new XAttribute("name", "t"), new XElement(A + "themeElements")));
        var layout = master.AddNewPart<DocumentFormat.OpenXml.Packaging.SlideLayoutPart>("rIdL1");
        layout.AddPart(master, "rIdM");
        Feed(layout, Root("sldLayout", Tree()));
        // This second layout is related to the master but left out of its sldLayoutIdLst.
        var unused = master.AddNewPart<DocumentFormat.OpenXml.Packaging.SlideLayoutPart>("rIdL2");
        unused.AddPart(master, "rIdM");
        Feed(unused, Root("sldLayout", Tree()));
        Feed(master, Root("sldMaster", Tree(), new XElement(P + "clrMap", new XAttribute("bg1", "lt1"), new XAttribute("tx1", "dk1")),
            new XElement(P + "sldLayoutIdLst", new XElement(P + "sldLayoutId", new XAttribute("id", 2147483649u), new XAttribute(R + "id", "rIdL1")))));
        var fade = AnimationPresets.Find("entr", 10)!;
        // Three slide parts are related to the presentation, but sldIdLst below lists only the
        // first two. The third is the unlisted slide.
        for (int i = 1; i <= 3; i++)
        {
            var slide = pres.AddNewPart<DocumentFormat.OpenXml.Packaging.SlidePart>("rIdS" + i);
            slide.AddPart(layout, "rIdL");
            var root = Root("sld", Tree(Shape(2)));
            // Shape 9 does not exist on the slide, so this second fade is the dangling effect that
            // a save must drop.
            if (i == 1) Animations.Write(root, [Animations.Create(fade, 2), Animations.Create(fade, 9)]);
            Feed(slide, root);
        }
        Feed(pres, Root("presentation",
            new XElement(P + "sldMasterIdLst", new XElement(P + "sldMasterId", new XAttribute("id", 2147483648u), new XAttribute(R + "id", "rIdM"))),
            new XElement(P + "sldIdLst", new XElement(P + "sldId", new XAttribute("id", 256), new XAttribute(R + "id", "rIdS1")),
                new XElement(P + "sldId", new XAttribute("id", 257), new XAttribute(R + "id", "rIdS2"))),
            new XElement(P + "sldSz", new XAttribute("cx", 12192000), new XAttribute("cy", 6858000))));
        return path;
    }

    [Fact]
    public void SaveAsShowPurgesOrphansAndSanitizesAnimations()
    {
        using var doc = PptxDocument.Open(Deck());
        // Only slides listed in sldIdLst count, so the third part is not counted.
        Assert.Equal(2, doc.Slides.Count);
        var target = Path.Combine(_dir, "gosteri.ppsx");
        // Saving under a .ppsx name switches the package to the slideshow type. The check below
        // shows that no ".zenmetix-kayit" side file is left next to the target.
        doc.Save(target);

        Assert.False(File.Exists(target + ".zenmetix-kayit"));
        using var saved = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(target, false);
        Assert.Equal(DocumentFormat.OpenXml.PresentationDocumentType.Slideshow, saved.DocumentType);
        var main = saved.PresentationPart!;
        // The saved package keeps only the two listed slides and the one listed layout. Its only
        // effect targets shape 2, because the effect on the missing shape 9 is gone.
        Assert.Equal(2, main.SlideParts.Count());
        Assert.Single(main.SlideMasterParts.Single().SlideLayoutParts);
        var effects = main.SlideParts.Select(s => Animations.Read(XDocument.Load(s.GetStream()).Root!)).Single(e => e.Count > 0);
        Assert.Equal(2u, effects.Single().ShapeId);
        // The open deck keeps its own kind and its unlisted parts (undo may need them).
        Assert.Equal(DocumentFormat.OpenXml.PresentationDocumentType.Slideshow, doc.Kind);
    }

    [Fact]
    public void SlideEditsUndoAndRedo()
    {
        using var doc = PptxDocument.Open(Deck());
        var layout = doc.Layouts[0].Part;
        // AddSlide inserts at position 1 and marks the document dirty.
        var added = doc.AddSlide(layout, 1);
        Assert.Equal(3, doc.Slides.Count);
        Assert.Equal(1, doc.IndexOf(added));
        Assert.True(doc.IsDirty);
        doc.DeleteSlides([doc.Slides[0].Part]);
        Assert.Equal(2, doc.Slides.Count);

        // Undo steps back through the history in reverse: first the delete (back to 3 slides),
        // then the add (back to 2). Redo re-applies the add at the same index.
        Assert.True(doc.Undo());
        Assert.Equal(3, doc.Slides.Count);
        Assert.True(doc.Undo());
        Assert.Equal(2, doc.Slides.Count);
        Assert.True(doc.Redo());
        Assert.Equal(1, doc.IndexOf(added));
    }

    [Fact]
    public void NotesCreateTheNotesMasterOnFirstUse()
    {
        using var doc = PptxDocument.Open(Deck());
        var slide = doc.Slides[1].Part;
        // A slide without notes reads as an empty string instead of failing.
        Assert.Equal("", doc.NotesText(slide));
        // The first SetNotesText creates the notes master as well. Line breaks may read back as
        // \r\n, so they are normalized before the comparison.
        doc.SetNotesText(slide, "Birinci satır\nİkinci satır");
        Assert.Equal("Birinci satır\nİkinci satır", doc.NotesText(slide).Replace("\r\n", "\n"));
        Assert.NotNull(doc.Main.NotesMasterPart);
        // Undo also takes back the notes edit.
        doc.Undo();
        Assert.Equal("", doc.NotesText(slide));
    }

    [Fact]
    public void NotesLineBreaksAreWrittenAsBreaksAndSaved()
    {
        var path = Deck();
        using (var doc = PptxDocument.Open(path))
        {
            doc.SetNotesText(doc.Slides[0].Part, "Birinci\u000Bikinci");
            doc.Save(path);
        }
        using var reopened = PptxDocument.Open(path);
        Assert.Equal("Birinci\u000Bikinci", reopened.NotesText(reopened.Slides[0].Part));
    }

    [Fact]
    public void ShowSetupIsWrittenToThePropertiesPartAndSaved()
    {
        var path = Deck();
        using (var doc = PptxDocument.Open(path))
        {
            // A deck without show settings reads as the default ShowProperties.
            Assert.Equal(new ShowProperties(), ShowProperties.Read(doc));
            // The change runs inside Edit with a label, which makes it one undoable step. The
            // `with` copy changes only the four fields named.
            doc.Edit("Gösteri ayarları", () => (ShowProperties.Read(doc) with { Loop = true, Kiosk = true, From = 2, To = 2 }).Write(doc));
            doc.Save(path);
        }
        using var reopened = PptxDocument.Open(path);
        Assert.Equal(new ShowProperties(Loop: true, Kiosk: true, From: 2, To: 2), ShowProperties.Read(reopened));
    }

    [Theory]
    [InlineData("eski.ppt", "eski biçiminde")]
    [InlineData("bozuk.pptx", "geçerli bir PowerPoint")]
    public void UnreadableFilesAreRefusedWithAMessage(string name, string message)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, "bu bir sunu değil");
        // Both bad files are rejected with InvalidOperationException. The .ppt extension gets the
        // legacy-format message, and a .pptx that is not a valid package gets the "not valid"
        // message.
        var ex = Assert.Throws<InvalidOperationException>(() => PptxDocument.Open(path));
        Assert.Contains(message, ex.Message);
    }
}
