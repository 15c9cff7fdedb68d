/*
 * Shows the active worksheet's ClosedXML pictures as WPF Image elements on a canvas over the grid,
 * plus a selection frame with eight resize grips. SheetGeometry converts each picture's cell
 * anchor into a screen rectangle, and Update keeps the cached images and bitmaps in step with the
 * sheet's picture list. A mouse drag or arrow-key nudge only changes a screen rectangle, which is
 * turned back into an anchor cell, offsets and size when it is committed. Every change to the
 * sheet goes through _tab.Do as an ActionStep built from PictureState snapshots, so it can be
 * undone and redone. Redraw requests from layout and tab changes are merged into one queued
 * Update.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// İçe aktarılmış resimleri (xlsx: çizim nesneleri) aktif sayfanın üzerinde
/// boyutlandırılabilir çerçevelerle gösterir.
/// </summary>
public sealed class PictureLayer : Canvas
{
    /// <summary>
    /// Side length of each square grip; Update centres a grip on its point by subtracting half of
    /// it (4).
    /// </summary>
    private const double GripSize = 8d;

    /// <summary>
    /// Private clipboard format that holds the picture's packed original bytes; PasteFromClipboard
    /// looks for it before it tries a plain clipboard image.
    /// </summary>
    private const string ClipboardFormat = "Zenmetix.Resim";

    private readonly SpreadsheetView _view;
    private readonly WorkbookTab _tab;
    /// <summary>
    /// One Image child per picture on the active sheet; Update removes the entries for pictures
    /// that are no longer in the sheet's list.
    /// </summary>
    private readonly Dictionary<IXLPicture, Image> _images = new();
    /// <summary>
    /// Decode result for each picture, including null for images that could not be decoded, so a
    /// failed decode is not retried on every Update; entries are removed together with _images.
    /// </summary>
    private readonly Dictionary<IXLPicture, BitmapSource?> _bitmaps = new();

    /// <summary>Çerçeve ve tutamaçların dondurulmuş brush'ı.</summary>
    private static readonly Brush Accent = Frozen(Color.FromRgb(16, 124, 65));

    private sealed record PictureClip(
        byte[] Bytes, XLPictureFormat Format, int Width, int Height)
    {
        /// <summary>
        /// Layout: a 12-byte header of three ints (format, width, height) in BitConverter's native
        /// byte order, then the raw image bytes; a 1000-byte image becomes a 1012-byte array with
        /// the image starting at offset 12.
        /// </summary>
        public static byte[] Encode(
            byte[] bytes, XLPictureFormat format, int width, int height)
        {
            var packed = new byte[12 + bytes.Length];
            BitConverter.GetBytes((int)format).CopyTo(packed, 0);
            BitConverter.GetBytes(width).CopyTo(packed, 4);
            BitConverter.GetBytes(height).CopyTo(packed, 8);
            bytes.CopyTo(packed, 12);
            return packed;
        }

        /// <summary>Kendi kesimimizden (<see cref="Encode"/>) geldiyse
        /// özgün bitler ve boyut dönüyor.</summary>
        public static PictureClip? Decode(object? data)
        {
            // Needs the 12-byte header plus at least one image byte; any other clipboard object,
            // or a shorter stream, gives null so that paste falls back to a plain image.
            if (data is not MemoryStream stream || stream.Length < 13) return null;
            // ToArray returns the whole stream content whatever the current position, so the
            // header offsets are counted from the start of the data.
            var bytes = stream.ToArray();
            return new PictureClip(
                bytes[12..],
                (XLPictureFormat)BitConverter.ToInt32(bytes, 0),
                BitConverter.ToInt32(bytes, 4),
                BitConverter.ToInt32(bytes, 8));
        }
    }

    /// <summary>Bir resmin çapası, konumu, boyutu ve yerleşimi; geri al/yinele
    /// adımları bu anlık görüntüyü uyguluyor.</summary>
    private sealed record PictureState(
        string Name, int Row, int Column, int OffsetX, int OffsetY,
        int Width, int Height, XLPicturePlacement Placement)
    {
        /// <summary>
        /// Reads the anchor cell, the picture's Left and Top as offsets within that cell, the size
        /// and the placement mode; records compare by value, which callers use to skip unchanged
        /// steps.
        /// </summary>
        public static PictureState Of(IXLPicture p) => new(
            p.Name, p.TopLeftCell.Address.RowNumber,
            p.TopLeftCell.Address.ColumnNumber, p.Left, p.Top,
            p.Width, p.Height, p.Placement);

        /// <summary>
        /// Looks the picture up by Name rather than by reference, so it still works after undo has
        /// deleted the picture and added it again; if no picture has that name it does nothing.
        /// </summary>
        public void Apply(IXLWorksheet ws)
        {
            if (!ws.Pictures.TryGetPicture(Name, out var p)) return;
            p.Placement = Placement;
            p.MoveTo(ws.Cell(Row, Column), OffsetX, OffsetY);
            p.Width = Width;
            p.Height = Height;
        }

        /// <summary>
        /// Adds the picture again from its saved bytes under the same name, then restores anchor,
        /// size and placement through Apply; if the name already exists it does nothing, so running
        /// it twice does not create a duplicate.
        /// </summary>
        public void Add(IXLWorksheet ws, byte[] bytes, XLPictureFormat format)
        {
            if (ws.Pictures.Contains(Name)) return;
            ws.AddPicture(new MemoryStream(bytes), format, Name);
            Apply(ws);
        }
    }

    /// <summary>Sürüklerken tutulan şeklin ekran dikdörtgeni.</summary>
    private Rect? _dragRect;

    /// <summary>
    /// Selection outline; it also takes keyboard focus for the shortcuts and starts move drags.
    /// </summary>
    private readonly Border _frame;
    /// <summary>
    /// Grip indices run clockwise from the top left: 0 top-left, 1 top, 2 top-right, 3 right, 4
    /// bottom-right, 5 bottom, 6 bottom-left, 7 left; the cursor array, the grip points in Update
    /// and the edge rules in Drag all depend on this order.
    /// </summary>
    private readonly Border[] _grips;
    private IXLPicture? _selected;
    /// <summary>
    /// True while an Update is queued on the dispatcher, so repeated Invalidate calls add up to a
    /// single pass.
    /// </summary>
    private bool _scheduled;

    /// <summary>
    /// Null when no drag is active, -1 when the whole picture is being moved, 0 to 7 for the grip
    /// being dragged.
    /// </summary>
    private int? _dragGrip;
    /// <summary>
    /// Drag computes each new rectangle from these press-time values, not step by step, so rounding
    /// errors cannot build up during a long drag.
    /// </summary>
    private Point _dragStart;
    private Rect _startRect;

    public PictureLayer(SpreadsheetView view, WorkbookTab tab)
    {
        _view = view;
        _tab = tab;
        // Keeps images that reach past the layer's edge from drawing over the surrounding UI.
        ClipToBounds = true;

        // The transparent background makes the whole inside of the frame hit-testable, so a press
        // inside the selection starts a move instead of reaching the image or the grid below.
        _frame = new Border
        {
            BorderBrush = Accent,
            BorderThickness = new Thickness(1.5),
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            Focusable = true,
            FocusVisualStyle = null,
            Visibility = Visibility.Collapsed,
            ToolTip = "Sürükleyerek taşıyın; köşelerden boyutlandırın. " +
                      "Delete: sil, Ctrl+C: kopyala, Esc: bırak"
        };
        // -1 asks BeginDrag for a move rather than a resize.
        _frame.MouseLeftButtonDown += (_, e) => BeginDrag(-1, e);
        _frame.MouseMove += (_, e) => Drag(e);
        _frame.MouseLeftButtonUp += (_, e) => EndDrag(e);
        // If the frame loses capture for any reason, the drag is dropped without being committed.
        _frame.LostMouseCapture += (_, _) => CancelDrag();
        _frame.KeyDown += Frame_KeyDown;
        _frame.ContextMenu = CreateMenu();
        Children.Add(_frame);

        // Cursors listed in grip-index order; opposite grips share the same diagonal or straight
        // cursor.
        var cursors = new[]
        {
            Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE,
            Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE
        };
        _grips = new Border[8];
        for (var i = 0; i < 8; i++)
        {
            // Each handler gets its own copy of the index, because a lambda that used i would see
            // the value the loop ends with.
            var index = i;
            var grip = new Border
            {
                Width = GripSize,
                Height = GripSize,
                Background = Brushes.White,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1.5),
                Cursor = cursors[i],
                Visibility = Visibility.Collapsed
            };
            grip.MouseLeftButtonDown += (_, e) => BeginDrag(index, e);
            grip.MouseMove += (_, e) => Drag(e);
            grip.MouseLeftButtonUp += (_, e) => EndDrag(e);
            grip.LostMouseCapture += (_, _) => CancelDrag();
            _grips[i] = grip;
            Children.Add(grip);
        }

        // Both grids are watched for layout changes, and every Changed event the tab raises queues
        // a redraw so that pictures follow model edits.
        Watch(tab.Grid);
        Watch(tab.TopGrid);
        tab.Changed += (_, _) => Invalidate();
    }

    /// <summary>Layout değişince katmanı yeniden kurar; ızgaraya tıklama
    /// seçimi bırakır.</summary>
    public void Watch(DataGrid grid)
    {
        // LayoutUpdated fires very often, so the handler only queues work through Invalidate, and
        // only while the layer is visible and the grid is still one of the tab's current grids.
        grid.LayoutUpdated += (_, _) =>
        {
            if (IsVisible && (ReferenceEquals(grid, _tab.Grid) || ReferenceEquals(grid, _tab.TopGrid)))
                Invalidate();
        };
        // Runs in the preview phase, so a click on the grid clears the picture selection before
        // the grid handles the click.
        grid.PreviewMouseLeftButtonDown += (_, _) => Select(null);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public IXLPicture? Selected => _selected;

    /// <summary>
    /// Düzeni gecikmeli (Render önceliğinde) yeniden kurar; LayoutUpdated
    /// her çerçeve sel atar.
    /// </summary>
    public void Invalidate()
    {
        // Returns early if a pass is already queued, or if the tab is closed, so no Update runs
        // against a closed workbook.
        if (_scheduled || _tab.IsClosed) return;
        _scheduled = true;
        // Render priority lets many LayoutUpdated events in one dispatcher cycle end in a single
        // Update instead of one each.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before Update runs, so an Invalidate raised during this pass
            // queues another one instead of being lost.
            _scheduled = false;
            Update();
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Lays out the selection at once, then focuses the frame so that Frame_KeyDown receives
    /// Delete, Esc, copy, paste and arrow keys.
    /// </summary>
    public void Select(IXLPicture? picture)
    {
        if (ReferenceEquals(_selected, picture)) return;
        _selected = picture;
        Update();
        if (picture != null) _frame.Focus();
    }

    private void Update()
    {
        if (_tab.IsClosed) return;
        var ws = _tab.ActiveWorksheet;
        // Fast path when there are no pictures and nothing cached: clears the selection and hides
        // the frame and grips without building any geometry.
        if (ws.Pictures.Count == 0 && _images.Count == 0)
        {
            _selected = null;
            if (_frame.Visibility == Visibility.Visible)
            {
                _frame.Visibility = Visibility.Collapsed;
                foreach (var grip in _grips)
                    grip.Visibility = Visibility.Collapsed;
            }
            return;
        }
        // The list is copied once so that lookups and z-ordering in this pass all use the same set
        // of pictures.
        var pictures = ws.Pictures.ToList();

        // ToList builds the list of removed pictures before the dictionaries are changed, because
        // a dictionary cannot be modified while it is being enumerated.
        foreach (var gone in _images.Keys.Where(p => !pictures.Contains(p)).ToList())
        {
            Children.Remove(_images[gone]);
            _images.Remove(gone);
            _bitmaps.Remove(gone);
        }
        // Clears the selection if the selected picture was deleted or is not on the active sheet.
        if (_selected != null && !pictures.Contains(_selected))
            _selected = null;

        var geometry = new SheetGeometry(_tab, this);
        // Images are kept at child indices 0..n-1 in the sheet's order, so later pictures draw
        // above earlier ones, and the frame and grips added in the constructor always stay above
        // every image.
        var zOrder = 0;

        foreach (var picture in pictures)
        {
            if (!_images.TryGetValue(picture, out var image))
            {
                image = new Image
                {
                    Stretch = Stretch.Fill,
                    Cursor = Cursors.Hand
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                // The source can be null for formats that fail to decode; the Image is still
                // created and placed.
                image.Source = Bitmap(picture);
                var captured = picture;
                image.MouseLeftButtonDown += (_, e) =>
                {
                    // The picture is selected first because BeginDrag returns early when nothing
                    // is selected.
                    Select(captured);
                    BeginDrag(-1, e);
                };
                // The image shares the frame's menu, and opening the menu selects the picture so
                // that its commands act on the one that was clicked.
                image.ContextMenu = _frame.ContextMenu;
                image.ContextMenuOpening += (_, _) => Select(captured);
                _images[picture] = image;
            }

            // The image is moved in Children only when its index is wrong, so a steady layout does
            // not remove and insert elements on every pass.
            if (Children.IndexOf(image) != zOrder)
            {
                Children.Remove(image);
                Children.Insert(zOrder, image);
            }
            zOrder++;

            // While a drag is active, the selected picture follows the live rectangle and the
            // worksheet stays unchanged until the mouse is released.
            var rect = picture == _selected && _dragRect is { } live
                ? live
                : geometry.PictureRect(picture);
            // Pictures without a rectangle, or narrower or shorter than one unit, are hidden
            // instead of being placed.
            if (rect is null || rect.Value.Width < 1 || rect.Value.Height < 1)
            {
                image.Visibility = Visibility.Collapsed;
                continue;
            }

            Place(image, rect.Value);
            // Cuts the image to the region ClipFor returns for its anchor cell.
            SetClip(image, rect.Value,
                geometry.ClipFor(picture.TopLeftCell.Address.RowNumber,
                                 picture.TopLeftCell.Address.ColumnNumber));
        }

        // The frame is shown only when the selected picture's image is actually visible.
        if (_selected != null && _images.TryGetValue(_selected, out var frameTarget)
            && frameTarget.Visibility == Visibility.Visible)
        {
            // The frame uses the image position just set in this pass, so during a drag it matches
            // the live rectangle as well.
            var rect = new Rect(Canvas.GetLeft(frameTarget), Canvas.GetTop(frameTarget),
                                frameTarget.Width, frameTarget.Height);
            var clip = geometry.ClipFor(_selected.TopLeftCell.Address.RowNumber,
                                        _selected.TopLeftCell.Address.ColumnNumber);
            Place(_frame, rect);
            SetClip(_frame, rect, clip);
            var half = GripSize / 2;
            // Grip centre points in the same clockwise order as the grip indices.
            Point[] grips =
            {
                new(rect.Left, rect.Top), new(rect.Left + rect.Width / 2, rect.Top),
                new(rect.Right, rect.Top), new(rect.Right, rect.Top + rect.Height / 2),
                new(rect.Right, rect.Bottom), new(rect.Left + rect.Width / 2, rect.Bottom),
                new(rect.Left, rect.Bottom), new(rect.Left, rect.Top + rect.Height / 2)
            };
            // Grips outside the clip region are hidden, except the grip being dragged, which stays
            // visible under the pointer.
            for (var i = 0; i < 8; i++)
            {
                // Kırpma alanının dışında kalan tutamaç gösterilmiyor.
                if (clip is { } c && !c.Contains(grips[i]) && _dragGrip != i)
                {
                    _grips[i].Visibility = Visibility.Collapsed;
                    continue;
                }
                Place(_grips[i], new Rect(grips[i].X - half, grips[i].Y - half, GripSize, GripSize));
            }
        }
        else
        {
            _frame.Visibility = Visibility.Collapsed;
            foreach (var grip in _grips)
                grip.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns the cached result first, including a cached null, so each picture is decoded at most
    /// once while it stays on the sheet.
    /// </summary>
    private BitmapSource? Bitmap(IXLPicture picture)
    {
        if (_bitmaps.TryGetValue(picture, out var bitmap)) return bitmap;
        BitmapSource? source = null;
        try
        {
            // Decodes the full image stream at native resolution.
            source = Decode(picture.ImageStream.ToArray());
        }
        catch (Exception ex) when (ex is NotSupportedException
                                   or FileFormatException
                                   or ArgumentException
                                   or IOException)
        {
            // EMF/WMF gibi biçimler BitmapSource'a çözülmüyor.
        }
        // The result is cached even when it is null.
        _bitmaps[picture] = source;
        return source;
    }

    /// <summary>
    /// Akışı <b>hedef çözünürlükte</b> çöz: büyük bir fotoğraf küçük bir
    /// önizleme için tam boyutta dekode edilmiyor.
    /// </summary>
    public static BitmapSource Decode(byte[] bytes, int maxSide)
    {
        // Reads only the first frame's pixel size, using a delayed decoder on its own stream, and
        // gives the BitmapImage a fresh stream of the same bytes.
        var reader = new MemoryStream(bytes);
        // Boyut için tam çözmek yerine çözücünün kendi üstverisi.
        var meta = BitmapDecoder.Create(reader, BitmapCreateOptions.DelayCreation,
                                        BitmapCacheOption.None).Frames[0];
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        // Caps the longer side at maxSide; setting only one decode dimension lets WPF keep the
        // aspect ratio. For example, 4000×3000 with maxSide 400 decodes to width 400 (height 300),
        // 1000×3000 decodes to height 400, and images already within the cap keep their natural
        // size.
        if (meta.PixelWidth >= meta.PixelHeight
            && meta.PixelWidth > maxSide)
            image.DecodePixelWidth = maxSide;
        else if (meta.PixelHeight > maxSide)
            image.DecodePixelHeight = maxSide;
        image.EndInit();
        // OnLoad reads all data at EndInit, and freezing makes the bitmap read-only so it can be
        // shared, for example by the cache and the clipboard.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Decodes at full size; InsertFile uses the result for its pixel dimensions.
    /// </summary>
    public static BitmapSource Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Değer değişmediyse özelliği yeniden yazmaz; <c>NaN</c> değerler eşit sayılır.
    /// </summary>
    private static void Place(FrameworkElement element, Rect rect)
    {
        // Treats values within 0.01 as equal, and NaN as equal to NaN, because Canvas.Left and
        // Width are NaN until they are first set.
        static bool Same(double a, double target) =>
            Math.Abs(a - target) < 0.01 || (double.IsNaN(a) && double.IsNaN(target));

        // Writing only real changes keeps nearly identical values from starting another layout
        // pass, which would raise LayoutUpdated again and queue another Update.
        if (!Same(Canvas.GetLeft(element), rect.Left)) Canvas.SetLeft(element, rect.Left);
        if (!Same(Canvas.GetTop(element), rect.Top)) Canvas.SetTop(element, rect.Top);
        if (!Same(element.Width, rect.Width)) element.Width = rect.Width;
        if (!Same(element.Height, rect.Height)) element.Height = rect.Height;
        if (element.Visibility != Visibility.Visible) element.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Eleman kırpma alanından taşıyorsa yalnız alanın içindeki kısmı gösterilir;
    /// alan yoksa ya da eleman tamamen içindeyse kırpma kaldırılır.
    /// </summary>
    private static void SetClip(UIElement image, Rect rect, Rect? area)
    {
        // With no clip region, or an element fully inside it, any existing clip is removed.
        if (area is not { } a || a.Contains(rect))
        {
            if (image.Clip != null) image.Clip = null;
            return;
        }
        // Görünür dikdörtgen, elemanın kendi koordinatında.
        var visible = Rect.Intersect(a, rect);
        // The clip is expressed in the element's own coordinates: rect (100,50,200,100) with area
        // (0,80,500,500) intersects at (100,80,200,70), which becomes local (0,30,200,70); no
        // overlap gives a zero rectangle that hides the element.
        visible = visible.IsEmpty
            ? new Rect(0, 0, 0, 0)
            : new Rect(visible.X - rect.X, visible.Y - rect.Y,
                       visible.Width, visible.Height);
        // An identical geometry is not replaced, which avoids a redraw.
        if (image.Clip is RectangleGeometry g && g.Rect == visible) return;
        image.Clip = new RectangleGeometry(visible);
    }

    /// <summary>
    /// Works only on a selected picture that has an image; marking the event handled stops the
    /// image or grid from also processing the press.
    /// </summary>
    private void BeginDrag(int grip, MouseButtonEventArgs e)
    {
        if (_selected is null || !_images.TryGetValue(_selected, out var image)) return;
        e.Handled = true;
        _frame.Focus();
        _dragGrip = grip;
        _dragStart = e.GetPosition(this);
        // The starting rectangle comes from the image's current placement, not from the model.
        _startRect = new Rect(Canvas.GetLeft(image), Canvas.GetTop(image),
                              image.Width, image.Height);
        // _dragRect stays null until the pointer passes the dead zone, so a plain click moves
        // nothing; capturing the frame or grip keeps Move and Up events arriving after the pointer
        // leaves it.
        _dragRect = null;
        (grip < 0 ? (IInputElement)_frame : _grips[grip]).CaptureMouse();
    }

    private void Drag(MouseEventArgs e)
    {
        // Ignores mouse movement unless a drag started by BeginDrag is active.
        if (_dragGrip is not { } grip || _selected is null) return;
        var pos = e.GetPosition(this);
        var dx = pos.X - _dragStart.X;
        var dy = pos.Y - _dragStart.Y;
        // A 3-unit dead zone applies only before the first real movement; once the drag has
        // started it has no threshold.
        if (_dragRect is null && Math.Abs(dx) < 3 && Math.Abs(dy) < 3) return;
        var rect = _startRect;
        if (grip < 0)
        {
            rect.Offset(dx, dy);
        }
        else
        {
            var left = rect.Left;
            var top = rect.Top;
            var right = rect.Right;
            var bottom = rect.Bottom;
            // Each grip moves only its own edges, and the rectangle never gets smaller than 4
            // units: from (100,100,200,100), grip 4 with dx=-250 gives right = max(104, 50) = 104.
            if (grip is 0 or 7 or 6) left = Math.Min(right - 4, left + dx);
            if (grip is 2 or 3 or 4) right = Math.Max(left + 4, right + dx);
            if (grip is 0 or 1 or 2) top = Math.Min(bottom - 4, top + dy);
            if (grip is 4 or 5 or 6) bottom = Math.Max(top + 4, bottom + dy);
            rect = new Rect(new Point(left, top), new Point(right, bottom));

            // Köşe tutamaçlarında (0/2/4/6) Shift basılı değilse en-boy oranı
            // korunuyor; kenar tutamaçları serbest ölçekliyor.
            if (grip % 2 == 0
                && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                && _startRect.Height > 0)
            {
                // Keeps the corner opposite the grip fixed: a 200×100 start has ratio 2, and a
                // drag to 260×100 gives w = max(260, 200) = 260 and h = 130; for grip 0 the x
                // position becomes the start right edge minus 260.
                var ratio = _startRect.Width / _startRect.Height;
                var w = Math.Max(rect.Width, rect.Height * ratio);
                var h = w / ratio;
                var x = grip == 0 || grip == 6 ? _startRect.Right - w : _startRect.Left;
                var y = grip == 0 || grip == 2 ? _startRect.Bottom - h : _startRect.Top;
                rect = new Rect(x, y, w, h);
            }
        }
        // Update runs synchronously so the image and frame follow the pointer without waiting for
        // a queued pass.
        _dragRect = rect;
        Update();
    }

    private void EndDrag(MouseButtonEventArgs e)
    {
        if (_dragGrip is null) return;
        e.Handled = true;
        // The drag rectangle and selection are read first because CancelDrag clears them.
        var dropped = _dragRect;
        var picture = _selected;
        // Releasing capture also raises LostMouseCapture, which calls CancelDrag again; a second
        // call only clears state that is already clear.
        Mouse.Capture(null);
        CancelDrag();
        // A press with no real movement ends here without adding an undo step.
        if (dropped is not { } rect || picture is null) return;

        var geometry = new SheetGeometry(_tab, this);
        // CellAt turns the dropped top-left point into a cell and an offset inside it; a drop
        // outside every cell is discarded.
        if (geometry.CellAt(rect.TopLeft) is not { } cell) return;

        // Anchor, offsets and size are rounded to whole numbers, with a minimum size of 4.
        var before = PictureState.Of(picture);
        var after = before with
        {
            Row = cell.Row,
            Column = cell.Column,
            OffsetX = (int)Math.Round(cell.Dx),
            OffsetY = (int)Math.Round(cell.Dy),
            Width = Math.Max(4, (int)Math.Round(rect.Width)),
            Height = Math.Max(4, (int)Math.Round(rect.Height)),
            // Serbest yüzen resim taşındığında hücreye çapalanıyor.
            Placement = before.Placement == XLPicturePlacement.FreeFloating
                ? XLPicturePlacement.Move
                : before.Placement
        };
        // Record equality means a drag that returns to the same cell and offsets adds no undo
        // step.
        if (after == before) return;

        var ws = _tab.ActiveWorksheet;
        // The second closure restores the earlier state and the third applies the new one, both
        // through name lookup on this sheet.
        _tab.Do(new ActionStep(ws, () => before.Apply(ws), () => after.Apply(ws)));
        Invalidate();
    }

    private void CancelDrag()
    {
        _dragGrip = null;
        _dragRect = null;
        Invalidate();
    }

    /// <summary>
    /// Çerçeve odaktayken klavye kısayolları: Delete/Backspace, Esc, Ctrl+C/X/V
    /// ve ok tuşlarıyla taşıma (Ctrl+ok = 10 px).
    /// </summary>
    private void Frame_KeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            // Delete and Backspace both remove the selected picture.
            case Key.Delete or Key.Back:
                DeleteSelected();
                break;
            case Key.Escape:
                Select(null);
                // Focus goes back to the grid so that typing continues there after the selection
                // is released.
                _view.FocusGrid();
                break;
            case Key.C when ctrl:
                CopySelected();
                break;
            case Key.X when ctrl:
                // Cut deletes only after the copy succeeds, so a failed clipboard write never
                // loses the picture.
                if (CopySelected()) DeleteSelected();
                break;
            case Key.V when ctrl:
                PasteFromClipboard();
                break;
            // Arrow keys are taken only while a picture is selected; without one they reach
            // default, stay unhandled and pass on.
            case Key.Left or Key.Right or Key.Up or Key.Down
                when _selected != null:
                Nudge(e.Key, ctrl ? 10 : 1);
                break;
            default:
                // Keys not listed here are left for other handlers.
                return;
        }
        e.Handled = true;
    }

    /// <summary>Seçili resmi ok tuşu yönünde kaydırır; yeni çapa/konum tek
    /// geri-al adımı olarak yazılıyor.</summary>
    private void Nudge(Key key, int step)
    {
        // Moves the on-screen rectangle by the step, then turns it back into an anchor cell and
        // offsets, so crossing a cell edge re-anchors the picture to the neighbouring cell while
        // its size stays the same.
        if (_selected is not { } picture) return;
        if (!_images.TryGetValue(picture, out var image) || image.Visibility != Visibility.Visible)
            return;
        var rect = new Rect(Canvas.GetLeft(image), Canvas.GetTop(image), image.Width, image.Height);
        rect.Offset(key switch
        {
            Key.Left => -step,
            Key.Right => step,
            _ => 0
        }, key switch
        {
            Key.Up => -step,
            Key.Down => step,
            _ => 0
        });
        // A move whose new top-left falls outside every cell is ignored.
        if (new SheetGeometry(_tab, this).CellAt(rect.TopLeft) is not { } cell) return;
        var before = PictureState.Of(picture);
        var after = before with
        {
            Row = cell.Row,
            Column = cell.Column,
            OffsetX = (int)Math.Round(cell.Dx),
            OffsetY = (int)Math.Round(cell.Dy)
        };
        if (after == before) return;
        var ws = _tab.ActiveWorksheet;
        _tab.Do(new ActionStep(ws, () => before.Apply(ws), () => after.Apply(ws)));
        Invalidate();
    }

    private ContextMenu CreateMenu()
    {
        var menu = new ContextMenu();
        // Creates an item, wires its click to the action and adds it to the menu in call order.
        MenuItem Item(string header, string? gesture, Action action)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        Item("Kes", "Ctrl+X", () => { if (CopySelected()) DeleteSelected(); });
        Item("Kopyala", "Ctrl+C", () => CopySelected());
        Item("Sil", "Delete", DeleteSelected);
        menu.Items.Add(new Separator());
        Item("Özgün boyutuna döndür", null, ResetSize);
        Item("Resmi farklı kaydet…", null, SaveSelectedAs);
        return menu;
    }

    /// <summary>
    /// Seçili resmi özgün boyutuna döndürür.
    /// </summary>
    private void ResetSize()
    {
        // Does nothing without a selection, or when the stored original size is zero or negative.
        if (_selected is not { } picture) return;
        if (picture.OriginalWidth <= 0 || picture.OriginalHeight <= 0) return;
        var before = PictureState.Of(picture);
        var after = before with { Width = picture.OriginalWidth, Height = picture.OriginalHeight };
        if (after == before) return;
        var ws = _tab.ActiveWorksheet;
        _tab.Do(new ActionStep(ws, () => before.Apply(ws), () => after.Apply(ws)));
        Invalidate();
    }

    private void SaveSelectedAs()
    {
        if (_selected is not { } picture) return;
        // The file extension follows the picture's format, and any format not listed is saved as
        // .jpg.
        var extension = picture.Format switch
        {
            XLPictureFormat.Png => ".png",
            XLPictureFormat.Gif => ".gif",
            XLPictureFormat.Bmp => ".bmp",
            XLPictureFormat.Emf => ".emf",
            XLPictureFormat.Wmf => ".wmf",
            XLPictureFormat.Tiff => ".tif",
            _ => ".jpg"
        };
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = picture.Name + extension,
            Filter = $"Resim (*{extension})|*{extension}"
        };
        // Writes the picture's stored bytes unchanged, without re-encoding.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            File.WriteAllBytes(dialog.FileName, picture.ImageStream.ToArray());
    }

    /// <summary>
    /// Silme/kesmeyi geri alınabilir yapıyor: tüm resmin (özgün adı
    /// + akış baytları) tutulduğu anlık görüntü.
    /// </summary>
    public void DeleteSelected()
    {
        // The full state, bytes and format are captured before removal, so undo can rebuild the
        // picture with the same name, anchor, size and placement through PictureState.Add.
        if (_selected is not { } picture) return;
        var ws = _tab.ActiveWorksheet;
        var state = PictureState.Of(picture);
        var bytes = picture.ImageStream.ToArray();
        var format = picture.Format;
        // The selection is cleared first so the next Update does not look for the deleted picture.
        _selected = null;
        _tab.Do(new ActionStep(ws,
            () => state.Add(ws, bytes, format),
            () => ws.Pictures.Delete(state.Name)));
        Invalidate();
        _view.FocusGrid();
    }

    public bool CopySelected()
    {
        // Needs a decodable bitmap for the standard image format, so pictures that fail to decode
        // cannot be copied and this returns false.
        if (_selected is not { } picture) return false;
        var bitmap = Bitmap(picture);
        if (bitmap is null) return false;
        try
        {
            var data = new DataObject();
            data.SetImage(bitmap);
            data.SetData(ClipboardFormat,
                new MemoryStream(PictureClip.Encode(
                    picture.ImageStream.ToArray(), picture.Format,
                    picture.Width, picture.Height)));
            // copy: true keeps the data on the clipboard after the application exits; a
            // COMException, for example when another process holds the clipboard, makes the copy
            // return false.
            Clipboard.SetDataObject(data, copy: true);
            return true;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Önce kendi pano biçimimizdeki özgün baytlar ve boyut aranıyor; yoksa
    /// panodaki görsel PNG olarak ekleniyor.
    /// </summary>
    public bool PasteFromClipboard()
    {
        try
        {
            // Pasting from the private format restores the original bytes, format and size
            // exactly.
            if (Clipboard.ContainsData(ClipboardFormat)
                && PictureClip.Decode(Clipboard.GetData(ClipboardFormat)) is { } clip)
            {
                Insert(clip.Bytes, clip.Format, clip.Width, clip.Height);
                return true;
            }
            // A plain image is used only when the clipboard holds no text as well; otherwise paste
            // returns false.
            if (!Clipboard.ContainsImage() || Clipboard.ContainsText()) return false;
            var image = Clipboard.GetImage();
            if (image is null) return false;
            // A plain clipboard image is re-encoded as PNG before it is inserted.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            Insert(stream.ToArray(), XLPictureFormat.Png,
                   image.PixelWidth, image.PixelHeight);
            return true;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                   or InvalidOperationException
                                   or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Dosyayı özgün biçimiyle ekler; PNG'ye yeniden kodlamaz.</summary>
    public bool InsertFile(string path)
    {
        // Unknown extensions are stored as Jpeg; the full decode is used only to read the pixel
        // size.
        var bytes = File.ReadAllBytes(path);
        var format = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => XLPictureFormat.Png,
            ".gif" => XLPictureFormat.Gif,
            ".bmp" => XLPictureFormat.Bmp,
            ".tif" or ".tiff" => XLPictureFormat.Tiff,
            _ => XLPictureFormat.Jpeg
        };
        var size = Decode(bytes);
        Insert(bytes, format, size.PixelWidth, size.PixelHeight);
        return true;
    }

    /// <summary>Resmi geçerli hücreye, en çok 480×360'a sığacak biçimde ekler;
    /// geri al resmi aynı adla siliyor, yinele yeniden ekliyor
    /// (<see cref="PictureState"/>).</summary>
    private void Insert(byte[] bytes, XLPictureFormat format, int width, int height)
    {
        var ws = _tab.ActiveWorksheet;
        // Anchors at the current cell, or at A1 (1,1) when there is none.
        var (row, column) = _view.CurrentPosition ?? (1, 1);
        // Shrinks the picture to fit within 480×360 and never enlarges it: 1200×600 gives min(1,
        // 0.4, 0.6) = 0.4, so 480×240, while 300×200 stays as it is; Math.Max(1, …) guards against
        // dividing by zero.
        var scale = Math.Min(1.0, Math.Min(480.0 / Math.Max(1, width),
                                           360.0 / Math.Max(1, height)));
        // The undo and redo closures both find the picture by this name.
        var name = PastedPictures.UniqueName(ws);
        var state = new PictureState(name, row, column, 0, 0,
                                     Math.Max(4, (int)(width * scale)),
                                     Math.Max(4, (int)(height * scale)),
                                     XLPicturePlacement.Move);
        _tab.Do(new ActionStep(ws,
            () => ws.Pictures.Delete(name),
            () => state.Add(ws, bytes, format)));
        // The picture is laid out at once so that its image exists when it is looked up and
        // selected.
        Update();
        if (ws.Pictures.TryGetPicture(name, out var picture)) Select(picture);
    }
}
