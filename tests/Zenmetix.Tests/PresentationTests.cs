using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using Zenmetix.App.Modules.Presentation.Render.Animation;

namespace Zenmetix.Tests;

public class PresentationFormulaTests
{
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

    private static XElement Color(string inner) => XElement.Parse($"<a:solidFill xmlns:a=\"{A}\">{inner}</a:solidFill>");

    private static uint? Of(string inner, uint? placeholder = null, Dictionary<string, string>? map = null) =>
        Resolver(map).ArgbOf(Color(inner), placeholder);

    [Fact]
    public void ColourKindsResolve()
    {
        Assert.Equal(0xFF123456u, Of("<a:srgbClr val=\"123456\"/>"));
        // tx1 goes through the colour map to dk1, whose system colour keeps its last value.
        Assert.Equal(0xFF111111u, Of("<a:schemeClr val=\"tx1\"/>"));
        Assert.Equal(0xFFFAFAFAu, Of("<a:schemeClr val=\"bg1\"/>", map: new()));
        Assert.Equal(0xFF4472C4u, Of("<a:schemeClr val=\"accent1\"/>"));
        Assert.Equal(0xFFABCDEFu, Of("<a:schemeClr val=\"phClr\"/>", 0xFFABCDEF));
        Assert.Equal(0xFF00008Bu, Of("<a:prstClr val=\"dkBlue\"/>"));
        Assert.Equal(0xFFFF0000u, Of("<a:prstClr val=\"red\"/>"));
        Assert.Equal(0xFFFFFFFFu, Of("<a:scrgbClr r=\"100000\" g=\"100000\" b=\"100000\"/>"));
        Assert.Equal(0xFFFF0000u, Of("<a:hslClr hue=\"0\" sat=\"100000\" lum=\"50000\"/>"));
        Assert.Equal(0xFFFFFFFFu, Of("<a:sysClr val=\"window\"/>"));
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
        Assert.Equal(0x80FF0000u, Of("<a:srgbClr val=\"FF0000\"><a:alpha val=\"50000\"/></a:srgbClr>"));
        Assert.Equal(0xFF000000u, Of("<a:srgbClr val=\"FFFFFF\"><a:shade val=\"0\"/></a:srgbClr>"));
        Assert.Equal(0xFFFFFFFFu, Of("<a:srgbClr val=\"000000\"><a:tint val=\"0\"/></a:srgbClr>"));
        Assert.Equal(0xFF00FFFFu, Of("<a:srgbClr val=\"FF0000\"><a:comp/></a:srgbClr>"));
        Assert.Equal(0xFF00FFFFu, Of("<a:srgbClr val=\"FF0000\"><a:inv/></a:srgbClr>"));
        // Order matters: inverting after a lumMod differs from a lumMod after inverting.
        Assert.NotEqual(Of("<a:srgbClr val=\"FF0000\"><a:inv/><a:lumMod val=\"50000\"/></a:srgbClr>"),
                        Of("<a:srgbClr val=\"FF0000\"><a:lumMod val=\"50000\"/><a:inv/></a:srgbClr>"));
    }

    [Fact]
    public void ThemeFontsAndStyles()
    {
        var theme = ThemeInfo.From(XElement.Parse($"""
            <a:theme xmlns:a="{A}"><a:themeElements><a:fontScheme name="f">
            <a:majorFont><a:latin typeface="Georgia"/><a:ea typeface=""/></a:majorFont><a:minorFont><a:latin typeface="Verdana"/></a:minorFont>
            </a:fontScheme><a:fmtScheme name="m"><a:fillStyleLst><a:solidFill/><a:gradFill/></a:fillStyleLst></a:fmtScheme></a:themeElements></a:theme>
            """));
        Assert.Equal("Georgia", theme.Font("+mj-lt"));
        Assert.Equal("Georgia", theme.Font("+mj-ea"));
        Assert.Equal("Verdana", theme.Font(null));
        Assert.Equal("Arial", theme.Font("Arial"));
        Assert.Equal(["solidFill", "gradFill"], theme.FillStyles.Select(f => f.Name.LocalName));
        Assert.Equal("Calibri", ThemeInfo.From(null).MinorLatin);
    }
}

