using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>The frozen (top) and scrolling (main) grids of one worksheet.</summary>
public sealed class SheetGrids(SheetGrid top, SheetGrid main)
{
    public SheetGrid Top { get; } = top;
    public SheetGrid Main { get; } = main;
    /// <summary>The sheet's rows or columns changed while another sheet was shown: rebuild when shown.</summary>
    public bool Stale { get; set; }
    public bool HasFrozenRows { get; set; }
}

/// <summary>Tablo ızgarası: hücre seçimini bölge olarak tek seferde yapar.</summary>
public sealed class SheetGrid : DataGrid
{
    // DataGrid keeps its cell selection in an internal collection that can take a whole region at once.
    private static readonly PropertyInfo? SelectedCellsInternal =
        typeof(DataGrid).GetProperty("SelectedCellsInternal", BindingFlags.Instance | BindingFlags.NonPublic);

    public void ClearCellSelection() => UnselectAllCells();

    /// <summary>Selects rowCount × columnCount cells from the given item and column indexes.</summary>
    public void SelectCellRegion(int firstRowIndex, int firstColumnIndex, int rowCount, int columnCount)
    {
        var cells = SelectedCellsInternal?.GetValue(this);
        var addRegion = cells?.GetType().GetMethod("AddRegion", BindingFlags.Instance | BindingFlags.NonPublic);
        UnselectAllCells();
        if (addRegion is not null)
        {
            // The change is announced once, as DataGrid does for its own region selections.
            Batch("BeginUpdateSelectedCells");
            try { addRegion.Invoke(cells, [firstRowIndex, firstColumnIndex, rowCount, columnCount]); }
            finally { Batch("EndUpdateSelectedCells"); }
            return;
        }
        for (var r = firstRowIndex; r < firstRowIndex + rowCount && r < Items.Count; r++)
            for (var c = firstColumnIndex; c < firstColumnIndex + columnCount && c < Columns.Count; c++)
                SelectedCells.Add(new DataGridCellInfo(Items[r], Columns[c]));
    }

    private void Batch(string name)
        => typeof(DataGrid).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);

    /// <summary>Whether the current cell's editor is open.</summary>
    public bool IsCurrentCellInEditMode =>
        CurrentColumn?.GetCellContent(CurrentItem)?.Parent is DataGridCell { IsEditing: true };

    protected override void OnLoadingRow(DataGridRowEventArgs e)
    {
        base.OnLoadingRow(e);
        // A row shown again re-reads cells that missed a refresh while it was out of view.
        if (e.Row.Item is RowModel row) row.RefreshIfStale();
    }
}

/// <summary>Bir sayfa sütunu: hücre metnini taşabilen bir sunucuda gösterir, düzenlemede metin kutusu verir.</summary>
public sealed class SheetColumn(int number) : DataGridTextColumn
{
    public int Number { get; } = number;

    /// <summary>Whether the row container is currently live in this grid (not recycled or detached).</summary>
    public static bool IsLive(DataGrid grid, DataGridRow row)
        => row.Item is not null && !ReferenceEquals(row.DataContext, BindingOperations.DisconnectedSource)
           && ReferenceEquals(grid.ItemContainerGenerator.ContainerFromItem(row.Item), row);

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var presenter = new OverflowPresenter { Child = new TextBlock { Style = ElementStyle } };
        CellView.ApplyText(cell, presenter);
        return presenter;
    }
}

/// <summary>Hücre metnini taşıyan kap: SpanWidth NaN ise hücreye kırpılır, değilse o genişliğe kadar taşar.</summary>
public sealed class OverflowPresenter : Decorator
{
    private double _spanWidth = double.NaN;

