/*
 * Builds the presenter's control window for a running SlideShow, entirely in code. The top strip
 * holds the timer and clock, the left column holds the current slide with its tool row, and the
 * right column holds a next-slide preview and speaker notes. Buttons, keys and clicks on the slide
 * call straight into the show. The show's Changed and Tick events drive Update and UpdateTime, and
 * both also run once on Loaded so the window is filled before the first event. _shownIndex is the
 * only state kept between Update calls, and it lets the preview skip redrawing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>
/// Sunucu görünümü: solda şu anki slayt ve gösteri araçları, sağda bir sonraki slayt ve
/// konuşmacı notları; üstte geçen süre ve saat.
/// </summary>
internal sealed class PresenterWindow : Window
{
    private readonly SlideShow _show;
    private readonly ShowSurface _current;
    private readonly Image _next;
    private readonly TextBlock _nextLabel;
    private readonly TextBox _notes;
    private readonly TextBlock _timer, _clock, _position;
    /// <summary>
    /// Holds the frame index of the last drawn preview, or -2 once the end screen was drawn; -1
    /// means Update has not drawn one yet.
    /// </summary>
    private int _shownIndex = -1;

    public PresenterWindow(SlideShow show)
    {
        _show = show;
        Title = "Zenmetix - Sunucu görünümü";
        Background = new SolidColorBrush(Color.FromRgb(30, 31, 36));

        // The second argument marks this surface as the presenter's copy; it receives clicks and
        // ink, and is closed when the window closes.
        _current = new ShowSurface(show, true);
        _next = new Image { Stretch = Stretch.Uniform };
        _nextLabel = new TextBlock { Foreground = Brushes.Gray, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
        _notes = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0), FontSize = 22
        };

        _timer = new TextBlock { Foreground = Brushes.White, FontSize = 26, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _clock = new TextBlock { Foreground = Brushes.Gray, FontSize = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0) };
        _position = new TextBlock { Foreground = Brushes.White, FontSize = 18, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 20, 0) };

        // Üst şerit: saat ve geri sayım soldan, gösteri kontrolleri sağdan.
        var top = new DockPanel { Margin = new Thickness(18, 12, 18, 8) };
        var timing = new StackPanel { Orientation = Orientation.Horizontal };
        timing.Children.Add(_timer);
        timing.Children.Add(Tool("\uE769", "Süreyi duraklat / devam ettir", show.TogglePause));
        timing.Children.Add(Tool("\uE72C", "Süreyi sıfırla", show.ResetTimer));
        timing.Children.Add(_clock);
        var end = new Button
        {
            Content = "Gösteriyi bitir", Padding = new Thickness(12, 4, 12, 4),
            Background = new SolidColorBrush(Color.FromRgb(196, 62, 28)), Foreground = Brushes.White,
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Focusable = false,
        };
        end.Click += (_, _) => show.End();
        // The end button is docked right and added before the timing panel, so the timing panel
        // takes the remaining space on the left.
        DockPanel.SetDock(end, Dock.Right);
        top.Children.Add(end);
        top.Children.Add(timing);

        // Slayt + üstüne bırakılan araçlar, ayrı bir panelde; araçlar slaydın tam altında dursun diye
        // slayt en fazla dikeyde yer kadar büyür (önizleme kendi oranını tutar).
        var tools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        tools.Children.Add(Tool("\uE76B", "Önceki", show.Back));
        tools.Children.Add(_position);
        tools.Children.Add(Tool("\uE76C", "Sonraki", show.Advance));
        tools.Children.Add(new Border { Width = 24 });
        tools.Children.Add(Tool("\uEDFB", "Kalem (Ctrl+P)", () => show.SetPointer(ShowPointer.Pen)));
        tools.Children.Add(Tool("\uE7E6", "Vurgulayıcı (Ctrl+I)", () => show.SetPointer(ShowPointer.Highlighter)));
        tools.Children.Add(Tool("\uE7C9", "Lazer işaretçi (Ctrl+L)", () => show.SetPointer(ShowPointer.Laser)));
        tools.Children.Add(Tool("\uE75C", "Silgi (Ctrl+E)", () => show.SetPointer(ShowPointer.Eraser)));
        tools.Children.Add(Tool("\uE74D", "Çizimleri sil (E)", show.ClearInk));
        tools.Children.Add(Tool("\uE7B3", "Siyah ekran (B)", () => show.ToggleBlank(Colors.Black)));

        var slideFrame = new Border
        {
            Child = _current, BorderBrush = new SolidColorBrush(Color.FromRgb(68, 70, 77)),
            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center,
        };
        var center = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        center.Children.Add(slideFrame);
        center.Children.Add(tools);

        var left = new Grid { Margin = new Thickness(18, 0, 10, 18) };
        left.Children.Add(center);
        // Height-to-width ratio of a slide, for example 1080/1920 = 0.5625, used to keep the frame
        // at slide proportions.
        double ratio = show.SlideSize.Height / show.SlideSize.Width;
        left.SizeChanged += (_, _) =>
        {
            // Measures the tool row with unlimited space to learn its natural height before the
            // frame is sized, so the tools always fit under the slide.
            tools.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double toolsHeight = tools.DesiredSize.Height + tools.Margin.Top;
            // For example, a 700 high column with tools 40 high plus a 10 margin gives h = 646,
            // and the floors of 50 and 100 keep the frame usable in a tiny window.
            double h = Math.Max(50, left.ActualHeight - toolsHeight - 4);
            // With width 1000 and ratio 0.5625, 646 / 0.5625 ≈ 1148 exceeds the width, so w = 1000
            // and the height becomes 564.5; the extra 2 covers the 1-pixel border on each side.
            double w = Math.Max(100, Math.Min(left.ActualWidth, h / ratio));
            slideFrame.Width = w;
            slideFrame.Height = w * ratio + 2;
        };

        // Konuşmacı notlarının yazısı büyütülüp küçültülebilir.
        var notesLabel = new TextBlock { Text = "Notlar", Foreground = Brushes.Gray, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        var zoom = new StackPanel { Orientation = Orientation.Horizontal };
        // Notes text steps by 2 points and stays between 10 and 60.
        zoom.Children.Add(Tool("\uE8E7", "Notların yazısını küçült", () => _notes.FontSize = Math.Max(10, _notes.FontSize - 2)));
        zoom.Children.Add(Tool("\uE8E8", "Notların yazısını büyüt", () => _notes.FontSize = Math.Min(60, _notes.FontSize + 2)));
        var notesHeader = new DockPanel { Margin = new Thickness(0, 14, 0, 6) };
        DockPanel.SetDock(zoom, Dock.Right);
        notesHeader.Children.Add(zoom);
        notesHeader.Children.Add(notesLabel);
        var right = new DockPanel { Margin = new Thickness(10, 0, 18, 18) };
        var nextSlide = new StackPanel();
        nextSlide.Children.Add(_nextLabel);
        nextSlide.Children.Add(new Border
        {
            Child = _next, MaxHeight = 320, BorderBrush = new SolidColorBrush(Color.FromRgb(68, 70, 77)), BorderThickness = new Thickness(1)
        });
        DockPanel.SetDock(nextSlide, Dock.Top);
        DockPanel.SetDock(notesHeader, Dock.Top);
        right.Children.Add(nextSlide);
        right.Children.Add(notesHeader);
        right.Children.Add(_notes);

        var body = new Grid();
        // Star widths split the body 62 to 38 between the slide column and the notes column.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38, GridUnitType.Star) });
        body.Children.Add(left);
        Grid.SetColumn(right, 1);
        body.Children.Add(right);

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(body);
        Content = root;

        show.Changed += Update;
        show.Tick += UpdateTime;
        // A key counts as handled only when the show reports it used it.
        KeyDown += (_, e) => e.Handled = show.HandleKey(e);
        _current.MouseLeftButtonUp += (_, e) =>
        {
            // A click ends every pen stroke and laser use, so those are ignored here; otherwise
            // the slide would advance under the presenter's hand.
            if (_current.Drawing || show.Pointer == ShowPointer.Laser) return;
            // The surface gets the click first; the show advances only when the surface reports it
            // did not use the click.
            if (!_current.HandleClick(e.GetPosition(_current))) show.Advance();
        };
        _current.MouseRightButtonUp += (_, _) =>
        {
            // The menu is rebuilt on each right click so it reflects the show's current state.
            _current.ContextMenu = show.Menu();
            _current.ContextMenu.IsOpen = true;
        };
        Loaded += (_, _) => { Update(); UpdateTime(); };
        Closed += (_, _) => _current.Close();
    }

    /// <summary>
    /// Makes a flat icon button that runs click; Focusable is false so clicking it keeps keyboard
    /// focus on the window, where KeyDown forwards keys to the show.
    /// </summary>
    private static Button Tool(string glyph, string tip, Action click)
    {
        var b = new Button
        {
            Content = glyph, FontFamily = Ribbon.Icons, FontSize = 18, Foreground = Brushes.White,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(2, 0, 2, 0), ToolTip = tip, Focusable = false, Cursor = Cursors.Hand
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Redraws the current frame and the position text, and the preview only when the frame index
    /// changed.
    /// </summary>
    private void Update()
    {
        ShowFrame f = _show.Frame();
        _current.Show(f);
        // For example, slide 3 of 10 with two steps left reads "Slayt 3 / 10  ·  2 animasyon"; at
        // the end it reads "Son".
        int r = _show.RemainingSteps;
        _position.Text = _show.AtEnd
            ? "Son"
            : $"Slayt {_show.Current.Number} / {_show.Total}" + (r > 0 ? $"  ·  {r} animasyon" : "");

        // Sonraki slayt yalnız slayt değişince yeniden çizilir.
        int key = _show.AtEnd ? -2 : f.Index;
        if (key != _shownIndex)
        {
            _shownIndex = key;
            if (_show.Next is { } n && !_show.AtEnd)
            {
                // The preview is rendered at the border's width, capped at 320 / ratio so its
                // height stays within MaxHeight 320. It is then scaled to device pixels; a width
                // of 400 at ratio 0.5625 and 1.5 pixels per dip asks for 600. Before layout the
                // width is 0 and null is passed.
                double w = _next.Parent is FrameworkElement p ? p.ActualWidth : 0;
                double ratio = _show.SlideSize.Height / _show.SlideSize.Width;
                _next.Source = _show.Image(n.Part, n.Number, w <= 0 ? null : Math.Min(w, 320 / ratio) * VisualTreeHelper.GetDpi(this).PixelsPerDip);
                _nextLabel.Text = "Sonraki slayt";
            }
            else
            {
                _next.Source = null;
                _nextLabel.Text = "Gösterinin sonu";
            }
        }

        // Vertical tab characters in the notes become line breaks, empty notes show a placeholder,
        // and the end screen shows no notes.
        _notes.Text = _show.AtEnd ? "" : _show.Notes.Replace("\v", "\n") is { Length: > 0 } notes ? notes : "(Bu slaytta not yok.)";
        // Every update jumps back to the top so new notes start from their first line.
        _notes.ScrollToHome();
    }

    private void UpdateTime()
    {
        var e = _show.Elapsed;
        // Total hours are used so the count keeps growing past 24 hours, for example 1:05:09, with
        // "(durdu)" added while paused.
        _timer.Text = $"{(int)e.TotalHours:0}:{e.Minutes:00}:{e.Seconds:00}" + (_show.Paused ? "  (durdu)" : "");
        _clock.Text = DateTime.Now.ToString("HH:mm");
    }
}
