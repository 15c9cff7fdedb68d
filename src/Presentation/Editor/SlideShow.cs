using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;
using Zenmetix.App.Modules.Presentation.Render.Animation;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using WinForms = System.Windows.Forms;

namespace Zenmetix.App.Modules.Presentation.Editor
{
    /// <summary>
    /// A running slide show.
    ///
    /// One instance drives up to two windows: the audience window on the projector and the
    /// presenter window at the lectern. They show different things but follow one clock.
    /// The show owns all advancing, so both windows keep asking it what to draw.
    ///
    /// Each slide runs as two parts: a transition into it, then its click groups. A click finishes
    /// the transition if one is running and otherwise starts the next group. Groups play one
    /// after another on a single timeline.
    /// </summary>
    public sealed class SlideShow
    {
        private readonly PresentationSession _session;
        private readonly List<(SlidePart Part, int Number)> _slides;
        private readonly ShowProperties _properties;

        private readonly Dictionary<SlidePart, StrokeCollection> _ink = new();
        private readonly Dictionary<SlidePart, BitmapSource> _cache = new();
        /// <summary>Insertion order of <see cref="_cache"/>, oldest first — the eviction queue.</summary>
        private readonly List<SlidePart> _cacheOrder = new();
        /// <summary>Parsed timing per slide, cached on first use.</summary>
        private readonly Dictionary<SlidePart, SlideTiming> _timings = new();
        private readonly Dictionary<SlidePart, SlideTransition> _transitions = new();
        private readonly List<Window> _windows = new();
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly DispatcherTimer _autoAdvance = new();
        private readonly Stopwatch _elapsed = new();
        private readonly Stopwatch _phaseClock = new();

        private int _index;
        private int _completed;          // click groups already shown; they show on in order
        private Phase _phase = Phase.None;
        private int _playingGroup;
        private int? _fromIndex;         // the slide a transition is leaving, or null
        private double _lastPhaseTime;   // how far the current group had played last frame

        /// <summary>
        /// Groups started by on-slide triggers, with where each one began (phase-clock millis).
        /// A trigger group and the sequence play independently, so the trigger keeps its own
        /// timeline here.
        /// </summary>
        private readonly List<(ClickGroup Group, double Started)> _interactive = new();
        private readonly Dictionary<uint, int> _interactiveNext = new();    // shape → group to play next
        private bool _ticking;
        private bool _ending;

        private string _typedNumber = "";

        public event Action? Changed;       // presentation state changed — redraw
        public event Action? Tick;          // the clock moved
        public event Action? Ended;
        public event Action? PointerChanged;
        public event Action<MediaPoint?>? LaserMoved;

        /// <summary>
        /// A command an object's timing sent to a shape. The window owns the media element, so it
        /// listens and acts; the show only knows a command fired.
        /// </summary>
        public event Action<uint, string>? Media;

        private SlideShow(PresentationSession session, int start)
        {
            _session = session;
            _properties = ShowProperties.Read(session.Document);

            var all = session.Document.Slides
                .Select((s, i) => (s.Part, i + 1)).ToList();
            var first = (_properties.From ?? 1) - 1;
            var last = (_properties.To ?? all.Count) - 1;
            // A start outside the From..To range falls back to the range's first slide, clamped
            // into the deck. For example, with From = 3 and To = 5, a start of 0 becomes index 2.
            if (start < first || start > last)
                start = Math.Clamp(first, 0, all.Count - 1);

            // Hidden slides are dropped, except the one the show starts on, so starting from a
            // hidden slide still shows it.
            _slides = all
                .Where((s, i) => i >= first && i <= last
                              && (i == start || !session.Document.IsHidden(s.Part)))
                .ToList();
            // Number is 1-based and start is 0-based, hence start + 1. If no entry matches,
            // FindIndex returns -1 and the show opens on the first kept slide.
            _index = Math.Max(0, _slides.FindIndex(s => s.Number == start + 1));

            _clock.Tick += (_, _) => Tick?.Invoke();
            // The timer is one-shot: it stops before advancing, and ScheduleAutoAdvance restarts
            // it for the next slide if that slide has an after-time.
            _autoAdvance.Tick += (_, _) => { _autoAdvance.Stop(); Advance(); };
        }

