/*
 * Handles the network side of one mail account and keeps a MailCache in step with the server. Most
 * operations go through WithImapAsync, which holds _gate while it connects and authenticates the
 * single shared ImapClient if needed and then runs one step, so calls from different callers never
 * interleave on that client. Authentication uses either the stored password or an OAuth2 access
 * token that AccessTokenAsync caches and refreshes under its own lock. Sending opens a fresh SMTP
 * client for each call, and WatchInboxAsync keeps a separate IMAP client in IDLE. DeleteAsync,
 * AppendSentCopyAsync and SaveDraftAsync look up the folder kinds saved by SyncFoldersAsync, so
 * folders must be synced first for them to find trash, sent or drafts.
 */
using System.IO;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Zenmetix.App.Modules.Mail;

/// <summary>
/// Bir hesabın IMAP/SMTP bağlantısı: klasör ve ileti eşitleme, gövde indirme, bayraklar, taşıma,
/// silme, gönderme, taslak ve IDLE ile anlık bildirim. İşlemler tek IMAP istemcisini sırayla
/// kullanır; gelen kutusu izleme kendi istemcisiyle çalışır.
/// </summary>
public sealed class MailConnection : IAsyncDisposable
{
    /// <summary>An ordinary sync checks flags and deletions only for this many newest messages.</summary>
    private const int RecentWindow = 500;
    /// <summary>At most this many new headers are fetched per folder and sync.</summary>
    private const int MaxNewPerSync = 2000;
    /// <summary>
    /// Length of one IDLE round in WatchInboxAsync, after which IDLE is ended and started again.
    /// </summary>
    private static readonly TimeSpan IdleRestart = TimeSpan.FromMinutes(9);

    private readonly MailAccount _account;
    private readonly MailSettings _settings;
    private readonly ImapClient _imap = new();
    /// <summary>
    /// Allows one operation on _imap at a time, including its connect and login; DisposeAsync also
    /// waits on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Lets only one caller refresh the access token; others wait and then find the refreshed token
    /// in the cached fields.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    /// <summary>
    /// Cached OAuth access token and its expiry; null until UseAccessToken or a refresh sets it.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _accessExpires;

    public MailConnection(MailAccount account, MailSettings settings, MailCache cache)
    {
        _account = account;
        _settings = settings;
        Cache = cache;
    }

    public MailCache Cache { get; }

    /// <summary>Klasör eşitleme sonucu: önbellek değişti mi, yeni eklenen okunmamış iletiler.</summary>
    public sealed record SyncResult(bool Changed, IReadOnlySet<uint> UnseenNew);

    /// <summary>
    /// Falls back to the email address when no separate user name is set or it is only whitespace.
    /// </summary>
    private string UserName => string.IsNullOrWhiteSpace(_account.UserName) ? _account.Email : _account.UserName;

    /// <summary>
    /// Maps the account's security setting to the MailKit option; any value not listed uses Auto.
    /// </summary>
    private static SecureSocketOptions Socket(SecurityMode mode) => mode switch
    {
        SecurityMode.SslOnConnect => SecureSocketOptions.SslOnConnect,
        SecurityMode.StartTls => SecureSocketOptions.StartTls,
        SecurityMode.None => SecureSocketOptions.None,
        _ => SecureSocketOptions.Auto,
    };

    /// <summary>Oturumda alınmış erişim anahtarını kullanır (yenileme gerekmeden).</summary>
    public void UseAccessToken(string accessToken, DateTimeOffset expiresAt)
    {
        _accessToken = accessToken;
        _accessExpires = expiresAt;
    }

