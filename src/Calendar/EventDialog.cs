using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenmetix.App.Modules.Mail;

namespace Zenmetix.App.Modules.Calendar;

/// <summary>
/// Etkinlik/toplantı penceresi: başlık, başlangıç-bitiş ya da tüm gün, konum, notlar,
/// katılımcılar, görüntülü toplantı, hatırlatıcı ve takvim (hesap). Verilen etkinliği yerinde
/// düzenler; Sil düğmesi DeleteRequested ile kapanır.
/// </summary>
public sealed class EventDialog : Window
{
    private static readonly (string Text, int Minutes)[] Reminders =
        [("Yok", -1), ("Başlarken", 0), ("5 dakika önce", 5), ("15 dakika önce", 15), ("30 dakika önce", 30), ("1 saat önce", 60), ("1 gün önce", 1440)];

    private readonly CalendarEvent _event;
    private readonly TextBox _title = new();
    private readonly DatePicker _startDate = new();
    private readonly TextBox _startTime = new() { Width = 60, Margin = new Thickness(6, 0, 0, 0) };
    private readonly DatePicker _endDate = new();
    private readonly TextBox _endTime = new() { Width = 60, Margin = new Thickness(6, 0, 0, 0) };
    private readonly CheckBox _allDay = new() { Content = "Tüm gün", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _location = new();
    private readonly TextBox _attendees = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _video = new() { Content = "Görüntülü toplantı (Zenmetix)", Margin = new Thickness(0, 6, 0, 0) };
    private readonly ComboBox _reminder = new() { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _account = new() { DisplayMemberPath = "Email" };
    private readonly TextBox _notes = new() { AcceptsReturn = true, Height = 90, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public EventDialog(CalendarEvent e, bool creating)
    {
        _event = e;
        Result = e;
        Title = creating ? "Yeni toplantı" : "Toplantı — " + e.Title;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        _title.Text = e.Title;
        var start = e.Start.LocalDateTime;
        var end = e.AllDay ? ICalendar.AllDayEnd(e).AddDays(-1) : e.End.LocalDateTime;
        _startDate.SelectedDate = start.Date;
        _startTime.Text = start.ToString("HH:mm");
        _endDate.SelectedDate = end.Date;
        _endTime.Text = e.End.LocalDateTime.ToString("HH:mm");
        _allDay.IsChecked = e.AllDay;
        _allDay.Checked += (_, _) => UpdateTimes();
        _allDay.Unchecked += (_, _) => UpdateTimes();
        _location.Text = e.Location;
        _notes.Text = e.Notes;
        _attendees.Text = string.Join("; ", e.Attendees.Select(a => a.Display));
        _video.IsChecked = e.VideoMeeting;
        _reminder.ItemsSource = Reminders.Select(r => r.Text).ToList();
        var reminder = Array.FindIndex(Reminders, r => r.Minutes == e.ReminderMinutes);
        _reminder.SelectedIndex = reminder >= 0 ? reminder : 3;
        var accounts = MailService.Shared.Accounts.ToList();
        _account.ItemsSource = accounts;
        _account.SelectedItem = accounts.FirstOrDefault(a => a.Id == e.AccountId) ?? accounts.FirstOrDefault();
        // An invitation received from someone else keeps its organizer, attendees and meeting room.
        _account.IsEnabled = _attendees.IsEnabled = _video.IsEnabled = e.IsOrganizer;
        UpdateTimes();

        var when = new StackPanel { Orientation = Orientation.Horizontal };
        when.Children.Add(_startDate); when.Children.Add(_startTime);
        when.Children.Add(new TextBlock { Text = "–", Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        when.Children.Add(_endDate); when.Children.Add(_endTime); when.Children.Add(_allDay);

        var form = new StackPanel { Margin = new Thickness(14) };
        foreach (var (label, element) in new (string?, UIElement)[]
        {
            ("Başlık", _title), ("Zaman", when), ("Konum", _location),
            ("Katılımcılar (e-posta adreslerini ; ile ayırın)", _attendees), (null, _video),
            ("Hatırlatıcı", _reminder), ("Takvim (davetler bu hesaptan gönderilir)", _account), ("Notlar", _notes),
        })
        {
            if (label is not null) form.Children.Add(new TextBlock { Text = label, Foreground = Brushes.DimGray, Margin = new Thickness(0, 8, 0, 2) });
            form.Children.Add(element);
        }
        form.Children.Add(_error);

        var buttons = new DockPanel { Margin = new Thickness(14, 4, 14, 14), LastChildFill = false };
        var save = new Button { Content = creating ? "Kaydet ve gönder" : "Kaydet", IsDefault = true, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 6, 0) };
        save.Click += (_, _) => Save();
        var cancel = new Button { Content = "Vazgeç", IsCancel = true, Padding = new Thickness(14, 4, 14, 4) };
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        if (!creating)
        {
            var delete = new Button { Content = "Sil", Padding = new Thickness(14, 4, 14, 4) };
            delete.Click += (_, _) =>
            {
                DeleteRequested = true;
                DialogResult = true;
            };
            DockPanel.SetDock(delete, Dock.Left);
            buttons.Children.Add(delete);
        }
        Content = new StackPanel { Children = { form, buttons } };
        Loaded += (_, _) => _title.Focus();
    }

    /// <summary>Düzenlenen etkinlik (kurucuya verilenin kendisi).</summary>
    public CalendarEvent Result { get; }

    /// <summary>Kullanıcı Sil'e bastı.</summary>
    public bool DeleteRequested { get; private set; }

    private void UpdateTimes() => _startTime.IsEnabled = _endTime.IsEnabled = _allDay.IsChecked != true;

    private void Save()
    {
        var allDay = _allDay.IsChecked == true;
        if (_startDate.SelectedDate is not { } startDay || _endDate.SelectedDate is not { } endDay)
        {
            _error.Text = "Başlangıç ve bitiş tarihini seçin.";
            return;
        }
        var timesOk = TryTime(_startTime.Text, out var startTime) & TryTime(_endTime.Text, out var endTime);
        if (!timesOk && !allDay)
        {
            _error.Text = "Saatleri SS:dd biçiminde yazın (ör. 09:30).";
            return;
        }
        var start = allDay ? startDay.Date : startDay.Date + startTime;
        // An all-day event ends at the midnight after its last day.
        var end = allDay ? endDay.Date.AddDays(1) : endDay.Date + endTime;
        if (end <= start)
        {
            _error.Text = "Bitiş başlangıçtan sonra olmalı.";
            return;
        }
        var attendees = new List<Attendee>();
        if (_event.IsOrganizer)
        {
            foreach (var token in _attendees.Text.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!MimeKit.MailboxAddress.TryParse(token, out var mailbox) || !mailbox.Address.Contains('@'))
                {
                    _error.Text = "Adres geçersiz: " + token;
                    return;
                }
                if (attendees.Any(a => a.Email.Equals(mailbox.Address, StringComparison.OrdinalIgnoreCase))) continue;
                // Known attendees keep their answers.
                attendees.Add(_event.Attendees.FirstOrDefault(a => a.Email.Equals(mailbox.Address, StringComparison.OrdinalIgnoreCase))
                    ?? new Attendee { Email = mailbox.Address, Name = mailbox.Name ?? "" });
            }
        }
        else attendees = _event.Attendees;

        // A new time or reminder is reminded again.
        var minutes = Reminders[Math.Max(0, _reminder.SelectedIndex)].Minutes;
        if (minutes != _event.ReminderMinutes || start != _event.Start.LocalDateTime) CalendarService.ResetReminder(_event);
        _event.Title = _title.Text.Trim();
        _event.AllDay = allDay;
        _event.Start = start;
        _event.End = end;
        _event.Location = _location.Text.Trim();
        _event.Notes = _notes.Text;
        _event.Attendees = attendees;
        _event.VideoMeeting = _video.IsChecked == true;
        _event.ReminderMinutes = minutes;
        if (_event.IsOrganizer && _account.SelectedItem is MailAccount account)
        {
            _event.AccountId = account.Id;
            _event.OrganizerEmail = account.Email;
            _event.OrganizerName = account.DisplayName;
        }
        DialogResult = true;
    }

    private static bool TryTime(string text, out TimeSpan time)
        => TimeSpan.TryParseExact(text.Trim(), ["h\\:mm", "hh\\:mm", "h\\.mm", "hh\\.mm"], CultureInfo.InvariantCulture, out time)
           && time < TimeSpan.FromDays(1);
}
