/*
 * Shows calendar events in day, week and month layouts, with a toolbar, an account filter picker
 * and handlers to create, edit and delete events. Render rebuilds the whole content of _host from
 * Mode, Anchor, Selected and CalendarAccountId. Nearly every interaction changes one of these and
 * then calls Render. A one-minute timer runs only while the control is visible: it moves the red
 * now line, refreshes the status text, and triggers a full Render once the date has changed.
 * Saving and deleting go through a dialog, then an optional meeting-server call and invitation
 * emails, then the CalendarService; when that service raises Changed, the view re-renders if it is
 * visible.
 */
namespace Zenmetix.App.Modules.Calendar;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenmetix.App.Core;
using Zenmetix.App.Modules.Mail;

/// <summary>Outlook tarzı takvim: gün-hafta-ay görünümleri, zaman çizelgesi, etkinlik kutuları.</summary>
public sealed class CalendarView : UserControl
{
    /// <summary>
    /// Pixels per hour, so the time body is 24 × 48 = 1152 px tall. Click positions are turned back
    /// into minutes with the same value. HourLines hard-codes its line positions (23.5 and 47.5)
    /// for a 48 px tile, so changing this means changing those too.
    /// </summary>
    private const double HourHeight = 48; // her saat

    /// <summary>
    /// The constructor replaces this initial value with the service passed in.
    /// </summary>
    private readonly CalendarService _calendar = CalendarService.Shared;
    private readonly Grid _host = new();
    private readonly TextBlock _title;
    /// <summary>
    /// Filled by Toolbar; Render sets IsChecked so only the button for the current Mode stays
    /// pressed.
    /// </summary>
    private readonly Dictionary<CalendarMode, ToggleButton> _modeButtons = [];
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// The scroll viewer of the time grid now on screen. Render reads its offset before rebuilding;
    /// null means there is nothing worth keeping.
    /// </summary>
    private ScrollViewer? _timeScroll;
    /// <summary>
    /// The offset the next TimeGrid scrolls to. When null, TimeGrid picks a default: near the
    /// current hour if today is shown, otherwise 360 px (07:30).
    /// </summary>
    private double? _scrollOffset;
    /// <summary>
    /// Set only through Attach; UpdateStatus does nothing until a host is attached.
    /// </summary>
    private IModuleHost? _moduleHost;

    public CalendarMode Mode { get; private set; } = CalendarMode.Week;
    public DateTime Anchor { get; private set; } = DateTime.Today;
    public CalendarEvent? Selected { get; private set; }

    public void Attach(IModuleHost host) => _moduleHost = host;

    public CalendarView(CalendarService calendar)
    {
        // The passed service is the one whose Changed event is subscribed below and whose events
        // are read and written everywhere else.
        _calendar = calendar;
        _title = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        // Bir dakikalık saat: şimdi çizgisi ve durum çubuğu; yalnız görünürken çalışır.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Ticks only while the timer runs, and OnIsVisibleChanged starts and stops it.
        _clock.Tick += OnClockTick;
        // Any change in calendar data re-renders the view, but only while it is visible (see
        // OnCalendarChanged).
        _calendar.Changed += OnCalendarChanged;
        IsVisibleChanged += OnIsVisibleChanged;
        // Seçili takvim oturumlar arasında korunur; hesabı artık yoksa seçici "Tüm takvimler"e düşer.
        CalendarAccountId = MailService.Shared.Settings.SelectedCalendarAccountId;
        // Lets Select move keyboard focus to this control.
        Focusable = true;
        // Toolbar calls CalendarPicker, which calls RefreshCalendars, and that reads
        // CalendarAccountId, so the property must be set before this line. The toolbar docks to
        // the top and _host, as the last child, fills the rest.
        Content = new DockPanel { Children = { Toolbar(), _host } };
    }

    /// <summary>
    /// Turkish culture, used for every month and weekday name in titles and headers.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly Brush Accent = Frozen(Color.FromRgb(0, 103, 192));
    private static readonly Brush Line = Frozen(Color.FromRgb(227, 227, 227));
    private static readonly Brush Muted = Frozen(Color.FromRgb(119, 119, 119));

    /// <summary>
    /// Freezing makes the brush immutable, so it can be shared by many elements and static fields
    /// without change notifications.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Takvim seçilmemişse yeni toplantı için önerilen hesap.</summary>
    public Func<MailAccount>? PreferredAccount { get; set; }

    /// <summary>Outlook'taki renkli takvim listesi: her hesap soluk tint + koyu kenarlık.</summary>
    private static readonly Color[] Palette =
    {
        Color.FromRgb(0, 103, 192), Color.FromRgb(16, 124, 16), Color.FromRgb(135, 100, 184),
        Color.FromRgb(202, 80, 16), Color.FromRgb(3, 131, 135), Color.FromRgb(194, 57, 179),
    };

