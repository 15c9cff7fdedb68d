using System.Collections;
using System.Collections.ObjectModel;
using ClosedXML.Excel;
using System.Windows.Threading;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Presentation wrapper over an <see cref="IXLWorksheet"/>. Rows are virtualised by the view;
/// cells are tiny observable wrappers computed on demand.
/// </summary>
public sealed class SheetModel
{
    const int MaxOverflowColumns = 12;
    // Bumped on every refresh; a cell whose Generation differs has missed one.
    int _generation;

    public SheetModel(IXLWorksheet worksheet)
    {
        Worksheet = worksheet;
        Cf = new CfEngine(worksheet);
        var used = worksheet.LastCellUsed(XLCellsUsedOptions.All);
        var data = worksheet.LastCellUsed(XLCellsUsedOptions.Contents | XLCellsUsedOptions.Comments | XLCellsUsedOptions.MergedRanges);
        var dataRow = data?.Address.RowNumber ?? 0;
        var dataColumn = data?.Address.ColumnNumber ?? 0;
        // Never materialise a grid bounded by stray formatted cells far past the data.
        var rows = Math.Min(used?.Address.RowNumber ?? 0, dataRow + 1000);
        var columns = Math.Min(used?.Address.ColumnNumber ?? 0, dataColumn + 50);
        // The data extent always wins, even when the used extent is smaller or absent.
        rows = Math.Max(rows, dataRow);
        columns = Math.Max(columns, dataColumn);
        // At least 26 columns and 5 spare past the last one; at least 100 rows and 50 spare.
        ColumnCount = Math.Max(columns + 5, 26);
        EnsureRows(Math.Max(rows + 50, 100));
    }

    public IXLWorksheet Worksheet { get; }
    public ObservableCollection<RowModel> Rows { get; } = [];
    public CfEngine Cf { get; }
    public int ColumnCount { get; set; }
    public Func<int, double>? ColumnWidth { get; set; }
    public event EventHandler<CellEdit>? Edited;
    internal void RaiseEdited(CellEdit edit) => Edited?.Invoke(this, edit);
    /// <summary>Merge lookup, built on first use and dropped by <see cref="Reset"/> and
    /// <see cref="RefreshAll"/>.</summary>
    Dictionary<(int Row, int Column), IXLRangeAddress>? _merges;

    public Dictionary<int, HashSet<string>> Filters { get; } = [];

    public void EnsureRows(int count)
    {
        while (Rows.Count < count) Rows.Add(new RowModel(this, Rows.Count + 1));
    }

    /// <summary>The cached wrapper for a cell, created and cached if there is none yet.</summary>
    public CellModel Cell(int row, int column)
    {
        if (!_cells.TryGetValue((row, column), out var cell))
        {
            _cells[(row, column)] = cell = new CellModel(this, row, column) { Generation = _generation };
            if (!_cellsByRow.TryGetValue(row, out var rowCells)) _cellsByRow[row] = rowCells = [];
            rowCells.Add(cell);
            // Trimming is deferred to the dispatcher so a burst of lookups during layout is not
            // interrupted.
            if (_cells.Count > _trimAt) ScheduleTrim();
        }
        return cell;
    }

    /// <summary>The cached wrapper for a cell, or a fresh one that is not cached.</summary>
    public CellModel CellOrTransient(int row, int column) =>
        _cells.TryGetValue((row, column), out var cell) ? cell : new CellModel(this, row, column) { Generation = _generation };

    /// <summary>Cell wrappers created so far.</summary>
    Dictionary<(int Row, int Column), CellModel> _cells = new();

    /// <summary>The same wrappers, grouped by row.</summary>
    readonly Dictionary<int, List<CellModel>> _cellsByRow = new();

    int _trimAt = MaxCachedCells;
    bool _trimScheduled;

    public Func<IReadOnlySet<int>>? RealizedRows { get; set; }

    List<CellModel> CellsOf(IReadOnlySet<int>? realized)
    {
        if (realized is null) return _cells.Values.ToList();
        var cells = new List<CellModel>();
        foreach (var row in realized)
            if (_cellsByRow.TryGetValue(row, out var rowCells)) cells.AddRange(rowCells);
        return cells;
    }

