/*
 * Tests the assistant client against a local meeting server stub, and the conversation store that
 * keeps its data on disk. The client tests point the ZENMETIX_MEETING_SERVER environment variable
 * at the stub in the constructor and put the earlier value back in Dispose. That variable is
 * process-wide, so these tests join a collection with parallelization turned off. The store tests
 * write to a fresh temp directory and then read it back through new store instances. This checks
 * that conversations, titles, the device id and the consent flag carry over between instances that
 * share the same root.
 */
using Zenmetix.App.Modules.Assistant;
using Zenmetix.Stubs.MeetingServer;

namespace Zenmetix.Tests;

/// <summary>Tests that point ZENMETIX_MEETING_SERVER at a stand-in run one at a time.</summary>
[CollectionDefinition("ZENMETIX_MEETING_SERVER", DisableParallelization = true)]
public sealed class MeetingServerCollection;

/// <summary>
/// ChatMeetingTests joins this same collection, because both classes change the one environment
/// variable and must not overlap.
/// </summary>
[Collection("ZENMETIX_MEETING_SERVER")]
public sealed class AssistantClientTests : IDisposable
{
    private readonly MeetingServerStub _server = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value before it is
    /// replaced, and Dispose can restore it even when it was null.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("ZENMETIX_MEETING_SERVER");
    /// <summary>
    /// The store is used here only for its DeviceId. The stub accepts that id, while the made-up id
    /// "tanimsiz" is refused as Unauthorized.
    /// </summary>
    private readonly AssistantStore _store = new(Directory.CreateTempSubdirectory("zenmetix-asistan-").FullName);

    public AssistantClientTests() => Environment.SetEnvironmentVariable("ZENMETIX_MEETING_SERVER", _server.BaseUrl);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZENMETIX_MEETING_SERVER", _previous);
        _server.Dispose();
    }

    /// <summary>
    /// Each string becomes one user turn, and the whole async stream is drained into a list. An
    /// exception raised while streaming comes out of this await, which is how ThrowsAsync in the
    /// refusal test catches it.
    /// </summary>
    private static async Task<List<AssistantEvent>> Collect(AssistantClient client, params string[] userTurns)
    {
        var events = new List<AssistantEvent>();
        var turns = userTurns.Select(t => new ChatTurn { Role = "user", Content = t });
        await foreach (var e in client.ChatAsync(turns, "", CancellationToken.None)) events.Add(e);
        return events;
    }

    [Fact]
    public async Task StatusAndStreamedReplyCountTheDailyMessages()
    {
        var client = new AssistantClient(_store.DeviceId());
        var before = await client.StatusAsync();
        Assert.True(before.Acik);
        Assert.NotEmpty(before.Modeller);

        var events = await Collect(client, "Merhaba asistan, nasılsın?");
        var tool = Assert.Single(events, e => e.Kind == AssistantEventKind.Tool);
        // For "Merhaba asistan, nasılsın?", the counting tool reports three words and 26
        // characters: 7 + 1 + 8 + 1 + 9.
        Assert.Equal(("sayac", "3 kelime, 26 karakter"), (tool.Tool, tool.Text));
        Assert.Contains("Merhaba asistan, nasılsın?", string.Concat(events.Where(e => e.Kind == AssistantEventKind.Text).Select(e => e.Text)));
        Assert.Equal(AssistantEventKind.End, events[^1].Kind);
        // The closing End event carries the remaining daily count in Number, one less than before.
        // The next line checks that a fresh status call agrees.
        Assert.Equal(before.Kalan - 1, events[^1].Number);
        Assert.Equal(before.Kalan - 1, (await client.StatusAsync()).Kalan);
    }

    [Fact]
    public async Task RefusalsAreToldApart()
    {
        var stranger = await Assert.ThrowsAsync<AssistantServerException>(() => Collect(new AssistantClient("tanimsiz"), "Merhaba"));
        Assert.Equal((AssistantError.Unauthorized, "Bu cihaz tanınmadı."), (stranger.Why, stranger.Message));

        var client = new AssistantClient(_store.DeviceId());
        // The limits are changed on the shared stub after the client is built. A message longer
        // than 10 characters is classed as Other, and the server's text is passed through.
        _server.AssistantLongestMessage = 10;
        var tooLong = await Assert.ThrowsAsync<AssistantServerException>(() => Collect(client, "Bu mesaj sınırdan uzun"));
        Assert.Equal(AssistantError.Other, tooLong.Why);
        Assert.StartsWith("Mesaj çok uzun", tooLong.Message);

        // A daily limit of zero gives Quota, with an upgrade link built from the stub's base URL.
        _server.AssistantDailyLimit = 0;
        var quota = await Assert.ThrowsAsync<AssistantServerException>(() => Collect(client, "Kısa"));
        Assert.Equal(AssistantError.Quota, quota.Why);
        Assert.Equal(_server.BaseUrl + "/yukselt", quota.UpgradeUrl);

        // The client was built before this change and still ends up offline, so it reads the
        // variable on each call. Both status and chat report AssistantOffline here, not a server
        // error.
        Environment.SetEnvironmentVariable("ZENMETIX_MEETING_SERVER", "http://127.0.0.1:9");
        await Assert.ThrowsAsync<AssistantOffline>(() => client.StatusAsync());
        await Assert.ThrowsAsync<AssistantOffline>(() => Collect(client, "Kısa"));
    }
}

