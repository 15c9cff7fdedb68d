/*
 * Models calendar events and their attendees, and keeps the whole list in one JSON file that is
 * loaded on construction and rewritten in full on every change. Callers edit the shared Events
 * list through Upsert and Remove, and both end in Save. Save rewrites the file, clears the cached
 * next reminder time and raises Changed. A 30-second dispatcher timer runs between StartReminders
 * and StopReminders and calls CheckReminders. CheckReminders raises ReminderDue for an event and
 * saves its Reminded stamp, so the reminder is not repeated after a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Zenmetix.App.Modules.Calendar;

/// <summary>
/// The computed properties carry JsonIgnore, so only Email, Name and Status are written to the
/// file.
/// </summary>
public sealed class Attendee
{
    /// <summary>
    /// Gives "Name &lt;Email&gt;" only when a name exists and differs from the address, ignoring
    /// case; otherwise it gives the bare address.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Display => !string.IsNullOrWhiteSpace(Name) && !Name.Equals(Email, StringComparison.OrdinalIgnoreCase)
        ? $"{Name} <{Email}>" : Email;

    [System.Text.Json.Serialization.JsonIgnore]
    public string StatusText => Status switch
    {
        "accepted" => "kabul etti",
        "tentative" => "belki",
        "declined" => "reddetti",
        _ => "yanıt bekleniyor",
    };

    public string Email { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>accepted · declined · tentative · needs-action</summary>
    public string Status { get; set; } = "";
}

public sealed class CalendarEvent
{
    /// <summary>
    /// Id is the key used by Upsert and Remove. Uid is matched separately, and case-insensitively,
    /// by FindByUid. New objects get fresh values for both.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>iCalendar UID — toplantı yanıtları ve tekrarlar bununla eşleşir.</summary>
    public string Uid { get; set; } = Guid.NewGuid().ToString("N") + "@zenmetix";

    public string Title { get; set; } = "";
    public string Location { get; set; } = "";
    public string Notes { get; set; } = "";
    public string MeetingUrl { get; set; } = "";

    /// <summary>Toplantı odası kimliği. Boş = odasız.</summary>
    public string ZenmetixMeetingId { get; set; } = "";

    public string ZenmetixMeetingServer { get; set; } = "";

    public bool VideoMeeting { get; set; }

    public int Sequence { get; set; }
    public bool Cancelled { get; set; }

    /// <summary>Hatırlatıcı; AllDay iken günün başlangıcından önce.</summary>
    public int ReminderMinutes { get; set; } = 15;

    public bool AllDay { get; set; }
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset End { get; set; }
    public List<Attendee> Attendees { get; set; } = new();
    public string OrganizerEmail { get; set; } = "";
    public string OrganizerName { get; set; } = "";
    public bool IsOrganizer { get; set; } = true;

    public string? AccountId { get; set; }

    public DateTimeOffset? Reminded { get; set; }

    /// <summary>Katılımcılı ise "toplantı", yoksa kişisel etkinlik.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsMeeting => Attendees.Count > 0 || !IsOrganizer;

    public bool Recurring { get; set; }

    public string MyResponse { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public string TimeText => AllDay ? "Tüm gün" : $"{Start.LocalDateTime:HH:mm}–{End.LocalDateTime:HH:mm}";

    /// <summary>
    /// MemberwiseClone would leave the attendee list shared. Rebuilding the list lets an editor
    /// change attendees on the copy without touching the stored event.
    /// </summary>
    public CalendarEvent Clone()
    {
        var copy = (CalendarEvent)MemberwiseClone();
        copy.Attendees = Attendees.Select(a => new Attendee { Email = a.Email, Name = a.Name, Status = a.Status }).ToList();
        return copy;
    }

    /// <summary>Bu gün etkinlik var mı?</summary>
    public bool OccursOn(DateTime day)
    {
        // Tests overlap with the half-open local day [from, to).
        var from = day.Date;
        var to = from.AddDays(1);
        var etkinType = Start.LocalDateTime;
        var bitis = End.LocalDateTime;
        // An event whose end is not after its start is stretched to one minute. For example, Start
        // = End = 00:00 then ends at 00:01, which passes bitis > from, so the event counts for
        // that day.
        if (bitis <= etkinType) bitis = etkinType.AddMinutes(1); // sıfır süreli guardian
        return etkinType < to && bitis > from;
    }
}

public sealed class CalendarService
{
    /// <summary>
    /// The same indented options are used for both reading and writing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    private static CalendarService? _shared;
    public static CalendarService Shared => _shared ??= new CalendarService();
    private readonly string _file;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Holds the earliest pending reminder time, and CheckReminders returns at once until it
    /// passes. MinValue forces a full scan.
    /// </summary>
    private DateTimeOffset _nextReminder = DateTimeOffset.MinValue;

    public CalendarService()
    {
        // A non-empty ZENMETIX_CALENDAR_ROOT replaces the default folder under local application
        // data.
        var root = Environment.GetEnvironmentVariable("ZENMETIX_CALENDAR_ROOT");
        var dir = !string.IsNullOrEmpty(root)
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Calendar");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "events.json");
        Events = Load();
        // The timer is only wired here; ticks begin with StartReminders.
        _timer.Tick += (_, _) => CheckReminders();
    }

    public List<CalendarEvent> Events { get; }

    public event EventHandler? Changed;
    public event EventHandler<CalendarEvent>? RevealRequested;
    public event EventHandler<CalendarEvent>? ReminderDue;

    public void RequestReveal(CalendarEvent e) => RevealRequested?.Invoke(this, e);

    private List<CalendarEvent> Load()
    {
        try
        {
            // A missing file, or a file holding JSON null, gives an empty calendar.
            if (!File.Exists(_file)) return new List<CalendarEvent>();
            return System.Text.Json.JsonSerializer.Deserialize<List<CalendarEvent>>(File.ReadAllText(_file), Json) ?? new List<CalendarEvent>();
        }
        catch (System.Text.Json.JsonException)
        {
            // Bozuk dosya kenara kopyalanır, boş takvimle devam edilir.
            File.Copy(_file, _file + ".bozuk-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
            return new List<CalendarEvent>();
        }
    }

    public void Save()
    {
        // The data is written to a temp file that is then moved over events.json, so an
        // interrupted write leaves the previous file in place.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(Events, Json));
        File.Move(tmp, _file, true);
        // Any edit may add or move a reminder, so the cache is cleared and the next check rescans
        // every event.
        _nextReminder = DateTimeOffset.MinValue;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public CalendarEvent? FindByUid(string uid) =>
        Events.FirstOrDefault(e => string.Equals(e.Uid, uid, StringComparison.OrdinalIgnoreCase));

    public void Upsert(CalendarEvent calendarEvent)
    {
        // Events are matched by Id, not Uid, and an unknown Id is appended. Both paths save at
        // once.
        int index = Events.FindIndex(e => e.Id == calendarEvent.Id);
        if (index >= 0) Events[index] = calendarEvent;
        else Events.Add(calendarEvent);
        Save();
    }

    public void Remove(CalendarEvent calendarEvent)
    {
        // Saves and raises Changed even when no event matched.
        Events.RemoveAll(e => e.Id == calendarEvent.Id);
        Save();
    }

    /// <summary>
    /// Cancelled events are left out. All-day events sort first because true orders above false,
    /// and the rest sort by start.
    /// </summary>
    public List<CalendarEvent> On(DateTime day) =>
        Events.Where(e => !e.Cancelled && e.OccursOn(day))
            .OrderByDescending(e => e.AllDay)
            .ThenBy(e => e.Start)
            .ToList();

    public void StartReminders()
    {
        _timer.Start();
        // Checks at once instead of waiting for the first 30-second tick.
        CheckReminders();
    }

    public void StopReminders() => _timer.Stop();

    private void CheckReminders()
    {
        var now = DateTimeOffset.Now;
        if (now < _nextReminder) return;

        bool changed = false;
        var next = DateTimeOffset.MaxValue;
        // A negative ReminderMinutes turns reminders off. Events already reminded, or declined by
        // this user, are skipped.
        var pending = Events
            .Where(e => !e.Cancelled && e.ReminderMinutes >= 0 && e.Reminded == null && e.MyResponse != "declined")
            .ToList();

        foreach (var ev in pending)
        {
            // All-day reminders count from local midnight, so 15 minutes fires at 23:45 on the day
            // before. Such an event stays pending until the following midnight.
            var start = ev.AllDay ? new DateTimeOffset(ev.Start.LocalDateTime.Date) : ev.Start;
            var remindAt = start.AddMinutes(-ev.ReminderMinutes);
            var end = ev.AllDay ? start.AddDays(1) : ev.End;
            // Events already over never fire late; they are skipped without being stamped.
            if (now >= end) continue;

            // Example: start 10:00 and 15 minutes give remindAt 09:45. A check at 09:40 only
            // records 09:45 as next, and later checks stay short-circuited until then. A check at
            // 09:46 fires the reminder.
            if (now < remindAt)
            {
                if (remindAt < next) next = remindAt;
            }
            else
            {
                ev.Reminded = now;
                changed = true;
                ReminderDue?.Invoke(this, ev);
            }
        }

        if (changed) Save();
        // With nothing pending, next stays MaxValue, so checks do nothing until a Save clears the
        // cache.
        _nextReminder = next;
    }

    /// <summary>
    /// Neither clears the cached time nor saves. The event is reconsidered after the next Save or
    /// once the cached time arrives.
    /// </summary>
    public static void ResetReminder(CalendarEvent e) => e.Reminded = null;
}
