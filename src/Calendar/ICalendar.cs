/*
 * Builds and reads iCalendar invitations and wraps them in MIME mail. Build writes a CalendarEvent
 * as ics text, sending every content line through Escape and Fold. InviteMessage and ReplyMessage
 * hand the event to Body, which pairs that ics with plain-text and html alternatives and attaches
 * it a second time as a file. On the reading side, FromMessage picks the calendar part out of an
 * incoming mail and Parse turns its text back into an Invitation, undoing what Build adds. The
 * only shared state is the constants and the Turkish culture, and none of it changes after
 * startup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MimeKit;

namespace Zenmetix.App.Modules.Calendar;

/// <summary>
/// Stateless helpers, so the write and read paths can be called in any order and from any thread.
/// </summary>
public static class ICalendar
{
    /// <summary>
    /// Build writes this exact prefix before the meeting URL in DESCRIPTION, and Parse removes it
    /// by exact string match, so both sides must use the same text.
    /// </summary>
    private const string ZenmetixLine = "Zenmetix görüntülü toplantısı: ";

    /// <summary>
    /// Appears only in REQUEST mail bodies, as a plain-text line and as an html link.
    /// </summary>
    private const string ZENMETIX_DOWNLOAD_URL = Meeting.MeetingClient.DownloadUrl;

    /// <summary>
    /// Used only by WhenText for month and weekday names; every ics value uses the invariant
    /// culture instead.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Builds the ics for a REQUEST, REPLY or CANCEL. Only a REQUEST carries a reminder alarm;
    /// a REPLY names just the replying attendee and carries no description.</summary>
    public static string Build(CalendarEvent e, string method, Attendee replyingAttendee = null)
    {
        var sb = new StringBuilder();
        // Every output line, including the VALARM lines, is folded and then ended with CRLF as
        // iCalendar requires.
        void Line(string text) => sb.Append(Fold(text)).Append("\r\n");
        Line("BEGIN:VCALENDAR");
        Line("PRODID:-//Zenmetix//Takvim//TR");
        Line("VERSION:2.0");
        Line("CALSCALE:GREGORIAN");
        Line("METHOD:" + method);
        Line("BEGIN:VEVENT");
        Line("UID:" + e.Uid);
        // The stamp is the build time, so two builds of the same event differ in this line.
        Line("DTSTAMP:" + Utc(DateTimeOffset.UtcNow));
        if (e.AllDay)
        {
            // All-day dates come from the local date of Start, not from UTC. For example, midnight
            // at +03:00 stays 20260605 instead of becoming the previous day in UTC.
            Line("DTSTART;VALUE=DATE:" + e.Start.LocalDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            Line("DTEND;VALUE=DATE:" + AllDayEnd(e).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }
        else
        {
            // Timed events are written in UTC with a Z suffix, so no VTIMEZONE block is needed;
            // Parse converts them back to local time.
            Line("DTSTART:" + Utc(e.Start));
            Line("DTEND:" + Utc(e.End));
        }
        // The sequence is written as stored, and nothing here increments it for updates.
        Line("SEQUENCE:" + e.Sequence);
        Line("SUMMARY:" + Escape(e.Title));
        // Location, Notes and MeetingUrl are read through Length, so they must be non-null; an
        // empty string means the property is left out.
        if (e.Location.Length > 0) Line("LOCATION:" + Escape(e.Location));
        // A REPLY omits the description. When there is no note, TrimStart removes the leading
        // blank lines so the description starts with the Zenmetix line.
        if (method != "REPLY" && (e.Notes.Length > 0 || e.MeetingUrl.Length > 0))
            Line("DESCRIPTION:" + Escape(e.MeetingUrl.Length > 0 ? (e.Notes + "\n\n" + ZenmetixLine + e.MeetingUrl).TrimStart() : e.Notes));
        // The URL is written without escaping, and Parse reads it back with only a trim.
        if (e.MeetingUrl.Length > 0) Line("URL:" + e.MeetingUrl);
        // Cn returns either "" or ";CN=…", so it is joined directly between the property name and
        // the colon.
        Line("ORGANIZER" + Cn(e.OrganizerName) + ":mailto:" + e.OrganizerEmail);
        // For a reply, only the replying attendee is listed, without CUTYPE, ROLE or RSVP;
        // otherwise every attendee of the event is listed with RSVP=TRUE.
        if (replyingAttendee != null)
        {
            Line($"ATTENDEE;PARTSTAT={PartStat(replyingAttendee.Status)}{Cn(replyingAttendee.Name)}:mailto:{replyingAttendee.Email}");
        }
        else
        {
            foreach (var a in e.Attendees)
                Line($"ATTENDEE;CUTYPE=INDIVIDUAL;ROLE=REQ-PARTICIPANT;PARTSTAT={PartStat(a.Status)};RSVP=TRUE{Cn(a.Name)}:mailto:{a.Email}");
        }
        // STATUS depends only on the method: every method except CANCEL, REPLY included, writes
        // CONFIRMED whatever e.Cancelled holds.
        Line("STATUS:" + (method == "CANCEL" ? "CANCELLED" : "CONFIRMED"));
        Line("TRANSP:OPAQUE");
        // A negative ReminderMinutes means no alarm. For example, 15 gives TRIGGER:-PT15M and 0
        // gives -PT0M.
        if (method == "REQUEST" && e.ReminderMinutes >= 0)
        {
            Line("BEGIN:VALARM");
            Line("ACTION:DISPLAY");
            Line("DESCRIPTION:" + Escape(e.Title));
            Line($"TRIGGER:-PT{e.ReminderMinutes}M");
            Line("END:VALARM");
        }
        Line("END:VEVENT");
        Line("END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>
    /// Pairs the method found in the ics (or the hint, or PUBLISH) with the event read from it.
    /// </summary>
    public sealed record Invitation(string Method, CalendarEvent Event);

    /// <summary>DTEND is exclusive, so <c>AllDayEnd(e) − 1</c> gives the last day. E.g. a one-day event on 2026-06-05
    /// goes out as DTSTART 20260605 / DTEND 20260606.</summary>
    public static DateTime AllDayEnd(CalendarEvent e)
    {
        var start = e.Start.LocalDateTime.Date;
        var end = e.End.LocalDateTime;
        // An end time past midnight rounds up to the next day, while an end exactly at midnight is
        // already exclusive. For example, an end of 7 June 10:00 gives 8 June, and an end of 7
        // June 00:00 gives 7 June.
        var last = end.TimeOfDay > TimeSpan.Zero ? end.Date.AddDays(1) : end.Date;
        // An end not after the start date is widened to one day. For example, start and end both
        // at 5 June 00:00 give 6 June.
        return last > start ? last : start.AddDays(1);
    }

    /// <summary>
    /// Formats as 20260605T090000Z, using the invariant culture so digits and separators never
    /// follow the machine culture.
    /// </summary>
    private static string Utc(DateTimeOffset time) => time.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Statuses are lowercase words; any other value, empty included, maps to NEEDS-ACTION.
    /// </summary>
    private static string PartStat(string status) => status switch
    {
        "accepted" => "ACCEPTED",
        "tentative" => "TENTATIVE",
        "declined" => "DECLINED",
        _ => "NEEDS-ACTION"
    };

    /// <summary>
    /// The name goes inside a quoted parameter, so double quotes become apostrophes, CR is dropped
    /// and LF becomes a space to keep the line whole.
    /// </summary>
    private static string Cn(string name) => string.IsNullOrWhiteSpace(name) ? "" : ";CN=\"" + name.Replace("\"", "'").Replace("\r", "").Replace("\n", " ") + "\"";

    /// <summary>
    /// Backslashes are escaped first so the backslashes added later are not doubled, and CRLF is
    /// replaced before LF so it yields one \n. For example, "a;b\r\nc" becomes "a\;b\nc". Colons
    /// stay as they are, which Parse allows because it splits only at the first unquoted colon.
    /// </summary>
    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "");

    /// <summary>Lines over 75 UTF-8 bytes are folded with CRLF+space once 74 bytes are reached. Text elements are not cut.</summary>
    private static string Fold(string line)
    {
        if (Encoding.UTF8.GetByteCount(line) <= 75) return line;
        var sb = new StringBuilder();
        var length = 0;
        // Walks text elements, so a surrogate pair or a base letter with combining marks is never
        // split across a fold.
        var elements = StringInfo.GetTextElementEnumerator(line);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            var size = Encoding.UTF8.GetByteCount(element);
            // The first line holds up to 74 bytes; the leading space counts as 1, so each
            // continuation holds 73 more. For example, 100 ASCII characters become 74, then CRLF,
            // space and 26.
            if (length + size > 74) { sb.Append("\r\n "); length = 1; }
            sb.Append(element);
            length += size;
        }
        return sb.ToString();
    }

    // ── E-posta ────────────────────────────────────────────────────────────────

    /// <summary>A mail from the organizer to the recipients carrying a REQUEST or CANCEL ics.</summary>
    public static MimeMessage InviteMessage(CalendarEvent e, string method, IEnumerable<Attendee> recipients, bool update)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(e.OrganizerName, e.OrganizerEmail));
        // Recipients come from the caller and need not match e.Attendees, which Body still lists
        // in the text.
        foreach (var a in recipients) message.To.Add(new MailboxAddress(a.Name, a.Email));
        // Any method other than CANCEL gets invitation wording, and update changes only the
        // subject and heading, not SEQUENCE.
        message.Subject = method switch
        {
            "CANCEL" => "İptal edildi: " + e.Title,
            _ => update ? "Güncellendi: " + e.Title : e.Title
        };
        var heading = method switch
        {
            "CANCEL" => "Bu toplantı iptal edildi.",
            _ => update ? "Toplantı bilgileri değişti." : "Bu toplantıya davet edildiniz."
        };
        message.Body = Body(e, method, heading, includeAttendees: true);
        return message;
    }

    public static MimeMessage ReplyMessage(CalendarEvent e, Attendee me, string comment = "")
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(me.Name, me.Email));
        message.To.Add(new MailboxAddress(e.OrganizerName, e.OrganizerEmail));
        // Any status other than accepted or tentative reads as declined in the mail, while Build
        // writes an empty status as NEEDS-ACTION.
        var answer = me.Status switch { "accepted" => "Kabul edildi", "tentative" => "Belki", _ => "Reddedildi" };
        message.Subject = answer + ": " + e.Title;
        var who = string.IsNullOrWhiteSpace(me.Name) ? me.Email : me.Name;
        var heading = me.Status switch
        {
            "accepted" => who + " toplantıya katılacak.",
            "tentative" => who + " toplantıya belki katılacak.",
            _ => who + " toplantıya katılamayacak."
        };
        // The comment goes only into the heading, so it appears in the plain and html parts but
        // not in the ics.
        if (comment.Length > 0) heading += "\n\n" + comment;
        // Passing me makes Build list only this attendee, which is what a REPLY carries.
        message.Body = Body(e, "REPLY", heading, includeAttendees: false, me: me);
        return message;
    }

    /// <summary>Plain text, html and the base64 calendar part are alternatives of one another, so mail clients
    /// can show the invitation; the same ics is also attached as a file.</summary>
    private static MimeEntity Body(CalendarEvent e, string method, string heading, bool includeAttendees, Attendee me = null)
    {
        var when = WhenText(e);
        var text = new StringBuilder();
        text.AppendLine(heading).AppendLine();
        text.AppendLine(e.Title);
        text.AppendLine("Ne zaman: " + when);
        if (e.Location.Length > 0) text.AppendLine("Nerede: " + e.Location);
        // The plain part lists attendees through Display, while the html part below picks the name
        // or the email itself.
        if (includeAttendees && e.Attendees.Count > 0) text.AppendLine("Katılımcılar: " + string.Join(", ", e.Attendees.Select(a => a.Display)));
        // Every user-supplied value in the html goes through H, which encodes it and turns line
        // breaks into <br>.
        static string H(string n) => WebUtility.HtmlEncode(n).Replace("\n", "<br>");
        // The Zenmetix join and download text is written only into invitations and updates, not into
        // cancellations or replies.
        if (e.MeetingUrl.Length > 0 && method == "REQUEST")
            text.AppendLine().AppendLine("Bu bir Zenmetix görüntülü toplantısıdır. Daveti Zenmetix'da kabul edin; davet postasındaki, takvimdeki ya da hatırlatıcıdaki Katıl ile katılın.")
                .AppendLine("Zenmetix'nuz yoksa buradan indirebilirsiniz: " + ZENMETIX_DOWNLOAD_URL);
        if (e.Notes.Length > 0 && method != "REPLY") text.AppendLine().AppendLine(e.Notes);

        // A cancellation gets a red accent and a struck-through title; every other method gets
        // blue.
        var accent = method == "CANCEL" ? "#C42B1C" : "#0067C0";
        var html = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"></head>" +
                                     "<body style=\"font-family:Segoe UI,Calibri,Arial,sans-serif;font-size:14px;color:#1F1F1F\">");
        html.Append($"<p>{H(heading)}</p>");
        html.Append($"<div style=\"border-left:4px solid {accent};padding:10px 14px;background:#F6F8FB;margin:8px 0\">");
        html.Append($"<div style=\"font-size:18px;font-weight:600;margin-bottom:6px{(method == "CANCEL" ? ";text-decoration:line-through" : "")}\">{H(e.Title)}</div>");
        html.Append($"<div><b>Ne zaman:</b> {H(when)}</div>");
        if (e.Location.Length > 0) html.Append($"<div><b>Nerede:</b> {H(e.Location)}</div>");
        html.Append($"<div><b>Düzenleyen:</b> {H(string.IsNullOrWhiteSpace(e.OrganizerName) ? e.OrganizerEmail : e.OrganizerName)}</div>");
        if (includeAttendees && e.Attendees.Count > 0)
            html.Append($"<div><b>Katılımcılar:</b> {H(string.Join(", ", e.Attendees.Select(a => string.IsNullOrWhiteSpace(a.Name) ? a.Email : a.Name)))}</div>");
        html.Append("</div>");
        if (e.MeetingUrl.Length > 0 && method == "REQUEST")
        {
            var href = WebUtility.HtmlEncode(ZENMETIX_DOWNLOAD_URL);
            html.Append("<div style=\"margin:14px 0;padding:12px 14px;border:1px solid #D6E4F5;border-radius:6px;background:#F3F8FE\">");
            html.Append("<div style=\"font-weight:600;margin-bottom:4px\">Zenmetix görüntülü toplantısı</div>");
            html.Append("<div>Daveti Zenmetix'da açıp <b>Kabul et</b>'e basın; toplantı takviminize eklenir. Katılmak için davet postasındaki, takvimdeki ya da hatırlatıcıdaki <b>Katıl</b>'a basın.</div>");
            html.Append($"<div style=\"margin-top:10px\"><a href=\"{href}\" style=\"background:#0067C0;color:#FFFFFF;text-decoration:none;padding:8px 16px;border-radius:4px;font-weight:600;display:inline-block\">Zenmetix'yu indir</a>");
            html.Append("<span style=\"color:#666;font-size:12px;margin-left:10px\">Zenmetix'nuz yoksa (Windows)</span></div></div>");
        }
        if (e.Notes.Length > 0 && method != "REPLY") html.Append($"<p>{H(e.Notes)}</p>");
        if (method == "REQUEST") html.Append("<p style=\"color:#666;font-size:12px\">Yanıtlamak için takvim uygulamanızdaki Evet / Belki / Hayır düğmelerini kullanın.</p>");
        html.Append("</body></html>");

        // The ics is built once and used for both the calendar alternative and the attachment, so
        // the two are identical.
        var ics = Build(e, method, me);
        var calendarPart = new TextPart("calendar")
        {
            Text = ics,
            ContentTransferEncoding = ContentEncoding.Base64
        };
        calendarPart.ContentType.Charset = "utf-8";
        // The method parameter on the calendar part is what FromMessage later passes to Parse as
        // its hint.
        calendarPart.ContentType.Parameters.Add("method", method);
        var body = new MultipartAlternative
        {
            new TextPart("plain") { Text = text.ToString() },
            new TextPart("html") { Text = html.ToString() },
            calendarPart
        };

        var attachment = new MimePart("application", "ics")
        {
            Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(ics)), ContentEncoding.Default),
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
            ContentTransferEncoding = ContentEncoding.Base64,
            FileName = method == "REPLY" ? "yanit.ics" : "davet.ics"
        };
        // The alternative comes before the attachment, so FromMessage, taking the first match,
        // finds the text/calendar part first.
        var multipart = new Multipart("mixed");
        multipart.Add(body);
        multipart.Add(attachment);
        return multipart;
    }

    // ── Okuma ──────────────────────────────────────────────────────────────────

    public static string WhenText(CalendarEvent e)
    {
        var start = e.Start.LocalDateTime;
        var end = e.End.LocalDateTime;
        if (e.AllDay)
        {
            // AllDayEnd is exclusive, so one day is taken off. For example, an event on 5–6 June
            // has DTEND 7 June, last is 6 June, and a range is shown; a one-day event shows a
            // single date.
            var last = AllDayEnd(e).AddDays(-1);
            return last <= start.Date
                ? $"{start.ToString("d MMMM yyyy dddd", Tr)} (tüm gün)"
                : $"{start.ToString("d MMMM yyyy dddd", Tr)} – {last.ToString("d MMMM yyyy dddd", Tr)} (tüm gün)";
        }
        // Timed events crossing midnight show full dates on both sides; same-day events show one
        // date and a time range.
        if (start.Date != end.Date)
            return start.ToString("d MMMM yyyy dddd HH:mm", Tr) + " – " + end.ToString("d MMMM yyyy dddd HH:mm", Tr);
        return $"{start.ToString("d MMMM yyyy dddd", Tr)}, {start:HH:mm}–{end:HH:mm}";
    }

    public static Invitation FromMessage(MimeMessage message)
    {
        // BodyParts walks every leaf part in order and the first part that is calendar, ics, or
        // has an .ics file name wins.
        var part = message.BodyParts.OfType<MimePart>().FirstOrDefault(p =>
            p.ContentType.IsMimeType("text", "calendar")
            || p.ContentType.IsMimeType("application", "ics")
            || (p.FileName?.EndsWith(".ics", StringComparison.OrdinalIgnoreCase) ?? false));
        if (part?.Content == null) return null;
        try
        {
            // A TextPart is decoded with its own charset by MimeKit; any other part is decoded and
            // read as UTF-8.
            var text = part is TextPart t ? t.Text : ReadAll(part);
            return Parse(text, part.ContentType.Parameters["method"]);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException) { return null; }
    }

    private static string ReadAll(MimePart part)
    {
        using var ms = new MemoryStream();
        part.Content.DecodeTo(ms);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static Invitation Parse(string ics, string methodHint = null)
    {
        // Unfolds lines: after CRLF is normalised, a newline followed by one space or tab is
        // removed. For example, "DESCRIPTION:ab\r\n cd" becomes "DESCRIPTION:abcd".
        var lines = ics.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Split('\n');
        // A METHOD line outside the event overrides this hint.
        var method = (methodHint ?? "").ToUpperInvariant();
        CalendarEvent e = null;
        var inEvent = false;
        var inAlarm = false;
        var afterEvent = false;
        foreach (var raw in lines)
        {
            // Once the first END:VEVENT is seen every later line is skipped, so only the first
            // event is read.
            if (raw.Length == 0 || afterEvent) continue;
            var colon = FindValueColon(raw);
            if (colon < 0) continue;
            var key = raw[..colon];
            var value = raw[(colon + 1)..];
            var bits = key.Split(';');
            var name = bits[0].ToUpperInvariant();
            // Parameter values lose their surrounding quotes; a parameter name given twice throws
            // from ToDictionary.
            var parameters = bits.Skip(1).Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].ToUpperInvariant(), p => p[1].Trim('"'), StringComparer.OrdinalIgnoreCase);

            switch (name)
            {
                case "METHOD" when !inEvent: method = value.Trim().ToUpperInvariant(); break;
                // The reminder is always 15 minutes after parsing, because lines inside VALARM are
                // skipped and the trigger is never read.
                case "BEGIN" when value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase): inEvent = true; e = new CalendarEvent { IsOrganizer = false, ReminderMinutes = 15 }; break;
                case "BEGIN" when value.Equals("VALARM", StringComparison.OrdinalIgnoreCase): inAlarm = true; break;
                case "END" when value.Equals("VALARM", StringComparison.OrdinalIgnoreCase): inAlarm = false; break;
                case "END" when value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase): afterEvent = true; break;
            }
            // Skips lines before the event and inside an alarm, so the alarm's DESCRIPTION cannot
            // overwrite Notes.
            if (!inEvent || inAlarm || e == null) continue;

            switch (name)
            {
                case "UID": e.Uid = value.Trim(); break;
                case "SUMMARY": e.Title = Unescape(value); break;
                case "LOCATION": e.Location = Unescape(value); break;
                case "DESCRIPTION": e.Notes = Unescape(value).Trim(); break;
                case "URL": e.MeetingUrl = value.Trim(); break;
                // A non-numeric sequence becomes 0.
                case "SEQUENCE": e.Sequence = int.TryParse(value, out var s) ? s : 0; break;
                case "STATUS": e.Cancelled = value.Trim().Equals("CANCELLED", StringComparison.OrdinalIgnoreCase); break;
                case "RRULE": e.Recurring = true; break;
                // Only DTSTART decides AllDay; the flag returned for DTEND is discarded.
                case "DTSTART": (e.Start, e.AllDay) = ParseTime(value, parameters); break;
                case "DTEND": (e.End, _) = ParseTime(value, parameters); break;
                // The end is computed from Start as it stands at this line. If DURATION comes
                // before DTSTART, End ends up not after Start and is reset below.
                case "DURATION" when TryDuration(value, out var d): e.End = e.Start + d; break;
                case "ORGANIZER": e.OrganizerEmail = Mailto(value); e.OrganizerName = parameters.GetValueOrDefault("CN", ""); break;
                case "ATTENDEE":
                    {
                        // PARTSTAT values outside the three answers become "", which PartStat
                        // writes back as NEEDS-ACTION.
                        var a = new Attendee { Email = Mailto(value), Name = parameters.GetValueOrDefault("CN", "") };
                        a.Status = parameters.GetValueOrDefault("PARTSTAT", "").ToUpperInvariant() switch
                        {
                            "ACCEPTED" => "accepted",
                            "TENTATIVE" => "tentative",
                            "DECLINED" => "declined",
                            _ => ""
                        };
                        e.Attendees.Add(a);
                        break;
                    }
            }
        }

        // Without an event or a DTSTART there is nothing usable, so the result is null.
        if (e == null || e.Start == default) return null;
        // A missing or non-positive end becomes one day for all-day events and one hour for timed
        // ones.
        if (e.End <= e.Start) e.End = e.AllDay ? e.Start.AddDays(1) : e.Start.AddHours(1);
        if (method.Length == 0) method = "PUBLISH";
        // A CANCEL method marks the event cancelled even when STATUS says otherwise.
        if (method == "CANCEL") e.Cancelled = true;
        // Build appends the Zenmetix line and the URL to DESCRIPTION; removing it here stops the line
        // from doubling on each build and parse round trip.
        if (e.MeetingUrl.Length > 0) e.Notes = e.Notes.Replace(ZenmetixLine + e.MeetingUrl, "").Trim();
        return new Invitation(method, e);
    }

    /// <summary>Finds the first colon outside quotes, so a colon inside a quoted parameter such as CN is skipped.</summary>
    private static int FindValueColon(string line)
    {
        var inQuote = false;
        for (var i = 0; i < line.Length; i++)
        {
            // Each quote toggles the state. For example, in ATTENDEE;CN="A: B":mailto:x the colon
            // inside the quotes is passed over.
            if (line[i] == '"') inQuote = !inQuote;
            else if (line[i] == ':' && !inQuote) return i;
        }
        return -1;
    }

    private static string Mailto(string value)
    {
        value = value.Trim();
        // The prefix is matched case-insensitively; 7 is the length of "mailto:".
        return value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? value[7..] : value;
    }

    private static string Unescape(string value)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            // A backslash before n or N yields a newline and a backslash before any other
            // character keeps that character, so \; gives ; and \\ gives \. A trailing lone
            // backslash is kept.
            if (value[i] == '\\' && i + 1 < value.Length)
                sb.Append(value[++i] is 'n' or 'N' ? '\n' : value[i]);
            else
                sb.Append(value[i]);
        }
        return sb.ToString();
    }

    private static (DateTimeOffset, bool AllDay) ParseTime(string value, Dictionary<string, string> parameters)
    {
        value = value.Trim();
        // VALUE=DATE, or any 8-character value, is read as an all-day date at local midnight.
        if ((parameters.TryGetValue("VALUE", out var v) && v.Equals("DATE", StringComparison.OrdinalIgnoreCase)) || value.Length == 8)
        {
            var date = DateTime.ParseExact(value[..8], "yyyyMMdd", CultureInfo.InvariantCulture);
            return (new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Local)), true);
        }
        var utc = value.EndsWith('Z');
        // Only the first 15 characters, yyyyMMddTHHmmss, are parsed; a shorter value throws.
        var t = DateTime.ParseExact(value.TrimEnd('Z')[..15], "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        // UTC times are converted to the machine's local time.
        if (utc) return (new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToLocalTime(), false);
        if (parameters.TryGetValue("TZID", out var tzid))
        {
            var zone = FindZone(tzid);
            if (zone != null)
            {
                // The offset is taken from the zone for this wall time, and the instant is then
                // moved to local time.
                var offset = zone.GetUtcOffset(t);
                return (new DateTimeOffset(t, offset).ToLocalTime(), false);
            }
        }
        // Floating time is taken as local time.
        return (new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Local)), false);
    }

    private static TimeZoneInfo FindZone(string id)
    {
        // Outer whitespace and slashes are removed first, so "/Europe/Istanbul/" is looked up as
        // "Europe/Istanbul".
        id = id.Trim().Trim('/');
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // A prefixed id is tried again by its last two parts; if that fails too, no zone is used.
            var tail = string.Join('/', id.Split('/').TakeLast(2));
            // An id with two parts or fewer has a tail equal to itself, so it is not looked up
            // twice; null makes ParseTime fall back to floating local time.
            try { return tail != id ? TimeZoneInfo.FindSystemTimeZoneById(tail) : null; }
            catch (Exception ex2) when (ex2 is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
        }
    }

    private static bool TryDuration(string value, out TimeSpan duration)
    {
        // Uses the XML duration parser, which accepts values such as PT1H30M (1 h 30 min); on
        // failure End keeps whatever it held before.
        try { duration = System.Xml.XmlConvert.ToTimeSpan(value.Trim()); return true; }
        catch (FormatException) { duration = default; return false; }
    }
}
