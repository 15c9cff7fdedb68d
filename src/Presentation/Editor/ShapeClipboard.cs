using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>
/// Boşluk panosu: kopyalanan şekiller iç panoya alınır; bir şekil kopyalanınca (tarayıcıdaki gibi)
/// panonun GERÇEK bir bitmap resmi de sistem panosuna konur — böylece aynı anda dış uygulamalarla da
/// yapıştırılabilir. Dış uygulamadan kopyalanan metin/resim/dosya da Ctrl+V'de uygulanır.
/// </summary>
public static class ShapeClipboard
{
    private static Shapes? _shapes;
    private static Slides? _slides;
    private static uint _windowsSequence;

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// İç panonun şekilleri aktif mi — ancak sonradan dış bir kopyalama yapılmadıysa (arada bir kopya
    /// varsa şekil yapıştırma devreye girmez; kullanıcı o kopyayı yapıştırır).
    /// </summary>
    public static bool HasShapes => _shapes is not null && WindowsClipboardUnchanged();

    public static bool HasSlides => _slides is not null;

    public static void CopyShapes(IEnumerable<XElement> shapes, SlidePart source, PptxDocument doc, System.Windows.Media.Imaging.BitmapSource? image)
    {
        // Deep copies, so later edits on the source slide do not change what is pasted.
        _shapes = new Shapes(shapes.Select(s => new XElement(s)).ToList(), source, doc, PasteCount: 0);
        // The clipboard holds either shapes or slides, never both.
        _slides = null;
        try
        {
            if (image is not null)
                System.Windows.Clipboard.SetImage(image);
            else
                System.Windows.Clipboard.Clear();
        }
        catch (COMException) { /* sistem panosu meşgul — sorun değil, iç pano yine de çalışır */ }
        // The sequence is read after this method's own clipboard write, so HasShapes turns false
        // only when another copy happens later.
        _windowsSequence = GetClipboardSequenceNumber();
    }

    public static void CopySlides(IEnumerable<SlidePart> slides, PptxDocument doc)
    {
        _slides = new Slides(slides.ToList(), doc);
        _shapes = null;
    }

    public static void Forget(PptxDocument doc)
    {
        // Drops the entries tied to a document, so no parts from it are pasted later.
        if (_shapes?.Document == doc) _shapes = null;
        if (_slides?.Document == doc) _slides = null;
    }

    private static bool WindowsClipboardUnchanged() => GetClipboardSequenceNumber() == _windowsSequence;

    /// <summary>İç panodaki şekillerin hedefe eklenmeye hazır kopyaları (her yapıştırmada kaydırılır).</summary>
    public static List<XElement> PrepareShapes(SlidePart target, PptxDocument targetDoc)
    {
        // Returns an empty list when nothing is copied, so callers need not check HasShapes first.
        if (_shapes is null) return [];
        // New ids start above the highest on the target slide; Renumber advances nextId across all
        // pasted elements so they stay unique.
        int nextId = ShapeOps.NextId(targetDoc.SlideRoot(target));
        int paste = _shapes.PasteCount + 1;
        // The record is replaced, so every later call sees the increased count.
        _shapes = _shapes with { PasteCount = paste };
        // Only a paste back onto the source slide is shifted, by 18 points times the paste count:
        // the third paste there lands 54 points right and down. Pasting onto another slide keeps
        // the copied position.
        double offset = ReferenceEquals(_shapes.Source, target) ? 18 * paste : 0; // Aynı slayta yapıştırmada büyüyen ofset
        var result = new List<XElement>();
        foreach (var src in _shapes.Elements)
        {
            var el = new XElement(src);
            ShapeOps.Renumber(el, ref nextId);
            ImportRelationships(el, _shapes.Source, target, targetDoc);
            if (offset > 0)
            {
                var xfrm = ShapeOps.Xfrm(el, create: false);
                var off = xfrm?.Element(Ooxml.A + "off");
                if (off is not null)
                {
                    // Missing x or y counts as 0 before the shift; a shape without an offset
                    // element is not moved.
                    off.SetAttributeValue("x", (Ooxml.AttrLong(off, "x") ?? 0) + Ooxml.Emu(offset));
                    off.SetAttributeValue("y", (Ooxml.AttrLong(off, "y") ?? 0) + Ooxml.Emu(offset));
                }
            }
            result.Add(el);
        }
        return result;
    }

