/*
 * Builds a catalogue of animation presets from an XML resource embedded in the assembly, loading
 * it on first use, and maps class codes, preset ids and subtypes to Turkish display names. Load
 * keeps a preset when its name has the msoAnimEffect prefix or its subtype has a known direction
 * or variant label. It then gives each kept entry the translated name of the first prefixed preset
 * with the same (class, id), and drops entries that get no such name. Find, Options and Name all
 * query the cached All list. AnimationEffect wraps one timing par element and reads the preset
 * class, id and subtype from its cTn child, so its Name comes from the same catalogue.
 */
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>Hazır efekt kütüphanesi (gömülü animasyon-hazir.xml).</summary>
public static class AnimationPresets
{
    /// <summary>
    /// Holds the loaded list; it stays null until All is first read.
    /// </summary>
    private static List<AnimationPreset>? _all;

    /// <summary>
    /// The first read runs Load and stores the result, so later reads share the same list without
    /// parsing the resource again.
    /// </summary>
    public static IReadOnlyList<AnimationPreset> All => _all ??= Load();

    /// <summary>
    /// An unknown class code is returned unchanged, e.g. "foo" stays "foo".
    /// </summary>
    public static string ClassName(string cls) => cls switch
    {
        "entr"      => "Giriş",
        "exit"      => "Çıkış",
        "emph"      => "Vurgu",
        "path"      => "Hareket yolu",
        "mediacall" => "Medya",
        _           => cls,
    };

    /// <summary>
    /// Makes two passes over the same preset elements. The first pass collects candidate entries
    /// with an empty name. The second builds a (class, id) to name table, and the final projection
    /// joins the two.
    /// </summary>
    private static List<AnimationPreset> Load()
    {
        // The resource name must match the embedded file's manifest name exactly, otherwise the
        // stream is null.
        using var stream = typeof(AnimationPresets).Assembly
                               .GetManifestResourceStream("Zenmetix.App.Modules.Presentation.Model.animasyon-hazir.xml");
        // A missing resource gives an empty catalogue, so every Find returns null and Name falls
        // back to its default labels.
        if (stream is null) return new();
        var root = XDocument.Load(stream).Root!;

        // msoAnimEffect adlı ya da yön/varyant adı bilinen hazır efektler listeye girer.
        var list = new List<AnimationPreset>();
        // Only direct preset children of the root element are read.
        foreach (var e in root.Elements("preset"))
        {
            // Missing attributes get defaults: class becomes "entr", and id and subtype become 0.
            // An id of 0 is filtered out at the end.
            string cls = Ooxml.Attr(e, "class") ?? "entr";
            int id = Ooxml.AttrInt(e, "id") ?? 0, sub = Ooxml.AttrInt(e, "subtype") ?? 0;
            string raw = Ooxml.Attr(e, "name") ?? "";
            // The ordinal comparison keeps the prefix test independent of the current culture.
            bool custom = raw.StartsWith("msoAnimEffect", StringComparison.Ordinal);
            // This is non-null only for the id and subtype pairs that the Option switch labels,
            // e.g. class exit, id 2, subtype 8 gives "Sola".
            string? option = Option(cls, id, sub);

            // A preset with neither a prefixed name nor a labelled variant is skipped entirely.
            if (custom || option is not null)
            {
                // The attrs attribute holds raw attribute text. Wrapping it as "<a .../>" and
                // parsing it yields an element whose attributes act as a template, or null when
                // attrs is absent. Text that is not well-formed makes XElement.Parse throw.
                string? attrs = Ooxml.Attr(e, "attrs");
                var template = attrs is null ? null
                             : XElement.Parse("<a " + attrs + "/>");
                // Name is left empty here and filled in by the final projection. The childTnLst
                // child is looked up in the p namespace and may be null.
                list.Add(new(cls, id, sub, "", option, e.Element(Ooxml.P + "childTnLst"), template));
            }
        }

        // Adlar: her (class,id) için ilk msoAnimEffect kaydının Türkçesi.
        var names = root.Elements("preset")
            .Where(e => (Ooxml.Attr(e, "name") ?? "").StartsWith("msoAnimEffect", StringComparison.Ordinal))
            .GroupBy(e => (cls: Ooxml.Attr(e, "class"), id: Ooxml.AttrInt(e, "id")))
            .ToDictionary(g => g.Key, g => Turkish(g.Key.cls ?? "", Ooxml.Attr(g.First(), "name")!["msoAnimEffect".Length..]));

        // The name table groups prefixed presets by (class, id), so its keys are unique and only
        // the first record's name is translated. An entry with no table match gets "Efekt {id}"
        // and the filter then drops it, so a variant survives only when a prefixed preset with the
        // same class and id exists. For example, an entr preset with id 2 and subtype 4 keeps the
        // option "Alttan" and takes the name of the first prefixed entr/2 record.
        return list
            .Select(p => p with { Name = names.GetValueOrDefault((p.Class, p.Id)) ?? $"Efekt {p.Id}" })
            .Where(p => !p.Name.StartsWith("Efekt ", StringComparison.Ordinal) && p.Id != 0)
            .ToList();
    }

