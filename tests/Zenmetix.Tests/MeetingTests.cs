/*
 * Tests here cover the meeting client against a local meeting server, the parsing of meeting links
 * and the HTML pages placed beside the executable. MeetingClientTests starts a MeetingServerStub
 * for each test and points ZENMETIX_MEETING_SERVER at it in the constructor, then clears the
 * variable in Dispose. The collection attribute stops tests that change this process-wide variable
 * from running at the same time. One CalendarEvent goes through SyncAsync several times, so the
 * meeting id, server and URL written back onto it carry over from step to step.
 */
using Zenmetix.App.Modules.Calendar;
using Zenmetix.App.Modules.Meeting;
using Zenmetix.Stubs.MeetingServer;

namespace Zenmetix.Tests;

/// <summary>ZENMETIX_MEETING_SERVER'ı değiştiren testler bu koleksiyonda sırayla çalışır.</summary>
[Collection("ZENMETIX_MEETING_SERVER")]
public sealed class MeetingClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own empty server.
    /// </summary>
    private readonly MeetingServerStub _server = new();

    public MeetingClientTests() => Environment.SetEnvironmentVariable("ZENMETIX_MEETING_SERVER", _server.BaseUrl + "/");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZENMETIX_MEETING_SERVER", null);
        _server.Dispose();
    }

    /// <summary>
    /// The event starts in an hour and lasts an hour with one attendee, so the server accepts it;
    /// the error test makes End equal Start to get a rejection.
    /// </summary>
    private static CalendarEvent Event() => new()
    {
        Title = "Haftalık", VideoMeeting = true,
        Start = DateTimeOffset.Now.AddHours(1), End = DateTimeOffset.Now.AddHours(2),
        OrganizerEmail = "duzenleyen@zenmetix.test", OrganizerName = "Düzenleyen",
        Attendees = [new Attendee { Email = "katilimci@zenmetix.test", Name = "Katılımcı" }],
    };

    [Fact]
    public async Task RoomIsCreatedUpdatedRecreatedAndCancelled()
    {
        var e = Event();
        // The first sync creates a room and writes the meeting URL, id and server back onto the
        // event.
        await MeetingClient.SyncAsync(e);
        var link = MeetingLinks.Parse(e.MeetingUrl);
        Assert.NotNull(link);
        Assert.Equal((_server.BaseUrl, e.ZenmetixMeetingId), (link.Server, link.Id));
        Assert.Equal(_server.BaseUrl, e.ZenmetixMeetingServer);
        var room = _server.Rooms[e.ZenmetixMeetingId];
        // Attendees reach the server as a list under "katilimcilar", and each entry carries its
        // address under "eposta".
        Assert.Equal("katilimci@zenmetix.test", room.Details["katilimcilar"]![0]!["eposta"]!.ToString());
        // The client must send a version header with its requests.
        Assert.NotNull(_server.LastVersionHeader);

        // Düzenleme aynı odayı günceller.
        var id = e.ZenmetixMeetingId;
        e.Title = "Haftalık (ertelendi)";
        await MeetingClient.SyncAsync(e);
        Assert.Equal(id, e.ZenmetixMeetingId);
        Assert.Equal("Haftalık (ertelendi)", _server.Rooms[id].Details["baslik"]!.ToString());

        // Sunucu odayı bilmiyorsa (404) yenisi açılır.
        _server.Rooms.Clear();
        // The server has forgotten the room, so the update gets a 404 and SyncAsync opens a new
        // room with a new id instead of failing.
        await MeetingClient.SyncAsync(e);
        Assert.NotEqual(id, e.ZenmetixMeetingId);
        Assert.True(_server.Rooms.ContainsKey(e.ZenmetixMeetingId));

        // Görüntülü toplantı kapatılınca oda iptal edilir.
        e.VideoMeeting = false;
        // Turning VideoMeeting off cancels the room on the server and resets the event's id and
        // URL to empty strings.
        await MeetingClient.SyncAsync(e);
        Assert.Empty(_server.Rooms);
        Assert.Equal(("", ""), (e.ZenmetixMeetingId, e.MeetingUrl));
    }

    [Fact]
    public async Task ServerErrorsAndForeignLinksAreRefused()
    {
        var wrong = Event();
        wrong.End = wrong.Start;
        var error = await Assert.ThrowsAsync<MeetingServerException>(() => MeetingClient.SyncAsync(wrong));
        // The server's own error text is passed through unchanged as the exception message.
        Assert.Equal("Bitiş başlangıçtan sonra olmalı.", error.Message);

        // Başka bir sunucunun bağlantısına anahtar gönderilmez.
        var foreign = Event();
        foreign.MeetingUrl = "http://127.0.0.2:9/t/abcdefgh12?k=0123456789abcdefXYZ";
        Assert.Contains("tanınan", (await Assert.ThrowsAsync<MeetingServerException>(() => MeetingClient.ConnectAsync(foreign))).Message);
        Assert.Contains("tanınan", (await Assert.ThrowsAsync<MeetingServerException>(() => MeetingClient.MuteAsync(foreign, null))).Message);
        // A fresh event has no meeting URL, so this call fails with a different message than the
        // foreign link.
        Assert.Contains("bağlantısı yok", (await Assert.ThrowsAsync<MeetingServerException>(() => MeetingClient.ConnectAsync(Event()))).Message);

        // Nothing listens on port 1, so SyncAsync must fail with the unreachable message; Dispose
        // clears the variable afterwards.
        Environment.SetEnvironmentVariable("ZENMETIX_MEETING_SERVER", "http://127.0.0.1:1");
        Assert.Contains("ulaşılamadı", (await Assert.ThrowsAsync<MeetingServerException>(() => MeetingClient.SyncAsync(Event()))).Message);
    }
}

