/*
 * A WPF control that starts an immediate video meeting and lists upcoming video meetings from the
 * calendar, with its whole visual tree built in code in the constructor. The start button runs
 * StartNowAsync, which validates the invitees and builds a one-hour event. It then creates the
 * meeting on the server, sends invitations, stores the event through CalendarService and joins it.
 * Refresh reloads the mail accounts each time the control becomes visible and then calls
 * RenderUpcoming. RenderUpcoming also runs, through the Dispatcher, whenever the calendar raises
 * Changed, and it rebuilds the list from the current events.
 */
using Zenmetix.App.Modules.Calendar;
using Zenmetix.App.Modules.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Meeting;

/// <summary>
/// Görüntülü toplantı ekranı: davetlilerle hemen bir toplantı başlatır ve takvimdeki
/// yaklaşan görüntülü toplantıları katılım düğmeleriyle listeler.
/// </summary>
public sealed class MeetingView : UserControl
{
    /// <summary>
    /// Muted is used for labels, hints and non-error status text, and Accent for the primary button
    /// and for meetings that are about to start.
    /// </summary>
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x00, 0x67, 0xC0));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
    private readonly CalendarService _calendar;
    private readonly TextBox _title;
    private readonly TextBox _invitees;
    /// <summary>
    /// Items are shown by their Email property. ItemsSource is only assigned in Refresh, so the
    /// list stays empty until the control is first shown.
    /// </summary>
    private readonly ComboBox _account;
    private readonly Button _start;
    private readonly TextBlock _startStatus;
    /// <summary>
    /// Holds one row per upcoming meeting. RenderUpcoming clears it and fills it again on every
    /// call.
    /// </summary>
    private readonly StackPanel _upcoming;

    public MeetingView(CalendarService calendar)
    {
        _calendar = calendar;
        Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF7));
        _title = Box();
        _title.Text = "Toplantı";
        _invitees = Box();
        _account = new ComboBox { Padding = new Thickness(6, 4, 6, 4), DisplayMemberPath = "Email" };
        _start = new Button
        {
            Content = "Başlat ve davetleri gönder",
            Padding = new Thickness(16, 7, 16, 7),
            FontWeight = FontWeights.SemiBold,
            Background = Accent,
            Foreground = Brushes.White,
            BorderBrush = Accent,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0),
        };
        _start.Click += async (_, _) => await StartNowAsync();
        _startStatus = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _upcoming = new StackPanel();

        var body = new StackPanel
        {
            Margin = new Thickness(32, 24, 32, 24),
            MaxWidth = 760,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        body.Children.Add(new TextBlock { Text = "Görüntülü toplantı", FontSize = 24, FontWeight = FontWeights.SemiBold });
        body.Children.Add(new TextBlock
        {
            Text = "Davet ettiğiniz kişilere e-postayla toplantı talebi gider; daveti Zenmetix'da kabul eden, davet postasından ya da takvimden katılır. Yalnızca davet edilenler ve yalnızca Zenmetix'dan katılabilir. Toplantılar kaydedilmez; bir toplantıya en fazla 20 kişi katılabilir, günde toplam 3 saat toplantı yapabilirsiniz.",
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 16),
        });
        body.Children.Add(Card("Hemen toplantı başlat", new StackPanel
        {
            Children =
            {
                Label("Başlık"), _title,
                Label("Davet edilecekler (e-posta adreslerini ; ile ayırın)"), _invitees,
                Label("Davetler bu hesaptan gönderilir"), _account,
                _start, _startStatus,
            },
        }));
        body.Children.Add(Card("Takvimdeki görüntülü toplantılar", _upcoming));
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };

        // BeginInvoke queues the rebuild on the control's dispatcher, so _upcoming is only touched
        // on the UI thread.
        _calendar.Changed += (_, _) => Dispatcher.BeginInvoke(RenderUpcoming);
        // Accounts and the list are reloaded on every change to visible, not in the constructor.
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
    }

    private static TextBox Box() => new() { Padding = new Thickness(6, 4, 6, 4) };

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Muted,
        FontSize = 12,
        Margin = new Thickness(0, 8, 0, 3),
    };

    private static Button SmallButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(12, 4, 12, 4),
        Cursor = System.Windows.Input.Cursors.Hand,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
    };

    private static Border Card(string title, UIElement body) =>
        new()
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE2, 0xE2)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(18, 14, 18, 16),
            Margin = new Thickness(0, 0, 0, 14),
            Child = new StackPanel { Children = { new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) }, body } },
        };

    /// <summary>
    /// The account choice is kept in this priority order: the account already selected if its Id is
    /// still present, otherwise the one matching Settings.LastMeetingAccountId, otherwise the first
    /// account, otherwise null.
    /// </summary>
    private void Refresh()
    {
        try
        {
            var mail = MailService.Shared;
            // The snapshot lets the Count checks and the three lookups all work on the same list.
            var accounts = mail.Accounts.ToList();
            var current = _account.SelectedItem as MailAccount;
            _account.ItemsSource = accounts;
            _account.SelectedItem = accounts.FirstOrDefault(a => a.Id == current?.Id)
                ?? accounts.FirstOrDefault(a => a.Id == mail.Settings.LastMeetingAccountId)
                ?? accounts.FirstOrDefault();
            _start.IsEnabled = accounts.Count > 0;
            if (accounts.Count == 0)
                Status(_startStatus, "Toplantı düzenlemek için önce E-posta bölümünde bir hesap ekleyin.", false);
        }
        catch (Exception) { }
        RenderUpcoming();
    }

    private static void Status(TextBlock block, string text, bool error)
    {
        block.Text = text;
        block.Foreground = error ? ErrorBrush : Muted;
    }

    /// <summary>Toplantı önce toplantı sunucusunda oluşturulur, sonra davetler gönderilir,
    /// etkinlik takvime eklenir ve toplantıya katılınır.</summary>
    private async Task StartNowAsync()
    {
        if (_account.SelectedItem is not MailAccount account)
        {
            Status(_startStatus, "Toplantı düzenlemek için E-posta bölümünde bir hesap ekleyin.", true);
            return;
        }
        var attendees = new List<Attendee>();
        foreach (var token in _invitees.Text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // One invalid token stops the whole start with an error, before anything is created or
            // sent.
            if (!MimeKit.MailboxAddress.TryParse(token, out var mailbox) || !mailbox.Address.Contains('@'))
            {
                Status(_startStatus, $"Adres geçersiz: {token}", true);
                return;
            }
            if (!attendees.Any(a => a.Email.Equals(mailbox.Address, StringComparison.OrdinalIgnoreCase)) &&
                !mailbox.Address.Equals(account.Email, StringComparison.OrdinalIgnoreCase))
                attendees.Add(new Attendee { Email = mailbox.Address, Name = mailbox.Name ?? "" });
        }
        var now = DateTime.Now;
        // Only the seconds are removed, and milliseconds remain: 14:05:37.250 becomes
        // 14:05:00.250, and End is 15:05:00.250.
        var start = now.AddSeconds(-now.Second);
        var newEvent = new CalendarEvent
        {
            Title = _title.Text.Trim().Length > 0 ? _title.Text.Trim() : "Toplantı",
            Start = start,
            End = start.AddHours(1),
            AccountId = account.Id,
            OrganizerEmail = account.Email,
            OrganizerName = account.DisplayName,
            Attendees = attendees,
            VideoMeeting = true,
            ReminderMinutes = -1,
        };
        // The button is disabled and a busy cursor is shown for the whole sequence, and the
        // finally block restores both on success or failure.
        _start.IsEnabled = false;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.AppStarting;
        try
        {
            Status(_startStatus, "Toplantı açılıyor…", false);
            // The meeting must exist on the server before invitations go out. If this throws,
            // nothing is sent or stored.
            await MeetingClient.SyncAsync(newEvent);
            if (attendees.Count > 0)
            {
                Status(_startStatus, "Davetler gönderiliyor…", false);
                // Invitations are sent only when there are attendees. If sending fails, the event
                // is not added to the calendar.
                await Invitations.SendChangesAsync(newEvent, null);
            }
            _calendar.Upsert(newEvent);
            Status(_startStatus, attendees.Count > 0 ? $"Toplantı açıldı; {attendees.Count} kişiye davet gönderildi." : "Toplantı açıldı.", false);
            // The invitee box is cleared only after the event has been stored, so a failed attempt
            // keeps the typed addresses for a retry.
            _invitees.Text = "";
            await MeetingLinks.JoinAsync(newEvent);
        }
        catch (Exception ex)
        {
            // MeetingServerException messages are shown as they are, and every other exception
            // goes through AccountDialog.FriendlyError.
            Status(_startStatus, "Toplantı başlatılamadı: " + (ex is MeetingServerException ? ex.Message : AccountDialog.FriendlyError(ex)), true);
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            _start.IsEnabled = true;
        }
    }

    /// <summary>Önümüzdeki 7 günün, henüz bitmemiş ve reddedilmemiş görüntülü toplantıları.
    /// Katıl düğmesi, başlamasına 10 dakikadan az kalanlarda dolgun renkle öne çıkar.</summary>
    private void RenderUpcoming()
    {
        _upcoming.Children.Clear();
        var now = DateTimeOffset.Now;
        // Meetings still in progress are kept, because the check is on End rather than Start. A
        // meeting that started 20 minutes ago and ends in 40 is listed.
        var upcoming = _calendar.Events
            .Where(e => !e.Cancelled && e.MyResponse != "declined" && e.End > now && e.Start < now.AddDays(7) && MeetingLinks.Has(e))
            .OrderBy(e => e.Start)
            .ToList();
        if (upcoming.Count == 0)
        {
            _upcoming.Children.Add(new TextBlock
            {
                Text = "Önümüzdeki 7 günde görüntülü toplantı yok. Takvimde toplantı oluştururken \"Görüntülü toplantı\" kutusunu işaretleyin.",
                Foreground = Muted,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
            return;
        }
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        foreach (var e in upcoming)
        {
            var local = e.Start.LocalDateTime;
            // True for any meeting starting within the next 10 minutes, including ones that have
            // already started. Those get the filled button and accent text.
            var soon = e.Start <= now.AddMinutes(10);
            // Dates other than today or tomorrow use Turkish culture, for example "5 Mart Salı".
            string day = local.Date == DateTime.Today ? "Bugün"
                : local.Date == DateTime.Today.AddDays(1) ? "Yarın"
                : local.ToString("d MMMM dddd", culture);
            var join = SmallButton("Katıl");
            if (soon)
            {
                join.Background = Accent;
                join.Foreground = Brushes.White;
                join.BorderBrush = Accent;
            }
            // The join task is started and not awaited, so the click handler returns at once.
            join.Click += (_, _) => _ = MeetingLinks.JoinAsync(e);
            var people = e.IsOrganizer
                ? $"{e.Attendees.Count} davetli"
                : "Düzenleyen: " + (e.OrganizerName.Length > 0 ? e.OrganizerName : e.OrganizerEmail);
            // When MeetingLinks.Parse cannot read the URL, the row is marked as belonging to
            // another program, but it keeps its join button.
            var other = MeetingLinks.Parse(e.MeetingUrl) is null ? " · başka program" : "";
            var text = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = e.Title.Length > 0 ? e.Title : "(başlıksız)", FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = $"{day}, {e.TimeText} · {people}{other}{(soon && e.Start <= now ? " · sürüyor" : "")}", Foreground = soon ? Accent : Muted, FontSize = 12 },
                },
            };
            // The button is added first and docked right. Because a DockPanel fills its last child
            // by default, the text takes the remaining width.
            DockPanel.SetDock(join, Dock.Right);
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 4) };
            row.Children.Add(join);
            row.Children.Add(text);
            _upcoming.Children.Add(row);
        }
    }
}
