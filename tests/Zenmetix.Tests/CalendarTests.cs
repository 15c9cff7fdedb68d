/*
 * Round-trips calendar events through iCalendar text and MIME invitation mails. Meeting() builds
 * an event packed with characters that iCalendar must escape or quote: semicolons, commas, colons,
 * double quotes, newlines and non-ASCII letters, plus a long title. Reload writes a mail to bytes
 * and parses it again, so assertions see what a receiving mail client would. ICalendar.FromMessage
 * or Parse then reads the event back. Further tests cover all-day dates, zones and durations,
 * which METHOD wins, and OccursOn's half-open days.
 */
using System.Text;
using MimeKit;
using Zenmetix.App.Modules.Calendar;

namespace Zenmetix.Tests;

public class CalendarTests
{
    /// <summary>
    /// The organizer name's double quotes come back as single quotes after the round trip. The
    /// +03:00 times must return as the same instants.
    /// </summary>
    private static CalendarEvent Meeting() => new()
    {
        Uid = "abc123@zenmetix",
        Title = "Bütçe; plan, 2027 — çeyrek hedefleri ve İstanbul ofisinin taşınma takvimi üzerine uzun başlık",
        Location = "Toplantı odası 3, Kat 2",
        Notes = "Gündem:\n1) Satış\n2) Bütçe",
        MeetingUrl = "https://toplanti.example/t/abcdefgh12?k=0123456789abcdefXYZ",
        Start = new DateTimeOffset(2026, 6, 5, 9, 30, 0, TimeSpan.FromHours(3)),
        End = new DateTimeOffset(2026, 6, 5, 10, 45, 0, TimeSpan.FromHours(3)),
        Sequence = 3,
        ReminderMinutes = 30,
        OrganizerEmail = "duzenleyen@zenmetix.test",
        OrganizerName = "Ayşe \"Başkan\" Yılmaz",
        Attendees =
        [
            new Attendee { Email = "mehmet@zenmetix.test", Name = "Mehmet: Öz", Status = "accepted" },
            new Attendee { Email = "zeynep@zenmetix.test", Name = "" },
        ],
    };

    /// <summary>
    /// A message written and loaded again loses any in-memory state, so only what survives MIME
    /// encoding is tested.
    /// </summary>
    private static MimeMessage Reload(MimeMessage message)
    {
        using var stream = new MemoryStream();
        message.WriteTo(stream);
        stream.Position = 0;
        return MimeMessage.Load(stream);
    }

    [Fact]
    public void RequestSurvivesTheInvitationMail()
    {
        var e = Meeting();
        var mail = Reload(ICalendar.InviteMessage(e, "REQUEST", e.Attendees, update: false));
        Assert.Equal(e.Title, mail.Subject);
        Assert.Equal(["mehmet@zenmetix.test", "zeynep@zenmetix.test"], mail.To.Mailboxes.Select(m => m.Address));
        // The invitation carries its calendar as an attachment named davet.ics.
        Assert.Contains(mail.Attachments.OfType<MimePart>(), p => p.FileName == "davet.ics");
        // Zenmetix'i olmayan katılımcıya indirme bağlantısı gider.
        Assert.Contains(Zenmetix.App.Modules.Meeting.MeetingClient.DownloadUrl, mail.TextBody);

        var invitation = ICalendar.FromMessage(mail);
        Assert.Equal("REQUEST", invitation.Method);
        var back = invitation.Event;
        Assert.Equal((e.Uid, e.Title, e.Location, e.Notes, e.MeetingUrl, e.Sequence), (back.Uid, back.Title, back.Location, back.Notes, back.MeetingUrl, back.Sequence));
        Assert.Equal((e.Start, e.End), (back.Start, back.End));
        Assert.False(back.AllDay || back.Cancelled || back.IsOrganizer);
        Assert.Equal((e.OrganizerEmail, "Ayşe 'Başkan' Yılmaz"), (back.OrganizerEmail, back.OrganizerName));
        // An attendee with an empty name and no status comes back with empty strings for both, not
        // null.
        Assert.Equal([("mehmet@zenmetix.test", "Mehmet: Öz", "accepted"), ("zeynep@zenmetix.test", "", "")],
            back.Attendees.Select(a => (a.Email, a.Name, a.Status)));

        // Satırlar 75 bayttan uzun olmaz; hatırlatıcı yalnız istekte bulunur.
        var ics = ICalendar.Build(e, "REQUEST");
        // The limit is counted in UTF-8 bytes, not characters, so the long title with Turkish
        // letters has to be folded across several lines.
        Assert.All(ics.Split("\r\n"), line => Assert.True(Encoding.UTF8.GetByteCount(line) <= 75, line));
        // A ReminderMinutes of 30 becomes a 30-minute negative trigger. A CANCEL build carries no
        // alarm block at all.
        Assert.Contains("TRIGGER:-PT30M", ics);
        Assert.DoesNotContain("VALARM", ICalendar.Build(e, "CANCEL"));
    }