        /// <summary>
        /// Starts a show from the given slide.
        ///
        /// With <paramref name="presenter"/> the presenter window opens as well; the audience
        /// window then opens only when there is more than one screen.
        /// </summary>
        public static void Start(PresentationView view, PresentationSession session, int start, bool presenter)
        {
            var show = new SlideShow(session, start);
            // An empty range, such as From greater than To, leaves no slides, so no windows open
            // and the show never starts.
            if (show._slides.Count == 0) return;

            var screens = WinForms.Screen.AllScreens;
            // A configured screen index is used only while that screen still exists. Otherwise the
            // first non-primary screen is used, or screen 0 when there is only one.
            var audience = ShowSettings.Screen >= 0 && ShowSettings.Screen < screens.Length
                         ? ShowSettings.Screen
                         : screens.Length > 1 ? Array.FindIndex(screens, s => !s.Primary) : 0;

            // Brought back to the front when the show ends.
            var owner = Window.GetWindow(view);
            // On a single screen with a presenter, only the presenter window opens, because both
            // would otherwise cover the same screen.
            var single = screens.Length <= 1;
            if (!presenter || !single) show.Open(new AudienceWindow(show), screens[audience]);
            // The presenter takes screen 1 when the audience is on screen 0, and screen 0
            // otherwise.
            if (presenter)
                show.Open(new PresenterWindow(show), screens[(!single && audience == 0) ? 1 : 0]);

            show._elapsed.Start();
            show._clock.Start();
            show.Ended += () =>
            {
                owner?.Activate();
                if (show.Current.Part is { } part) view.GoTo(part, null);
            };

            // Entering the start slide runs its transition, just as stepping onto any slide does.
            show.EnterSlide(show._index, withTransition: true);
        }

        public static SlideShow Create(PresentationSession session, int start)
            => new(session, start);

        /// <summary>
        /// Opens a window across a screen. WPF's WindowState.Maximized maximizes onto the
        /// screen the window sits on, so the window is placed onto the screen first.
        /// </summary>
        private void Open(Window window, WinForms.Screen screen)
        {
            // Forms gives device pixels; WPF is in device-independent units.
            var b = screen.WorkingArea;
            // The DPI factor is read from the main window and falls back to 1 when it has no
            // presentation source. At 150% scaling, M11 is about 0.667, so a screen edge at device
            // pixel 1920 lands at 1280 units.
            var m = PresentationSource.FromVisual(Application.Current.MainWindow);
            var x = m?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
            var y = m?.CompositionTarget?.TransformFromDevice.M22 ?? 1;

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // The 20-unit inset keeps the small startup window inside the target screen, so
            // maximizing then fills that screen rather than a neighbouring one.
            window.Left = b.Left * x + 20;
            window.Top = b.Top * y + 20;
            window.Width = 400;
            window.Height = 300;
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            window.ShowInTaskbar = true;
            // The window is maximized only after load, once it sits on its screen.
            window.Loaded += (_, _) => window.WindowState = WindowState.Maximized;
            // Closing either window ends the whole show.
            window.Closed += (_, _) => End();

            _windows.Add(window);
            window.Show();
            window.Activate();
        }

        // ---- what is on screen right now -------------------------------------

        /// <summary>The slide showing during its click groups (or on its own during a transition).</summary>
        public (SlidePart Part, int Number) Current => _slides[_index];

        /// <summary>The next slide, used by the presenter window. Null at the end.</summary>
        public (SlidePart Part, int Number)? Next
            => _index + 1 < _slides.Count ? _slides[_index + 1] : null;

        public int Position => _index + 1;   // shown positions, 1-based
        public int Count => _slides.Count;
        public int Total => _session.Document.Slides.Count;

        public PresentationSession Session => _session;

        /// <summary>The last slide has run out of groups; a further advance ends the show.</summary>
        public bool AtEnd { get; private set; }

        /// <summary>
        /// The colour the audience screen is blanked to, or null while the slide shows.
        /// See <see cref="ToggleBlank"/>.
        /// </summary>
        public MediaColor? Blank { get; private set; }

        /// <summary>What the audience's cursor currently is — the presenter drives it.</summary>
        public ShowPointer Pointer { get; private set; } = ShowPointer.Arrow;

        public TimeSpan Elapsed => _elapsed.Elapsed;
        public bool Paused => !_elapsed.IsRunning;