    public static IReadOnlyList<SlidePart> CopiedSlides(PptxDocument doc) => _slides?.Document == doc ? _slides.Parts : [];
    public static PptxDocument? SlidesDocument => _slides?.Document;

    /// <summary>Parçanın r:embed/r:id bağlarını hedef parçaya getirir (aynı pakette paylaşılan parça,
    /// farklı pakette kopya olarak — imaj/grafik/diyagram gerçek parça eklenerek).</summary>
    public static void ImportRelationships(XElement element, OpenXmlPart source, OpenXmlPart target, PptxDocument targetDoc)
    {
        // Pasting on the source part itself needs no remapping; its ids already resolve there.
        if (ReferenceEquals(source, target)) return;
        bool samePackage = ReferenceEquals(source.OpenXmlPackage, target.OpenXmlPackage);
        var map = new Dictionary<string, string>();
        foreach (var attr in element.DescendantsAndSelf().SelectMany(e => e.Attributes()).Where(a => a.Name.Namespace == Ooxml.R).ToList())
        {
            string oldId = attr.Value;
            // Several attributes can point at the same relationship; the map keeps them on one new
            // id and stops the same image being copied twice.
            if (map.TryGetValue(oldId, out var existing)) { attr.Value = existing; continue; }
            string? newId = null;
            if (source.TryGetPartById(oldId, out var part))
            {
                // Inside one package the existing part is shared through a new relationship,
                // except chart and diagram parts, which are left to the branch below and so keep
                // their old ids here. Images from another package are copied as a real part.
                if (samePackage && part is not (ChartPart or DiagramDataPart or DiagramLayoutDefinitionPart or DiagramStylePart or DiagramColorsPart or DiagramPersistLayoutPart))
                    newId = target.CreateRelationshipToPart(part); // Chart relationship'lerinde ön-tanımlı hedef var — dokunma
                else if (part is ImagePart image)
                {
                    // Only slide, layout and master targets can receive a copied image; others
                    // leave the id as it is.
                    var copy = target switch
                    {
                        SlidePart s => s.AddImagePart(image.ContentType),
                        SlideLayoutPart l => l.AddImagePart(image.ContentType),
                        SlideMasterPart m => m.AddImagePart(image.ContentType),
                        _ => null,
                    };
                    if (copy is not null)
                    {
                        using (var stream = image.GetStream()) copy.FeedData(stream);
                        newId = target.GetIdOfPart(copy);
                    }
                }
            }
            else if (source.HyperlinkRelationships.FirstOrDefault(h => h.Id == oldId) is { } hyperlink)
                newId = target.AddHyperlinkRelationship(hyperlink.Uri, hyperlink.IsExternal).Id;
            else if (source.ExternalRelationships.FirstOrDefault(x => x.Id == oldId) is { } external)
                newId = target.AddExternalRelationship(external.RelationshipType, external.Uri).Id;
            // An id that resolves to no part, hyperlink or external relationship, or whose part is
            // not copied, is left unchanged.
            if (newId is not null) { map[oldId] = newId; attr.Value = newId; }
        }
    }

