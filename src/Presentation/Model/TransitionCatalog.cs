/*
 * Holds a fixed catalog of slide transitions and maps between catalog entries and SlideTransition
 * values in both directions. Each entry is keyed by an element kind and namespace, and carries
 * named option variants. Entry.Create turns an entry and an optional chosen variant into a
 * SlideTransition; Find and FindChoice go the other way, locating the entry and variant that an
 * existing transition corresponds to. Variants are built from alternating key/value strings
 * through C and O, and several variant arrays are shared between entries. The static variant
 * arrays must be initialized before All, which reads them.
 */
namespace Zenmetix.App.Modules.Presentation.Model;

// PowerPoint'in kendi Geçiş şeridiyle aynı liste: grupları (Hafif, Heyecan verici, Dinamik içerik) ve PPTX içindeki öğe adıyla.
public static class TransitionCatalog
{
    /// <summary>
    /// A named variant of a transition. Options holds the attribute key/value pairs that set it
    /// apart, and an empty dictionary stands for the variant written with no extra attributes.
    /// </summary>
    public sealed record Choice(string Name, IReadOnlyDictionary<string, string> Options);

    /// <summary>
    /// Kind and Namespace together identify the transition and are the keys Find matches on.
    /// Duration is the default used by Create, and Choices is in display order, with the first one
    /// treated as the default variant.
    /// </summary>
    public sealed record Entry(string Name, string Group, string Kind, string Namespace, double Duration, string Glyph, IReadOnlyList<Choice> Choices)
    {
        /// <summary>
        /// Options come from the given choice, else the entry's first choice, else a new empty
        /// dictionary (as for "Yok", which has no choices). The chosen Choice's own dictionary
        /// instance is passed along; no copy is made here. The result always advances on click and
        /// has no After value.
        /// </summary>
        public SlideTransition Create(Choice? choice = null, double? duration = null)
            => new(Kind, Namespace, choice?.Options ?? Choices.FirstOrDefault()?.Options ?? new Dictionary<string, string>(), duration ?? Duration, OnClick: true, After: null);
    }

    /// <summary>
    /// Pairs are read as key, value, key, value. The loop stops at the last full pair, so an odd
    /// trailing string is dropped, and a repeated key keeps its later value. For example,
    /// O("orient", "vert", "dir", "in") yields {orient: vert, dir: in}, and no arguments yield an
    /// empty dictionary.
    /// </summary>
    private static Dictionary<string, string> O(params string[] pairs)
    {
        var d = new Dictionary<string, string>();
        for (var i = 0; i + 1 < pairs.Length; i += 2) d[pairs[i]] = pairs[i + 1];
        return d;
    }

    /// <summary>
    /// With no pairs, C gives a choice with empty options, which is how each entry's attribute-free
    /// default variant is written.
    /// </summary>
    private static Choice C(string name, params string[] pairs) => new(name, O(pairs));

    /// <summary>
    /// Shared by push and wipe. Wipe receives a copied array holding the same Choice objects, while
    /// push holds this array itself.
    /// </summary>
    private static readonly Choice[] FourWays =
    {
        C("Sağdan", "dir", "l"), C("Soldan", "dir", "r"), C("Alttan", "dir", "u"), C("Üstten", "dir", "d"),
    };

    /// <summary>
    /// Static initializers run in textual order, so FourWays must stay declared above this line or
    /// Concat would see null. The four diagonal variants are appended after the four straight ones,
    /// and pull and cover share the resulting array.
    /// </summary>
    private static readonly Choice[] EightWays = FourWays
        .Concat(new[]
        {
            C("Sağ alttan", "dir", "lu"), C("Sol alttan", "dir", "ru"),
            C("Sağ üstten", "dir", "ld"), C("Sol üstten", "dir", "rd"),
        })
        .ToArray();

    private static readonly Choice[] LeftRight =
    {
        C("Sağdan", "dir", "l"), C("Soldan", "dir", "r"),
    };

    /// <summary>
    /// Used by randomBar, blinds and comb. "Yatay" is the empty default, and "Dikey" adds dir=vert.
    /// </summary>
    private static readonly Choice[] HorizontalVertical =
    {
        C("Yatay"), C("Dikey", "dir", "vert"),
    };

    private static readonly Choice[] Inverse =
    {
        C("Sağdan"), C("Soldan", "invX", "1"),
    };

