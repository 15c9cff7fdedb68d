/*
 * Exports the active presentation to an MP4 file by rendering each non-hidden slide off-screen,
 * frame by frame. Show gathers the options through a modal dialog and a save dialog, then starts
 * Run without awaiting it. Run owns a modeless progress window and the cancellation source, and
 * calls Export. Export asks Plan for a list of timed segments per slide. For each segment it
 * arranges the previous slide's host, the current host and a shared overlay in one Grid, captures
 * that Grid with Capture and passes the pixels to Mp4Writer. One RenderTargetBitmap and one pixel
 * array are reused for every frame, so each capture overwrites the previous one.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Zenmetix.App.Modules.Presentation.Render;
using Zenmetix.App.Modules.Presentation.Render.Animation;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>
/// Sunumu geçişleri ve animasyonlarıyla birlikte MP4 videosuna dışa aktarır.
/// Ses ve video şekillerinin sesi videoya eklenmez.
/// </summary>
internal static class VideoExport
{
    public static void Show(PresentationView view)
    {
        var session = view.Active;
        if (session == null) return;
        view.CommitPendingEdits();
        var owner = Window.GetWindow(view);

        var resolution = new ComboBox { Margin = new(0, 2, 0, 10) };
        var resolutions = new[] { "Full HD (1920 × 1080)", "HD (1280 × 720)", "Ultra HD (3840 × 2160)" };
        foreach (var r in resolutions) resolution.Items.Add(r);
        // The list order must match the SelectedIndex switch below: 0 is Full HD, 1 is HD and 2 is
        // Ultra HD, with any other index falling back to 1920 wide.
        resolution.SelectedIndex = 0;

        var seconds = new TextBox { Text = "5", Margin = new(0, 2, 0, 10) };
        var step = new TextBox { Text = "1", Margin = new(0, 2, 0, 10) };
        var useTimings = new CheckBox
        {
            Content = "Slaytların kendi zamanlamalarını kullan (\"sonra: … sn\")",
            IsChecked = true, Margin = new(0, 2, 0, 6),
        };
        var animations = new CheckBox
        {
            Content = "Geçişler ve animasyonlar",
            IsChecked = true, Margin = new(0, 2, 0, 6),
        };

        var export = new Button { Content = "Kaydet…", IsDefault = true, Width = 90, Margin = new(0, 10, 8, 0) };
        var cancel = new Button { Content = "Vazgeç", IsCancel = true, Width = 86, Margin = new(0, 10, 0, 0) };
        var content = new StackPanel { Margin = new(16) };
        content.Children.Add(new TextBlock { Text = "Çözünürlük" });
        content.Children.Add(resolution);
        content.Children.Add(new TextBlock { Text = "Her slaytta bekleme (saniye)" });
        content.Children.Add(seconds);
        content.Children.Add(new TextBlock { Text = "Animasyon adımları arası (saniye)" });
        content.Children.Add(step);
        content.Children.Add(useTimings);
        content.Children.Add(animations);
        content.Children.Add(new TextBlock
        {
            Text = "Ses ve video şekillerinin sesi videoya eklenmez.",
            Foreground = Ribbon.Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { export, cancel },
        });

        var dialog = new Window
        {
            Title = "Video olarak dışa aktar", Width = 380,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            Owner = owner, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content,
        };
        // Only this button sets DialogResult to true; Vazgeç and closing the window both leave it
        // non-true, so Show returns without exporting.
        export.Click += (_, _) => { dialog.DialogResult = true; };
        if (dialog.ShowDialog() != true) return;

        var (width, height) = resolution.SelectedIndex switch
        {
            1 => (1280, 720), 2 => (3840, 2160), _ => (1920, 1080),
        };
        var size = session.Document.SlideSize;
        // Only the width comes from the chosen resolution; the height follows the slide's aspect
        // ratio and is rounded to an even number. For example, width 1920 with a 960×720 slide
        // gives 1920*720/960/2 = 720, then ×2 = 1440.
        height = (int)Math.Round(width * size.Height / size.Width / 2) * 2;
        const int fps = 30;

        // A comma is accepted as the decimal point and parsing uses the invariant culture, so
        // "2,5" gives 2.5. Negative or unparsable text, and NaN, falls back to the given default.
        double Parse(string text, double fallback) =>
            double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) && value >= 0
                ? value : fallback;
        var options = new Options(
            width, height, fps, Parse(seconds.Text, 5), Parse(step.Text, 1),
            useTimings.IsChecked == true, animations.IsChecked == true);

        var save = new SaveFileDialog
        {
            Title = "Video olarak kaydet", Filter = "MP4 video|*.mp4",
            FileName = Path.GetFileNameWithoutExtension(session.Path ?? session.Name),
            InitialDirectory = Path.GetDirectoryName(session.Path) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        if (save.ShowDialog(owner) != true) return;

        // Run is not awaited, so Show returns while the export is still running. Run shows its own
        // messages for cancellation and for the exception types it catches.
        _ = Run(view, session, save.FileName, options, owner);
    }

    /// <summary>
    /// The progress window is modeless. Export yields to the dispatcher while it works, so this
    /// window repaints and its Durdur button and close box can cancel the token.
    /// </summary>
    private static async Task Run(PresentationView view, PresentationSession session, string path, Options options, Window owner)
    {
        var bar = new ProgressBar { Height = 18, Maximum = 1, Margin = new(0, 8, 0, 8) };
        var label = new TextBlock { Text = "Video hazırlanıyor…" };
        var cancel = new Button { Content = "Durdur", Width = 86, HorizontalAlignment = HorizontalAlignment.Right };
        var progress = new Window
        {
            Title = "Video", Width = 360, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, Owner = owner, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new(16),
                Children = { label, bar, cancel },
            },
        };
        using var cancellation = new CancellationTokenSource();
        cancel.Click += (_, _) => cancellation.Cancel();
        progress.Closing += (_, _) => cancellation.Cancel();
        progress.Show();
        try
        {
            // Export runs on the UI thread, so this callback can update the controls directly; for
            // example p = 0.42 shows "%42".
            await Export(session, path, options, p =>
            {
                bar.Value = p;
                label.Text = $"Video hazırlanıyor… %{p * 100:0}";
            }, cancellation.Token);
            progress.Close();
            if (MessageBox.Show(owner, "Video kaydedildi. Şimdi açmak ister misiniz?",
                    "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (OperationCanceledException)
        {
            progress.Close();
            // Export's using declaration disposes the writer as the exception leaves Export,
            // before this partial file is deleted.
            TryDelete(path);
        }
        catch (Exception ex) when (ex is COMException or IOException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            progress.Close();
            TryDelete(path);
            MessageBox.Show(owner, "Video kaydedilemedi: " + ex.Message, "Zenmetix",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void TryDelete(string path)
    {
        // Only IOException and UnauthorizedAccessException are ignored. Other failures from File.Delete propagate.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Export returns without creating a file when every slide is hidden. Lengths in the plan and
    /// total are in milliseconds, and Options.Height must match the slide aspect for the captured
    /// frame to fill the video.
    /// </summary>
    public static async Task Export(
        PresentationSession session, string path, Options options,
        Action<double>? progress, CancellationToken cancel)
    {
        var doc = session.Document;
        var size = doc.SlideSize;
        // Number is the 1-based position in the full deck, counted before hidden slides are
        // filtered out, so the third slide keeps number 3 even if the first is hidden.
        var slides = doc.Slides.Select((s, i) => (s.Part, Number: i + 1))
            .Where(s => !doc.IsHidden(s.Part)).ToList();
        if (slides.Count == 0) return;

        // Rendering at this DPI scales slide units to the output width; a 960-unit-wide slide at
        // 1920 pixels gives 96*1920/960 = 192 DPI, a 2× scale.
        var dpi = 96.0 * options.Width / size.Width;
        int fps = options.Fps;
        var frameMs = 1000.0 / fps;
        var plans = slides.Select(s => Plan(doc, s.Part, options)).ToList();
        var total = plans.Sum(p => p.Sum(s => s.Length));
        var done = 0.0;

        if (File.Exists(path)) File.Delete(path);
        // The bitrate argument depends only on width: 24,000,000 from 3840 up, 10,000,000 from
        // 1920 up, otherwise 6,000,000.
        using var writer = new Mp4Writer(path, options.Width, options.Height, fps,
            options.Width >= 3840 ? 24_000_000 : options.Width >= 1920 ? 10_000_000 : 6_000_000);

        // Geçiş ve yerleşim için çalışma alanı ekranda hiç gösterilmez.
        var root = new Grid
        {
            Width = size.Width, Height = size.Height, Background = Brushes.Black,
            ClipToBounds = true,
        };
        // The overlay and its brush are shared by all slides; transitions change the colour and
        // opacity per frame. ZIndex 5 keeps the overlay above both hosts, which use 0 to 2.
        var overlayBrush = new SolidColorBrush(Colors.Black);
        var overlay = new Border { Opacity = 0, Background = overlayBrush };
        Panel.SetZIndex(overlay, 5);
        var target = new RenderTargetBitmap(options.Width, options.Height, dpi, dpi, PixelFormats.Pbgra32);
        var pixels = new byte[options.Width * options.Height * 4];

        // Holds the previous slide's host so the next slide's transition can draw it as the
        // outgoing picture.
        Grid? previousHost = null;
        var frames = 0;
        for (int s = 0; s < slides.Count; s++)
        {
            var (slide, number) = slides[s];
            var shapes = SlideRenderer.Render(RenderContext.For(doc, session.Images, slide, number));
            var slideRoot = doc.SlideRoot(slide);
            var timing = options.Animations ? SlideTiming.Parse(slideRoot) : SlideTiming.Empty;
            var animator = new SlideAnimator(shapes, slideRoot, timing);
            var host = new Grid
            {
                Width = size.Width, Height = size.Height, Background = Brushes.White,
                Children = { shapes },
            };

            // The tree is rebuilt for each slide. The previous host was detached at the end of the
            // last iteration, so it can be added here again.
            root.Children.Clear();
            if (previousHost is not null) root.Children.Add(previousHost);
            root.Children.Add(host);
            root.Children.Add(overlay);
            foreach (var segment in plans[s])
            {
                // Frames per segment are the length divided by the frame time, rounded, at least
                // 1; for example 500 ms at 30 fps is 500/33.3 = 15 frames.
                var count = Math.Max(1, (int)Math.Round(segment.Length / frameMs));
                // A hold has nothing moving, so one capture is written count times instead of
                // rendering each frame.
                if (segment.Kind == SegmentKind.Hold)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Completed is the number of animation groups already played before this hold,
                    // as set by Plan.
                    animator.Apply(segment.Completed, null, 0);
                    Reset(host, previousHost, overlay, keepPrevious: false);
                    writer.Write(Capture(root, target, pixels, options), count);
                }
                else
                {
                    for (int f = 0; f < count; f++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Using f + 1 makes the last frame land exactly on the segment length, so
                        // fraction reaches 1; the first frame is already one frame into the
                        // segment.
                        var elapsed = (f + 1) * frameMs;
                        // The first slide has no previous host, so its transition segment falls to
                        // the else branch and shows the slide with no group playing.
                        if (segment.Kind == SegmentKind.Transition && previousHost != null)
                        {
                            animator.Apply(0, null, 0);
                            var fraction = Math.Min(1, elapsed / segment.Length);
                            var frame = TransitionRenderer.Frame(segment.Transition!, fraction, size);
                            // Reset first clears state left by the previous frame; the frame's
                            // values below then override it.
                            Reset(host, previousHost, overlay, keepPrevious: true);
                            previousHost.Visibility = frame.HideOld ? Visibility.Hidden : Visibility.Visible;
                            previousHost.Opacity = frame.OldOpacity;
                            previousHost.RenderTransform = frame.OldTransform ?? Transform.Identity;
                            previousHost.Clip = frame.OldClip;
                            host.Visibility = frame.HideNew ? Visibility.Hidden : Visibility.Visible;
                            host.Opacity = frame.NewOpacity;
                            host.RenderTransform = frame.NewTransform ?? Transform.Identity;
                            host.Clip = frame.NewClip;
                            // The old slide sits either below (0) or above (2) the new one, which
                            // is always at 1.
                            Panel.SetZIndex(previousHost, frame.OldOnTop ? 2 : 0);
                            Panel.SetZIndex(host, 1);
                            overlayBrush.Color = frame.Overlay;
                            overlay.Opacity = frame.OverlayOpacity;
                        }
                        else
                        {
                            Reset(host, previousHost, overlay, keepPrevious: false);
                            animator.Apply(segment.Completed, segment.Group, Math.Min(elapsed, segment.Length));
                        }
                        writer.Write(Capture(root, target, pixels, options));
                        // Every fourth frame the progress is reported and the dispatcher yields at
                        // Render priority; without these yields the progress window would not
                        // repaint and cancel clicks would not be seen until the end.
                        if (++frames % 4 == 0)
                        {
                            progress?.Invoke(Math.Min(1, (done + elapsed) / Math.Max(1, total)));
                            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
                        }
                    }
                }
                // Progress uses the planned lengths rather than the frames written, so rounding in
                // count does not make it drift; Math.Max(1, total) avoids dividing by zero.
                done += segment.Length;
                progress?.Invoke(Math.Min(1, done / Math.Max(1, total)));
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            }
            // The host is detached so it can become the outgoing picture in the next slide's tree,
            // and Reset clears any transition state left on it.
            root.Children.Clear();
            previousHost = host;
            Reset(host, null, overlay, false);
        }
        // Finish is reached only when every segment completes; cancellation or an error skips it.
        writer.Finish();
    }

    /// <summary>
    /// With keepPrevious false, the old slide is hidden so it cannot show through during holds and
    /// animation groups.
    /// </summary>
    private static void Reset(Grid host, Grid? previous, Border overlay, bool keepPrevious)
    {
        host.Visibility = Visibility.Visible;
        host.Opacity = 1;
        host.RenderTransform = Transform.Identity;
        host.Clip = null;
        overlay.Opacity = 0;
        if (previous != null)
            previous.Visibility = keepPrevious ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// The root is never placed in a window, so layout is forced by hand before rendering. The
    /// bitmap is cleared first because RenderTargetBitmap draws over its earlier contents. The
    /// stride is Width*4 for Pbgra32, and the shared array is returned.
    /// </summary>
    private static byte[] Capture(FrameworkElement root, RenderTargetBitmap bitmap, byte[] pixels, Options options)
    {
        root.Measure(new Size(root.Width, root.Height));
        root.Arrange(new Rect(0, 0, root.Width, root.Height));
        root.UpdateLayout();
        bitmap.Clear();
        bitmap.Render(root);
        bitmap.CopyPixels(pixels, options.Width * 4, 0);
        return pixels;
    }

    /// <summary>
    /// SecondsPerSlide and StepGap are in seconds; Plan converts them to milliseconds.
    /// </summary>
    public sealed record Options(
        int Width, int Height, int Fps, double SecondsPerSlide, double StepGap,
        bool UseTimings, bool Animations);

    private enum SegmentKind { Transition, Group, Hold }
    /// <summary>
    /// Length is in milliseconds; Completed counts the groups finished before this segment, and
    /// Group is the index of the group that plays during it.
    /// </summary>
    private sealed record Segment(
        SegmentKind Kind, double Length, int Completed, int? Group = null,
        Model.SlideTransition? Transition = null);

    /// <summary>
    /// Bir slaydın videoda akışını zamanlar: varsa geçiş, ardından her animasyon
    /// grubu oynar; en sonda slaydın kendi zamanlaması ya da varsayılan bekleme gelir.
    /// </summary>
    private static List<Segment> Plan(Model.PptxDocument doc, DocumentFormat.OpenXml.Packaging.SlidePart slide, Options options)
    {
        var plan = new List<Segment>();
        var root = doc.SlideRoot(slide);
        var transition = Model.SlideTransition.Read(root);
        // The transition segment is added only when animations are enabled and the transition has
        // a positive duration.
        if (options.Animations && !transition.IsNone && transition.Duration > 0)
            plan.Add(new Segment(SegmentKind.Transition, transition.Duration, 0, Transition: transition));
        var timing = options.Animations ? SlideTiming.Parse(root) : SlideTiming.Empty;
        for (int i = 0; i < timing.Main.Count; i++)
        {
            // An automatic first group starts with no gap; every other group gets a StepGap hold
            // first. With three groups, the first automatic and StepGap 1, the plan is Group 0,
            // Hold 1000 (Completed 1), Group 1, Hold 1000 (Completed 2), Group 2, then the final
            // hold with Completed 3. Each length is at least one frame at 30 fps.
            if (i > 0 || !timing.Main[0].Auto)
                plan.Add(new Segment(SegmentKind.Hold, Math.Max(1000.0 / 30, options.StepGap * 1000), i));
            plan.Add(new Segment(SegmentKind.Group, Math.Max(timing.Main[i].OneCycleLength, 1000.0 / 30),
                i, i));
        }
        // The slide's own "after" timing, in milliseconds, is used only when UseTimings is set;
        // otherwise, or when it is null, SecondsPerSlide applies, so 5 seconds gives 5000 ms,
        // which is 150 frames at 30 fps.
        var after = options.UseTimings ? transition.After : null;
        var hold = after ?? options.SecondsPerSlide * 1000;
        plan.Add(new Segment(SegmentKind.Hold, Math.Max(1000.0 / 30, hold), timing.Main.Count));
        return plan;
    }
}
