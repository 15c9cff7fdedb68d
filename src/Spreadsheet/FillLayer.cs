/*
 * A WPF Canvas overlay drawn above a spreadsheet tab's grids. It places transparent move strips
 * along the current selection's border, a fill handle at the selection's bottom-right corner, a
 * dashed preview rectangle, a marching-ants frame around the copied range and coloured frames
 * around ranges the edited formula refers to. Invalidate collapses repeated requests into one
 * Update at Render priority, and Update measures cells and ranges from the live DataGrid visual
 * tree and places each element. Dragging the handle builds a pending fill and calls FillTo on
 * release, and dragging a strip builds a row/column offset and calls MoveRange on release. While
 * either drag runs, Invalidate does nothing until EndDrag or EndMove clears the drag state and
 * invalidates again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Üst katman: seçim kenarlarındaki TAŞIMA tutamaçları ile seçimin sağ alt
/// köşesindeki doldurma (el) tutamacı + önizleme. Tutamacı sürüklemek
/// seçimi o yöne doldurur, çift tık aşağı otomatik doldurur; kenarları
/// sürüklemek taşır, Ctrl basılıyken kopyalar.
/// </summary>
public sealed class FillLayer : Canvas
{
    /// <summary>
    /// Side length of the fill handle, also used to shorten the bottom and right move strips so
    /// they stop before the handle's corner.
    /// </summary>
    private const double HandleSize = 7;
    private const double EdgeSize = 5;
    private readonly SpreadsheetView _view;
    private readonly WorkbookTab _tab;
    private readonly Border _handle;
    private readonly Rectangle _preview;
    private readonly Rectangle _antsBase;
    private readonly Rectangle _ants;
    private readonly Border[] _edges;
    /// <summary>
    /// True while the dash-offset animation is attached, so UpdateAnts starts it only once per
    /// showing and removes it only when it was started.
    /// </summary>
    private bool _antsRunning;
    /// <summary>
    /// True from the BeginInvoke in Invalidate until its callback runs, so any number of Invalidate
    /// calls in between queue a single Update.
    /// </summary>
    private bool _scheduled;
    /// <summary>
    /// Set from a single-click on the handle until EndDrag; it both marks a fill drag and
    /// suppresses Invalidate.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Fill direction and the number of rows or columns beyond the selection; null while the
    /// pointer is inside the selection, and then release fills nothing.
    /// </summary>
    private (FillDirection Dir, int Extent)? _pending;
    // Taşıma (sınırlardan sürükle; Ctrl + sınır = kopyala).
    private (int top, int left, int bottom, int right)? _moveBox;
    /// <summary>
    /// Cell grabbed at mouse-down, clamped into the selection; the move offset is the pointer cell
    /// minus this anchor.
    /// </summary>
    private (int r, int c) _moveAnchor;
    /// <summary>
    /// Rows and columns to shift the range; (0, 0) means release does not call MoveRange.
    /// </summary>
    private (int dr, int dc) _moveOffset;
    // "Formülde başvurulan alan" renkli çerçeveleri (Excel'deki renkli
    // şeritler), başvuru başına bir tane, yeniden kullanılır.
    private readonly List<Rectangle> _references = [];

    /// <summary>
    /// Children are added in an order that fixes their stacking: ants base, ants, the four strips,
    /// preview and the handle on top; reference frames are later inserted at index 0 beneath all of
    /// them.
    /// </summary>
    public FillLayer(SpreadsheetView view, WorkbookTab tab)
    {
        _view = view;
        _tab = tab;
        // Clipping stops strips and frames that reach past the layer, such as strips offset by
        // half their thickness, from drawing outside it.
        ClipToBounds = true;
        _handle = new Border
        {
            Width = HandleSize,
            Height = HandleSize,
            // Seçim çerçevesiyle aynı koyu yeşil (#107C41), beyaz kenarlıklı
            // küçük kare.
            Background = new SolidColorBrush(Color.FromRgb(16, 124, 65)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Cross,
            ToolTip = "Sürükleyerek doldurun: sayılar ve tarihler seri olarak devam eder (Ctrl: tek sayıyı artır). Çift tık: yandaki verinin sonuna kadar.",
            Visibility = Visibility.Hidden
        };
        _preview = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
            StrokeThickness = 1.5,
            StrokeDashArray = [3, 2],
            IsHitTestVisible = false,
            Visibility = Visibility.Hidden
        };
        // "Yürüyen karınca" çerçeve: 2px'lik düz beyaz taban + üzerinde
        // kesik ofseti canlandırılan 2px'lik yeşil kesik çizgi.
        _antsBase = new Rectangle
        {
            Stroke = Brushes.White,
            StrokeThickness = 2,
            IsHitTestVisible = false,
            Visibility = Visibility.Hidden
        };
        _ants = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(16, 124, 65)),
            StrokeThickness = 2,
            StrokeDashArray = [2, 2],
            IsHitTestVisible = false,
            Visibility = Visibility.Hidden
        };
        // Taşıma sınırları: seçimin dört kenarında saydam, tutulabilen
        // şeritler.
        _edges =
        [
            .. Enumerable.Range(0, 4).Select(_ => new Border
            {
                Background = Brushes.Transparent,
                Cursor = Cursors.SizeAll,
                // xlsx'te taşıma/kopyalama ayrı komutlar değil: tutup
                // sürükleme taşır, Ctrl basılıyken sürükleme kopyalar.
                ToolTip = "Sürükleyerek taşıyın (Ctrl: kopyalayın)",
                Visibility = Visibility.Hidden
            })
        ];
        Children.Add(_antsBase);
        Children.Add(_ants);
        foreach (var edge in _edges)
        {
            Children.Add(edge);
            edge.MouseLeftButtonDown += Edge_MouseDown;
            edge.MouseMove += Edge_MouseMove;
            edge.MouseLeftButtonUp += Edge_MouseUp;
            // Ending the move on lost capture also covers Edge_MouseUp, whose own
            // ReleaseMouseCapture raises this event; EndMove only clears state, so running it
            // twice is harmless.
            edge.LostMouseCapture += (_, _) => EndMove();
        }
        Children.Add(_preview);
        Children.Add(_handle);
        _handle.MouseLeftButtonDown += Handle_MouseDown;
        _handle.MouseMove += Handle_MouseMove;
        _handle.MouseLeftButtonUp += Handle_MouseUp;
        _handle.LostMouseCapture += (_, _) => EndDrag();
        // Hiding or showing the layer re-runs Update, which also stops or restarts the ants
        // animation through ShownOnScreen.
        IsVisibleChanged += (_, _) => Invalidate();
        // The window is remembered in a captured variable so the same handler instance is detached
        // on Unloaded; StateChanged re-runs Update when the window is minimized or restored.
        Window? window = null;
        EventHandler stateChanged = (_, _) => Invalidate();
        Loaded += (_, _) =>
        {
            window = Window.GetWindow(this);
            if (window is not null) window.StateChanged += stateChanged;
        };
        Unloaded += (_, _) =>
        {
            if (window is not null) window.StateChanged -= stateChanged;
            window = null;
        };
    }

    /// <summary>Katman görünür ve penceresi simge durumunda değil.</summary>
    private bool ShownOnScreen =>
        IsVisible && Window.GetWindow(this) is not { WindowState: WindowState.Minimized };

    public void Invalidate()
    {
        // During a fill or move drag the handle and strips keep their position under the pointer;
        // EndDrag and EndMove call Invalidate afterwards to catch up.
        if (_scheduled || _dragging || _moveBox is not null) return;
        _scheduled = true;
        // Render priority runs the update after pending layout work, so the transforms read in
        // Update see the current grid arrangement.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            _scheduled = false;
            Update();
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>Bir hücrenin katman koordinatındaki sınırı; hücre yoksa
    /// veya görünmüyorsa null.</summary>
    private Rect? Bounds(int row, int column)
    {
        // Null when the view returns no element for the cell or the element is hidden, which
        // Update treats as "corner not on screen".
        if (_view.CellElement(_tab, row, column) is not { } cell ||
            !cell.IsVisible)
            return null;
        try
        {
            // TransformToVisual throws InvalidOperationException when the cell and the layer share
            // no common ancestor, which is mapped to null below.
            var topLeft = cell.TransformToVisual(this).TransformBounds(
                new Rect(cell.RenderSize));
            return topLeft;
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Hücre aralığının katman koordinatındaki sınırı: hem üst
    /// (dondurulmuş) hem ana grid'de aralığa düşen görünür satır ve
    /// sütunlardan hesaplanıp birleştirilir.</summary>
    private Rect? RangeRect(int top, int left, int bottom, int right)
    {
        // Accumulates one rectangle per grid that shows part of the range, the frozen top grid
        // first and then the main grid.
        Rect? all = null;
        foreach (var grid in new[] { _tab.TopGrid, _tab.Grid })
        {
            // The top grid may be absent or hidden when nothing is frozen.
            if (grid is null || !grid.IsVisible) continue;
            var presenter = Find<DataGridRowsPresenter>(grid);
            if (presenter is null) continue;
            DataGridRow? firstRow = null, lastRow = null;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(presenter); i++)
            {
                // Only rows present as visible children of the presenter count, so for a range
                // partly scrolled away the result covers just its visible part.
                if (VisualTreeHelper.GetChild(presenter, i) is not DataGridRow row ||
                    row.Item is not RowModel model ||
                    !row.IsVisible ||
                    !SheetColumn.IsLive(grid, row) ||
                    model.Number < top || model.Number > bottom) continue;
                // Child order need not follow row numbers, so the lowest and highest numbers are
                // tracked; with range rows 5..9 and rows 3..7 on screen, firstRow is 5 and lastRow
                // is 7.
                if (firstRow is null || model.Number < ((RowModel)firstRow.Item).Number)
                    firstRow = row;
                if (lastRow is null || model.Number > ((RowModel)lastRow.Item).Number)
                    lastRow = row;
            }
            if (firstRow is null || lastRow is null) continue;
            // The horizontal extent is read only from the first matched row's cells.
            var cellsPresenter = Find<DataGridCellsPresenter>(firstRow);
            if (cellsPresenter is null) continue;
            DataGridCell? firstCell = null, lastCell = null;
            // Hücreler DataGridCellsPanel'in çocukları; panel bulunamazsa
            // presenter'ın kendisinde aranır.
            var searchParent = Find<DataGridCellsPanel>(cellsPresenter) as DependencyObject
                               ?? cellsPresenter;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(searchParent); i++)
            {
                // Same min/max search by column number; cells of columns outside left..right or
                // hidden are skipped.
                if (VisualTreeHelper.GetChild(searchParent, i) is not DataGridCell cell ||
                    cell.Column is not SheetColumn sheetColumn ||
                    !cell.IsVisible ||
                    sheetColumn.Number < left || sheetColumn.Number > right) continue;
                if (firstCell is null || sheetColumn.Number < ((SheetColumn)firstCell.Column).Number)
                    firstCell = cell;
                if (lastCell is null || sheetColumn.Number > ((SheetColumn)lastCell.Column).Number)
                    lastCell = cell;
            }
            if (firstCell is null || lastCell is null) continue;
            try
            {
                var firstRect = firstRow.TransformToVisual(this).TransformBounds(
                    new Rect(firstRow.RenderSize));
                var lastRect = lastRow.TransformToVisual(this).TransformBounds(
                    new Rect(lastRow.RenderSize));
                var leftRect = firstCell.TransformToVisual(this).TransformBounds(
                    new Rect(firstCell.RenderSize));
                var rightRect = lastCell.TransformToVisual(this).TransformBounds(
                    new Rect(lastCell.RenderSize));
                // Yatayda aralığın kenar sütunları, dikeyde ilk ve son
                // satırın sınırları.
                var rect = new Rect(
                    new Point(leftRect.Left, firstRect.Top),
                    new Point(rightRect.Right, lastRect.Bottom));
                // A selection running from frozen row 2 into main-grid row 40 yields one union
                // rectangle from the frozen grid's top edge down to the main grid's bottom edge.
                all = all is { } r ? Rect.Union(r, rect) : rect;
            }
            catch (InvalidOperationException) { /* başka ağaçta kıyas sınır dışı */ }
        }
        return all;
    }

    /// <summary>Elemanı yerleştirir; konum, boyut ve görünürlük yalnız
    /// gerçekten değiştiğinde yazılır.</summary>
    private static void Place(FrameworkElement element, Rect rect)
    {
        // Unset Canvas.Left/Top and auto Width/Height read back as NaN, so NaN equals NaN here;
        // skipping unchanged writes avoids extra layout passes on every Update.
        static bool Same(double a, double b) => Math.Abs(a - b) < 0.01 ||
            (double.IsNaN(a) && double.IsNaN(b));
        if (!Same(Canvas.GetLeft(element), rect.Left))
            Canvas.SetLeft(element, rect.Left);
        if (!Same(Canvas.GetTop(element), rect.Top))
            Canvas.SetTop(element, rect.Top);
        // WPF rejects negative Width and Height, so sizes from shortened strips are clamped at
        // zero.
        var width = Math.Max(0, rect.Width);
        var height = Math.Max(0, rect.Height);
        if (!Same(element.Width, width)) element.Width = width;
        if (!Same(element.Height, height)) element.Height = height;
        if (element.Visibility != Visibility.Visible)
            element.Visibility = Visibility.Visible;
    }

    private void Update()
    {
        // Only the active tab's layer shows the selection strips, handle, ants and reference
        // frames.
        var active = ReferenceEquals(_view.ActiveTab, _tab);
        UpdateAnts(active);
        UpdateReferences(active);
        var box = active ? _view.CurrentSelectionBox : null;
        // While a cell or formula is being edited, the strips and handle are hidden so they cannot
        // start a drag over the editor.
        var editing = _view.IsEditingSomething(_tab) || _view.IsFormulaEditing(_tab);
        if (box is { } b && !editing &&
            RangeRect(b.top, b.left, b.bottom, b.right) is { } rect)
        {
            // Each strip is 5 px thick and shifted 2.5 px, centring it on the border line; with
            // rect.Left 100 the top strip starts at x 97.5 and is rect.Width + 5 wide.
            const double edgeThickness = 5;
            var overlap = edgeThickness / 2;
            // Dört ayrı şerit, seçim sınırının ortasına hizalı.
            Place(_edges[0], new Rect(rect.Left - overlap, rect.Top - overlap,
                rect.Width + edgeThickness, edgeThickness));
            // Alt ve sağ şerit el tutamacının bulunduğu köşeye kadar
            // gitmiyor.
            Place(_edges[1], new Rect(rect.Left - overlap,
                rect.Bottom - overlap, Math.Max(0, rect.Width - HandleSize), edgeThickness));
            Place(_edges[2], new Rect(rect.Left - overlap, rect.Top - overlap,
                edgeThickness, rect.Height + edgeThickness));
            Place(_edges[3], new Rect(rect.Right - overlap, rect.Top -
                overlap, edgeThickness,
                Math.Max(0, rect.Height - HandleSize)));
        }
        else
        {
            foreach (var edge in _edges) edge.Visibility = Visibility.Hidden;
        }
        // El tutamacı seçimin sağ alt hücresinin köşesinde; düzenleme
        // sırasında ya da köşe görünür alanın dışındayken gizli.
        if (box is not { } selection || editing ||
            Bounds(selection.bottom, selection.right) is not { } cell ||
            cell.Right > ActualWidth - 2 || cell.Bottom > ActualHeight - 2)
        {
            _handle.Visibility = Visibility.Hidden;
            return;
        }
        // HandleSize / 2 is 3.5, so with the cell's right edge at 200 the handle spans x 195.5 to
        // 202.5, centred 1 px inside the corner.
        Canvas.SetLeft(_handle, cell.Right - HandleSize / 2 - 1);
        Canvas.SetTop(_handle, cell.Bottom - HandleSize / 2 - 1);
        _handle.Visibility = Visibility.Visible;
    }

    /// <summary>Kopyalanan alanın "karınca yolu" çerçevesi (beyaz taban +
    /// hareketli yeşil kesik çizgi), yalnız aktif sekmede ve pencere
    /// ekrandayken; değilse gizli + animasyon durdurulmuş.</summary>
    private void UpdateAnts(bool active)
    {
        if (active && ShownOnScreen &&
            _view.MarqueeFor(_tab) is { } range &&
            RangeRect(range.top, range.left, range.bottom, range.right) is { } rect)
        {
            // Shrinks the rectangle by half a pixel per side; a 100 by 20 range rectangle becomes
            // 99 by 19 placed at +0.5.
            rect.Inflate(-0.5, -0.5);
            Place(_antsBase, rect);
            Place(_ants, rect);
            if (!_antsRunning)
            {
                // Dash lengths and offset are in stroke-thickness units, so the 2,2 pattern
                // repeats every 4 units and animating the offset from 0 to -4 loops without a
                // visible jump.
                _ants.BeginAnimation(Shape.StrokeDashOffsetProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, -4,
                        TimeSpan.FromMilliseconds(450))
                    {
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                    });
                _antsRunning = true;
            }
            return;
        }
        // Passing null to BeginAnimation detaches the animation so a hidden frame does not keep
        // animating.
        _ants.Visibility = _antsBase.Visibility = Visibility.Hidden;
        if (_antsRunning)
        {
            _ants.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
            _antsRunning = false;
        }
    }

    /// <summary>Düzenlenen formülün başvurduğu aralıkların renkli
    /// çerçeveleri; aktif sekme değilse veya başvuru yoksa tümü
    /// gizlenir.</summary>
    private void UpdateReferences(bool active)
    {
        // An empty list for an inactive tab makes the loop place nothing, so the trailing loop
        // hides every pooled frame.
        var list = active
            ? _view.FormulaReferences(_tab)
            : new List<((int top, int left, int bottom, int right) Box, Color Color)>();
        var used = 0;
        foreach (var (box, color) in list)
        {
            if (RangeRect(box.top, box.left, box.bottom, box.right) is not { } rect)
                continue;
            Rectangle border;
            // The pool grows only when there are more visible references than frames created so
            // far; frames are reused across updates, never removed.
            if (used == _references.Count)
            {
                border = new Rectangle
                {
                    StrokeThickness = 2,
                    IsHitTestVisible = false
                };
                _references.Add(border);
                // En alta eklenir: katmanın diğer öğelerinin arkasında
                // kalır.
                Children.Insert(0, border);
            }
            border = _references[used++];
            // Brushes are rebuilt only when the colour changes; the fill uses alpha 28 of 255 so
            // text under the frame stays readable.
            if (border.Stroke is not SolidColorBrush currentBrush ||
                currentBrush.Color != color)
            {
                border.Stroke = new SolidColorBrush(color);
                // Hafif dolgu (alanın içine hafifçe boyar, Excel'in
                // renkli aralık şeridi gibi): ama hücre metninin üstüne
                // çizildiği için düşük alfa (okunmasını engellememek).
                border.Fill = new SolidColorBrush(Color.FromArgb(28,
                    color.R, color.G, color.B));
            }
            rect.Inflate(-0.5, -0.5);
            Place(border, rect);
        }
        // With three pooled frames and one visible reference, frames 1 and 2 are hidden here.
        for (var i = used; i < _references.Count; i++)
            _references[i].Visibility = Visibility.Hidden;
    }

    private void Handle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled keeps the grid underneath from changing the selection.
        e.Handled = true;
        // A double-click triggers the view's automatic downward fill and starts no drag.
        if (e.ClickCount == 2)
        {
            _view.AutoFillDown(_tab);
            return;
        }
        _dragging = true;
        _pending = null;
        // Capture keeps mouse moves and release arriving while the pointer leaves the small
        // handle.
        _handle.CaptureMouse();
    }

    /// <summary>İmlecin seçimin dışına en çok taştığı yönü ve uzaklığı
    /// bekleyen doldurma olarak belirler ve önizler; imleç seçimin
    /// içindeyse doldurma yoktur.</summary>
    private void Handle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || _view.CurrentSelectionBox is not { } box) return;
        var point = e.GetPosition(this);
        AutoScroll(point);
        // When no cell is under the pointer, the previous pending fill and preview are kept.
        if (PointOverlay.Locate(_tab, this, point, false) is not { } cell) return;
        // Positive values are distances outside the selection; for rows 3..5, columns 2..4 and the
        // pointer at row 9, column 6, down is 4, right is 2, and the others are negative.
        var down = cell.row - box.bottom;
        var up = box.top - cell.row;
        var right = cell.column - box.right;
        var left = box.left - cell.column;
        var maxV = Math.Max(down, up);
        var maxH = Math.Max(right, left);
        // The larger overshoot wins and ties go vertical, so the example above gives (Down, 4); a
        // pointer inside the selection makes every value zero or less and gives null.
        _pending = maxV > 0 || maxH > 0
            ? maxV >= maxH
                ? down > 0 ? (FillDirection.Down, down) : (FillDirection.Up, up)
                : right > 0 ? (FillDirection.Right, right) : (FillDirection.Left, left)
            : null;
        ShowPreview(box);
    }

    /// <summary>Fare katmanın alt ya da sağ kenarına yaklaşınca ana grid
    /// bir satır aşağı ya da bir sütun sağa kaydırılır.</summary>
    private void AutoScroll(Point point)
    {
        // Only the main grid scrolls, and only down or right; the 12 px margin is checked on each
        // mouse move, so scrolling proceeds as the pointer moves near the edge, with vertical
        // taking precedence.
        var scroll = Find<ScrollViewer>(_tab.Grid);
        if (scroll is null) return;
        if (point.Y > ActualHeight - 12)
            scroll.LineDown();
        else if (point.X > ActualWidth - 12)
            scroll.LineRight();
    }

    private void ShowPreview((int top, int left, int bottom, int right) box)
    {
        if (_pending is not { } pending)
        {
            _preview.Visibility = Visibility.Hidden;
            return;
        }
        // Destination is the selection grown by the extent in the fill direction; Down 4 on rows
        // 3..5 gives rows 3..9.
        var (dir, extent) = pending;
        var destination = dir switch
        {
            FillDirection.Down => (box.top, box.left, box.bottom + extent, box.right),
            FillDirection.Up => (box.top - extent, box.left, box.bottom, box.right),
            FillDirection.Right => (box.top, box.left, box.bottom, box.right + extent),
            _ => (box.top, box.left - extent, box.bottom, box.right)
        };
        // Hedef aralığın köşe hücreleri; görünmeyen köşede seçimin
        // köşelerine düşülür.
        var source = Bounds(destination.Item1, destination.Item2) ??
                     Bounds(box.top, box.left) ??
                     Bounds(box.bottom, box.right);
        var target = Bounds(destination.Item3, destination.Item4) ??
                     Bounds(box.bottom, box.right);
        // With no usable corner the preview is left as it was.
        if (source is not { } s || target is not { } t) return;
        Place(_preview, Rect.Union(s, t));
    }

    private void Handle_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        e.Handled = true;
        // The pending fill is copied first because releasing capture ends the drag, which clears
        // _pending; holding Ctrl at release is passed on to FillTo.
        var pending = _pending;
        _handle.ReleaseMouseCapture();
        EndDrag();
        if (pending is { } p)
            _view.FillTo(_tab, p.Dir, p.Extent,
                Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
    }

    /// <summary>Yakalama bir şekilde düştü (alt-araç penceresi açıldı,
    /// görsel ağaç yeniden düzenlendi): MouseUp gelmese bile tutamacı
    /// artık boşa çıkmaz.</summary>
    private void EndDrag()
    {
        // Clears drag state, hides the preview and redraws the layer, which Invalidate skipped
        // during the drag.
        _dragging = false;
        _pending = null;
        _preview.Visibility = Visibility.Hidden;
        Invalidate();
    }

    // ---------------- TAŞIMA (sınırlardan sürükle) ---------------

    private void Edge_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Without a selection the press is left unhandled and reaches the grid.
        if (_view.CurrentSelectionBox is not { } box) return;
        e.Handled = true;
        // Farenin altındaki hücre (seçime kıstırılarak) taşıma çapası
        // olur; bulunamazsa seçimin sol üst hücresi.
        (int row, int column) anchor = PointOverlay.Locate(_tab, this,
                e.GetPosition(this), false) is { } a
            ? a
            : (box.top, box.left);
        // Clamping keeps the anchor inside the selection; pressing the top strip over row 1 of a
        // selection spanning rows 2..6 gives anchor row 2.
        _moveAnchor = (Math.Clamp(anchor.row, box.top, box.bottom),
            Math.Clamp(anchor.column, box.left, box.right));
        _moveOffset = (0, 0);
        // A non-null move box marks the move as running and makes Invalidate a no-op until
        // EndMove.
        _moveBox = box;
        ((UIElement)sender).CaptureMouse();
    }

    /// <summary>Çapaya göre fare altındaki hücrenin kaydırmasını (ilk
    /// satır/sütunun önüne geçmeden) hesaplar ve taşınmış aralığı
    /// önizler.</summary>
    private void Edge_MouseMove(object sender, MouseEventArgs e)
    {
        if (_moveBox is not { } box) return;
        var point = e.GetPosition(this);
        AutoScroll(point);
        // The lower bound keeps the moved range's top row and left column at 1 or more; with
        // box.top 3 and the pointer five rows above the anchor, dr becomes -2 instead of -5.
        if (PointOverlay.Locate(_tab, this, point, false) is { } cell)
            _moveOffset = (
                Math.Max(cell.row - _moveAnchor.r, 1 - box.top),
                Math.Max(cell.column - _moveAnchor.c, 1 - box.left));
        var (dr, dc) = _moveOffset;
        // The preview hides while the offset is zero or the moved range has no visible part.
        if ((dr != 0 || dc != 0) &&
            RangeRect(box.top + dr, box.left + dc,
                box.bottom + dr, box.right + dc) is { } rect)
            Place(_preview, rect);
        else
            _preview.Visibility = Visibility.Hidden;
    }

    private void Edge_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_moveBox is not { } box) return;
        e.Handled = true;
        // The offset is read before releasing capture, which ends the move; a zero offset calls
        // nothing, and Ctrl at release is passed to MoveRange as the copy flag.
        var offset = _moveOffset;
        ((UIElement)sender).ReleaseMouseCapture();
        EndMove();
        if (offset != (0, 0))
            _view.MoveRange(_tab, box, offset.dr, offset.dc,
                Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
    }

    /// <summary>Taşımayı bitirir: önizleme gizlenir ve katman yeniden
    /// çizilir.</summary>
    private void EndMove()
    {
        // Clearing the move box re-enables Invalidate before the redraw it requests.
        _moveBox = null;
        _preview.Visibility = Visibility.Hidden;
        Invalidate();
    }

    /// <summary>
    /// Depth-first search of the visual tree returning the first descendant of type T in child
    /// order; the parent itself is not tested, and null is returned when none exists.
    /// </summary>
    private static T? Find<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (Find<T>(child) is { } deeper) return deeper;
        }
        return null;
    }
}