    /// <summary>Rows whose wrappers were evicted since they were last shown.</summary>
    readonly HashSet<int> _evicted = new();

    // Above this many wrappers, the rows out of view are dropped.
    const int MaxCachedCells = 8000;

    void ScheduleTrim()
    {
        // Without a realized-rows provider or a running application there is nothing to tell which
        // rows are in view, so no trim is queued.
        if (_trimScheduled || RealizedRows is null || System.Windows.Application.Current?.Dispatcher is not { } dispatcher) return;
        _trimScheduled = true;
        // Background: runs once the view has rendered and pending input has been handled.
        dispatcher.BeginInvoke(new Action(() =>
        {
            _trimScheduled = false;
            // Checked again when the queued action runs, because a refresh or reset may already
            // have shrunk the cache.
            if (_cells.Count > _trimAt && RealizedRows?.Invoke() is { } rows) Evict(rows);
        }), DispatcherPriority.Background);
    }

    /// <summary>Drops the wrappers of every row that is out of view.</summary>
    void Evict(IReadOnlySet<int> realized)
    {
        List<int>? gone = null;
        foreach (var row in _cellsByRow.Keys)
        {
            if (realized.Contains(row)) continue;
            (gone ??= []).Add(row);
        }
        if (gone is not null)
        {
            foreach (var row in gone)
            {
                // Rows are removed after the key loop finishes, since a dictionary cannot change
                // while it is enumerated.
                foreach (var cell in _cellsByRow[row]) _cells.Remove((cell.Row, cell.Column));
                _cellsByRow.Remove(row);
                // Recording the row lets RefreshRowIfStale re-raise the indexer when it is shown
                // again, so the view fetches new wrappers.
                _evicted.Add(row);
            }
        }
        // The next trim waits until the cache has doubled: 5000 cells left in view give a
        // threshold of 10000.
        _trimAt = Math.Max(MaxCachedCells, _cells.Count * 2);
    }

    /// <returns>Whether the row had been evicted since it was last shown. Cached cells of the
    /// row that missed a refresh are refreshed either way.</returns>
    public bool RefreshRowIfStale(int row)
    {
        // Removed on read, so a row reports stale only once per eviction.
        var stale = _evicted.Remove(row);
        if (_cellsByRow.TryGetValue(row, out var cells))
            foreach (var cell in cells)
                if (cell.Generation != _generation) { cell.Refresh(); cell.Generation = _generation; }
        return stale;
    }

    /// <summary>Whether any conditional format could affect this cell.</summary>
    internal bool HasConditionalFormat(int row, int column) => Cf.Covers(row, column);

    /// <summary>Re-reads text and styling for every cell, including ones scrolled past.</summary>
    public void RefreshAll()
    {
        _merges = null;
        Cf.Invalidate();
        // Cells outside the realized rows keep the old generation and are refreshed when their row
        // is shown again.
        _generation++;
        var realized = RealizedRows?.Invoke();
        foreach (var cell in CellsOf(realized))
        {
            cell.Refresh();
            cell.Generation = _generation;
        }
        if (realized is not null && _cells.Count > MaxCachedCells) Evict(realized);
    }

    /// <summary>Fully refreshes the edited cells and re-reads only the values of the others,
    /// telling each whether it shares a row with an edit.</summary>
    public void RefreshValues(IEnumerable<(int Row, int Column)> edited)
    {
        Cf.Invalidate();
        _generation++;
        var edits = edited.ToHashSet();
        var rows = edits.Select(e => e.Row).ToHashSet();
        var realized = RealizedRows?.Invoke();
        foreach (var cell in CellsOf(realized))
        {
            if (edits.Contains((cell.Row, cell.Column))) cell.Refresh();
            else cell.RefreshValue(rows.Contains(cell.Row));
            cell.Generation = _generation;
        }
        if (realized is not null && _cells.Count > MaxCachedCells) Evict(realized);
    }

