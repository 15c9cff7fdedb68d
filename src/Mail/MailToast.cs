/*
 * Shows a small borderless, topmost notification window at the bottom-right of the work area. Only
 * one is open at a time, tracked in the static _current. ShowMessage shows free text, while Show
 * sums up a list of new mail items, and both do nothing while notifications are muted. The toast
 * fades in and runs onClick and closes when clicked. It also closes on its own after a
 * seven-second tick, unless the mouse is over it.
 */
namespace Zenmetix.App.Modules.Mail;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

// Ekranin sag altinda beliren kisa bildirim.
public sealed class MailToast : Window
{
    /// <summary>
    /// Refers to the open toast, or null; each toast's Closed handler resets it.
    /// </summary>
    private static MailToast? _current;

    private MailToast(string title, string line1, string line2, Action onClick)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        // The toast appears without taking activation from the window the user is working in.
        ShowActivated = false;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        // Width is fixed and height follows the content, so the final size is only known after
        // layout.
        SizeToContent = SizeToContent.Height;
        Width = 360;
        Cursor = Cursors.Hand;

        Image icon = new()
        {
            Source = (ImageSource)Application.Current.FindResource("ZenmetixLogo"),
            Width = 36,
            Height = 36,
            VerticalAlignment = VerticalAlignment.Top,
        };
        StackPanel text = new()
        {
            Margin = new Thickness(12, 0, 0, 0),
            Children =
            {
                new TextBlock { Text = title, FontSize = 12, Foreground = Brushes.Gray },
                new TextBlock { Text = line1, FontWeight = FontWeights.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) },
                new TextBlock { Text = line2, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)), TextTrimming = TextTrimming.CharacterEllipsis },
            },
        };
        Button closeButton = new()
        {
            Content = "\uE711",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 9,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Width = 20,
            Height = 20,
        };
        closeButton.Click += (_, e) =>
        {
            e.Handled = true;
            Close();
        };

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1);
        Grid.SetColumn(closeButton, 2);
        grid.Children.Add(icon);
        grid.Children.Add(text);
        grid.Children.Add(closeButton);

        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 10, 12),
            Margin = new Thickness(10),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.30 },
            Child = grid,
        };

        // The callback runs before the window closes.
        MouseLeftButtonUp += (_, _) =>
        {
            onClick();
            Close();
        };

        // Positioning waits for Loaded because ActualWidth and ActualHeight are set by layout. For
        // example, with a work-area right edge of 1920 and ActualWidth 360, Left is 1552. The
        // 10-pixel Margin of the Border places the visible card 18 pixels from the edge.
        Loaded += (_, _) =>
        {
            Rect work = SystemParameters.WorkArea;
            Left = work.Right - ActualWidth - 8;
            Top = work.Bottom - ActualHeight - 8;
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        };

        // When the mouse is over the toast at a tick, the tick is skipped and the check repeats 7
        // seconds later. A toast hovered at 7 s and left at 10 s closes at 14 s.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(7) };
        timer.Tick += (_, _) =>
        {
            if (IsMouseOver)
            {
                return;
            }

            timer.Stop();
            Close();
        };
        timer.Start();
        // Stopping the timer on any close keeps a later tick from closing an already closed
        // window.
        Closed += (_, _) => timer.Stop();
    }

    public static void ShowMessage(string title, string line1, string line2, Action onClick)
    {
        if (Zenmetix.App.Core.NotificationSettings.Muted)
        {
            return;
        }

        // Close raises Closed, which clears _current, before the new toast is assigned.
        _current?.Close();
        _current = new(title, line1, line2, onClick);
        _current.Closed += (_, _) => _current = null;
        _current.Show();
    }

    public static void Show(IReadOnlyList<MailItem> items, Action<MailItem> open)
    {
        // An empty list returns before the existing toast is closed, so that toast stays open.
        if (items.Count == 0 || Zenmetix.App.Core.NotificationSettings.Muted)
        {
            return;
        }

        _current?.Close();
        MailItem first = items[0];
        // One item gives the heading "Yeni posta" and its subject as the second line. Four items
        // give "4 yeni posta" and the distinct senders among the first three items.
        string head = items.Count == 1 ? "Yeni posta" : $"{items.Count} yeni posta";
        string line2 = items.Count == 1
            ? first.DisplaySubject
            : string.Join(", ", items.Take(3).Select(i => i.Sender).Distinct());
        // Line one is the sender for a single item, or the first item's subject for several. A
        // click opens only the first item.
        _current = new(head, items.Count == 1 ? first.Sender : first.DisplaySubject, line2, () => open(first));
        _current.Closed += (_, _) => _current = null;
        _current.Show();
    }
}