    /// <summary>
    /// A valid access token, refreshed with the account's refresh token when it is missing or
    /// expires within a minute. A refresh token the provider rotates is stored on the account.
    /// </summary>
    private async Task<string> AccessTokenAsync(CancellationToken cancellation)
    {
        await _tokenGate.WaitAsync(cancellation);
        try
        {
            // A token is reused only while it stays valid for more than a minute from now; for
            // example, one expiring in 30 seconds is refreshed.
            if (_accessToken is not null && _accessExpires > DateTimeOffset.UtcNow.AddMinutes(1)) return _accessToken;
            // Without a refresh token the user must sign in again, so an AuthenticationException
            // with that hint is thrown.
            var refresh = _account.RefreshToken
                ?? throw new AuthenticationException("Oturum süresi doldu; hesap ayarlarından tarayıcıda yeniden oturum açın.");
            // OAuthMicrosoft selects the Microsoft flow and every other non-password method
            // selects the Google flow, with a missing client secret sent as empty.
            var provider = _account.Auth == AuthMethod.OAuthMicrosoft
                ? OAuthFlow.Microsoft(_settings.MicrosoftClientId)
                : OAuthFlow.Google(_settings.GoogleClientId, _settings.GoogleClientSecret ?? "");
            var token = await OAuthFlow.RefreshAsync(provider, refresh, cancellation);
            // Only a non-empty refresh token that differs from the current one replaces it.
            if (token.RefreshToken is { Length: > 0 } rotated && rotated != refresh) _account.RefreshToken = rotated;
            UseAccessToken(token.AccessToken, token.ExpiresAt);
            return token.AccessToken;
        }
        finally { _tokenGate.Release(); }
    }

    /// <summary>
    /// Signs in an IMAP or SMTP client through their common MailService base. Password accounts use
    /// the user name and password, with null treated as empty; other accounts use SASL OAuth2 with
    /// a current access token.
    /// </summary>
    private async Task AuthenticateAsync(MailKit.MailService service, CancellationToken cancellation)
    {
        if (_account.Auth == AuthMethod.Password)
            await service.AuthenticateAsync(UserName, _account.Password ?? "", cancellation);
        else
            await service.AuthenticateAsync(new SaslMechanismOAuth2(UserName, await AccessTokenAsync(cancellation)), cancellation);
    }

    private async Task<ImapClient> OpenImapAsync(ImapClient client, CancellationToken cancellation)
    {
        // Connects and logs in only what is missing, so a dropped shared client is reopened on the
        // next call and a live one is reused.
        if (!client.IsConnected)
            await client.ConnectAsync(_account.ImapHost, _account.ImapPort, Socket(_account.ImapSecurity), cancellation);
        if (!client.IsAuthenticated) await AuthenticateAsync(client, cancellation);
        return client;
    }

