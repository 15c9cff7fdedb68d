/*
 * Snapshots worksheet pictures as PictureItem values, copying their bytes, anchor cell, offsets,
 * size and placement, so they can be shifted and re-added elsewhere. Floating gathers the drawing
 * pictures anchored inside a rectangle, and InCellAsFloating turns in-cell pictures in a range
 * into drawing pictures fitted to their cells. A PastedPictures instance records each Add and
 * Remove with its sheet and name. Undo and Redo later replay those records.
 */
using System.IO;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace Zenmetix.App.Modules.Spreadsheet;

internal sealed record PictureItem(
    byte[] Bytes, XLPictureFormat Format, int Row, int Column,
    int Left, int Top, int Width, int Height, XLPicturePlacement Placement)
{
    /// <summary>
    /// The image stream is copied into a byte array, so the item no longer depends on the source
    /// picture's stream.
    /// </summary>
    public static PictureItem Of(IXLPicture p) => new(p.ImageStream.ToArray(), p.Format,
        p.TopLeftCell.Address.RowNumber, p.TopLeftCell.Address.ColumnNumber,
        p.Left, p.Top, p.Width, p.Height, p.Placement);

    /// <summary>
    /// Returns a moved copy and leaves this item unchanged; the offsets and size stay relative to
    /// the new anchor cell.
    /// </summary>
    public PictureItem Shifted(int rows, int columns) => this with { Row = Row + rows, Column = Column + columns };

    /// <summary>
    /// Placement is applied first, then the picture is anchored at the cell with pixel offsets, and
    /// then it is resized.
    /// </summary>
    public void AddTo(IXLWorksheet ws, string name)
    {
        var pic = ws.AddPicture(new MemoryStream(Bytes), Format, name);
        pic.Placement = Placement;
        pic.MoveTo(ws.Cell(Row, Column), Left, Top);
        pic.Width = Width;
        pic.Height = Height;
    }
}

/// <summary>
/// Çizim nesnesi olarak eklenen resimleri (kopyalama bunlara yapışır) ve yapışkan "hücrede resim"
/// özelliğinde hücreye sığdırılmış resimleri taşır; geri al/yinele de bunların üzerinden iş görür.
/// </summary>
internal sealed class PastedPictures
{
    private readonly List<(IXLWorksheet ws, string name, PictureItem item)> _added = new();
    private readonly List<(IXLWorksheet ws, string name, PictureItem item)> _removed = new();

    /// <summary>
    /// Row and column bounds are inclusive. A picture counts only when its top-left anchor cell
    /// falls inside them, whatever its size.
    /// </summary>
    public static List<(string name, PictureItem item)> Floating(IXLWorksheet sheet, int top, int left, int bottom, int right)
    {
        var result = new List<(string name, PictureItem item)>();
        foreach (var p in sheet.Pictures)
        {
            var a = p.TopLeftCell.Address;   // çapa - birleştirilmiş hücrelerle de doğru adres verir
            if (a.RowNumber >= top && a.RowNumber <= bottom && a.ColumnNumber >= left && a.ColumnNumber <= right)
                result.Add((p.Name, PictureItem.Of(p)));
        }
        return result;
    }

    /// <summary>Hücrede resim (BB ICELLIMG) hücrelerini çizim nesnesi olarak verir - en-boy korunarak hücreye sığdırılır.</summary>
    public static List<PictureItem> InCellAsFloating(IXLWorksheet sheet, int top, int left, int bottom, int right)
    {
        var result = new List<PictureItem>();
        var ic = InCellPictures.For(sheet.Workbook);
        if (ic is null) return result;

        for (var r = top; r <= bottom; r++)
            for (var c = left; c <= right; c++)
            {
                var b = ic.Bytes(sheet.Cell(r, c));
                if (b is null) continue;

                var bmp = ic.Picture(sheet.Cell(r, c));
                if (bmp is null) continue;

                // Example: width 10 gives 75 px and row height 15 gives 20 px. A 100×50 bitmap
                // gets scale min(71/100, 16/50) = 0.32, so it is 32×16 at offset (21, 2).
                var cellW = Math.Max(8.0, sheet.Column(c).Width * 7.0 + 5.0);  // piksel (standart yazı tipi varsayımı)
                var cellH = Math.Max(8.0, sheet.Row(r).Height * 96.0 / 72.0);
                // The 4-pixel margin and the Max(1, …) guards keep the divisors nonzero. The
                // Max(4, …) on the next lines stops tiny results from collapsing.
                var scale = Math.Min((cellW - 4) / Math.Max(1, bmp.PixelWidth), (cellH - 4) / Math.Max(1, bmp.PixelHeight));
                var w = Math.Max(4, (int)(bmp.PixelWidth * scale));
                var h = Math.Max(4, (int)(bmp.PixelHeight * scale));
                result.Add(new PictureItem(b, FormatOf(b), r, c, (int)((cellW - w) / 2), (int)((cellH - h) / 2), w, h,
                    XLPicturePlacement.MoveAndSize));   // hücreye yapışık kalsın
            }
        return result;
    }

    /// <summary>
    /// Falls back to Jpeg when no listed two-byte prefix matches, including for arrays shorter than
    /// two bytes.
    /// </summary>
    private static XLPictureFormat FormatOf(byte[] b) => b switch
    {
        [0x89, 0x50, ..] => XLPictureFormat.Png,
        [0x47, 0x49, ..] => XLPictureFormat.Gif,     // GIF89a / GIF87a
        [0x42, 0x4D, ..] => XLPictureFormat.Bmp,
        [0x49, 0x49, ..] or [0x4D, 0x4D, ..] => XLPictureFormat.Tiff,
        _ => XLPictureFormat.Jpeg,
    };

    public void Add(IXLWorksheet ws, PictureItem item)
    {
        var name = UniqueName(ws);
        item.AddTo(ws, name);
        _added.Add((ws, name, item));
    }

    /// <summary>
    /// A name that is not present is ignored and nothing is recorded, so Undo never restores it.
    /// </summary>
    public void Remove(IXLWorksheet ws, string name, PictureItem item)
    {
        if (!ws.Pictures.Contains(name)) return;
        ws.Pictures.Delete(name);
        _removed.Add((ws, name, item));
    }

    /// <summary>
    /// The Contains checks make repeated Undo or Redo calls harmless, because a picture already
    /// gone or already present is skipped.
    /// </summary>
    public void Undo()
    {
        foreach (var (ws, name, _) in _added)
            if (ws.Pictures.Contains(name)) ws.Pictures.Delete(name);
        foreach (var (ws, name, item) in _removed)
            if (!ws.Pictures.Contains(name)) item.AddTo(ws, name);
    }

    public void Redo()
    {
        foreach (var (ws, name, _) in _removed)
            if (ws.Pictures.Contains(name)) ws.Pictures.Delete(name);
        foreach (var (ws, name, item) in _added)
            if (!ws.Pictures.Contains(name)) item.AddTo(ws, name);
    }

    /// <summary>
    /// Starts at count + 1 and counts up past taken names. For example, with "Resim 3" and "Resim
    /// 5" present, the result is "Resim 4".
    /// </summary>
    public static string UniqueName(IXLWorksheet ws)
    {
        var n = ws.Pictures.Count + 1;
        while (ws.Pictures.Contains($"Resim {n}")) n++;
        return $"Resim {n}";
    }
}
