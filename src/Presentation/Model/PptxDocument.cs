using System.IO;
using System.Windows;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// The package is opened ONCE and every read parses a part once and caches it; saving serializes only the parts that
/// changed. The undo history is per part — a step stores the pre-change snapshot of exactly the parts the edit writes.
/// </summary>
public sealed partial class PptxDocument : IDisposable
{
    /// <summary>The package in memory, in whatever kind it arrived as; a template is converted to a plain deck the
    /// moment it opens, and Save decides the output kind from the file name (<c>.pptx</c> deck, <c>.potx</c> template,
    /// <c>.ppsx</c> slide show).</summary>
    private readonly MemoryStream _stream;
    /// <summary>
    /// The package is opened read-write over the in-memory stream, so edits never reach the source
    /// file until Save writes a new one.
    /// </summary>
    private readonly PresentationDocument _package;
    private IReadOnlyList<SlideRef>? _slidesCache;
    private XDocument? _slidesXml;

    /// <summary>
    /// Parsed XML per part; once a part is here, reads and writes go to this document, not to the
    /// part's stream, until Flush serializes it.
    /// </summary>
    private readonly Dictionary<OpenXmlPart, XDocument> _xml = [];
    /// <summary>
    /// Parts whose cached XML differs from the package stream; only these are written back on
    /// Flush.
    /// </summary>
    private readonly HashSet<OpenXmlPart> _dirty = [];
    private readonly LinkedList<Step> _undo = new();
    private readonly LinkedList<Step> _redo = new();
    /// <summary>
    /// Running total of the estimated bytes of every step on both stacks; kept in step by
    /// PushHistory, PopHistory and ClearSteps.
    /// </summary>
    private long _historyBytes;
    private int _batchDepth;

    /// <summary>How many steps stay executable, and how many are kept however far the history outgrows its byte budget.</summary>
    private const int MaxUndoSteps = 300, MinUndoSteps = 10;

    /// <summary>160 MB of parsed-XML snapshots; beyond it the oldest steps are evicted, down to <see cref="MinUndoSteps"/>.</summary>
    private const long MaxHistoryBytes = 160L * 1024 * 1024;

    /// <summary>An approximation of a snapshot's in-memory footprint: every text character at UTF-16 (2 bytes) plus a
    /// fixed overhead per element, attribute and other node, plus 64 bytes per snapshot.</summary>
    private static long EstimateBytes(XDocument xml)
    {
        // Despite the name this counts bytes: the 64 is the per-snapshot overhead, and text
        // lengths are doubled for UTF-16.
        long chars = 64;
        // Example: one element with a single 10-character attribute and a 5-character text node
        // gives 64 + 96 + (64 + 20) + (48 + 10) = 302.
        foreach (var node in xml.DescendantNodes())
        {
            switch (node)
            {
                case XElement e:
                    chars += 96;                                // element name + overhead
                    for (var a = e.FirstAttribute; a is not null; a = a.NextAttribute)
                        chars += 64 + a.Value.Length * 2;
                    break;
                case XText t:
                    chars += 48 + t.Value.Length * 2;
                    break;
                default:
                    chars += 48;
                    break;
            }
        }
        return chars;
    }

    private PptxDocument(byte[] bytes, bool fromTemplate)
    {
        _stream = new MemoryStream();
        _stream.Write(bytes);
        _stream.Position = 0;
        // Opening editable over the stream means every later Flush and Save writes into this same
        // MemoryStream.
        _package = PresentationDocument.Open(_stream, true);
        Kind = _package.DocumentType;
        // A template opened for a new deck becomes a plain presentation at once, so a later Save
        // never carries the template type by accident.
        if (fromTemplate && Kind != PresentationDocumentType.Presentation)
        {
            _package.ChangeDocumentType(PresentationDocumentType.Presentation);
            Kind = PresentationDocumentType.Presentation;
        }
    }

    // ---------------------------------------------------------------- lifecycle