        public Size SlideSize => _session.Document.SlideSize;
        public string Notes => _session.Document.NotesText(Current.Part);

        /// <summary>Click groups of the current slide not yet shown.</summary>
        public int RemainingSteps => Math.Max(0, Timing(Current.Part).Main.Count - _completed);

        public SlideTiming Timing(SlidePart slide) => _timings.TryGetValue(slide, out var t)
            ? t
            : _timings[slide] = _properties.ShowAnimation ? SlideTiming.Parse(_session.Document.SlideRoot(slide)) : SlideTiming.Empty;
        public bool Kiosk => _properties.Kiosk;
        public bool Animations => _properties.ShowAnimation;

        /// <summary>
        /// True while the current slide is still doing something — a transition, a click
        /// group or a trigger group.
        /// </summary>
        public bool Busy => _phase != Phase.None || _interactive.Any(i => Now - i.Started < i.Group.Length);

        /// <summary>The transition into a slide, read once.</summary>
        public SlideTransition Transition(SlidePart slide) => _transitions.TryGetValue(slide, out var t)
            ? t : _transitions[slide] = SlideTransition.Read(_session.Document.SlideRoot(slide));

        /// <summary>The ink drawn on a slide during the show.</summary>
        public StrokeCollection Ink(SlidePart slide) => _ink.TryGetValue(slide, out var s) ? s : _ink[slide] = new StrokeCollection();

        /// <summary>What the audience sees for a slide, as a bitmap.</summary>
        public BitmapSource Image(SlidePart slide, int number, double? width = null)
        {
            // The default width is 40% of the primary screen, limited to 320..1600. On a 1920-wide
            // screen this gives 768.
            var w = Math.Clamp(width ?? SystemParameters.PrimaryScreenWidth * 0.4, 320, 1600);

            // Keyed on the slide alone: a cached bitmap that is wide enough is reused.
            if (!_cache.TryGetValue(slide, out var cached) || cached.PixelWidth < w * 0.8)
            {
                // The stage this slide's coordinates are measured against — not the bitmap's own
                // size.
                var size = SlideSize;
                var canvas = Live(slide, number);

                var timing = Timing(slide);
                if (!timing.IsEmpty)
                    new SlideAnimator(canvas, _session.Document.SlideRoot(slide), timing).Apply(0);

                cached = SlideList.Snapshot(canvas, size, w);

                // The entry is removed first, so a re-rendered slide moves to the newest end of
                // the queue instead of appearing twice.
                _cache.Remove(slide);
                _cacheOrder.Remove(slide);
                // Only the two most recent slides stay cached.
                while (_cacheOrder.Count >= 2) { _cache.Remove(_cacheOrder[0]); _cacheOrder.RemoveAt(0); }
                _cache[slide] = cached;
                _cacheOrder.Add(slide);
            }
            return cached;
        }

        public Canvas Live(SlidePart slide, int number) => SlideRenderer.Render(
            RenderContext.For(_session.Document, _session.Images, slide, number));

        /// <summary>What any window needs to draw the current moment.</summary>
        public ShowFrame Frame()
        {
            var sinceShown = Now;
            // Outside a playing group, no group is reported as in progress and the amount is 0.
            // Groups already completed are carried by the completed count instead.
            var group = _phase == Phase.Group ? _playingGroup : (int?)null;
            var amount = _phase == Phase.Group ? sinceShown : 0;

            SlideTransition? transition = null;
            var progress = 1.0;
            if (_phase == Phase.Transition)
            {
                transition = Transition(Current.Part);
                // A zero or negative duration reports as finished. For example, 250 ms into a 1000
                // ms transition gives a progress of 0.25.
                progress = transition.Duration <= 0 ? 1 : Math.Clamp(sinceShown / transition.Duration, 0, 1);
            }

            var interactive = _interactive
                .Select(i => (i.Group, sinceShown - i.Started))
                .ToList();

            return new ShowFrame(
                _index,
                Current,
                _completed,
                group,
                amount,
                _phase == Phase.Transition ? _fromIndex : null,
                transition,
                progress,
                interactive,
                AtEnd,
                Blank);
        }

        // ---- timing ----------------------------------------------------------

        private double Now => _phaseClock.Elapsed.TotalMilliseconds;