    [Fact]
    public void ReplyCarriesOnlyTheAnsweringAttendee()
    {
        var e = Meeting();
        var me = new Attendee { Email = "zeynep@zenmetix.test", Name = "Zeynep", Status = "tentative" };
        // A tentative answer gets the "Belki: " subject prefix and goes only to the organizer.
        var mail = Reload(ICalendar.ReplyMessage(e, me));
        Assert.Equal("Belki: " + e.Title, mail.Subject);
        Assert.Equal(e.OrganizerEmail, mail.To.Mailboxes.Single().Address);

        var reply = ICalendar.FromMessage(mail);
        Assert.Equal("REPLY", reply.Method);
        Assert.Equal(("zeynep@zenmetix.test", "tentative"), (reply.Event.Attendees.Single().Email, reply.Event.Attendees.Single().Status));
        // The reply does not carry the event's notes, so they read back as empty.
        Assert.Equal("", reply.Event.Notes);
    }

    [Fact]
    public void CancelMarksTheEventCancelled()
    {
        var e = Meeting();
        var cancel = ICalendar.FromMessage(Reload(ICalendar.InviteMessage(e, "CANCEL", e.Attendees, update: false)));
        Assert.Equal("CANCEL", cancel.Method);
        Assert.True(cancel.Event.Cancelled);
        // METHOD satırı içerik türündeki ipucundan önce gelir.
        Assert.Equal("CANCEL", ICalendar.Parse(ICalendar.Build(e, "CANCEL"), "REQUEST").Method);
    }

    [Fact]
    public void AllDayEndIsExclusiveBothWays()
    {
        var e = Meeting();
        e.AllDay = true;
        e.Start = new DateTimeOffset(new DateTime(2026, 6, 5, 0, 0, 0, DateTimeKind.Local));
        // One all-day event on June 5 ends at midnight June 6. The exclusive DTEND is therefore
        // 20260606, not 20260605.
        e.End = new DateTimeOffset(new DateTime(2026, 6, 6, 0, 0, 0, DateTimeKind.Local));
        var ics = ICalendar.Build(e, "REQUEST");
        Assert.Contains("DTSTART;VALUE=DATE:20260605", ics);
        Assert.Contains("DTEND;VALUE=DATE:20260606", ics);
        var back = ICalendar.Parse(ics).Event;
        Assert.True(back.AllDay);
        // Parsing returns local midnights on both ends, so the exclusive end survives the trip
        // back.
        Assert.Equal((new DateTime(2026, 6, 5), new DateTime(2026, 6, 6)), (back.Start.LocalDateTime, back.End.LocalDateTime));
    }

    [Fact]
    public void ParseReadsZonesDurationsAndQuotedColons()
    {
        // Hand-written input is checked against several rules. TZID Europe/Istanbul 14:00 in
        // December reads as 11:00 UTC. DURATION PT1H30M sets End 90 minutes after Start. The
        // escaped comma is unescaped. The quoted CN keeps its colon, because the value starts
        // after the first colon outside quotes. The UID shows that the first VEVENT is the one
        // read.
        var ics = "BEGIN:VCALENDAR\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:dis-1\r\n"
            + "DTSTART;TZID=Europe/Istanbul:20261201T140000\r\nDURATION:PT1H30M\r\n"
            + "SUMMARY:Dış toplantı\\, önemli\r\nORGANIZER;CN=\"Firma: Satış\":mailto:satis@firma.test\r\n"
            + "BEGIN:VALARM\r\nDESCRIPTION:alarm\r\nTRIGGER:-PT5M\r\nEND:VALARM\r\nEND:VEVENT\r\n"
            + "BEGIN:VEVENT\r\nUID:ikinci\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var invitation = ICalendar.Parse(ics);
        var e = invitation.Event;
        Assert.Equal("dis-1", e.Uid);
        Assert.Equal("Dış toplantı, önemli", e.Title);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 11, 0, 0, TimeSpan.Zero), e.Start);
        Assert.Equal(TimeSpan.FromMinutes(90), e.End - e.Start);
        Assert.Equal(("satis@firma.test", "Firma: Satış"), (e.OrganizerEmail, e.OrganizerName));
        // A calendar holding only a UID, with no METHOD, no fallback and no times, parses to null
        // instead of an event.
        Assert.Null(ICalendar.Parse("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:x\r\nEND:VEVENT\r\nEND:VCALENDAR"));
    }

    [Fact]
    public void OccursOnUsesHalfOpenDays()
    {
        // An event from 22:00 to midnight falls only on March 2, because its end is exclusive.
        var late = new CalendarEvent { Start = new DateTime(2026, 3, 2, 22, 0, 0), End = new DateTime(2026, 3, 3, 0, 0, 0) };
        Assert.True(late.OccursOn(new DateTime(2026, 3, 2)));
        Assert.False(late.OccursOn(new DateTime(2026, 3, 3)));
        var instant = new CalendarEvent { Start = new DateTime(2026, 3, 3, 0, 0, 0), End = new DateTime(2026, 3, 3, 0, 0, 0) };
        // A zero-length event at midnight still counts on its own day.
        Assert.True(instant.OccursOn(new DateTime(2026, 3, 3)));
    }
}
