/*
 * Combines mail, calendar and meeting views into one shell and binds keyboard shortcuts whose
 * target depends on which section is on screen. Initialize must run before any command executes,
 * because the view fields are only assigned there. It also wires calendar reminders to toasts,
 * hooks the shared mail service for new-mail toasts, and starts a delayed full sync followed by
 * push. If the mail service cannot be opened, the calendar and meeting parts still work, but the
 * mail wiring after that point is skipped.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Zenmetix.App.Core;
using Zenmetix.App.Modules.Calendar;
using Zenmetix.App.Modules.Meeting;

namespace Zenmetix.App.Modules.Mail;

/// <summary>E-posta modülü: postalar, takvim ve toplantı tek çatıda —
/// orta alanda seçili bölüm, sağda toplantı paneli.</summary>
public sealed class MailModule : IModule
{
    /// <summary>
    /// Assigned in Initialize; the commands dereference these without null checks, so they assume
    /// Initialize has run.
    /// </summary>
    private MailView _view = null!;
    private CalendarView _calendar = null!;
    private MailShell _shell = null!;
    /// <summary>
    /// Stays null when MailService.Shared throws, which is why UpdateStatus checks it.
    /// </summary>
    private MailService? _service;

    public string Name => "E-posta";
    public string Description => "Gmail, Outlook ve şirket e-postalarınız ve takviminiz bir arada: postaları okuyun, yazın; toplantı planlayıp davet gönderin.";
    public string IconGlyph => "\uE715";

    public FrameworkElement View => _shell;

    /// <summary>
    /// A new list is built on each read. Ctrl+1..3 switch sections and Ctrl+Alt+1..3 switch
    /// calendar modes. Ctrl+R and Ctrl+Shift+R differ only by the Shift modifier.
    /// </summary>
    public IEnumerable<KeyBinding> Shortcuts =>
    [
        new(NewCommand, Key.N, ModifierKeys.Control),
        new(DeleteCommand, Key.Delete, ModifierKeys.None),
        new(ShowMailCommand, Key.D1, ModifierKeys.Control),
        new(ShowCalendarCommand, Key.D2, ModifierKeys.Control),
        new(ShowMeetingCommand, Key.D3, ModifierKeys.Control),
        new(ReplyCommand, Key.R, ModifierKeys.Control),
        new(ReplyAllCommand, Key.R, ModifierKeys.Control | ModifierKeys.Shift),
        new(ForwardCommand, Key.F, ModifierKeys.Control),
        new(MarkReadCommand, Key.Q, ModifierKeys.Control),
        new(MarkUnreadCommand, Key.U, ModifierKeys.Control),
        new(RefreshCommand, Key.F5, ModifierKeys.None),
        new(SearchCommand, Key.E, ModifierKeys.Control),
        new(TodayCommand, Key.T, ModifierKeys.Control),
        new(PreviousCommand, Key.PageUp, ModifierKeys.None),
        new(NextCommand, Key.PageDown, ModifierKeys.None),
        new(DayCommand, Key.D1, ModifierKeys.Control | ModifierKeys.Alt),
        new(WeekCommand, Key.D2, ModifierKeys.Control | ModifierKeys.Alt),
        new(MonthCommand, Key.D3, ModifierKeys.Control | ModifierKeys.Alt),
        new(OpenEventCommand, Key.Enter, ModifierKeys.None),
    ];

    /// <summary>
    /// Before Initialize, _shell is null, so both return false and the CanExecute predicates below
    /// stay false instead of throwing.
    /// </summary>
    private bool CalendarShown => _shell?.IsCalendarShown ?? false;
    private bool MailShown => _shell?.IsMailShown ?? false;

    public MailModule()
    {
        // The meeting section falls into the else branch, so Ctrl+N there composes a new mail. The
        // compose task is not awaited.
        NewCommand = new RelayCommand(() =>
        {
            if (CalendarShown) _calendar.NewEvent();
            else _view.ComposeAsync(ComposeKind.New);
        });
        // Delete targets the selected calendar event or the selected mail, depending on the
        // section. It is disabled while a text box has focus, so the Delete key keeps editing
        // text.
        DeleteCommand = new RelayCommand(() =>
        {
            if (CalendarShown) _calendar.DeleteEventAsync(_calendar.Selected);
            else _ = _view.DeleteSelectedAsync();
        }, () => !IsTyping() && (CalendarShown ? _calendar.Selected != null : _view?.SelectedItem != null));
        // The section switches have no CanExecute predicate and are always enabled.
        ShowMailCommand = new RelayCommand(() => _shell.ShowMail());
        ShowCalendarCommand = new RelayCommand(() => _shell.ShowCalendar());
        ShowMeetingCommand = new RelayCommand(() => _shell.ShowMeeting());
        // Reply, reply-all, forward and the read flags need the mail section and a selected item.
        ReplyCommand = new RelayCommand(() => _view.ComposeAsync(ComposeKind.Reply), () => MailShown && HasOne());
        ReplyAllCommand = new RelayCommand(() => _view.ComposeAsync(ComposeKind.ReplyAll), () => MailShown && HasOne());
        ForwardCommand = new RelayCommand(() => _view.ComposeAsync(ComposeKind.Forward), () => MailShown && HasOne());
        MarkReadCommand = new RelayCommand(() => _ = _view.SetReadAsync(true), () => MailShown && HasOne());
        MarkUnreadCommand = new RelayCommand(() => _ = _view.SetReadAsync(false), () => MailShown && HasOne());
        // With no predicate, F5 refreshes mail from any section.
        RefreshCommand = new RelayCommand(() => _ = _view.RefreshAsync());
        SearchCommand = new RelayCommand(() => _view.FocusSearch(), () => MailShown);
        // The calendar navigation and mode commands work only while the calendar section is shown.
        TodayCommand = new RelayCommand(() => _calendar.GoToday(), () => CalendarShown);
        PreviousCommand = new RelayCommand(() => _calendar.Move(-1), () => CalendarShown);
        NextCommand = new RelayCommand(() => _calendar.Move(1), () => CalendarShown);
        DayCommand = new RelayCommand(() => _calendar.SetMode(CalendarMode.Day), () => CalendarShown);
        WeekCommand = new RelayCommand(() => _calendar.SetMode(CalendarMode.Week), () => CalendarShown);
        MonthCommand = new RelayCommand(() => _calendar.SetMode(CalendarMode.Month), () => CalendarShown);
        // The !IsTyping() check keeps Enter inside a text box from opening the selected event.
        OpenEventCommand = new RelayCommand(() => _calendar.EditEvent(_calendar.Selected), () => CalendarShown && _calendar.Selected != null && !IsTyping());
    }

    public ICommand NewCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ShowMailCommand { get; }
    public ICommand ShowCalendarCommand { get; }
    public ICommand ShowMeetingCommand { get; }
    public ICommand ReplyCommand { get; }
    public ICommand ReplyAllCommand { get; }
    public ICommand ForwardCommand { get; }
    public ICommand MarkReadCommand { get; }
    public ICommand MarkUnreadCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand TodayCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand DayCommand { get; }
    public ICommand WeekCommand { get; }
    public ICommand MonthCommand { get; }
    public ICommand OpenEventCommand { get; }

    public void Initialize(IModuleHost host)
    {
        // The mail view is created first because the calendar's PreferredAccount lambda reads it.
        _view = new MailView();

        var calendar = CalendarService.Shared;
        _calendar = new CalendarView(calendar);
        _calendar.Attach(host);
        // Takvim, e-posta görünümündeki güncel hesabı tercih eder.
        _calendar.PreferredAccount = () => _view.CurrentAccount;
        var meeting = new MeetingView(calendar);
        _shell = new MailShell(_view, _calendar, meeting);

        // Görünüm geçişi (Postalar/Takvim/Toplantı) → durum çubuğu.
        _shell.SectionChanged += (_, _) => { UpdateStatus(host); };

        // Hatırlatıcı: toplantı bağlantısı varsa toast tıklamasıyla toplantıya
        // katılır, yoksa etkinliği takvimde gösterir.
        calendar.ReminderDue += (_, ev) =>
        {
            // All-day events get a fixed label. Started events show their start time. Otherwise
            // the minutes left are rounded and floored at 1: 14 min 40 s gives 14.67, shown as 15;
            // 20 s gives 0.33, which rounds to 0 and is shown as 1.
            var when = ev.AllDay ? "Bugün, tüm gün"
                : ev.Start <= DateTimeOffset.Now
                    ? $"Başladı ({ev.Start.LocalDateTime:HH:mm})"
                    : $"{Math.Max(1, (int)Math.Round((ev.Start - DateTimeOffset.Now).TotalMinutes))} dakika sonra ({ev.Start.LocalDateTime:HH:mm})";
            // When a meeting link exists, clicking the toast joins the meeting. Otherwise the
            // click reveals the event in the calendar, and the location is appended only when it
            // is non-empty.
            if (MeetingLinks.Has(ev))
            {
                MailToast.ShowMessage("Toplantı hatırlatıcısı", ev.Title, when + " · Katılmak için tıklayın",
                    () => _ = MeetingLinks.JoinAsync(ev));
            }
            else
            {
                MailToast.ShowMessage("Toplantı hatırlatıcısı", ev.Title,
                    when + (ev.Location.Length > 0 ? " · " + ev.Location : ""),
                    () => RevealEvent(host, ev));
            }
        };
        calendar.RevealRequested += (_, ev) => RevealEvent(host, ev);
        // Reminders start immediately if the window is already loaded, otherwise on its Loaded
        // event, and they stop when the window closes.
        if (((FrameworkElement)host.Window).IsLoaded) calendar.StartReminders();
        else ((FrameworkElement)host.Window).Loaded += (_, _) => calendar.StartReminders();
        host.Window.Closed += (_, _) => calendar.StopReminders();

        // On failure the error is shown the first time the mail view loads. The early return skips
        // all later mail wiring, including the new-mail toast, Dispose, sync and status updates.
        try { _service = MailService.Shared; }
        catch (Exception ex)
        {
            // Veri dosyası açılamadı: E-posta sekmesi açılınca uyar.
            ((FrameworkElement)_view).Loaded += (_, _) => MessageBox.Show(host.Window,
                "E-posta verileri açılamadı: " + ex.Message, "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _view.Attach(_service, host);

        _service.NewMail += (_, items) =>
        {
            // The setting is read on every event, so toggling notifications takes effect without
            // re-subscribing.
            if (!_service.Settings.NotificationsEnabled) return;
            // Bildirime tıklanınca modül açılır ve ilgili posta gösterilir.
            MailToast.Show(items, item =>
            {
                // The module is brought forward first, then the mail section is shown, and only
                // then is the item revealed.
                host.ShowModule(this);
                _shell.ShowMail();
                _view.Reveal(item);
            });
        };
        host.Window.Closed += (_, _) => _service.Dispose();
        // Uygulama boştayken, kısa bir gecikmeyle tüm hesapları eşitle ve
        // anlık bildirimi başlat.
        host.Window.Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(1500);
            await _service.SyncAllAsync(inboxOnly: false);
            _service.StartPush();
        }, DispatcherPriority.ApplicationIdle);
        // The account count is refreshed whenever the mail view becomes visible.
        _view.IsVisibleChanged += (_, _) => { if (_view.IsVisible) UpdateStatus(host); };
    }

    /// <summary>
    /// Brings the module forward, switches to the calendar, then selects the event there.
    /// </summary>
    private void RevealEvent(IModuleHost host, CalendarEvent e)
    {
        host.ShowModule(this);
        _shell.ShowCalendar();
        _calendar.Reveal(e);
    }

    /// <summary>Durum çubuğu: görünümle birlikte değişir — Takvim/Toplantı
    /// modunda mail sayaçları taşınmaz.</summary>
    private void UpdateStatus(IModuleHost host)
    {
        // The calendar writes its own status, and the meeting section gets a fixed label. For
        // mail, the account count is shown only when the service loaded and the view is visible;
        // two accounts give "2 hesap".
        if (CalendarShown) { _calendar.UpdateStatus(); return; }
        if (!MailShown) { host.SetStatus("Görüntülü toplantı"); return; }
        if (_service != null && _view.IsVisible)
            host.SetStatus(_service.Accounts.Count == 0 ? "Hesap yok" : $"{_service.Accounts.Count} hesap");
    }

    private bool HasOne() => _view?.SelectedItem != null;
    /// <summary>
    /// Any focused TextBoxBase, such as a TextBox or a RichTextBox, counts as typing.
    /// </summary>
    private static bool IsTyping() => Keyboard.FocusedElement is TextBoxBase;

    /// <summary>
    /// The module never blocks closing.
    /// </summary>
    public bool CanClose() => true;
}
