/*
 * Renders SlideShow frames on a fixed slide-sized stage that a Viewbox scales uniformly: a slide
 * host grid, an InkCanvas above it that takes the strokes and pointer input, and a
 * non-hit-testable canvas for the laser dot, with the blank-screen and end-of-show layers outside
 * the Viewbox so they fill the whole surface. Show is called per frame: it builds a LiveSlide when
 * the index changes, drives that slide's animator, and during a transition lays out the leaving
 * and arriving hosts from TransitionRenderer. Media elements are built per slide, driven by clicks
 * and by the show's Media commands, and stopped when their slide leaves, the show ends or Close is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using Zenmetix.App.Modules.Presentation.Render.Animation;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>
/// The live show surface: slide canvases with their animations, ink per slide, media elements,
/// clickable triggers, the laser dot.
/// </summary>
internal sealed class ShowSurface : Grid
{
    private readonly SlideShow _show;
    private readonly Grid _slideHost;
    /// <summary>
    /// Kept as a field so each transition frame only recolors it; the overlay border is the wash
    /// drawn over both slides.
    /// </summary>
    private readonly SolidColorBrush _overlayBrush = new(Colors.Black);
    private readonly Border _overlay = new() { IsHitTestVisible = false, Opacity = 0 };
    private readonly InkCanvas _ink;
    private readonly Ellipse _laser;
    private readonly Border _blank;
    private readonly TextBlock _end;
    /// <summary>
    /// Passed to every MediaElement this surface creates.
    /// </summary>
    private readonly bool _muted;
    /// <summary>
    /// The slide drawn for the latest frame; kept at the end of the show, so coming back to the
    /// same index reuses it.
    /// </summary>
    private LiveSlide? _current;
    private LiveSlide? _previous;   // held while a transition leaves the previous slide on screen

    public ShowSurface(SlideShow show, bool muted)
    {
        _show = show;
        _muted = muted;
        _overlay.Background = _overlayBrush;

        var size = show.SlideSize;
        _slideHost = new() { Width = size.Width, Height = size.Height, Background = Brushes.Black, ClipToBounds = true };
        _ink = new()
        {
            Background = Brushes.Transparent, // so it receives input on the blank background too
            Width = size.Width,
            Height = size.Height,
            EditingMode = InkCanvasEditingMode.None,
            UseCustomCursor = true,
        };
        // A 22-pixel dot; the LaserMoved handler centers it on the reported point.
        _laser = new() { Width = 22, Height = 22, Fill = new RadialGradientBrush(Color.FromArgb(255, 255, 40, 40), Color.FromArgb(0, 255, 0, 0)), IsHitTestVisible = false, Visibility = Visibility.Collapsed };

        var overlay = new Canvas { Width = size.Width, Height = size.Height, IsHitTestVisible = false };
        overlay.Children.Add(_laser);

        var stage = new Grid { Width = size.Width, Height = size.Height };
        stage.Children.Add(_slideHost);
        stage.Children.Add(_ink);
        stage.Children.Add(overlay);
        Children.Add(new Viewbox { Child = stage, Stretch = Stretch.Uniform });

        _blank = new() { Visibility = Visibility.Collapsed };
        _end = new()
        {
            Text = "Slayt gösterisinin sonu. Çıkmak için tıklayın.",
            Foreground = Brushes.Gray,
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 40, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        Children.Add(_blank);
        Children.Add(_end);
        Background = Brushes.Black;

        // With no tool chosen, the cursor turns into a hand over a shape that is a trigger or has
        // media on the current slide.
        _ink.MouseMove += (_, e) =>
        {
            if (_show.Pointer == ShowPointer.Laser) _show.MoveLaser(e.GetPosition(_ink));
            else if (_show.Pointer == ShowPointer.None)
                _ink.Cursor = ShapeAt(e.GetPosition(_ink)) is { } id && (_show.Triggers.Contains(id) || (_current?.Media.ContainsKey(id) ?? false))
                    ? Cursors.Hand : Cursors.Arrow;
        };
        // Sending null collapses the dot when the mouse leaves the slide.
        _ink.MouseLeave += (_, _) => { if (_show.Pointer == ShowPointer.Laser) _show.MoveLaser(null); };
        show.LaserMoved += p =>
        {
            _laser.Visibility = p is null ? Visibility.Collapsed : Visibility.Visible;
            // Subtracting half the size centers the dot, e.g. a point at (100, 50) puts its
            // top-left at (89, 39).
            if (p is { } q) { Canvas.SetLeft(_laser, q.X - _laser.Width / 2); Canvas.SetTop(_laser, q.Y - _laser.Height / 2); }
        };
        show.PointerChanged += ApplyPointer;
        show.Media += OnMedia;
        ApplyPointer();
    }

    /// <summary>
    /// The window checks this to ignore clicks that are really strokes.
    /// </summary>
    public bool Drawing => _show.Pointer is ShowPointer.Pen or ShowPointer.Highlighter or ShowPointer.Eraser;

    /// <summary>
    /// Runs once at construction and on every PointerChanged; the laser hides the system cursor
    /// because the red dot stands in for it.
    /// </summary>
    private void ApplyPointer()
    {
        switch (_show.Pointer)
        {
            case ShowPointer.Pen:
                _ink.EditingMode = InkCanvasEditingMode.Ink;
                _ink.DefaultDrawingAttributes = new() { Color = Color.FromRgb(229, 26, 26), Width = 4, Height = 4, FitToCurve = true };
                _ink.Cursor = Cursors.Pen;
                break;
            case ShowPointer.Highlighter:
                _ink.EditingMode = InkCanvasEditingMode.Ink;
                _ink.DefaultDrawingAttributes = new() { Color = Color.FromRgb(255, 235, 59), Width = 18, Height = 18, IsHighlighter = true, StylusTip = StylusTip.Rectangle };
                _ink.Cursor = Cursors.Pen;
                break;
            case ShowPointer.Eraser:
                _ink.EditingMode = InkCanvasEditingMode.EraseByStroke;
                _ink.Cursor = Cursors.Cross;
                break;
            case ShowPointer.Laser:
                _ink.EditingMode = InkCanvasEditingMode.None;
                _ink.Cursor = Cursors.None;
                break;
            default:
                _ink.EditingMode = InkCanvasEditingMode.None;
                _ink.Cursor = Cursors.Arrow;
                break;
        }
    }

    /// <summary>True (and the action taken) when the click hit a clickable shape or media.</summary>
    public bool HandleClick(Point surfacePoint)
    {
        // Mapping into the ink canvas undoes the Viewbox scaling, giving a point in unscaled slide
        // units.
        var slidePoint = TranslatePoint(surfacePoint, _ink); // strokes are recorded in the ink canvas' coordinates
        if (ShapeAt(slidePoint) is not { } id) return false;
        // A shape the show accepts as a trigger is not also toggled as media.
        if (_show.Trigger(id)) return true;
        if (_current?.Media.TryGetValue(id, out var media) == true) { ToggleMedia(id, media); return true; }
        return false;
    }

    /// <summary>The topmost authored shape under the point, as its cNvPr id.</summary>
    private uint? ShapeAt(Point slidePoint)
    {
        // Walks up from the hit visual and accepts only a direct child of the slide canvas with a
        // ShapeTag, so a click on a shape's inner parts resolves to the shape.
        if (_current == null) return null;
        // Translating through the slide host also takes in any transform left on the current
        // slide's host.
        var point = _slideHost.TranslatePoint(slidePoint, _current.Canvas);
        for (DependencyObject? dep = _current.Canvas.InputHitTest(point) as DependencyObject;
             dep != null && dep != _current.Canvas;
             dep = VisualTreeHelper.GetParent(dep))
        {
            if (dep is FrameworkElement { Tag: SlideRenderer.ShapeTag tag } && VisualTreeHelper.GetParent(dep) == _current.Canvas)
                return (uint)tag.Element.Id();
        }
        return null;
    }

    public void Show(ShowFrame frame)
    {
        _end.Visibility = frame.AtEnd ? Visibility.Visible : Visibility.Collapsed;
        _blank.Visibility = frame.Blank is null ? Visibility.Collapsed : Visibility.Visible;
        // The brush is replaced only when the color changes, so repeated frames allocate nothing.
        if (frame.Blank is { } blank && (_blank.Background is not SolidColorBrush b || b.Color != blank))
            _blank.Background = new SolidColorBrush(blank);
        // Hidden rather than collapsed keeps the slide host's layout; its media stops, but
        // _current stays for a later return.
        if (frame.AtEnd) { _slideHost.Visibility = Visibility.Hidden; _ink.Visibility = Visibility.Collapsed; StopMedia(_current); return; }
        _slideHost.Visibility = Visibility.Visible;
        _ink.Visibility = Visibility.Visible;

        // On a new index (or the first frame) the slide two steps back is dropped, the current one
        // becomes _previous so a transition can still draw it, and the ink switches to the show's
        // strokes for that slide part, so each slide keeps its own drawings.
        if (_current?.Index != frame.Index)
        {
            if (_previous != null) { StopMedia(_previous); _slideHost.Children.Remove(_previous.Host); }
            _previous = _current;
            _current = Create(frame.Index, frame.Slide);
            _slideHost.Children.Add(_current.Host);
            _ink.Strokes = _show.Ink(frame.Slide.Part);
        }
        // Applied on every frame, not just on a slide change, so animations advance with the
        // frame's time and completed steps.
        _current.Animator.Apply(frame.Completed, frame.Playing, frame.Time, frame.Interactive);
        // Clears any transition state left from the last frame before it may be set again below.
        ResetHost(_current.Host);
        _overlay.Opacity = 0;

        // A running transition draws the leaving slide and the arriving one together; it's skipped
        // when the previous slide is missing from the screen, and its overlay goes over both.
        if (frame.Transition is { } transition && frame.TransitionProgress < 1 && _previous is { } old && frame.FromIndex == old.Index)
        {
            var tf = TransitionRenderer.Frame(transition, frame.TransitionProgress, _show.SlideSize);
            ResetHost(old.Host);
            old.Host.Visibility = tf.HideOld ? Visibility.Hidden : Visibility.Visible;
            old.Host.Opacity = tf.OldOpacity;
            old.Host.RenderTransform = tf.OldTransform ?? Transform.Identity;
            old.Host.Clip = tf.OldClip;
            _current.Host.Visibility = tf.HideNew ? Visibility.Hidden : Visibility.Visible;
            _current.Host.Opacity = tf.NewOpacity;
            _current.Host.RenderTransform = tf.NewTransform ?? Transform.Identity;
            _current.Host.Clip = tf.NewClip;
            // Old on top gets 2 over the new slide's 0; otherwise old 0 sits under new 1, and the
            // overlay at 5 covers both.
            Panel.SetZIndex(old.Host, tf.OldOnTop ? 2 : 0);
            Panel.SetZIndex(_current.Host, tf.OldOnTop ? 0 : 1);
            _overlayBrush.Color = tf.Overlay; _overlay.Opacity = tf.OverlayOpacity;
        }
        else if (_previous != null) { StopMedia(_previous); _slideHost.Children.Remove(_previous.Host); _previous = null; }


        // Added once and never among the hosts removed above; z-index 5 keeps it over hosts, which
        // reach at most 2.
        if (!_slideHost.Children.Contains(_overlay)) _slideHost.Children.Add(_overlay);
        Panel.SetZIndex(_overlay, 5);
    }

    private static void ResetHost(Grid host)
    {
        // Transition state is rebuilt each frame.
        host.Visibility = Visibility.Visible; host.Opacity = 1; host.RenderTransform = Transform.Identity; host.Clip = null; Panel.SetZIndex(host, 1);
    }

    /// <summary>
    /// Builds the live canvas, its animator from the slide root and the show's timing, and a black
    /// host that transitions move; each media drawable with a tagged element and a media file gets
    /// a MediaElement at that shape's bounds.
    /// </summary>
    private LiveSlide Create(int index, (SlidePart Part, int Ordinal) slide)
    {
        var canvas = _show.Live(slide.Part, slide.Ordinal);
        var root = _show.Session.Document.SlideRoot(slide.Part);
        var animator = new SlideAnimator(canvas, root, _show.Timing(slide.Part));
        var size = _show.SlideSize;
        var host = new Grid { Width = size.Width, Height = size.Height, Background = Brushes.Black };
        host.Children.Add(canvas);
        var live = new LiveSlide(index, canvas, animator, host);

        foreach (var element in Ooxml.Drawables(ShapeOps.Tree(root)))
        {
            if (!PptxDocument.IsMedia(element, out var audio)) continue;
            if (animator.ShapeElement((uint)element.Id()) is not { Tag: SlideRenderer.ShapeTag tag } ||
                _show.Session.Document.MediaFile(slide.Part, element) is not { } file) continue;
            var media = new MediaElement
            {
                Source = new(file),
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Close,
                Stretch = Stretch.Uniform,
                Width = tag.Bounds.Width,
                Height = tag.Bounds.Height,
                IsMuted = _muted,
                Visibility = Visibility.Hidden,
                IsHitTestVisible = false,   // a click must reach the canvas, where trigger hit-testing lives
            };
            // Audio plays without taking space on the slide.
            if (audio) media.Width = media.Height = 0;
            Canvas.SetLeft(media, tag.Bounds.X);
            Canvas.SetTop(media, tag.Bounds.Y);
            canvas.Children.Add(media);
            // Keyed by the same shape id that ShapeAt returns, so clicks and commands find it.
            live.Media[(uint)element.Id()] = media;
        }
        return live;
    }

    /// <summary>
    /// Commands for ids not on the current slide are ignored; setting Tag to true marks the element
    /// as playing for ToggleMedia.
    /// </summary>
    private void OnMedia(uint id, string command)
    {
        if (_current?.Media.TryGetValue(id, out var media) != true) return;
        if (command.StartsWith("playFrom", StringComparison.Ordinal))
        {
            // Takes the text after the first '(' and trims ')', e.g. "playFrom(2.5)" gives 2.5
            // seconds; with no '(' the whole command is parsed, fails, and play starts at 0.
            var position = command[(command.IndexOf('(') + 1)..].TrimEnd(')');
            media.Position = TimeSpan.FromSeconds(double.TryParse(position, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 0);
            media.Visibility = Visibility.Visible; media.Play(); media.Tag = true;
        }
        else if (command == "togglePause") ToggleMedia(id, media);
        else if (command == "stop") { media.Stop(); media.Tag = false; }
    }

    private static void ToggleMedia(uint id, MediaElement media)
    {
        // Tag records play state; anything other than true, including unset, counts as paused, so
        // the first toggle reveals and plays the element.
        if (media.Tag is true) { media.Pause(); media.Tag = false; }
        else { media.Visibility = Visibility.Visible; media.Play(); media.Tag = true; }
    }

    private static void StopMedia(LiveSlide? slide)
    {
        // A null slide yields nothing; every element is stopped and closed.
        foreach (var media in slide?.Media.Values ?? Enumerable.Empty<MediaElement>())
        { media.Stop(); media.Close(); }
    }

    /// <summary>
    /// Stops media on both slides a transition may still hold; the window calls this when it
    /// closes.
    /// </summary>
    public void Close() { StopMedia(_current); StopMedia(_previous); }

    /// <summary>
    /// One built slide: its index in the show, the rendered canvas, its animator, the host grid
    /// that transitions transform, and its media keyed by shape id.
    /// </summary>
    private sealed class LiveSlide(int index, Canvas canvas, SlideAnimator animator, Grid host)
    {
        public int Index { get; } = index;
        public Canvas Canvas { get; } = canvas;
        public SlideAnimator Animator { get; } = animator;
        public Grid Host { get; } = host;
        public Dictionary<uint, MediaElement> Media { get; } = [];
    }
}