        private void EnterSlide(int index, bool withTransition, int completed = 0)
        {
            // A pending auto-advance from the slide being left must not fire on the new one.
            _autoAdvance.Stop();

            var from = _index;
            _index = index;
            _completed = completed;
            // A trigger's timeline belongs to the slide it was started on — carrying it over
            // would draw the new slide's content already mid-animation.
            _interactive.Clear();
            _interactiveNext.Clear();
            AtEnd = false;
            Blank = null;
            // All phase times are relative to entering the slide, so the clock restarts here.
            _phaseClock.Restart();
            // A value of -1 makes the next frame's (from, to] window include commands placed at
            // time 0.
            _lastPhaseTime = -1;

            var transition = Transition(Current.Part);
            if (withTransition && _properties.ShowAnimation && !transition.IsNone && transition.Duration > 0)
            {
                _phase = Phase.Transition;
                // Re-entering the same slide has nothing to transition from.
                _fromIndex = from == index ? null : from;
            }
            else StartAutoGroup();

            Changed?.Invoke();
            EnsureTicking();
            ScheduleAutoAdvance();
        }

        /// <summary>
        /// Entering a slide plays its first group if that group is timed to start with it.
        /// Coming back *to* it (a Back step) leaves the slide showing its end state instead.
        /// </summary>
        private void StartAutoGroup()
        {
            var timing = Timing(Current.Part);
            // An automatic first group starts only on a fresh entry. A slide entered with groups
            // already completed, as by Back, stays at its end state.
            if (_completed == 0 && timing.StartsAutomatically)
                StartGroup(0);
            else
                _phase = Phase.None;
        }

        private void StartGroup(int group)
        {
            _phase = Phase.Group;
            _playingGroup = group;
            // The group's behaviours are timed from its own start, so the clock restarts per
            // group.
            _phaseClock.Restart();
            _lastPhaseTime = -1;
            // Commands at exactly 0 fire here. Setting _lastPhaseTime to -1 also lets the first
            // frame fire them, because the frame window (-1, now] includes 0 as well.
            FireCommands(Timing(Current.Part).Main[group], from: -1, to: 0);
            EnsureTicking();
        }

        private void FinishPhase()
        {
            switch (_phase)
            {
                case Phase.Transition:
                    // The slide's animations start at the end of its transition — automatic ones
                    // at once, click ones on the first click.
                    _phaseClock.Restart();
                    StartAutoGroup();
                    break;
                case Phase.Group:
                    // Groups complete in order, so finishing group n means groups 0..n are shown.
                    _completed = _playingGroup + 1;
                    _phase = Phase.None;
                    break;
            }
        }

        private void EnsureTicking()
        {
            // Only one Rendering handler is ever attached, and none when nothing is moving.
            if (_ticking || !Busy) return;
            _ticking = true;
            System.Windows.Media.CompositionTarget.Rendering += OnRendering;
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            var now = Now;

            if (_phase == Phase.Transition && now >= Transition(Current.Part).Duration)
                FinishPhase();
            else if (_phase == Phase.Group)
            {
                var group = Timing(Current.Part).Main[_playingGroup];
                FireCommands(group, from: _lastPhaseTime, to: now);
                _lastPhaseTime = now;
                // Commands are fired for this frame before finishing, so ones timed at the group's
                // very end are not skipped.
                if (now >= group.Length) FinishPhase();
            }

            Changed?.Invoke();
            // The frame hook is detached as soon as nothing moves, and auto-advance is timed from
            // that moment.
            if (!Busy)
            {
                _ticking = false;
                System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
                ScheduleAutoAdvance();
            }
        }

        /// <summary>Fires the commands in a group that came due in (from, to].</summary>
        private void FireCommands(ClickGroup group, double from, double to)
        {
            foreach (var b in group.Behaviors)
                if (b.Kind == BehaviorKind.Command && b.Start > from && b.Start <= to && b.Command is { } c)
                    Media?.Invoke(b.Target.ShapeId, c);
        }

