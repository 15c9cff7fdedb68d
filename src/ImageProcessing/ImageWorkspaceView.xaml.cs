/*
 * Shows an image inside a scroll viewer and sizes it by a zoom factor. The factor is either fitted
 * to the viewport or set by hand, and ZoomChanged is raised after each change. The _fit flag
 * decides whether a viewport resize or a new image recomputes the fitted zoom or keeps the current
 * one, and any manual zoom clears it. Two toggle tools that exclude each other act on the mouse
 * over the picture: the picker shows the pixel under the cursor in a floating tip and copies its
 * hex on click, and the transparency tool raises TransparencyRequested with the clicked pixel and
 * the tool settings. Escape closes both tools through a key handler attached to the host window
 * while the view is loaded, and dropped files are reported through FileDropped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zenmetix.App.Modules.ImageProcessing;

/// <summary>
/// Goruntu isleme modulunun zoom/pan calisma alani: gorseli ScrollViewer icinde olcekleyip
/// kaydirir, renk secici ve sihirli degnek araclarini sunar, birakilan dosyalari bildirir.
/// </summary>
public partial class ImageWorkspaceView : UserControl
{
    /// <summary>
    /// Every zoom passes through SetZoom, which clamps it to this range.
    /// </summary>
    private const double MinZoom = 0.02;
    private const double MaxZoom = 32;
    /// <summary>
    /// ZoomIn multiplies by this step and ZoomOut divides by it, so three ZoomIn steps from 1 give
    /// 1.953125.
    /// </summary>
    private const double ZoomStep = 1.25;

    /// <summary>
    /// A null image means the empty state; PixelAt and ColorAt assume it is non-null.
    /// </summary>
    private BitmapSource? _image;
    /// <summary>
    /// The window is stored so that Unloaded can unsubscribe from the same instance that Loaded
    /// subscribed to.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// While true, the zoom follows the viewport, and resizes or new images recompute it.
    /// </summary>
    private bool _fit = true;
    /// <summary>
    /// This is the pixel the tip last showed; setting it to null forces the next mouse move to
    /// redraw the tip.
    /// </summary>
    private (int X, int Y)? _lastPicked;

    /// <summary>
    /// This buffer is reused by ColorAt for one pixel, so mouse moves do not allocate.
    /// </summary>
    private readonly byte[] _pixel = new byte[4];
    /// <summary>
    /// A single brush is kept and its Color is changed in place instead of creating a brush for
    /// each pixel.
    /// </summary>
    private readonly System.Windows.Media.SolidColorBrush _swatchBrush = new();

    public double Zoom { get; private set; } = 1;

    public event EventHandler? ZoomChanged;
    public event EventHandler<string>? FileDropped;
    public event EventHandler<TransparencyRequest>? TransparencyRequested;

    public ImageWorkspaceView()
    {
        InitializeComponent();

        // The view refits on resize only in fit mode, so a manual zoom survives window resizes.
        Scroller.SizeChanged += (_, _) => { if (_fit) ApplyFit(); };
        Scroller.PreviewMouseWheel += Scroller_PreviewMouseWheel;
        Scroller.DragOver += Scroller_DragOver;
        Scroller.Drop += Scroller_Drop;

        Loaded += (_, _) =>
        {
            // The parent window is resolved on Loaded because the control is not yet in a window
            // while its constructor runs.
            _window = Window.GetWindow(this);
            if (_window is not null)
            {
                _window.PreviewKeyDown += Window_PreviewKeyDown;
            }
        };
        Unloaded += (_, _) =>
        {
            // Open tools are closed on unload so the view comes back without an active tool or a
            // stale tip.
            CloseTools();
            if (_window is not null)
            {
                _window.PreviewKeyDown -= Window_PreviewKeyDown;
            }
            _window = null;
        };
    }

    /// <summary>
    /// A null image shows the empty hint, disables both tool buttons and closes the tools. With
    /// resetZoom the view returns to fit mode; otherwise the current mode is kept. For example, a
    /// manual zoom of 2 on a new 800-pixel-wide image gives a width of 1600.
    /// </summary>
    public void SetImage(BitmapSource? image, bool resetZoom)
    {
        _image = image;
        _lastPicked = null;
        Picture.Source = image;
        Frame.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
        EmptyHint.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
        TransparentButton.IsEnabled = PickerButton.IsEnabled = image is not null;
        if (image is null)
        {
            CloseTools();
        }

        if (resetZoom)
        {
            _fit = true;
        }

        if (_fit)
        {
            ApplyFit();
        }
        else
        {
            // The same factor is reapplied so the Picture size matches the new image's pixel
            // dimensions.
            SetZoom(Zoom);
        }
    }

    public void ZoomToFit()
    {
        _fit = true;
        ApplyFit();
    }

    public void ZoomActual()
    {
        // At a factor of 1 the Picture is exactly PixelWidth by PixelHeight units.
        SetZoomManual(1);
    }

    public void ZoomIn()
    {
        SetZoomManual(Zoom * ZoomStep);
    }

    public void ZoomOut()
    {
        SetZoomManual(Zoom / ZoomStep);
    }

    /// <summary>
    /// Every manual zoom leaves fit mode, so later viewport resizes do not override it.
    /// </summary>
    private void SetZoomManual(double zoom)
    {
        _fit = false;
        SetZoom(zoom);
    }

    private void ApplyFit()
    {
        if (_image is null)
        {
            return;
        }

        // 24 units are kept as margin, and Math.Max(1) keeps the sizes positive while the viewport
        // is still unmeasured. For example, a 1024×768 viewport and a 4000×3000 image give
        // min(0.25, 0.248), which is 0.248.
        double availableWidth = Math.Max(1, Scroller.ActualWidth - 24);
        double availableHeight = Math.Max(1, Scroller.ActualHeight - 24);
        // Fit yalnizca kucultur; kucuk gorseller 100% olarak ortalanir.
        SetZoom(Math.Min(1, Math.Min(availableWidth / _image.PixelWidth, availableHeight / _image.PixelHeight)));
    }

    private void SetZoom(double zoom)
    {
        // For example, ZoomIn at 30 asks for 37.5, which is clamped to 32.
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        if (_image is not null)
        {
            Picture.Width = _image.PixelWidth * Zoom;
            Picture.Height = _image.PixelHeight * Zoom;
            // At 2× and above, nearest-neighbour scaling shows crisp pixel blocks; below that,
            // smooth scaling is used.
            RenderOptions.SetBitmapScalingMode(Picture, Zoom >= 2 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        }

        // This is raised even without an image, so listeners can still show the factor.
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    private void PickerButton_Checked(object sender, RoutedEventArgs e)
    {
        // Renk secici ile sihirli degnek ayni anda acik kalmaz.
        TransparentButton.IsChecked = false;
    }

    private void TransparentButton_Checked(object sender, RoutedEventArgs e)
    {
        // The colour tip belongs to the picker, so it is hidden when the picker is switched off
        // this way.
        PickerButton.IsChecked = false;
        ColorTip.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// IsChecked is a nullable bool, so only an explicit true counts.
    /// </summary>
    private bool IsPicking => PickerButton.IsChecked == true;

    private void CloseTools()
    {
        PickerButton.IsChecked = false;
        TransparentButton.IsChecked = false;
        ColorTip.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The position is mapped by its proportion of the rendered size. For example, a 200-pixel
    /// image shown 400 wide maps X 399.9 to pixel 199. The clamp keeps edge positions inside the
    /// image.
    /// </summary>
    private (int X, int Y) PixelAt(MouseEventArgs e)
    {
        Point position = e.GetPosition(Picture);
        int x = Math.Clamp((int)(position.X / Picture.ActualWidth * _image!.PixelWidth), 0, _image.PixelWidth - 1);
        int y = Math.Clamp((int)(position.Y / Picture.ActualHeight * _image.PixelHeight), 0, _image.PixelHeight - 1);
        return (x, y);
    }

    private Color ColorAt(int x, int y)
    {
        // A 1×1 rectangle is copied with a stride of 4, and the bytes are read in blue, green,
        // red, alpha order.
        _image!.CopyPixels(new Int32Rect(x, y, 1, 1), _pixel, 4, 0);
        // BGRA
        return Color.FromArgb(_pixel[3], _pixel[2], _pixel[1], _pixel[0]);
    }

    /// <summary>
    /// Alpha is left out of the hex and is shown separately in the tip text.
    /// </summary>
    private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private void Picture_MouseMove(object sender, MouseEventArgs e)
    {
        if (_image is null || !IsPicking)
        {
            return;
        }

        (int x, int y) = PixelAt(e);
        // Yalniz piksel degisince renk okunup panel yeniden cizilir; periyodik zamanlayici
        // yok, pano tetiklenmez.
        if (_lastPicked != (x, y) || ColorTip.Visibility != Visibility.Visible)
        {
            _lastPicked = (x, y);
            Color color = ColorAt(x, y);
            _swatchBrush.Color = color;
            // The fill is assigned once; after that, only the shared brush's colour changes.
            if (!ReferenceEquals(ColorSwatch.Fill, _swatchBrush))
            {
                ColorSwatch.Fill = _swatchBrush;
            }

            ColorHexText.Text = ToHex(color);
            string info = $"RGB {color.R}, {color.G}, {color.B}";
            if (color.A < 255)
            {
                // Integer percentage; for example, an alpha of 128 gives 50.
                info += $"  ·  opaklık %{color.A * 100 / 255}";
            }

            ColorInfoText.Text = info + "  ·  tıkla: kopyala";
            ColorTip.Visibility = Visibility.Visible;
        }

        // The tip follows the cursor on every move, even when the pixel is unchanged.
        PositionTip(e.GetPosition(Stage));
    }

    private void PositionTip(Point mouse)
    {
        // Measuring with unbounded space yields the tip's natural size for the overflow checks.
        ColorTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double width = ColorTip.DesiredSize.Width;
        double height = ColorTip.DesiredSize.Height;

        // Imlecin sag-alt kosesine yapisik; panel ekranin disina tasarsa sola/yukari catar.
        double left = mouse.X + 18;
        double top = mouse.Y + 18;
        // For example, on an 800-wide stage with a 200-wide tip and the mouse at 700, 718
        // overflows, so left becomes 488.
        if (left + width > Stage.ActualWidth)
        {
            left = mouse.X - width - 12;
        }

        if (top + height > Stage.ActualHeight)
        {
            top = mouse.Y - height - 12;
        }

        // Math.Max(0) stops a flipped tip from going past the stage's top or left edge.
        Canvas.SetLeft(ColorTip, Math.Max(0, left));
        Canvas.SetTop(ColorTip, Math.Max(0, top));
    }

    private void Picture_MouseLeave(object sender, MouseEventArgs e)
    {
        ColorTip.Visibility = Visibility.Collapsed;
    }

    private void Picture_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_image is null)
        {
            return;
        }

        if (IsPicking)
        {
            (int x, int y) = PixelAt(e);
            string hex = ToHex(ColorAt(x, y));
            // Clearing this makes the next mouse move redraw the pixel info in place of the copy
            // message.
            _lastPicked = null;
            try
            {
                // A COMException from the clipboard is caught and turned into a retry message.
                Clipboard.SetText(hex);
                ColorInfoText.Text = hex + " panoya kopyaland\u0131";
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                ColorInfoText.Text = "Panoya kopyalanamad\u0131, tekrar deneyin";
            }

            e.Handled = true;
            return;
        }

        if (TransparentButton.IsChecked != true)
        {
            return;
        }

        (int px, int py) = PixelAt(e);
        // The view only reports the pixel, the whole-number tolerance from the slider and the
        // contiguity flag; the subscriber changes the image.
        TransparencyRequested?.Invoke(this,
            new TransparencyRequest(px, py, (int)ToleranceSlider.Value, ContiguousBox.IsChecked == true));
        e.Handled = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The handler sees keys for the whole window, so it acts only while the view is visible
        // and a tool is open; otherwise Escape passes on.
        if (e.Key == Key.Escape && IsVisible && (IsPicking || TransparentButton.IsChecked == true))
        {
            CloseTools();
            e.Handled = true;
        }
    }

    private void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl with no other modifier zooms; otherwise the wheel scrolls normally.
        if (_image is null || Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        // Only the sign of Delta is used, so each wheel event moves exactly one zoom step.
        if (e.Delta > 0)
        {
            ZoomIn();
        }
        else
        {
            ZoomOut();
        }

        e.Handled = true;
    }

    private static string? GetDroppedFile(DragEventArgs e)
    {
        // When several files are dropped, only the first is used.
        return e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0 ? files[0] : null;
    }

    private void Scroller_DragOver(object sender, DragEventArgs e)
    {
        // The copy cursor is shown only when the drag carries at least one file.
        e.Effects = GetDroppedFile(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void Scroller_Drop(object sender, DragEventArgs e)
    {
        if (GetDroppedFile(e) is { } file)
        {
            FileDropped?.Invoke(this, file);
        }
    }
}
