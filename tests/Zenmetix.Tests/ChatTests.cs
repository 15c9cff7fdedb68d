/*
 * Integration tests for accounts, the chat connection, the chat service and local chat history.
 * Most tests use a ChatServer that ChatServerFixture starts once per test class. SignedInAsync
 * registers an account with a unique email, verifies it with the server's code, and writes the
 * returned token into AccountClient's private _token field. StartAsync then starts a ChatService
 * and waits until it is connected. Delivery runs over a socket, so assertions poll through Until
 * every 50 ms. ChatConnectionTests time reconnect waits against a small HttpListener ticket
 * endpoint, ChatHistoryTests use the store alone, and ChatMeetingTests use the serialized
 * meeting-server collection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Zenmetix.App.Modules.Chat;
using Zenmetix.Stubs.ChatServer;

namespace Zenmetix.Tests;

/// <summary>The account and chat server stand-in (stubs/ChatServer) on a free loopback port.</summary>
public sealed class ChatServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The counter is increased with Interlocked, so concurrent SignedInAsync calls in one class
    /// still get distinct emails.
    /// </summary>
    private int _next;

    /// <summary>
    /// The property is set in InitializeAsync, which xUnit runs before any test in the class.
    /// </summary>
    public ChatServer Server { get; private set; } = null!;

    public Task InitializeAsync()
    {
        Server = ChatServer.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();

    /// <summary>
    /// Each call makes a new temp directory, so no two clients or services share session or history
    /// files.
    /// </summary>
    public static string TempRoot() => Directory.CreateTempSubdirectory("zenmetix-sohbet-").FullName;

    /// <summary>
    /// Registers through AccountClient and verifies with the mailed code. Sign-in itself writes the
    /// session with Windows data protection (and reads the app version through AppUpdater), which
    /// can't run here, so the token from the same "dogrula" answer is put where SignInAsync puts it.
    /// </summary>
    public async Task<(AccountClient Client, AccountInfo Me)> SignedInAsync(string name)
    {
        var email = $"{name.ToLowerInvariant()}{Interlocked.Increment(ref _next)}@ornek.test";
        var client = new AccountClient(Server.BaseUrl, TempRoot());
        await client.RegisterAsync(name + " Deneme", email, "gizli1234");
        // The base address ends in a slash, so the relative "dogrula" path resolves under
        // /api/hesap/ instead of replacing the last segment.
        using var http = new HttpClient { BaseAddress = new Uri(new Uri(Server.BaseUrl), "/api/hesap/") };
        // The verification code is taken from the server with Server.Code(email, "verify"), and
        // the device is registered as "test".
        var answer = await http.PostAsJsonAsync("dogrula", new { eposta = email, kod = Server.Code(email, "verify"), cihaz = "test", platform = "windows", surum = "1.0" });
        answer.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await answer.Content.ReadAsStringAsync());
        // All sign-in helpers here depend on this private field name through reflection. Renaming
        // _token in AccountClient breaks them at run time.
        typeof(AccountClient).GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(client, document.RootElement.GetProperty("token").GetString());
        // RefreshAsync loads the account with the injected token. A null result is turned into an
        // exception, so callers always get an AccountInfo.
        return (client, await client.RefreshAsync() ?? throw new InvalidOperationException());
    }

    public async Task<ChatService> StartAsync(AccountClient client, AccountInfo me, string? root = null)
    {
        var service = new ChatService(client, me, root ?? TempRoot());
        await service.StartAsync();
        // Connected is polled because it is not assumed to be true when StartAsync returns.
        await Until(() => service.Connected);
        return service;
    }

    /// <summary>
    /// The condition is checked before any delay, so a condition that is already true returns at
    /// once. With the default 10 seconds, the loop gives up with TimeoutException after a little
    /// over 10,000 ms of 50 ms waits.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > seconds * 1000) throw new TimeoutException("Beklenen durum gelmedi.");
            await Task.Delay(50);
        }
    }
}

public class ChatAccountTests(ChatServerFixture fixture) : IClassFixture<ChatServerFixture>
{
    [Fact]
    public async Task ServerRefusalsBecomeReadableAccountErrors()
    {
        var client = new AccountClient(fixture.Server.BaseUrl, ChatServerFixture.TempRoot());

        // Doğrulama hatası: alan hataları tek ileti olur.
        var weak = await Assert.ThrowsAsync<AccountException>(() => client.RegisterAsync("Ayşe", "ayse@ornek.test", "kisa"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, weak.Status);
        Assert.Equal("Şifre en az 8 karakter olmalı; harf ve rakam içermeli.", weak.Message);

        // Oturumsuz istek: sunucunun "Unauthenticated." iletisi yerel metne çevrilir.
        var anonymous = await Assert.ThrowsAsync<AccountException>(() => client.ContactsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
        Assert.Equal("Oturumunuz kapanmış. Lütfen yeniden giriş yapın.", anonymous.Message);

        // Sunucu yoksa durum 0.
        var offline = new AccountClient("http://127.0.0.1:9/", ChatServerFixture.TempRoot());
        var unreachable = await Assert.ThrowsAsync<AccountException>(() => offline.SendCodeAsync("a@b.test", "reset"));
        Assert.Equal((HttpStatusCode)0, unreachable.Status);
    }

    [Fact]
    public async Task SessionSurvivesNetworkErrorsButNotRevocation()
    {
        var (client, me) = await fixture.SignedInAsync("Oturum");
        Assert.True(client.HasSession);
        Assert.Equal(me.Id, client.Account!.Id);

        var renamed = await client.RenameAsync("Yeni Ad");
        Assert.Equal("Yeni Ad", renamed.Name);
        var devices = await client.DevicesAsync();
        // Only the device registered as "test" during verification exists, and it is marked as
        // this device.
        Assert.True(Assert.Single(devices).IsThisDevice);

        // Profil resmi çok parçalı yüklenir; hesap resmin adresini taşır.
        var picture = Path.Combine(ChatServerFixture.TempRoot(), "ben.png");
        // The server must return exactly these bytes with an image/png content type.
        await File.WriteAllBytesAsync(picture, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        var withPicture = await client.UploadPictureAsync(picture);
        using (var http = new HttpClient())
        {
            var served = await http.GetAsync(withPicture.Picture);
            Assert.Equal("image/png", served.Content.Headers.ContentType!.MediaType);
            Assert.Equal(await File.ReadAllBytesAsync(picture), await served.Content.ReadAsByteArrayAsync());
        }
        // Deleting the picture returns the account with Picture set to null.
        Assert.Null((await client.DeletePictureAsync()).Picture);

        // Sunucu çıkışı kabul edince oturum yerelde de kapanır; eski bilet artık 401 alır.
        await client.LogoutAsync();
        Assert.False(client.HasSession);
        // Once the session is gone, RefreshAsync returns null instead of throwing.
        Assert.Null(await client.RefreshAsync());
    }

    [Fact]
    public async Task RefreshClearsOnlyARejectedSession()
    {
        var (client, _) = await fixture.SignedInAsync("Yenile");
        var token = typeof(AccountClient).GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance)!;

        var offline = new AccountClient("http://127.0.0.1:9/", ChatServerFixture.TempRoot());
        // The valid token is copied into a client whose server cannot be reached. Refresh fails
        // with status 0, but the session is kept, because a network error does not prove the token
        // is invalid.
        token.SetValue(offline, token.GetValue(client));
        var error = await Assert.ThrowsAsync<AccountException>(() => offline.RefreshAsync());
        Assert.Equal((HttpStatusCode)0, error.Status);
        Assert.True(offline.HasSession);

        // A token the server rejects gives 401, and only in that case is the session cleared.
        token.SetValue(client, "gecersiz");
        var rejected = await Assert.ThrowsAsync<AccountException>(() => client.RefreshAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, rejected.Status);
        Assert.False(client.HasSession);
    }
}

public class ChatConnectionTests
{
    /// <summary>A ticket endpoint that records each request; the hub it names is a closed port.</summary>
    private static (HttpListener Listener, List<DateTime> Requests, AccountClient Client) TicketDesk(bool refuse)
    {
        // Binding to port 0 gets a free port from the OS. The probe is stopped so that
        // HttpListener can bind the same port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var requests = new List<DateTime>();
        // Kendi iş parçacığında: yüklü makinede meşgul iş havuzu isteğin saatini geciktirmesin.
        new Thread(() =>
        {
            // Stopping the listener makes GetContext throw, which ends this background thread.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // The test thread reads this list while this thread adds to it, so both sides lock
                // it.
                lock (requests) requests.Add(DateTime.UtcNow);
                // The refusing desk answers 401 "Unauthenticated.". The other desk hands out a
                // ticket for a hub the connection cannot reach, so every connect after a ticket
                // fails.
                var body = System.Text.Encoding.UTF8.GetBytes(refuse ? """{"message":"Unauthenticated."}""" : """{"bilet":"b","sunucu":"ws://127.0.0.1:9/sohbet/ws"}""");
                context.Response.StatusCode = refuse ? 401 : 200;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        var client = new AccountClient($"http://127.0.0.1:{port}/", ChatServerFixture.TempRoot());
        // A token is set so that the connection asks this desk for a ticket.
        typeof(AccountClient).GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, "t");
        return (listener, requests, client);
    }

    [Fact]
    public async Task FailedConnectsWaitLongerEachTimeAndARefusedTicketStopsTheLoop()
    {
        var (failing, tries, failingClient) = TicketDesk(refuse: false);
        var (refusing, refusals, refusedClient) = TicketDesk(refuse: true);
        await using (var connection = new ChatConnection(failingClient))
        await using (var refused = new ChatConnection(refusedClient))
        {
            connection.Start();
            refused.Start();
            // Three ticket requests give two gaps, one for each retry wait.
            await ChatServerFixture.Until(() => { lock (tries) return tries.Count >= 3; }, 20);
            // Bilet isteği ve başarısız bağlanma yüklü makinede bir saniyeyi aşabilir; üst sınırlar
            // bir sonraki beklemenin (4 sn, 8 sn) altında kalır, her aralık hangi beklemenin olduğunu gösterir.
            Assert.InRange((tries[1] - tries[0]).TotalSeconds, 1.8, 3.7);
            Assert.InRange((tries[2] - tries[1]).TotalSeconds, 3.8, 7.5);
            Assert.False(connection.IsConnected);
            // A refused ticket ends the loop after exactly one request. The failing connection
            // retried twice during the same time.
            Assert.Single(refusals);
        }
        // Stopping each listener also ends its background thread.
        failing.Stop();
        refusing.Stop();
    }
}

public class ChatServiceTests(ChatServerFixture fixture) : IClassFixture<ChatServerFixture>
{
    [Fact]
    public async Task DirectMessageIsConfirmedByTheEchoAndReadByThePeer()
    {
        var (aliClient, ali) = await fixture.SignedInAsync("Ali");
        var (ayseClient, ayse) = await fixture.SignedInAsync("Ayse");
        await using var aliChat = await fixture.StartAsync(aliClient, ali);
        await using var ayseChat = await fixture.StartAsync(ayseClient, ayse);
        // Adding Ayşe as a contact by email puts her in Ali's conversation list.
        await aliChat.AddContactAsync(ayse.Email);
        var incoming = new List<IncomingChatMessage>();
        // The handler locks the list because messages arrive on a different thread from the one
        // reading it.
        ayseChat.IncomingMessage += m => { lock (incoming) incoming.Add(m); };

        // The text is trimmed before sending. Ali's copy becomes Sent only once the server echoes
        // it back.
        await aliChat.SendAsync(ayse.Id, "  Merhaba Ayşe  ");
        await ChatServerFixture.Until(() => aliChat.History.Messages(ayse.Id).Single().State == ChatMessageState.Sent);
        await ChatServerFixture.Until(() => incoming.Count == 1);
        // For a direct message, Conversation is the sender's id and Title is the sender's name.
        Assert.Equal((ali.Id, "Merhaba Ayşe", ali.Name), (incoming[0].Conversation, incoming[0].Text, incoming[0].Title));
        Assert.Equal(1, ayseChat.History.TotalUnread());
        Assert.Contains(ayseChat.Conversations(), p => p.Id == ali.Id && p.Unread == 1 && p.Preview == "Merhaba Ayşe");

        // Ayşe okuyunca sayaç sıfırlanır, Ali'nin mesajı "okundu" olur.
        await ayseChat.MarkReadAsync(ali.Id);
        Assert.Equal(0, ayseChat.History.TotalUnread());
        // Ayşe's MarkReadAsync moves Ali's own copy to Read.
        await ChatServerFixture.Until(() => aliChat.History.Messages(ayse.Id).Single().State == ChatMessageState.Read);

        // Herkesten silinen mesaj iki tarafta da "silindi" kalır.
        await aliChat.DeleteMessageAsync(aliChat.History.Messages(ayse.Id).Single(), everyone: true);
        await ChatServerFixture.Until(() => ayseChat.History.Messages(ali.Id).Single().Deleted);
        // The conversation preview shows a fixed deleted marker instead of the text.
        Assert.Equal("🚫 Bu mesaj silindi", ayseChat.Conversations().Single(p => p.Id == ali.Id).Preview);
    }

    [Fact]
    public async Task MessagesWaitForAnOfflinePeerAndPresenceFollowsTheConnection()
    {
        var (aliClient, ali) = await fixture.SignedInAsync("Ali");
        var (canClient, can) = await fixture.SignedInAsync("Can");
        await using var aliChat = await fixture.StartAsync(aliClient, ali);
        await aliChat.AddContactAsync(can.Email);
        // Can has not connected yet, so Ali sees him as offline.
        Assert.False(aliChat.IsOnline(can.Id));

        await aliChat.SendAsync(can.Id, "Çevrimdışıyken");
        // The message reaches Sent even though Can is offline, because the server accepts it and
        // holds it for delivery.
        await ChatServerFixture.Until(() => aliChat.History.Messages(can.Id).Single().State == ChatMessageState.Sent);

        // Can bağlanınca bekleyen olay gelir; Ali onu çevrimiçi görür, görünmez olunca çevrimdışı.
        var canRoot = ChatServerFixture.TempRoot();
        // Can's history root is kept so that a second service can reopen it later.
        var canChat = await fixture.StartAsync(canClient, can, canRoot);
        await ChatServerFixture.Until(() => canChat.History.Messages(ali.Id).Count == 1);
        await ChatServerFixture.Until(() => aliChat.IsOnline(can.Id));
        // Going invisible makes Can look offline to Ali while his connection stays open.
        await canChat.SetStatusAsync(ChatStatus.Invisible);
        await ChatServerFixture.Until(() => !aliChat.IsOnline(can.Id));
        await canChat.DisposeAsync();

        // Onaylanmış olay yeniden bağlanınca tekrar gelmez.
        var again = new ChatService(canClient, can, canRoot);
        await using (again)
        {
            var repeated = 0;
            again.IncomingMessage += _ => repeated++;
            await again.StartAsync();
            await ChatServerFixture.Until(() => again.Connected);
            await Task.Delay(500);
            Assert.Equal(0, repeated);
            Assert.Equal(ChatStatus.Invisible, again.Status);
        }
    }

    [Fact]
    public async Task GroupMessagesReachMembersAndFollowMembershipChanges()
    {
        var (aliClient, ali) = await fixture.SignedInAsync("Ali");
        var (ayseClient, ayse) = await fixture.SignedInAsync("Ayse");
        var (canClient, can) = await fixture.SignedInAsync("Can");
        await using var aliChat = await fixture.StartAsync(aliClient, ali);
        await using var ayseChat = await fixture.StartAsync(ayseClient, ayse);
        await using var canChat = await fixture.StartAsync(canClient, can);
        var mentions = new List<IncomingChatMessage>();
        ayseChat.IncomingMessage += m => { lock (mentions) mentions.Add(m); };

        var key = await aliChat.CreateGroupAsync("Proje", [ayse.Id], null);
        // Group keys are negative, apart from account ids. ChatHistoryTests uses -3 as a group
        // peer in the same way.
        Assert.True(key < 0);
        Assert.True(aliChat.Group(key)!.IAmAdmin);
        await ChatServerFixture.Until(() => ayseChat.Group(key) is not null);

        // An "@" followed by the member's name marks the message as Mentioned for that member. The
        // title reads as "sender · group".
        await aliChat.SendAsync(key, "@" + ayse.Name + " bakar mısın?");
        await ChatServerFixture.Until(() => mentions.Count == 1);
        Assert.True(mentions[0].Mentioned);
        Assert.Equal(ali.Name + " · Proje", mentions[0].Title);
        await ayseChat.MarkReadAsync(key);
        await ChatServerFixture.Until(() => aliChat.History.Messages(key).Single().State == ChatMessageState.Read);
        // ReadBy reports readers by name, here Ayşe's full registered name.
        Assert.Equal([ayse.Name], aliChat.ReadBy(aliChat.History.Messages(key).Single()).Read);

        // Can eklenince biletler yenilenir; Ayşe'nin mesajı Can'a da ulaşır.
        await aliChat.AddGroupMembersAsync(key, [can.Id]);
        await ChatServerFixture.Until(() => canChat.Group(key) is not null);
        await ayseChat.SendAsync(key, "Hoş geldin Can");
        await ChatServerFixture.Until(() => canChat.History.Messages(key).Any(m => m.Text == "Hoş geldin Can"));
        // The check uses >= on the state, which relies on Read ordering after Sent in
        // ChatMessageState.
        await ChatServerFixture.Until(() => ayseChat.History.Messages(key).Last().State >= ChatMessageState.Sent);

        // Çıkarılan üye grubu artık göremez ve gönderemez.
        await aliChat.RemoveGroupMemberAsync(key, can.Id);
        await ChatServerFixture.Until(() => canChat.Group(key) is null);
        // Once the member is removed, the send fails locally with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => canChat.SendAsync(key, "Hâlâ burada mıyım?"));
    }

    [Fact]
    public async Task TypingIsShownToThePeerAndNamedInGroups()
    {
        var (aliClient, ali) = await fixture.SignedInAsync("Ali");
        var (ayseClient, ayse) = await fixture.SignedInAsync("Ayse");
        await using var aliChat = await fixture.StartAsync(aliClient, ali);
        await using var ayseChat = await fixture.StartAsync(ayseClient, ayse);

        await aliChat.TypingAsync(ayse.Id);
        await ChatServerFixture.Until(() => ayseChat.IsTyping(ali.Id));
        // The sender's own typing is never shown back to the sender.
        Assert.False(aliChat.IsTyping(ayse.Id));

        // Grupta yazan, grup biletiyle bildirilir ve ilk adıyla görünür.
        var key = await aliChat.CreateGroupAsync("Ekip", [ayse.Id], null);
        await ChatServerFixture.Until(() => ayseChat.Group(key) is not null);
        await ayseChat.TypingAsync(key);
        await ChatServerFixture.Until(() => aliChat.IsTyping(key));
        // Ayşe registered as "Ayse Deneme", and the typing list shows only the first name, "Ayse".
        Assert.Equal(["Ayse"], aliChat.TypingNames(key));
    }

    [Fact]
    public async Task DeclinedCallIsToldToTheCallerAndKeptWithTheInvitation()
    {
        var (aliClient, ali) = await fixture.SignedInAsync("Ali");
        var (ayseClient, ayse) = await fixture.SignedInAsync("Ayse");
        await using var aliChat = await fixture.StartAsync(aliClient, ali);
        await using var ayseChat = await fixture.StartAsync(ayseClient, ayse);

        // An invitation is MeetingInviteTitle, a newline and the meeting link.
        await aliChat.SendAsync(ayse.Id, ChatService.MeetingInviteTitle + "\nhttp://127.0.0.1:1/t/abcdefgh?k=0123456789abcdef");
        await ChatServerFixture.Until(() => ayseChat.History.Messages(ali.Id).Count == 1);
        var invite = ayseChat.History.Messages(ali.Id).Single();
        await ayseChat.DeclineCallAsync(ali.Id, invite.Id);
        // Declining marks the call "reddedildi" on Ayşe's side and sends CallDeclinedText back to
        // Ali.
        Assert.Equal("reddedildi", ayseChat.CallState(invite.Id));
        await ChatServerFixture.Until(() => aliChat.History.Messages(ayse.Id).Any(m => m.Text == ChatService.CallDeclinedText));
    }

    [Fact]
    public async Task WorkspaceInvitationIsAcceptedAndUnknownAddressesAreNotMailed()
    {
        var (aliClient, ali) = await fixture.SignedInAsync("Ali");
        var (ayseClient, ayse) = await fixture.SignedInAsync("Ayse");
        await using var aliChat = await fixture.StartAsync(aliClient, ali);
        await using var ayseChat = await fixture.StartAsync(ayseClient, ayse);

        var workspace = await aliChat.CreateWorkspaceAsync("Zenmetix A.Ş.");
        Assert.True(await aliChat.InviteAsync(workspace, ayse.Email));
        // InviteAsync returns true for an existing account and false for an unknown address.
        Assert.False(await aliChat.InviteAsync(workspace, "henuz-yok@ornek.test"));
        await ChatServerFixture.Until(() => ayseChat.Directory.Invites.Count == 1);

        await ayseChat.AcceptInviteAsync(ayseChat.Directory.Invites[0].Id);
        // Accepting updates Ayşe's own directory at once. Ali sees the new member only after the
        // update reaches him, which is why that side is polled.
        Assert.Contains(ayseChat.Directory.Workspaces.Single().Members, m => m.Id == ayse.Id);
        await ChatServerFixture.Until(() => aliChat.Workspace(workspace)!.Members.Count == 2);
        // Workspace colleagues count as known people even without being added as contacts.
        Assert.Contains(aliChat.KnownPeople(), p => p.Id == ayse.Id);

        // Şirket grubuna şirket dışından kişi eklenemez.
        var (_, outsider) = await fixture.SignedInAsync("Disari");
        // The server refuses the outsider, and its message is surfaced through AccountException.
        var refused = await Assert.ThrowsAsync<AccountException>(() => aliChat.CreateGroupAsync("Muhasebe", [outsider.Id], workspace));
        Assert.Equal("Şirket grubuna yalnızca şirketin çalışanları eklenebilir.", refused.Message);
    }

    [Fact]
    public async Task FileIsFetchedFromTheSenderAndRefusedWhenTheSenderIsAway()
    {
        var (aliClient, ali) = await fixture.SignedInAsync("Ali");
        var (ayseClient, ayse) = await fixture.SignedInAsync("Ayse");
        // This service is not declared with await using. It is disposed explicitly in the finally
        // block, after HOME is restored.
        var aliChat = await fixture.StartAsync(aliClient, ali);
        await using var ayseChat = await fixture.StartAsync(ayseClient, ayse);
        // Ali, Ayşe'nin çevrimiçi olup olmadığını izler (aşağıda sunucunun ayrılışı gördüğü bununla anlaşılır).
        await aliChat.AddContactAsync(ayse.Email);
        var source = Path.Combine(ChatServerFixture.TempRoot(), "rapor.txt");
        // Each line has 31 characters, but three of them are two-byte letters in UTF-8, so the
        // line takes 34 bytes. The file is therefore 306,000 bytes, and the attachment size must
        // match that byte count, not the character count.
        var content = string.Concat(Enumerable.Repeat("Zenmetix sohbet dosyası satırı\n", 9000));
        await File.WriteAllTextAsync(source, content);

        await aliChat.SendFileAsync(ayse.Id, source);
        await ChatServerFixture.Until(() => ayseChat.History.Messages(ali.Id).Count == 1);
        var message = ayseChat.History.Messages(ali.Id).Single();
        Assert.Equal(("rapor.txt", new FileInfo(source).Length), (message.Attachment!.Name, message.Attachment.Size));

        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME points at a fresh temp folder while files are fetched, and the finally block
        // restores the earlier value.
        Environment.SetEnvironmentVariable("HOME", ChatServerFixture.TempRoot());
        try
        {
            var progress = new List<double>();
            var path = await ayseChat.Files.GetAsync(message, new Progress<double>(p => { lock (progress) progress.Add(p); }));
            Assert.Equal(content, await File.ReadAllTextAsync(path));
            // The history records the downloaded file's path under the attachment id.
            Assert.Equal(path, ayseChat.History.FilePath(message.Attachment.Id));

            // Gönderen çevrimdışıyken indirme hemen anlaşılır bir hatayla biter.
            await ayseChat.SendFileAsync(ali.Id, source);
            // Ali's history then holds two attachments, his own file and the one from Ayşe.
            await ChatServerFixture.Until(() => aliChat.History.Messages(ayse.Id).Count(m => m.Attachment is not null) == 2);
            var fromAyse = aliChat.History.Messages(ayse.Id).Single(m => m.From == ayse.Id);
            await ChatServerFixture.Until(() => aliChat.IsOnline(ayse.Id));
            await ayseChat.DisposeAsync();
            // Sunucu kapanan bağlantıyı bir an sonra görür; ondan önce sorulursa istek Ayşe'nin
            // ölü oturumuna gider ve 30 sn "Gönderen yanıt vermedi" beklenir.
            await ChatServerFixture.Until(() => !aliChat.IsOnline(ayse.Id));
            // With the sender known to be offline, the fetch fails at once with
            // InvalidOperationException.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => aliChat.Files.GetAsync(fromAyse, null));
            Assert.Contains("çevrimiçi değil", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
            await aliChat.DisposeAsync();
        }
    }
}

public class ChatHistoryTests
{
    /// <summary>
    /// Each helper message belongs to conversation 7 and has the text "metin " followed by its id.
    /// </summary>
    private static ChatMessage Message(string id, long from, DateTimeOffset time, ChatMessageState state = ChatMessageState.Sent) =>
        new(id, 7, from, "metin " + id, time, state);

    [Fact]
    public void StateNeverGoesBackAndOnlyPendingMessagesTakeANewTime()
    {
        using var history = new ChatHistory(1, ChatServerFixture.TempRoot());
        var first = DateTimeOffset.Parse("2026-01-05T09:30:00Z");
        // The first add of an id returns true, and any repeat returns false. A repeated Pending
        // add still moves the time, here to five minutes later.
        Assert.True(history.AddMessage(Message("a", 1, first, ChatMessageState.Pending)));
        Assert.False(history.AddMessage(Message("a", 1, first.AddMinutes(5), ChatMessageState.Pending)));
        Assert.Equal(first.AddMinutes(5), history.Message("a")!.Time);
        Assert.Single(history.PendingOutgoing(1));

        // The Read at +9 minutes is applied. The Sent at +20 minutes changes neither the state nor
        // the time, because the state never goes back and the message is no longer pending.
        history.AddMessage(Message("a", 1, first.AddMinutes(9), ChatMessageState.Read));
        history.AddMessage(Message("a", 1, first.AddMinutes(20), ChatMessageState.Sent));
        Assert.Equal((ChatMessageState.Read, first.AddMinutes(9)), (history.Message("a")!.State, history.Message("a")!.Time));
        Assert.Empty(history.PendingOutgoing(1));
    }

    [Fact]
    public void GroupMessageIsReadOnlyWhenEnoughMembersRead()
    {
        using var history = new ChatHistory(1, ChatServerFixture.TempRoot());
        var t = DateTimeOffset.Parse("2026-01-05T09:30:00Z");
        // The with expression moves each message into group -3. m3 comes from account 2 and is
        // counted as unread.
        history.AddMessage(Message("m1", 1, t) with { Peer = -3 });
        history.AddMessage(Message("m2", 1, t.AddMinutes(1)) with { Peer = -3 });
        history.AddMessage(Message("m3", 2, t.AddMinutes(2)) with { Peer = -3 }, countUnread: true);

        history.MarkReadByGroupMember(-3, 1, 5, "m1", needed: 2);
        // The same reader, 5, marking m1 twice counts once, so with two readers needed m1 stays
        // Sent.
        history.MarkReadByGroupMember(-3, 1, 5, "m1", needed: 2);
        Assert.Equal(ChatMessageState.Sent, history.Message("m1")!.State);
        history.MarkReadByGroupMember(-3, 1, 6, "m2", needed: 2);
        // Reader 6 reading the later m2 also counts for m1, which then reaches two readers and
        // becomes Read. m2 has only one reader, so it stays Sent.
        Assert.Equal(ChatMessageState.Read, history.Message("m1")!.State);
        Assert.Equal(ChatMessageState.Sent, history.Message("m2")!.State);
        Assert.Equal([6L], history.Readers("m2"));

        Assert.Equal(1, history.TotalUnread());
        history.MarkDeleted("m3", from: 1);   // yalnızca gönderen silebilir
        Assert.False(history.Message("m3")!.Deleted);
        history.MarkDeleted("m3", from: 2);
        // The sender's delete marks m3 deleted and also removes its unread count.
        Assert.Equal((true, 0), (history.Message("m3")!.Deleted, history.TotalUnread()));
        // The export names each sender through the given function and shows a deleted message as
        // "(silindi)".
        Assert.EndsWith("Biri: (silindi)", history.Export(-3, id => id == 1 ? "Ben" : "Biri"));
    }

    [Fact]
    public void ContactsAreReplacedButPeopleWithMessagesStay()
    {
        using var history = new ChatHistory(1, ChatServerFixture.TempRoot());
        history.SetContacts([new AccountInfo(2, "Ayşe", "ayse@ornek.test", "http://resim/2"), new AccountInfo(3, "Can", "can@ornek.test")]);
        // A picture message with empty text from Ayşe is counted as unread.
        history.AddMessage(new ChatMessage("r", 2, 2, "", DateTimeOffset.UtcNow, ChatMessageState.Sent,
            new ChatAttachment("resim", "e1", "foto.png", 10, null, 0, 0)), countUnread: true);

        // Ayşe is no longer a contact but stays in the peer list because she has messages.
        // UpsertPeer then renames her.
        history.SetContacts([new AccountInfo(3, "Can", "can@ornek.test")]);
        history.UpsertPeer(2, "Ayşe Y.", "ayse@ornek.test");
        var peers = history.Peers();
        Assert.Equal([2L, 3L], peers.Select(p => p.Id));
        // The picture from the earlier contact data is kept, and the preview for an image
        // attachment is a fixed label.
        Assert.Equal(("Ayşe Y.", false, "📷 Resim", 1, "http://resim/2"), (peers[0].Name, peers[0].IsContact, peers[0].Preview, peers[0].Unread, peers[0].Picture));
        // The owner lookup returns the two ids the message was built with, both 2 here.
        Assert.Equal((2L, 2L), history.AttachmentOwner("e1"));
    }
}

/// <summary>
/// This class changes ZENMETIX_MEETING_SERVER, so it runs in the serialized collection with the
/// assistant client tests.
/// </summary>
[Collection("ZENMETIX_MEETING_SERVER")]
public sealed class ChatMeetingTests : IDisposable
{
    private readonly Zenmetix.Stubs.MeetingServer.MeetingServerStub _server = new();
    private readonly string? _previous = Environment.GetEnvironmentVariable("ZENMETIX_MEETING_SERVER");

    public ChatMeetingTests() => Environment.SetEnvironmentVariable("ZENMETIX_MEETING_SERVER", _server.BaseUrl);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZENMETIX_MEETING_SERVER", _previous);
        _server.Dispose();
    }

    [Fact]
    public async Task OnlyAnInvitationWithAMeetingLinkRings()
    {
        // StartMeetingAsync'in kurduğu toplantı: sunucudan gelen bağlantı davet mesajına yazılır.
        var meeting = new Zenmetix.App.Modules.Calendar.CalendarEvent
        {
            Title = "Sohbet: Ali – Ayşe", Start = DateTimeOffset.Now, End = DateTimeOffset.Now.AddHours(1),
            OrganizerEmail = "ali@ornek.test", OrganizerName = "Ali", IsOrganizer = true, VideoMeeting = true,
            Attendees = [new Zenmetix.App.Modules.Calendar.Attendee { Email = "ayse@ornek.test", Name = "Ayşe" }],
        };
        // SyncAsync registers the meeting with the stub and fills in MeetingUrl, which the next
        // assertions use.
        await Zenmetix.App.Modules.Meeting.MeetingClient.SyncAsync(meeting);

        // Only MeetingInviteTitle followed by a meeting-server link is treated as an invitation. A
        // missing title or a foreign URL gives null.
        Assert.Equal(meeting.MeetingUrl, ChatService.MeetingUrlIn(ChatService.MeetingInviteTitle + "\n" + meeting.MeetingUrl));
        Assert.Null(ChatService.MeetingUrlIn("Şuna bakın:\n" + meeting.MeetingUrl));
        Assert.Null(ChatService.MeetingUrlIn(ChatService.MeetingInviteTitle + "\nhttps://ornek.test/sayfa"));
    }
}
