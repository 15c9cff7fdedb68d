using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Zenmetix.App.Modules.Calendar;

namespace Zenmetix.App.Modules.Meeting;

/// <summary>
/// Meeting window: hosts the local meeting page in a WebView2 and answers its messages. While in a
/// meeting, leaving or minimizing the window turns it into a compact always-on-top strip. Only the
/// local page gets microphone, camera and autoplay permission.
/// </summary>
public sealed class MeetingWindow : Window
{
    private const string VirtualHost = "toplanti.zenmetix";

    // The minimized size — big enough to read the person on screen, small enough to sit in a corner.
    private const double CompactWidth = 300;
    private const double CompactHeight = 400;

    private static Task<CoreWebView2Environment>? _environment;
    private static MeetingWindow? _current;

    private readonly CalendarEvent _event;
    private readonly WebView2 _view = new();
    private readonly Border _compactBar;

    private bool _compact;
    private bool _inMeeting;
    private bool _closing;   // actually closing (user close / meeting ended) — let Closing through
    // The standard window the user had before the strip took over; restored when they come back.
    private Rect _normalBounds;
    private WindowState _normalState;
    private readonly DockPanel _root = new();

    /// <summary>
    /// One meeting at a time: while a window is open, it is brought back to full size instead of
    /// opening another one.
    /// </summary>
    public static void Open(CalendarEvent e)
    {
        // The pattern copies _current into a local, so ShowFull runs on the window that was open
        // at the moment of the check.
        if (_current is { } open)
        {
            open.ShowFull();
            return;
        }
        _current = new MeetingWindow(e);
        _current.Show();
    }