    private async Task<SmtpClient> OpenSmtpAsync(CancellationToken cancellation)
    {
        // Each call creates its own client. The caller owns and disposes it on success; a failed
        // connect or login disposes it before the exception goes on.
        var smtp = new SmtpClient();
        try
        {
            await smtp.ConnectAsync(_account.SmtpHost, _account.SmtpPort, Socket(_account.SmtpSecurity), cancellation);
            // A relay that offers no AUTH takes mail without a login.
            if (smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication)) await AuthenticateAsync(smtp, cancellation);
            return smtp;
        }
        catch
        {
            smtp.Dispose();
            throw;
        }
    }

    /// <summary>Runs one IMAP step at a time on the shared client.</summary>
    private async Task<T> WithImapAsync<T>(Func<ImapClient, Task<T>> action, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        // The gate is taken before connecting, so opening and the step form one unit; the release
        // in finally frees it even when the step throws.
        try { return await action(await OpenImapAsync(_imap, cancellation)); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Untyped form that wraps the action so it returns a dummy value.
    /// </summary>
    private Task WithImapAsync(Func<ImapClient, Task> action, CancellationToken cancellation)
        => WithImapAsync(async client => { await action(client); return true; }, cancellation);

    private static async Task<IMailFolder> OpenFolderAsync(ImapClient client, string path, FolderAccess access, CancellationToken cancellation)
    {
        var folder = await client.GetFolderAsync(path, cancellation);
        // FolderAccess orders ReadOnly below ReadWrite, so a folder already open for writing
        // serves a read, while one open only for reading is reopened for a write.
        if (!folder.IsOpen || folder.Access < access) await folder.OpenAsync(access, cancellation);
        return folder;
    }

    /// <summary>IMAP ve SMTP girişini dener.</summary>
    public async Task TestAsync(CancellationToken cancellation)
    {
        // The test uses its own clients rather than the shared one, and any failure in connecting
        // or signing in goes to the caller.
        using (var imap = new ImapClient())
        {
            await OpenImapAsync(imap, cancellation);
            await imap.DisconnectAsync(true, cancellation);
        }
        using var smtp = await OpenSmtpAsync(cancellation);
        await smtp.DisconnectAsync(true, cancellation);
    }

    /// <summary>Sunucudaki klasörleri türleriyle önbelleğe yazar.</summary>
    public Task SyncFoldersAsync(CancellationToken cancellation) => WithImapAsync(async client =>
    {
        // The first personal namespace is the listing root; a server that announces none is listed
        // from an empty root with '/' as the separator.
        var root = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace('/', "");
        // Lists all folders, not only subscribed ones, and skips those that cannot be selected or
        // no longer exist.
        var folders = (await client.GetFoldersAsync(root, StatusItems.None, false, cancellation))
            .Where(f => !f.Attributes.HasFlag(FolderAttributes.NonExistent) && !f.Attributes.HasFlag(FolderAttributes.NoSelect))
            .Select(f => (Path: f.FullName, f.Name, Kind: KindOf(f, client.Inbox)))
            .ToList();
        // The inbox may not be listed under the namespace; it always comes first.
        if (folders.All(f => f.Kind != "inbox")) folders.Insert(0, (client.Inbox.FullName, client.Inbox.Name, "inbox"));
        // OrderBy is stable, so apart from the inbox moving to the front the server's order is
        // kept.
        folders = folders.OrderBy(f => f.Kind == "inbox" ? 0 : 1).ToList();
        // "Gelen Kutusu" reads better than the protocol name.
        Cache.SaveFolders(_account.Id, folders.Select(f => (f.Path, f.Kind == "inbox" && f.Name.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "Gelen Kutusu" : f.Name, f.Kind)).ToList());
    }, cancellation);

    /// <summary>Folder kind from its SPECIAL-USE attribute, else from a common name.</summary>
    private static string KindOf(IMailFolder folder, IMailFolder inbox)
    {
        // The inbox is recognised by identity or by the INBOX name, before any attribute is
        // checked.
        if (folder == inbox || folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return "inbox";
        // Attributes are checked in this order, so a folder marked both Sent and Archive counts as
        // sent.
        var a = folder.Attributes;
        if (a.HasFlag(FolderAttributes.Sent)) return "sent";
        if (a.HasFlag(FolderAttributes.Drafts)) return "drafts";
        if (a.HasFlag(FolderAttributes.Trash)) return "trash";
        if (a.HasFlag(FolderAttributes.Junk)) return "junk";
        if (a.HasFlag(FolderAttributes.Archive)) return "archive";
        if (a.HasFlag(FolderAttributes.Flagged)) return "flagged";
        if (a.HasFlag(FolderAttributes.All)) return "all";
        // Without an attribute, the lower-cased name decides; for example "Sent Items" gives sent,
        // and an unknown name gives other.
        return folder.Name.ToLowerInvariant() switch
        {
            "sent" or "sent items" or "sent messages" or "gönderilmiş" or "gönderilenler" => "sent",
            "drafts" or "taslaklar" => "drafts",
            "trash" or "deleted items" or "deleted messages" or "çöp kutusu" => "trash",
            "junk" or "spam" or "junk e-mail" or "istenmeyen" => "junk",
            "archive" or "arşiv" => "archive",
            _ => "other",
        };
    }

    /// <summary>
    /// Bir klasörü eşitler: silinenleri önbellekten çıkarır, bayrakları günceller, yeni iletilerin
    /// başlıklarını indirir. Tam eşitleme bütün klasörü, diğerleri en yeni iletileri denetler.
    /// </summary>
    public Task<SyncResult> SyncFolderAsync(string path, bool full, CancellationToken cancellation) => WithImapAsync(async client =>
    {
        var folder = await OpenFolderAsync(client, path, FolderAccess.ReadOnly, cancellation);
        // The result of the UIDVALIDITY check counts as a change to the cache.
        var changed = Cache.CheckUidValidity(_account.Id, path, folder.UidValidity);
        // Every UID in the folder is listed, but only the window is examined further.
        var all = await folder.SearchAsync(SearchQuery.All, cancellation);
        // Example: with 1200 UIDs and no full sync, the first 700 are skipped and the last 500
        // form the window; with 400 UIDs the window is the whole list.
        var window = full || all.Count <= RecentWindow ? all : all.Skip(all.Count - RecentWindow).ToList();
        // Below the window's first UID the cached rows are not checked, since the window does not cover them.
        var minUid = window.Count == all.Count || window.Count == 0 ? 0 : window[0].Id;
        changed |= Cache.RemoveMissing(_account.Id, path, minUid, window.Select(u => u.Id).ToHashSet());

        var known = Cache.GetFlags(_account.Id, path);
        var summaries = new List<IMessageSummary>();
        // UIDs already cached only need their flags refreshed, which is a small fetch.
        var old = window.Where(u => known.ContainsKey(u.Id)).ToList();
        if (old.Count > 0)
            summaries.AddRange(await folder.FetchAsync(old, new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Flags), cancellation));
        var fresh = window.Where(u => !known.ContainsKey(u.Id)).ToList();
        // New headers are capped at the last 2000 entries of the list; the rest stay uncached and
        // count as new again on a later sync whose window includes them.
        if (fresh.Count > MaxNewPerSync) fresh = fresh.Skip(fresh.Count - MaxNewPerSync).ToList();
        // New messages also get their envelope, internal date, body structure and preview text.
        if (fresh.Count > 0)
            summaries.AddRange(await folder.FetchAsync(fresh, new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Flags
                | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.BodyStructure
                | MessageSummaryItems.PreviewText), cancellation));
        // SaveSummaries returns the UIDs that are treated as newly inserted, and its out value
        // adds to the change flag.
        var inserted = Cache.SaveSummaries(_account.Id, path, summaries, out var saved).ToHashSet();
        // Only inserted messages without the Seen flag are reported as unseen; a summary whose
        // Flags is null also counts as unseen.
        var unseen = summaries.Where(s => inserted.Contains(s.UniqueId.Id) && s.Flags?.HasFlag(MessageFlags.Seen) != true)
            .Select(s => s.UniqueId.Id).ToHashSet();
        return new SyncResult(changed || saved, unseen);
    }, cancellation);

    /// <summary>En yeni iletilerin gövdelerini önceden indirir (çevrimdışı okuma ve arama için).</summary>
    public async Task PrefetchAsync(string folder, int count, CancellationToken cancellation)
    {
        // Any failure, cancellation included, ends the prefetch quietly and leaves the remaining
        // bodies for later.
        try
        {
            // Bodies are downloaded one at a time, skipping items already marked as cached.
            foreach (var item in Cache.GetMessages(_account.Id, folder, null, count).Where(i => !i.BodyCached))
                await GetMessageAsync(item, cancellation);
        }
        catch (Exception)
        {
            // Prefetching is best effort; a body that fails here is fetched when it is opened.
        }
    }

    /// <summary>İletiyi önbellekten okur; yoksa sunucudan indirip önbelleğe yazar.</summary>
    public async Task<MimeMessage> GetMessageAsync(MailItem item, CancellationToken cancellation)
    {
        var file = Cache.BodyPath(item.AccountId, item.Folder, item.Uid);
        // A cached file that MimeKit cannot parse is deleted and the message is downloaded again;
        // other read errors go to the caller.
        if (File.Exists(file))
        {
            try { return await MimeMessage.LoadAsync(file, cancellation); }
            catch (FormatException) { File.Delete(file); }
        }
        // Only the download holds the IMAP gate; writing the cache file happens after the gate is
        // released.
        var message = await WithImapAsync(async client =>
        {
            var folder = await OpenFolderAsync(client, item.Folder, FolderAccess.ReadOnly, cancellation);
            return await folder.GetMessageAsync(new UniqueId(item.Uid), cancellation);
        }, cancellation);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The message is written to a temporary file and then moved over the final name, so a
        // write cut short never leaves a partial file at the path that is read first.
        var temp = file + ".tmp";
        await message.WriteToAsync(temp, cancellation);
        File.Move(temp, file, true);
        // The extracted text is stored with the cache mark, and the in-memory item is updated to
        // match.
        Cache.MarkBodyCached(item.AccountId, item.Folder, item.Uid, MailHtml.TextOf(message));
        item.BodyCached = true;
        return message;
    }

    public Task SetSeenAsync(MailItem item, bool seen, CancellationToken cancellation)
        => SetSeenAsync([item], seen, cancellation);

    /// <summary>
    /// The local item and the cache change only after the server has accepted the flag change.
    /// </summary>
    public Task SetSeenAsync(IReadOnlyList<MailItem> items, bool seen, CancellationToken cancellation)
        => StoreAsync(items, MessageFlags.Seen, seen, item =>
        {
            item.IsRead = seen;
            Cache.SetSeen(item.AccountId, item.Folder, item.Uid, seen);
        }, cancellation);

    public Task SetFlaggedAsync(IReadOnlyList<MailItem> items, bool flagged, CancellationToken cancellation)
        => StoreAsync(items, MessageFlags.Flagged, flagged, item =>
        {
            item.IsFlagged = flagged;
            Cache.SetFlagged(item.AccountId, item.Folder, item.Uid, flagged);
        }, cancellation);

    /// <summary>
    /// Items are grouped by folder, and each group is one gated IMAP step that opens that folder
    /// read-write and changes the flag for all its UIDs silently, without asking the server to
    /// report the new flags. If a group fails, later groups are not tried, and earlier ones stay
    /// changed on both sides.
    /// </summary>
    private async Task StoreAsync(IReadOnlyList<MailItem> items, MessageFlags flag, bool on, Action<MailItem> done, CancellationToken cancellation)
    {
        foreach (var group in items.GroupBy(i => i.Folder))
        {
            await WithImapAsync(async client =>
            {
                var folder = await OpenFolderAsync(client, group.Key, FolderAccess.ReadWrite, cancellation);
                var uids = group.Select(i => new UniqueId(i.Uid)).ToList();
                if (on) await folder.AddFlagsAsync(uids, flag, true, cancellation);
                else await folder.RemoveFlagsAsync(uids, flag, true, cancellation);
            }, cancellation);
            foreach (var item in group) done(item);
        }
    }

    /// <summary>İletileri başka bir klasöre taşır.</summary>
    public async Task MoveAsync(IReadOnlyList<MailItem> items, string target, CancellationToken cancellation)
    {
        // Groups already in the target folder are skipped.
        foreach (var group in items.GroupBy(i => i.Folder).Where(g => g.Key != target))
        {
            await WithImapAsync(async client =>
            {
                var destination = await client.GetFolderAsync(target, cancellation);
                var folder = await OpenFolderAsync(client, group.Key, FolderAccess.ReadWrite, cancellation);
                await folder.MoveToAsync(group.Select(i => new UniqueId(i.Uid)).ToList(), destination, cancellation);
            }, cancellation);
            // Moved items are removed from the source folder's cache; they enter the target's
            // cache when that folder is synced.
            foreach (var item in group) Cache.RemoveMessage(item.AccountId, item.Folder, item.Uid);
        }
    }

    /// <summary>İletileri çöp kutusuna taşır; zaten oradaysa ya da çöp kutusu yoksa kalıcı siler.</summary>
    public async Task DeleteAsync(IReadOnlyList<MailItem> items, CancellationToken cancellation)
    {
        // The trash path comes from the cached folder list; if folders were never synced or no
        // trash exists, deletion is permanent.
        var trash = Cache.FolderPathOfKind(_account.Id, "trash");
        foreach (var group in items.GroupBy(i => i.Folder))
        {
            // Items already in the trash are purged; all others are moved there.
            if (trash is null || group.Key == trash) await PurgeAsync(group.ToList(), cancellation);
            else await MoveAsync(group.ToList(), trash, cancellation);
        }
    }

    /// <summary>Gönderilen ya da yeniden kaydedilen taslağın eski kopyasını kalıcı siler.</summary>
    public Task DeleteDraftAsync(MailItem item, CancellationToken cancellation) => PurgeAsync([item], cancellation);

    private async Task PurgeAsync(IReadOnlyList<MailItem> items, CancellationToken cancellation)
    {
        foreach (var group in items.GroupBy(i => i.Folder))
        {
            await WithImapAsync(async client =>
            {
                var folder = await OpenFolderAsync(client, group.Key, FolderAccess.ReadWrite, cancellation);
                var uids = group.Select(i => new UniqueId(i.Uid)).ToList();
                // Messages are first flagged as Deleted and then expunged; without UIDPLUS, the
                // plain EXPUNGE also removes any other message in the folder already flagged as
                // Deleted.
                await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, cancellation);
                // UID EXPUNGE removes just these; without UIDPLUS a plain EXPUNGE is all there is.
                if (client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await folder.ExpungeAsync(uids, cancellation);
                else await folder.ExpungeAsync(cancellation);
            }, cancellation);
            foreach (var item in group) Cache.RemoveMessage(item.AccountId, item.Folder, item.Uid);
        }
    }

    /// <summary>SMTP ile gönderir.</summary>
    public async Task SendAsync(MimeMessage message, CancellationToken cancellation)
    {
        // Opens a new SMTP connection for each message and disposes it when the method ends, even
        // if sending fails.
        using var smtp = await OpenSmtpAsync(cancellation);
        await smtp.SendAsync(message, cancellation);
        await smtp.DisconnectAsync(true, cancellation);
    }

    /// <summary>Sunucunun kendisi saklamadığı hesaplarda gönderilen iletiyi "Gönderilmiş"e ekler.</summary>
    public async Task AppendSentCopyAsync(MimeMessage message, CancellationToken cancellation)
    {
        // Nothing is appended when the account setting is off or no sent folder is known in the
        // cache.
        if (!_account.AppendSentCopy) return;
        var sent = Cache.FolderPathOfKind(_account.Id, "sent");
        if (sent is null) return;
        await AppendAsync(sent, message, MessageFlags.Seen, cancellation);
    }

    /// <summary>Taslağı "Taslaklar" klasörüne kaydeder.</summary>
    public async Task SaveDraftAsync(MimeMessage message, CancellationToken cancellation)
    {
        // Unlike the sent copy, a missing drafts folder is an error, so saving fails visibly.
        var drafts = Cache.FolderPathOfKind(_account.Id, "drafts")
            ?? throw new InvalidOperationException("Bu hesapta \"Taslaklar\" klasörü bulunamadı.");
        await AppendAsync(drafts, message, MessageFlags.Draft | MessageFlags.Seen, cancellation);
    }

    /// <summary>
    /// APPEND works without selecting the folder, so the folder is only looked up, not opened.
    /// </summary>
    private Task AppendAsync(string path, MimeMessage message, MessageFlags flags, CancellationToken cancellation) => WithImapAsync(async client =>
    {
        var folder = await client.GetFolderAsync(path, cancellation);
        await folder.AppendAsync(message, flags, cancellation);
    }, cancellation);

    /// <summary>
    /// Gelen kutusunu kendi bağlantısında IDLE ile izler; değişiklikte <paramref name="onChange"/>
    /// çağrılır. Durum "dinleniyor" ise izleme sağlıklıdır; sunucu IDLE desteklemiyorsa ya da bağlantı
    /// koparsa başka bir durum bildirilir ve bağlantı yarım dakika sonra yeniden kurulur.
    /// </summary>
    public async Task WatchInboxAsync(Func<Task> onChange, CancellationToken stop, Action<string> status)
    {
        // This client belongs to the watcher alone and lives for the whole loop, so IDLE never
        // occupies the shared client.
        using var client = new ImapClient();
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await OpenImapAsync(client, stop);
                // Without IDLE support the watcher reports it once and ends instead of retrying.
                if (!client.Capabilities.HasFlag(ImapCapabilities.Idle))
                {
                    status("sunucu anlık bildirimi desteklemiyor");
                    return;
                }
                var inbox = client.Inbox;
                if (!inbox.IsOpen) await inbox.OpenAsync(FolderAccess.ReadOnly, stop);
                var changed = false;
                // Holds the current round's token source while IDLE runs, and null between rounds.
                CancellationTokenSource? done = null;
                // Event handler for any inbox change: it notes the change and ends the current
                // IDLE round early.
                void Changed(object? sender, EventArgs e)
                {
                    changed = true;
                    done?.Cancel();
                }
                // The handlers are removed in finally, so a reconnect after an error does not
                // attach them twice.
                inbox.CountChanged += Changed;
                inbox.MessageExpunged += Changed;
                inbox.MessageFlagsChanged += Changed;
                try
                {
                    while (!stop.IsCancellationRequested)
                    {
                        status("dinleniyor");
                        // IDLE is restarted before servers' 30-minute limit; a change ends it at once.
                        using (done = new CancellationTokenSource(IdleRestart))
                            await client.IdleAsync(done.Token, stop);
                        // After IDLE ends by timeout or by a change, the flag decides whether
                        // onChange runs; a timeout alone just starts a new round.
                        done = null;
                        if (changed)
                        {
                            changed = false;
                            // onChange is awaited before IDLE resumes; if it throws, the error
                            // takes the reconnect path below.
                            await onChange();
                        }
                    }
                }
                finally
                {
                    inbox.CountChanged -= Changed;
                    inbox.MessageExpunged -= Changed;
                    inbox.MessageFlagsChanged -= Changed;
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Cancellation counts as a stop only when stop itself is cancelled; other
                // cancellations fall to the next handler.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is reported, the connection is dropped without a logout, and
                // the loop waits 30 seconds before reconnecting.
                status("bağlantı koptu: " + ex.Message);
                // Errors while dropping a broken connection are ignored.
                try { if (client.IsConnected) await client.DisconnectAsync(false, CancellationToken.None); }
                catch (Exception) { }
                // Stopping during the wait ends the loop at once.
                try { await Task.Delay(TimeSpan.FromSeconds(30), stop); }
                catch (OperationCanceledException) { break; }
            }
        }
        // On the way out, the client logs out cleanly if it is still connected; errors are
        // ignored.
        try { if (client.IsConnected) await client.DisconnectAsync(true, CancellationToken.None); }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits, without a timeout, for any operation on the shared client to finish before
        // closing it.
        await _gate.WaitAsync();
        try
        {
            if (_imap.IsConnected) await _imap.DisconnectAsync(true);
        }
        catch (Exception)
        {
            // The connection is going away either way.
        }
        finally
        {
            // The client is disposed and the gate released even when the logout fails.
            _imap.Dispose();
            _gate.Release();
        }
    }
}