    /// <summary>Panodaki slaytların eklenmeye hazır yeni kopyaları — başka bir dosyadaysa gerçek paket
    /// bağlamıyla (tema/düzen) ayrı paketteki slaydın birebir aynı tipiyle eklenir. Tek işlemde atılır
    /// (çok seçimli kopya tek geri alınabilir adım).</summary>
    public static List<SlidePart> PasteSlides(PptxDocument target, int index)
    {
        var pasted = new List<SlidePart>();
        // All slides go in as one batch, so one undo removes the whole paste.
        target.Batch("Slayt yapıştır", () => PasteSlides(target, index, pasted));
        return pasted;
    }

    private static void PasteSlides(PptxDocument target, int index, List<SlidePart> pasted)
    {
        if (_slides is null) return;
        if (_slides.Document == target)
        {
            // Slides removed from the document since copying are skipped.
            foreach (var part in _slides.Parts.Where(p => target.IndexOf(p) >= 0))
            {
                var copy = target.DuplicateSlide(part);
                // Clamped so an index past the end puts the copy last.
                target.MoveSlides([copy], Math.Min(index + pasted.Count, target.Slides.Count - 1));
                pasted.Add(copy);
            }
        }
        else foreach (var part in _slides.Parts)
        {
            var sourceDoc = _slides.Document;
            var layoutName = sourceDoc.Xml(part.SlideLayoutPart).Root?.Element(Ooxml.P + "cSld") is { } c ? Ooxml.Attr(c, "name") ?? "" : "";
            // The layout is matched by name; with no match the first layout is used.
            var layout = target.Layouts.FirstOrDefault(l => l.Name == layoutName).Part ?? target.Layouts[0].Part;
            // index + pasted.Count keeps the pasted slides in their copied order.
            var created = target.AddSlide(layout, index + pasted.Count);
            var copyRoot = new XElement(sourceDoc.SlideRoot(part));
            // Relationships are added to the new slide before its XML is replaced, so the copied
            // ids resolve in the target.
            ImportRelationships(copyRoot, part, created, target);
            target.Edit("Slayt yapıştır", () => target.Xml(created).Root!.ReplaceWith(copyRoot), created);
            pasted.Add(created);
        }
    }

    /// <summary>Dış panoyu okur: bitmap (önce dosya listesi — Windows'ta kopyalanan dosyalar panoya resim
    /// olarak da konur, dosya kısayolu daha doğru — sonra resim), dosya yolları, metin.</summary>
    public static (System.Windows.Media.Imaging.BitmapSource? Image, string[] Files, string? Text) FromWindows()
    {
        try
        {
            // Türler: dosya listesi + resim + metin aynı anda var olabilir — Windows'ta dosya kopyalamak
            // panoya HEM dosyayı (CF_HDROP) HEM dosyanın küçük resmini (CF_BITMAP/DIB) koyar. Önce dosya
            // listesi denenince, resmi ucuz aşamada eleyebiliriz: dosya listesi yoksa CF_BITMAP'i çeviririz.
            if (System.Windows.Clipboard.ContainsFileDropList())
                return (null, System.Windows.Clipboard.GetFileDropList().Cast<string>().ToArray(), null);

            if (System.Windows.Clipboard.ContainsImage())
                return (System.Windows.Clipboard.GetImage(), [], null);

            if (System.Windows.Clipboard.ContainsText())
                return (null, [], System.Windows.Clipboard.GetText());
        }
        catch (COMException) { /* sistem panosu meşgul — sorun değil */ }
        return (null, [], null);
    }

    /// <summary>Bitmap'i geçici PNG'ye verir — dış resim panoları (ekran görüntüsü) dosyadan eklenir.</summary>
    public static string SaveTemp(System.Windows.Media.Imaging.BitmapSource image)
    {
        // A new GUID per file keeps each save from overwriting an earlier one.
        string path = Path.Combine(Path.GetTempPath(), $"zenmetix-yapistir-{Guid.NewGuid():N}.png");
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
        return path;
    }

    private sealed record Shapes(List<XElement> Elements, SlidePart Source, PptxDocument Document, int PasteCount);

    private sealed record Slides(List<SlidePart> Parts, PptxDocument Document);
}