    public double SpanWidth
    {
        get => _spanWidth;
        set
        {
            if (_spanWidth.Equals(value)) return;
            _spanWidth = value;
            InvalidateMeasure();
            InvalidateArrange();
        }
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null) return default;
        Child.Measure(double.IsNaN(_spanWidth) ? constraint : new Size(double.PositiveInfinity, constraint.Height));
        // The overflow never widens the column.
        return new Size(Math.Min(Child.DesiredSize.Width, constraint.Width), Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var width = double.IsNaN(_spanWidth) ? arrangeSize.Width : Math.Max(arrangeSize.Width, _spanWidth);
        Child?.Arrange(new Rect(0, 0, width, arrangeSize.Height));
        return arrangeSize;
    }

    protected override Geometry GetLayoutClip(Size layoutSlotSize)
        => new RectangleGeometry(new Rect(0, 0, double.IsNaN(_spanWidth) ? RenderSize.Width : Math.Max(RenderSize.Width, _spanWidth), RenderSize.Height));
}

/// <summary>Koşullu biçimlendirmenin veri çubuğu: hücrenin solundan Length oranında dolar.</summary>
public sealed class DataBarElement : FrameworkElement
{
    private double _length;
    private Brush? _barBrush;

    public DataBarElement() => IsHitTestVisible = false;

    public double Length
    {
        get => _length;
        set { _length = Math.Clamp(value, 0, 1); InvalidateVisual(); }
    }

    public Brush? BarBrush
    {
        get => _barBrush;
        set { _barBrush = value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_barBrush is null || _length <= 0) return;
        var width = Math.Max(0, ActualWidth - 4) * _length;
        dc.DrawRectangle(_barBrush, null, new Rect(2, 2, width, Math.Max(0, ActualHeight - 4)));
    }
}

/// <summary>Notu olan hücrenin sağ üst köşesindeki kırmızı üçgen.</summary>
public sealed class NoteMarker : FrameworkElement
{
    private static readonly Brush Fill = Frozen(Color.FromRgb(0xC0, 0x00, 0x00));

    public NoteMarker()
    {
        IsHitTestVisible = false;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Width = Height = 7;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var triangle = new StreamGeometry();
        using (var g = triangle.Open())
        {
            g.BeginFigure(new Point(0, 0), true, true);
            g.LineTo(new Point(ActualWidth, 0), false, false);
            g.LineTo(new Point(ActualWidth, ActualHeight), false, false);
        }
        dc.DrawGeometry(Fill, null, triangle);
    }
}

/// <summary>
/// Formül yazarken hücreye tıklayarak başvuru ekleme (nokta modu) katmanı: yalnızca o modda görünür;
/// tıklanan hücre ya da sürüklenen aralık onPoint ile formüle yazılır.
/// </summary>
public sealed class PointOverlay : FrameworkElement
{
    private readonly WorkbookTab _tab;
    private readonly Action<int, int, int, int> _onPoint;
    private (int Row, int Column)? _anchor;

    public PointOverlay(WorkbookTab tab, Action<int, int, int, int> onPoint)
    {
        _tab = tab;
        _onPoint = onPoint;
        Visibility = Visibility.Collapsed;
        Cursor = Cursors.Cross;
    }

    public bool IsDragging => _anchor is not null;

    /// <summary>The sheet cell under a point given relative to the visual; null where there is none.</summary>
    public static (int row, int column)? Locate(WorkbookTab tab, Visual relativeTo, Point point, bool flag)
        => new SheetGeometry(tab, relativeTo).CellAt(point) is { } cell ? (cell.Row, cell.Column) : null;

    // Transparent but hit-testable over the whole area while visible.
    protected override void OnRender(DrawingContext dc)
        => dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Locate(_tab, this, e.GetPosition(this), false) is not { } cell) return;
        _anchor = (cell.row, cell.column);
        CaptureMouse();
        _onPoint(cell.row, cell.column, cell.row, cell.column);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_anchor is not { } anchor || Locate(_tab, this, e.GetPosition(this), false) is not { } cell) return;
        _onPoint(anchor.Row, anchor.Column, cell.row, cell.column);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_anchor is null) return;
        _anchor = null;
        ReleaseMouseCapture();
        e.Handled = true;
    }
}
