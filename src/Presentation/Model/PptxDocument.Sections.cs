/*
 * Slide order, sections, layouts and presenter notes are all edited here as XML on cached parts.
 * Slide order is the sldIdLst of presentation.xml. Sections sit in a p14 extension of that same
 * file, and each section repeats the numeric ids of its slides. Most public operations run inside
 * Edit with Main as the snapshot target, so one undo puts presentation.xml back. InsertSlideId,
 * DeleteSlides, MoveSlides and RebuildSectionsFromOrder keep the section lists in step with the
 * slide list. Notes slides and the notes master are created on first use, and new parts get their
 * XML straight into _xml followed by Touch so that Flush writes them.
 */
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

public sealed partial class PptxDocument
{
    /// <summary>
    /// Marks the extLst ext element that holds the p14 sections; SectionList matches ext elements
    /// on this exact uri string.
    /// </summary>
    private const string SectionsUri = "{521415D9-36F7-43E2-AB2F-B90AF26B5E84}";

    /// <summary>
    /// Name and Id come from the section element's attributes, with an empty string when one is
    /// missing; SlideIds lists the sldId ids in the section's own order.
    /// </summary>
    public sealed record Section(string Name, string Id, IReadOnlyList<uint> SlideIds);

    /// <summary>
    /// Returns the sldIdLst element of presentation.xml and creates it when it is missing, so
    /// callers can add entries without checking for it first.
    /// </summary>
    private XElement SlideIdList()
    {
        var list = Root.Element(Ooxml.P + "sldIdLst");
        if (list is not null) return list;
        list = new XElement(Ooxml.P + "sldIdLst");
        // The list belongs right after the last master/notes/handout list, not merely after the masters —
        // PowerPoint refuses a presentation.xml with the lists out of schema order.
        var anchor = Root.Element(Ooxml.P + "handoutMasterIdLst") ?? Root.Element(Ooxml.P + "notesMasterIdLst")
                     ?? Root.Element(Ooxml.P + "sldMasterIdLst");
        // With no master, notes or handout list present, the new list goes first in the root.
        if (anchor is not null) anchor.AddAfterSelf(list);
        else Root.AddFirst(list);
        return list;
    }

    /// <summary>
    /// Gives the position in listed order, or -1 for a part that is not listed, such as a deleted
    /// slide whose part is still in the package.
    /// </summary>
    public int IndexOf(SlidePart part) => Slides.ToList().FindIndex(s => ReferenceEquals(s.Part, part));

