/*
 * Runs the mail accounts of a WPF app. A single shared instance loads the settings, the accounts
 * and a cache. A DispatcherTimer and one push watcher per account then drive syncs through
 * per-account MailConnection objects. Adding, updating or removing an account drops the old
 * connection or watcher, saves the accounts, syncs again and restarts push. Sync results raise
 * DataChanged, StatusChanged and NewMail. Push health, the last sync time and whether the first
 * sync has finished together set how often the timer fires and which inboxes it scans.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MimeKit;

namespace Zenmetix.App.Modules.Mail;

/// <summary>
/// Uygulama başına tek posta servisi: yapılandırılmış hesap bağlantılarını, önbelleği ve
/// periyodik eşitlemeyi sahiplenir.
/// </summary>
public sealed class MailService : IDisposable
{
    /// <summary>
    /// Created on first read; every later read returns the same instance.
    /// </summary>
    public static MailService Shared => _shared ??= new MailService();

    /// <summary>
    /// Number of inbox messages passed to PrefetchAsync after each successful account sync.
    /// </summary>
    private const int PrefetchCount = 30;
    /// <summary>
    /// An account with healthy push and a finished first sync still gets an inbox sync from the
    /// timer once this much time has passed since its last sync.
    /// </summary>
    private static readonly TimeSpan PushSyncInterval = TimeSpan.FromMinutes(15);

    private static MailService? _shared;
    /// <summary>
    /// Keyed by account Id and filled on demand by Connection. Removing an entry makes the next
    /// Connection call build a fresh connection from the account's current fields.
    /// </summary>
    private readonly Dictionary<string, MailConnection> _connections = new();
    /// <summary>
    /// Account Ids whose SyncAccountAsync has completed at least once. Until an Id is here, syncs
    /// pass full = true and announce no new mail.
    /// </summary>
    private readonly HashSet<string> _initialSyncDone = [];
    /// <summary>
    /// UTC time of each account's last successful SyncAccountAsync.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastSync = new();
    /// <summary>
    /// Changed from push threads through SetPushHealthy, so every access locks this set.
    /// </summary>
    private readonly HashSet<string> _pushHealthy = [];
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// One cancellation source per running push watcher. An entry here is what stops StartPush from
    /// starting a second watcher for the same account.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _push = new();
    /// <summary>
    /// Read from push threads in SetPushHealthy, hence volatile.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Shared by SyncAllAsync and TimerSyncAsync so a tick does not overlap a manual sync.
    /// SyncAccountAsync itself does not check it.
    /// </summary>
    private bool _syncing;

    public MailService()
    {
        Cache = new MailCache();
        Settings = MailStore.LoadSettings();
        Accounts = new ObservableCollection<MailAccount>(MailStore.LoadAccounts());
        // Eski kurulumların 2 dakikalık varsayılanı 1 dakikalık yeni varsayılanla örtüşsün diye yalnızca bir kez düşürülür.
        if (!Settings.IntervalUpdated)
        {
            if (Settings.CheckIntervalMinutes == 2) Settings.CheckIntervalMinutes = 1;
            Settings.IntervalUpdated = true;
            MailStore.SaveSettings(Settings);
        }
        // TimerSyncAsync does not throw for a failing account, because SyncAccountAsync reports
        // errors through StatusChanged.
        _timer.Tick += async (_, _) => await TimerSyncAsync();
        ApplyTimer();
        // Body indexing runs on the thread pool and its task is not awaited.
        _ = Task.Run(() => Cache.IndexMissingBodies());
    }

    public MailCache Cache { get; }
    public MailSettings Settings { get; }
    public ObservableCollection<MailAccount> Accounts { get; }

    /// <summary>Tarayıcı yeni ve okunmamış mesaj buldu (bildirim/ses için).</summary>
    public event EventHandler<IReadOnlyList<MailItem>>? NewMail;
    public event EventHandler? DataChanged;
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Returns the cached connection, or creates one bound to the shared settings and cache.
    /// </summary>
    public MailConnection Connection(MailAccount account)
    {
        if (!_connections.TryGetValue(account.Id, out var connection))
            _connections[account.Id] = connection = new MailConnection(account, Settings, Cache);
        return connection;
    }

    public MailAccount? AccountById(string id) => Accounts.FirstOrDefault(a => a.Id == id);

    public void SaveAccounts() => MailStore.SaveAccounts(Accounts);

    public void SaveSettings()
    {
        MailStore.SaveSettings(Settings);
        SaveAccounts();
        ApplyTimer();
    }

    /// <summary>
    /// Example: with a setting of 1 minute, every account push-healthy and synced, and the oldest
    /// sync 3 minutes ago, wait is 15 - 3 = 12 minutes. That exceeds 1 minute, so the interval
    /// becomes 12 min 5 s and the tick lands just after that account is due. A setting of 0 or less
    /// is clamped to one minute.
    /// </summary>
    private void ApplyTimer()
    {
        if (_disposed) return;
        var interval = TimeSpan.FromMinutes(Math.Max(1, Settings.CheckIntervalMinutes));
        if (Accounts.Count > 0 && Accounts.All(a => IsPushHealthy(a.Id) && _initialSyncDone.Contains(a.Id)))
        {
            var now = DateTime.UtcNow;
            // An account with no recorded sync gives zero wait, which keeps the configured
            // interval.
            var wait = Accounts.Min(a => _lastSync.TryGetValue(a.Id, out var last)
                ? PushSyncInterval - (now - last) : TimeSpan.Zero);
            if (wait > interval) interval = wait + TimeSpan.FromSeconds(5);
        }
        if (_timer.Interval != interval) _timer.Interval = interval;
        _timer.IsEnabled = Accounts.Count > 0;
    }

    // ---------------------------------------------------------------- Hesap yaşam döngüsü

    public async Task AddAccountAsync(MailAccount account, OAuthFlow.TokenResult? token)
    {
        Accounts.Add(account);
        SaveAccounts();
        // The token is handed over before the first sync so that sync uses it.
        if (token is not null) Connection(account).UseAccessToken(token.AccessToken, token.ExpiresAt);
        ApplyTimer();
        // Not yet in _initialSyncDone, so this sync is full and covers all special folders.
        await SyncAccountAsync(account, inboxOnly: false);
        StartPush();
    }

    public async Task UpdateAccountAsync(MailAccount account, MailAccount updated, OAuthFlow.TokenResult? token)
    {
        // The watcher and connection are dropped first, so the Connection call below builds a new
        // connection from the updated fields. _initialSyncDone keeps the Id, so the resync below
        // is incremental.
        if (_push.Remove(account.Id, out var stop)) stop.Cancel();
        if (_connections.Remove(account.Id, out var connection)) await connection.DisposeAsync();

        account.DisplayName = updated.DisplayName;
        account.Auth = updated.Auth;
        account.UserName = updated.UserName;
        account.ImapHost = updated.ImapHost; account.ImapPort = updated.ImapPort; account.ImapSecurity = updated.ImapSecurity;
        account.SmtpHost = updated.SmtpHost; account.SmtpPort = updated.SmtpPort; account.SmtpSecurity = updated.SmtpSecurity;
        account.ProtectedPassword = updated.ProtectedPassword;
        account.ProtectedRefreshToken = updated.ProtectedRefreshToken;
        SaveAccounts();
        if (token is not null) Connection(account).UseAccessToken(token.AccessToken, token.ExpiresAt);
        // Raised before the sync so views show the edited account data at once.
        DataChanged?.Invoke(this, EventArgs.Empty);
        await SyncAccountAsync(account, inboxOnly: false);
        // Restarts the watcher removed above, since its Id is no longer in _push.
        StartPush();
    }

    public async Task RemoveAccountAsync(MailAccount account)
    {
        // The push watcher is not cancelled here. StartPush below cancels watchers whose Id is no
        // longer in Accounts.
        if (_connections.Remove(account.Id, out var connection)) await connection.DisposeAsync();
        Accounts.Remove(account);
        SaveAccounts();
        Cache.RemoveAccount(account.Id);
        _initialSyncDone.Remove(account.Id);
        _lastSync.Remove(account.Id);
        ApplyTimer();
        StartPush();
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---------------------------------------------------------------- Eşitleme

    public async Task SyncAllAsync(bool inboxOnly = false)
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            // A snapshot, so accounts added or removed during the awaits do not break enumeration.
            foreach (var account in Accounts.ToList()) await SyncAccountAsync(account, inboxOnly);
        }
        finally
        {
            _syncing = false;
        }
    }

    private async Task TimerSyncAsync()
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            // An account is scanned if push is unhealthy, its first sync is missing, it has never
            // synced, or its last sync is at least 15 minutes old. Otherwise the push watcher
            // covers it.
            foreach (var account in Accounts.ToList())
                if (!IsPushHealthy(account.Id) || !_initialSyncDone.Contains(account.Id)
                    || !_lastSync.TryGetValue(account.Id, out var last) || DateTime.UtcNow - last >= PushSyncInterval)
                    await SyncAccountAsync(account, inboxOnly: true);
        }
        finally
        {
            _syncing = false;
            // Runs after the scan so the next interval is computed from the fresh sync times.
            ApplyTimer();
        }
    }

    /// <summary>Hesabı eşitler: gerektiğinde klasör listesini, ardından gelen kutusunu; tam
    /// eşitlemede gönderilmiş, taslak, çöp, istenmeyen ve arşiv klasörlerini de.</summary>
    public async Task SyncAccountAsync(MailAccount account, bool inboxOnly)
    {
        var connection = Connection(account);
        try
        {
            StatusChanged?.Invoke(this, account.Email + " eşitleniyor…");
            // The connection may rotate the refresh token while syncing. Comparing afterwards
            // decides whether the accounts must be saved.
            var oldRefresh = account.ProtectedRefreshToken;
            var full = !_initialSyncDone.Contains(account.Id);
            var changed = false;
            // The folder list is refetched on every full sync, or on an inbox-only sync when the
            // cache holds no folders.
            if (!inboxOnly || Cache.GetFolders(account.Id).Count == 0)
            {
                await connection.SyncFoldersAsync(CancellationToken.None);
                changed = true;
            }
            var folders = Cache.GetFolders(account.Id);
            // Without an inbox-kind folder, no new-mail event fires and nothing is prefetched.
            var inbox = folders.FirstOrDefault(f => f.Kind == "inbox")?.Path;
            var fresh = new List<MailItem>();
            if (inbox is not null)
            {
                var result = await connection.SyncFolderAsync(inbox, full, CancellationToken.None);
                changed |= result.Changed;
                var uids = result.UnseenNew;
                // Skipped on a full sync so existing unread mail is not announced. Otherwise the
                // code keeps cached inbox messages, up to 200, whose Uid the sync reported as new
                // and unseen.
                if (!full && uids.Count > 0)
                    fresh.AddRange(Cache.GetMessages(account.Id, inbox, null, 200).Where(m => uids.Contains(m.Uid)));
            }
            if (!inboxOnly)
            {
                foreach (var f in folders.Where(f => f.Kind is "sent" or "drafts" or "trash" or "junk" or "archive"))
                {
                    var wasChanged = changed; var result = await connection.SyncFolderAsync(f.Path, full, CancellationToken.None);
                    changed = wasChanged | result.Changed;
                }
            }
            if (account.ProtectedRefreshToken != oldRefresh) SaveAccounts();
            // Reached only on success. After an exception the next sync is full again and the
            // timer keeps scanning this account.
            _initialSyncDone.Add(account.Id);
            _lastSync[account.Id] = DateTime.UtcNow;
            if (changed) DataChanged?.Invoke(this, EventArgs.Empty);
            StatusChanged?.Invoke(this, $"Güncellendi: {DateTime.Now:HH:mm}");
            if (fresh.Count > 0) NewMail?.Invoke(this, fresh);
            // The prefetch task is not awaited, so its errors never reach the catch below.
            if (inbox is not null) connection.PrefetchAsync(inbox, PrefetchCount, CancellationToken.None);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, account.Email + ": " + AccountDialog.FriendlyError(ex) + " (çevrimdışı gösteriliyor)");
        }
    }

    /// <summary>Tarayıcı açık bir klasörü eşitler (zamanlayıcının dışında, liste görünümünden).</summary>
    public async Task SyncFolderAsync(MailAccount account, string folder)
    {
        try
        {
            // Always incremental; it never changes _lastSync or _initialSyncDone.
            var result = await Connection(account).SyncFolderAsync(folder, full: false, CancellationToken.None);
            if (result.Changed) DataChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, account.Email + ": " + AccountDialog.FriendlyError(ex) + " (çevrimdışı gösteriliyor)");
        }
    }

    // ---------------------------------------------------------------- Gönder / taslak

    public async Task SendAsync(MailAccount account, MimeMessage message)
    {
        await Connection(account).SendAsync(message, CancellationToken.None);
        // Send failures reach the caller. Copying to the sent folder runs detached and reports
        // failure only through StatusChanged.
        _ = AfterSendAsync(account, message);
    }

    /// <summary>Gönderildi klasörüne kopya koyar ve klasörü eşitler.</summary>
    private async Task AfterSendAsync(MailAccount account, MimeMessage message)
    {
        try
        {
            await Connection(account).AppendSentCopyAsync(message, CancellationToken.None);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, "Posta gönderildi ancak \"Gönderilmiş\"e kopyası konamadı: " + AccountDialog.FriendlyError(ex));
            return;
        }
        var path = Cache.FolderPathOfKind(account.Id, "sent");
        if (path is not null) await SyncFolderAsync(account, path);
    }

    public async Task SaveDraftAsync(MailAccount account, MimeMessage message)
    {
        await Connection(account).SaveDraftAsync(message, CancellationToken.None);
        var path = Cache.FolderPathOfKind(account.Id, "drafts");
        // The drafts folder sync is not awaited; its errors surface through StatusChanged.
        if (path is not null) _ = SyncFolderAsync(account, path);
    }

    // ---------------------------------------------------------------- Push

    /// <summary>Yapılandırılmış hesaplar için gelen kutularını izler. Push sağlıklı değilse hesap
    /// periyodik zamanlayıcının gelen kutusu taramasıyla eşitlenir.</summary>
    public void StartPush()
    {
        // Captured on the calling thread because the watcher callbacks run on pool threads.
        var dispatcher = Application.Current?.Dispatcher;
        foreach (var account in Accounts.ToList())
        {
            if (_push.ContainsKey(account.Id)) continue;
            var stop = new CancellationTokenSource();
            _push[account.Id] = stop;
            var connection = Connection(account);
            var pushId = account.Id;
            // The new-mail callback posts SyncAccountAsync to the UI dispatcher and returns at
            // once, so the watcher is never blocked. Only the status string "dinleniyor" marks
            // push as healthy.
            _ = Task.Run(async () =>
            {
                try
                {
                    await connection.WatchInboxAsync(
                        () => { dispatcher?.InvokeAsync(() => SyncAccountAsync(account, inboxOnly: true)); return Task.CompletedTask; },
                        stop.Token, status => SetPushHealthy(pushId, status == "dinleniyor")).ConfigureAwait(false);
                }
                finally
                {
                    // Health is cleared however the watch ends, including on an exception.
                    SetPushHealthy(pushId, false);
                    // Disposed only after cancellation, by which point the source has already left
                    // _push.
                    if (stop.IsCancellationRequested) dispatcher?.InvokeAsync(stop.Dispose);
                }
            });
        }
        // Kaldırılan hesaplar: onların iptallerini de durdur.
        foreach (var id in _push.Keys.Where(id => Accounts.All(a => a.Id != id)).ToList()) { _push[id].Cancel(); _push.Remove(id); }
    }

    /// <summary>
    /// Gaining health does not reschedule the timer. Losing it posts ApplyTimer to the timer's
    /// dispatcher so the shorter interval applies soon.
    /// </summary>
    private void SetPushHealthy(string accountId, bool healthy)
    {
        bool wasHealthy;
        lock (_pushHealthy)
        {
            if (healthy) { _pushHealthy.Add(accountId); return; }
            wasHealthy = _pushHealthy.Remove(accountId);
        }
        if (wasHealthy && !_disposed) _timer.Dispatcher.InvokeAsync(ApplyTimer);
    }

    private bool IsPushHealthy(string accountId)
    {
        lock (_pushHealthy) return _pushHealthy.Contains(accountId);
    }

    /// <summary>
    /// Connection disposal is started but not awaited before the cache is disposed.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        foreach (var stop in _push.Values) stop.Cancel();
        _timer.Stop();
        foreach (var connection in _connections.Values) connection.DisposeAsync().AsTask();
        Cache.Dispose();
    }
}