    /// <summary>
    /// Among matches, the entry without an option label sorts first, so the plain prefixed preset
    /// wins over its direction variants. OrderBy is stable, so ties keep catalogue order. The
    /// subtype overload falls back to this method when no entry matches the exact subtype.
    /// </summary>
    public static AnimationPreset? Find(string cls, int id) =>
        All.Where(p => p.Class == cls && p.Id == id).OrderBy(p => p.Option is null ? 0 : 1).FirstOrDefault();

    /// <summary>Başlangıç yönü de eşleşirse (şerit: yatay/dikey); yoksa yalnız (class,id).</summary>
    public static AnimationPreset? Find(string cls, int id, int subtype) =>
        All.FirstOrDefault(p => p.Class == cls && p.Id == id && p.Subtype == subtype) ?? Find(cls, id);

    /// <summary>Bu (class,id) için varyantlar (subtype sırasıyla).</summary>
    public static IReadOnlyList<AnimationPreset> Options(string cls, int id) =>
        All.Where(p => p.Class == cls && p.Id == id).OrderBy(p => p.Subtype).ToList();

    /// <summary>
    /// Load drops id 0, so an effect without a presetID finds nothing here and gets "Oynat" for
    /// mediacall or "Özel efekt" otherwise.
    /// </summary>
    public static string Name(string cls, int id) =>
        Find(cls, id)?.Name ?? (cls == "mediacall" ? "Oynat" : "Özel efekt");

    /// <summary>Efektin yön/varyant adı (subtype'a göre; 'exit'te yön adları ayrı); yoksa null.</summary>
    private static string? Option(string cls, int id, int subtype)
    {
        // For the exit class the direction words switch from "from" forms to "toward" forms, e.g.
        // subtype 2 is "Sağdan" for entr but "Sağa" for exit.
        bool exit = cls == "exit";
        // Subtypes act as direction bits: 1 is top, 2 is right, 4 is bottom and 8 is left, and
        // each diagonal is the sum of two bits, e.g. 3 = 1 + 2 is top-right and 12 = 4 + 8 is
        // bottom-left. Any other value yields null.
        static string? DirectionName(int subtype, bool exit) => subtype switch
        {
            1  => exit ? "Yukarı" : "Üstten",
            2  => exit ? "Sağa" : "Sağdan",
            3  => exit ? "Sağ yukarı" : "Sağ üstten",
            4  => exit ? "Aşağı" : "Alttan",
            6  => exit ? "Sağ aşağı" : "Sağ alttan",
            8  => exit ? "Sola" : "Soldan",
            9  => exit ? "Sol yukarı" : "Sol üstten",
            12 => exit ? "Sol aşağı" : "Sol alttan",
            _  => null
        };
        // Ids 2 and 7 accept all eight directions, while 12 and 22 accept only the four single
        // ones. The other groups label orientation, in/out or corner subtypes, and id 21 turns
        // subtypes 1 to 4 and 8 into "{n} kol". Unlisted ids give null, so those presets are kept
        // only through a prefixed name.
        return id switch
        {
            2 or 7     => DirectionName(subtype, exit),
            12 or 22   => subtype is 1 or 2 or 4 or 8 ? DirectionName(subtype, exit) : null,
            3 or 5 or 14 or 17 or 19 => subtype switch { 5 => "Dikey", 10 => "Yatay", _ => null },
            4 or 6 or 8 or 13       => subtype switch { 16 => "İçe", 32 => "Dışa", _ => null },
            16         => subtype switch { 21 => "Dikey içe", 26 => "Yatay içe", 37 => "Dikey dışa", 42 => "Yatay dışa", _ => null },
            18         => subtype switch { 3 => "Sağ üst", 6 => "Sağ alt", 9 => "Sol üst", 12 => "Sol alt", _ => null },
            21         => subtype is 1 or 2 or 3 or 4 or 8 ? $"{subtype} kol" : null,
            23         => subtype switch { 16 => "İçe", 32 => "Dışa", 528 => "Slaydın ortasından", _ => null },
            _ => null
        };
    }