        /// <summary>
        /// When the show uses timings, starts the timer that moves on once the slide's own
        /// animations are spent. A slide without an after-time waits for a click.
        /// </summary>
        private void ScheduleAutoAdvance()
        {
            _autoAdvance.Stop();
            // The after-time counts from when the slide goes still, not from when it is entered.
            // Because of this, a slide still playing is not scheduled here; OnRendering schedules
            // it once it stops.
            if (!_properties.UseTimings || AtEnd || Busy) return;

            if (Transition(Current.Part).After is { } after)
            {
                // An after-time of 0 or less becomes 1 ms, meaning at once.
                _autoAdvance.Interval = TimeSpan.FromMilliseconds(Math.Max(1, after));
                _autoAdvance.Start();
            }
        }

        /// <summary>
        /// Advance: finish what the current slide is still doing, otherwise step to the next one.
        /// </summary>
        public void Advance()
        {
            // A blanked screen comes back first; the click does nothing else.
            if (Blank is { })
            {
                Blank = null;
                Changed?.Invoke();
                return;
            }

            if (AtEnd)
            {
                End();
                return;
            }

            if (_phase != Phase.None)
            {
                // Finish what is playing; a group that starts automatically after a finished
                // transition is finished too.
                if (_phase == Phase.Group)
                    FireCommands(Timing(Current.Part).Main[_playingGroup], from: _lastPhaseTime, to: double.MaxValue);
                FinishPhase();
                // When a finished transition has started an automatic first group, that group is
                // completed in the same click with all its commands.
                if (_phase == Phase.Group)
                {
                    FireCommands(Timing(Current.Part).Main[_playingGroup], from: -1, to: double.MaxValue);
                    FinishPhase();
                }
                Changed?.Invoke();
                ScheduleAutoAdvance();
                return;
            }

            var timing = Timing(Current.Part);
            if (_completed < timing.Main.Count)
            {
                StartGroup(_completed);
                Changed?.Invoke();
                return;
            }

            // Stepping onto the next slide happens only once every group here is shown.
            if (_index + 1 < _slides.Count)
            {
                EnterSlide(_index + 1, true);
                return;
            }

            // Loop and kiosk return to the first kept slide instead of stopping.
            if (_properties.Loop || _properties.Kiosk)
            {
                EnterSlide(0, true);
                return;
            }

            // No further slide and no further group.
            AtEnd = true;
            _autoAdvance.Stop();
            Changed?.Invoke();
        }

        public void Back()
        {
            Blank = null;
            _autoAdvance.Stop();

            if (AtEnd)
            {
                AtEnd = false;
                Changed?.Invoke();
                return;
            }

            if (_phase == Phase.Group)
            {
                // Back only stops a playing group; _completed is not raised, so that group counts
                // as not yet shown.
                _phase = Phase.None;   // whatever it reached stays reached
                Changed?.Invoke();
                return;
            }

            _phase = Phase.None;
            // An automatic first group cannot be stepped back past, so such a slide bottoms out at
            // one completed group.
            var home = Timing(Current.Part).StartsAutomatically ? 1 : 0;
            if (_completed > home)
            {
                _completed--;
                Changed?.Invoke();
                return;
            }

            if (_index > 0)
            {
                var previous = _index - 1;
                // The previous slide is entered with all its groups completed and without a
                // transition, so it shows its end state.
                EnterSlide(previous, false, Timing(_slides[previous].Part).Main.Count);
                return;
            }
            // On the first slide, with nothing left to undo, the slide is only redrawn.
            Changed?.Invoke();
        }

        /// <summary>Jumps to a slide by the number it has in the presentation.</summary>
        /// <param name="number">The 1-based presentation slide number.</param>
        public void GoToNumber(int number)
        {
            var index = _slides.FindIndex(s => s.Number == number);
            // A number that is not among the kept slides, because it is hidden or out of range, is
            // treated as a position and clamped. For example, 99 in a 10-slide show goes to the
            // last slide.
            if (index < 0) index = Math.Clamp(number - 1, 0, _slides.Count - 1);
            EnterSlide(index, false);
        }

        public void First() => GoToNumber(_slides[0].Number);
        public void Last() => GoToNumber(_slides[^1].Number);

        // ---- interactive triggers: on-slide click points ---------------------

