using ClosedXML.Excel;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>A row of cells. Indexing by column creates the cell wrapper on demand.</summary>
public sealed class RowModel : ObservableObject
{
    readonly SheetModel _sheet;

    public RowModel(SheetModel sheet, int number) { _sheet = sheet; Number = number; }
    public int Number { get; }

    public CellModel this[int column] { get => _sheet.Cell(Number, column); }

    /// <summary>Called when the view shows this row: re-reads cached cells that missed a refresh
    /// and re-raises the indexer if the row's wrappers had been evicted.</summary>
    public void RefreshIfStale()
    {
        // Raising the indexer name makes bindings re-query every column of this row.
        if (_sheet.RefreshRowIfStale(Number)) OnPropertyChanged(System.Windows.Data.Binding.IndexerName);
    }

    public bool IsHidden => _sheet.Worksheet.Row(Number).IsHidden;

    /// <summary>Height in pixels when the row's height differs from the sheet's default,
    /// otherwise null.</summary>
    public double? CustomHeight
    {
        get
        {
            var height = _sheet.Worksheet.Row(Number).Height;
            // Points to pixels at 96 DPI: a 30-point row gives 40 pixels. Differences within 0.2
            // points of the default count as default, and the result is never under 2 pixels.
            return Math.Abs(height - _sheet.Worksheet.RowHeight) > 0.2 && height > 0 ? Math.Max(2, height * 96d / 72d) : null;
        }
    }

    /// <summary>
    /// NaN leaves the height to layout; MinHeight still keeps default rows at least 20 pixels tall.
    /// </summary>
    public double Height => CustomHeight ?? double.NaN;
    public double MinHeight => CustomHeight ?? 20;

    public void RefreshHeight()
    {
        OnPropertyChanged(nameof(Height));
        OnPropertyChanged(nameof(MinHeight));
    }
}