    public static PptxDocument Open(string path)
    {
        // .ppt (the binary, pre-2007 format) is a compound file, not a ZIP — the package library would only report an
        // invalid package, so the user is told what to do instead.
        if (Path.GetExtension(path).Equals(".ppt", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Bu dosya PowerPoint'in eski biçiminde (.ppt). Zenmetix yalnızca .pptx dosyalarını açar; dosyayı PowerPoint'te .pptx olarak kaydedip yeniden deneyin.");
        byte[] bytes;
        // Reading the whole file up front releases the handle at once; the deck is then edited
        // entirely from memory.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) // a file open in PowerPoint stays readable
        {
            bytes = new byte[file.Length];
            file.ReadExactly(bytes);
        }
        // Only package-format failures are rewrapped with a user message; any other exception
        // passes through unchanged.
        try
        { return new PptxDocument(bytes, Path.GetExtension(path).Equals(".potx", StringComparison.OrdinalIgnoreCase)) { FilePath = path }; }
        catch (Exception ex) when (ex is DocumentFormat.OpenXml.Packaging.OpenXmlPackageException or InvalidDataException or FileFormatException or IOException)
        { throw new InvalidOperationException("Dosya açılamadı: geçerli bir PowerPoint (.pptx) dosyası değil ya da bozuk.", ex); }
    }

    public static PptxDocument FromTemplate(byte[] package) => new(package, fromTemplate: true);

    /// <summary>The kind the open package was last opened or saved as.</summary>
    public PresentationDocumentType Kind { get; private set; }

    public string? FilePath { get; set; }

    public PresentationPart Main => _package.PresentationPart!;

    /// <summary>The parsed presentation.xml root.</summary>
    public XElement Root => Xml(Main).Root!;

    /// <summary>
    /// The first read of a part parses its stream and caches it; later reads return the same
    /// XDocument, so in-place edits to it are what Flush later saves.
    /// </summary>
    public XDocument Xml(OpenXmlPart part)
    {
        if (_xml.TryGetValue(part, out var cached)) return cached;
        using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
        // An empty part stream yields a document with no root, so callers using Root! on such a
        // part will throw.
        return _xml[part] = stream.Length == 0 ? new XDocument() : XDocument.Load(stream);
    }

    /// <summary>
    /// Swaps in a temporary document until the returned object is disposed; the part is not marked
    /// dirty, so nothing of the preview reaches a save.
    /// </summary>
    public IDisposable PreviewXml(OpenXmlPart part, XDocument temporary)
    {
        var original = Xml(part);
        _xml[part] = temporary;
        return new Restore(() => _xml[part] = original);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>
    /// Every write must pass through here: Flush only serializes parts in the dirty set.
    /// </summary>
    public void Touch(OpenXmlPart part)
    {
        _dirty.Add(part);
        ChangeCount++;
        Changed?.Invoke(this, part);
    }

    /// <summary>Raised on every part mutation, with the part that changed.</summary>
    public event EventHandler<OpenXmlPart>? Changed;

    /// <summary>Swaps a part's cached XML for another document and marks the part changed; undo and redo restore
    /// snapshots through this.</summary>
    internal void Replace(OpenXmlPart part, XDocument xml)
    {
        _xml[part] = xml;
        Touch(part);
    }

    // ---------------------------------------------------------------- slides

    public System.Windows.Size SlideSize
    {
        get
        {
            var size = Root.Element(Ooxml.P + "sldSz");
            return new System.Windows.Size(Ooxml.Px(Ooxml.AttrLong(size, "cx") ?? 12_192_000), Ooxml.Px(Ooxml.AttrLong(size, "cy") ?? 6_858_000));
        }
    }

    public IReadOnlyList<SlideRef> Slides
    {
        get
        {
            // Undo and redo replace the main part's XDocument, so the cache is valid only while it
            // was built from this very instance.
            var mainXml = Xml(Main);   // the guard's reference — Xml may hand back a replaced document (see Replace)
            if (_slidesCache is not null && ReferenceEquals(_slidesXml, mainXml)) return _slidesCache;
            if (!ReferenceEquals(_slidesXml, mainXml))
            {
                if (_slidesXml is not null) _slidesXml.Changed -= OnMainXmlChanged;
                // Any change to the tree of presentation.xml clears the slide cache through this
                // handler, so in-place edits to sldIdLst are seen too.
                mainXml.Changed += OnMainXmlChanged;
                _slidesXml = mainXml;
            }
            var list = new List<SlideRef>();
            foreach (var entry in mainXml.Root?.Element(Ooxml.P + "sldIdLst")?.Elements(Ooxml.P + "sldId") ?? [])
            {
                var rid = entry.Attribute(Ooxml.R + "id")?.Value;
                // Entries whose relationship is missing or not a slide are skipped rather than
                // failing the whole list.
                if (rid is null || !Main.TryGetPartById(rid, out var part) || part is not SlidePart slide) continue;
                // A missing or unreadable id attribute is reported as 0.
                list.Add(new((uint)(Ooxml.AttrLong(entry, "id") ?? 0), rid, slide));
            }
            return _slidesCache = list.AsReadOnly();
        }
    }

    private void OnMainXmlChanged(object? sender, XObjectChangeEventArgs e) => _slidesCache = null;

    public XElement SlideRoot(SlidePart part) => Xml(part).Root!;
    public static SlideLayoutPart LayoutOf(SlidePart slide) => slide.SlideLayoutPart!;
    public static SlideMasterPart? MasterOf(SlidePart slide) => slide.SlideLayoutPart?.SlideMasterPart;
    /// <summary>
    /// Only an explicit show="0" hides a slide; a missing attribute means shown.
    /// </summary>
    public bool IsHidden(SlidePart slide) => Ooxml.AttrBool(SlideRoot(slide), "show") == false;

    private void Flush()
    {
        foreach (var part in _dirty)
        {
            // A dirty part with no cached XML has nothing to write and keeps its current stream.
            if (!_xml.TryGetValue(part, out var xml)) continue;
            // FileMode.Create truncates the part before writing, so a shorter document leaves no
            // stale tail.
            using var stream = part.GetStream(FileMode.Create, FileAccess.Write);
            xml.Save(stream, SaveOptions.DisableFormatting);
        }
        _dirty.Clear();
        _package.Save();
    }

    public void Save(string path)
    {
        var kind = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".potx" => PresentationDocumentType.Template,
            ".ppsx" => PresentationDocumentType.Slideshow,
            _ => PresentationDocumentType.Presentation,
        };
        // A failed write must leave the previous file bytes untouched: serialize first, then stage-and-swap.
        var bytes = SaveToBytes(kind);
        // The staging file sits next to the target so the move stays on one volume and replaces
        // the old file in one step.
        var staging = path + ".zenmetix-kayit";
        File.WriteAllBytes(staging, bytes);
        File.Move(staging, path, true);
        // After a .potx save the open package is still treated as a plain presentation, since
        // editing continues on a deck.
        Kind = Path.GetExtension(path).Equals(".ppsx", StringComparison.OrdinalIgnoreCase)
            ? PresentationDocumentType.Slideshow : PresentationDocumentType.Presentation;
    }

    /// <summary>
    /// The whole save, minus the disk write: the open package is flushed and serialized, then finished as a copy.
    /// </summary>
    public byte[] SaveToBytes(PresentationDocumentType type = PresentationDocumentType.Presentation) =>
        FinishPackage(FlushToBytes(), type);

    /// <summary>Sanitizes the slides' animations, writes every changed part and returns the package bytes.</summary>
    public byte[] FlushToBytes()
    {
        // Sanitizing may change a slide; touching it here makes sure the fix is written in the
        // same flush.
        foreach (var slide in Slides)
            if (Animations.Sanitize(SlideRoot(slide.Part)))
                Touch(slide.Part);

        Flush();
        // The stream holds the whole saved package after Flush, so its bytes are a complete .pptx.
        return _stream.ToArray();
    }

    /// <summary>
    /// Everything around a serialized package: unlisted slides purged, unused layouts purged, the package kind
    /// switched. Touches the package COPY, never the open one.
    /// </summary>
    public static byte[] FinishPackage(byte[] raw, PresentationDocumentType type = PresentationDocumentType.Presentation)
    {
        // The finishing steps run on a separate copy so that purged slides stay in the open
        // package and undo can restore them.
        using var staging = new MemoryStream(raw.Length);
        staging.Write(raw);
        staging.Position = 0;
        using (var package = PresentationDocument.Open(staging, true))
        {
            PurgeOrphans(package.PresentationPart!);
            MasterOps.PurgeLayouts(package.PresentationPart!);
            // The kind is switched only in the copy; the open package keeps its own type.
            if (package.DocumentType != type) package.ChangeDocumentType(type);
        }
        return staging.ToArray();
    }

    /// <summary>
    /// Reads presentation.xml from the stream, not from the cache, because this runs on a copy
    /// without the document's cached XML.
    /// </summary>
    private static void PurgeOrphans(PresentationPart main)
    {
        XDocument document;
        using (var stream = ((OpenXmlPart)main).GetStream(FileMode.Open, FileAccess.Read))
            document = XDocument.Load(stream);
        var used = document.Root!.Element(Ooxml.P + "sldIdLst")?.Elements(Ooxml.P + "sldId")
            .Select(e => (string?)e.Attribute(Ooxml.R + "id")).ToHashSet() ?? [];
        // ToList materializes the relationships first, since deleting parts while iterating
        // main.Parts would change the sequence.
        foreach (var pair in main.Parts
                     .Where(p => p.OpenXmlPart is SlidePart && !used.Contains(p.RelationshipId)).ToList())
            main.DeletePart(pair.RelationshipId);
    }

    /// <summary>
    /// Temp media files go first; they belong to this document alone and are useless once it
    /// closes.
    /// </summary>
    public void Dispose()
    {
        DeleteMediaFiles();
        _package.Dispose();
        _stream.Dispose();
    }
}
