/*
 * Converts between the showPr element of the presentation properties part and this record. Read
 * falls back to the record's defaults when the part or the element is missing. It maps flag
 * attributes to booleans and the sldRg child to From and To. Write creates the part and a root
 * presentationPr if they are missing, then updates the flags and rebuilds the show-type and range
 * children.
 */
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// Slideshow settings stored in the presentation properties part. Writing
/// always touches the part, even when nothing changed.
/// </summary>
/// <param name="From">null = all slides.</param>
public sealed record ShowProperties(
    bool Loop = false,
    bool UseTimings = true,
    bool ShowAnimation = true,
    bool Kiosk = false,
    int? From = null,
    int? To = null)
{
    public static ShowProperties Read(PptxDocument doc)
    {
        var part = doc.Main.PresentationPropertiesPart;
        var show = part is not null ? doc.Xml(part).Root?.Element(Ooxml.P + "showPr") : null;
        // With no showPr, the result loops off, uses timings and animation, runs in present mode
        // and covers all slides.
        if (show is null) return new ShowProperties();

        var range = show.Element(Ooxml.P + "sldRg");
        return new ShowProperties(
            Loop: Ooxml.AttrBool(show, "loop") ?? false,
            UseTimings: Ooxml.AttrBool(show, "useTimings") ?? true,
            ShowAnimation: Ooxml.AttrBool(show, "showAnimation") ?? true,
            Kiosk: show.Element(Ooxml.P + "kiosk") is not null,
            From: range is null ? null : Ooxml.AttrInt(range, "st"),
            To: range is null ? null : Ooxml.AttrInt(range, "end"));
    }

    public void Write(PptxDocument doc)
    {
        var part = doc.Main.PresentationPropertiesPart ?? doc.Main.AddNewPart<PresentationPropertiesPart>();
        var xml = doc.Xml(part);
        if (xml.Root is null)    // new part has no document
            xml.Add(new XElement(Ooxml.P + "presentationPr",
                new XAttribute(XNamespace.Xmlns + "p", Ooxml.P.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "a", Ooxml.A.NamespaceName)));

        var root = xml.Root!;
        var show = root.Element(Ooxml.P + "showPr");

        // A value equal to the spec default is omitted.
        void Flag(string name, bool value, bool defaultValue)
        {
            // A flag at its default is removed, not written; for example, Loop false deletes an
            // existing loop="1" rather than writing "0".
            if (value == defaultValue) show?.Attribute(name)?.Remove();
            else show!.SetAttributeValue(name, value ? "1" : "0");
        }

        if (show is null)
        {
            // Only a newly created showPr gets showNarration; an existing one keeps its
            // attributes.
            show = new XElement(Ooxml.P + "showPr",
                new XAttribute("showNarration", "1"));
            root.AddFirst(show);
        }

        Flag("loop", Loop, defaultValue: false);
        Flag("useTimings", UseTimings, defaultValue: true);
        Flag("showAnimation", ShowAnimation, defaultValue: true);

        // The show-type and slide-range children replace whichever are there.
        show.Elements().Where(e => e.Name.LocalName is "present" or "browse" or "kiosk"
                                   or "sldAll" or "sldRg" or "custShow").Remove();

        var pv = new XElement(Ooxml.P + (Kiosk ? "kiosk" : "present"));
        // A range is written only when both bounds are set; From 3 with To null writes sldAll.
        var range = From is { } st && To is { } end
            ? new XElement(Ooxml.P + "sldRg", new XAttribute("st", st), new XAttribute("end", end))
            : new XElement(Ooxml.P + "sldAll");
        // AddFirst puts the show type first, then the range, ahead of any remaining children.
        show.AddFirst(pv, range);

        doc.Touch(part);
    }
}