public class AssistantStoreTests
{
    [Fact]
    public void ConversationsAreKeptUnderTheRootNewestFirst()
    {
        var root = Directory.CreateTempSubdirectory("zenmetix-asistan-").FullName;
        // The parameterless constructor takes its root from ZENMETIX_ASSISTANT_ROOT. The finally
        // block clears the variable even if construction throws, so no later store picks it up.
        Environment.SetEnvironmentVariable("ZENMETIX_ASSISTANT_ROOT", root);
        AssistantStore store;
        try { store = new AssistantStore(); }
        finally { Environment.SetEnvironmentVariable("ZENMETIX_ASSISTANT_ROOT", null); }
        Assert.Equal(root, store.Root);

        var first = store.Create("Birinci soru");
        first.Messages.Add(new ChatTurn { Content = "Birinci soru" });
        store.Save(first);
        // The title keeps only the first line and collapses whitespace, so "  İkinci
        // soru\nayrıntı" becomes "İkinci soru".
        var second = store.Create("  İkinci   soru\nayrıntı");
        store.Save(second);
        store.Rename(first.Id, "  Yeni başlık ");
        // Renaming the first conversation does not move it ahead of the second one. Rename also
        // trims the new title.
        Assert.Equal([second.Id, first.Id], store.All().Select(c => c.Id));

        // Yeni bir depo konuşmaları dosyalardan okur.
        var again = new AssistantStore(root);
        Assert.Equal(["İkinci soru", "Yeni başlık"], again.All().Select(c => c.Title));
        Assert.Equal("Birinci soru", again.Get(first.Id)!.Messages.Single().Content);
        again.Delete(second.Id);
        Assert.Equal([first.Id], new AssistantStore(root).All().Select(c => c.Id));

        // The device id is the same for every instance over one root and is 32 lowercase hex
        // characters. The consent flag starts false, and a value set through one instance is seen
        // by the other.
        Assert.Equal(store.DeviceId(), again.DeviceId());
        Assert.Matches("^[0-9a-f]{32}$", again.DeviceId());
        Assert.False(again.ClaudeConsent);
        again.ClaudeConsent = true;
        Assert.True(store.ClaudeConsent);
    }

    [Fact]
    public void TitlesAreCutAtAWordNearFortyEightCharacters()
    {
        Assert.Equal("Yeni konuşma", AssistantStore.TitleFrom("   "));
        // The kept text is exactly 48 characters and ends where a space follows. The cut therefore
        // falls on a word boundary and "…" is added.
        Assert.Equal("Bu başlık tam olarak kırk sekiz karakterden uzun…",
            AssistantStore.TitleFrom("Bu başlık tam olarak kırk sekiz karakterden uzun olan bir ilk satır"));
        // A 60-character run with no space has no word boundary, so it is cut hard at 48
        // characters before the ellipsis.
        Assert.Equal(new string('a', 48) + "…", AssistantStore.TitleFrom(new string('a', 60)));
    }
}
