/*
 * Sends and applies iCalendar meeting mail. As organizer, SendChangesAsync and SendCancelAsync
 * compare or cancel an event, raise its sequence and mail REQUEST or CANCEL messages through the
 * account that owns it. As invitee, RespondAsync stores or removes the event and mails a reply to
 * the organizer. ApplyIncoming matches a received message to a stored event by UID, recording
 * replies to the user's own meetings and cancellations of other people's. Sequence numbers are the
 * shared rule, so older messages do not overwrite newer state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmetix.App.Modules.Mail;

namespace Zenmetix.App.Modules.Calendar;

/// <summary>
/// iCalendar gönderim akışı: organizer tarafı daveti mesaja katıp yollar, alıcı tarafı
/// yanıtlar/iptali takvim hizmetiyle işler. Ekler <see cref="ICalendar"/> üzerinden üretilir.
/// </summary>
public static class Invitations
{
    /// <summary>
    /// Plan kaydedildi/güncellendiyse katılımcılara talebi (değişiklik varsa herkese, yoksa
    /// yalnız yeni kişilere), kaldırılanlara iptali yollar.
    /// </summary>
    public static async Task SendChangesAsync(CalendarEvent e, CalendarEvent? previous)
    {
        var account = AccountOf(e);
        // With no previous version, changed is false, oldEmails is empty and every attendee counts
        // as new, so the first save invites everyone without raising the sequence.
        var changed = previous is not null && (previous.Start != e.Start || previous.End != e.End
            || previous.AllDay != e.AllDay || previous.Title != e.Title || previous.Location != e.Location
            || previous.Notes != e.Notes || previous.MeetingUrl != e.MeetingUrl || previous.VideoMeeting != e.VideoMeeting);
        var oldEmails = previous?.Attendees.Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        var newEmails = e.Attendees.Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Emails are compared without case, so changing only the case of an address removes and
        // adds no one.
        var removed = previous?.Attendees.Where(a => !newEmails.Contains(a.Email)).ToList() ?? [];
        // Example: previous A,B and now B,C with no field changes gives removed [A] and cascade
        // [C]; the sequence still rises because someone was removed.
        var cascade = changed ? e.Attendees : e.Attendees.Where(a => !oldEmails.Contains(a.Email)).ToList();
        // Counts on from the previous sequence; adding attendees alone leaves it unchanged.
        if (changed || removed.Count > 0) e.Sequence = (previous?.Sequence ?? e.Sequence) + 1;
        // Runs after cascade is built but before sending; cascade holds the same attendee objects,
        // so the request goes out with cleared statuses.
        if (previous is not null && (previous.Start != e.Start || previous.End != e.End || previous.AllDay != e.AllDay))
            foreach (var a in e.Attendees) a.Status = ""; // zaman değişti, katılımlar yenilensin

        if (cascade.Count > 0) await MailService.Shared.SendAsync(account, ICalendar.InviteMessage(e, "REQUEST", cascade, changed));
        if (removed.Count > 0)
        {
            // A clone carries only the removed people, so the CANCEL lists them and not the
            // remaining attendees.
            var cancel = e.Clone();
            cancel.Attendees = removed;
            await MailService.Shared.SendAsync(account, ICalendar.InviteMessage(cancel, "CANCEL", removed, false));
        }
    }

    /// <summary>Etkinlik iptal edildi/silindi; davet edilenlere iptal bildirilir (yalnız organizer gönderir).</summary>
    public static async Task SendCancelAsync(CalendarEvent e)
    {
        // With no attendees nothing is sent and the sequence stays as it is.
        if (e.Attendees.Count == 0) return;
        e.Sequence++;
        await MailService.Shared.SendAsync(AccountOf(e), ICalendar.InviteMessage(e, "CANCEL", e.Attendees, false));
    }

    /// <summary>
    /// Kabul/Red/Belki: etkinlik takvime girer veya güncellenir, organizere PARTSTAT yanıtı gider.
    /// Reddedilen toplantı takvimde tutulmaz.
    /// </summary>
    public static async Task RespondAsync(CalendarEvent invite, string response, string accountId)
    {
        var account = MailService.Shared.AccountById(accountId)
            ?? throw new InvalidOperationException("Daveti alan e-posta hesabı bulunamadı.");
        var calendar = CalendarService.Shared;
        var existing = calendar.FindByUid(invite.Uid);
        // A new invitation is cloned, so the incoming invite object is not stored.
        var e = existing ?? invite.Clone();
        // Only a same or newer sequence overwrites the stored copy; an older invite keeps the
        // stored details but still records the response.
        if (existing is not null && invite.Sequence >= existing.Sequence)
        {
            e.Title = invite.Title; e.Location = invite.Location; e.Notes = invite.Notes;
            e.MeetingUrl = invite.MeetingUrl;
            e.Start = invite.Start; e.End = invite.End; e.AllDay = invite.AllDay; e.Sequence = invite.Sequence;
            e.Attendees = invite.Attendees;
        }
        e.IsOrganizer = false;
        e.AccountId = account.Id;
        e.MyResponse = response;
        // Cancellation is cleared only for a new event or a not-older invite.
        if (existing is null || invite.Sequence >= existing.Sequence) e.Cancelled = false;
        // When the account is not on the attendee list, a new attendee is built just for the reply
        // and is not added to the event.
        var me = e.Attendees.FirstOrDefault(a => a.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase)) ?? new Attendee
        {
            Email = account.Email,
            Name = account.DisplayName
        };
        me.Status = response;
        if (string.IsNullOrWhiteSpace(me.Name)) me.Name = account.DisplayName;
        // The reply is mailed before the calendar changes, so if sending throws, the calendar
        // stays as it was.
        if (e.OrganizerEmail.Contains('@')) await MailService.Shared.SendAsync(account, ICalendar.ReplyMessage(e, me, ""));

        if (response == "declined")
        {
            // A declined invitation that was never stored leaves nothing in the calendar.
            if (existing is not null) calendar.Remove(existing);
        }
        else calendar.Upsert(e);
    }

    /// <summary>
    /// Alınan bir invite mesajının iCalendar karşılığını takvime işler: bu kullanıcının kendi
    /// toplantısına gelen yanıtsa katılımcı durumunu günceller, başkasının toplantısıysa iptali tanır.
    /// Okunan mesajın kartında gösterilecek açıklamayı döner (etkisiz ya da uyuşmazsa null/boş).
    /// </summary>
    public static string? ApplyIncoming(ICalendar.Invitation invitation)
    {
        var calendar = CalendarService.Shared;
        var existing = calendar.FindByUid(invitation.Event.Uid);
        // Messages for events not in the calendar are ignored.
        if (existing is null) return null;
        switch (invitation.Method)
        {
            case "REPLY" when existing.IsOrganizer:
                var changes = new List<string>();
                foreach (var reply in invitation.Event.Attendees)
                {
                    var known = existing.Attendees.FirstOrDefault(a => a.Email.Equals(reply.Email, StringComparison.OrdinalIgnoreCase));
                    // Ignores repliers not on the stored list, empty statuses and unchanged ones;
                    // the calendar is saved only when something changed.
                    if (known is not null && reply.Status.Length > 0 && known.Status != reply.Status)
                    {
                        known.Status = reply.Status;
                        changes.Add((string.IsNullOrWhiteSpace(known.Name) ? known.Email : known.Name) + " " + known.StatusText);
                    }
                }
                if (changes.Count > 0) calendar.Save();
                // The summary lists every known replier with their current status, even when
                // nothing changed.
                return string.Join(", ", existing.Attendees
                    .Where(a => invitation.Event.Attendees.Any(r => r.Email.Equals(a.Email, StringComparison.OrdinalIgnoreCase)))
                    .Select(a => (string.IsNullOrWhiteSpace(a.Name) ? a.Email : a.Name) + " " + a.StatusText));
            case "CANCEL" when !existing.IsOrganizer:
                if (!existing.Cancelled)
                {
                    existing.Cancelled = true;
                    // The cancellation's sequence is kept, so an older invite answered later cannot undo it.
                    existing.Sequence = Math.Max(existing.Sequence, invitation.Event.Sequence);
                    calendar.Save();
                }
                // Returns the same notice when the event was already cancelled; a REPLY for
                // someone else's meeting or any other method returns null.
                return "Bu toplantı iptal edildi; takviminizde iptal olarak işaretlendi.";
        }
        return null;
    }

    /// <summary>
    /// Uses the event's own account first, then an account whose email matches the organizer, and
    /// throws when neither exists.
    /// </summary>
    private static MailAccount AccountOf(CalendarEvent e)
        => (e.AccountId is not null ? MailService.Shared.AccountById(e.AccountId) : null)
            ?? MailService.Shared.Accounts.FirstOrDefault(a => a.Email.Equals(e.OrganizerEmail, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Davet göndermek için E-posta bölümünde bir hesap ekleyin.");
}
