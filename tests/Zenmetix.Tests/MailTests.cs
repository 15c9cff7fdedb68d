/*
 * Integration tests here drive MailConnection against local IMAP, SMTP and OAuth servers. Unit
 * tests also cover Turkish text repair, provider presets and the order of SecurityMode values.
 * MailTestEnv's module initializer sets the mail root, points both OAuth endpoints at a local
 * address and replaces OAuthFlow.OpenBrowser before any test runs, so sign-ins finish without a
 * real browser. ConnectAsync builds an account, a MailCache and a MailConnection and gives the
 * connection a freshly issued access token. The server tests then send through SMTP and poll the
 * cache, because delivery to IMAP is not immediate.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using MimeKit;
using Zenmetix.App.Modules.Mail;

namespace Zenmetix.Tests;

/// <summary>
/// Posta testlerinin ortamı: veriler geçici klasörde, OAuth adresleri yerel yedekte. Sunucular
/// ci/mail.sh ile açılır: IMAP 10143 (Dovecot), SMTP 10025 (aiosmtpd), OAuth 18791.
/// </summary>
internal static class MailTestEnv
{
    /// <summary>
    /// User is both sender and recipient in Message, so the tests expect every mail they send to
    /// come back to this account's INBOX.
    /// </summary>
    public const string User = "posta@zenmetix.test";
    /// <summary>
    /// Init gives both the Microsoft and the Google OAuth variables this one address, so both flows
    /// in the sign-in test talk to the same local server.
    /// </summary>
    public const string OAuth = "http://127.0.0.1:18791";

    /// <summary>
    /// ModuleInitializer runs Init when the test assembly loads, before any test in it touches the
    /// mail or OAuth classes.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // MailStore.Root is read once per process, so the folder is set before any mail class runs.
        Environment.SetEnvironmentVariable("ZENMETIX_MAIL_ROOT", Directory.CreateTempSubdirectory("zm-posta").FullName);
        // Because the temporary folder above is new for each process, every run starts without a
        // mail.db left from an earlier run.
        Environment.SetEnvironmentVariable("ZENMETIX_OAUTH_MICROSOFT", OAuth);
        Environment.SetEnvironmentVariable("ZENMETIX_OAUTH_GOOGLE", OAuth);
        // The "browser" follows the sign-in page's redirect to the app's loopback address.
        OAuthFlow.OpenBrowser = url => _ = Task.Run(async () =>
        {
            // Redirects are turned off so the handler can read the Location header and request it
            // itself, exactly once; Task.Run lets OpenBrowser return at once while OAuthFlow waits
            // on its loopback address.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var page = await http.GetAsync(url);
            if (page.Headers.Location is { } back) await http.GetAsync(back);
        });
    }

    /// <summary>
    /// Every call performs a full Google code exchange with a fixed client id and secret, so each
    /// test that connects gets its own token.
    /// </summary>
    public static async Task<OAuthFlow.TokenResult> SignInAsync()
        => await OAuthFlow.SignInAsync(OAuthFlow.Google("zenmetix-test", "gizli"), User, CancellationToken.None);

    /// <summary>An account on the local servers, signed in by XOAUTH2 with a token from the stand-in.</summary>
    public static async Task<(MailAccount Account, MailConnection Connection, MailCache Cache)> ConnectAsync()
    {
        // SecurityMode.None is used on both ports because the local servers on 10143 and 10025 are
        // reached without TLS.
        var account = new MailAccount
        {
            Email = User, DisplayName = "Deneme Posta", Auth = AuthMethod.OAuthGoogle,
            ImapHost = "127.0.0.1", ImapPort = 10143, ImapSecurity = SecurityMode.None,
            SmtpHost = "127.0.0.1", SmtpPort = 10025, SmtpSecurity = SecurityMode.None,
        };
        var cache = new MailCache();
        var connection = new MailConnection(account, new MailSettings(), cache);
        var token = await SignInAsync();
        // The connection needs a token before any server call; ConnectionTestLogsIn later calls
        // this same method again to swap in a bad one.
        connection.UseAccessToken(token.AccessToken, token.ExpiresAt);
        return (account, connection, cache);
    }

    /// <summary>
    /// The message goes from User to User as a single plain-text part, so sending it delivers a
    /// copy back into this account's own INBOX.
    /// </summary>
    public static MimeMessage Message(string subject, string body)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress("Deneme Posta", User));
        message.To.Add(new MailboxAddress("Alıcı", User));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = body };
        return message;
    }

    /// <summary>Syncs the folder until a message with the subject is cached (delivery is asynchronous).</summary>
    public static async Task<MailItem> WaitForAsync(MailConnection connection, MailCache cache, string accountId, string folder, string subject)
    {
        // With 40 rounds and 250 ms pauses, delivery gets about 10 seconds plus the time the syncs
        // take before the TimeoutException is thrown.
        for (var i = 0; i < 40; i++)
        {
            await connection.SyncFolderAsync(folder, false, CancellationToken.None);
            // Matching by subject alone is enough because every test adds a random eight-character
            // suffix to its subject.
            if (cache.GetMessages(accountId, folder, null).FirstOrDefault(m => m.Subject == subject) is { } item) return item;
            await Task.Delay(250);
        }
        throw new TimeoutException(subject + " gelmedi");
    }
}

/// <summary>
/// Each connecting test opens its own connection and disposes it at the end. All of them share one
/// live mailbox, so they rely on unique subjects rather than on empty folders.
/// </summary>
public class MailServerTests
{
    [Fact]
    public async Task SignInExchangesTheCodeAndRefreshRotatesOnlyMicrosoftsToken()
    {
        var google = await MailTestEnv.SignInAsync();
        Assert.Equal(MailTestEnv.User, google.Email);
        Assert.NotNull(google.RefreshToken);
        // The token must stay valid for more than 30 minutes from now, so an already expired or
        // very short-lived token fails here.
        Assert.True(google.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30));

        var refreshed = await OAuthFlow.RefreshAsync(OAuthFlow.Google("zenmetix-test", "gizli"), google.RefreshToken!, CancellationToken.None);
        Assert.NotEqual(google.AccessToken, refreshed.AccessToken);
        // The Google refresh yields a new access token but no refresh token, so the caller keeps
        // using the original refresh token.
        Assert.Null(refreshed.RefreshToken);

        // Microsoft: e-posta preferred_username'den gelir, yenileme anahtarı her seferinde değişir.
        var microsoft = OAuthFlow.Microsoft("zenmetix-test");
        var ms = await OAuthFlow.SignInAsync(microsoft, MailTestEnv.User, CancellationToken.None);
        Assert.Equal(MailTestEnv.User, ms.Email);
        var rotated = await OAuthFlow.RefreshAsync(microsoft, ms.RefreshToken!, CancellationToken.None);
        Assert.NotNull(rotated.RefreshToken);
        Assert.NotEqual(ms.RefreshToken, rotated.RefreshToken);
        // After rotation, the first Microsoft refresh token must be refused, and the exception
        // message must carry the refusal wording.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => OAuthFlow.RefreshAsync(microsoft, ms.RefreshToken!, CancellationToken.None));
        Assert.Contains("reddetti", error.Message);
    }

    [Fact]
    public async Task ConnectionTestLogsInWithTheTokenAndFailsWithoutOne()
    {
        var (account, connection, _) = await MailTestEnv.ConnectAsync();
        // The login must succeed with the valid token first, so the failure below can only come
        // from the token swap.
        await connection.TestAsync(CancellationToken.None);

        // An expiry an hour ahead keeps the bogus token looking current, so the failure has to
        // come from the server rejecting the login, raised as MailKit's AuthenticationException.
        connection.UseAccessToken("gecersiz", DateTimeOffset.UtcNow.AddHours(1));
        await Assert.ThrowsAsync<MailKit.Security.AuthenticationException>(() => connection.TestAsync(CancellationToken.None));
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task SyncSendReadBackAndSearch()
    {
        var (account, connection, cache) = await MailTestEnv.ConnectAsync();
        // SyncFoldersAsync has to run first, because the folder list and each folder's kind only
        // exist in the cache after it.
        await connection.SyncFoldersAsync(CancellationToken.None);
        // ToDictionary throws on a repeated key, so this line also checks that no two cached
        // folders share a kind.
        var kinds = cache.GetFolders(account.Id).ToDictionary(f => f.Kind, f => f.Path);
        Assert.Equal("INBOX", kinds["inbox"]);
        Assert.Equal("Sent", kinds["sent"]);
        Assert.Equal("Drafts", kinds["drafts"]);
        Assert.Equal("Trash", kinds["trash"]);
        Assert.Equal("Archive", kinds["archive"]);
        // The inbox must come first in the cached folder order.
        Assert.Equal("inbox", cache.GetFolders(account.Id)[0].Kind);
        // Syncing INBOX before sending gives a baseline, so the later sync can report the test
        // mail in UnseenNew as new.
        await connection.SyncFolderAsync("INBOX", true, CancellationToken.None);

        // The dotted capital İ in the subject is there for the case-insensitive search check
        // below, and the GUID suffix keeps the subject unique across runs.
        var subject = "İSTANBUL toplantısı " + Guid.NewGuid().ToString("N")[..8];
        await connection.SendAsync(MailTestEnv.Message(subject, "Ekteki fatura Çarşamba ödenecek."), CancellationToken.None);
        MailConnection.SyncResult? result = null;
        MailItem? item = null;
        // The loop keeps the SyncResult from the round that found the mail, so Changed and
        // UnseenNew below describe that particular sync.
        for (var i = 0; i < 40 && item is null; i++)
        {
            result = await connection.SyncFolderAsync("INBOX", false, CancellationToken.None);
            item = cache.GetMessages(account.Id, "INBOX", null).FirstOrDefault(m => m.Subject == subject);
            if (item is null) await Task.Delay(250);
        }
        Assert.NotNull(item);
        Assert.True(result!.Changed);
        Assert.Contains(item.Uid, result.UnseenNew);
        Assert.Equal("Deneme Posta", item.FromName);
        Assert.False(item.IsRead);

        // Fetching the body also stores it in the cache, so afterwards the item is BodyCached and
        // a file exists at BodyPath.
        var message = await connection.GetMessageAsync(item, CancellationToken.None);
        Assert.Contains("fatura", message.TextBody);
        Assert.True(item.BodyCached);
        Assert.True(File.Exists(cache.BodyPath(account.Id, "INBOX", item.Uid)));

        // Arama büyük/küçük harf ve Türkçe harflerden bağımsızdır; gövde metni de aranır, sözcükler VE ile bağlanır.
        Assert.Contains(cache.GetMessages(account.Id, null, "istanbul ÇARŞAMBA"), m => m.Uid == item.Uid);
        // "perşembe" appears in neither the subject nor the body, so the message must drop out
        // even though "istanbul" still matches.
        Assert.DoesNotContain(cache.GetMessages(account.Id, null, "istanbul perşembe"), m => m.Uid == item.Uid);

        // Bir sonraki eşitleme aynı iletiyi yeni saymaz.
        var again = await connection.SyncFolderAsync("INBOX", false, CancellationToken.None);
        Assert.DoesNotContain(item.Uid, again.UnseenNew);
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task FlagsMoveAndDeleteReachTheServer()
    {
        var (account, connection, cache) = await MailTestEnv.ConnectAsync();
        await connection.SyncFoldersAsync(CancellationToken.None);
        var subject = "Bayrak " + Guid.NewGuid().ToString("N")[..8];
        await connection.SendAsync(MailTestEnv.Message(subject, "taşınacak"), CancellationToken.None);
        var item = await MailTestEnv.WaitForAsync(connection, cache, account.Id, "INBOX", subject);

        // Both calls update the passed item object as well as the server, which the assertion on
        // item checks.
        await connection.SetSeenAsync([item], true, CancellationToken.None);
        await connection.SetFlaggedAsync([item], true, CancellationToken.None);
        Assert.True(item.IsRead && item.IsFlagged);
        // A fresh cache row, read back from the server's flags.
        cache.RemoveMessage(account.Id, "INBOX", item.Uid);
        // The sync must recreate the removed row, so the flags it carries can only have come from
        // the server.
        await connection.SyncFolderAsync("INBOX", true, CancellationToken.None);
        var reread = cache.GetMessages(account.Id, "INBOX", null).Single(m => m.Uid == item.Uid);
        Assert.True(reread.IsRead && reread.IsFlagged);

        // MoveAsync drops the INBOX row at once, but the Archive copy only appears once that
        // folder is synced, hence WaitForAsync.
        await connection.MoveAsync([reread], "Archive", CancellationToken.None);
        Assert.DoesNotContain(cache.GetMessages(account.Id, "INBOX", null), m => m.Subject == subject);
        var archived = await MailTestEnv.WaitForAsync(connection, cache, account.Id, "Archive", subject);

        // Silme önce çöp kutusuna taşır, çöp kutusunda kalıcı siler.
        await connection.DeleteAsync([archived], CancellationToken.None);
        // Syncing Archive after the delete shows the message left the server folder, not only the
        // cached row.
        await connection.SyncFolderAsync("Archive", true, CancellationToken.None);
        Assert.DoesNotContain(cache.GetMessages(account.Id, "Archive", null), m => m.Subject == subject);
        var trashed = await MailTestEnv.WaitForAsync(connection, cache, account.Id, "Trash", subject);
        await connection.DeleteAsync([trashed], CancellationToken.None);
        await connection.SyncFolderAsync("Trash", true, CancellationToken.None);
        Assert.DoesNotContain(cache.GetMessages(account.Id, "Trash", null), m => m.Subject == subject);
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task DraftIsSavedAndReplacedAndSentCopyIsKept()
    {
        var (account, connection, cache) = await MailTestEnv.ConnectAsync();
        await connection.SyncFoldersAsync(CancellationToken.None);
        var subject = "Taslak " + Guid.NewGuid().ToString("N")[..8];
        // The draft is stored in Drafts on the server and comes back already marked read.
        await connection.SaveDraftAsync(MailTestEnv.Message(subject, "yarım kalan"), CancellationToken.None);
        var draft = await MailTestEnv.WaitForAsync(connection, cache, account.Id, "Drafts", subject);
        Assert.True(draft.IsRead);
        // The sync after DeleteDraftAsync checks that the draft is gone on the server too.
        await connection.DeleteDraftAsync(draft, CancellationToken.None);
        await connection.SyncFolderAsync("Drafts", true, CancellationToken.None);
        Assert.DoesNotContain(cache.GetMessages(account.Id, "Drafts", null), m => m.Subject == subject);

        // "Diğer" hesaplarda gönderilen iletinin kopyası Gönderilmiş'e konur.
        await connection.AppendSentCopyAsync(MailTestEnv.Message(subject, "gönderildi"), CancellationToken.None);
        await MailTestEnv.WaitForAsync(connection, cache, account.Id, "Sent", subject);
        await connection.DisposeAsync();
    }

    [Fact]
    public void RepairMarkerMovesTheDatabaseAside()
    {
        // Runs in this class so no other test opens the shared mail.db meanwhile.
        var db = Path.Combine(MailStore.Root, "mail.db");
        // This first cache saves a folder under an account id that no other test uses, and it is
        // disposed before the marker is written.
        using (var first = new MailCache()) first.SaveFolders("onarim", [("INBOX", "Gelen Kutusu", "inbox")]);
        // A mail.db.onar file next to the database makes the next MailCache set the database
        // aside; only the file's existence is used here, not its content.
        File.WriteAllText(db + ".onar", "bozuk");
        using var fresh = new MailCache();
        Assert.False(File.Exists(db + ".onar"));
        // The set-aside copy is named mail.db.bozuk- plus a suffix, and the -wal and -shm filters
        // make sure the main file itself was moved, not only its companion files.
        Assert.Contains(Directory.GetFiles(MailStore.Root), f => Path.GetFileName(f).StartsWith("mail.db.bozuk-") && !f.EndsWith("-wal") && !f.EndsWith("-shm"));
        // The new database starts empty, so the folder saved before is no longer there.
        Assert.Empty(fresh.GetFolders("onarim"));
    }

    [Fact]
    public async Task PushReportsNewMailInTheInbox()
    {
        var (account, connection, cache) = await MailTestEnv.ConnectAsync();
        // Two completion sources turn the callbacks into awaitable signals: one for the
        // "dinleniyor" status and one for the change callback.
        var listening = new TaskCompletionSource();
        var changed = new TaskCompletionSource();
        using var stop = new CancellationTokenSource();
        var watch = connection.WatchInboxAsync(() => { changed.TrySetResult(); return Task.CompletedTask; }, stop.Token,
            status => { if (status == "dinleniyor") listening.TrySetResult(); });
        // Mail is sent only after the watcher reports it is listening; otherwise the message could
        // arrive before watching starts and never be reported.
        await listening.Task.WaitAsync(TimeSpan.FromSeconds(20));

        await connection.SendAsync(MailTestEnv.Message("Anlık " + Guid.NewGuid().ToString("N")[..8], "push"), CancellationToken.None);
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Cancelling must end WatchInboxAsync within 20 seconds, or WaitAsync throws a
        // TimeoutException and the test fails.
        stop.Cancel();
        await watch.WaitAsync(TimeSpan.FromSeconds(20));
        await connection.DisposeAsync();
    }
}

public class MailRuleTests
{
    /// <summary>
    /// Each input must repair to the expected text, and a second Repair on the output must change
    /// nothing, so already correct Turkish and accented text pass through untouched.
    /// </summary>
    [Theory]
    [InlineData("Ã‡ok gÃ¼zel bir gÃ¼n, ÅŸimdi Ä°stanbul'dayÄ±m", "Çok güzel bir gün, şimdi İstanbul'dayım")]
    [InlineData("DoÄŸum gÃ¼nÃ¼", "Doğum günü")]
    [InlineData("ÝSTANBUL'da þirket toplantýsý, Ðökhan baðlandý", "İSTANBUL'da şirket toplantısı, Ğökhan bağlandı")]
    [InlineData("ÃƒÂ§ok", "çok")]
    [InlineData("café résumé", "café résumé")]
    [InlineData("Zaten düzgün: ğüşöçıİ", "Zaten düzgün: ğüşöçıİ")]
    public void TurkishCharsetRepairsMojibakeAndLeavesRealTextAlone(string input, string expected)
    {
        var repaired = TurkishCharset.Repair(input);
        Assert.Equal(expected, repaired);
        Assert.Equal(repaired, TurkishCharset.Repair(repaired));
    }

    [Fact]
    public void TurkishCharsetGivesEmptyForNull() => Assert.Equal("", TurkishCharset.Repair(null));

    [Fact]
    public void PresetsKnowDomainsAndGuessTheRest()
    {
        // Domain lookup ignores case, and a known domain returns the shared preset object itself.
        var (gmail, known) = MailPresets.For("Ali@GMAIL.com");
        Assert.True(known);
        Assert.Same(MailPresets.Gmail, gmail);
        Assert.Equal(SecurityMode.SslOnConnect, gmail.SmtpSecurity);

        // For an unknown domain, the guess puts "mail." before the domain and uses 993 with SSL
        // for IMAP and 587 with STARTTLS for SMTP.
        var (guess, knownGuess) = MailPresets.For("ali@firma.com.tr");
        Assert.False(knownGuess);
        Assert.Equal("mail.firma.com.tr", guess.ImapHost);
        Assert.Equal((993, SecurityMode.SslOnConnect, 587, SecurityMode.StartTls), (guess.ImapPort, guess.ImapSecurity, guess.SmtpPort, guess.SmtpSecurity));
    }

    [Fact]
    public void SecurityModeFollowsTheAccountDialogsList()
    {
        // AccountDialog casts the list index (SSL/TLS, STARTTLS, Yok) to the enum.
        Assert.Equal([SecurityMode.SslOnConnect, SecurityMode.StartTls, SecurityMode.None], new[] { 0, 1, 2 }.Select(i => (SecurityMode)i));
    }
}