    private MeetingWindow(CalendarEvent e)
    {
        _event = e;
        // An empty title falls back to a generic name, so the caption never starts with the
        // separator.
        Title = (e.Title.Length > 0 ? e.Title : "Toplantı") + " — Zenmetix toplantı";
        Width = 1180;
        Height = 760;
        MinWidth = 260;
        MinHeight = CompactWidth;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x15, 0x16, 0x1b));
        Icon = new BitmapImage(new Uri("pack://application:,,,/Zenmetix.App;component/Assets/zenmetix.ico"));

        _compactBar = BuildCompactBar();
        _compactBar.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(_compactBar, Dock.Top);
        _root.Children.Add(_compactBar);

        _root.Children.Add(new Grid
        {
            Children =
            {
                new System.Windows.Controls.TextBlock
                {
                    Text = "Toplantı açılıyor…",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 16,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                },
                _view,
            },
        });
        Content = _root;

        Loaded += async (_, _) => await StartAsync();
        // Deactivated fires before the new foreground window is settled. Queuing at Background
        // priority lets GetForegroundWindow report where focus actually went.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(new Action(MaybeCompact),
            System.Windows.Threading.DispatcherPriority.Background); // let focus settle first
        StateChanged += (_, _) =>
        {
            // Minimizing during a meeting turns the window into the strip instead.
            if (WindowState == WindowState.Minimized && _inMeeting && !_closing)
            {
                // The window is put back to Normal before EnterCompact reads WindowState. That way
                // _normalState is Normal, not Minimized, and returning restores a usable window.
                WindowState = WindowState.Normal;
                EnterCompact();
            }
        };
        // The flag is set before the window goes away, so a StateChanged or a queued MaybeCompact
        // during closing does not turn the window into the strip.
        Closing += (_, _) => _closing = true;
        Closed += (_, _) =>
        {
            _view.Dispose();
            // Clearing the slot lets the next Open create a fresh window instead of reviving the
            // closed one.
            _current = null;
        };
    }

    private async Task StartAsync()
    {
        var uiFolder = Path.Combine(AppContext.BaseDirectory, "Toplanti");
        try
        {
            // A lost/absent page file surfaces as an inscrutable network error otherwise.
            if (!File.Exists(Path.Combine(uiFolder, "toplanti.html")))
                throw new FileNotFoundException("Toplantı ekranı dosyaları bulunamadı; Zenmetix'yu yeniden kurun.", uiFolder);
            // A profile of its own for the meeting page.
            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenmetix", "WebView2-Toplanti");
            // The environment task is static, so every meeting window after the first reuses the
            // same WebView2 profile and browser process instead of creating another.
            _environment ??= CoreWebView2Environment.CreateAsync(null, userData);
            await _view.EnsureCoreWebView2Async(await _environment);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Toplantı penceresi açılamadı: " + ex.Message,
                "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Error);
            // Nothing else is wired up after a failure, so no messages or permissions are handled
            // by a window that is closing.
            Close();
            return;
        }

        var core = _view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        // Deny stops pages from other origins from loading files in the mapped folder. Our page
        // still navigates to it directly.
        core.SetVirtualHostNameToFolderMapping(VirtualHost, uiFolder, CoreWebView2HostResourceAccessKind.Deny);
        core.PermissionRequested += OnPermissionRequested;
        // Pop-up windows are swallowed, so the page can never open a second browser window.
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.WebMessageReceived += OnMessage;
        core.Navigate($"https://{VirtualHost}/toplanti.html");
    }

    // Only the local meeting page gets microphone, camera and autoplay; every other request is refused.
    private static void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // e.Uri is the page the WebView2 is on; ours alone gets these rights.
        var fromUs = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
            && uri.Host.Equals(VirtualHost, StringComparison.OrdinalIgnoreCase);
        // && binds looser than the is pattern, so this reads as fromUs && (kind is Microphone,
        // Camera or Autoplay). Any other page or permission kind is denied.
        e.State = fromUs && e.PermissionKind is
            CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera
            or CoreWebView2PermissionKind.Autoplay
            ? CoreWebView2PermissionState.Allow
            : CoreWebView2PermissionState.Deny;
        // Marking the request handled applies the decision without showing WebView2's own prompt.
        e.Handled = true;
    }

    // ---------- page → host ----------

    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string type;
        string? identity = null;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            // A missing "t" property or a non-object root throws. The catch below then drops the
            // message silently.
            type = doc.RootElement.GetProperty("t").GetString() ?? "";
            if (doc.RootElement.TryGetProperty("kimlik", out var kimlik) && kimlik.ValueKind == JsonValueKind.String)
                identity = kimlik.GetString();
        }
        catch (Exception) { return; }

        switch (type)
        {
            case "hazir":                   // the page is ready and asks for the join details
                await ConnectAsync();
                break;
            case "katildi":                 // in the meeting now
                _inMeeting = true;
                break;
            case "toplanti-bitti":
                // The meeting is over: no more compacting, and the full window comes back.
                _inMeeting = false;
                ShowFull();
                break;
            case "ayrildi":                 // left the meeting; closing disposes the view
                Close();
                break;
            case "sessize":                 // the host mutes everyone, or one picked person
                await MuteAsync(identity);
                break;
        }
    }

    private async Task MuteAsync(string? identity)
    {
        try
        {
            var muted = await MeetingClient.MuteAsync(_event, identity);
            // Zero muted gets its own text first. Otherwise a null identity means everyone was
            // targeted, and the count is shown.
            Post(new { t = "bilgi", mesaj = muted == 0
                ? "Mikrofonu açık katılımcı yok."
                : identity is null ? $"{muted} katılımcının mikrofonu kapatıldı." : "Katılımcının mikrofonu kapatıldı." });
        }
        catch (MeetingServerException ex)
        {
            Post(new { t = "bilgi", mesaj = ex.Message });
        }
    }

    private async Task ConnectAsync()
    {
        try
        {
            var info = await MeetingClient.ConnectAsync(_event);
            Post(new { t = "baslat", info });
        }
        catch (MeetingServerException ex)
        {
            Post(new { t = "hata", mesaj = ex.Message });
        }
    }

    /// <summary>
    /// Before CoreWebView2 exists, the null-conditional drops the message instead of throwing. The
    /// Web defaults give camelCase names, so the page receives "t", "mesaj", "acik" and "info" as
    /// written.
    /// </summary>
    private void Post(object message) =>
        _view.CoreWebView2?.PostWebMessageAsJson(
            JsonSerializer.Serialize(message, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    private const uint GaRootOwner = 3;

    /// <summary>The strip: a thin bar with the meeting title and a button back to the full window.
    /// The window has no caption in compact mode, so the bar drags it via DragMove.</summary>
    private Border BuildCompactBar()
    {
        var label = new TextBlock
        {
            Text = "Zenmetix toplantı",
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 12,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var activate = new Button
        {
            Content = "\uE740",           // full-screen icon: back to the whole meeting
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 13,
            Width = 34,
            Foreground = System.Windows.Media.Brushes.White,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Toplantı penceresine dön",
        };
        activate.Click += (_, _) => ShowFull();
        DockPanel.SetDock(activate, Dock.Right);

        var bar = new Border
        {
            Height = 28,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x24, 0x25, 0x2e)),
            Cursor = System.Windows.Input.Cursors.SizeAll,
            ToolTip = "Sürükleyerek taşıyın; çift tıklayınca toplantı penceresine döner.",
            Child = new DockPanel { Children = { activate, label } },
        };
        // The whole strip drags; a double click brings the full window back.
        bar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) ShowFull(); else DragMove();
        };
        return bar;
    }

    /// <summary>The user left the window during a meeting → shrink to a small always-on-top strip
    /// in the corner.</summary>
    private void MaybeCompact()
    {
        // IsVisible guards against a queued MaybeCompact that runs after the window was hidden or
        // closed.
        if (_compact || !_inMeeting || _closing || !IsVisible) return;
        // Focus that went nowhere, stayed here or moved to a window owned by this one (menus,
        // pickers) doesn't count as leaving.
        var handle = new WindowInteropHelper(this).Handle;
        var foreground = GetForegroundWindow();
        // Owned windows such as menus, pickers and message boxes have this window as their root
        // owner. Focus moving to them is not counted as leaving.
        if (foreground == IntPtr.Zero || foreground == handle
            || GetAncestor(foreground, GaRootOwner) == handle) return;
        EnterCompact();
    }

    private void EnterCompact()
    {
        if (_compact) return;
        // The flag is set before any property change, so a StateChanged raised by these changes
        // cannot re-enter.
        _compact = true;

        // Remember the standard window so coming back restores it exactly. A maximized window is
        // restored first so its normal bounds are the ones kept.
        _normalState = WindowState;
        // A maximized window's Left, Top, Width and Height describe the maximized frame. Restoring
        // first makes _normalBounds hold the normal-size rectangle.
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
        _normalBounds = new Rect(Left, Top, Width, Height);

        var work = SystemParameters.WorkArea;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        // The strip stays in the taskbar, so the user can still reach the meeting from there while
        // it floats in the corner.
        ShowInTaskbar = true;
        Width = CompactWidth;
        Height = CompactHeight;
        // With a work area of 1920×1040 the strip lands at Left 1920 − 300 − 16 = 1604 and Top
        // 1040 − 400 − 16 = 624. That is a 16-pixel margin from the bottom-right corner.
        Left = work.Right - CompactWidth - 16;
        Top = work.Bottom - CompactHeight - 16;
        _compactBar.Visibility = Visibility.Visible;
        Post(new { t = "kompakt", acik = true });
    }

    private void ShowFull()
    {
        if (_compact)
        {
            _compact = false;
            Topmost = false;                      // a full window doesn't float above everything
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            _compactBar.Visibility = Visibility.Collapsed;
            Left = _normalBounds.Left;
            Top = _normalBounds.Top;
            Width = _normalBounds.Width;
            Height = _normalBounds.Height;
            // The state is set after the bounds, so a window that was maximized maximizes again,
            // and un-maximizing later returns to the saved rectangle.
            WindowState = _normalState;
            Post(new { t = "kompakt", acik = false });
        }
        // Activate also runs when the window is not compact, so a second Open brings the existing
        // full window to the front.
        Activate();
    }
}