    /// <summary>"msoAnimEffect" önekinden sonra kalan efekt adının Türkçesi.</summary>
    private static string Turkish(string cls, string name)
    {
        // Hareket yolu: yalnız "Path…" ile başlayan adlar çevrilir.
        if (cls == "path")
            return name.StartsWith("Path", StringComparison.Ordinal) ? PathName(name[4..]) : name;
        // Path names are handled above: "PathHeart" loses its four-letter prefix and becomes
        // "Kalp". For other classes, exit switches some names to their leaving form, e.g. "Fly"
        // gives "Uçarak Gitme" for exit and "Uçarak Gelme" otherwise. Unknown names fall through
        // unchanged, so they appear untranslated.
        bool exit = cls == "exit";
        return name switch
        {
            "Appear"          => exit ? "Kaybolma" : "Görünme",
            "Fly"             => exit ? "Uçarak Gitme" : "Uçarak Gelme",
            "Blinds"          => "Jaluziler",
            "Box"             => "Kutu",
            "Checkerboard"    => "Dama Tahtası",
            "Circle"          => "Şekil (Daire)",
            "Crawl"           => exit ? "Sürünerek Gitme" : "Sürünerek Gelme",
            "Diamond"         => "Baklava",
            "Dissolve"        => "Çözülme",
            "Fade"            => "Soldurma",
            "FlashOnce"       => "Bir Kez Yanıp Sönme",
            "Peek"            => exit ? "Gizlenerek Çıkma" : "Göz Atma",
            "Plus"            => "Artı",
            "RandomBars"      => "Rastgele Çubuklar",
            "Spiral"          => "Sarmal",
            "Split"           => "Bölme",
            "Stretch"         => "Esneme",
            "Strips"          => "Şeritler",
            "Swivel"          => "Döner Eksen",
            "Wedge"           => "Kama",
            "Wheel"           => "Tekerlek",
            "Wipe"            => "Silme",
            "Zoom"            => "Yakınlaştırma (Eski)",
            "RandomEffects"   => "Rastgele Efektler",
            "Boomerang"       => "Bumerang",
            "Bounce"          => "Sıçrama",
            "ColorReveal"     => "Renkli Gösterme",
            "Credits"         => "Jenerik",
            "EaseIn"          => exit ? "Yavaşça Çıkma" : "Yavaşça Girme",
            "Float"           => "Süzülme",
            "GrowAndTurn"     => exit ? "Küçülüp Dönme" : "Büyüyüp Dönme",
            "LightSpeed"      => "Işık Hızı",
            "Pinwheel"        => "Fırıldak Rüzgarı",
            "RiseUp"          => exit ? "Batma" : "Yükselme",
            "Swish"           => "Hışırtı",
            "ThinLine"        => "İnce Çizgi",
            "Unfold"          => exit ? "Katlanma" : "Açılma",
            "Whip"            => "Kamçı",
            "Ascend"          => exit ? "Süzülerek Gitme" : "Süzülerek Gelme",
            "CenterRevolve"   => "Ortadan Dönme",
            "FadedSwivel"     => "Fırıldak",
            "Descend"         => exit ? "Aşağı Süzülerek Gitme" : "Aşağı Süzülerek Gelme",
            "Sling"           => "Sapan",
            "Spinner"         => "Topaç",
            "Stretchy"        => "Uzama",
            "Zip"             => "Fermuar",
            "ArcUp"           => "Yay Çizerek",
            "FadedZoom"       => "Yakınlaştırma",
            "Glide"           => "Kayma",
            "Expand"          => exit ? "Daralma" : "Genişleme",
            "Flip"            => "Çevirme",
            "Fold"            => "Katlama",
            "ChangeFillColor" => "Dolgu Rengi",
            "ChangeFont"      => "Yazı Tipi",
            "ChangeFontColor" => "Yazı Rengi",
            "ChangeFontSize"  => "Yazı Boyutu",
            "ChangeFontStyle" => "Yazı Stili",
            "GrowShrink"      => "Büyüme / Küçülme",
            "ChangeLineColor" => "Çizgi Rengi",
            "Spin"            => "Döndürme",
            "Transparency"    => "Saydamlık",
            "BoldFlash"       => "Kalın Yanıp Sönme",
            "Blast"           => "Patlama",
            "BoldReveal"      => "Kalın Gösterme",
            "BrushOnColor"    => "Fırça Rengi",
            "BrushOnUnderline"=> "Altını Çizme",
            "ColorBlend"      => "Nesne Rengi",
            "ColorWave"       => "Renk Dalgası",
            "ComplementaryColor" => "Tamamlayıcı Renk",
            "ComplementaryColor2" => "Tamamlayıcı Renk 2",
            "ContrastingColor"=> "Karşıt Renk",
            "Darken"          => "Koyulaştırma",
            "Desaturate"      => "Doygunluğu Azaltma",
            "FlashBulb"       => "Darbe",
            "Flicker"         => "Titreme",
            "GrowWithColor"   => "Renkle Büyüme",
            "Lighten"         => "Açma",
            "StyleEmphasis"   => "Stil Vurgusu",
            "Teeter"          => "Tahterevalli",
            "VerticalGrow"    => "Dikey Büyüme",
            "Wave"            => "Dalga",
            "Shimmer"         => "Parıldama",
            _                 => name
        };
    }

