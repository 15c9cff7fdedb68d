/*
 * Builds a WPF page about the computer's health: a summary header with a score ring and tool
 * buttons, a strip of live gauges, and a scrollable body of findings and information cards.
 * Refresh collects a HealthSnapshot on a background thread. Render combines that snapshot with the
 * sensor client's latest readings into findings, a score and grouped cards. A one-second
 * DispatcherTimer feeds CPU and memory use to the live strip, and sensor updates re-render at most
 * once every five seconds. The host drives the lifecycle through Activated, Deactivated and
 * Shutdown, which start, pause and dispose the timer and sensors.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.PcHealth;

/// <summary>
/// Bilgisayar sağlığı: donanım/sistem raporu + sıcaklık ve SMART ölçümleri.
/// </summary>
public sealed class PcHealthView : UserControl
{
    /// <summary>
    /// Each brush is frozen once and shared by every instance. A frozen brush is immutable and can
    /// be used from any thread.
    /// </summary>
    private static readonly Brush Accent = Frozen(Color.FromRgb(0, 103, 192));
    private static readonly Brush Muted = Frozen(Color.FromRgb(102, 102, 102));
    private static readonly Brush Line = Frozen(Color.FromRgb(221, 221, 221));
    private static readonly Brush Back = Frozen(Color.FromRgb(243, 244, 246));
    private static readonly Brush GoodBrush = Frozen(Color.FromRgb(16, 124, 65));
    private static readonly Brush InfoBrush = Frozen(Color.FromRgb(0, 103, 192));
    private static readonly Brush WarningBrush = Frozen(Color.FromRgb(199, 124, 2));
    private static readonly Brush DangerBrush = Frozen(Color.FromRgb(196, 43, 28));
    /// <summary>
    /// Icon font with a fallback family. Every glyph string in this class is drawn in it.
    /// </summary>
    private static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private readonly IModuleHost _host;
    private readonly StackPanel _content;
    private readonly TextBlock _scoreNumber;
    private readonly Ellipse _scoreRing;
    private readonly TextBlock _scoreTitle;
    private readonly TextBlock _scoreSubtitle;
    private readonly WrapPanel _live;
    private readonly Button _sensorButton;
    private readonly Button _refreshButton;
    private readonly DispatcherTimer _liveTimer;
    /// <summary>
    /// Sensor client whose Latest readings feed Render, UpdateLive and SaveReport. It is started
    /// from the sensor button and paused or resumed with the page.
    /// </summary>
    private readonly SensorClient _sensors = new();
    /// <summary>
    /// Each gauge starts collapsed and only appears once UpdateLive calls Show on it.
    /// </summary>
    private readonly LiveGauge _cpuGauge = new("İşlemci");
    private readonly LiveGauge _memoryGauge = new("Bellek");
    private readonly LiveGauge _cpuTempGauge = new("İşlemci sıcaklığı");
    private readonly LiveGauge _gpuTempGauge = new("Ekran kartı sıcaklığı");
    private readonly LiveGauge _batteryGauge = new("Pil sağlığı");

    /// <summary>
    /// Null until the first successful Refresh. While it is null, Render and SaveReport return
    /// without doing anything.
    /// </summary>
    private HealthSnapshot? _snapshot;
    /// <summary>
    /// Findings from the last Render. The next Render compares against them to decide whether a
    /// full rebuild is needed, and SaveReport writes them out.
    /// </summary>
    private List<Finding> _findings = [];
    /// <summary>
    /// Re-entry guard, so a second Refresh cannot start while a collection is still running.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Time of the last Render, used to throttle renders triggered by sensor updates.
    /// </summary>
    private DateTime _lastRender = DateTime.MinValue;
    /// <summary>
    /// Built once and reused by later full renders, so the install button state and its status text
    /// survive redraws.
    /// </summary>
    private FrameworkElement? _driverNotice;
    /// <summary>
    /// Latest CPU usage percentage. Null hides the CPU gauge.
    /// </summary>
    private double? _cpu;

    public PcHealthView(IModuleHost host)
    {
        _host = host;
        Background = Back;

        // ToolButton wires the given action straight to the button's Click event.
        _refreshButton = ToolButton("\uE72C", "Yenile", "Bilgileri yeniden topla (F5)", Refresh);
        _sensorButton = ToolButton("\uEA18", "Sıcaklıklar ve disk ayrıntıları",
            "İşlemci/ekran kartı sıcaklığı, fanlar, disk sıcaklığı ve kalan ömrü (SMART). Windows yönetici izni ister.",
            StartSensors);
        var save = ToolButton("\uE74E", "Raporu kaydet", "Bütün bilgileri ve bulguları bir metin dosyasına kaydeder", SaveReport);

        // The number is layered over the ring inside a 78×78 Grid. Render recolours both according
        // to the score.
        _scoreNumber = new TextBlock { FontSize = 30, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _scoreRing = new Ellipse { Width = 78, Height = 78, StrokeThickness = 6, Stroke = Line };
        var scoreBox = new Grid { Width = 78, Height = 78 };
        scoreBox.Children.Add(_scoreRing);
        scoreBox.Children.Add(_scoreNumber);
        _scoreTitle = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold };
        _scoreSubtitle = new TextBlock { Foreground = Muted, Margin = new Thickness(0, 2, 0, 0) };
        var scoreText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        scoreText.Children.Add(_scoreTitle);
        scoreText.Children.Add(_scoreSubtitle);

        // The gauges are added in a fixed order. Hidden ones collapse, so the visible ones close
        // up in the strip.
        _live = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var gauge in new[] { _cpuGauge, _memoryGauge, _cpuTempGauge, _gpuTempGauge, _batteryGauge })
            _live.Children.Add(gauge.Panel);

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(scoreBox);
        header.Children.Add(scoreText);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(_refreshButton);
        buttons.Children.Add(_sensorButton);
        buttons.Children.Add(save);

        // The buttons are docked right and added before the header, so LastChildFill gives the
        // header whatever width remains.
        var top = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(buttons, Dock.Right);
        top.Children.Add(buttons);
        top.Children.Add(header);

        var summary = new Border
        {
            Background = Brushes.White,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14, 20, 12),
            Child = new StackPanel
            {
                Children =
                {
                    top,
                    _live,
                },
            },
        };
        // The summary docks to the top, and the scroll viewer added after it fills the rest.
        DockPanel.SetDock(summary, Dock.Top);

        // Render reaches the scroll viewer through _content.Parent to keep the scroll position, so
        // _content must stay that viewer's direct content.
        _content = new StackPanel { Margin = new Thickness(20, 12, 20, 24) };

        var dock = new DockPanel();
        dock.Children.Add(summary);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _content });
        Content = dock;

        // Ticks on the UI thread. The timer only runs between Activated and Deactivated.
        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _liveTimer.Tick += (_, _) =>
        {
            _cpu = HealthCollector.CpuUsage();
            UpdateLive();
        };
        // Throttles sensor-driven redraws. With a render at 10:00:00, an update at 10:00:03 is
        // ignored and one at 10:00:06 renders, because any Render resets _lastRender.
        _sensors.Updated += (_, _) =>
        {
            if (DateTime.Now - _lastRender > TimeSpan.FromSeconds(5))
                Render();
        };

        // Placeholder text until the first snapshot arrives.
        ShowMessage("Bilgiler toplanıyor…");
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Starts live sampling. If Resume reports false, the sensor button goes back to its initial
    /// state and the page re-renders without the "measuring" state. The first activation also
    /// triggers collection. An immediate CPU reading fills the gauges without waiting for the first
    /// tick.
    /// </summary>
    public void Activated()
    {
        _liveTimer.Start();
        if (!_sensors.Resume())
        {
            ResetSensorButton();
            Render();
        }
        // Later activations keep the snapshot that was already collected and do not re-collect it.
        if (_snapshot is null && !_loading)
            Refresh();
        _cpu = HealthCollector.CpuUsage();
        UpdateLive();
    }

    public void Deactivated()
    {
        // Stops the timer and pauses sensors, so nothing is sampled while the page is hidden.
        _liveTimer.Stop();
        _sensors.Pause();
    }

    /// <summary>
    /// Disposes the sensor client when the host shuts down.
    /// </summary>
    public void Shutdown() => _sensors.Dispose();

    /// <summary>
    /// Declared async void and catches collection failures itself, so an exception never escapes to
    /// the caller.
    /// </summary>
    public async void Refresh()
    {
        if (_loading)
            return;
        _loading = true;
        _refreshButton.IsEnabled = false;
        // The full-body placeholder is shown only on the first load. On later refreshes the old
        // content stays visible and only the subtitle shows progress.
        if (_snapshot is null)
            ShowMessage("Bilgiler toplanıyor… (birkaç saniye sürebilir)");
        _scoreSubtitle.Text = "Bilgiler toplanıyor…";
        try
        {
            // Collection runs on the thread pool. The await resumes on the UI thread's context, so
            // assigning _snapshot and calling Render there touches the controls from the correct
            // thread.
            var snapshot = await Task.Run(() => HealthCollector.Collect(true, 30));
            _snapshot = snapshot;
            Render();
        }
        catch (Exception ex)
        {
            // On failure the body is replaced by the error text. The previous snapshot is kept, so
            // a later sensor update can redraw it.
            ShowMessage("Bilgiler okunamadı: " + ex.Message);
        }
        finally
        {
            // Runs on success and on failure, so the guard and the button are always released.
            _loading = false;
            _refreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Does nothing if the sensors are already running. A false return from Start is reported as
    /// the user needing to accept the Windows permission prompt.
    /// </summary>
    private void StartSensors()
    {
        if (_sensors.IsRunning)
            return;
        if (!_sensors.Start())
        {
            MessageBox.Show(Window.GetWindow(this), "Sıcaklıklar ve disk ayrıntıları için Windows'un sorduğu izne \"Evet\" demeniz gerekir.",
                "Bilgisayar Sağlığı", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The label is reached through ToolButton's layout, where the second child of the content
        // StackPanel is the text. Changing that layout breaks this cast and the one in
        // ResetSensorButton.
        _sensorButton.IsEnabled = false;
        ((TextBlock)((StackPanel)_sensorButton.Content).Children[1]).Text = "Ölçülüyor…";
    }

    /// <summary>Sensör düğmesini ilk haline getirir.</summary>
    private void ResetSensorButton()
    {
        // Uses the same cast into ToolButton's content as StartSensors.
        _sensorButton.IsEnabled = true;
        ((TextBlock)((StackPanel)_sensorButton.Content).Children[1]).Text = "Sıcaklıklar ve disk ayrıntıları";
    }

    /// <summary>Canlı şeritteki değerleri yeniler.</summary>
    private void UpdateLive()
    {
        // Skips all work while the page is not visible, even if a timer tick or Render calls it.
        if (!IsVisible)
            return;
        // Returns total and available memory. A total of 0 hides the gauge instead of dividing by
        // zero.
        var (memory, available) = HealthCollector.MemoryStatus();
        var sensors = _sensors.Latest;

        // The bar shows the percentage divided by 100. At 90% or more it turns to the warning
        // colour.
        if (_cpu is { } cpu)
            _cpuGauge.Show($"%{cpu:0}", cpu / 100, cpu >= 90 ? WarningBrush : Accent);
        else
            _cpuGauge.Hide();
        if (memory > 0)
        {
            // Example: with a total of 16 GB and 4 GB available, used is 0.75. The gauge then
            // shows 75 with a three-quarter bar in the accent colour.
            double used = 1 - available / (double)memory;
            _memoryGauge.Show($"%{used * 100:0}  ({HealthCollector.Size(memory - available)} / {HealthCollector.Size(memory)})",
                used, used >= 0.9 ? WarningBrush : Accent);
        }
        else
            _memoryGauge.Hide();

        // The bar is scaled against 100 °C. CPU thresholds are 85 for warning and 95 for danger,
        // so 88 °C gives a warning colour and an 88% bar. With no reading the gauge is hidden.
        if (HealthReport.CpuTemperature(sensors) is { } cpuTemp)
            _cpuTempGauge.Show($"{cpuTemp:0} °C", cpuTemp / 100, cpuTemp >= 95 ? DangerBrush : cpuTemp >= 85 ? WarningBrush : GoodBrush);
        else
            _cpuTempGauge.Hide();
        // GPU thresholds are lower: 84 for warning and 92 for danger.
        if (HealthReport.GpuTemperature(sensors) is { } gpuTemp)
            _gpuTempGauge.Show($"{gpuTemp:0} °C", gpuTemp / 100, gpuTemp >= 92 ? DangerBrush : gpuTemp >= 84 ? WarningBrush : GoodBrush);
        else
            _gpuTempGauge.Hide();

        // Battery health comes from the snapshot, not from sensors, and lower is worse. Below 60
        // is danger and below 80 is warning, so 72 shows the warning colour.
        if (_snapshot?.BatteryHealth is { } batteryHealth)
            _batteryGauge.Show($"%{batteryHealth:0}", batteryHealth / 100,
                batteryHealth < 60 ? DangerBrush : batteryHealth < 80 ? WarningBrush : GoodBrush);
        else
            _batteryGauge.Hide();
    }

    #region Gösterim

    /// <summary>
    /// Icon and label side by side. StartSensors and ResetSensorButton rely on the label being the
    /// second child.
    /// </summary>
    private Button ToolButton(string glyph, string text, string tip, Action click)
    {
        var button = new Button
        {
            ToolTip = tip,
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = Cursors.Hand,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Clears _renderedGroups and _cards so the next Render cannot take the delta path against
    /// cards that are no longer on screen.
    /// </summary>
    private void ShowMessage(string text)
    {
        _renderedGroups = null;
        _cards.Clear();
        _content.Children.Clear();
        _content.Children.Add(new TextBlock { Text = text, Foreground = Muted, FontSize = 14, Margin = new Thickness(0, 30, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
    }

    /// <summary>
    /// Redraws from the current snapshot and sensor readings. It either patches the existing cards
    /// in place or rebuilds the whole body.
    /// </summary>
    private void Render()
    {
        var snapshot = _snapshot;
        if (snapshot is null)
            return;
        // Stamped before any work, so the sensor throttle counts from the start of this render.
        _lastRender = DateTime.Now;
        var previous = _findings;
        var sensors = _sensors.Latest;

        // Evaluate and Groups also accept a null sensors value, which occurs before the sensors
        // have been started.
        _findings = HealthReport.Evaluate(snapshot, sensors);
        var score = HealthReport.Score(_findings);

        _scoreNumber.Text = score.ToString();
        // Colour thresholds: 85 and above is good, 60 to 84 is warning, and below 60 is danger. A
        // score of 72 therefore colours the number and ring as warning.
        var scoreColor = score >= 85 ? GoodBrush : score >= 60 ? WarningBrush : DangerBrush;
        _scoreNumber.Foreground = scoreColor;
        _scoreRing.Stroke = scoreColor;
        _scoreTitle.Text = "Sağlık durumu: " + HealthReport.ScoreText(score);
        // Counts findings at Warning or worse. This relies on Danger being ordered above Warning
        // in Severity.
        var open = _findings.Count(f => f.Severity >= Severity.Warning);
        _scoreSubtitle.Text = (open == 0 ? "Önemli bir sorun bulunmadı." : $"{open} konuya dikkat etmeniz gerekiyor.") +
                              $"   Son tarama: {snapshot.Taken:HH:mm}" + (sensors is null ? "   ·   Sıcaklıklar için sağ üstteki düğmeye basın." : "");

        var groups = HealthReport.Groups(snapshot, sensors);
        // Records whether the driver notice and the error notice apply. The tuple is compared by
        // value with what is currently on screen.
        var driver = (sensors is { DriverInstalled: false }, sensors?.Error);
        // The delta path needs the same snapshot object, the same notices, findings equal item by
        // item, and an identical card structure. Only then does each _cards entry still match its
        // item in the same flattened order.
        bool deltaPossible = ReferenceEquals(snapshot, _renderedSnapshot)
                             && driver == _renderedNotices
                             && _findings.SequenceEqual(previous)
                             && _renderedGroups is not null
                             && SameLayout(_renderedGroups, groups);
        if (deltaPossible)
        {
            // i walks _cards in the order Card created them, which is group by group, then item by
            // item.
            int i = 0;
            foreach (var item in groups.SelectMany(g => g.Items))
                UpdateCard(_cards[i++], item);
            _renderedGroups = groups;
            UpdateLive();
            return;
        }
        // Full rebuild: record what is about to be shown so the next Render can compare against
        // it.
        _renderedSnapshot = snapshot;
        _renderedNotices = driver;
        _renderedGroups = groups;
        _cards.Clear();

        // The offset is read before clearing, so a sensor-driven rebuild does not throw the view
        // back to the top.
        double scrollOffset = (_content.Parent as ScrollViewer)?.VerticalOffset ?? 0;

        _content.Children.Clear();

        // The cached notice is reused, so an install that is in progress keeps its state.
        if (sensors is { DriverInstalled: false })
            _content.Children.Add(_driverNotice ??= DriverNotice());

        if (!string.IsNullOrEmpty(sensors?.Error))
            _content.Children.Add(Notice(Severity.Warning, "Bazı ölçümler okunamadı: " + sensors.Error));

        // ---- Bulgular ----
        _content.Children.Add(SectionTitle("Bulgular", "\uE9D9"));
        // The "all good" row is only displayed. It is not added to _findings, so the score and the
        // saved report never see it.
        if (_findings.Count == 0)
            _content.Children.Add(FindingRow(new Finding(Severity.Good, "Genel", "Her şey yolunda görünüyor.", "Bilgisayarınızda dikkat gerektiren bir sorun bulunmadı.")));
        foreach (var finding in _findings)
            _content.Children.Add(FindingRow(finding));

        // ---- Donanım / sistem bilgileri ----
        var columns = new WrapPanel();

        // Each group becomes a 400-wide column. The WrapPanel places as many columns side by side
        // as the width allows.
        foreach (var group in groups)
        {
            var column = new StackPanel { Width = 400, Margin = new Thickness(0, 0, 16, 0) };
            column.Children.Add(SectionTitle(group.Title, group.Glyph));

            foreach (var item in group.Items)
                column.Children.Add(Card(item));

            columns.Children.Add(column);
        }

        _content.Children.Add(columns);

        // Fields the collector failed to read are listed together at the bottom in small text.
        if (snapshot.Errors.Count > 0)
            _content.Children.Add(new TextBlock { Text = "Okunamayan bilgiler: " + string.Join(" · ", snapshot.Errors), Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) });

        (_content.Parent as ScrollViewer)?.ScrollToVerticalOffset(scrollOffset);

        // Called here as well because the battery gauge depends on the snapshot that was just
        // drawn.
        UpdateLive();
    }

    /// <summary>
    /// Any severity not listed, including Good, falls back to the good brush.
    /// </summary>
    private static Brush BrushOf(Severity severity) => severity switch
    {
        Severity.Danger => DangerBrush,
        Severity.Warning => WarningBrush,
        Severity.Info => InfoBrush,
        _ => GoodBrush,
    };

    /// <summary>
    /// The same fallback as BrushOf: unlisted severities get the good glyph.
    /// </summary>
    private static string GlyphOf(Severity severity) => severity switch
    {
        Severity.Danger => "\uEA39",
        Severity.Warning => "\uE7BA",
        Severity.Info => "\uE946",
        _ => "\uE73E",
    };

    private static FrameworkElement SectionTitle(string text, string glyph)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 8) };
        row.Children.Add(new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 16, Foreground = Accent, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// The icon is docked left and the text fills the rest, with the finding's text in bold above
    /// its advice.
    /// </summary>
    private static FrameworkElement FindingRow(Finding finding)
    {
        var glyph = new TextBlock
        {
            Text = GlyphOf(finding.Severity),
            FontFamily = Icons,
            FontSize = 18,
            Foreground = BrushOf(finding.Severity),
            Margin = new Thickness(0, 1, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(glyph, Dock.Left);

        var text = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = finding.Text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = finding.Advice, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) },
            },
        };

        var panel = new DockPanel();
        panel.Children.Add(glyph);
        panel.Children.Add(text);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = panel,
        };
    }

    /// <summary>
    /// One CardParts per card, in creation order. The three fields below hold what the current body
    /// was built from.
    /// </summary>
    private readonly List<CardParts> _cards = [];
    private HealthSnapshot? _renderedSnapshot;
    private List<InfoGroup>? _renderedGroups;
    private (bool Driver, string? Error) _renderedNotices;

    /// <summary>Bir bilgi kartının değişebilen parçaları (bkz. Render).</summary>
    private sealed record CardParts(
        Border Border,
        TextBlock? Dot,
        List<TextBox> Values,
        TextBlock? Note);

    /// <summary>Tam yeniden çizim yerine yalnızca metinleri değiştirmek mümkün mü: düzenler birebir aynı mı?</summary>
    private static bool SameLayout(List<InfoGroup> a, List<InfoGroup> b)
    {
        // Compares structure only: group titles, glyphs, item and row counts, headings, row
        // labels, and whether a dot or a note is present. A value going from "45 °C" to "47 °C"
        // keeps the layout, but a new row or a note appearing forces a rebuild.
        if (a.Count != b.Count) return false;
        for (var g = 0; g < a.Count; g++)
        {
            var (ga, gb) = (a[g], b[g]);
            if (ga.Title != gb.Title || ga.Glyph != gb.Glyph || ga.Items.Count != gb.Items.Count) return false;
            for (var i = 0; i < ga.Items.Count; i++)
            {
                var (x, y) = (ga.Items[i], gb.Items[i]);
                if (x.Heading != y.Heading || x.Rows.Count != y.Rows.Count
                    || HasDot(x) != HasDot(y) || (x.Note is null) != (y.Note is null)) return false;
                for (var j = 0; j < x.Rows.Count; j++)
                    if (x.Rows[j].Item1 != y.Rows[j].Item1) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Assumes the card was built from an item with the same rows, which SameLayout has checked.
    /// Writing only the changed values leaves the other boxes, and any text selected in them,
    /// untouched.
    /// </summary>
    private static void UpdateCard(CardParts parts, InfoItem item)
    {
        for (var r = 0; r < item.Rows.Count; r++)
            if (parts.Values[r].Text != item.Rows[r].Item2) parts.Values[r].Text = item.Rows[r].Item2;
        if (parts.Dot is { } dot)
        {
            dot.Text = GlyphOf(item.Status);
            dot.Foreground = BrushOf(item.Status);
        }
        // A note block exists only if the item had a note when it was built, and SameLayout keeps
        // that presence unchanged.
        if (parts.Note is { } note && note.Text != item.Note) note.Text = item.Note ?? "";
        // Same border rule as Card: highlighted only for Warning or Danger.
        parts.Border.BorderBrush = item.Status is Severity.Warning or Severity.Danger ? BrushOf(item.Status) : Line;
    }

    /// <summary>
    /// A dot is shown when the status is not Good or the card has rows. So only a Good card with no
    /// rows has no dot.
    /// </summary>
    private static bool HasDot(InfoItem item) => item.Status != Severity.Good || item.Rows.Count > 0;

    /// <summary>
    /// Builds one card and registers its changeable parts in _cards. The order of calls must match
    /// the item order UpdateCard later walks.
    /// </summary>
    private FrameworkElement Card(InfoItem item)
    {
        var grid = new Grid();
        // Fixed 140-unit label column, with values taking the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var values = new List<TextBox>(item.Rows.Count);
        int row = 0;
        // The value boxes are collected in row order, so UpdateCard can index them by row number.
        foreach (var (label, value) in item.Rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var labelBlock = new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 2, 8, 2), TextWrapping = TextWrapping.Wrap };
            // Değerler kopyalanabilsin diye kenarsız, salt okunur TextBox.
            var valueBox = new TextBox
            {
                Text = value,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 2, 0, 2),
                TextWrapping = TextWrapping.Wrap,
            };

            Grid.SetRow(labelBlock, row);
            Grid.SetRow(valueBox, row);
            Grid.SetColumn(valueBox, 1);
            grid.Children.Add(labelBlock);
            grid.Children.Add(valueBox);
            values.Add(valueBox);
            row++;
        }

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        TextBlock? dot = null;
        if (HasDot(item))
        {
            dot = new TextBlock
            {
                Text = GlyphOf(item.Status),
                FontFamily = Icons,
                FontSize = 13,
                Foreground = BrushOf(item.Status),
                Margin = new Thickness(0, 2, 8, 0),
            };
            DockPanel.SetDock(dot, Dock.Left);
            header.Children.Add(dot);
        }
        header.Children.Add(new TextBlock { Text = item.Heading, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });

        var panel = new StackPanel { Children = { header, grid } };

        TextBlock? note = null;
        if (item.Note is { } noteText)
        {
            note = new TextBlock { Text = noteText, Foreground = Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(note);
        }

        // Warning and Danger cards get a border in their severity colour. All others use the
        // neutral line colour.
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = item.Status is Severity.Warning or Severity.Danger ? BrushOf(item.Status) : Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 10),
            Child = panel,
        };
        _cards.Add(new CardParts(border, dot, values, note));
        return border;
    }

    /// <summary>
    /// Creates two new frozen brushes on each call. The text colour follows the given severity.
    /// </summary>
    private static FrameworkElement Notice(Severity severity, string text) => new Border
    {
        Background = Frozen(Color.FromRgb(255, 248, 225)),
        BorderBrush = Frozen(Color.FromRgb(240, 213, 140)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(12, 8, 12, 8),
        Margin = new Thickness(0, 6, 0, 0),
        MaxWidth = 1100,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf(severity) },
    };

    /// <summary>
    /// Offers the driver install. Progress messages go to the status text. On error the button is
    /// re-enabled and a message box is shown. On success the sensors are restarted, and if that
    /// fails the sensor button is reset so the user can start it again.
    /// </summary>
    private FrameworkElement DriverNotice()
    {
        var status = new TextBlock { Foreground = Muted, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        var install = new Button { Content = "Sürücüyü kur", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
        install.Click += async (_, _) =>
        {
            install.IsEnabled = false;
            // A Progress created on the UI thread posts its callbacks back to that thread, so
            // setting status.Text here is done on the right thread.
            var error = await DriverInstaller.InstallAsync(new Progress<string>(s => status.Text = s));
            if (error is not null)
            {
                status.Text = "";
                install.IsEnabled = true;
                MessageBox.Show(Window.GetWindow(this), error, "Bilgisayar Sağlığı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            status.Text = "Kuruldu. Ölçümler yeniden başlatılıyor (Windows bir kez daha izin isteyecek)…";
            // A false result from Restart resets the sensor button, because its "measuring" state
            // would otherwise remain.
            if (!_sensors.Restart())
            {
                status.Text = "Kuruldu. Sıcaklıklar için \"Sıcaklıklar ve disk ayrıntıları\"na yeniden basın.";
                ResetSensorButton();
            }
        };

        var link = new Hyperlink(new Run("pawnio.eu")) { NavigateUri = new Uri("https://pawnio.eu/") };
        // Opens the address in the default browser through the shell. Handled stops any further
        // navigation handling.
        link.RequestNavigate += (_, e) =>
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        };
        var notice = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        notice.Inlines.Add(new Run("İşlemci sıcaklığı ve fan hızları için ücretsiz PawnIO sürücüsü gerekir (ekran kartı ve disk bilgileri onsuz da gelir). " +
                                          "\"Sürücüyü kur\" resmi kurulum dosyasını "));
        notice.Inlines.Add(link);
        notice.Inlines.Add(new Run(" adresinden indirir, imzasını denetler ve kurar."));

        var panel = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(install);
        actions.Children.Add(status);
        DockPanel.SetDock(actions, Dock.Right);
        panel.Children.Add(actions);
        panel.Children.Add(notice);

        return new Border
        {
            Background = Frozen(Color.FromRgb(255, 248, 225)),
            BorderBrush = Frozen(Color.FromRgb(240, 213, 140)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 6, 0, 0),
            MaxWidth = 1300,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = panel,
        };
    }

    /// <summary>
    /// Returns without a snapshot. The file is written as UTF-8 with a byte order mark. Only I/O
    /// and access errors are caught and shown, and any other exception propagates.
    /// </summary>
    private void SaveReport()
    {
        var snapshot = _snapshot;
        if (snapshot is null)
            return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Raporu kaydet",
            Filter = "Metin dosyası|*.txt",
            FileName = $"Bilgisayar sağlığı - {snapshot.ComputerName} - {snapshot.Taken:yyyy-MM-dd}.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns a nullable bool. Both cancel and null end here without saving.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;
        try
        {
            File.WriteAllText(dialog.FileName, HealthReport.Text(snapshot, _sensors.Latest, _findings), new UTF8Encoding(true));
            _host.SetStatus("Rapor kaydedildi: " + dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Window.GetWindow(this), "Rapor kaydedilemedi: " + ex.Message, "Bilgisayar Sağlığı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    #endregion

    /// <summary>Canlı şeritteki tek bir gösterge: başlık, büyük değer ve ince çubuk.</summary>
    private sealed class LiveGauge
    {
        /// <summary>
        /// The value text and the coloured fill. The grey track around the fill is built once and
        /// never changed.
        /// </summary>
        private readonly TextBlock _value;
        private readonly Border _bar;

        public LiveGauge(string title)
        {
            _value = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 1, 0, 3) };
            _bar = new Border { Height = 5, CornerRadius = new CornerRadius(2.5), HorizontalAlignment = HorizontalAlignment.Left };

            // Starts collapsed, so a gauge takes no space in the strip until its first Show.
            Panel = new StackPanel { Width = 190, Margin = new Thickness(0, 0, 16, 4), Visibility = Visibility.Collapsed };
            Panel.Children.Add(new TextBlock { Text = title, Foreground = Muted, FontSize = 11.5 });
            Panel.Children.Add(_value);
            Panel.Children.Add(new Border
            {
                Width = 170,
                Height = 5,
                CornerRadius = new CornerRadius(2.5),
                Background = Line,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = _bar,
            });
        }

        public StackPanel Panel { get; }

        /// <summary>
        /// The fraction is clamped to 0–1 before scaling to the 170-unit track, so 1.2 fills it
        /// completely and −0.1 leaves it empty. The text is only reassigned when it differs.
        /// </summary>
        public void Show(string value, double fraction, Brush color)
        {
            if (_value.Text != value)
                _value.Text = value;
            _bar.Width = Math.Clamp(fraction, 0, 1) * 170;
            _bar.Background = color;
            Panel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Collapsed rather than hidden, so the remaining gauges move up to fill the space.
        /// </summary>
        public void Hide() => Panel.Visibility = Visibility.Collapsed;
    }
}
