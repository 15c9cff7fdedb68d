using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Biçim boyacısı: kaynak bloğun biçimlerini hedef alana döşer (hedef daha büyükse kaynak yinelenir).</summary>
public static class Painters
{
    public static void ApplyFormat(IXLWorksheet source, int srcTop, int srcLeft, int height, int width,
        IXLWorksheet target, int top, int left, int bottom, int right)
    {
        if (height < 1 || width < 1) return;
        // The source styles are read first: source and target may overlap.
        var styles = new IXLStyle[height, width];
        for (var r = 0; r < height; r++)
            for (var c = 0; c < width; c++)
                styles[r, c] = source.Cell(srcTop + r, srcLeft + c).Style;
        var scratch = new XLWorkbook();
        var copy = scratch.AddWorksheet("x");
        for (var r = 0; r < height; r++)
            for (var c = 0; c < width; c++)
                copy.Cell(r + 1, c + 1).Style = styles[r, c];
        for (var row = top; row <= bottom; row++)
            for (var column = left; column <= right; column++)
                target.Cell(row, column).Style = copy.Cell((row - top) % height + 1, (column - left) % width + 1).Style;
        scratch.Dispose();
    }
}