    /// <summary>Hareket yolu adının ("Path" önekinden sonrası) Türkçesi.</summary>
    private static string PathName(string name) => name switch
    {
        "Circle"        => "Daire",
        "RightTriangle" => "Dik Üçgen",
        "Diamond"       => "Baklava",
        "Hexagon"       => "Altıgen",
        "5PointStar"    => "5 Köşeli Yıldız",
        "CrescentMoon"  => "Hilal",
        "Square"        => "Kare",
        "Trapezoid"     => "Yamuk",
        "Heart"         => "Kalp",
        "Octagon"       => "Sekizgen",
        "6PointStar"    => "6 Köşeli Yıldız",
        "Football"      => "Elips",
        "EqualTriangle" => "Eşkenar Üçgen",
        "Parallelogram" => "Paralelkenar",
        "Pentagon"      => "Beşgen",
        "4PointStar"    => "4 Köşeli Yıldız",
        "8PointStar"    => "8 Köşeli Yıldız",
        "Teardrop"      => "Damla",
        "PointyStar"    => "Sivri Yıldız",
        "CurvedSquare"  => "Eğri Kare",
        "CurvedX"       => "Eğri X",
        "VerticalFigure8" => "Dikey Sekiz",
        "CurvyStar"     => "Kıvrık Yıldız",
        "LoopdeLoop"    => "Döngü",
        "Buzzsaw"       => "Testere",
        "HorizontalFigure8" => "Yatay Sekiz",
        "Peanut"        => "Fıstık",
        "Figure8Four"   => "Dörtlü Sekiz",
        "Neutron"       => "Nötron",
        "Swoosh"        => "Savrulma",
        "Bean"          => "Fasulye",
        "Plus"          => "Artı",
        "InvertedTriangle" => "Ters Üçgen",
        "InvertedSquare"=> "Ters Kare",
        "Left"          => "Çizgi: Sola",
        "Right"         => "Çizgi: Sağa",
        "Up"            => "Çizgi: Yukarı",
        "Down"          => "Çizgi: Aşağı",
        "TurnRight"     => "Dönüş: Sağa",
        "TurnUp"        => "Dönüş: Yukarı",
        "TurnDown"      => "Dönüş: Aşağı",
        "TurnUpRight"   => "Dönüş: Sağ Yukarı",
        "ArcDown"       => "Yay: Aşağı",
        "ArcUp"         => "Yay: Yukarı",
        "ArcLeft"       => "Yay: Sola",
        "ArcRight"      => "Yay: Sağa",
        "Zigzag"        => "Zikzak",
        "SCurve1"       => "S Eğrisi 1",
        "SCurve2"       => "S Eğrisi 2",
        "SineWave"      => "Sinüs Dalgası",
        "BounceLeft"    => "Sola Sıçrama",
        "BounceRight"   => "Sağa Sıçrama",
        "Heartbeat"     => "Kalp Atışı",
        "SpiralRight"   => "Sağa Sarmal",
        "SpiralLeft"    => "Sola Sarmal",
        "Wave"          => "Dalga",
        "CurvyLeft"     => "Sola Kıvrılma",
        "CurvyRight"    => "Sağa Kıvrılma",
        "DiagonalDownRight" => "Çapraz: Sağ Aşağı",
        "DiagonalUpRight"   => "Çapraz: Sağ Yukarı",
        "Funnel"        => "Huni",
        "Spring"        => "Yay",
        "DecayingWave"  => "Sönen Dalga",
        "StairsDown"    => "Merdiven",
        _               => name
    };