    /// <summary>
    /// Returns the catalog entry that describes t, or null when nothing fits.
    /// </summary>
    public static Entry? Find(SlideTransition t)
    {
        // Both Kind and Namespace must match, so the same kind under a different Namespace value
        // is not found by this filter.
        var sameKind = All.Where(e => e.Kind == t.Kind && e.Namespace == t.Namespace).ToList();
        // Eleven entries share kind prstTrans, so the prst option picks among them. For t with
        // prst "wind", the only entry with a wind choice is "Rüzgar". An unlisted prst returns
        // null right here, skipping the kind substitutions below.
        if (t.Kind == "prstTrans")
            return sameKind.FirstOrDefault(e => e.Choices.Any(c => c.Options.GetValueOrDefault("prst") == t.Option("prst")));
        // Four entries share kind prism and differ only in isContent and isInverted: "Küp" uses
        // neither, "Kutu" only isInverted, "Döndürme" only isContent, and "Yörünge" both. A key
        // absent from a choice compares as null on the catalog side, so matching depends on what
        // t.Option returns for an absent key.
        if (t.Kind == "prism")
            return sameKind.FirstOrDefault(e => e.Choices.Any(c =>
                c.Options.GetValueOrDefault("isContent") == t.Option("isContent") &&
                c.Options.GetValueOrDefault("isInverted") == t.Option("isInverted")));

        // Every other kind appears in at most one entry, so the first same-kind entry is the only
        // candidate.
        var exact = sameKind.FirstOrDefault();
        if (exact != null) return exact;
        // No entry has kind wheelReverse or newsflash, so these are shown as the nearest listed
        // entry, without regard to Namespace. First cannot throw as long as the wheel and zoom
        // entries stay in All.
        if (t.Kind == "wheelReverse") return All.First(e => e.Kind == "wheel");
        if (t.Kind == "newsflash") return All.First(e => e.Kind == "zoom");
        return null;
    }

    /// <summary>
    /// Works in two passes. The first wants an exact set: the same option count and every catalog
    /// pair present in t. So for wheel, t with spokes=8 gets "8 kollu", and t with no options gets
    /// "4 kollu" (count 0). The second pass accepts the first choice whose pairs all appear in t
    /// even when t has more, and any empty-options choice matches there. An entry with no choices
    /// yields null.
    /// </summary>
    public static Choice? FindChoice(Entry entry, SlideTransition t)
        => entry.Choices.FirstOrDefault(c => c.Options.Count == t.Options.Count &&
                                             c.Options.All(o => t.Option(o.Key) == o.Value))
           ?? entry.Choices.FirstOrDefault(c => c.Options.All(o => t.Option(o.Key) == o.Value));

