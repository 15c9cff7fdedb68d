/*
 * Plays a slide's entry transition and then its click animation groups inside the editor, with one
 * preview running at a time. Play builds the preview, hands its root grid to the editor and hooks
 * the per-frame rendering event. On each frame, Frame works out what to show from the stopwatch
 * alone: first the blend from the previous slide, then each group in turn. Stop removes the hooks
 * and clears the editor's preview, and it runs on a click, when the editor is hidden, after the
 * time cap, or when a newer preview starts.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using Zenmetix.App.Modules.Presentation.Render.Animation;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Slayt geçişini ve animasyonlarını düzenleyici alanında oynatır.</summary>
internal sealed class AnimationPreview
{
    /// <summary>
    /// Upper limit on how long a preview runs; OnRendering stops playback once the stopwatch passes
    /// it, whatever Frame returns.
    /// </summary>
    private static readonly TimeSpan MaxLength = TimeSpan.FromSeconds(20);

    private readonly SlideEditor _editor;
    private readonly Grid _root;
    private readonly Grid _newHost;
    private readonly Grid? _oldHost;
    private readonly SlideAnimator _animator;
    private readonly SlideTransition? _transition;
    private readonly List<ClickGroup> _groups;
    private readonly Size _size;
    private readonly SolidColorBrush _overlayBrush = new(Colors.Black);
    private readonly Border _overlay = new()
    {
        IsHitTestVisible = false,
        Opacity = 0,
    };

    /// <summary>
    /// Starts when the preview is constructed, so all timing, including the first frame drawn in
    /// Play, counts from construction.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _stopped;

    private AnimationPreview(
        SlideEditor editor,
        PresentationSession session,
        SlidePart slide,
        bool transition,
        bool animations)
    {
        _editor = editor;
        _overlay.Background = _overlayBrush;
        PptxDocument document = session.Document;
        _size = document.SlideSize;
        // One-based slide number for the render context; for example, the slide at index 3 renders
        // as number 4.
        int index = document.IndexOf(slide) + 1;

        Canvas content = SlideRenderer.Render(
            RenderContext.For(document, session.Images, slide, index));
        XElement root = document.SlideRoot(slide);

        SlideTiming timing = animations ? SlideTiming.Parse(root) : SlideTiming.Empty;
        _groups = timing.Main;
        _animator = new SlideAnimator(content, root, timing);

        _root = new Grid { Width = _size.Width, Height = _size.Height, ClipToBounds = true, Background = Brushes.Black };
        _newHost = new Grid();
        _newHost.Children.Add(content);

        if (transition)
        {
            SlideTransition? t = SlideTransition.Read(root);
            // A transition counts only if it is not none and has a positive duration; otherwise
            // _transition and _oldHost stay null, transitionMs is 0 in Frame, and animations start
            // at once.
            if (t is { IsNone: false, Duration: > 0 })
            {
                _transition = t;
                int previous = document.IndexOf(slide);
                _oldHost = new Grid { Background = Brushes.Black };
                // On the first slide (index 0) the old host stays a plain black grid; for a slide
                // at index 3, Slides[2] is drawn underneath it as slide number 3.
                if (previous > 0)
                {
                    SlidePart oldSlide = document.Slides[previous - 1].Part;
                    _oldHost.Children.Add(
                        SlideRenderer.Render(RenderContext.For(document, session.Images, oldSlide, previous)));
                }

                _root.Children.Add(_oldHost);
            }
        }

        _root.Children.Add(_newHost);
        _root.Children.Add(_overlay);
        Panel.SetZIndex(_overlay, 5);
    }

    public static void Play(SlideEditor editor, PresentationSession session, SlidePart slide,
        bool transition, bool animations)
    {
        // The running preview is stopped even if the new slide then turns out to have nothing to
        // play.
        _current?.Stop();
        AnimationPreview preview = new(editor, session, slide, transition, animations);
        if (preview._transition is null && preview._groups.Count == 0)
        {
            return;
        }

        _current = preview;
        editor.ShowPreview(preview._root);
        editor.PreviewClicked += preview.OnClicked;
        // Draws the first frame at once so the content is already posed when the editor shows it.
        preview.Frame();
        CompositionTarget.Rendering += preview.OnRendering;
    }

    private static AnimationPreview? _current;

    public static void StopAll() => _current?.Stop();

    private void OnClicked(object? sender, EventArgs e) => Stop();

    private void OnRendering(object? sender, EventArgs e)
    {
        if (!_editor.IsVisible || _clock.Elapsed > MaxLength || !Frame())
        {
            Stop();
        }
    }

    /// <summary>Zamanın o anki çerçevesini çizer; oynatma bitmişse false döner.</summary>
    private bool Frame()
    {
        double elapsed = _clock.Elapsed.TotalMilliseconds;
        double transitionMs = _transition?.Duration ?? 0;

        // Progress is elapsed divided by duration and is always below 1 here, while the animations
        // are held at their starting state through Apply(0, null, 0).
        if (_transition is { } t && elapsed < transitionMs)
        {
            TransitionFrame frame = TransitionRenderer.Frame(t, elapsed / transitionMs, _size);
            _animator.Apply(0, null, 0);

            _oldHost!.Visibility = frame.HideOld ? Visibility.Hidden : Visibility.Visible;
            _oldHost.Opacity = frame.OldOpacity;
            _oldHost.RenderTransform = frame.OldTransform ?? Transform.Identity;
            _oldHost.Clip = frame.OldClip;
            _newHost.Visibility = frame.HideNew ? Visibility.Hidden : Visibility.Visible;
            _newHost.Opacity = frame.NewOpacity;
            _newHost.RenderTransform = frame.NewTransform ?? Transform.Identity;
            _newHost.Clip = frame.NewClip;
            Panel.SetZIndex(_oldHost, frame.OldOnTop ? 2 : 0);
            Panel.SetZIndex(_newHost, 1);

            _overlayBrush.Color = frame.Overlay;
            _overlay.Opacity = frame.OverlayOpacity;
            return true;
        }

        // Once the transition ends, both hosts and the overlay are reset so the animations play
        // over the plain new slide.
        if (_oldHost is not null)
        {
            _oldHost.Visibility = Visibility.Collapsed;
        }

        _newHost.Visibility = Visibility.Visible;
        _newHost.Opacity = 1;
        _newHost.RenderTransform = Transform.Identity;
        _newHost.Clip = null;
        _overlay.Opacity = 0;

        // Walks the time since the transition through the groups: each group gets at least 1 ms,
        // followed by a 250 ms pause that shows its finished state. Example with groups of 500 ms
        // and 0 ms and no transition: at 600 ms, slide becomes -150, which is the pause after
        // group 0; at 800 ms, it becomes 50 - 251 = -201, the pause after group 1.
        double slide = elapsed - transitionMs;
        for (int index = 0; index < _groups.Count; index++)
        {
            double length = Math.Max(_groups[index].Length, 1);
            if (slide < length)
            {
                _animator.Apply(index, index, slide);
                return true;
            }

            slide -= length + 250;
            if (slide < 0)
            {
                _animator.Apply(index + 1, null, 0);
                return true;
            }
        }

        // The final state holds for 400 ms, then false ends the preview; in the example above,
        // 1402 ms leaves 401 and stops it.
        _animator.Apply(_groups.Count, null, 0);
        return slide < 400;
    }

    private void Stop()
    {
        // Stop is reached from clicks, frames, Play and StopAll, so any repeat call does nothing.
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        CompositionTarget.Rendering -= OnRendering;
        _editor.PreviewClicked -= OnClicked;
        _editor.ShowPreview(null);
        // The static slot is cleared only while it still holds this preview.
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
    }
}