public class PresentationModelTests
{
    private static readonly XNamespace P = Ooxml.P, A = Ooxml.A;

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
    public void AnimationsRoundTripWithBuildList()
    {
        var slide = Slide(2, 3);
        var fade = AnimationPresets.Find("entr", 10)!;
        var fly = AnimationPresets.Find("entr", 2, 8)!;
        Animations.Write(slide, [Animations.Create(fade, 2), Animations.Create(fly, 3, paragraph: 0, start: "after")]);

        var read = Animations.Read(slide);
        Assert.Equal([(2u, "entr", 10, "click"), (3u, "entr", 2, "after")], read.Select(e => (e.ShapeId, e.Class, e.PresetId, e.Start)));
        Assert.Equal(8, read[1].Subtype);
        Assert.Equal(0, read[1].Paragraph);
        var bld = slide.Element(P + "timing")!.Element(P + "bldLst")!.Elements().ToList();
        Assert.Equal(["2:", "3:p"], bld.Select(b => b.Attr("spid") + ":" + b.Attr("build")));
        // Every cTn id is unique after renumbering.
        var ids = slide.Descendants(P + "cTn").Select(c => c.Attr("id")).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());

        Animations.Write(slide, []);
        Assert.Null(slide.Element(P + "timing"));
    }

    [Fact]
    public void SanitizeDropsEffectsOfDeletedShapes()
    {
        var slide = Slide(2, 3);
        var fade = AnimationPresets.Find("entr", 10)!;
        Animations.Write(slide, [Animations.Create(fade, 2), Animations.Create(fade, 3, start: "with")]);
        slide.Descendants(P + "sp").First().Remove(); // shape 2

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
        foreach (var (cls, id) in AnimationPresets.Gallery)
        {
            var preset = AnimationPresets.Find(cls, id);
            Assert.True(preset is not null, $"{cls} {id}");
            Assert.Contains(preset!.Template!.Descendants(), e => e.Name.LocalName == "spTgt");
        }
        Assert.Equal("Soldurma", AnimationPresets.Name("entr", 10));
        Assert.Equal("Uçarak Gitme", AnimationPresets.Name("exit", 2));
        Assert.Equal("Daire", AnimationPresets.Name("path", 1));
        Assert.Equal("Özel efekt", AnimationPresets.Name("entr", 999));
        Assert.Equal(["Üstten", "Sağdan", "Sağ üstten", "Alttan"], AnimationPresets.Options("entr", 2).Take(4).Select(o => o.Option));
        Assert.Equal("Sola", AnimationPresets.Find("exit", 2, 8)!.Option);
    }

    [Fact]
    public void TransitionsRoundTripThroughAlternateContent()
    {
        var slide = Slide(2);
        var vortex = TransitionCatalog.All.First(e => e.Namespace == "p14");
        var written = vortex.Create(duration: 1200) with { OnClick = false, After = 2500.9 };
        SlideTransition.Write(slide, written);

        Assert.NotNull(slide.Element(Ooxml.Mc + "AlternateContent"));
        var read = SlideTransition.Read(slide);
        Assert.Equal((vortex.Kind, "p14", 1200d, false, 2500d), (read.Kind, read.Namespace, read.Duration, read.OnClick, read.After));
        Assert.Same(vortex, TransitionCatalog.Find(read));
        Assert.NotNull(TransitionCatalog.FindChoice(vortex, read));

        SlideTransition.Write(slide, SlideTransition.None);
        Assert.Empty(slide.Elements(Ooxml.Mc + "AlternateContent"));
        Assert.True(SlideTransition.Read(slide).IsNone);
    }

    [Fact]
    public void TransitionSpeedBucketsAndCut()
    {
        var slide = Slide(2);
        slide.Add(new XElement(P + "transition", new XAttribute("spd", "slow"), new XAttribute("advClick", "0"), new XElement(P + "fade")));
        var t = SlideTransition.Read(slide);
        Assert.Equal(("fade", 1000d, false), (t.Kind, t.Duration, t.OnClick));
        slide.Element(P + "transition")!.ReplaceNodes(new XElement(P + "cut"));
        Assert.Equal(0d, SlideTransition.Read(slide).Duration);
        Assert.True(TransitionCatalog.All.First(e => e.Kind == "fade").Create().OnClick);
    }

    [Fact]
    public void ChartKindFromTheTypeElement()
    {
        XNamespace c = Ooxml.C;
        XElement Chart(params object[] body) => new(c + "chartSpace", new XElement(c + "chart", new XElement(c + "plotArea", new XElement(c + "layout"), body)));
        Assert.Equal("Yığılmış Çubuk", ChartKind.Of(Chart(new XElement(c + "bar3DChart",
            new XElement(c + "barDir", new XAttribute("val", "bar")), new XElement(c + "grouping", new XAttribute("val", "stacked"))))).Name);
        Assert.Equal("Çizgi", ChartKind.Of(Chart(new XElement(c + "lineChart", new XElement(c + "grouping", new XAttribute("val", "standard")),
            new XElement(c + "ser", new XElement(c + "marker", new XElement(c + "symbol", new XAttribute("val", "none"))))))).Name);
        Assert.Equal("İşaretçili Çizgi", ChartKind.Of(Chart(new XElement(c + "lineChart", new XElement(c + "grouping", new XAttribute("val", "standard")),
            new XElement(c + "ser")))).Name);
        Assert.Null(ChartKind.Of(new XElement(c + "chartSpace")));
    }

    [Fact]
    public void OoxmlHelpers()
    {
        Assert.Equal(914400, Ooxml.Emu(Ooxml.Px(914400)));
        Assert.Equal(96, Ooxml.Px(914400), 9);
        var e = new XElement("x", new XAttribute("a", "on"), new XAttribute("b", "True"), new XAttribute("c", "12.5"));
        Assert.Equal((true, (bool?)null, (long?)null, 12.5), (e.AttrBool("a")!.Value, e.AttrBool("b"), e.AttrLong("c"), e.AttrDouble("c")!.Value));

        XNamespace mc = Ooxml.Mc;
        var ac = new XElement(mc + "AlternateContent",
            new XElement(mc + "Choice", new XAttribute("Requires", "p999"), new XElement("unknown")),
            new XElement(mc + "Choice", new XAttribute("Requires", "p14"), new XElement("known")),
            new XElement(mc + "Fallback", new XElement("fallback")));
        Assert.Equal("known", Ooxml.Resolve(ac)!.Elements().Single().Name.LocalName);
        ac.Elements(mc + "Choice").Last().Remove();
        Assert.Equal("fallback", Ooxml.Resolve(ac)!.Elements().Single().Name.LocalName);

        var tree = Slide(2, 3).Descendants(P + "spTree").Single();
        tree.Add(new XElement(mc + "AlternateContent", new XElement(mc + "Choice", new XAttribute("Requires", "p14"),
            new XElement(P + "pic", new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", 4)))))));
        Assert.Equal(["sp", "sp", "pic"], Ooxml.Drawables(tree).Select(d => d.Name.LocalName));
    }

    [Fact]
    public void BodyPropsAndPlaceholderRules()
    {
        var inner = new XElement(A + "bodyPr", new XAttribute("wrap", "none"), new XAttribute("lIns", "0"));
        var outer = new XElement(A + "bodyPr", new XAttribute("lIns", "182880"), new XAttribute("anchor", "ctr"),
            new XElement(A + "normAutofit", new XAttribute("fontScale", "62500"), new XAttribute("lnSpcReduction", "10000")));
        var b = BodyProps.From([inner, outer]);
        Assert.Equal((0d, "ctr", false, 0.625, 0.1, true), (b.Left, b.Anchor, b.Wrap, b.FontScale, b.LineReduction, b.ShrinkOnOverflow));
        // A more specific noAutofit hides the inherited normAutofit.
        Assert.Equal(1d, BodyProps.From([new XElement(A + "bodyPr", new XElement(A + "noAutofit")), outer]).FontScale);

        Assert.Equal(("title", "body", "sldNum"), (Placeholders.MasterType("ctrTitle"), Placeholders.MasterType("obj"), Placeholders.MasterType("sldNum")));
        Assert.Equal(("titleStyle", "bodyStyle", "otherStyle"), (Placeholders.TextStyle("title"), Placeholders.TextStyle("subTitle"), Placeholders.TextStyle("dt")));
        Assert.Equal(("Başlık eklemek için tıklayın", ""), (Placeholders.Prompt("title"), Placeholders.Prompt("ftr")));
    }

    [Fact]
    public void ParagraphStyleTakesTheFirstLevelThatStatesAProperty()
    {
        var own = new XElement(A + "pPr", new XElement(A + "buFontTx"));
        var list = new XElement(A + "lvl1pPr", new XAttribute("algn", "ctr"), new XElement(A + "buFont", new XAttribute("typeface", "Wingdings")),
            new XElement(A + "buChar", new XAttribute("char", "§")), new XElement(A + "defRPr", new XAttribute("sz", "2400")));
        var style = new ParagraphStyle([own, null, list]);
        Assert.Equal("ctr", style.Attr("algn"));
        Assert.Equal("buChar", style.Bullet()!.Name.LocalName);
        // The paragraph's "follow text" choice hides the list's explicit bullet font.
        Assert.Equal("buFontTx", style.BulletChild("buFont", "buFontTx")!.Name.LocalName);
        Assert.Equal("buFont", style.BulletChild("buFont")!.Name.LocalName);
        Assert.Equal("2400", style.RunAttr(null, "sz"));
        Assert.Equal("1200", style.RunAttr(new XElement(A + "rPr", new XAttribute("sz", "1200")), "sz"));
    }
}