    /// <summary>The slides panel's Add Slide.</summary>
    public SlidePart AddSlide(SlideLayoutPart layout, int index)
    {
        // Set inside the lambda; the return value below can use slide! because Edit runs the
        // action before it returns.
        SlidePart? slide = null;
        // Only Main is snapshotted. Undo restores the slide list without this slide; the new part
        // stays in the open package and PurgeOrphans drops it on save.
        Edit("Yeni slayt", () =>
        {
            // The new slide's body is a copy of the layout's placeholders (bar date, footer, slide number and
            // header), so it opens as an editable slide.
            slide = Main.AddNewPart<SlidePart>();
            // Adds the slide-to-layout relationship; the layout part is shared, not copied.
            slide.AddPart(layout);
            var tree = new XElement(Ooxml.P + "spTree",
                new XElement(Ooxml.P + "nvGrpSpPr", new XElement(Ooxml.P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
                    new XElement(Ooxml.P + "cNvGrpSpPr"), new XElement(Ooxml.P + "nvPr")),
                new XElement(Ooxml.P + "grpSpPr", EmptyGroupXfrm()));
            // The group shape's cNvPr takes id 1, so placeholder ids start at 2.
            var id = 2;
            foreach (var source in Ooxml.Drawables(Xml(layout).Root?.Element(Ooxml.P + "cSld")?.Element(Ooxml.P + "spTree")))
            {
                // The first child whose name starts with "nv" (nvSpPr, nvPicPr and similar) is
                // where nvPr/ph lives; layout shapes without a ph are skipped and not copied.
                var source2 = source.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("nv"));
                var sourcePh = Ooxml.Child(Ooxml.Child(source2, "nvPr"), "ph");
                if (sourcePh is not null && Ooxml.Attr(sourcePh, "type") is not ("dt" or "ftr" or "sldNum" or "hdr"))
                {
                    // Only type, idx, orient and sz are copied, and no spPr xfrm is written, so
                    // the slide placeholder takes its position and formatting from the layout
                    // through type and idx.
                    var ph = new XElement(Ooxml.P + "ph",
                        sourcePh.Attributes().Where(a => a.Name.LocalName is "type" or "idx" or "orient" or "sz"));
                    // PowerPoint treats empty placeholder cNvPr name as corrupt; generate stable Zenmetix-style names.
                    var phType = Ooxml.Attr(sourcePh, "type") ?? "obj";
                    var label = phType switch
                    {
                        "title" or "ctrTitle" => "Başlık",
                        "subTitle" => "Alt Başlık",
                        "pic" => "Resim Yer Tutucusu",
                        "chart" => "Grafik Yer Tutucusu",
                        "tbl" => "Tablo Yer Tutucusu",
                        _ => "İçerik Yer Tutucusu",
                    };
                    // The number is id - 1. A layout with a title and then a body gives ids 2 and
                    // 3, named "Başlık 1" and "İçerik Yer Tutucusu 2".
                    var placeholderName = label + " " + (id - 1);
                    tree.Add(new XElement(Ooxml.P + "sp",
                        new XElement(Ooxml.P + "nvSpPr",
                            new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id++), new XAttribute("name", placeholderName)),
                            new XElement(Ooxml.P + "cNvSpPr", new XElement(Ooxml.A + "spLocks", new XAttribute("noGrp", 1))),
                            new XElement(Ooxml.P + "nvPr", ph)),
                        new XElement(Ooxml.P + "spPr"), new XElement(Ooxml.P + "txBody",
                            new XElement(Ooxml.A + "bodyPr"), new XElement(Ooxml.A + "lstStyle"),
                            new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR"))))));
                }
            }
            var root = new XElement(Ooxml.P + "sld",
                new XAttribute(XNamespace.Xmlns + "a", Ooxml.A), new XAttribute(XNamespace.Xmlns + "r", Ooxml.R),
                new XAttribute(XNamespace.Xmlns + "p", Ooxml.P),
                new XElement(Ooxml.P + "cSld", tree), new XElement(Ooxml.P + "clrMapOvr", new XElement(Ooxml.A + "masterClrMapping")));
            // The new part has no stored content, so its XML is placed in the cache directly;
            // Touch then marks it dirty so Flush serializes it.
            _xml[slide] = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
            Touch(slide);
            // Runs after the slide has a relationship from Main, because InsertSlideId writes
            // Main.GetIdOfPart(slide) into the new sldId.
            InsertSlideId(slide, index);
        }, Main);
        return slide!;
    }

    /// <summary>
    /// A copy of the slide under a NEW part, placed right after it: the layout, images and other parts are shared,
    /// charts and diagram parts get copies of their own, and the presenter notes are written anew.
    /// </summary>
    public SlidePart DuplicateSlide(SlidePart source)
    {
        SlidePart? copy = null;
        // Read before the edit, from the source slide's notes part, which the copy does not share.
        var notes = NotesText(source);
        Edit("Slaydı çoğalt", () =>
        {
            copy = Main.AddNewPart<SlidePart>();
            // Relationships are re-added under the source's ids so that every r:id in the copied
            // XML still resolves. Layout, images and other parts are shared by reference.
            foreach (var rel in source.Parts)
            {
                if (rel.OpenXmlPart is NotesSlidePart) continue;   // the copy's own presenter notes, written below
                // Charts and diagram parts get copies of their own, so changes to the copy's chart
                // or diagram XML stay out of the source's parts.
                if (rel.OpenXmlPart is ChartPart chart)
                    CopyChart(chart, copy, rel.RelationshipId);
                else if (rel.OpenXmlPart is DiagramDataPart or DiagramLayoutDefinitionPart or DiagramStylePart
                         or DiagramColorsPart or DiagramPersistLayoutPart)
                    CopyPart(rel.OpenXmlPart, copy, rel.RelationshipId);
                else
                    copy.AddPart(rel.OpenXmlPart, rel.RelationshipId);
            }
            // Hyperlink and external relationships are recreated with the same ids for the same
            // reason: the copied XML refers to them by id.
            foreach (var rel in source.HyperlinkRelationships)
                copy.AddHyperlinkRelationship(rel.Uri, rel.IsExternal, rel.Id);
            foreach (var rel in source.ExternalRelationships)
                copy.AddExternalRelationship(rel.RelationshipType, rel.Uri, rel.Id);
            // Video, audio and media references point at the same media data under the same ids.
            foreach (var rel in source.DataPartReferenceRelationships)
            {
                // Each kind of media reference is re-added to the same MediaDataPart under its
                // original id, so p14:media and audioFile/videoFile links in the copy still
                // resolve.
                if (rel is VideoReferenceRelationship video)
                    copy.AddVideoReferenceRelationship((MediaDataPart)video.DataPart, video.Id);
                else if (rel is AudioReferenceRelationship audio)
                    copy.AddAudioReferenceRelationship((MediaDataPart)audio.DataPart, audio.Id);
                else if (rel is MediaReferenceRelationship media)
                    copy.AddMediaReferenceRelationship((MediaDataPart)media.DataPart, media.Id);
            }
            // A deep copy of the source's cached XML, so later edits to the copy never change the
            // source's tree.
            _xml[copy] = new XDocument(Xml(source));
            Touch(copy);
            // Lands right after the source. If the source is unlisted, IndexOf gives -1, and -1 +
            // 1 places the copy at the front.
            InsertSlideId(copy, IndexOf(source) + 1);
        }, Main);
        // Written after the edit without an undo step of its own; CreateNotes builds the copy's
        // own notes part here.
        if (!string.IsNullOrEmpty(notes)) SetNotesText(copy!, notes, recordUndo: false);
        return copy!;
    }

    /// <summary>
    /// The chart part is recreated under the same relationship id, and its stored stream is copied
    /// byte for byte. Its own child parts are then copied through CopyPart.
    /// </summary>
    private void CopyChart(ChartPart source, SlidePart target, string id)
    {
        var part = target.AddNewPart<ChartPart>(id);
        using (var stream = source.GetStream()) part.FeedData(stream);
        foreach (var rel in source.Parts)                            // style, color, the workbook
            CopyPart(rel.OpenXmlPart, part, rel.RelationshipId);
        foreach (var rel in source.ExternalRelationships)
            part.AddExternalRelationship(rel.RelationshipType, rel.Uri, rel.Id);
    }

    /// <summary>
    /// Copies a chart's or diagram's own part under the same relationship id; images and unknown parts are shared
    /// by reference rather than copied.
    /// </summary>
    private static void CopyPart(OpenXmlPart source, OpenXmlPartContainer target, string id)
    {
        // Each known chart or diagram part type gets a new part of the same type under the same
        // id. An EmbeddedPackagePart is only accepted under a ChartPart and throws
        // NotSupportedException anywhere else.
        OpenXmlPart added = source switch
        {
            EmbeddedPackagePart package => target is ChartPart embedding
                ? embedding.AddEmbeddedPackagePart(package.ContentType)
                : throw new NotSupportedException(),
            ChartStylePart => ((ChartPart)target).AddNewPart<ChartStylePart>(id),
            ChartColorStylePart => ((ChartPart)target).AddNewPart<ChartColorStylePart>(id),
            DiagramDataPart => ((SlidePart)target).AddNewPart<DiagramDataPart>(id),
            DiagramLayoutDefinitionPart => ((SlidePart)target).AddNewPart<DiagramLayoutDefinitionPart>(id),
            DiagramStylePart => ((SlidePart)target).AddNewPart<DiagramStylePart>(id),
            DiagramColorsPart => ((SlidePart)target).AddNewPart<DiagramColorsPart>(id),
            DiagramPersistLayoutPart => ((SlidePart)target).AddNewPart<DiagramPersistLayoutPart>(id),
            ImagePart image => target.AddPart(image, id),
            _ => target.AddPart(source, id),
        };
        // When AddPart hands back the source itself, the part is shared, and feeding data or
        // adding relationships would only repeat them on that same part.
        if (ReferenceEquals(added, source)) return;
        // The embedded workbook is added under a generated id; the chart XML refers to the source's id.
        if (source is EmbeddedPackagePart && target is ChartPart data && data.GetIdOfPart(added) != id)
            data.ChangeIdOfPart(added, id);
        // Copies the source part's stored bytes into the new part.
        using var stream = source.GetStream();
        added.FeedData(stream);
        // Parts the copied part points at (such as a diagram's images) are shared under the same ids.
        foreach (var rel in source.Parts)
            added.AddPart(rel.OpenXmlPart, rel.RelationshipId);
        // External relationships are recreated with their original ids so the copied part's
        // references resolve.
        foreach (var rel in source.ExternalRelationships)
            added.AddExternalRelationship(rel.RelationshipType, rel.Uri, rel.Id);
    }

    /// <summary>
    /// Lists a slide at the given position with a fresh id, and enters it into the section of the slide before it.
    /// </summary>
    private void InsertSlideId(SlidePart slide, int index)
    {
        // The next id is one above the highest listed id and never below 256. Ids 256, 257 and 300
        // give 301; an empty list gives DefaultIfEmpty(255) + 1 = 256; an entry with no id counts
        // as 0.
        var list = SlideIdList();
        var next = Math.Max(256u, list.Elements(Ooxml.P + "sldId").Select(e => (uint)(Ooxml.AttrLong(e, "id") ?? 0))
            .DefaultIfEmpty(255u).Max() + 1);
        // The r:id is the relationship from Main, so the slide must already be a child part of
        // Main.
        var entry = new XElement(Ooxml.P + "sldId", new XAttribute("id", next),
            new XAttribute(Ooxml.R + "id", Main.GetIdOfPart(slide)));
        var entries = list.Elements(Ooxml.P + "sldId").ToList();
        // A negative index puts the slide at the front, and an index past the end appends it.
        index = Math.Clamp(index, 0, entries.Count);
        if (index < entries.Count) entries[index].AddBeforeSelf(entry); else list.Add(entry);
        // A new slide joins the section of the slide before it — or the first section when it lands in front —
        // so no slide is left outside every section.
        var sectionList = SectionElements();
        // Decks without sections skip this, so no section list is created.
        if (sectionList.Count > 0)
        {
            // entries was read before the insert, so entries[index - 1] is the slide now directly
            // before the new one.
            var previous = index > 0 ? (uint?)(Ooxml.AttrLong(entries[index - 1], "id") ?? 0) : null;
            // If that slide belongs to no section, the last section takes the new slide; at the
            // front, the first section does.
            var owner = previous.HasValue
                ? sectionList.FirstOrDefault(s => SectionIds(s).Contains(previous.Value)) ?? sectionList[^1]
                : sectionList[0];
            var ownIds = Ooxml.Child(owner, "sldIdLst")!;
            var anchor = previous is null ? null
                : ownIds.Elements().FirstOrDefault(e => (uint)(Ooxml.AttrLong(e, "id") ?? 0) == previous.Value);
            var inserted = new XElement(Ooxml.P14 + "sldId", new XAttribute("id", next));
            // With no anchor (front position, or previous id missing from the owner), the entry
            // goes first in the owner's list.
            if (anchor is not null) anchor.AddAfterSelf(inserted); else ownIds.AddFirst(inserted);
        }
    }

    /// <summary>
    /// Takes the slides out of the slide list and their sections. The parts stay in the open package so undo can
    /// bring them back; the save drops every slide that is no longer listed (<see cref="PurgeOrphans"/>).
    /// </summary>
    public void DeleteSlides(IReadOnlyCollection<SlidePart> slides)
    {
        // An empty selection records no undo step.
        if (slides.Count == 0) return;
        Edit(slides.Count == 1 ? "Slaydı sil" : "Slaytları sil", () =>
        {
            // Collects the numeric slide ids so the matching section entries can be removed in a
            // second pass.
            var ids = new HashSet<uint>();
            foreach (var slide in slides)
            {
                var rid = Main.GetIdOfPart(slide);
                var entry = SlideIdList().Elements(Ooxml.P + "sldId")
                    .FirstOrDefault(e => e.Attribute(Ooxml.R + "id")?.Value == rid);
                // A slide that is not listed contributes no id and is simply skipped.
                if (entry is not null) ids.Add((uint)(Ooxml.AttrLong(entry, "id") ?? 0));
                entry?.Remove();
            }
            // Entries are removed from every section; a section can be left with no slides.
            foreach (var section in SectionElements())
                foreach (var entry in Ooxml.Child(section, "sldIdLst")?.Elements()
                             .Where(e => ids.Contains((uint)(Ooxml.AttrLong(e, "id") ?? 0))).ToList() ?? [])
                    entry.Remove();
        }, Main);
    }

    // ---------------------------------------------------------------- reorder / visibility

    /// <summary>Moves the slides, in the given order, to the position; their section entries follow them.</summary>
    public void MoveSlides(IReadOnlyList<SlidePart> slides, int index)
    {
        // Every slide passed in must be listed in sldIdLst, because the First call below throws
        // otherwise.
        Edit("Slaydı taşı", () =>
        {
            var list = SlideIdList();
            var entries = slides.Select(s => list.Elements(Ooxml.P + "sldId")
                .First(e => e.Attribute(Ooxml.R + "id")?.Value == Main.GetIdOfPart(s))).ToList();
            // The entries are removed before the index is applied, so the index counts only the
            // remaining slides. Moving [A] to 2 in A B C D leaves B C D and then gives B C A D.
            foreach (var entry in entries) entry.Remove();
            var rest = list.Elements(Ooxml.P + "sldId").ToList();
            index = Math.Clamp(index, 0, rest.Count);
            if (index < rest.Count) rest[index].AddBeforeSelf(entries); else list.Add(entries);
            // Section lists must follow: the moved slides join the section of the slide now before them.
            var sections = SectionElements();
            if (sections.Count > 0)
            {
                // The moved ids in the order given, which is also the order they now appear in the
                // list.
                var movedIds = entries.Select(m => (uint)(Ooxml.AttrLong(m, "id") ?? 0)).ToList();
                foreach (var section in sections)
                    foreach (var entry in Ooxml.Child(section, "sldIdLst")!.Elements()
                                 .Where(e => movedIds.Contains((uint)(Ooxml.AttrLong(e, "id") ?? 0))).ToList())
                        entry.Remove();
                // Reads Slides, which rebuilds itself because the change to Main's XML cleared the
                // cache.
                RebuildSectionsFromOrder(movedIds, index);
            }
        }, Main);
    }

    /// <summary>
    /// The slide parts themselves are the snapshot targets. show="0" hides a slide, and null
    /// removes the attribute, which IsHidden reads as shown.
    /// </summary>
    public void SetHidden(IEnumerable<SlidePart> slides, bool hidden)
    {
        var parts = slides.ToArray();
        Edit(hidden ? "Slaydı gizle" : "Slaydı göster",
            () =>
            {
                foreach (var slide in parts)
                    SlideRoot(slide).SetAttributeValue("show", hidden ? "0" : null);
            }, parts);
    }

    // ---------------------------------------------------------------- sections

    /// <summary>
    /// p14 sections live in an extension of presentation.xml; <paramref name="create"/> adds the extension when missing.
    /// </summary>
    private XElement? SectionList(bool create)
    {
        // Finds the ext element whose uri is SectionsUri; any other extensions are left alone.
        var ext = Root.Element(Ooxml.P + "extLst")?.Elements(Ooxml.P + "ext")
            .FirstOrDefault(e => Ooxml.Attr(e, "uri") == SectionsUri);
        if (ext is null && create)
        {
            var extensions = Root.Element(Ooxml.P + "extLst");
            // An extLst created here goes last in the root, and the sections ext goes first inside
            // it; the p14 prefix is declared on sectionLst.
            if (extensions is null) Root.Add(extensions = new XElement(Ooxml.P + "extLst"));
            extensions.AddFirst(ext = new XElement(Ooxml.P + "ext", new XAttribute("uri", SectionsUri),
                new XElement(Ooxml.P14 + "sectionLst", new XAttribute(XNamespace.Xmlns + "p14", Ooxml.P14))));
        }
        // Gives null when the extension is missing and create is false.
        return ext?.Element(Ooxml.P14 + "sectionLst");
    }

    /// <summary>
    /// An empty list when the deck has no sections, so callers can test Count.
    /// </summary>
    private List<XElement> SectionElements() => SectionList(false)?.Elements(Ooxml.P14 + "section").ToList() ?? [];

    /// <summary>
    /// A section without sldIdLst gives no ids; an entry without an id counts as 0.
    /// </summary>
    private static IEnumerable<uint> SectionIds(XElement section) =>
        Ooxml.Child(section, "sldIdLst")?.Elements().Select(e => (uint)(Ooxml.AttrLong(e, "id") ?? 0)) ?? [];

    /// <summary>
    /// Builds a new snapshot on each read; later edits do not change a list already returned.
    /// </summary>
    public IReadOnlyList<Section> Sections =>
        SectionElements().Select(s => new Section(Ooxml.Attr(s, "name") ?? "", Ooxml.Attr(s, "id") ?? "", SectionIds(s).ToList())).ToList();

    /// <summary>Starts a section at the slide; a deck without sections first gets a default one holding every slide.</summary>
    public void AddSection(int slideIndex, string name)
    {
        // A deck of 5 slides with AddSection(2, "B") gets "Varsayılan Bölüm" holding all five, and
        // then B takes slides 3 to 5 out of it.
        Edit("Bölüm ekle", () =>
        {
            // Slide ids in the current listed order; slideIndex indexes this list.
            var ids = Slides.Select(s => s.Id).ToList();
            var list = SectionList(true)!;
            var sections = list.Elements(Ooxml.P14 + "section").ToList();
            // With no sections yet, a first section takes every slide. At slideIndex 0 it gets the
            // caller's name, and nothing else is added.
            if (sections.Count == 0)
            {
                var first = new XElement(Ooxml.P14 + "section",
                    new XAttribute("name", slideIndex == 0 ? name : "Varsayılan Bölüm"),
                    new XAttribute("id", NewSectionId()),
                    new XElement(Ooxml.P14 + "sldIdLst", ids.Select(id => new XElement(Ooxml.P14 + "sldId", new XAttribute("id", id)))));
                list.Add(first);
                sections.Add(first);
                if (slideIndex == 0) return;
            }
            // An index past the last slide gives an empty section at the end of the list.
            uint? startId = slideIndex < ids.Count ? ids[slideIndex] : null;
            var section = new XElement(Ooxml.P14 + "section", new XAttribute("name", name), new XAttribute("id", NewSectionId()),
                new XElement(Ooxml.P14 + "sldIdLst"));
            if (startId is null)
            {
                list.Add(section);
                return;
            }
            // The new section takes the slide and everything after it in its current section.
            var owner = sections.First(s => SectionIds(s).Contains(startId.Value));
            // Takes the start slide and every entry after it in the owning section, keeping their
            // order.
            var moved = Ooxml.Child(owner, "sldIdLst")!.Elements()
                .SkipWhile(e => (uint)(Ooxml.AttrLong(e, "id") ?? 0) != startId.Value).ToList();
            foreach (var entry in moved) entry.Remove();
            Ooxml.Child(section, "sldIdLst")!.Add(moved);
            // Placed right after the section it split, so the section order still follows slide
            // order.
            owner.AddAfterSelf(section);
        }, Main);
    }

    public void RenameSection(string id, string name)
    {
        // An unknown id renames nothing, but Edit still records a step.
        Edit("Bölümü yeniden adlandır", () =>
            SectionElements().FirstOrDefault(s => Ooxml.Attr(s, "id") == id)?.SetAttributeValue("name", name), Main);
    }

    /// <summary>Removes a section; its slides join the section before it (the first section's go to the next one).
    /// The last section takes the section list with it.</summary>
    public void RemoveSection(string id)
    {
        Edit("Bölümü kaldır", () =>
        {
            var sections = SectionElements();
            var index = sections.FindIndex(s => Ooxml.Attr(s, "id") == id);
            // An unknown id leaves the sections untouched.
            if (index < 0) return;
            var section = sections[index];
            var entries = Ooxml.Child(section, "sldIdLst")!.Elements().ToList();
            if (sections.Count > 1)
            {
                // Slides go to the section before; the first section's slides go to the front of
                // the second.
                var heir = index > 0 ? sections[index - 1] : sections[1];
                // Copies of the entries are added because the originals leave with the removed
                // section.
                if (index > 0) Ooxml.Child(heir, "sldIdLst")!.Add(entries.Select(e => new XElement(e)));
                else Ooxml.Child(heir, "sldIdLst")!.AddFirst(entries.Select(e => new XElement(e)));
            }
            section.Remove();
            // Removing the last section removes the whole sections ext, so the deck reads as
            // having no sections again.
            if (SectionElements().Count == 0) SectionList(false)?.Parent?.Remove();
        }, Main);
    }

    /// <summary>
    /// A braced, upper-case GUID string for a section id.
    /// </summary>
    private static string NewSectionId() => "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";

    /// <summary>Re-enters moved slides into the section of the slide now before the first of them.</summary>
    private void RebuildSectionsFromOrder(List<uint> moved, int index)
    {
        // Uses the order after the move. The owner is chosen by the same rule as in InsertSlideId:
        // the section of the slide before the first moved one, the last section if that slide has
        // none, and the first section at the front.
        var order = Slides.Select(s => s.Id).ToList();
        var sections = SectionElements();
        var position = order.IndexOf(moved[0]);
        uint? previous = position > 0 ? order[position - 1] : null;
        var owner = previous.HasValue
            ? sections.FirstOrDefault(s => SectionIds(s).Contains(previous.Value)) ?? sections[^1]
            : sections[0];
        var ownIds = Ooxml.Child(owner, "sldIdLst")!;
        var anchor = previous is null ? null
            : ownIds.Elements().FirstOrDefault(e => (uint)(Ooxml.AttrLong(e, "id") ?? 0) == previous.Value);
        var entries = moved.Select(id => new XElement(Ooxml.P14 + "sldId", new XAttribute("id", id))).ToList();
        // The moved entries go in together, right after the preceding slide's entry, or first in
        // the owner's list.
        if (anchor is not null) anchor.AddAfterSelf(entries); else ownIds.AddFirst(entries);
    }

    /// <summary>
    /// An all-zero transform for the spTree group properties of new slides, notes slides and notes
    /// masters.
    /// </summary>
    private static XElement EmptyGroupXfrm() => new(Ooxml.A + "xfrm",
        new XElement(Ooxml.A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
        new XElement(Ooxml.A + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0)),
        new XElement(Ooxml.A + "chOff", new XAttribute("x", 0), new XAttribute("y", 0)),
        new XElement(Ooxml.A + "chExt", new XAttribute("cx", 0), new XAttribute("cy", 0)));

    // ---------------------------------------------------------------- slide layout

    /// <summary>Points the slides at another layout: each slide placeholder takes over a matching layout placeholder's
    /// type and index and drops its own position, and layout placeholders nobody claimed are added.</summary>
    public void ChangeLayout(IEnumerable<SlidePart> slides, SlideLayoutPart layout)
    {
        var parts = slides.ToArray();
        // Read once, outside the edit; every selected slide is matched against the same layout
        // placeholders.
        var layoutTree = Xml(layout).Root?.Element(Ooxml.P + "cSld")?.Element(Ooxml.P + "spTree");
        // A layout's own date/footer/page-number placeholders hold LAYOUT-LEVEL settings: copying one
        // onto a slide doubles PowerPoint's footer row.
        var layoutPhs = Ooxml.Drawables(layoutTree)
            .Select(s => (s, ph: Ooxml.Child(Ooxml.Child(s.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("nv")), "nvPr"), "ph")!))
            .Where(x => x.ph is not null && Ooxml.Attr(x.ph, "type") is not ("dt" or "ftr" or "sldNum" or "hdr")).ToList();
        // The old layout relationships are not part of any XML snapshot, so they are recorded here
        // for the revert delegate; the reapply delegate points the slides at the new layout again.
        var previous = parts.ToDictionary(p => p, p => p.SlideLayoutPart!);
        Edit("Slayt düzeni",
            () =>
            {
                foreach (var slide in parts)
                {
                    // The slide must have cSld/spTree, because the null-forgiving accesses assume
                    // both are there.
                    var tree = SlideRoot(slide).Element(Ooxml.P + "cSld")!.Element(Ooxml.P + "spTree")!;
                    // One layout placeholder serves ONE slide placeholder. Matching by type alone handed two slide
                    // placeholders the layout's only body box.
                    var used = new HashSet<XElement>();
                    foreach (var shape in Ooxml.Drawables(tree).ToList())
                    {
                        var ph = Ooxml.Child(Ooxml.Child(shape.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("nv")), "nvPr"), "ph");
                        if (ph is null) continue;
                        var type = Ooxml.Attr(ph, "type") ?? "obj";
                        var title = type is "title" or "ctrTitle";
                        // A title or ctrTitle matches either title type. Any other placeholder
                        // needs the same type (two missing types count as equal) and either the
                        // same idx or no idx of its own. A body with idx 1 matches a layout body
                        // with idx 1, but not one with idx 13.
                        var exact = layoutPhs.FirstOrDefault(l => !used.Contains(l.ph) && (title
                            ? Ooxml.Attr(l.ph, "type") is "title" or "ctrTitle"
                            : Ooxml.Attr(l.ph, "type") == Ooxml.Attr(ph, "type")
                              && (Ooxml.Attr(l.ph, "idx") == Ooxml.Attr(ph, "idx") || Ooxml.Attr(ph, "idx") is null)));
                        // Without an exact match, a body-like slide placeholder takes the first free body box.
                        if (exact.ph is null)
                            exact = layoutPhs.FirstOrDefault(l => !used.Contains(l.ph) && !title
                                && Ooxml.Attr(l.ph, "type") is null or "obj" or "body"
                                && type is "obj" or "body" or "subTitle");
                        // On a match, type and idx are copied, and a null value removes the
                        // attribute. The xfrm is removed so the position comes from the layout.
                        // Unmatched slide placeholders keep their own attributes and position.
                        if (exact.ph is not null)
                        {
                            used.Add(exact.ph);
                            ph.SetAttributeValue("type", Ooxml.Attr(exact.ph, "type"));
                            ph.SetAttributeValue("idx", Ooxml.Attr(exact.ph, "idx"));
                            Ooxml.Child(shape, "spPr")?.Element(Ooxml.A + "xfrm")?.Remove();
                        }
                    }
                    // One above the highest cNvPr id on the slide, or 2 when none is found, so the
                    // added placeholders never reuse an id.
                    var nextId = tree.Descendants().Where(e => e.Name.LocalName == "cNvPr")
                        .Select(e => Ooxml.AttrInt(e, "id") ?? 0).DefaultIfEmpty(1).Max() + 1;
                    // Each layout placeholder no slide placeholder claimed becomes a new empty
                    // placeholder named "Yer Tutucu n" after its id.
                    foreach (var (source, sourcePh) in layoutPhs.Where(l => !used.Contains(l.ph)))
                        tree.Add(new XElement(Ooxml.P + "sp",
                            new XElement(Ooxml.P + "nvSpPr",
                                new XElement(Ooxml.P + "cNvPr", new XAttribute("id", nextId++), new XAttribute("name", $"Yer Tutucu {nextId - 1}")),
                                new XElement(Ooxml.P + "cNvSpPr", new XElement(Ooxml.A + "spLocks", new XAttribute("noGrp", 1))),
                                new XElement(Ooxml.P + "nvPr", new XElement(Ooxml.P + "ph", sourcePh.Attributes()
                                    .Where(a => a.Name.LocalName is "type" or "idx" or "orient" or "sz")))),
                            new XElement(Ooxml.P + "spPr"),
                            new XElement(Ooxml.P + "txBody", new XElement(Ooxml.A + "bodyPr"),
                                new XElement(Ooxml.A + "lstStyle"),
                                new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR"))))));
                    // Runs inside the action, so the relationship change happens in the same step
                    // as the XML changes.
                    RepointSlide(slide, layout);
                }
            },
            () => { foreach (var (slide, original) in previous) RepointSlide(slide, original); },
            () => { foreach (var slide in parts) RepointSlide(slide, layout); },
            parts);
    }

    /// <summary>
    /// Every layout of every slide master, with its name.
    /// </summary>
    public IReadOnlyList<(SlideLayoutPart Part, string Name)> Layouts
    {
        get
        {
            // Layouts come in master order and then in each master's sldLayoutIdLst order; entries
            // whose r:id does not resolve to a layout are skipped.
            var list = new List<(SlideLayoutPart, string)>();
            foreach (var master in Main.SlideMasterParts)
            foreach (var entry in Xml(master).Root?.Element(Ooxml.P + "sldLayoutIdLst")?.Elements(Ooxml.P + "sldLayoutId") ?? [])
            {
                var rid = entry.Attribute(Ooxml.R + "id")?.Value;
                if (rid is null || !master.TryGetPartById(rid, out var part) || part is not SlideLayoutPart layout) continue;
                // The name comes from the layout's cSld name, or "Düzen" when it has none.
                list.Add((layout, Ooxml.Attr(Xml(layout).Root?.Element(Ooxml.P + "cSld"), "name") ?? "Düzen"));
            }
            return list;
        }
    }

    // ---------------------------------------------------------------- speaker notes & render support

    public string NotesText(SlidePart slide)
    {
        // A slide with no notes part gives an empty string.
        var notes = slide.NotesSlidePart;
        if (notes is null) return "";
        var body = NotesBody(notes);
        return body is null ? ""
            : string.Join("\n", body.Elements(Ooxml.A + "p")
                .Select(p => string.Concat(p.Elements().Select(e => e.Name.LocalName switch
                {
                    "r" or "fld" => e.Element(Ooxml.A + "t")?.Value ?? "",
                    "br" => "\u000B",
                    _ => "",
                }))));
    }

    /// <summary>
    /// The first placeholder whose type is body, or which has no type (read as body), holds the
    /// notes text.
    /// </summary>
    private XElement? NotesBody(NotesSlidePart notes) => Ooxml.Drawables(Xml(notes).Root?.Element(Ooxml.P + "cSld")?.Element(Ooxml.P + "spTree"))
        .FirstOrDefault(s =>
        {
            // The same "nv" child lookup as elsewhere, used to find nvPr/ph on any kind of
            // drawable.
            var ph = Ooxml.Child(Ooxml.Child(s.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("nv")), "nvPr"), "ph");
            return ph is not null && (Ooxml.Attr(ph, "type") ?? "body") == "body";
        })?.Element(Ooxml.P + "txBody");

    /// <summary>
    /// Replaces the slide's presenter notes, one paragraph per line. A slide without notes gets a notes part — and a
    /// deck without a notes master gets one — on first use.
    /// </summary>
    public void SetNotesText(SlidePart slide, string text, bool recordUndo = true)
    {
        // Unchanged text records no step and creates no notes part.
        if (NotesText(slide) == text) return;
        NotesSlidePart? notes = null;
        // Called only after notes is assigned below, which is why it can use notes!.
        void Write()
        {
            var body = NotesBody(notes!);
            if (body is null) return;
            // Only the paragraphs are replaced; bodyPr and lstStyle stay as they were.
            foreach (var old in body.Elements(Ooxml.A + "p").ToList()) old.Remove();
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                body.Add(new XElement(Ooxml.A + "p",
                    line.Split('\u000B').Select((piece, i) => new object?[]
                    {
                        i > 0 ? new XElement(Ooxml.A + "br", new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR"))) : null,
                        piece.Length > 0 ? new XElement(Ooxml.A + "r", new XElement(Ooxml.A + "rPr", new XAttribute("lang", "tr-TR")),
                            new XElement(Ooxml.A + "t", piece)) : null,
                    }),
                    new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR"))));
        }
        // A notes part created here is outside the undo snapshot. Edit then snapshots the new
        // part's XML before Write fills it.
        notes = slide.NotesSlidePart ?? CreateNotes(slide);
        // Without undo, the part is still marked dirty and the document counts as changed.
        if (recordUndo) Edit("Notlar", Write, notes);
        else { Write(); Touch(notes); _isDirty = true; }
    }

    private NotesSlidePart CreateNotes(SlidePart slide)
    {
        // Builds one notes-slide placeholder; the slide image gets no txBody, and the body gets
        // one empty paragraph.
        XElement Placeholder(int id, string name, string type, int? idx, bool text) => new(Ooxml.P + "sp",
            new XElement(Ooxml.P + "nvSpPr",
                new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)),
                new XElement(Ooxml.P + "cNvSpPr", new XElement(Ooxml.A + "spLocks", new XAttribute("noGrp", 1))),
                new XElement(Ooxml.P + "nvPr", new XElement(Ooxml.P + "ph", new XAttribute("type", type),
                    idx is null ? null : new XAttribute("idx", idx)))),
            new XElement(Ooxml.P + "spPr"),
            text ? new XElement(Ooxml.P + "txBody", new XElement(Ooxml.A + "bodyPr"), new XElement(Ooxml.A + "lstStyle"),
                new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR")))) : null);

        // One notes master serves every notes slide, and it is created only for the first one.
        var master = Main.NotesMasterPart ?? CreateNotesMaster();
        var part = slide.AddNewPart<NotesSlidePart>();
        part.AddPart(master);
        // The link back to the slide; the slide itself already owns the notes part through
        // AddNewPart.
        part.AddPart(slide);                                        // the presenter view's link back to the slide
        var root = new XElement(Ooxml.P + "notes",
            new XAttribute(XNamespace.Xmlns + "a", Ooxml.A), new XAttribute(XNamespace.Xmlns + "r", Ooxml.R), new XAttribute(XNamespace.Xmlns + "p", Ooxml.P),
            new XElement(Ooxml.P + "cSld", new XElement(Ooxml.P + "spTree",
                new XElement(Ooxml.P + "nvGrpSpPr", new XElement(Ooxml.P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
                    new XElement(Ooxml.P + "cNvGrpSpPr"), new XElement(Ooxml.P + "nvPr")),
                new XElement(Ooxml.P + "grpSpPr", EmptyGroupXfrm()),
                Placeholder(2, "Slayt Resmi Yer Tutucusu 1", "sldImg", null, false),
                Placeholder(3, "Not Yer Tutucusu 2", "body", 1, true))),
            new XElement(Ooxml.P + "clrMapOvr", new XElement(Ooxml.A + "masterClrMapping")));
        // The new part has no stored content, so its XML goes into the cache and Touch marks it
        // for Flush.
        _xml[part] = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
        Touch(part);
        return part;
    }

    /// <summary>
    /// The notes master: a theme copied from the first slide master's, the background reference, clrMap and both
    /// placeholder boxes. presentation.xml gets its notesMasterIdLst right after the slide master list, where the
    /// schema puts it, and a notesSz when it has none.
    /// </summary>
    private NotesMasterPart CreateNotesMaster()
    {
        // q is the box height; the boxes carry their own xfrm because the master is where
        // positions come from.
        XElement Box(int id, string name, string type, int? idx, long x, long y, long w, long q, bool text) => new(Ooxml.P + "sp",
            new XElement(Ooxml.P + "nvSpPr",
                new XElement(Ooxml.P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)),
                new XElement(Ooxml.P + "cNvSpPr", new XElement(Ooxml.A + "spLocks", new XAttribute("noGrp", 1))),
                new XElement(Ooxml.P + "nvPr", new XElement(Ooxml.P + "ph", new XAttribute("type", type),
                    idx is null ? null : new XAttribute("idx", idx)))),
            new XElement(Ooxml.P + "spPr", new XElement(Ooxml.A + "xfrm", new XElement(Ooxml.A + "off", new XAttribute("x", x), new XAttribute("y", y)),
                new XElement(Ooxml.A + "ext", new XAttribute("cx", w), new XAttribute("cy", q))), new XElement(Ooxml.A + "prstGeom",
                new XAttribute("prst", "rect"), new XElement(Ooxml.A + "avLst"))),
            text ? new XElement(Ooxml.P + "txBody", new XElement(Ooxml.A + "bodyPr"), new XElement(Ooxml.A + "lstStyle"),
                new XElement(Ooxml.A + "p", new XElement(Ooxml.A + "endParaRPr", new XAttribute("lang", "tr-TR")))) : null);

        var master = Main.AddNewPart<NotesMasterPart>();
        var theme = master.AddNewPart<ThemePart>();
        // The first slide master's theme, else the presentation theme; with neither, the new theme
        // part gets no data.
        var source = Main.SlideMasterParts.FirstOrDefault()?.ThemePart ?? Main.ThemePart;
        if (source is not null)
        {
            using (var stream = source.GetStream()) theme.FeedData(stream);
            // The theme's child parts are shared under the same ids so the copied theme XML still
            // resolves.
            foreach (var rel in source.Parts)                       // images the theme points at
                theme.AddPart(rel.OpenXmlPart, rel.RelationshipId);
            foreach (var rel in source.ExternalRelationships)
                theme.AddExternalRelationship(rel.RelationshipType, rel.Uri, rel.Id);
        }
        var slideSize = Root.Element(Ooxml.P + "notesSz");
        // Defaults are 6,858,000 by 9,144,000 EMU, a 7.5 by 10 inch portrait page.
        var cx = Ooxml.AttrLong(slideSize, "cx") ?? 6_858_000;
        var cy = Ooxml.AttrLong(slideSize, "cy") ?? 9_144_000;
        // Nine levels, each indented 457,200 EMU (half an inch) more than the one before, so level
        // 3 sits at 914,400. sz 1200 is 12 pt in hundredths of a point.
        var style = new XElement(Ooxml.P + "notesStyle",
            Enumerable.Range(1, 9).Select(i => new XElement(Ooxml.A + $"lvl{i}pPr", new XAttribute("marL", (i - 1) * 457200),
                new XAttribute("algn", "l"), new XElement(Ooxml.A + "defRPr", new XAttribute("sz", 1200),
                    new XElement(Ooxml.A + "solidFill", new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "tx1"))),
                    new XElement(Ooxml.A + "latin", new XAttribute("typeface", "+mn-lt"))))));
        // With the default size, the slide image sits at (857250, 762000) sized 5143500 by
        // 3429000, and the body at (685800, 4572000) sized 5486400 by 3429000.
        var root = new XElement(Ooxml.P + "notesMaster",
            new XAttribute(XNamespace.Xmlns + "a", Ooxml.A), new XAttribute(XNamespace.Xmlns + "r", Ooxml.R), new XAttribute(XNamespace.Xmlns + "p", Ooxml.P),
            new XElement(Ooxml.P + "cSld",
                new XElement(Ooxml.P + "bg", new XElement(Ooxml.P + "bgRef", new XAttribute("idx", 1001), new XElement(Ooxml.A + "schemeClr", new XAttribute("val", "bg1")))),
                new XElement(Ooxml.P + "spTree",
                    new XElement(Ooxml.P + "nvGrpSpPr", new XElement(Ooxml.P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
                        new XElement(Ooxml.P + "cNvGrpSpPr"), new XElement(Ooxml.P + "nvPr")),
                    new XElement(Ooxml.P + "grpSpPr", EmptyGroupXfrm()),
                    Box(2, "Slayt Resmi Yer Tutucusu 1", "sldImg", null, cx / 8, cy / 12, cx * 3 / 4, cy * 3 / 8, false),
                    Box(3, "Not Yer Tutucusu 2", "body", 1, cx / 10, cy / 2, cx * 4 / 5, cy * 3 / 8, true))),
            new XElement(Ooxml.P + "clrMap", new XAttribute("bg1", "lt1"), new XAttribute("tx1", "dk1"), new XAttribute("bg2", "lt2"), new XAttribute("tx2", "dk2"),
                Enumerable.Range(1, 6).Select(i => new XAttribute($"accent{i}", $"accent{i}")),
                new XAttribute("hlink", "hlink"), new XAttribute("folHlink", "folHlink")),
            style);
        // The master's XML goes straight into the cache; Touch makes Flush write it.
        _xml[master] = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
        Touch(master);
        var idList = new XElement(Ooxml.P + "notesMasterIdLst",
            new XElement(Ooxml.P + "notesMasterId", new XAttribute(Ooxml.R + "id", Main.GetIdOfPart(master))));
        // Any existing notesMasterIdLst is removed first, so the file keeps exactly one, pointing
        // at this master.
        Root.Element(Ooxml.P + "notesMasterIdLst")?.Remove();
        var masters = Root.Element(Ooxml.P + "sldMasterIdLst");
        if (masters is not null) masters.AddAfterSelf(idList);
        else Root.AddFirst(idList);
        // The notesSz is added after sldSz, and only when sldSz exists.
        if (Root.Element(Ooxml.P + "notesSz") is null)
            Root.Element(Ooxml.P + "sldSz")?.AddAfterSelf(new XElement(Ooxml.P + "notesSz", new XAttribute("cx", cx), new XAttribute("cy", cy)));
        // presentation.xml changed here (the id list and maybe notesSz), so Main is marked dirty
        // too.
        Touch(Main);
        return master;
    }
}