        /// <summary>
        /// Plays the next trigger group for a shape.
        ///
        /// Cycles through the shape's groups and starts over at the first once they are spent,
        /// so the same shape can be clicked again; a one-shot trigger simply has a single group.
        /// </summary>
        public bool Trigger(uint shapeId)
        {
            if (!Timing(Current.Part).Interactive.TryGetValue(shapeId, out var groups) || groups.Count == 0)
                return false;

            // A shape not yet triggered starts at group 0.
            var next = _interactiveNext.GetValueOrDefault(shapeId);
            // Past the last group, the shape wraps back to the first. With 2 groups, clicks play
            // 0, 1, 0, 1 and so on.
            if (next >= groups.Count) next = 0;
            _interactiveNext[shapeId] = next + 1;

            // The trigger group is timed from the current phase clock, so it ends if the slide's
            // phase clock restarts.
            _interactive.Add((groups[next], Now));
            FireCommands(groups[next], from: -1, to: 0);
            EnsureTicking();
            Changed?.Invoke();
            return true;
        }

        /// <summary>Shapes on the current slide that can be triggered — drives hit-testing.</summary>
        public IReadOnlyCollection<uint> Triggers => Timing(Current.Part).Interactive.Keys;

        /// <summary>
        /// Blanks the audience screen to a colour, or shows the slide again when it is already
        /// blanked to that colour.
        /// </summary>
        public void ToggleBlank(MediaColor color)
        {
            // Choosing the other colour switches to it directly, without unblanking in between.
            Blank = Blank == color ? null : color;
            Changed?.Invoke();
        }

        /// <summary>
        /// Chooses the pointer. Choosing the active one again, other than the arrow, goes back
        /// to the arrow.
        /// </summary>
        public void SetPointer(ShowPointer pointer)
        {
            Pointer = Pointer == pointer && pointer != ShowPointer.Arrow
                ? ShowPointer.Arrow
                : pointer;

            // Any pointer other than the laser hides the dot right away.
            if (Pointer != ShowPointer.Laser)
                LaserMoved?.Invoke(null);

            PointerChanged?.Invoke();
        }

        /// <summary>Removes the ink drawn on the current slide.</summary>
        public void ClearInk()
        {
            Ink(Current.Part).Clear();
        }

        /// <summary>Where the laser dot should be, in slide coordinates — or null to hide it.</summary>
        public void MoveLaser(MediaPoint? slidePoint) => LaserMoved?.Invoke(slidePoint);

        public void TogglePause()
        {
            if (_elapsed.IsRunning) _elapsed.Stop(); else _elapsed.Start();
            Tick?.Invoke();
        }

        public void ResetTimer()
        {
            _elapsed.Restart();
            Tick?.Invoke();
        }

        public void End()
        {
            // Every window's Closed event calls End again, so this guard keeps Ended to a single
            // raise.
            if (_ending) return;
            _ending = true;
            _clock.Stop();
            _autoAdvance.Stop();
            if (_ticking) { _ticking = false; System.Windows.Media.CompositionTarget.Rendering -= OnRendering; }
            // The list is copied before closing, because each close re-enters End.
            foreach (var w in _windows.ToList()) w.Close();
            Ended?.Invoke();
        }

        // ---- keyboard --------------------------------------------------------

        /// <summary>
        /// The usual move keys on top of the pointer ones, shared by both windows.
        ///
        /// Typed digits go to a single place, so both windows can forward theirs here.
        /// </summary>
        public bool HandleKey(KeyEventArgs e)
        {
            // Ctrl + a letter picks the pointer — the same keys the menu shows.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.A: SetPointer(ShowPointer.Arrow); return true;        // Ctrl+A
                    case Key.E: SetPointer(ShowPointer.Eraser); return true;       // Ctrl+E
                    case Key.I: SetPointer(ShowPointer.Highlighter); return true;  // Ctrl+I
                    case Key.L: SetPointer(ShowPointer.Laser); return true;        // Ctrl+L
                    case Key.P: SetPointer(ShowPointer.Pen); return true;          // Ctrl+P
                    default:    return false;
                }
            }

            if ((e.Key is >= Key.D0 and <= Key.D9) || (e.Key is >= Key.NumPad0 and <= Key.NumPad9))
            {
                // The digit is taken from its key's offset, whether it comes from the top row or
                // the keypad. Typing 1 then 2 gives "12".
                _typedNumber += (char)('0' + (e.Key >= Key.NumPad0 ? e.Key - Key.NumPad0 : e.Key - Key.D0));
                return true;
            }

