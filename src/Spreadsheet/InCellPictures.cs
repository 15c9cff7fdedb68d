/*
 * Keeps the pictures Excel stores inside cells, one set per loaded workbook. Load opens the saved
 * package bytes and follows each cell value-metadata entry through the rich-value parts to an
 * image. It registers the image bytes keyed by the 1-based value-metadata index, and For looks
 * them up again. Cells carry that index through a ClosedXML property reached by reflection, which
 * MetaIndex and SetMetaIndex read and write. Bytes and Picture answer only for cells that still
 * hold a picture value, while CopyPictures, ClearForeign and HideStale move, drop or temporarily
 * detach cell indexes.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Pictures Excel places inside a cell. ClosedXML keeps only the cell's
/// value-metadata index; the picture bytes are read here from the rich-value
/// parts of the package, keyed by that index, so the cell can show its picture.
/// </summary>
public sealed class InCellPictures
{
    /// <summary>
    /// Entries are tied to the workbook object's lifetime and go away when that workbook is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<IXLWorkbook, InCellPictures> All = new();

    /// <summary>
    /// Resolved once; when the type or property is not found this is null, so MetaIndex always
    /// answers null and SetMetaIndex does nothing.
    /// </summary>
    private static readonly PropertyInfo? MetaProperty =
        typeof(XLWorkbook).Assembly.GetType("ClosedXML.Excel.XLCell")?
            .GetProperty("ValueMetaIndex", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace RichData = "http://schemas.microsoft.com/office/spreadsheetml/2017/richdata";
    private static readonly XNamespace RichValueRel = "http://schemas.microsoft.com/office/spreadsheetml/2022/richvaluerel";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// A null entry records a failed decode so the same picture is not decoded again.
    /// </summary>
    private readonly Dictionary<uint, BitmapSource> _bitmaps = new();
    private readonly Dictionary<uint, byte[]> _bytes;

    private InCellPictures(Dictionary<uint, byte[]> bytes) => _bytes = bytes;

    public static InCellPictures? For(IXLWorkbook workbook) =>
        All.TryGetValue(workbook, out var pictures) ? pictures : null;

    public int Count => _bytes.Count;

    internal static uint? MetaIndex(IXLCell cell)
    {
        // A failure inside the property getter arrives as TargetInvocationException and is treated
        // as no index.
        try { return MetaProperty?.GetValue(cell) as uint?; }
        catch (TargetInvocationException) { return null; }
    }

    internal static void SetMetaIndex(IXLCell cell, uint? value)
    {
        try { MetaProperty?.SetValue(cell, value); }
        catch (TargetInvocationException) { }
    }

    public byte[]? Bytes(IXLCell cell)
    {
        // All three checks must pass, so a cell later overwritten with ordinary data yields null
        // even though its index remains.
        if (MetaIndex(cell) is not { } index || !_bytes.TryGetValue(index, out var bytes) || !IsPictureValue(cell))
        {
            return null;
        }

        return bytes;
    }

    /// <summary>
    /// Decoded once per picture and cached; a picture that fails to decode
    /// is remembered as null.
    /// </summary>
    public BitmapSource? Picture(IXLCell cell)
    {
        if (MetaIndex(cell) is not { } index || !_bytes.TryGetValue(index, out var bytes) || !IsPictureValue(cell))
        {
            return null;
        }

        if (_bitmaps.TryGetValue(index, out var cached))
        {
            return cached;
        }

        BitmapSource? bitmap = null;
        try
        {
            // Only the listed exception types are caught; any other propagates and nothing is
            // cached for that index.
            bitmap = PictureLayer.Decode(bytes, MaxDisplaySide);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or IOException)
        {
        }

        _bitmaps[index] = bitmap;
        return bitmap;
    }

    private const int MaxDisplaySide = 640;

    /// <summary>
    /// A picture cell shows in ClosedXML as an error-typed cell without a formula; a formula that
    /// returns an error does not count.
    /// </summary>
    private static bool IsPictureValue(IXLCell cell) =>
        cell.DataType == XLDataType.Error && !cell.HasFormula;

    /// <summary>
    /// Copies within one workbook carry the value index along, so a copied
    /// cell keeps its picture.
    /// </summary>
    public static void CopyPictures(IXLRange source, IXLCell targetTopLeft)
    {
        // Indexes only mean something in the workbook whose package they came from, and only if
        // that workbook has pictures registered.
        if (!ReferenceEquals(source.Worksheet.Workbook, targetTopLeft.Worksheet.Workbook)
            || For(source.Worksheet.Workbook) is null)
        {
            return;
        }

        var rows = source.RowCount();
        var columns = source.ColumnCount();
        for (var r = 1; r <= rows; r++)
        {
            for (var c = 1; c <= columns; c++)
            {
                if (MetaIndex(source.Cell(r, c)) is { } index && IsPictureValue(source.Cell(r, c)))
                {
                    // Source cell (r, c) lands r-1 rows and c-1 columns from the target's
                    // top-left; for example, source row 2, column 1 with target E5 goes to E6.
                    // Only the index is written here.
                    SetMetaIndex(targetTopLeft.Worksheet.Cell(targetTopLeft.Address.RowNumber + r - 1,
                        targetTopLeft.Address.ColumnNumber + c - 1), index);
                }
            }
        }
    }

    /// <summary>
    /// Picture cells copied from another workbook are cleared in the target,
    /// since their value index means nothing there.
    /// </summary>
    public static void ClearForeign(IXLRange source, IXLCell targetTopLeft)
    {
        // Runs only for the opposite case to CopyPictures: a different target workbook, with
        // pictures registered for the source.
        if (ReferenceEquals(source.Worksheet.Workbook, targetTopLeft.Worksheet.Workbook)
            || For(source.Worksheet.Workbook) is not { } pictures)
        {
            return;
        }

        var rows = source.RowCount();
        var columns = source.ColumnCount();
        for (var r = 1; r <= rows; r++)
        {
            for (var c = 1; c <= columns; c++)
            {
                // Bytes applies the picture-value test, so only source cells that really show a
                // picture are cleared in the target.
                if (pictures.Bytes(source.Cell(r, c)) is null)
                {
                    continue;
                }

                var target = targetTopLeft.Worksheet.Cell(targetTopLeft.Address.RowNumber + r - 1,
                    targetTopLeft.Address.ColumnNumber + c - 1);
                // Both the index and the contents are removed, leaving the target cell empty.
                SetMetaIndex(target, null);
                target.Clear(XLClearOptions.Contents);
            }
        }
    }

    /// <summary>
    /// Detaches the value index from cells that no longer hold a picture
    /// value; disposing the result puts the indexes back.
    /// </summary>
    public static IDisposable? HideStale(IXLWorkbook workbook)
    {
        if (For(workbook) is null || MetaProperty is null)
        {
            return null;
        }

        var hidden = new List<(IXLCell Cell, uint Index)>();
        foreach (var sheet in workbook.Worksheets)
        {
            foreach (var cell in sheet.CellsUsed(XLCellsUsedOptions.All))
            {
                // Cells without an index, or that still hold a picture value, are skipped; only
                // cells whose value was replaced lose their index.
                if (MetaIndex(cell) is not { } index || IsPictureValue(cell))
                {
                    continue;
                }

                hidden.Add((cell, index));
                SetMetaIndex(cell, null);
            }
        }

        // The caller must dispose the result to write the recorded indexes back.
        return new Restore(hidden);
    }

    /// <summary>
    /// Reads the pictures from the package bytes already in memory.
    /// </summary>
    public static void Load(IXLWorkbook workbook, byte[] package)
    {
        try
        {
            using var document = SpreadsheetDocument.Open(new MemoryStream(package), false);
            // Nothing is registered when the workbook part or a required part is missing, or when
            // no picture is found; any earlier entry for this workbook stays as it was.
            if (document.WorkbookPart is not { } workbookPart || Read(workbookPart) is not { Count: > 0 } bytes)
            {
                return;
            }

            // AddOrUpdate replaces an earlier set for the same workbook object.
            All.AddOrUpdate(workbook, new InCellPictures(bytes));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or FormatException
            or KeyNotFoundException or ArgumentException or InvalidOperationException or OpenXmlPackageException)
        {
            // A damaged or unexpected layout leaves the workbook without in-cell pictures.
        }
    }

    private static Dictionary<uint, byte[]>? Read(WorkbookPart workbook)
    {
        XElement Root(OpenXmlPart part)
        {
            using var stream = part.GetStream();
            return XDocument.Load(stream).Root!;
        }

        // Only the workbook part's direct relationships are searched, matched by the file name at
        // the end of the part URI, ignoring case.
        OpenXmlPart? Find(string name) => workbook.Parts
            .Select(part => part.OpenXmlPart)
            .FirstOrDefault(part => part.Uri.OriginalString.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase));

        // All four rich-data parts are required; if any one is missing, no pictures are read.
        if (Find("metadata.xml") is not { } metadataPart
            || Find("rdrichvalue.xml") is not { } richValuePart
            || Find("rdrichvaluestructure.xml") is not { } structurePart
            || Find("richValueRel.xml") is not { } relPart)
        {
            return null;
        }

        var metadata = Root(metadataPart);
        var types = (metadata.Element(Main + "metadataTypes")?.Elements(Main + "metadataType")
                     ?? Enumerable.Empty<XElement>()).Select(t => (string?)t.Attribute("name")).ToList();
        // Records name their metadata type by 1-based position, so XLRICHVALUE listed second gives
        // 2. When it is absent, IndexOf gives -1 and slotType becomes 0.
        var slotType = types.IndexOf("XLRICHVALUE") + 1;

        // Each bk of the XLRICHVALUE future metadata points to a rich value through its first
        // rvb's i attribute; a bk without one yields null.
        var slots = ((metadata.Elements(Main + "futureMetadata").FirstOrDefault(f => (string?)f.Attribute("name") == "XLRICHVALUE")
                     ?.Elements(Main + "bk") ?? Enumerable.Empty<XElement>())
                    .Select(bk => (int?)bk.Descendants(RichData + "rvb").FirstOrDefault()?.Attribute("i")).ToList());
        // A cell's value-metadata index is its bk's position in this list plus one.
        var values = (metadata.Element(Main + "valueMetadata")?.Elements(Main + "bk") ?? Enumerable.Empty<XElement>()).ToList();

        // Each structure is its ordered list of key names, and a rich value's v elements follow
        // that same order.
        var structures = Root(structurePart).Elements(RichData + "s")
            .Select(s => s.Elements(RichData + "k").Select(k => (string?)k.Attribute("n")!).ToList()).ToList();
        // Each rich value pairs its structure index (0 when s is absent) with its v texts, and
        // links lists relationship ids by position.
        var (attachments, links) = (
            Root(richValuePart).Elements(RichData + "rv")
                .Select(rv => ((int?)rv.Attribute("s") ?? 0,
                    rv.Elements(RichData + "v").Select(v => v.Value).ToList())).ToList(),
            Root(relPart).Elements(RichValueRel + "rel").Select(r => (string?)r.Attribute(Relationships + "id")).ToList());

        var pictures = new Dictionary<uint, byte[]>();
        for (var i = 0; i < values.Count; i++)
        {
            // As an example, bk 0 with rc t=1 v=0 takes slots[0], say 3. attachments[3] then gives
            // the structure and values, and the value under the image key, say "2", selects
            // links[2], whose image is stored under key 1.
            if (values[i].Element(Main + "rc") is not { } record
                || (int?)record.Attribute("t") != slotType
                || (int?)record.Attribute("v") is not { } slot || slot >= slots.Count
                || slots[slot] is not { } attachmentIndex || attachmentIndex >= attachments.Count)
            {
                continue;
            }

            var (structureIndex, slotValues) = attachments[attachmentIndex];
            if (structureIndex >= structures.Count)
            {
                continue;
            }

            // The position of this key within the structure marks which value holds the link
            // index.
            var imageMember = structures[structureIndex].IndexOf("_rvRel:LocalImageIdentifier");
            if (imageMember < 0 || imageMember >= slotValues.Count
                || !int.TryParse(slotValues[imageMember], out var linkIndex)
                || linkIndex >= links.Count
                || links[linkIndex] is not { } relationshipId)
            {
                continue;
            }

            // The id is resolved against the richValueRel part, which owns the image
            // relationships, and the whole stream is copied into a byte array.
            using var imageStream = relPart.GetPartById(relationshipId).GetStream();
            using var image = new MemoryStream();
            imageStream.CopyTo(image);
            pictures[(uint)(i + 1)] = image.ToArray();
        }

        return pictures;
    }

    /// <summary>Puts back the value indexes hidden by HideStale.</summary>
    private sealed class Restore(List<(IXLCell Cell, uint Index)> hidden) : IDisposable
    {
        public void Dispose()
        {
            // Indexes are written back in the order they were hidden, whatever the cells hold by
            // then.
            foreach (var (cell, index) in hidden)
            {
                SetMetaIndex(cell, index);
            }
        }
    }
}