    /// <summary>
    /// Order matters here: Find returns the first entry in this list that fits, and each entry's
    /// first choice is the default Create uses. Entries run group by group. The list is declared
    /// after the variant arrays it reads, since static initializers run top to bottom.
    /// </summary>
    public static readonly IReadOnlyList<Entry> All = new[]
    {
        new Entry("Yok", "Hafif", "none", "p", 0, "\uE711", Array.Empty<Choice>()),
        new Entry("Kes", "Hafif", "cut", "p", 0, "\uE8C6", new[]
        {
            C("Normal"), C("Siyahın içinden", "thruBlk", "1"),
        }),
        new Entry("Soldurma", "Hafif", "fade", "p", 700, "\uE706", new[]
        {
            C("Yumuşak"), C("Siyahın içinden", "thruBlk", "1"),
        }),
        new Entry("Dönüşüm", "Hafif", "morph", "p159", 2000, "\uE8AB", new[]
        {
            C("Nesneler", "option", "byObject"), C("Sözcükler", "option", "byWord"), C("Karakterler", "option", "byChar"),
        }),
        new Entry("İtme", "Hafif", "push", "p", 1000, "\uE72A", FourWays),
        new Entry("Silme", "Hafif", "wipe", "p", 1000, "\uE7C9", FourWays.ToArray()),
        new Entry("Bölme", "Hafif", "split", "p", 1500, "\uE8A9", new[]
        {
            C("Dikey dışa", "orient", "vert"), C("Dikey içe", "orient", "vert", "dir", "in"),
            C("Yatay dışa"), C("Yatay içe", "dir", "in"),
        }),
        new Entry("Gösterme", "Hafif", "reveal", "p14", 1600, "\uE7B3", new[]
        {
            C("Sağdan yumuşak"), C("Soldan yumuşak", "dir", "r"),
            C("Siyahın içinden sağdan", "thruBlk", "1"), C("Siyahın içinden soldan", "thruBlk", "1", "dir", "r"),
        }),
        new Entry("Rastgele Çubuklar", "Hafif", "randomBar", "p", 1000, "\uE9D2", HorizontalVertical),
        new Entry("Şekil: Daire", "Hafif", "circle", "p", 1000, "\uEA3A", new[] { C("Daire") }),
        new Entry("Şekil: Baklava", "Hafif", "diamond", "p", 1000, "\uE7C3", new[] { C("Baklava") }),
        new Entry("Şekil: Artı", "Hafif", "plus", "p", 1000, "\uE710", new[] { C("Artı") }),
        new Entry("Şekil: Kutu", "Hafif", "zoom", "p", 1000, "\uE740", new[]
        {
            C("Dışa"), C("İçe", "dir", "in"),
        }),
        new Entry("Ortaya Çıkarma", "Hafif", "pull", "p", 1000, "\uE8AB", EightWays),
        new Entry("Kaplama", "Hafif", "cover", "p", 1000, "\uE8A7", EightWays),
        new Entry("Flaş", "Hafif", "flash", "p14", 1000, "\uE945", new[] { C("Flaş") }),

        new Entry("Düşme", "Heyecan verici", "prstTrans", "p15", 2000, "\uE74B", new[]
        {
            C("Sola", "prst", "fallOver"), C("Sağa", "prst", "fallOver", "invX", "1"),
        }),
        new Entry("Örtü", "Heyecan verici", "prstTrans", "p15", 2000, "\uE7B5", new[]
        {
            C("Soldan", "prst", "drape"), C("Sağdan", "prst", "drape", "invX", "1"),
        }),
        new Entry("Perdeler", "Heyecan verici", "prstTrans", "p15", 2000, "\uE8A9", new[] { C("Perdeler", "prst", "curtains") }),
        new Entry("Rüzgar", "Heyecan verici", "prstTrans", "p15", 2000, "\uE9CA", new[]
        {
            C("Sağa", "prst", "wind"), C("Sola", "prst", "wind", "invX", "1"),
        }),
        new Entry("Prestij", "Heyecan verici", "prstTrans", "p15", 2000, "\uE734", new[] { C("Prestij", "prst", "prestige") }),
        new Entry("Kırılma", "Heyecan verici", "prstTrans", "p15", 2000, "\uE7BA", new[] { C("Kırılma", "prst", "fracture") }),
        new Entry("Ezme", "Heyecan verici", "prstTrans", "p15", 2000, "\uE73F", new[] { C("Ezme", "prst", "crush") }),
        new Entry("Soyulma", "Heyecan verici", "prstTrans", "p15", 2000, "\uE7A8", new[]
        {
            C("Sola", "prst", "peelOff"), C("Sağa", "prst", "peelOff", "invX", "1"),
        }),
        new Entry("Sayfa Kıvrılması", "Heyecan verici", "prstTrans", "p15", 2000, "\uE736", new[]
        {
            C("Çift sola", "prst", "pageCurlDouble"), C("Çift sağa", "prst", "pageCurlDouble", "invX", "1"),
            C("Tek sola", "prst", "pageCurlSingle"), C("Tek sağa", "prst", "pageCurlSingle", "invX", "1"),
        }),
        new Entry("Uçak", "Heyecan verici", "prstTrans", "p15", 2000, "\uE709", new[]
        {
            C("Sağa", "prst", "airplane"), C("Sola", "prst", "airplane", "invX", "1"),
        }),
        new Entry("Origami", "Heyecan verici", "prstTrans", "p15", 2000, "\uE8EC", new[]
        {
            C("Sağa", "prst", "origami"), C("Sola", "prst", "origami", "invX", "1"),
        }),
        new Entry("Çözülme", "Heyecan verici", "dissolve", "p", 1200, "\uE81E", new[] { C("Çözülme") }),
        new Entry("Dama Tahtası", "Heyecan verici", "checker", "p", 1500, "\uF0E2", new[]
        {
            C("Yandan"), C("Üstten", "dir", "vert"),
        }),
        new Entry("Jaluziler", "Heyecan verici", "blinds", "p", 1600, "\uE8FD", HorizontalVertical),
        new Entry("Tekerlek", "Heyecan verici", "wheel", "p", 2000, "\uE823", new[]
        {
            C("1 kollu (saat)", "spokes", "1"), C("2 kollu", "spokes", "2"), C("3 kollu", "spokes", "3"),
            C("4 kollu"), C("8 kollu", "spokes", "8"),
        }),
        new Entry("Kama", "Heyecan verici", "wedge", "p", 2000, "\uE7AD", new[] { C("Kama") }),
        new Entry("Dalgalanma", "Heyecan verici", "ripple", "p14", 1400, "\uE9E9", new[]
        {
            C("Ortadan"), C("Sol üstten", "dir", "lu"), C("Sağ üstten", "dir", "ru"),
            C("Sol alttan", "dir", "ld"), C("Sağ alttan", "dir", "rd"),
        }),
        new Entry("Petek", "Heyecan verici", "honeycomb", "p14", 3000, "\uF158", new[] { C("Petek") }),
        new Entry("Parıltı", "Heyecan verici", "glitter", "p14", 2000, "\uE734", new[]
        {
            C("Soldan elmas", "dir", "r"), C("Sağdan elmas"),
            C("Soldan altıgen", "dir", "r", "pattern", "hexagon"), C("Sağdan altıgen", "pattern", "hexagon"),
        }),
        new Entry("Girdap", "Heyecan verici", "vortex", "p14", 3000, "\uE895", new[]
        {
            C("Soldan"), C("Sağdan", "dir", "r"), C("Üstten", "dir", "u"), C("Alttan", "dir", "d"),
        }),
        new Entry("Parçalama", "Heyecan verici", "shred", "p14", 2000, "\uE8EC", new[]
        {
            C("Şeritler içe"), C("Şeritler dışa", "dir", "out"),
            C("Parçacıklar içe", "pattern", "rectangle"), C("Parçacıklar dışa", "pattern", "rectangle", "dir", "out"),
        }),
        new Entry("Değiştirme", "Heyecan verici", "switch", "p14", 1250, "\uE8AB", new[]
        {
            C("Sağa", "dir", "r"), C("Sola", "dir", "l"),
        }),
        new Entry("Çevirme", "Heyecan verici", "flip", "p14", 1250, "\uE8EE", new[]
        {
            C("Sağa", "dir", "r"), C("Sola", "dir", "l"),
        }),
        new Entry("Galeri", "Heyecan verici", "gallery", "p14", 1600, "\uE8B9", new[]
        {
            C("Sağdan", "dir", "l"), C("Soldan", "dir", "r"),
        }),
        new Entry("Küp", "Heyecan verici", "prism", "p14", 1250, "\uF158", new[]
        {
            C("Sağdan"), C("Soldan", "dir", "r"), C("Alttan", "dir", "u"), C("Üstten", "dir", "d"),
        }),
        new Entry("Kapılar", "Heyecan verici", "doors", "p14", 1400, "\uE8A9", new[]
        {
            C("Dikey", "dir", "vert"), C("Yatay"),
        }),
        new Entry("Kutu", "Heyecan verici", "prism", "p14", 1250, "\uE739", new[]
        {
            C("Sağdan", "isInverted", "1"), C("Soldan", "dir", "r", "isInverted", "1"),
            C("Alttan", "dir", "u", "isInverted", "1"), C("Üstten", "dir", "d", "isInverted", "1"),
        }),
        new Entry("Tarak", "Heyecan verici", "comb", "p", 1000, "\uE8FD", HorizontalVertical),
        new Entry("Yakınlaştırma", "Heyecan verici", "warp", "p14", 1000, "\uE71E", new[]
        {
            C("İçe", "dir", "in"), C("Dışa"),
        }),
        new Entry("Rastgele", "Heyecan verici", "random", "p", 1000, "\uE8B1", new[] { C("Rastgele") }),

        new Entry("Kaydırma", "Dinamik içerik", "pan", "p14", 1000, "\uE7C2", new[]
        {
            C("Sağdan"), C("Soldan", "dir", "r"), C("Alttan", "dir", "u"), C("Üstten", "dir", "d"),
        }),
        new Entry("Dönme Dolap", "Dinamik içerik", "ferris", "p14", 2000, "\uE895", new[]
        {
            C("Sağdan", "dir", "l"), C("Soldan", "dir", "r"),
        }),
        new Entry("Taşıyıcı", "Dinamik içerik", "conveyor", "p14", 1600, "\uE8AB", new[]
        {
            C("Sağdan", "dir", "l"), C("Soldan", "dir", "r"),
        }),
        new Entry("Döndürme", "Dinamik içerik", "prism", "p14", 1250, "\uE7AD", new[]
        {
            C("Sağdan", "isContent", "1"), C("Soldan", "dir", "r", "isContent", "1"),
            C("Alttan", "dir", "u", "isContent", "1"), C("Üstten", "dir", "d", "isContent", "1"),
        }),
        new Entry("Pencere", "Dinamik içerik", "window", "p14", 1250, "\uE737", new[]
        {
            C("Dikey", "dir", "vert"), C("Yatay"),
        }),
        new Entry("Yörünge", "Dinamik içerik", "prism", "p14", 1250, "\uE895", new[]
        {
            C("Sağdan", "isContent", "1", "isInverted", "1"), C("Soldan", "dir", "r", "isContent", "1", "isInverted", "1"),
        }),
        new Entry("İçinden Uçma", "Dinamik içerik", "flythrough", "p14", 1000, "\uE709", new[]
        {
            C("İçe"), C("Dışa", "dir", "out"), C("İçe sıçrayarak", "hasBounce", "1"), C("Dışa sıçrayarak", "dir", "out", "hasBounce", "1"),
        }),
    };
}