    /// <summary>
    /// Builds the top strip: new-meeting, Today, previous/next and the title on the left; the
    /// calendar picker and the day/week/month toggles on the right.
    /// </summary>
    private UIElement Toolbar()
    {
        // Outlook gibi: solda yeni toplantı, sağda görünüm seçici — üstte tek bir şerit.
        var neww = new Button
        {
            Padding = new Thickness(12, 5, 12, 5),
            Cursor = Cursors.Hand,
            Focusable = false,
            ToolTip = "Yeni toplantı (Ctrl+N)"
        };
        // A full template replaces the button's default look; the Padding set above reaches the
        // inner border through the template's TemplateBinding.
        neww.Template = AccentTemplate("\uE710", "Yeni toplantı");
        neww.Click += (_, _) => NewEvent(null);

        var today = new Button { Content = "Bugün", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(10, 0, 4, 0), Focusable = false, ToolTip = "Bugüne git (Ctrl+T)" };
        today.Click += (_, _) => GoToday();
        var prev = IconButton("\uE76B", "Önceki (Page Up)", () => Move(-1));
        var next = IconButton("\uE76C", "Sonraki (Page Down)", () => Move(1));

        var modes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // Each tuple gives a mode, its button label and the shortcut shown in the tooltip.
        foreach (var (mode, label, shortcut) in new[] { (CalendarMode.Day, "Gün", "Ctrl+Alt+1"), (CalendarMode.Week, "Hafta", "Ctrl+Alt+2"), (CalendarMode.Month, "Ay", "Ctrl+Alt+3") })
        {
            // The right margin of -1 overlaps each button onto the next by one pixel, so
            // neighbouring borders draw as one line.
            var button = new ToggleButton { Content = label, Padding = new Thickness(14, 4, 14, 4), Focusable = false, ToolTip = label + " görünümü (" + shortcut + ")", Margin = new Thickness(0, 0, -1, 0) };
            button.Click += (_, _) => SetMode(mode);
            _modeButtons[mode] = button;
            modes.Children.Add(button);
        }

        // Right-docked children stack from the right edge in the order they are added, so the mode
        // toggles sit rightmost with the picker to their left.
        DockPanel.SetDock(modes, Dock.Right);
        // CalendarPicker also fills the combo box and hooks the account list, so it runs once per
        // view construction.
        var picker = CalendarPicker();
        DockPanel.SetDock(picker, Dock.Right);
        var navigation = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 6, 0, 6) };
        // Navigation is the last child of the DockPanel and fills the space the two right-docked
        // panels leave.
        navigation.Children.Add(neww); navigation.Children.Add(today); navigation.Children.Add(prev); navigation.Children.Add(next); navigation.Children.Add(_title);
        var bar = new Border
        {
            Background = Frozen(Color.FromRgb(247, 247, 247)),
            BorderBrush = Frozen(Color.FromRgb(224, 224, 224)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel { Children = { modes, picker, navigation } }
        };
        // Docks the whole strip to the top of the constructor's DockPanel.
        DockPanel.SetDock(bar, Dock.Top);
        return bar;
    }

    /// <summary>Mavi birincil düğme (Outlook'taki "Yeni toplantı").</summary>
    private static ControlTemplate AccentTemplate(string glyph, string text)
    {
        // The border is named "Bg" so the hover trigger below can set its background through
        // TargetName.
        FrameworkElementFactory root = new(typeof(Border), "Bg");
        root.SetValue(Border.BackgroundProperty, Accent);
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        // Binds the border's padding to the button's own Padding, so each button decides its
        // spacing.
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory stack = new(typeof(StackPanel));
        stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        FrameworkElementFactory icon = new(typeof(TextBlock));
        icon.SetValue(TextBlock.TextProperty, glyph);
        icon.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"));
        icon.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        icon.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetValue(TextBlock.MarginProperty, new Thickness(0, 0, 8, 0));
        FrameworkElementFactory label = new(typeof(TextBlock));
        label.SetValue(TextBlock.TextProperty, text);
        label.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        stack.AppendChild(icon); stack.AppendChild(label); root.AppendChild(stack);
        // The template is built from factories, so each button that uses it gets its own visual
        // tree.
        ControlTemplate template = new(typeof(Button)) { VisualTree = root };
        // While the mouse is over the button, the named border switches to a slightly lighter
        // blue; when the pointer leaves, the trigger lifts and the base accent returns.
        Trigger hover = new() { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Frozen(Color.FromRgb(25, 117, 197)), "Bg"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>
    /// Icon-only buttons take their look from the application-level "IconButton" style;
    /// FindResource throws if no such resource exists.
    /// </summary>
    private static Button IconButton(string glyph, string tip, Action click)
    {
        Button button = new()
        {
            Content = glyph,
            ToolTip = tip,
            FontSize = 14,
            Focusable = false,
            Style = (Style)Application.Current.FindResource("IconButton")
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Clearing both scroll fields makes the new layout fall back to the default offset instead of
    /// keeping the old position.
    /// </summary>
    public void SetMode(CalendarMode mode)
    {
        Mode = mode;
        _scrollOffset = null;
        _timeScroll = null;
        Render();
    }

    /// <summary>
    /// Resets scroll state like SetMode, so today's view scrolls near the current hour.
    /// </summary>
    public void GoToday() { Anchor = DateTime.Today; _scrollOffset = null; _timeScroll = null; Render(); }

    /// <summary>
    /// Keeps _timeScroll, so Render carries the vertical scroll position across previous/next.
    /// </summary>
    public void Move(int direction)
    {
        // Month moves snap to the first of the month before adding, so the 31st steps to the 1st
        // of the next month rather than being clamped by AddMonths to a shorter month's last day.
        Anchor = Mode switch
        {
            CalendarMode.Day => Anchor.AddDays(direction),
            CalendarMode.Week => Anchor.AddDays(7 * direction),
            _ => new DateTime(Anchor.Year, Anchor.Month, 1).AddMonths(direction)
        };
        Render();
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0; (n + 6) % 7 renumbers Monday as 0 through Sunday as 6. A
    /// Wednesday (3) gives 9 % 7 = 2, so the result is two days back, the Monday; a Sunday (0)
    /// gives 6.
    /// </summary>
    private static DateTime WeekStart(DateTime day) => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7)); // Pazartesi

    /// <summary>
    /// The current-time marker in today's column, or null when today is not on screen or month view
    /// is shown. MoveNowLine moves it without a rebuild.
    /// </summary>
    private FrameworkElement? _nowLine;
    private DateTime _nowLineDay;

    /// <summary>
    /// Returns minutes from the day's midnight to now, widened by 6.25 minutes each side. At 14:30
    /// that is 870, giving 863.75–876.25. At 48 px per hour, 12.5 minutes is 10 px, the height of
    /// the red dot, so the line sits centred on the current minute.
    /// </summary>
    private static DayColumn.Slot NowSlot(DateTime day)
    {
        var minutes = (DateTime.Now - day).TotalMinutes; // çizginin kalınlığı merkezlenmeli
        return new DayColumn.Slot(minutes - 6.25, minutes + 6.25, 0, 1);
    }

    /// <summary>Şimdi çizgisi yalnızca konumunu taşır — görünüm her dakika yeniden kurulmaz.</summary>
    private void MoveNowLine()
    {
        // Does nothing when no column for today was built.
        if (_nowLine is not null)
        {
            DayColumn.SetSlot(_nowLine, NowSlot(_nowLineDay));
        }
    }

    /// <summary>
    /// The date the last Render used. OnClockTick compares it with today to detect that midnight
    /// has passed.
    /// </summary>
    private DateTime _renderedToday = DateTime.Today;

    public void Render()
    {
        // Cleared first; TimeGrid sets it again only when one of the shown days is today.
        _nowLine = null;
        _renderedToday = DateTime.Today;
        foreach (var (mode, button) in _modeButtons) button.IsChecked = mode == Mode;
        // Only a loaded viewer has a meaningful offset. Before Loaded scrolls it, the offset would
        // still be 0 and would overwrite the intended target.
        if (_timeScroll is { IsLoaded: true }) _scrollOffset = _timeScroll.VerticalOffset; // gezinti arasında konum korunur
        _host.Children.Clear();
        // TimeGrid sets it again for day and week views; month view leaves it null.
        _timeScroll = null;
        switch (Mode)
        {
            case CalendarMode.Day:
                _title.Text = Anchor.ToString("d MMMM yyyy dddd", Tr);
                _host.Children.Add(TimeGrid([Anchor.Date]));
                break;
            case CalendarMode.Week:
                var start = WeekStart(Anchor);
                var end = start.AddDays(6);
                // A week inside one month shows the start day number, a dash and the full end
                // date. A week crossing months shows a short day-and-month for both ends.
                _title.Text = start.Month == end.Month ? $"{start.Day}–{end.ToString("d MMMM yyyy", Tr)}" : start.ToString("d MMM", Tr) + " – " + end.ToString("d MMM yyyy", Tr);
                // Seven consecutive dates from Monday, each at midnight, so they compare equal to
                // DateTime.Today.
                _host.Children.Add(TimeGrid(Enumerable.Range(0, 7).Select(i => start.AddDays(i)).ToList()));
                break;
            default:
                _title.Text = Anchor.ToString("MMMM yyyy", Tr);
                _host.Children.Add(MonthGrid());
                break;
        }
        // Refreshes the status line on every render, because the selected calendar changes which
        // events count.
        UpdateStatus();
    }

    public void UpdateStatus()
    {
        // Without a host there is nowhere to write. While hidden, the status belongs to whatever
        // module is shown.
        if (_moduleHost is null || !IsVisible)
        {
            return;
        }
        // Today's events after the account filter, so the count matches what the picker shows.
        var today = Visible(DateTime.Today);
        // Picks the first timed event, in the order On returns them, that has not yet ended, so an
        // event in progress also counts.
        var next = today.FirstOrDefault(e => !e.AllDay && e.End > DateTimeOffset.Now);
        _moduleHost.SetStatus(today.Count > 0
            ? $"Bugün {today.Count} etkinlik" + (next is null ? "" : $" · sıradaki: {next.Start.LocalDateTime:HH:mm} {next.Title}")
            : "Bugün toplantı yok");
    }

    /// <summary>Gün/hafta görünümü: tüm gün şeridi + 24 saatlik çizelge.</summary>
    private UIElement TimeGrid(IReadOnlyList<DateTime> days)
    {
        // Three rows: date header, all-day strip (both sized to content) and the scrolling hour
        // body, which takes the remaining height.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());

        var header = new Grid();
        var allDayStrip = new Grid { MinHeight = 8 };
        // Fixed height keeps minute-to-pixel mapping exact; the ScrollViewer below provides
        // scrolling.
        var body = new Grid { Height = HourHeight * 24 };
        foreach (var grid in new[] { header, allDayStrip, body })
        {
            // All three grids share a 58 px label column and one equal-width column per day, so
            // their cells line up vertically.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            foreach (var _ in days) grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        // Kaydırma çubuğu payı: üst şeritler alttaki ızgarayla hizalı kalsın.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SystemParameters.VerticalScrollBarWidth) });
        allDayStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SystemParameters.VerticalScrollBarWidth) });

        // Saat etiketleri (gece yarısı hariç)
        var labels = new Canvas();
        // Hours 1–23 only; midnight at the very top would be cut off. Each label's top is 8 px
        // above its hour line (h = 1 gives 40), so the 11 px text sits roughly centred on the
        // line.
        for (var h = 1; h < 24; h++)
        {
            var label = new TextBlock { Text = $"{h:00}:00", FontSize = 11, Foreground = Muted };
            Canvas.SetTop(label, h * HourHeight - 8);
            Canvas.SetLeft(label, 14);
            labels.Children.Add(label);
        }
        // Added without a column, so it lands in column 0, the label column.
        body.Children.Add(labels);

        // One frozen brush shared by every day column.
        var hourLines = HourLines();
        for (var column = 0; column < days.Count; column++)
        {
            var day = days[column];
            var isToday = day == DateTime.Today;

            var date = new StackPanel { Margin = new Thickness(8, 6, 4, 6) };
            date.Children.Add(new TextBlock { Text = day.ToString("ddd", Tr).ToUpper(Tr), FontSize = 11, Foreground = isToday ? Accent : Muted });
            TextBlock number = new() { Text = day.Day.ToString(), FontSize = 22, FontWeight = isToday ? FontWeights.SemiBold : FontWeights.Normal, Foreground = isToday ? Accent : Brushes.Black };
            date.Children.Add(number);
            var headerCell = new Border { Child = date, BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0), Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Günü aç" };
            // Clicking a day's header opens that date in Day view.
            headerCell.MouseLeftButtonUp += (_, _) => { Anchor = day; SetMode(CalendarMode.Day); };
            Grid.SetColumn(headerCell, column + 1);
            header.Children.Add(headerCell);

            // tüm gün / çok günlük strip
            var items = Visible(day).ToList();
            var allDay = new StackPanel { Margin = new Thickness(2, 2, 2, 4) };
            // Goes to the strip if it is all-day or lasts 24 hours or more in local time. The
            // timed list below uses the exact opposite test, so each event appears in exactly one
            // of the two places.
            foreach (var e in items.Where(e => e.AllDay || e.End.LocalDateTime - e.Start.LocalDateTime >= TimeSpan.FromHours(24)))
                allDay.Children.Add(Chip(e, allDayStyle: true, day: day));
            var allDayCell = new Border
            {
                Child = allDay,
                BorderBrush = Line,
                BorderThickness = new Thickness(1, 0, 0, 1),
                Background = Brushes.Transparent
            };
            // boş alana çift tık → yeni tüm gün toplantısı
            allDayCell.MouseLeftButtonDown += (_, args) =>
            {
                // OriginalSource is the cell itself only when the click lands on empty space;
                // chips handle their own clicks.
                if (args.ClickCount == 2 && Equals(args.OriginalSource, allDayCell))
                {
                    NewEvent(day, allDay: true);
                }
            };
            Grid.SetColumn(allDayCell, column + 1);
            allDayStrip.Children.Add(allDayCell);

            // saat ızgarası
            var timed = items.Where(e => !e.AllDay && e.End.LocalDateTime - e.Start.LocalDateTime < TimeSpan.FromHours(24)).ToList();
            // The tiled hour-line brush is the column background, so lines scroll with the events.
            DayColumn timeColumn = new() { HourHeight = HourHeight, Background = hourLines };
            // DayColumn.Layout gives each timed event its slot; Block builds the visual and the
            // slot is attached to it.
            foreach (var (element, slot) in DayColumn.Layout(timed, day))
            {
                var block = Block(element);
                DayColumn.SetSlot(block, slot);
                timeColumn.Children.Add(block);
            }

            if (isToday)
            {
                // Not hit-testable, so clicks pass through the now line to the column and events
                // under it.
                var line = new Grid { IsHitTestVisible = false };
                line.Children.Add(new Border { Height = 2, Background = Brushes.Red, VerticalAlignment = VerticalAlignment.Center });
                line.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Brushes.Red, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-5, 0, 0, 0) });
                DayColumn.SetSlot(line, NowSlot(day));
                Panel.SetZIndex(line, 10); // olayların üstünde
                timeColumn.Children.Add(line);
                // Kept so the minute timer can move the line instead of rebuilding the grid.
                _nowLine = line;
                _nowLineDay = day;
            }

            // boş alana çift tık → o zaman için yeni toplantı
            timeColumn.MouseLeftButtonDown += (_, args) =>
            {
                if (!Equals(args.OriginalSource, timeColumn))
                {
                    return; // bir olaya tıklandı — o kendi düzenleyicisini açar
                }
                // A single click on empty grid space clears the selection.
                Select(null);
                if (args.ClickCount == 2)
                {
                    // Truncating division floors to the half-hour containing the click. At Y =
                    // 500: 500 / 48 × 60 = 625 min; (int)625 / 30 × 30 = 600, so the new event
                    // starts at 10:00.
                    var minutes = (int)(args.GetPosition(timeColumn).Y / HourHeight * 60) / 30 * 30; // 30 dk'ya yuvarla
                    NewEvent(day.AddMinutes(minutes));
                }
            };
            var cell = new Border { Child = timeColumn, BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0) };
            Grid.SetColumn(cell, column + 1);
            body.Children.Add(cell);
        }

        // The scroll bar is always shown, so its width matches the spacer columns added to the
        // header and all-day strip.
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Visible, Focusable = false };
        _timeScroll = scroll;
        // Uses the saved offset if there is one. Otherwise, when today is shown, it scrolls to 1.5
        // hours before now: at 14:xx that is (14 − 1.5) × 48 = 600 px, so 12:30 is at the top, and
        // early hours clamp to 0. Any other range starts at 360 px (07:30).
        var offset = _scrollOffset ?? (days.Contains(DateTime.Today) ? Math.Max(0, (DateTime.Now.Hour - 1.5) * HourHeight) : 360);
        var target = offset;
        // Scrolling waits for Loaded, when the viewer knows its content's height.
        scroll.Loaded += (_, _) => scroll.ScrollToVerticalOffset(target);

        Grid.SetRow(allDayStrip, 1);
        Grid.SetRow(scroll, 2);
        // The header grid goes in row 0 by default, wrapped in a bottom divider.
        root.Children.Add(new Border { Child = header, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) });
        root.Children.Add(allDayStrip);
        root.Children.Add(scroll);
        return root;
    }

    /// <summary>Saatlik + yarım saatlik çizgiler; 1px keskin kalsın diye yarım piksele çiziliyor.</summary>
    private static DrawingBrush HourLines()
    {
        // One 10 × 48 tile: a faint half-hour line and a normal hour line at the tile's bottom
        // edge.
        var group = new DrawingGroup();
        // A transparent rectangle the size of the tile fixes the drawing's bounds to the full
        // tile. Without it, the bounds would shrink to the lines and they would shift inside the
        // viewport.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 10, HourHeight)))); // viewport sızdırmasın
        // The half-hour line is at 23.5 px. A one-pixel pen centred on a half-pixel coordinate
        // fills exactly one device row.
        group.Children.Add(new GeometryDrawing(null, new Pen(Frozen(Color.FromRgb(240, 240, 240)), 1), new LineGeometry(new Point(0, 23.5), new Point(10, 23.5)))); // ".5" = 1px keskin
        // The hour line at 47.5 lands on the last pixel row of each 48 px hour.
        group.Children.Add(new GeometryDrawing(null, new Pen(Line, 1), new LineGeometry(new Point(0, 47.5), new Point(10, 47.5))));
        // An absolute viewport tiles the drawing every 48 px from the top, one tile per hour,
        // whatever the column's height.
        DrawingBrush brush = new(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 10, HourHeight),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
            AlignmentY = AlignmentY.Top
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>Bir etkinliğin dikdörtgen Outlook kutusu: üstte başlık, altta saat + konum.</summary>
    private Border Block(CalendarEvent e)
    {
        // Background and left accent follow EventColors' rules for cancelled, tentative and
        // account colour.
        var (background, accent) = EventColors(e);
        StackPanel content = new();
        // An empty title shows a placeholder; a cancelled event's title is struck through.
        content.Children.Add(new TextBlock { Text = e.Title.Length > 0 ? e.Title : "(başlıksız)", FontWeight = FontWeights.SemiBold, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, TextDecorations = e.Cancelled ? TextDecorations.Strikethrough : null });
        content.Children.Add(new TextBlock { Text = e.TimeText + (e.Location.Length > 0 ? " · " + e.Location : ""), FontSize = 11, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis });
        // A meeting gets a third line: attendee counts for the organizer, the organizer's name for
        // everyone else.
        if (e.IsMeeting) content.Children.Add(new TextBlock { Text = MeetingLine(e), FontSize = 11, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis });

        // Tag holds the event on the element; ClipToBounds cuts off text lines that do not fit a
        // short slot.
        Border block = new()
        {
            Background = background,
            BorderBrush = accent,
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2, 4, 2),
            Child = content,
            Cursor = Cursors.Hand,
            ToolTip = Tip(e),
            Tag = e,
            ClipToBounds = true
        };
        // Adds click, double-click, context menu and the selection shadow.
        HookEvent(block, e);
        return block;
    }

    /// <summary>
    /// For an attendee, shows the organizer's name, or the email when the name is blank.
    /// </summary>
    private static string MeetingLine(CalendarEvent e)
    {
        if (!e.IsOrganizer)
        {
            return "Düzenleyen: " + (string.IsNullOrWhiteSpace(e.OrganizerName) ? e.OrganizerEmail : e.OrganizerName);
        }
        // Counts attendees whose status is exactly "accepted". Five attendees with two accepted
        // reads "5 katılımcı, 2 kabul"; with none accepted the second part is omitted.
        var accepted = e.Attendees.Count(a => a.Status == "accepted");
        return $"{e.Attendees.Count} katılımcı" + (accepted > 0 ? $", {accepted} kabul" : "");
    }

    /// <summary>
    /// Multi-line tooltip: title, time text, optional place, one bullet per attendee with status,
    /// and a cancelled marker.
    /// </summary>
    private static string Tip(CalendarEvent e) =>
        e.Title + "\n" + ICalendar.WhenText(e)
        + (e.Location.Length > 0 ? "\nNerede: " + e.Location : "")
        + (e.Attendees.Count > 0 ? "\n" + string.Join("\n", e.Attendees.Select(a => "• " + a.Display + " — " + a.StatusText)) : "")
        + (e.Cancelled ? "\n(İPTAL EDİLDİ)" : "");

    /// <summary>Etkinlik rengi: iptal → gri; geçici yanıt → sarı; diğerleri → hesabın renginin
    /// soluk tonu. Kenarlık her zaman hesabın rengidir.</summary>
    private (Brush Background, Brush Accent) EventColors(CalendarEvent e)
    {
        // Cancelled wins over every other rule: grey fill and grey border.
        if (e.Cancelled) return (Frozen(Color.FromRgb(242, 242, 242)), Frozen(Color.FromRgb(170, 170, 170)));
        // An unknown or missing account falls back to the first palette colour.
        var color = AccountColor(e.AccountId);
        var tint = Color.FromRgb(Tint(color.R), Tint(color.G), Tint(color.B));
        // Yellow is used only when someone else organized the event and my response is
        // "tentative"; all other cases use the account tint.
        if (e.IsOrganizer || e.MyResponse != "tentative")
        {
            return (Frozen(tint), Frozen(color));
        }
        return (Frozen(Color.FromRgb(255, 248, 225)), Frozen(color)); // geçici yanıt: sarı
    }

    /// <summary>
    /// Blends 16% of the channel with white: 255 − (255 − c) × 0.16, with the cast truncating. For
    /// the accent blue (0, 103, 192): 255 − 40.8 → 214, 255 − 24.32 → 230, 255 − 10.08 → 244.
    /// </summary>
    private static byte Tint(byte channel) => (byte)(255 - (255 - channel) * 0.16);

    public string? CalendarAccountId { get; private set; } // null = Tüm takvimler

    /// <summary>Üst sağ takvim seçici: renk şeridi, "Tüm takvimler" ve hesaplar.</summary>
    private readonly ComboBox _calendarBox = new();
    /// <summary>
    /// True while code fills or selects items in the combo box; the SelectionChanged handler then
    /// ignores the change and does not call SelectCalendar and Render again.
    /// </summary>
    private bool _updatingPicker;

    private Color AccountColor(string? accountId)
    {
        // The colour comes from the account's position in the list, wrapped over six colours:
        // index 7 gives 7 % 6 = 1, green. Removing an account shifts the colours of the accounts
        // after it.
        var index = accountId is null ? -1 : MailService.Shared.Accounts.ToList().FindIndex(a => a.Id == accountId);
        return index < 0 ? Palette[0] : Palette[index % Palette.Length];
    }

    private UIElement CalendarPicker()
    {
        // The item's Tag is the account id, or null for "Tüm takvimler"; a null Tag also reaches
        // SelectCalendar as null.
        _calendarBox.SelectionChanged += (_, _) =>
        {
            if (!_updatingPicker && _calendarBox.SelectedItem is ComboBoxItem { Tag: var tag })
            {
                SelectCalendar(tag as string);
            }
        };
        // Account list changes may be raised off the UI thread, so the refresh and re-render are
        // queued on the dispatcher.
        MailService.Shared.Accounts.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(() => { RefreshCalendars(); Render(); });
        // Fills the combo box and selects the item matching CalendarAccountId before the toolbar
        // is shown.
        RefreshCalendars();
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
        panel.Children.Add(new TextBlock { Text = "Takvim", VerticalAlignment = VerticalAlignment.Center, Foreground = Muted, Margin = new Thickness(0, 0, 8, 0) });
        panel.Children.Add(_calendarBox);
        return panel;
    }

    private void RefreshCalendars()
    {
        var accounts = MailService.Shared.Accounts.ToList();
        // Hesabı silinmiş etkinlikler ilk hesaba taşınır — yoksa "Tüm takvimler" dışında görünmezler.
        if (accounts.Count > 0 && _calendar.Events.Any(e => e.AccountId == null || accounts.All(a => a.Id != e.AccountId)))
        {
            // Reassigns every event whose account is null or no longer listed. The Any check above
            // keeps Save from running when nothing would change.
            foreach (var e in _calendar.Events.Where(e => e.AccountId == null || accounts.All(a => a.Id != e.AccountId)))
            {
                e.AccountId = accounts[0].Id;
            }
            _calendar.Save();
        }
        // Seçili takvimin hesabı artık yoksa "Tüm takvimler"e düş.
        if (CalendarAccountId is not null && accounts.All(a => a.Id != CalendarAccountId))
        {
            // Resets only the field; the combo box selection below then falls back to the first
            // item.
            CalendarAccountId = null;
        }
        // Clearing and re-adding items would raise SelectionChanged; the flag keeps that from
        // calling SelectCalendar.
        _updatingPicker = true;
        _calendarBox.Items.Clear();
        // The first item always means all calendars, and its null Tag matches a null
        // CalendarAccountId.
        _calendarBox.Items.Add(new ComboBoxItem { Content = PickerLabel(null, "Tüm takvimler"), Tag = null });
        foreach (var account in accounts)
        {
            _calendarBox.Items.Add(new ComboBoxItem { Content = PickerLabel(account.Id, account.Email), Tag = account.Id, ToolTip = account.DisplayName });
        }
        // Selects the item whose Tag equals the current filter, or the first item when none
        // matches.
        _calendarBox.SelectedItem = _calendarBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == CalendarAccountId) ?? _calendarBox.Items[0];
        // With no accounts there is nothing to pick, so the box is hidden, and so is its parent
        // panel when it has one.
        _calendarBox.Visibility = accounts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ((FrameworkElement?)_calendarBox.Parent)?.SetValue(VisibilityProperty, _calendarBox.Visibility); // etiket de gizlensin
        _updatingPicker = false;
    }

    /// <summary>
    /// "All calendars" gets a list icon; each account gets a 10 px dot in its palette colour so it
    /// matches its events.
    /// </summary>
    private StackPanel PickerLabel(string? accountId, string text)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        if (accountId is null)
        {
            panel.Children.Add(new TextBlock { Text = "\uE8FD", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = Muted }); // öğeler
        }
        else
        {
            panel.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Frozen(AccountColor(accountId)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1, 0, 8, 0) });
        }
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    public void SelectCalendar(string? accountId)
    {
        CalendarAccountId = accountId;
        var settings = MailService.Shared.Settings;
        // Writes settings only when the choice changed, so re-selecting the same calendar does not
        // save.
        if (settings.SelectedCalendarAccountId != accountId)
        {
            settings.SelectedCalendarAccountId = accountId;
            MailStore.SaveSettings(settings);
        }
        // Clears a selection that the new filter would hide. Choosing all calendars keeps it.
        if (Selected is not null && accountId is not null && Selected.AccountId != accountId)
        {
            Selected = null;
        }
        _updatingPicker = true;
        // The flag stops the programmatic selection from re-entering this method through
        // SelectionChanged.
        _calendarBox.SelectedItem = _calendarBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == accountId);
        _updatingPicker = false;
        Render();
    }

    /// <summary>
    /// Events of the day from the service, kept only if they belong to the chosen account; a null
    /// filter keeps all of them.
    /// </summary>
    private List<CalendarEvent> Visible(DateTime day) =>
        _calendar.On(day).Where(e => CalendarAccountId is null || e.AccountId == CalendarAccountId).ToList();

    private UIElement MonthGrid()
    {
        // The grid starts on the Monday on or before the 1st, so the first row can include days
        // from the previous month.
        var start = WeekStart(new DateTime(Anchor.Year, Anchor.Month, 1));
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());

        var header = new UniformGrid { Columns = 7 };
        for (var i = 0; i < 7; i++)
        {
            // The seven weekday names come from the first seven grid dates, which run Monday to
            // Sunday.
            header.Children.Add(new TextBlock { Text = start.AddDays(i).ToString("dddd", Tr), Foreground = Muted, Margin = new Thickness(8, 6, 0, 6), FontSize = 12 });
        }
        root.Children.Add(new Border { Child = header, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) });

        // 42 cells always cover a month: the worst case, a 31-day month whose 1st falls on a
        // Sunday, needs 6 + 31 = 37 cells.
        var body = new UniformGrid { Columns = 7, Rows = 6 };
        for (var i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            var inMonth = day.Month == Anchor.Month;
            var isToday = day == DateTime.Today;

            var cell = new StackPanel { Margin = new Thickness(4, 4, 4, 2) };
            Border badge = new() { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), HorizontalAlignment = HorizontalAlignment.Left, Background = isToday ? Accent : Brushes.Transparent };
            // The 1st of each month shows day and short month name; days outside the month are
            // greyed; today is white on the accent badge.
            TextBlock number = new() { Text = day.Day == 1 ? day.ToString("d MMM", Tr) : day.Day.ToString(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = isToday ? Brushes.White : inMonth ? Brushes.Black : Frozen(Color.FromRgb(170, 170, 170)), FontWeight = isToday ? FontWeights.SemiBold : FontWeights.Normal, FontSize = 12 };
            badge.Child = number;
            // Auto width lets the badge grow to fit the longer day-and-month text.
            if (day.Day == 1 && !isToday) badge.Width = double.NaN; // "1 Tem" yazıyor — rozet büyüsün
            cell.Children.Add(badge);

            var items = Visible(day).ToList();
            // Up to four chips fit. With more, three chips plus a "+N daha" link are shown: six
            // events give three chips and "+3 daha".
            foreach (var e in items.Take(items.Count > 4 ? 3 : 4)) cell.Children.Add(Chip(e, e.AllDay, day));
            if (items.Count > 4)
            {
                TextBlock more = new() { Text = $"+{items.Count - 3} daha", Foreground = Accent, FontSize = 11, Margin = new Thickness(4, 1, 0, 0), Cursor = Cursors.Hand };
                // The link opens Day view for that date.
                more.MouseLeftButtonUp += (_, args) => { args.Handled = true; Anchor = day; SetMode(CalendarMode.Day); };
                cell.Children.Add(more);
            }

            var border = new Border
            {
                Child = cell,
                BorderBrush = Line,
                BorderThickness = new Thickness(i % 7 == 0 ? 0 : 1, 0, 0, 1),
                Background = inMonth ? Brushes.White : Frozen(Color.FromRgb(250, 250, 250)),
                ClipToBounds = true
            };
            // boş alana çift tık → o gün için yeni toplantı
            border.MouseLeftButtonDown += (_, args) =>
            {
                // Text inside a chip inherits the chip's DataContext, so a click there is
                // recognised as a click on an event.
                if (args.OriginalSource is FrameworkElement { DataContext: CalendarEvent })
                {
                    return; // bir etkinliğe tıklandı — o kendi düzenleyicisini açar
                }
                Select(null);
                if (args.ClickCount == 2)
                {
                    // A double-click on a month cell proposes 09:00 that day.
                    NewEvent(day.AddHours(9));
                }
            };
            body.Children.Add(border);
        }

        Grid.SetRow(body, 1);
        root.Children.Add(body);
        return root;
    }

    private Border Chip(CalendarEvent e, bool allDayStyle, DateTime day)
    {
        var (background, accent) = EventColors(e);
        TextBlock text = new() { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, TextDecorations = e.Cancelled ? TextDecorations.Strikethrough : null };
        // The time prefix appears only for timed chips on their own start day. A multi-day event's
        // later days show just the title.
        text.Text = (allDayStyle || e.Start.LocalDateTime.Date != day ? "" : e.Start.LocalDateTime.ToString("HH:mm") + "  ") + (e.Title.Length > 0 ? e.Title : "(başlıksız)");
        Border chip = new()
        {
            Child = text,
            Background = allDayStyle ? background : Brushes.Transparent,   // aylık/zaman çizelgesi hücresinde olay hücreyle aynı beyaz
            BorderBrush = accent,
            BorderThickness = new Thickness(allDayStyle ? 3 : 0, 0, 0, 0),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(allDayStyle ? 5 : 2, 1, 2, 1),
            Margin = new Thickness(0, 1, 0, 0),
            Cursor = Cursors.Hand,
            ToolTip = Tip(e),
            Tag = e,
            DataContext = e
        };

        // Timed chips replace the plain text with a coloured bullet plus the same prefix and
        // title.
        if (!allDayStyle)
        {
            text.Inlines.Clear();
            text.Inlines.Add(new Run("● ") { Foreground = accent });
            text.Inlines.Add(new Run((e.Start.LocalDateTime.Date != day ? "" : e.Start.LocalDateTime.ToString("HH:mm") + "  ") + (e.Title.Length > 0 ? e.Title : "(başlıksız)")));
        }
        HookEvent(chip, e);
        return chip;
    }

    /// <summary>Kutu üzerindeki çift tık → aç; bir tık → seç + (sağ tık) Sil.</summary>
    private void HookEvent(Border element, CalendarEvent e)
    {
        // Compares ids, so the selection survives re-renders that rebuild elements and event
        // copies.
        if (Selected?.Id == e.Id)
        {
            element.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.45, Color = Color.FromRgb(0, 103, 192) };
        }
        element.MouseLeftButtonDown += (_, args) =>
        {
            // Marking the event handled keeps the column and cell handlers from clearing the
            // selection or creating a new event.
            args.Handled = true;
            if (args.ClickCount == 2) EditEvent(e);
            else Select(e);
        };
        ContextMenu menu = new();
        MenuItem open = new() { Header = "Aç", FontWeight = FontWeights.SemiBold };
        open.Click += (_, _) => EditEvent(e);
        // An organizer with attendees sees "cancel meeting"; everyone else sees "delete". Both go
        // to DeleteEventAsync, which picks its path the same way.
        MenuItem delete = new() { Header = e.IsOrganizer && e.Attendees.Count > 0 ? "Toplantıyı iptal et" : "Sil" };
        delete.Click += (_, _) => DeleteEventAsync(e);
        menu.Items.Add(open);
        // The join item is added only when a meeting link exists for the event.
        if (Meeting.MeetingLinks.Has(e)) // görüntülü toplantıya tek tık kalsın
        {
            MenuItem join = new() { Header = "Görüntülü toplantıya katıl" };
            join.Click += (_, _) => Meeting.MeetingLinks.JoinAsync(e);
            menu.Items.Add(join);
        }
        menu.Items.Add(delete);
        element.ContextMenu = menu;
        // Right-clicking selects the event first, so the highlight matches the menu.
        element.ContextMenuOpening += (_, _) => Select(e);
    }

    private void Select(CalendarEvent? e)
    {
        // Same id, or both null, means nothing changed, and the costly rebuild is skipped.
        if (Selected?.Id == e?.Id) return;
        Selected = e;
        Focus();
        // A full Render redraws the selection shadow, because HookEvent sets it only while
        // elements are built.
        Render();
    }

    /// <summary>
    /// The window containing this control, used as parent for dialogs and message boxes.
    /// </summary>
    private Window Owner => Window.GetWindow(this);

    /// <summary>Yeni toplantı: aç, kaydına özel sunucu odası (Video toplantı) oluştur, davet gönder.</summary>
    public void NewEvent(DateTime? start = null, bool allDay = false)
    {
        // With no start given: if the anchor is today, or Week view shows the current week, the
        // next half-hour from now is used (14:10 is 850 min; ceil(28.33) × 30 = 870, i.e. 14:30).
        // Otherwise 09:00 on the anchor date. && binds tighter than ||.
        DateTime when = start ?? (Anchor.Date == DateTime.Today || Mode == CalendarMode.Week && WeekStart(Anchor) == WeekStart(DateTime.Today)
            ? DateTime.Now.Date.AddMinutes(Math.Ceiling(DateTime.Now.TimeOfDay.TotalMinutes / 30) * 30) // şimdiden sonra, 30 dk'ya yuvarla
            : Anchor.Date.AddHours(9));
        // Hesap: seçili takvim, yoksa son toplantıda kullanılan, yoksa önerilen, yoksa ilk bağlı hesap.
        var settings = MailService.Shared.Settings;
        // Falls through in order: the selected calendar's account, the last meeting account,
        // PreferredAccount, then the first account. The result may be null when there are no
        // accounts.
        MailAccount? account = (CalendarAccountId is null ? null : MailService.Shared.AccountById(CalendarAccountId))
            ?? (settings.LastMeetingAccountId is null ? null : MailService.Shared.AccountById(settings.LastMeetingAccountId))
            ?? PreferredAccount?.Invoke() ?? MailService.Shared.Accounts.FirstOrDefault();
        // All-day events end at the next midnight; timed events last one hour.
        CalendarEvent e = new()
        {
            Start = when,
            End = allDay ? when.Date.AddDays(1) : when.AddHours(1),
            AllDay = allDay,
            AccountId = account?.Id,
            OrganizerEmail = account?.Email ?? "",
            OrganizerName = account?.DisplayName ?? ""
        };
        EventDialog dialog = new(e, creating: true) { Owner = Owner };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Not awaited; SaveAsync catches its own errors and reports them in a message box.
        SaveAsync(dialog.Result);
    }

    public void EditEvent(CalendarEvent e)
    {
        // The dialog edits a clone, so cancelling leaves the stored event untouched.
        CalendarEvent copy = e.Clone();
        EventDialog dialog = new(copy, creating: false) { Owner = Owner };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        if (dialog.DeleteRequested)
        {
            // Deletes the original, not the edited copy.
            DeleteEventAsync(e);
            return;
        }
        // The original goes along as previous, so the invitation step can compare old and new
        // attendees.
        SaveAsync(copy, e);
    }

    /// <summary>Kaydet: gerekirse görüntülü toplantıyı sunucuyla eşitler, katılımcılara davet veya
    /// güncelleme gönderir, sonra takvime yazar.</summary>
    private async Task SaveAsync(CalendarEvent e, CalendarEvent? previous = null)
    {
        try
        {
            // Calls the meeting server when a video meeting is requested or the event already has
            // a server meeting id.
            if (e.IsOrganizer && (e.VideoMeeting || e.ZenmetixMeetingId.Length > 0))
            {
                Mouse.OverrideCursor = Cursors.AppStarting;
                _moduleHost?.SetStatus("Görüntülü toplantı hazırlanıyor…");
                try
                {
                    await Meeting.MeetingClient.SyncAsync(e);
                }
                catch (Meeting.MeetingServerException ex)
                {
                    Mouse.OverrideCursor = null;
                    if (MessageBox.Show(Owner, $"Görüntülü toplantı hazırlanamadı: {ex.Message}\n\nToplantı görüntülü bağlantı olmadan kaydedilsin mi?", "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    // If the user saves anyway after a server failure, the video flag is dropped
                    // so the event is stored without a link.
                    e.VideoMeeting = false;
                }
            }
            // Also runs when the previous version had attendees, so removing all attendees still
            // sends an update.
            if (e.IsOrganizer && (e.Attendees.Count > 0 || previous?.Attendees.Count > 0))
            {
                // Katılımcı varsa her kayıt Outlook'taki gibi bir davet/güncelleme e-postası gönderir.
                Mouse.OverrideCursor = Cursors.AppStarting;
                _moduleHost?.SetStatus("Davet gönderiliyor…");
                try
                {
                    await Invitations.SendChangesAsync(e, previous);
                    _moduleHost?.SetStatus(previous is null ? $"Davet gönderildi: {e.Title}" : $"Güncelleştirme gönderildi: {e.Title}");
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    if (MessageBox.Show(Owner, $"Davet gönderilemedi: {AccountDialog.FriendlyError(ex)}\n\nToplantı yine de takvime kaydedilsin mi?", "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
            }
            // Selection and anchor are set before Upsert, so the render after the change shows the
            // saved event selected on its day.
            Selected = e;
            Anchor = e.Start.LocalDateTime.Date;
            if (CalendarAccountId is not null && e.AccountId != CalendarAccountId)
            {
                // SelectCalendar switches the filter, persists it and re-renders.
                SelectCalendar(e.AccountId); // kaydedilen toplantı filtre yüzünden gizlenmesin
            }
            _calendar.Upsert(e);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Owner, $"İşlem tamamlanamadı: {AccountDialog.FriendlyError(ex)}", "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Restores the cursor on every exit path, including the early returns above.
            Mouse.OverrideCursor = null;
        }
    }

    public async Task DeleteEventAsync(CalendarEvent e)
    {
        try
        {
            // Organizer with attendees: confirm, then send a cancellation before removing the
            // event locally.
            if (e.IsOrganizer && e.Attendees.Count > 0)
            {
                if (MessageBox.Show(Owner, $"\"{e.Title}\" iptal edilsin mi?\n\nKatılımcılara iptal bildirimi gönderilecek.", "Toplantıyı iptal et", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                Mouse.OverrideCursor = Cursors.Wait;
                // If sending the cancellation throws, the catch below reports it and the local
                // removal is skipped.
                await Invitations.SendCancelAsync(e);
            }
            else if (!e.IsOrganizer && !e.Cancelled && e.MyResponse != "declined" && e.OrganizerEmail.Contains('@') && e.AccountId is not null)
            {
                // katılımcı yalnızca kendi takviminden siliyor — istenirse düzenleyene "katılmıyorum" dön
                MessageBoxResult choice = MessageBox.Show(Owner, $"\"{e.Title}\" takviminizden silinecek.\n\nDüzenleyene katılmayacağınız bildirilsin mi?", "Toplantıyı sil", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel keeps the event; No falls through to the removal steps below.
                if (choice == MessageBoxResult.Cancel)
                {
                    return;
                }
                if (choice == MessageBoxResult.Yes)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // Yes hands the event to RespondAsync with "declined" and returns without the
                    // removal steps below.
                    await Invitations.RespondAsync(e, "declined", e.AccountId);
                    return;
                }
            }
            else if (MessageBox.Show(Owner, $"\"{e.Title}\" silinsin mi?", "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Server-side meeting cancellation errors are swallowed so the local removal still
            // happens.
            if (e.IsOrganizer && e.ZenmetixMeetingId.Length > 0)
            {
                try
                {
                    await Meeting.MeetingClient.CancelAsync(e);
                }
                catch (Meeting.MeetingServerException)
                {
                }
            }
            // Clears a selection that would point at the removed event.
            if (Selected?.Id == e.Id)
            {
                Selected = null;
            }
            _calendar.Remove(e);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Owner, $"İşlem tamamlanamadı: {AccountDialog.FriendlyError(ex)}", "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>Bir etkinliği gösterir: gününe gider ve onu seçer.</summary>
    public void Reveal(CalendarEvent e)
    {
        Anchor = e.Start.LocalDateTime.Date;
        Selected = e;
        // Scrolls to one hour before the event's start: an event at 10:xx gives 9 × 48 = 432 px.
        _scrollOffset = Math.Max(0, (e.Start.LocalDateTime.Hour - 1) * HourHeight);
        // Clearing the viewer keeps Render from replacing the offset set above with the current
        // scroll position.
        _timeScroll = null;
        if (Mode == CalendarMode.Month)
        {
            // Month view has no time grid to scroll, so the event is shown in week view.
            Mode = CalendarMode.Week;
        }
        Render();
    }

    /// <summary>Takvim verisi değişince, görünürse yeniden çizilir.</summary>
    private void OnCalendarChanged(object? sender, EventArgs e)
    {
        // While hidden, no rebuild happens; becoming visible triggers a Render anyway.
        if (IsVisible)
        {
            Render();
        }
    }

    /// <summary>Görünür olunca yeniden çizilir ve saat başlar; gizlenince saat durur.</summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (IsVisible)
        {
            Render();
            // The timer starts after the render, so its first tick moves a line that already
            // exists.
            _clock.Start();
        }
        else
        {
            _clock.Stop();
        }
    }

    /// <summary>Saat tıkı: şimdi çizgisini ve durum çubuğunu günceller; gün değişince
    /// (gece yarısı geçince) görünüm yeniden kurulur.</summary>
    private void OnClockTick(object? sender, EventArgs e)
    {
        if (!IsVisible)
        {
            return;
        }
        // After midnight, the now line belongs to yesterday's column and "today" highlights are
        // stale, so the whole view is rebuilt.
        if (DateTime.Today != _renderedToday)
        {
            Render();
            return;
        }
        // On other ticks only the line moves and the status text updates.
        MoveNowLine();
        UpdateStatus();
    }
}
