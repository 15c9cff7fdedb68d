/*
 * Shows an incoming call as a small borderless popup in the bottom-right of the screen, and can
 * loop a ringtone built in memory. Show tracks one popup in _current: it finishes any earlier
 * popup as missed, opens the new one, then starts its timeout and, if asked, the ringer. Answer,
 * decline, Escape and the timeout all go through Finish. Finish drops the missed callback and
 * stops the timer before closing, so a handled popup cannot later report a missed call. Closing
 * stops the ringer and clears _current. TestMode keeps the popup off-screen and unfocused, and
 * never starts the ringer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Zenmetix.App.Modules.Chat;

public static class CallRinger
{
    /// <summary>
    /// One player is shared by every caller; a non-null value means the tone is playing.
    /// </summary>
    private static System.Media.SoundPlayer? _player;
    /// <summary>
    /// The WAV bytes are built on first use and reused for later rings.
    /// </summary>
    private static byte[]? _tone;

    public static void Start()
    {
        // Start does nothing while already ringing, so overlapping calls do not stack sounds.
        if (_player != null) return;
        try
        {
            _player = new System.Media.SoundPlayer(new MemoryStream(_tone ??= Ringtone()));
            _player.PlayLooping();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            // On these failures the player is dropped, so IsRinging stays false and a later Start
            // tries again.
            _player = null;
        }
    }

    public static void Stop()
    {
        if (_player == null) return;
        _player.Stop();
        // The player was built over a MemoryStream that nothing else holds, so that stream is
        // disposed here too.
        _player.Stream?.Dispose();
        _player.Dispose();
        _player = null;
    }

    public static bool IsRinging => _player != null;

    /// <summary>Kısa akor arpejinden oluşan, 16 bit mono PCM WAV zil sesi.</summary>
    internal static byte[] Ringtone()
    {
        // Each tone or pause becomes (int)(rate × seconds) samples, so 0.17 s gives 3748 samples
        // (3748.5 truncated).
        const int rate = 22050;
        double[] chord = { 880, 1108.73, 1318.51 };
        var samples = new List<short>();

        void Tone(double frequency, double seconds)
        {
            int count = (int)(rate * seconds);
            for (int i = 0; i < count; i++)
            {
                double t = i / (double)rate;
                // Gain rises linearly over the first 8 ms and then decays exponentially, so each
                // note sounds struck.
                double envelope = Math.Min(1, t / 0.008) * Math.Exp(-t * 7.5);
                // Adds the fundamental to its second and third harmonics, weighted 0.25 and 0.08.
                double wave = Math.Sin(2 * Math.PI * frequency * t)
                    + 0.25 * Math.Sin(4 * Math.PI * frequency * t)
                    + 0.08 * Math.Sin(6 * Math.PI * frequency * t);
                // The three terms sum to at most 1.33 in magnitude, so dividing by 1.33 keeps the
                // wave within ±1. The 0.42 factor then keeps peaks near 13,760, well inside the
                // short range.
                samples.Add((short)(wave / 1.33 * envelope * 0.42 * short.MaxValue));
            }
        }

        void Silence(double seconds) => samples.AddRange(new short[(int)(rate * seconds)]);

        // Plays two rounds, each of the three chord notes at 0.17 s, one note an octave above the
        // top chord tone for 0.32 s and a 0.12 s pause. Then 1.1 s of silence follows, making
        // about 3 seconds per loop.
        for (int round = 0; round < 2; round++)
        {
            foreach (double frequency in chord) Tone(frequency, 0.17);
            Tone(chord[2] * 2, 0.32);
            Silence(0.12);
        }
        Silence(1.1);

        // Writes a standard RIFF/WAVE header and then the samples. BinaryWriter is little-endian,
        // as the format requires.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        int dataSize = samples.Count * 2;
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 4 bytes of WAVE, 24 of the fmt chunk
        // and 8 of the data chunk header, plus the sample bytes.
        writer.Write(36 + dataSize);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);   // PCM
        writer.Write((short)1);   // mono
        writer.Write(rate);
        writer.Write(rate * 2);   // bayt hızı
        writer.Write((short)2);   // blok hizası
        writer.Write((short)16);  // örnek başına bit
        writer.Write("data"u8);
        writer.Write(dataSize);
        foreach (short sample in samples) writer.Write(sample);
        writer.Flush();
        return stream.ToArray();
    }
}

/// <summary>Teams/WhatsApp-tarzı köşe penceresi: arayan, zil, cevapla / reddet ve zaman aşımı.</summary>
public sealed class IncomingCallWindow : Window
{
    /// <summary>
    /// Holds the popup on screen, if any; Show replaces it and Closed clears it.
    /// </summary>
    private static IncomingCallWindow? _current;
    private readonly System.Windows.Threading.DispatcherTimer _timeout = new();
    private readonly bool _ring;
    /// <summary>
    /// Cleared by Finish, so neither the timeout nor a later Show can report a missed call for a
    /// handled popup.
    /// </summary>
    private Action? _onMissed;
    internal static bool TestMode { get; set; }
    internal bool Rings => _ring;
    internal static IncomingCallWindow? Current => _current;
    internal string CallerName { get; }

    private IncomingCallWindow(string caller, string subtitle, bool ring, TimeSpan timeout, Action? onAnswer, Action? onDecline, Action? onMissed)
    {
        CallerName = caller;
        _ring = ring;
        _onMissed = onMissed;
        Title = caller + " arıyor";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF allows transparency only with WindowStyle.None. With a transparent background, only
        // the rounded card and its shadow are visible.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // Takes the uppercase first letters of at most two words, so "ab cd ef" gives "AC".
        // RemoveEmptyEntries keeps w[0] valid, and a blank caller leaves the avatar empty.
        var initials = string.Concat(caller.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(w => char.ToUpper(w[0])));

        var avatar = new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(26),
            Background = Accent,
            Child = new TextBlock
            {
                Text = initials,
                Foreground = Brushes.White,
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var texts = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Width = 210 };
        texts.Children.Add(new TextBlock { Text = caller, FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        texts.Children.Add(new TextBlock { Text = subtitle, Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(avatar);
        header.Children.Add(texts);

        var answer = CallButton("\uE717", "Cevapla", Green);
        var decline = CallButton("\uE778", "Reddet", Red);
        // Both buttons, like Escape, close through Finish with their own callback.
        answer.Click += (_, _) => Finish(onAnswer);
        decline.Click += (_, _) => Finish(onDecline);
        var buttons = new UniformGrid2(answer, decline) { Margin = new Thickness(0, 14, 0, 0) };

        var body = new StackPanel();
        body.Children.Add(header);
        body.Children.Add(buttons);

        // The 12-pixel margin leaves room inside the transparent window for the drop shadow.
        Content = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 16, 18, 16),
            Margin = new Thickness(12),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDD, 0xDD, 0xDD)),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.3 },
            Child = body,
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Finish(onDecline);
        };

        _timeout.Interval = timeout;
        // Reads _onMissed when the tick fires, so a value cleared by Finish is respected.
        _timeout.Tick += (_, _) => Finish(_onMissed);

        // ActualWidth and ActualHeight are known only after layout, so the position is set on
        // Loaded. It sits 8 pixels in from the work area's bottom-right corner.
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = TestMode ? -20000 : area.Right - ActualWidth - 8;
            Top = TestMode ? 0 : area.Bottom - ActualHeight - 8;
        };

        Closed += (_, _) =>
        {
            // Runs on every close, whether or not it came through Finish. CallRinger.Stop does
            // nothing if no ringer started, and the _current check leaves a newer popup
            // registered.
            _timeout.Stop();
            if (_ring) CallRinger.Stop();
            if (_current == this) _current = null;
        };
    }

    /// <summary>
    /// The callback runs only after the window has closed and its timer has stopped.
    /// </summary>
    private void Finish(Action? action)
    {
        _onMissed = null;
        _timeout.Stop();
        Close();
        action?.Invoke();
    }

    public static void Show(string caller, string subtitle, bool ring, TimeSpan timeout, Action? onAnswer, Action? onDecline, Action? onMissed)
    {
        var previous = _current;
        // The argument is read before Finish clears the field, so the replaced popup reports a
        // missed call. Its close also stops the ringer, which is why the new ringer starts only
        // afterwards.
        previous?.Finish(previous._onMissed);

        var window = new IncomingCallWindow(caller, subtitle, ring, timeout, onAnswer, onDecline, onMissed);
        _current = window;
        if (TestMode)
        {
            // Set before Show so the window never appears on screen; ShowActivated false keeps it
            // from taking focus.
            window.Left = -20000;
            window.ShowActivated = false;
        }
        window.Show();
        // The timeout starts only after the window is shown.
        window._timeout.Start();
        if (ring && !TestMode) CallRinger.Start();
    }

    /// <summary>
    /// Places an icon glyph beside the label; the font list falls back to the second named font.
    /// </summary>
    private static Button CallButton(string glyph, string text, Brush color)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold });

        return new Button
        {
            Content = content,
            Background = color,
            Foreground = Brushes.White,
            BorderBrush = color,
            Padding = new Thickness(14, 8, 14, 8),
            Cursor = Cursors.Hand,
        };
    }

    /// <summary>
    /// Frozen brushes are read-only, so every popup can share them, even across threads.
    /// </summary>
    private static Brush Frozen(System.Windows.Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static readonly Brush Green = Frozen(System.Windows.Media.Color.FromRgb(0x10, 0x7C, 0x41));
    private static readonly Brush Red = Frozen(System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C));
    private static readonly Brush Accent = Frozen(System.Windows.Media.Color.FromRgb(0x4F, 0x46, 0xE5));

    /// <summary>
    /// Makes two equal star columns with a fixed 10-pixel gap between them; the left element stays
    /// in column 0 by default.
    /// </summary>
    private sealed class UniformGrid2 : Grid
    {
        public UniformGrid2(UIElement left, UIElement right)
        {
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            ColumnDefinitions.Add(new ColumnDefinition());
            SetColumn(right, 2);
            Children.Add(left);
            Children.Add(right);
        }
    }
}