    /// <summary>Re-measures every cell's span. CF geometry changes are range-scoped inside
    /// <see cref="CfEngine"/>; this is only for callers that genuinely changed column widths.</summary>
    public void RefreshSpans()
    {
        var realized = RealizedRows?.Invoke();
        if (realized is null)
        {
            foreach (var cell in _cells.Values) cell.RefreshSpan();
            return;
        }
        // Only the realized cells can show a span; each one's generation records it.
        var generation = _generation++;
        foreach (var cell in CellsOf(realized))
        {
            cell.RefreshSpan();
            // Realized cells that missed an earlier refresh keep their old generation, so
            // RefreshRowIfStale still gives them a full refresh.
            if (cell.Generation == generation) cell.Generation = _generation;
        }
    }

    /// <summary>The sheet's own AutoFilter range, cached for one model generation.</summary>
    internal IXLRangeAddress? FilterRange
    {
        get
        {
            // Any refresh or reset bumps the generation and so drops the cached range.
            if (_filterRange is { } cached && cached.Generation == _generation) return cached.Range;
            var generation = _generation;
            var autoFilter = Worksheet.AutoFilter;
            var range = autoFilter is { IsEnabled: true, Range: { } live } ? live.RangeAddress : null;
            _filterRange = (generation, range);
            return range;
        }
    }

    (int Generation, IXLRangeAddress? Range)? _filterRange;

    /// <summary>Drops every wrapper while keeping <see cref="Rows"/>' identities.</summary>
    public void Reset()
    {
        _cells.Clear();
        _cellsByRow.Clear();
        _merges = null;
        // The bump also makes the cached filter range stale.
        _generation++;
        Cf.Invalidate();
    }

    /// <summary>The merged range containing a cell, or null.</summary>
    public IXLRangeAddress? MergeAt(int row, int column)
    {
        if (_merges is null)
        {
            _merges = [];
            foreach (var range in Worksheet.MergedRanges)
            {
                var address = range.RangeAddress;
                for (var r = address.FirstAddress.RowNumber; r <= address.LastAddress.RowNumber; r++)
                    for (var c = address.FirstAddress.ColumnNumber; c <= address.LastAddress.ColumnNumber; c++)
                        _merges[(r, c)] = address;
            }
        }
        return _merges.TryGetValue((row, column), out var found) ? found : null;
    }

    double WidthOf(int column) => ColumnWidth?.Invoke(column) ?? 64;

    /// <summary>
    /// How far a cell's text should be clipped when it overflows, and how far it actually
    /// extends. NaN means no horizontal overflow: merged out of view where spans beyond its
    /// own columns don't render, or a non-text value (numbers that don't fit are replaced by
    /// #### in full Excel rendering, so they must not overflow either).
    /// </summary>
    internal double SpanWidth(CellModel cell, IXLCell xl)
    {
        var merge = MergeAt(cell.Row, cell.Column);
        if (merge is not null)
        {
            // Only a merge's top-left cell draws its text, and only when the merge spans more than
            // one column.
            if (merge.FirstAddress.RowNumber != cell.Row || merge.FirstAddress.ColumnNumber != cell.Column
                || merge.LastAddress.ColumnNumber == cell.Column) return double.NaN;
            var width = 0d;
            for (var c = cell.Column; c <= merge.LastAddress.ColumnNumber; c++) width += WidthOf(c);
            // Example: a merge over three 64-pixel columns gives 192 - 6 = 186.
            return width - 6; // minus padding: the column can only show this much of the text
        }
        var value = xl.Value;
        if (!value.IsText || xl.Style.Alignment.WrapText || cell.Alignment != System.Windows.TextAlignment.Left
            || value.GetText().Length < 2)
            return double.NaN;

        var span = WidthOf(cell.Column);
        var examined = 0;
        // Overflow stops at the first non-empty, filled or merged neighbour, after at most 12
        // columns, or at ColumnCount.
        for (var column = cell.Column + 1; column <= ColumnCount && examined < MaxOverflowColumns; column++, examined++)
        {
            var neighbour = Worksheet.Cell(cell.Row, column);
            if (!neighbour.IsEmpty() || neighbour.Style.Fill.PatternType != XLFillPatternValues.None
                || MergeAt(cell.Row, column) is not null) break;
            span += WidthOf(column);
        }
        // When not even the first neighbour is free, the text cannot overflow and NaN is returned.
        return examined > 0 ? span - 6 : double.NaN;
    }

    public static string ColumnLetter(int column) => XLHelper.GetColumnLetterFromNumber(column);
}