            switch (e.Key)
            {
                // This case must come before the plain Enter case: a pending number turns Enter
                // into a jump instead of an advance.
                case Key.Enter when _typedNumber.Length > 0:
                    // Only digit keys feed _typedNumber, so the parse sees just digits. A very
                    // long run can still exceed the range of int.
                    GoToNumber(int.Parse(_typedNumber));
                    _typedNumber = "";
                    return true;

                case Key.Enter or Key.Right or Key.Down or Key.Space or Key.PageDown or Key.N:
                    Advance();
                    break;

                case Key.Left or Key.Up or Key.Back or Key.PageUp or Key.P:
                    Back();
                    break;

                case Key.Home: First(); break;
                case Key.End: Last(); break;

                case Key.B or Key.OemPeriod:
                    ToggleBlank(Colors.Black); break;
                case Key.W or Key.OemComma:
                    ToggleBlank(Colors.White); break;

                // Erase the current slide's ink without dropping the pointer.
                case Key.E: ClearInk(); break;

                // The first press drops a pen or laser; with the arrow it ends the show.
                case Key.Escape or Key.Subtract or Key.OemMinus:
                    if (Pointer != ShowPointer.Arrow) SetPointer(ShowPointer.Arrow);
                    else End();
                    break;

                default:
                    return false;
            }
            // Any other handled key discards a half-typed number.
            _typedNumber = "";
            return true;
        }

        /// <summary>
        /// Also available from the audience window, so a show can be ended without knowing
        /// the keys.
        /// </summary>
        public ContextMenu Menu()
        {
            var menu = new ContextMenu();
            menu.Items.Add(Ribbon.Item("Sonraki", Advance, null, "→"));
            menu.Items.Add(Ribbon.Item("Önceki", Back, null, "←"));

            var goTo = new MenuItem { Header = "Slayda git" };
            foreach (var (part, number) in _slides)
            {
                var title = SlideTitle(part);
                // The jump uses the presentation number, matching what the item shows.
                goTo.Items.Add(Ribbon.Item($"{number}. {title}", () => GoToNumber(number)));
            }
            menu.Items.Add(goTo);
            menu.Items.Add(new Separator());

            menu.Items.Add(Ribbon.Item("Lazer işaretçi", () => SetPointer(ShowPointer.Laser), null, "Ctrl+L"));
            menu.Items.Add(Ribbon.Item("Kalem", () => SetPointer(ShowPointer.Pen), null, "Ctrl+P"));
            menu.Items.Add(Ribbon.Item("Vurgulayıcı", () => SetPointer(ShowPointer.Highlighter), null, "Ctrl+I"));
            menu.Items.Add(Ribbon.Item("Silgi", () => SetPointer(ShowPointer.Eraser), null, "Ctrl+E"));
            menu.Items.Add(Ribbon.Item("Slayttaki çizimleri sil", ClearInk, null, "E"));
            menu.Items.Add(Ribbon.Item("Ok (işaretçiyi bırak)", () => SetPointer(ShowPointer.Arrow), null, "Ctrl+A"));

            menu.Items.Add(new Separator());
            menu.Items.Add(Ribbon.Item("Siyah ekran", () => ToggleBlank(Colors.Black), null, "B"));
            menu.Items.Add(Ribbon.Item("Beyaz ekran", () => ToggleBlank(Colors.White), null, "W"));

            menu.Items.Add(new Separator());
            menu.Items.Add(Ribbon.Item("Gösteriyi bitir", End, null, "Esc"));
            return menu;
        }

        private string SlideTitle(SlidePart part)
        {
            var slide = _session.Document.SlideRoot(part);
            // The first title or centre-title placeholder counts as the slide's title.
            var title = Ooxml.Drawables(ShapeOps.Tree(slide!)).FirstOrDefault(s =>
            {
                var ph = Placeholders.Ph(s);
                return ph is not null && Placeholders.Type(ph) is "title" or "ctrTitle";
            });
            var text = string.Concat(title?.Descendants(Ooxml.A + "t").Select(t => t.Value) ?? []);
            // Titles longer than 50 characters are cut and end with an ellipsis. A slide with no
            // title text gets a fixed label.
            return text.Length > 0 ? text.Length > 50 ? text[..50] + "…" : text : "(başlıksız)";
        }

        private enum Phase { None, Transition, Group }
    }
}