public class MeetingLinkTests
{
    [Fact]
    public void PagesLieBesideTheExeWhereTheWindowsLoadThem()
    {
        // MeetingWindow ve AssistantView sayfalarını exe'nin yanındaki Toplanti/ ve Asistan/ klasörlerinden açar.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Toplanti", "toplanti.html")));
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Asistan", "asistan.html")));
    }

    [Theory]
    [InlineData("https://toplanti.example/t/abcdefgh12?k=0123456789abcdefXYZ", "https://toplanti.example", "abcdefgh12")]
    [InlineData("http://127.0.0.1:8790/t/a_b-c_d-e/?x=1&k=0123456789abcdef", "http://127.0.0.1:8790", "a_b-c_d-e")]
    [InlineData("https://toplanti.example/t/kisa?k=0123456789abcdefXYZ", null, null)]
    [InlineData("https://toplanti.example/t/abcdefgh12?k=kisaanahtar", null, null)]
    [InlineData("https://toplanti.example/x/t/abcdefgh12?k=0123456789abcdefXYZ", null, null)]
    [InlineData("https://teams.microsoft.com/l/meetup-join/19%3ameeting", null, null)]
    public void ParseTakesOnlyOwnLinks(string url, string? server, string? id)
    {
        // A link is accepted only when /t/ follows the host directly, the id is long enough and k
        // has at least 16 characters. An extra query parameter and a trailing slash are allowed,
        // while the four-letter id "kisa" and the 11-character key "kisaanahtar" are rejected.
        var link = MeetingLinks.Parse(url);
        Assert.Equal((server, id), (link?.Server, link?.Id));
    }

    [Fact]
    public void OtherProvidersLinksAreFoundInLocationAndNotes()
    {
        // The meeting link is taken from Notes rather than the map link in Location, and the
        // trailing ")." is trimmed from it.
        var e = new CalendarEvent { Location = "Oda 1, https://ornek.com/harita", Notes = "Katılmak için: https://firma.zoom.us/j/123456789?pwd=abc)." };
        Assert.Equal("https://firma.zoom.us/j/123456789?pwd=abc", MeetingLinks.For(e));
        Assert.True(MeetingLinks.Has(e));
        // An ordinary web page link alone does not count as a meeting link.
        Assert.False(MeetingLinks.Has(new CalendarEvent { Notes = "https://ornek.com" }));
    }
}
