/*
 * Provides the editing surface for one presentation part. SlideRenderer draws the part into a
 * canvas, and a transparent overlay canvas above it carries selection outlines, handles, badges,
 * snap guides, rubber bands and the text session. Mouse and keyboard handlers drive a small drag
 * state machine: mouse-down picks a handle, a shape or empty space; mouse-move changes only the
 * visuals or draws previews; mouse-up writes the result into the part's XML through Edit or the
 * document's merged edit. Refresh throws away the rendered visuals and builds new ones, then finds
 * the selection and the open group again by shape id. All positions are in slide units, and zoom
 * is only a layout transform on the frame, so overlay sizes are divided by Zoom to keep a fixed
 * on-screen size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using Point = System.Windows.Point;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>A slide (or layout/master) that the user can select, move,
/// resize, rotate and delete. The rendering layer is shared with the viewer;
/// this adds an overlay of selection adorners and input, and writes every
/// change back to the part's XML through the document's undo stack.</summary>
public sealed class SlideEditor : Grid
{
    private readonly ScrollViewer _scroll;
    private readonly Grid _host;
    private readonly Border _frame;
    private readonly Canvas _overlay;
    /// <summary>
    /// Replaced by a freshly rendered canvas on every Refresh and always kept as child 0 of _host,
    /// so the overlay and any preview stay above it.
    /// </summary>
    private Canvas _rendered;
    /// <summary>
    /// Holds visual elements rather than XML, so they go stale whenever _rendered is replaced;
    /// Refresh maps them back through their shape ids.
    /// </summary>
    private readonly List<FrameworkElement> _selected = new();
    private FrameworkElement _scope;        // group being edited into
    private FrameworkElement _preview;      // master/layout shown in place of the slide
    /// <summary>
    /// Drag state, set on mouse-down and reset to None on mouse-up; in None, mouse-move does
    /// nothing.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// Mouse-down point relative to _rendered, in slide units whatever the zoom; every drag delta
    /// and rubber band is measured from it.
    /// </summary>
    private Point _start;
    private Handle _handle;
    /// <summary>
    /// Pointer angle around the shape centre at mouse-down, in degrees; rotating adds how far this
    /// angle has changed to the shape's stored rotation.
    /// </summary>
    private double _rotationStart;
    /// <summary>
    /// The unrotated box in the shape's own coordinates, with its origin at 0,0; edges that the
    /// dragged handle does not move keep these values.
    /// </summary>
    private Rect _resizeLocal;
    /// <summary>
    /// Marquee or draw band on the overlay, removed and set to null when the mouse is released.
    /// </summary>
    private Rectangle _rubber;
    private readonly List<Line> _guides = new();
    /// <summary>
    /// The correction added by the most recent Snap call; reset at the start of each call.
    /// </summary>
    private Vector _snap;
    private double _pendingRotation;
    /// <summary>
    /// Resize result in shape-local coordinates. Rect.Empty means no resize is waiting, and
    /// CommitResize resets it once it has read it.
    /// </summary>
    private Rect _pendingResize = Rect.Empty;
    /// <summary>
    /// Sheet and selection key of the last arrow nudge, used to decide whether the next nudge joins
    /// the same undo entry.
    /// </summary>
    private string _nudgeBase;
    private DateTime _nudgeTime;
    private int _nudgeSerial;
    /// <summary>
    /// Slide positions of the vertical and horizontal snap guides, or null when that axis did not
    /// snap.
    /// </summary>
    private double? _guideX, _guideY;

    /// <summary>
    /// Pending means the press landed on a selected shape but has not yet travelled far enough to
    /// count as a move.
    /// </summary>
    private enum Mode { None, Pending, Moving, Resizing, Rotating, Marquee, Drawing }
    private enum Handle { None, TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left, Rotate }

    public PptxDocument Document { get; private set; }
    public ImageCache Images { get; private set; }
    /// <summary>The part being edited — a slide, layout or master.</summary>
    public OpenXmlPart Sheet { get; private set; }
    /// <summary>
    /// Null when the part being edited is a layout or master rather than a slide.
    /// </summary>
    public SlidePart Slide => Sheet as SlidePart;
    public int SlideNumber { get; private set; }

    public event EventHandler SelectionChanged;
    /// <summary>
    /// Built fresh on each read from the selected visuals' tags, so callers get a list that later
    /// selection changes do not alter.
    /// </summary>
    public IReadOnlyList<XElement> Selection =>
        _selected.Select(Tag).Select(t => t.Element).ToList();

    /// <summary>
    /// Scale applied to the frame. SetZoom keeps it within 0.1 to 4; fit-to-window keeps it within
    /// 0.05 to 4.
    /// </summary>
    public double Zoom { get; private set; } = 1;
    public bool FitToWindow { get; set; } = true;
    public event EventHandler ZoomChanged;

    public TextEditSession TextSession { get; private set; }
    public event EventHandler TextSessionChanged;

    /// <summary>Tool window is waiting for the user to draw the new shape —
    /// mouse-down opens a dashed rubber band instead of starting a selection
    /// so a click-drag-release creates the shape at that rectangle. The
    /// pending preset key stays set until the band commits (or is cancelled).</summary>
    public (string Preset, string Name)? PendingInsert { get; private set; }

    /// <summary>
    /// Builds the visual tree: a scroll viewer holds a centring grid, that grid holds the white
    /// frame, and the frame holds _host. _host stacks the rendered canvas under the overlay, and
    /// only the frame gets the zoom transform.
    /// </summary>
    public SlideEditor()
    {
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = FindResource("PlateBrush") as Brush
                ?? Brushes.Gainsboro,
        };
        // While fitting, every size change works out the zoom again so the slide keeps filling the
        // available space.
        SizeChanged += (a, b) => { if (FitToWindow) ApplyZoom(); };

        _rendered = new Canvas();
        _host = new Grid { ClipToBounds = true };
        _frame = new Border
        {
            Background = Brushes.White,
            BorderBrush = ((Brush?)App.Current.TryFindResource("LineBrush")) ?? Brushes.Silver,
            BorderThickness = new Thickness(1),
            Child = _host,
        };
        _scroll.Content = new Grid
        {
            MinWidth = 1, MinHeight = 1,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Children = { _frame },
        };
        Children.Add(_scroll);
        // A transparent background, rather than none, makes empty parts of the overlay
        // hit-testable, so clicks anywhere on the slide bubble up to the editor's mouse handlers.
        _overlay = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
        // Order matters: the rendered canvas goes in first so the overlay, added second, draws and
        // hit-tests on top of it.
        _host.Children.Add(_rendered);
        _host.Children.Add(_overlay);
        // Keyboard events reach the editor only while it has focus; mouse-down and EndTextEdit
        // call Focus for that reason.
        Focusable = true;
        MouseDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseUp += OnMouseUp;
        KeyDown += OnKeyDown;
        TextInput += OnTextInput;
        // Listens in the preview phase so that Ctrl+wheel zooms before the scroll viewer can use
        // the wheel to scroll.
        PreviewMouseWheel += OnWheel;
    }

    // ---- Content -----------------------------------------------------

    public void Show(PptxDocument doc, ImageCache images, OpenXmlPart slide, int number = 1)
    {
        // Showing the part that is already on screen keeps the selection
        // and the open group.
        bool same = ReferenceEquals(Sheet, slide) && ReferenceEquals(Document, doc);
        // A text edit that is open is written back before the part changes, so typed text is not
        // lost or applied to the wrong part.
        EndTextEdit(commit: true);
        Document = doc;
        Images = images;
        Sheet = slide;
        SlideNumber = number;
        // For a different part, the old selection and group point at visuals that will not exist
        // after the render, so they are dropped.
        if (!same) { _selected.Clear(); _scope = null; }
        Refresh();
    }

    public void Clear()
    {
        EndTextEdit(commit: true);
        Document = null;
        Sheet = null;
        // A new, empty image cache replaces the old one, so images from the closed document are
        // not reused.
        Images = new ImageCache();
        _selected.Clear(); _scope = null;
        _rendered.Children.Clear();
        _overlay.Children.Clear();
    }

    public void Refresh()
    {
        if (Document == null || Sheet == null) return;
        // Ids are captured before rendering, because the selected visuals and the group are
        // replaced along with the canvas.
        var selectedIds = _selected.Select(Tag).Select(t => t.Element.Id()).ToHashSet();
        var scopeId = _scope == null ? (int?)null : Tag(_scope).Element.Id();

        var canvas = SlideRenderer.Render(RenderContext.For(Document, Images, Sheet, SlideNumber,
            editMode: true));
        // The old canvas is removed and the new one inserted at index 0, which keeps any preview
        // and the overlay above it.
        _host.Children.Remove(_rendered);
        _rendered = canvas;
        _host.Children.Insert(0, _rendered);

        // The host and overlay are sized to the slide so that slide units map one-to-one onto them
        // before zoom.
        var size = Document.SlideSize;
        _host.Width = size.Width;
        _host.Height = size.Height;
        _overlay.Width = size.Width;
        _overlay.Height = size.Height;

        // The open group is restored first, because Candidates below reads _scope to decide which
        // level the selection can come from.
        _scope = scopeId == null ? null
            : AllTagged().FirstOrDefault(e => Tag(e).Element.Id() == scopeId);
        _selected.Clear();
        // Shapes that were selected but no longer exist, or now sit outside the current level,
        // drop out of the selection without notice.
        _selected.AddRange(Candidates().Where(e => selectedIds.Contains(Tag(e).Element.Id())));
        ApplyZoom();
        // Layout is forced before drawing adorners, because Corners reads ActualWidth and
        // ActualHeight of the freshly rendered elements.
        UpdateLayout();
        DrawAdorners();
        // The new canvas draws the text of the shape being edited, so the open session hides it
        // again.
        TextSession?.HideRenderedText();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- Zoom ------------------------------------------------------------

    public void SetZoom(double zoom)
    {
        FitToWindow = false;
        // Example: SetZoom(5) stores 4 and SetZoom(0.02) stores 0.1.
        Zoom = Math.Clamp(zoom, 0.1, 4);
        ApplyZoom();
    }

    public void FitZoom()
    {
        FitToWindow = true;
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        if (Document == null) return;
        var size = Document.SlideSize;
        // Fits the whole slide with 90 pixels to spare on each axis. Example: a 1050 by 700 viewer
        // and a 960 by 540 slide give 960/960 = 1.0 across and 610/540 ≈ 1.13 down, so the zoom is
        // 1.0. Before the first layout ActualWidth is 0, and the previous zoom is kept.
        if (FitToWindow && _scroll.ActualWidth > 0)
            Zoom = Math.Clamp(Math.Min((_scroll.ActualWidth - 90) / size.Width,
                                       (_scroll.ActualHeight - 90) / size.Height), 0.05, 4);
        // A layout transform, unlike a render transform, changes the frame's measured size, so the
        // scroll viewer's scroll bars follow the zoom.
        _frame.LayoutTransform = new ScaleTransform(Zoom, Zoom);
        // Adorner strokes and handle sizes depend on Zoom, so they have to be redrawn.
        DrawAdorners();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Each wheel notch scales the zoom by 1.1 up or down, so two notches up from 1.0 give
        // 1.21. Only Ctrl on its own counts, and SetZoom switches fit-to-window off.
        SetZoom(Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1));
        e.Handled = true;
    }

    // ---- Selection -------------------------------------------------------

    public void Select(IEnumerable<XElement> shapes)
    {
        // XElement does not override Equals, so the set matches by reference, and the elements
        // passed in must be the very elements from the part's XML.
        var set = shapes.ToHashSet();
        _selected.Clear();
        _selected.AddRange(Candidates().Where(e => set.Contains(Tag(e).Element)));
        // The group fallback runs only when none of the requested shapes lies on the current
        // level.
        if (_selected.Count == 0 && set.Count > 0)
        {
            // Shapes inside a group: open that group and select them there.
            var nested = AllTagged().Where(e => set.Contains(Tag(e).Element)).ToList();
            // The group is taken from the first match's visual parent, and it opens only if that
            // parent is itself a tagged shape.
            if (nested.Count > 0
                && VisualTreeHelper.GetParent(nested[0]) is FrameworkElement parent
                && parent.Tag is SlideRenderer.ShapeTag)
            {
                _scope = parent;
                _selected.AddRange(nested);
            }
        }
        DrawAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectAll()
    {
        _selected.Clear();
        _selected.AddRange(Candidates());
        DrawAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearSelection()
    {
        // Returns early when nothing is selected and no group is open, so SelectionChanged is not
        // raised for a change that did not happen.
        if (_selected.Count == 0 && _scope == null) return;
        _selected.Clear();
        _scope = null;
        DrawAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Per-shape colour chips on every top-level shape. Set by the
    /// window whenever the placeholder overlay is on; left off otherwise so
    /// plain editing stays uncluttered.</summary>
    public Func<IEnumerable<(int Id, string Text, Brush Color)>> Badges { get; set; }

    /// <summary>
    /// The preview goes just under the overlay, above the rendered slide. Passing null removes the
    /// current preview and shows the overlay again.
    /// </summary>
    public void ShowPreview(FrameworkElement element)
    {
        if (_preview != null) _host.Children.Remove(_preview);
        _preview = element;
        if (element != null) _host.Children.Insert(_host.Children.IndexOf(_overlay), element);
        // While a preview shows, the overlay is hidden, and OnMouseDown turns every click into
        // PreviewClicked.
        _overlay.Visibility = element == null ? Visibility.Visible : Visibility.Hidden;
    }
    public bool Previewing => _preview != null;
    public event EventHandler PreviewClicked;
    public void RedrawAdorners() => DrawAdorners();

    private void DrawBadges()
    {
        // With no Badges callback, or one that returns null, no chips are drawn.
        var pairs = Badges?.Invoke();
        if (pairs == null) return;
        double inv = 1 / Zoom;
        // Only top-level shapes are looked up, and when several visuals share an id the first one
        // wins.
        var byId = _rendered.Children.OfType<FrameworkElement>()
            .Where(e => e.Tag is SlideRenderer.ShapeTag)
            .GroupBy(e => Tag(e).Element.Id())
            .ToDictionary(g => g.Key, g => g.First());
        // Several tags on one shape become adjacent small chips.
        foreach (var group in pairs.GroupBy(p => p.Id))
        {
            // Badge ids with no matching top-level shape are skipped.
            if (!byId.TryGetValue(group.Key, out var shape)) continue;
            // Chips stack down from the top-left corner of the shape's axis-aligned box and sit to
            // the left of it.
            var at = Box(shape).TopLeft;
            double y = at.Y;
            // No more than six chips are drawn for one shape; further entries for that id are
            // ignored.
            foreach (var (_, text, color) in group.Take(6))
            {
                var chip = new Border
                {
                    Background = color,
                    CornerRadius = new CornerRadius(2 * inv),
                    Padding = new Thickness(3 * inv, 0, 3 * inv, 0),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = text,
                        FontSize = 10 * inv,
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.SemiBold,
                    },
                };
                // The chip is measured before it is placed, because its width decides its left
                // position. At zoom 1 a chip 30 units wide ends 3 units left of the shape.
                chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(chip, at.X - chip.DesiredSize.Width - 3 * inv);
                Canvas.SetTop(chip, y);
                _overlay.Children.Add(chip);
                // The next chip goes below this one with a gap of 2 screen pixels.
                y += chip.DesiredSize.Height + 2 * inv;
            }
        }
    }

    private static readonly Brush Accent = Frozen(Color.FromRgb(30, 111, 217));
    private static readonly Brush GuideBrush = Frozen(Color.FromRgb(232, 62, 140));
    /// <summary>
    /// Frozen brushes cannot change and can be shared by every overlay element.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    internal Canvas Overlay => _overlay;
    internal Canvas Rendered => _rendered;
    internal double CurrentZoom => Zoom;

    /// <summary>
    /// Clears the overlay and rebuilds everything on it, so any caller that adds its own items,
    /// such as guides or the resize outline, must add them after this call.
    /// </summary>
    private void DrawAdorners()
    {
        _overlay.Children.Clear();
        DrawBadges();
        // The text session's root lives on the overlay too, so it has to be put back after the
        // clear.
        if (TextSession != null) _overlay.Children.Add(TextSession.Root);
        // Sizes are divided by the zoom so they look the same on screen; at zoom 2 a stroke of inv
        // is half a slide unit, which shows as one pixel.
        double inv = 1 / Zoom;
        if (_scope != null)
        {
            // A dashed outline marks the group that is open for editing.
            _overlay.Children.Add(new Polygon
            {
                Points = new PointCollection(Corners(_scope)),
                Stroke = Accent, StrokeThickness = inv,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                IsHitTestVisible = false,
            });
        }
        // Handles appear only when exactly one shape is selected; a multi-selection gets outlines
        // only.
        bool single = _selected.Count == 1;
        foreach (var e in _selected)
        {
            _overlay.Children.Add(new Polygon
            {
                Points = new PointCollection(Corners(e)),
                Stroke = Accent, StrokeThickness = 1.2 * inv, IsHitTestVisible = false,
            });
            if (!single) continue;
            // The shape being text-edited keeps its outline but gets no handles, so handles do not
            // cover the text session.
            if (TextSession != null && ReferenceEquals(TextSession.Element, Tag(e).Element))
                continue;
            foreach (var (h, p) in HandlePoints(e))
            {
                // Handles are 9 screen pixels square and the rotate knob is 12; at zoom 0.5 that
                // comes to 18 and 24 slide units.
                double size = (h == Handle.Rotate ? 12 : 9) * inv;
                Shape shape = h == Handle.Rotate
                    ? new Ellipse { Width = size, Height = size, Fill = Brushes.White, Stroke = Accent, StrokeThickness = 1.5 * inv }
                    : new Rectangle { Width = size, Height = size, Fill = Brushes.White, Stroke = Accent, StrokeThickness = inv };
                shape.IsHitTestVisible = false;
                // Each handle is centred on its point.
                Canvas.SetLeft(shape, p.X - size / 2);
                Canvas.SetTop(shape, p.Y - size / 2);
                _overlay.Children.Add(shape);
            }
        }
    }

    /// <summary>
    /// Points are worked out in the shape's own coordinates and mapped through ToSlide, so handles
    /// follow rotation and the transforms of enclosing groups.
    /// </summary>
    private IEnumerable<(Handle, Point)> HandlePoints(FrameworkElement e)
    {
        var tag = Tag(e);
        var toSlide = ToSlide(e);
        double w = tag.Bounds.Width, h = tag.Bounds.Height;
        // Connectors, and boxes less than one unit thick in either direction, count as lines.
        bool line = tag.Element.Name.LocalName == "cxnSp" || w < 1 || h < 1;
        // The two end corners come first because they are the only handles a line gets, and
        // HitHandle takes the first handle in range.
        yield return (Handle.TopLeft, toSlide.Transform(new Point(0, 0)));
        yield return (Handle.BottomRight, toSlide.Transform(new Point(w, h)));
        if (line) yield break;   // endpoints only: the box is mostly empty
        yield return (Handle.Top, toSlide.Transform(new Point(w / 2, 0)));
        yield return (Handle.TopRight, toSlide.Transform(new Point(w, 0)));
        yield return (Handle.Right, toSlide.Transform(new Point(w, h / 2)));
        yield return (Handle.Bottom, toSlide.Transform(new Point(w / 2, h)));
        yield return (Handle.BottomLeft, toSlide.Transform(new Point(0, h)));
        yield return (Handle.Left, toSlide.Transform(new Point(0, h / 2)));
        // The rotate knob sits 22 screen pixels above the top middle, measured in local space, so
        // it turns with the shape.
        yield return (Handle.Rotate, toSlide.Transform(new Point(w / 2, -22 / Zoom)));
    }

    /// <summary>
    /// Looks for a handle only when exactly one shape is selected.
    /// </summary>
    private Handle HitHandle(Point p)
    {
        if (_selected.Count != 1) return Handle.None;
        foreach (var (h, hp) in HandlePoints(_selected[0]))
            if ((hp - p).Length <= 7 / Zoom) return h;
        return Handle.None;
    }

    // ---- Hit testing ---------------------------------------------------

    /// <summary>Top-level shapes plus the children of an open group: this is
    /// the single level clicking can reach, with double-click drilling deeper.</summary>
    private List<FrameworkElement> Candidates()
    {
        // With no open group, or one whose visual is not a Panel, the top-level rendered canvas is
        // used.
        var panel = (_scope as Panel) ?? _rendered;
        // Visuals the renderer made non-hit-testable are left out, so clicks, marquee, Tab and
        // Select-All all skip them.
        return panel.Children.OfType<FrameworkElement>()
            .Where(e => e.Tag is SlideRenderer.ShapeTag && e.IsHitTestVisible).ToList();
    }

    /// <summary>
    /// Walks the whole rendered tree, groups included, for lookups that must reach shapes at any
    /// depth.
    /// </summary>
    private IEnumerable<FrameworkElement> AllTagged()
    {
        foreach (var child in TaggedDescendants(_rendered))
            yield return child;
    }

    /// <summary>
    /// Pre-order walk: each tagged child comes before its own children, and only grpSp panels are
    /// walked into.
    /// </summary>
    internal static IEnumerable<FrameworkElement> TaggedDescendants(Panel p)
    {
        foreach (var child in p.Children.OfType<FrameworkElement>().Where(e => e.Tag is SlideRenderer.ShapeTag))
        {
            yield return child;
            if (Tag(child).Element.Name.LocalName == "grpSp" && child is Panel panel)
                foreach (var d in TaggedDescendants(panel))
                    yield return d;
        }
    }

    /// <summary>
    /// The cast throws for elements without a ShapeTag, which is why callers filter on the tag
    /// first.
    /// </summary>
    private static SlideRenderer.ShapeTag Tag(FrameworkElement e) => (SlideRenderer.ShapeTag)e.Tag;

    /// <summary>Slide-space outline of the shape, honouring its rotation: a
    /// point on the visual is mapped exactly the way the renderer placed it.</summary>
    private GeneralTransform ToSlide(FrameworkElement e) => e.TransformToVisual(_rendered);

    /// <summary>
    /// Returns the four corners in slide units, in clockwise order starting top-left, for outline
    /// polygons and for Box.
    /// </summary>
    private Point[] Corners(FrameworkElement e)
    {
        var t = ToSlide(e);
        // Falls back from the laid-out size to the set size, and then below to the tag's bounds
        // when no size is set yet (NaN).
        double w = e.ActualWidth > 0 ? e.ActualWidth : e.Width;
        double h = e.ActualHeight > 0 ? e.ActualHeight : e.Height;
        if (double.IsNaN(w)) w = Tag(e).Bounds.Width;
        if (double.IsNaN(h)) h = Tag(e).Bounds.Height;
        return new[]
        {
            t.Transform(new Point(0, 0)), t.Transform(new Point(w, 0)),
            t.Transform(new Point(w, h)), t.Transform(new Point(0, h)),
        };
    }

    /// <summary>
    /// The axis-aligned box around the possibly rotated corners. Example: a 100 by 100 square
    /// turned 45° gives a box about 141 by 141.
    /// </summary>
    private Rect Box(FrameworkElement e)
    {
        var pts = Corners(e);
        double x0 = pts.Min(p => p.X), y0 = pts.Min(p => p.Y);
        return new Rect(x0, y0, pts.Max(p => p.X) - x0, pts.Max(p => p.Y) - y0);
    }

    /// <summary>
    /// Searches from the last child backwards, so the shape drawn on top is found first.
    /// </summary>
    private FrameworkElement HitShape(Point p)
    {
        // Allows 4 screen pixels outside each edge so thin shapes and lines can still be clicked.
        double slop = 4 / Zoom;
        foreach (var e in Candidates().AsEnumerable().Reverse())
        {
            var inv = ToSlide(e).Inverse;
            // A transform that cannot be inverted, such as one scaled to zero, makes that shape
            // unclickable rather than throwing.
            if (inv == null) continue;
            var local = inv.Transform(p);
            var tag = Tag(e);
            // The test uses the tag's unrotated bounds in local space, so a rotated shape is hit
            // inside its turned box, not its axis-aligned box.
            if (local.X >= -slop && local.Y >= -slop
                && local.X <= tag.Bounds.Width + slop && local.Y <= tag.Bounds.Height + slop)
                return e;
        }
        return null;
    }

    // ---- Mouse ----------------------------------------------------------

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (Document == null || Sheet == null) return;
        // While previewing, every click is handed to PreviewClicked and handled, with no selection
        // or drag.
        if (_preview != null)
        {
            PreviewClicked?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }
        var p = e.GetPosition(_rendered);
        if (TextSession != null)
        {
            // Clicks inside the text session are left to it; any other click writes the text back
            // and carries on as a normal click.
            if (TextSession.Contains(e)) return;
            EndTextEdit(commit: true);
        }
        Focus();
        _start = p;

        // An armed insert tool takes over the click, ahead of handles and shapes.
        if (PendingInsert != null)
        {
            // Tool is waiting for a drag: rubber band, then InsertDrawn.
            _mode = Mode.Drawing;
            _rubber = new Rectangle
            {
                Stroke = Accent, StrokeThickness = 1 / Zoom,
                StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false,
            };
            _overlay.Children.Add(_rubber);
            // Capturing the mouse keeps move and up events coming while the pointer is outside the
            // editor, so a drag always ends in OnMouseUp.
            _scroll.CaptureMouse();
            e.Handled = true;
            return;
        }

        // Handles are checked before shapes, so a handle wins even where it overlaps another
        // shape.
        _handle = HitHandle(p);
        if (_handle != Handle.None)
        {
            var s = _selected[0];
            _mode = _handle == Handle.Rotate ? Mode.Rotating : Mode.Resizing;
            var t = ToSlide(s);
            // The shape centre, taken from its bounds and mapped to slide space, is the pivot for
            // measuring angles.
            var c = t.Transform(new Point(Tag(s).Bounds.Width / 2, Tag(s).Bounds.Height / 2));
            // Angle in degrees with the y axis pointing down: a pointer straight right of the
            // centre is 0°, straight below it is 90°.
            _rotationStart = Math.Atan2(p.Y - c.Y, p.X - c.X) * 180 / Math.PI;
            // Starting from the stored rotation means a click on the knob with no movement writes
            // back the same angle.
            _pendingRotation = Tag(s).Rotation;
            // The box before resizing in the shape's own coordinates; PreviewResize takes the
            // edges the handle does not move from here.
            _resizeLocal = new Rect(0, 0, Tag(s).Bounds.Width, Tag(s).Bounds.Height);
            _scroll.CaptureMouse();
            e.Handled = true;
            return;
        }

        var hit = HitShape(p);
        // A click outside the open group closes it and tests again at the top level, so one click
        // leaves the group and selects the page shape.
        if (hit == null && _scope != null)
        {
            // Click outside the open group: back out to the page.
            _scope = null;
            hit = HitShape(p);
        }

        // Only a double-click that lands on a shape is handled as one; a double-click on empty
        // space goes on to the marquee.
        if (e.ClickCount == 2 && hit != null)
        {
            OnDoubleClick(hit, p);
            e.Handled = true;
            return;
        }

        if (hit == null)
        {
            // Without Shift or Ctrl the selection is cleared; with either held, the marquee adds
            // to it.
            if (Keyboard.Modifiers != ModifierKeys.Shift && Keyboard.Modifiers != ModifierKeys.Control)
                ClearSelection();
            _mode = Mode.Marquee;
            _rubber = new Rectangle
            {
                Stroke = Accent, StrokeThickness = 1 / Zoom,
                Fill = Frozen(Color.FromArgb(30, 30, 111, 217)), IsHitTestVisible = false,
            };
            _overlay.Children.Add(_rubber);
            _scroll.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (Keyboard.Modifiers == ModifierKeys.Shift || Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Shift or Ctrl toggles: Remove returns false for a shape that was not selected, and
            // then it is added.
            if (!_selected.Remove(hit)) _selected.Add(hit);
        }
        else if (!_selected.Contains(hit))
        {
            // A plain click on a shape that is already selected keeps the whole selection, so
            // several shapes can be dragged together.
            _selected.Clear();
            _selected.Add(hit);
        }
        DrawAdorners();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        // If a modifier click has just deselected the shape, there is nothing to drag and the mode
        // stays None.
        _mode = _selected.Contains(hit) ? Mode.Pending : Mode.None;
        _scroll.CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Also bails out when the document has been cleared while a drag was running.
        if (_mode == Mode.None || Document == null) return;
        var p = e.GetPosition(_rendered);
        var delta = p - _start;

        switch (_mode)
        {
            case Mode.Pending:
                // The press turns into a move only once it has travelled more than 3 screen
                // pixels; at zoom 0.5 that is 6 slide units.
                if (delta.Length * Zoom > 3) _mode = Mode.Moving;
                else break;
                // Falls through to the move case so the first frame past the threshold already
                // moves the shapes.
                goto case Mode.Moving;

            case Mode.Moving:
                // Shift keeps only the larger component: a delta of (10, 4) becomes (10, 0).
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                    delta = Math.Abs(delta.X) > Math.Abs(delta.Y)
                        ? new Vector(delta.X, 0) : new Vector(0, delta.Y);
                delta = Snap(delta);
                foreach (var s in _selected)
                {
                    // Positions are set from the original tag bounds plus the whole delta, not
                    // added to the last frame, so rounding does not add up during the drag.
                    var parentDelta = ToParent(s, delta);
                    Canvas.SetLeft(s, Tag(s).Bounds.X + parentDelta.X);
                    Canvas.SetTop(s, Tag(s).Bounds.Y + parentDelta.Y);
                }
                DrawAdorners();
                // Guides go on after DrawAdorners because that call clears the overlay.
                DrawGuides();
                break;

            case Mode.Resizing:
                PreviewResize(p);
                break;

            case Mode.Rotating:
            {
                var s = _selected[0];
                var t = ToSlide(s);
                var c = t.Transform(new Point(Tag(s).Bounds.Width / 2, Tag(s).Bounds.Height / 2));
                double now = Math.Atan2(p.Y - c.Y, p.X - c.X) * 180 / Math.PI;
                // Example: stored rotation 30°, pointer started at 0° and is now at 45°, giving
                // 75°.
                double angle = Tag(s).Rotation + (now - _rotationStart);
                // Shift rounds to the nearest 15°, so 77° becomes 75°.
                if (Keyboard.Modifiers == ModifierKeys.Shift) angle = Math.Round(angle / 15) * 15;
                // Only the visual is rotated here; the XML is written on mouse-up from
                // _pendingRotation.
                s.RenderTransformOrigin = new Point(0.5, 0.5);
                s.RenderTransform = new RotateTransform(angle);
                _pendingRotation = angle;
                DrawAdorners();
                break;
            }

            case Mode.Marquee:
            case Mode.Drawing:
                if (_rubber != null)
                {
                    // Rect built from two points orders them itself, so dragging up or left still
                    // gives a positive size.
                    var r2 = new Rect(_start, p);
                    if (_mode == Mode.Drawing && Keyboard.Modifiers == ModifierKeys.Shift)
                    {
                        // Shift pins a perfect square so the new shape keeps
                        // aspect ratio (rectangle -> square, oval -> circle).
                        double side = Math.Max(r2.Width, r2.Height);
                        // Example: start (100, 100) and pointer (40, 130) give a 60 by 30 band;
                        // side is 60, the band opens leftward from x 40, and downward from y 100,
                        // giving (40, 100, 60, 60).
                        r2 = new Rect(_start.X <= p.X ? _start.X : _start.X - side,
                                      _start.Y <= p.Y ? _start.Y : _start.Y - side,
                                      side, side);
                    }
                    Canvas.SetLeft(_rubber, r2.X);
                    Canvas.SetTop(_rubber, r2.Y);
                    _rubber.Width = r2.Width;
                    _rubber.Height = r2.Height;
                }
                break;
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_mode == Mode.None) return;
        // The mode is reset first so a handler that fires again cannot repeat the commit.
        var mode = _mode; _mode = Mode.None;
        _scroll.ReleaseMouseCapture();
        ClearGuides();

        var end = e.GetPosition(_rendered);
        // The delta is recomputed from the release point, not the last mouse-move. Snap runs with
        // the finished drag's mode briefly restored, so the commit uses the snapped position.
        _mode = mode;
        var delta = Snap(end - _start);
        _mode = Mode.None;
        // Shift chooses the axis from the raw release delta but keeps that axis's snapped value.
        if (mode == Mode.Moving && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            var d = end - _start;
            delta = Math.Abs(d.X) > Math.Abs(d.Y) ? new Vector(delta.X, 0) : new Vector(0, delta.Y);
        }

        switch (mode)
        {
            case Mode.Moving:
                // The visuals were moved during the drag; Move writes the final delta into the XML
                // as one undo entry.
                Move(delta);
                break;

            case Mode.Resizing:
                CommitResize();
                break;

            case Mode.Rotating:
            {
                var s = _selected[0];
                // The tag and angle are copied out before the edit, so the lambda does not depend
                // on the selection list.
                var tag = Tag(s); double angle = _pendingRotation;
                // The raw bounds are written back unchanged with the new angle, so only the
                // rotation changes.
                Edit("Döndür", () => ShapeOps.SetBounds(tag.Element, tag.Raw, angle));
                break;
            }

            case Mode.Marquee:
                var box = new Rect(_start, end);
                if (_rubber != null) _overlay.Children.Remove(_rubber);
                _rubber = null;
                // A band under 3 screen pixels both ways is taken as a plain click on empty space;
                // mouse-down has already dealt with the selection.
                if (box.Width * Zoom < 3 && box.Height * Zoom < 3) break;   // just a click
                foreach (var e2 in Candidates())
                    if (box.Contains(Box(e2)) && !_selected.Contains(e2)) _selected.Add(e2);
                DrawAdorners();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                break;

            case Mode.Drawing:
                if (_rubber != null) _overlay.Children.Remove(_rubber);
                _rubber = null;
                var rect = new Rect(_start, end);
                // Shift squares the final rectangle the same way the band was drawn while
                // dragging, so the shape matches what was shown.
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    double side = Math.Max(rect.Width, rect.Height);
                    rect = new Rect(_start.X <= end.X ? _start.X : _start.X - side,
                                    _start.Y <= end.Y ? _start.Y : _start.Y - side,
                                    side, side);
                }
                InsertDrawn(rect);
                break;
        }
    }

    /// <summary>Convert a delta measured in slide coordinates into the same
    /// displayed distance measured in the shape's parent — groups scale and
    /// rotate their children, and a shape's placement is expressed there.</summary>
    private Vector ToParent(FrameworkElement element, Vector delta)
    {
        // Top-level shapes need no conversion, since their parent already works in slide units.
        if (VisualTreeHelper.GetParent(element) is not Visual parent || parent == _rendered)
            return delta;
        var back = parent.TransformToVisual(_rendered).Inverse;
        if (back == null) return delta;
        // Mapping two points and taking the difference drops the translation and keeps only scale
        // and rotation. Example: in a group drawn at twice size, a slide delta of (10, 0) becomes
        // (5, 0) in the group.
        return back.Transform(new Point(delta.X, delta.Y)) - back.Transform(new Point(0, 0));
    }

    /// <summary>
    /// Bounds are in the parent's display units and Raw are the XML values; their ratio per axis
    /// converts a parent-space rectangle back to XML. Example: Raw (1000, 2000, 400, 200) shown as
    /// Bounds (10, 20, 4, 2) gives sx = 0.01, so a parent X of 15 writes Raw X 1000 + 5 / 0.01 =
    /// 1500.
    /// </summary>
    private static Rect ParentToRaw(SlideRenderer.ShapeTag tag, Rect parent)
    {
        // A zero raw size, or a ratio that is not positive, falls back to a scale of 1.
        double sx = tag.Raw.Width > 0 ? tag.Bounds.Width / tag.Raw.Width : 1;
        double sy = tag.Raw.Height > 0 ? tag.Bounds.Height / tag.Raw.Height : 1;
        if (sx <= 0) sx = 1;
        if (sy <= 0) sy = 1;
        return new Rect(tag.Raw.X + (parent.X - tag.Bounds.X) / sx,
                        tag.Raw.Y + (parent.Y - tag.Bounds.Y) / sy,
                        parent.Width / sx, parent.Height / sy);
    }

    // ---- Transform-as-you-go ------------------------------------------
    //
    // While dragging, the visual we already have is moved, rotated or given a
    // preview outline (cheap); the XML is rewritten once on mouse-up.

    /// <summary>Apply <paramref name="delta"/> to every selected shape's
    /// bounds. <paramref name="mergeKey"/> makes repeated calls with the same
    /// key coalesce into a single undo entry (used by keyboard nudge so
    /// holding an arrow is one undo entry, not forty); mouse-up Moves pass no
    /// key and remain an independent entry.</summary>
    public void Move(Vector delta, string mergeKey = null)
    {
        // With nothing to move, Refresh renders from the XML again, which puts back any visual
        // that a drag had shifted.
        if (_selected.Count == 0 || delta.Length < 0.01) { Refresh(); return; }

        // Deltas are converted to parent space before the edit runs, while the visuals still match
        // the XML they were rendered from.
        var moves = _selected.Select(e =>
        {
            var pd = ToParent(e, delta);
            return (Tag(e), pd);
        }).ToList();

        string name = moves.Count == 1 ? "Taşı" : "Şekilleri taşı";
        // With a merge key, calls that share it are coalesced by the document into one undo entry.
        if (mergeKey != null && Document != null && Sheet != null)
        {
            Document.EditMerged(name, mergeKey, () =>
            {
                foreach (var (tag, pd) in moves)
                    ShapeOps.SetBounds(tag.Element, ParentToRaw(tag,
                        new Rect(tag.Bounds.X + pd.X, tag.Bounds.Y + pd.Y,
                                 tag.Bounds.Width, tag.Bounds.Height)));
            }, Sheet);
        }
        else
        {
            Edit(name, () =>
            {
                foreach (var (tag, pd) in moves)
                    ShapeOps.SetBounds(tag.Element, ParentToRaw(tag,
                        new Rect(tag.Bounds.X + pd.X, tag.Bounds.Y + pd.Y,
                                 tag.Bounds.Width, tag.Bounds.Height)));
            });
        }
    }

    /// <summary>Drag a handle: work out the new box in the shape's own
    /// coordinates and draw it as a dashed outline, without rewriting any
    /// OOXML. On mouse-up CommitResize writes the result once.</summary>
    private void PreviewResize(Point p)
    {
        // Always acts on the single selected shape; HitHandle does not start a resize otherwise.
        var e = _selected[0];
        var inv = ToSlide(e).Inverse;
        if (inv == null) return;
        // The pointer is moved into the shape's unrotated frame, so dragging a handle behaves the
        // same for rotated shapes and shapes inside groups.
        var local = inv.Transform(p);
        var r = _resizeLocal;
        double left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
        switch (_handle)
        {
            case Handle.TopLeft: left = local.X; top = local.Y; break;
            case Handle.Top: top = local.Y; break;
            case Handle.TopRight: right = local.X; top = local.Y; break;
            case Handle.Right: right = local.X; break;
            case Handle.BottomRight: right = local.X; bottom = local.Y; break;
            case Handle.Bottom: bottom = local.Y; break;
            case Handle.BottomLeft: left = local.X; bottom = local.Y; break;
            case Handle.Left: left = local.X; break;
        }
        bool corner = _handle is Handle.TopLeft or Handle.TopRight or Handle.BottomRight or Handle.BottomLeft;
        bool connector = Tag(e).Element.Name.LocalName == "cxnSp";
        // Example for keeping the ratio: a 200 by 100 box (ratio 2) dragged to 300 by 100 gives
        // 300 / 2 = 150 > 100, so the height grows to 150; for BottomRight, right = left + 300 and
        // bottom = top + 150.
        if (corner && !connector
            && (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Tag(e).Element.Name.LocalName == "pic")
            && r.Width > 0 && r.Height > 0)
        {
            // Pictures always keep aspect ratio when dragged by a corner;
            // auto-shapes do so with Shift: scale uniformly back to the
            // original box aspect.
            double ar = r.Width / r.Height;
            double w = Math.Abs(right - left);
            double h = Math.Abs(bottom - top);
            if (w / ar > h) h = w / ar; else w = h * ar;
            // The corner being dragged moves, and the opposite corner stays put.
            if (_handle is Handle.TopLeft or Handle.BottomLeft) left = right - w; else right = left + w;
            if (_handle is Handle.TopLeft or Handle.TopRight) top = bottom - h; else bottom = top + h;
        }
        // When not a connector, clamp bounds so we never produce a zero/negative
        // shape. Connectors are allowed to collapse (that is how a straight line
        // is made vertical/horizontal).
        if (!connector)
        {
            // Example: dragging the Left handle 20 units past the right edge gives a width of -20,
            // so left is set to right - 2 and the box stays 2 units wide.
            if (right - left < 2)
            {
                if (_handle is Handle.TopLeft or Handle.BottomLeft or Handle.Left) left = right - 2;
                else right = left + 2;
            }
            if (bottom - top < 2)
            {
                if (_handle is Handle.TopLeft or Handle.Top or Handle.TopRight) top = bottom - 2;
                else bottom = top + 2;
            }
        }

        // Rect made from two points orders them itself, so its stored width and height are never
        // negative.
        _pendingResize = new Rect(new Point(left, top), new Point(right, bottom));
        // Redraws the normal adorners first, which also clears the previous frame's preview
        // outline.
        DrawAdorners();

        // Show the intended outline (pendingResize) on top of the frozen canvas.
        var origin = ToSlide(e);
        var preview = new Polygon
        {
            Points = new PointCollection(new[]
            {
                origin.Transform(_pendingResize.TopLeft),
                origin.Transform(_pendingResize.TopRight),
                origin.Transform(_pendingResize.BottomRight),
                origin.Transform(_pendingResize.BottomLeft),
            }),
            Stroke = Accent, StrokeThickness = 1.5 / Zoom,
            StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false,
        };
        _overlay.Children.Add(preview);
    }

    private void CommitResize()
    {
        // Does nothing when no preview was made, for example a handle clicked and released without
        // moving, or when the selection no longer has exactly one shape.
        if (_pendingResize.IsEmpty || _selected.Count != 1) return;
        var e = _selected[0];
        var tag = Tag(e);
        var origin = ToSlide(e);
        // Where the handle released, in this shape's parent (so it works inside
        // groups and behind rotation), around the unrotated rectangle.
        var liveCenter = origin.Transform(new Point(_pendingResize.X + _pendingResize.Width / 2,
                                                    _pendingResize.Y + _pendingResize.Height / 2));
        var centerInParent = liveCenter;
        if (VisualTreeHelper.GetParent(e) is Visual parent && parent != _rendered)
        {
            var back = parent.TransformToVisual(_rendered).Inverse;
            if (back != null) centerInParent = back.Transform(liveCenter);
        }
        double width = Math.Abs(_pendingResize.Width);
        double height = Math.Abs(_pendingResize.Height);
        // The parent-space rectangle is rebuilt around that centre at its unrotated width and
        // height; ParentToRaw then turns it into XML units.
        var parentRect = new Rect(centerInParent.X - width / 2, centerInParent.Y - height / 2,
                                  width, height);
        bool flipH = _pendingResize.Width < 0, flipV = _pendingResize.Height < 0;
        // Cleared before the edit, so a later mouse-up cannot apply the same resize twice.
        _pendingResize = Rect.Empty;
        Edit("Boyutlandır", () =>
        {
            ShapeOps.SetBounds(tag.Element, ParentToRaw(tag, parentRect));
            if (flipH) ShapeOps.Flip(tag.Element, true);
            if (flipV) ShapeOps.Flip(tag.Element, false);
        });
    }

    // ---- Guides / snapping ---------------------------------------------

    /// <summary>Snap the drag so the selection's left/center/right or
    /// top/middle/bottom lands on a slide edge, its center, or another
    /// shape's edges/center — and remember the guide line to draw.
    /// Hold Alt for free movement.</summary>
    private Vector Snap(Vector delta)
    {
        // The correction and old guides are cleared on every call, so a drag that stops snapping
        // loses its guide.
        _snap = default;
        ClearGuides();
        // Snapping applies only to moves at the top level: not while Alt alone is held, not inside
        // an open group, and not for resize, rotate or marquee.
        if (_mode != Mode.Moving || _selected.Count == 0 || Document == null
            || Keyboard.Modifiers == ModifierKeys.Alt || _scope != null)
            return delta;

        // The union of the selected boxes snaps as one block.
        var box = _selected.Select(Box).Aggregate(Rect.Union);
        var sel = new Rect(box.X + delta.X, box.Y + delta.Y, box.Width, box.Height);
        var size = Document.SlideSize;
        // Targets are the slide edges and centre, plus the edges and centres of every unselected
        // shape on the current level.
        var xs = new List<double> { 0, size.Width / 2, size.Width };
        var ys = new List<double> { 0, size.Height / 2, size.Height };
        foreach (var e in Candidates())
        {
            if (_selected.Contains(e)) continue;
            var b = Box(e);
            xs.AddRange([b.Left, b.Left + b.Width / 2, b.Right]);
            ys.AddRange([b.Top, b.Top + b.Height / 2, b.Bottom]);
        }

        // Snaps when a target is within 6 screen pixels, which is 12 slide units at zoom 0.5.
        double threshold = 6 / Zoom;
        double dx = double.MaxValue, dy = double.MaxValue;
        double snapX = 0, snapY = 0, lineX = 0, lineY = 0;
        // Tries the left, centre and right of the moved block against every x target and keeps the
        // smallest offset. Example: left 97 against 100 gives +3, right 205 against 203 gives -2,
        // so the block shifts by -2 and the guide is drawn at 203. On a tie the earlier match
        // stays.
        foreach (var edge in new[] { sel.Left, sel.Left + sel.Width / 2, sel.Right })
            foreach (var x in xs)
                if (Math.Abs(x - edge) < Math.Abs(dx) && Math.Abs(x - edge) <= threshold)
                {
                    dx = x - edge;
                    snapX = x - edge;      // delta shift
                    lineX = x;             // draw at the line itself
                }
        foreach (var edge in new[] { sel.Top, sel.Top + sel.Height / 2, sel.Bottom })
            foreach (var y in ys)
                if (Math.Abs(y - edge) < Math.Abs(dy) && Math.Abs(y - edge) <= threshold)
                {
                    dy = y - edge;
                    snapY = y - edge;
                    lineY = y;
                }
        // double.MaxValue still in place means nothing was within the threshold on that axis, so
        // that axis gets no correction and no guide.
        if (dx != double.MaxValue) { _snap.X = snapX; _guideX = lineX; } else _guideX = null;
        if (dy != double.MaxValue) { _snap.Y = snapY; _guideY = lineY; } else _guideY = null;
        return delta + _snap;
    }

    /// <summary>
    /// Guides run the full height or width of the slide at the snapped position.
    /// </summary>
    private void DrawGuides()
    {
        if (Document == null) return;
        var size = Document.SlideSize;
        if (_guideX is { } x) AddGuide(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = size.Height });
        if (_guideY is { } y) AddGuide(new Line { X1 = 0, X2 = size.Width, Y1 = y, Y2 = y });
    }

    private void AddGuide(Line line)
    {
        line.Stroke = GuideBrush;
        line.StrokeThickness = 1 / Zoom;
        line.StrokeDashArray = new DoubleCollection { 4, 3 };
        line.IsHitTestVisible = false;
        // Guides are tracked separately so ClearGuides can take them off without clearing the rest
        // of the overlay.
        _guides.Add(line);
        _overlay.Children.Add(line);
    }

    private void ClearGuides()
    {
        foreach (var g in _guides) _overlay.Children.Remove(g);
        _guides.Clear();
    }

    // ---- Groups ---------------------------------------------------------

    /// <summary>Double-click: into a group (down to its children); a SmartArt,
    /// chart or table asks for its own editor; a text shape starts text
    /// editing at the clicked point.</summary>
    public event EventHandler<XElement> SmartArtRequested;
    public event EventHandler<XElement> ChartRequested;

    /// <summary>
    /// Acts on the shape's XML element name; other kinds of shape ignore a double-click.
    /// </summary>
    private void OnDoubleClick(FrameworkElement target, Point p)
    {
        var tag = Tag(target);
        switch (tag.Element.Name.LocalName)
        {
            case "grpSp":
                // A group that holds SmartArt goes to its own editor instead of opening as a
                // group.
                if (SmartArt.IsSmartArt(tag.Element))
                { SmartArtRequested?.Invoke(this, tag.Element); return; }
                _scope = target;
                // With the group now open, HitShape searches its children, so the child under the
                // pointer becomes selected.
                var look = HitShape(p);
                _selected.Clear();
                if (look != null) _selected.Add(look);
                DrawAdorners();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                break;
            case "graphicFrame":
                // A graphic frame that is neither a chart nor contains a table does nothing.
                if (Charts.IsChart(tag.Element))
                    ChartRequested?.Invoke(this, tag.Element);
                else if (tag.Element.Descendants(Ooxml.A + "tbl").Any())
                    TableRequested?.Invoke(this, tag.Element);
                break;
            case "sp":
                BeginTextEdit(tag.Element, p);
                break;
        }
    }

    public event EventHandler<XElement> TableRequested;

    // ---- Text -----------------------------------------------------------

    public void BeginTextEdit(XElement shape, Point? caretAt = null, string initialText = null)
    {
        // Any earlier session is ended and written back first, so only one session exists at a
        // time.
        if (Document == null || Sheet == null) return;
        EndTextEdit(commit: true);
        // Searches the whole tree by reference, so shapes inside groups can be edited directly.
        var element = AllTagged().FirstOrDefault(e => ReferenceEquals(Tag(e).Element, shape));
        // Only sp elements that have a rendered visual can be text-edited.
        if (element == null || shape.Name.LocalName != "sp") return;
        if (!_selected.Contains(element))
        {
            // If the shape sits inside a group, that group opens so the selection stays on the
            // shape's level.
            if (VisualTreeHelper.GetParent(element) is FrameworkElement parent
                && parent.Tag is SlideRenderer.ShapeTag)
                _scope = parent;   // editing a group child: stay in the group
            _selected.Clear();
            _selected.Add(element);
        }
        var ctx = RenderContext.For(Document, Images, Sheet, SlideNumber, editMode: true);
        // The session gets the shape's slide transform so its editor lines up with the rendered
        // text, including rotation.
        TextSession = new TextEditSession(this, element, Tag(element), ctx, ToSlide(element));
        // Adorners are redrawn before Start so the session root is on the overlay and the shape's
        // handles are hidden.
        DrawAdorners();
        TextSession.Start(caretAt, initialText);
        TextSessionChanged?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void EndTextEdit(bool commit = true)
    {
        var session = TextSession;
        if (session == null) return;
        // The session is cleared before Commit or Refresh runs, so Refresh does not hide the
        // rendered text again and DrawAdorners does not put the root back.
        TextSession = null;
        _overlay.Children.Remove(session.Root);
        // Without changes nothing is written; Refresh still runs so the rendered text that the
        // session hid shows again.
        if (commit && session.HasChanges)
            Edit("Yazı", session.Commit);
        else
            Refresh();
        TextSessionChanged?.Invoke(this, EventArgs.Empty);
        Focus();
    }

    // ---- Insert: click-to-place (legacy) and drag-to-draw ------------------

    /// <summary>New-shape tools call this as soon as the gallery picks a
    /// preset: the editor goes into draw mode and waits for the next mouse
    /// drag. Shift while dragging pins the new shape to a perfect square.
    /// Releasing with the pointer still below the threshold falls back onto
    /// a default size so the single-click flow still works.</summary>
    public void BeginInsert(string preset, string name)
    {
        // Arming a tool ends any text edit, so the next press draws a band instead of going to the
        // session.
        EndTextEdit(commit: true);
        PendingInsert = (preset, name);
        _scroll.Cursor = Cursors.Cross;
    }

    public void CancelInsert()
    {
        PendingInsert = null;
        // A null cursor lets the scroll viewer go back to its inherited cursor.
        _scroll.Cursor = null;
    }

    private void InsertDrawn(Rect r)
    {
        // Returns when no tool is armed or no part is loaded.
        if (PendingInsert is not var (preset, name) || Document == null || Sheet == null)
            return;
        // The tool is disarmed before the edit, so a later click selects normally again.
        CancelInsert();
        bool textbox = preset == "textbox";
        // A drag under 4 screen pixels both ways gets a default size. Example: a click at (500,
        // 300) with a preset gives (420, 240, 160, 120), centred on the click; a text box instead
        // gets 320 by 40 with its corner at the click.
        if (r.Width * Zoom < 4 && r.Height * Zoom < 4)
            r = textbox
                ? new Rect(r.X, r.Y, 320, 40)
                : new Rect(r.X - 80, r.Y - 60, 160, 120);

        // The new element is built against the part's XML root and appended to its shape tree
        // inside one undo entry.
        var root = Document.Xml(Sheet).Root;
        var shape = textbox ? ShapeOps.TextBox(root, r, "")
                            : ShapeOps.PresetShape(root, preset, r, name);
        Edit(textbox ? "Metin kutusu ekle" : "Şekil ekle",
            () => ShapeOps.Tree(root).Add(shape));
        Select([shape]);
        // A new text box opens straight into text editing so the user can type at once.
        if (textbox) BeginTextEdit(shape);
    }

    /// <summary>Place a ready-made shape on the sheet as one undoable step
    /// named <paramref name="undoName"/>, then select it.</summary>
    public void AddShape(XElement shape, string undoName)
    {
        if (Document == null || Sheet == null) return;
        var root = Document.Xml(Sheet).Root;
        Edit(undoName, () => ShapeOps.Tree(root).Add(shape));
        Select([shape]);
    }

    // ---- Keyboard ----------------------------------------------------------

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // While text is being edited every key goes to the session; only Escape is handled here,
        // and it writes the text back.
        if (TextSession != null || Document == null)
        {
            if (TextSession != null && e.Key == Key.Escape)
            { EndTextEdit(commit: true); e.Handled = true; }
            return;
        }
        var mods = Keyboard.Modifiers;
        switch (e.Key)
        {
            case Key.Escape:
                // Escape first disarms an insert tool, then closes an open group while selecting
                // that group, and otherwise clears the selection.
                if (PendingInsert != null)
                    CancelInsert();
                else if (_scope != null)
                {
                    var scope = _scope;
                    _scope = null;
                    _selected.Clear();
                    _selected.Add(scope);
                    DrawAdorners();
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                    ClearSelection();
                e.Handled = true;
                break;

            case Key.Delete:
            case Key.Back:
                // Backspace deletes as well; keys with nothing selected are left unhandled.
                if (_selected.Count > 0) { DeleteSelection(); e.Handled = true; }
                break;

            case Key.Left:
            case Key.Right:
            case Key.Up:
            case Key.Down:
                if (_selected.Count == 0) break;
                // One arrow = a normal step; Ctrl steps by a single point
                double step = mods == ModifierKeys.Control ? 1 : 8;
                var d = e.Key switch
                {
                    Key.Left => new Vector(-step, 0),
                    Key.Right => new Vector(step, 0),
                    Key.Up => new Vector(0, -step),
                    _ => new Vector(0, step),
                };
                // Holding an arrow key fires repeats; group them into one undo
                // entry by merging on (sheet + selection + a serial that rolls
                // over once a pause longer than OS key-repeat goes through).
                string baseKey = (Sheet?.Uri?.ToString() ?? "")
                                 + "|" + string.Join(",", _selected.Select(Tag).Select(t => t.Element.Id()));
                var now = DateTime.UtcNow;
                // Example: three presses 0.1 s apart on the same selection share one serial and so
                // one undo entry; a pause over 1.5 s, or a null UndoName on the document, moves to
                // the next serial.
                if (baseKey != _nudgeBase || now - _nudgeTime > TimeSpan.FromSeconds(1.5)
                    || Document.UndoName == null) _nudgeSerial++;
                _nudgeBase = baseKey;
                _nudgeTime = now;
                Move(d, mergeKey: $"kaydir#{_nudgeSerial}|{baseKey}");
                e.Handled = true;
                break;

            case Key.F2:
            case Key.Enter:
                // Only a single selected sp shape can be opened for text editing from the
                // keyboard.
                if (_selected.Count == 1 && Tag(_selected[0]).Element.Name.LocalName == "sp")
                { BeginTextEdit(Tag(_selected[0]).Element); e.Handled = true; }
                break;

            case Key.Tab:
            {
                // Cycle through shapes (Shift+Tab goes backwards)
                var shapes = Candidates();
                if (shapes.Count == 0) break;
                // -1 when the selection is not exactly one shape, or the shape is not on this
                // level, so Tab then starts at the first shape.
                int at = _selected.Count == 1 ? shapes.IndexOf(_selected[0]) : -1;
                // Forward wraps from the last shape to the first and goes from -1 to 0; backward
                // from 0 or -1 goes to the last. Example: with four shapes, Shift+Tab on the first
                // selects the fourth.
                at = mods == ModifierKeys.Shift
                    ? at <= 0 ? shapes.Count - 1 : at - 1
                    : (at + 1) % shapes.Count;
                _selected.Clear();
                _selected.Add(shapes[at]);
                DrawAdorners();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                break;
            }
        }
    }

    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typing while a single text shape is selected starts editing it
        if (TextSession != null || _selected.Count != 1
            || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        var shape = Tag(_selected[0]).Element;
        if (shape.Name.LocalName != "sp") return;
        BeginTextEdit(shape, initialText: e.Text);
        e.Handled = true;
    }

    public void DeleteSelection()
    {
        if (_selected.Count == 0) return;
        // The XML elements are captured before the edit runs, since the visuals are replaced
        // afterwards.
        var shapes = Selection;
        Edit(shapes.Count == 1 ? "Sil" : "Şekilleri sil", () =>
        {
            foreach (var e in shapes)
            {
                // Inside mc:AlternateContent remove the whole wrapper —
                // otherwise the other branch would stay and keep rendering.
                var target = e.Parent?.Name.LocalName is "Choice" or "Fallback" ? e.Parent.Parent : e;
                target.Remove();
            }
        });
        // The selection is emptied before Refresh, so Refresh finds no ids to select again.
        _selected.Clear();
        Refresh();
    }

    /// <summary>Run one command on every selected shape as a single
    /// undoable step.</summary>
    public void ApplyToSelection(string name, Action<XElement> action)
    {
        // The elements are captured once, so the action sees the same shapes even if the selection
        // changes during the edit.
        var shapes = Selection;
        if (shapes.Count == 0) return;
        Edit(name, () =>
        {
            foreach (var shape in shapes)
                action(shape);
        });
    }

    /// <summary>
    /// The XML-unit bounds of each selected shape, in selection order.
    /// </summary>
    public IReadOnlyList<Rect> SelectionRawBounds
        => _selected.Select(e => Tag(e).Raw).ToList();

    /// <summary>The single selected shape's bounds, or null unless exactly
    /// one shape is selected.</summary>
    public Rect? SelectedBounds
        => _selected.Count == 1 ? (Rect?)Tag(_selected[0]).Bounds : null;

    /// <summary>Resize the selected shape to an exact <paramref name="bounds"/>
    /// as a single undoable step.</summary>
    public void ResizeSelected(Rect bounds)
    {
        if (_selected.Count != 1) return;
        var shape = Tag(_selected[0]);
        Edit("Boyut ve konum",
            () => ShapeOps.SetBounds(shape.Element, ParentToRaw(shape, bounds)));
    }

    /// <summary>The union bounding box of the current selection in slide
    /// units. Null when nothing is selected.</summary>
    public Rect? SelectionBox
        => _selected.Count > 0 ? _selected.Select(Box).Aggregate(Rect.Union) : null;

    /// <summary>Align or distribute the selection. Distribution spaces the
    /// shapes evenly between the outermost two; with fewer than three there is
    /// nothing in between to space.</summary>
    public void Align(string how)
    {
        // Items carry each shape's axis-aligned box, so rotated shapes align by their outer box.
        if (_selected.Count == 0 || Document == null) return;
        var items = _selected.Select(e => (E: e, B: Box(e))).ToList();
        // Several shapes align to the selection's box; a single one to the slide.
        var bounds = items.Count == 1
            ? new Rect(Document.SlideSize)
            : items.Select(i => i.B).Aggregate(Rect.Union);
        // Moves are collected first and written later in a single undo step.
        var moves = new List<(FrameworkElement, Vector)>();
        if (how is "distributeH" or "distributeV")
        {
            // Distributing with fewer than three shapes returns without any edit.
            if (items.Count < 3) return;
            bool horizontal = how == "distributeH";
            var ordered = items.OrderBy(i => horizontal ? i.B.X : i.B.Y).ToList();
            // Example: boxes at x 0 (width 10), 30 (width 20) and 100 (width 10) give span 40 and
            // free 110 - 40 = 70, so the gap is 35; they land at 0, 45 and 100, and the outer two
            // do not move.
            double span = ordered.Sum(i => horizontal ? i.B.Width : i.B.Height);
            double free = (horizontal
                ? ordered[^1].B.Right - ordered[0].B.Left
                : ordered[^1].B.Bottom - ordered[0].B.Top) - span;
            double gap = free / (ordered.Count - 1);
            double at = horizontal ? ordered[0].B.Left : ordered[0].B.Top;
            foreach (var (e, b) in ordered)
            {
                moves.Add((e, horizontal ? new Vector(at - b.X, 0) : new Vector(0, at - b.Y)));
                at += (horizontal ? b.Width : b.Height) + gap;
            }
        }
        else foreach (var (e, b) in items)
            moves.Add((e, how switch
            {
                "left" => new Vector(bounds.Left - b.Left, 0),
                "center" => new Vector(bounds.Left + bounds.Width / 2 - (b.Left + b.Width / 2), 0),
                "right" => new Vector(bounds.Right - b.Right, 0),
                "top" => new Vector(0, bounds.Top - b.Top),
                "middle" => new Vector(0, bounds.Top + bounds.Height / 2 - (b.Top + b.Height / 2)),
                _ => new Vector(0, bounds.Bottom - b.Bottom),
            }));
        // Slide-space moves are converted to each shape's parent space before the edit, because
        // placement is written in parent units.
        var commits = moves.Select(m => (Tag(m.Item1), ToParent(m.Item1, m.Item2))).ToList();
        Edit("Hizala", () =>
        {
            foreach (var (tag, pd) in commits)
                ShapeOps.SetBounds(tag.Element, ParentToRaw(tag, new Rect(
                    tag.Bounds.X + pd.X, tag.Bounds.Y + pd.Y,
                    tag.Bounds.Width, tag.Bounds.Height)));
        });
    }

    /// <summary>The selection rendered exactly as the slide shows it — the same
    /// tree the canvas draws, so placeholders spliced from the layout stay
    /// invisible and groups keep their nesting — cropped to the selection.</summary>
    public BitmapSource SelectionImage()
    {
        var box = SelectionBox;
        // Returns null when nothing is selected or the box is under one unit in either direction.
        if (box == null || box.Value.Width < 1 || box.Value.Height < 1) return null;

        // The finally block shows the overlay again even if rendering throws.
        _overlay.Visibility = Visibility.Hidden;
        try
        {
            // Renders at twice the slide size: a 100 by 50 box gives a 200 by 100 bitmap at 96
            // dpi.
            const double scale = 2;
            var visual = new DrawingVisual();
            // The brush's absolute viewbox crops the rendered canvas to the selection box, and the
            // fill stretches it to the bitmap size.
            using (var dc = visual.RenderOpen())
                dc.DrawRectangle(new VisualBrush(_rendered)
                {
                    Viewbox = box.Value,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Stretch = Stretch.Fill,
                }, null, new Rect(0, 0, box.Value.Width * scale, box.Value.Height * scale));

            var bmp = new RenderTargetBitmap(
                (int)(box.Value.Width * scale), (int)(box.Value.Height * scale),
                96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // Freezing the bitmap makes it read-only, so it can be handed to other threads.
            bmp.Freeze();
            return bmp;
        }
        finally
        {
            _overlay.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Run a deep-tree edit as one undoable step.</summary>
    public void Edit(string name, Action action)
    {
        // Does nothing when no part is loaded; otherwise the action runs as one named undo step on
        // the current part.
        if (Document == null || Sheet == null) return;
        Document.Edit(name, action, Sheet);
    }
}