    /// <summary>Galeride gösterilen efektler (class,id).</summary>
    public static readonly (string cls, int id)[] Gallery =
    {
        ("entr",1),("entr",10),("entr",2),("entr",42),("entr",16),("entr",22),("entr",6),("entr",21),("entr",14),("entr",31),("entr",53),("entr",45),("entr",26),
        ("emph",26),("emph",32),("emph",8),("emph",6),("emph",25),("emph",24),("emph",30),("emph",9),("emph",19),("emph",34),
        ("exit",1),("exit",10),("exit",2),("exit",42),("exit",16),("exit",22),("exit",6),("exit",21),("exit",14),("exit",31),("exit",53),("exit",45),("exit",26),
        ("path",42),("path",37),("path",36),("path",1),("path",24),
    };
}

/// <summary>
/// Wraps one par element of a slide's timing tree. Every property except Start reads or writes that
/// XML directly, so changes go straight into the element this object holds. Start lives only on
/// this object and is never written to Par. Clone builds a new parentless element as a deep copy of
/// Par and copies Start along with it.
/// </summary>
public sealed class AnimationEffect
{
    /// <summary>
    /// This must be assigned before any other member is read; the null! default only silences the
    /// nullable warning.
    /// </summary>
    public XElement Par { get; set; } = null!;
    /// <summary>
    /// Searches all descendants by local name only, so the namespace does not matter. The first
    /// spTgt found wins, and a missing element or spid yields 0.
    /// </summary>
    public uint ShapeId => Par.Descendants().FirstOrDefault(e => e.Name.LocalName == "spTgt") is { } t
        ? (uint)(Ooxml.AttrLong(t, "spid") ?? 0) : 0;

    /// <summary>Metin aralığının başlangıç paragrafı (pRg st); aralık yoksa null.</summary>
    public int? Paragraph => Par.Descendants().FirstOrDefault(e => e.Name.LocalName == "pRg")
        is { } r ? Ooxml.AttrInt(r, "st") : null;

    /// <summary>
    /// Every preset, timing and repeat property reads this cTn child, so Par must contain a p:cTn
    /// element.
    /// </summary>
    private XElement CTn => Par.Element(Ooxml.P + "cTn")!;
    public string Class => Ooxml.Attr(CTn, "presetClass") ?? "entr";
    /// <summary>
    /// A missing presetID reads as 0, an id the catalogue never contains, so Name falls back to its
    /// default label.
    /// </summary>
    public int PresetId => Ooxml.AttrInt(CTn, "presetID") ?? 0;
    public int Subtype => Ooxml.AttrInt(CTn, "presetSubtype") ?? 0;
    /// <summary>
    /// The name is resolved through the catalogue on every read.
    /// </summary>
    public string Name => AnimationPresets.Name(Class, PresetId);

    /// <summary>Bekleme — s (XML'de ms).</summary>
    public double Delay { get => Animations.DelayOf(CTn); set => Animations.SetDelay(CTn, value); }

    /// <summary>Süre — s (XML'de ms).</summary>
    public double Duration { get => Animations.Length(CTn); set => Animations.Scale(CTn, value); }

    /// <summary>Tekrar — 1 için repeatCount yazılmaz, 0 ve altı "indefinite", diğerleri repeatCount = k*1000.</summary>
    public double Repeat
    {
        // Absent attribute means one play, and "indefinite" reads as 0.
        get
        {
            string? Value = Ooxml.Attr(CTn, "repeatCount");
            if (Value is null) return 1d;
            if (Value == "indefinite") return 0d;
            // Invariant culture matches how the setter writes the value, e.g. "2500" reads as 2.5.
            // Text that does not parse reads as 1.
            return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double Ms) ? Ms / 1000d : 1d;
        }
        // Writing 1 removes the attribute, so the absent case above applies. Zero or any negative
        // value becomes "indefinite" and reads back as 0. Other values are multiplied by 1000 and
        // truncated, e.g. 2.5 writes "2500" and 1.2345 writes "1234".
        set
        {
            if (value == 1d) CTn.Attribute("repeatCount")?.Remove();
            else CTn.SetAttributeValue("repeatCount",
                value <= 0d ? "indefinite" : ((long)(value * 1000d)).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Tetikleme: click|afterprevious|withprevious.</summary>
    public string Start { get; set; } = "click";

    /// <summary>Par'ın derin kopyası ve aynı tetikleme ile yeni efekt.</summary>
    public AnimationEffect Clone() => new() { Par = new XElement(Par), Start = Start };
}
