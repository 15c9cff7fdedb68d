/*
 * Runs the client side of a chat: it keeps presence, typing and the team directory in memory,
 * stores messages and settings through the history, and exchanges JSON frames with the server over
 * one connection. Conversations share one key space, where a positive key is a person's account id
 * and a negative key is a group id with its sign flipped. Outgoing messages are stored as pending
 * before they are sent, and they are sent again once the connection reports ready. Directory
 * changes go through the account client, are applied locally, and are then announced to the
 * affected accounts. Incoming frames are routed by their "t" field, and server events are routed
 * by their "tur" field.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenmetix.App.Modules.Calendar;
using Zenmetix.App.Modules.Meeting;
namespace Zenmetix.App.Modules.Chat;

/// <summary>Sohbeti çalıştıran servis: mesajlar yerel geçmişe yazılır,
/// gönderilemeyen mesajlar bağlantı kurulunca yeniden gönderilir.</summary>
public sealed class ChatService : IAsyncDisposable
{
    /// <summary>
    /// Used for contacts, the directory and every group or workspace change. Those server calls all
    /// go through this client and not through the chat connection.
    /// </summary>
    private readonly AccountClient _account;
    /// <summary>
    /// Carries every outgoing frame. Its Received and ConnectionChanged events drive the incoming
    /// side of this class.
    /// </summary>
    private readonly ChatConnection _connection;
    /// <summary>
    /// Re-fetches the directory every 30 minutes. The first tick also comes after 30 minutes,
    /// because StartAsync does the first fetch itself.
    /// </summary>
    private readonly System.Threading.Timer _directoryTimer;
    /// <summary>
    /// Holds 0 or 1, and is changed only through Interlocked. A value of 1 means a directory
    /// refresh is running, so overlapping callers such as the timer, "yenile" frames and ready
    /// handling all return early.
    /// </summary>
    private int _refreshing;

    /// <summary>Toplantı daveti mesajının başlığı.</summary>
    public const string MeetingInviteTitle = "📹 Görüntülü toplantı daveti";

    /// <summary>Reddedilen aramanın mesajı.</summary>
    public const string CallDeclinedText = "📵 Arama reddedildi";

    /// <summary>Aramanın çaldığı süre.</summary>
    public static readonly TimeSpan RingTime = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Holds the account ids the server last reported as online. It is replaced in full by
    /// "durumlar" and changed one id at a time by "durum".
    /// </summary>
    private readonly HashSet<long> _online = [];
    /// <summary>
    /// Maps a person's id to the last time a typing frame from them arrived. It is used only for
    /// direct conversations.
    /// </summary>
    private readonly Dictionary<long, DateTime> _typing = [];
    /// <summary>
    /// Maps a negative group key to a table of member ids and their last typing time.
    /// </summary>
    private readonly Dictionary<long, Dictionary<long, DateTime>> _groupTyping = [];
    /// <summary>
    /// Guards _directory, _online and both typing tables. _muted has its own lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Holds the directory, either from the cached "dizin" setting or from the server. The whole
    /// value is swapped under _gate rather than edited in place.
    /// </summary>
    private ChatDirectory _directory = ChatDirectory.Empty;

    public ChatService(AccountClient account, AccountInfo me, string? historyRoot = null)
    {
        // History gets historyRoot unchanged. The files root below is resolved separately and then
        // gets a subfolder named after the account id.
        _account = account;
        Me = me;
        History = new ChatHistory(me.Id, historyRoot);
        _connection = new ChatConnection(account);
        // Picks the files root in this order: historyRoot if given, then the ZENMETIX_CHAT_ROOT
        // environment variable if it is set and non-empty, then Zenmetix/Sohbet under local
        // application data. For example, with no root and no variable, account 42 stores files
        // under that folder in a subfolder named 42.
        Files = new ChatFiles(this, _connection, Path.Combine(
            historyRoot ?? (Environment.GetEnvironmentVariable("ZENMETIX_CHAT_ROOT")
            is { Length: > 0 } e ? e
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenmetix", "Sohbet")), me.Id.ToString()));
        // A missing or unparseable "durum" setting falls back to Available, because TryParse fails
        // on null.
        Status = Enum.TryParse<ChatStatus>(History.Setting("durum"), out var s)
            ? s : ChatStatus.Available;
        // A corrupt cached directory is ignored, and the directory stays Empty until the first
        // server refresh.
        try
        {
            if (History.Setting("dizin") is { Length: > 0 } cached)
                _directory = JsonSerializer.Deserialize<ChatDirectory>(cached) ?? ChatDirectory.Empty;
        }
        catch (JsonException) { }
        // Given as a delegate so the connection reads the current status each time it needs it,
        // rather than a copy taken at construction.
        _connection.Invisible = () => Status == ChatStatus.Invisible;
        _connection.Received += OnReceived;
        // Every connect or disconnect raises a Connection change with key 0, which is the same
        // signal that SetStatusAsync uses.
        _connection.ConnectionChanged += connected =>
        {
            Connected = connected;
            Changed?.Invoke(ChatChange.Connection, 0);
        };
        // The returned task is discarded, so failures other than AccountException inside the
        // refresh are not seen by the timer.
        _directoryTimer = new System.Threading.Timer(
            _ => _ = RefreshDirectoryAsync(), null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));
    }

    public AccountInfo Me { get; }
    public ChatHistory History { get; }
    public ChatFiles Files { get; }
    public bool Connected { get; private set; }

    /// <summary>Takım yapısı. Sunucudan biri gelince yerele de yazılır,
    /// bir sonraki açılış başlangıçta bunu gösterir.</summary>
    public ChatDirectory Directory
    {
        get
        {
            // The lock ensures a reader gets the reference most recently set by ApplyDirectory.
            // Callers then work on that snapshot without holding the lock.
            lock (_gate) return _directory;
        }
    }

    public ChatStatus Status { get; private set; }

    public async Task SetStatusAsync(ChatStatus status)
    {
        // Status is set and saved before the visibility frame is sent, so the local state changes
        // even if the send throws.
        Status = status;
        History.SetSetting("durum", status.ToString());
        Changed?.Invoke(ChatChange.Connection, 0);
        await _connection.SendAsync(new JsonObject
        {
            ["t"] = "gorunurluk", ["gorunmez"] = status == ChatStatus.Invisible,
        });
    }

    public event Action<ChatChange, long>? Changed;
    public event Action<IncomingChatMessage>? IncomingMessage;

    public bool IsOnline(long id)
    {
        // Keys of 0 or below are never online, so group keys always answer false here.
        lock (_gate) return id > 0 && _online.Contains(id);
    }

    /// <summary>
    /// True when at least one typing stamp for the key is under 5 seconds old.
    /// </summary>
    public bool IsTyping(long key) => TypingNames(key).Count > 0;

    /// <summary>
    /// Old stamps are filtered out here, not removed. For example, a stamp at 12:00:00 is shown at
    /// 12:00:04 and hidden from 12:00:05 on.
    /// </summary>
    public List<string> TypingNames(long key)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // For a direct conversation, the list holds one fixed placeholder entry when the
            // person is typing, because no name is needed there.
            if (key > 0)
                return _typing.TryGetValue(key, out var at) && now - at < TimeSpan.FromSeconds(5)
                    ? ["Bir şeyler"] : [];
            if (!_groupTyping.TryGetValue(key, out var people))
                return [];
            // Group members who are typing are shown by the first word of their name. If the group
            // or the member is not in the directory, "Biri" is used instead.
            var g = Group(key);
            return people.Where(p => now - p.Value < TimeSpan.FromSeconds(5))
                .Select(p => g?.Members.FirstOrDefault(m => m.Id == p.Key)?.Name.Split(' ')[0] ?? "Biri")
                .ToList();
        }
    }

    /// <summary>
    /// Order matters here. Contacts and the directory are loaded first and Peers is raised, and
    /// only then is the connection started, so its ready handling runs against filled data.
    /// </summary>
    public async Task StartAsync()
    {
        // A failed contact fetch is ignored, and startup continues with whatever contacts History
        // already holds.
        try { History.SetContacts(await _account.ContactsAsync()); }
        catch (AccountException) { }
        await RefreshDirectoryAsync();
        Changed?.Invoke(ChatChange.Peers, 0);
        _connection.Start();
    }

    /// <summary>Rehbere ekler, sohbet listesine de işler.</summary>
    public async Task<AccountInfo> AddContactAsync(string email)
    {
        // Errors from the server call propagate to the caller, and no local state changes in that
        // case.
        var contact = await _account.AddContactAsync(email);
        History.UpsertPeer(contact.Id, contact.Name, contact.Email, isContact: true,
            picture: contact.Picture);
        // Sends the updated watch list, so presence updates for the new contact begin to arrive.
        await WatchAsync();
        Changed?.Invoke(ChatChange.Peers, contact.Id);
        return contact;
    }

    public async Task RemoveContactAsync(long id)
    {
        await _account.RemoveContactAsync(id);
        // Reloads the whole contact list from the server instead of removing one entry locally.
        History.SetContacts(await _account.ContactsAsync());
        Changed?.Invoke(ChatChange.Peers, id);
    }

    /// <summary>
    /// Maps a negative key to a directory group. For example, key -12 looks up group id 12, while
    /// key 0 or any positive key gives null.
    /// </summary>
    public ChatGroupInfo? Group(long key) =>
        key >= 0 ? null : Directory.Groups.FirstOrDefault(g => g.Id == -key);

    public WorkspaceInfo? Workspace(long id) => Directory.Workspaces.FirstOrDefault(w => w.Id == id);

    /// <summary>Kişiler ve gruplar, son mesaja göre.</summary>
    public List<ChatPeer> Conversations()
    {
        // Starts with the direct peers from History and appends one entry per group key.
        var peers = History.Peers();
        var directory = Directory;
        // The union also keeps groups that are known only from stored history and are no longer in
        // the directory, so their conversations still show.
        foreach (var key in directory.Groups.Select(g => -g.Id).Union(History.GroupKeys()).ToList())
        {
            var group = directory.Groups.FirstOrDefault(g => g.Id == -key);
            var (last, unread) = History.Summary(key);
            // The name comes from the directory first, then from the "grup-ad" setting that
            // ApplyDirectory saved earlier, and otherwise "Grup".
            var name = group?.Name ?? History.Setting($"grup-ad:{-key}") ?? "Grup";
            // The preview prefix is "Siz" for your own messages, and otherwise the first word of
            // the sender's resolved name.
            var preview = last is null ? null
                : (last.From == Me.Id ? "Siz" : MemberName(key, last.From).Split(' ')[0]) + ": " + Preview(last);
            // The last argument is true when the group is missing from the current directory.
            peers.Add(new ChatPeer(key, name, "", true, preview, last?.Time, unread,
                group?.Picture, group is null));
        }
        // Sorts by newest last message first, puts conversations with no messages last, and breaks
        // ties by name without regard to case.
        return peers.OrderByDescending(p => p.LastTime ?? DateTimeOffset.MinValue)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Sohbet listesinden, değilse tanınan kişilerden bulunan sohbet.</summary>
    public ChatPeer? FindConversation(long key) =>
        Conversations().FirstOrDefault(p => p.Id == key)
        ?? (key > 0 ? KnownPeople().FirstOrDefault(p => p.Id == key) is { } known
            ? new ChatPeer(known.Id, known.Name, known.Email, false, null, null, 0, known.Picture, false)
            : null : null);

    /// <summary>Üye seçimine sunulacak kişiler: rehberdekiler ve ekiplerle gruplardaki kişiler.</summary>
    public List<ChatMember> KnownPeople()
    {
        // Contacts are added first, and workspace and group members are added with TryAdd, so a
        // contact's own entry wins over a duplicate id. Every role is reset to "member".
        var people = new Dictionary<long, ChatMember>();
        foreach (var c in History.Peers().Where(p => p.IsContact))
            people[c.Id] = new ChatMember(c.Id, c.Name, c.Email, c.Picture, "member");
        var directory = Directory;
        foreach (var m in directory.Workspaces.SelectMany(w => w.Members)
                     .Concat(directory.Groups.SelectMany(g => g.Members)))
            people.TryAdd(m.Id, m with { Role = "member" });
        // You are removed last, so you never appear as your own pick, even when you are listed as
        // a contact or member.
        people.Remove(Me.Id);
        return people.Values.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public string MemberName(long key, long account)
    {
        // Fallback order: you, then the group's members, then history peers, then known people,
        // then "Biri".
        if (account == Me.Id) return Me.Name;
        var group = Group(key);
        return group?.Members.FirstOrDefault(m => m.Id == account)?.Name
            ?? History.Peers().FirstOrDefault(p => p.Id == account)?.Name
            ?? KnownPeople().FirstOrDefault(p => p.Id == account)?.Name
            ?? "Biri";
    }

    /// <summary>
    /// A deleted message shows its deleted label first. An attachment label appears only when the
    /// text is empty, and otherwise the raw text is shown, even if it is empty.
    /// </summary>
    private static string Preview(ChatMessage m) =>
        m.Deleted ? "🚫 Bu mesaj silindi"
        : m.Text.Length == 0 && m.Attachment is not null
            ? (m.Attachment.IsImage ? "📷 Resim" : "📎 Dosya") : m.Text;

    private readonly Dictionary<long, bool> _muted = [];

    public bool IsMuted(long key)
    {
        // The muted setting is read from History once per key and then served from this cache. The
        // lock is on the cache itself, not on _gate.
        lock (_muted)
        {
            if (!_muted.TryGetValue(key, out var muted))
                _muted[key] = muted = History.Setting($"sessiz:{key}") == "1";
            return muted;
        }
    }

    public void SetMuted(long key, bool muted)
    {
        // Saves the setting first and then updates the cache, so a later IsMuted call does not
        // reload a stale value.
        History.SetSetting($"sessiz:{key}", muted ? "1" : "0");
        lock (_muted) _muted[key] = muted;
        Changed?.Invoke(ChatChange.Peers, key);
    }

    public async Task SendAsync(long peer, string text, ChatAttachment? attachment = null)
    {
        // Text is trimmed. A message with only whitespace and no attachment is dropped quietly.
        text = text.Trim();
        if (text.Length == 0 && attachment is null) return;
        // Sending to a group that is not in the directory throws before anything is stored.
        if (peer < 0 && Group(peer) is null)
            throw new InvalidOperationException("Bu grubun üyesi değilsiniz.");
        var message = new ChatMessage(Guid.NewGuid().ToString("N"), peer, Me.Id, text,
            DateTimeOffset.UtcNow, ChatMessageState.Pending, attachment);
        // The message is stored as Pending and shown before the network send. If the send fails,
        // it stays pending for ResendPendingAsync.
        History.AddMessage(message);
        Changed?.Invoke(ChatChange.Messages, peer);
        var json = Outgoing(message);
        // Outgoing returns null when the group has dropped out of the directory. The message then
        // stays pending and is not sent.
        if (json is not null) await _connection.SendAsync(json);
    }

    public async Task SendFileAsync(long peer, string path)
    {
        // The prepared attachment goes with empty text. SendAsync still accepts it because an
        // attachment is present.
        var attachment = await Files.PrepareAsync(path);
        await SendAsync(peer, "", attachment);
    }

    /// <summary>
    /// Builds the "mesaj" frame. Group frames carry the group id and ticket, and direct frames
    /// carry the recipient in "kime".
    /// </summary>
    private JsonObject? Outgoing(ChatMessage m)
    {
        var json = new JsonObject { ["t"] = "mesaj", ["id"] = m.Id, ["metin"] = m.Text };
        if (m.Peer < 0)
        {
            var group = Group(m.Peer);
            if (group is null) return null;
            json["grup"] = group.Id;
            json["grup_bilet"] = group.Ticket;
            var mentioned = new JsonArray();
            // A mention is any other member whose name, prefixed with "@", appears anywhere in the
            // text, ignoring case. For example, text containing "@team lead" matches a member
            // named "Team Lead".
            foreach (var person in group.Members.Where(x => x.Id != Me.Id
                         && m.Text.Contains("@" + x.Name, StringComparison.CurrentCultureIgnoreCase)))
                mentioned.Add(person.Id);
            // The "anilan" array is added only when at least one member matches.
            if (mentioned.Count > 0) json["anilan"] = mentioned;
        }
        else json["kime"] = m.Peer;
        if (m.Attachment is not null) json["ek"] = m.Attachment.ToJson();
        return json;
    }

    public async Task MarkReadAsync(long peer)
    {
        // Only the last 200 messages are checked, both for the newest incoming id and for group
        // senders.
        var messages = History.Messages(peer, 200);
        var newest = messages.LastOrDefault(m => m.From != Me.Id);
        // Unread is read before the local mark, so a receipt goes out only when something was
        // actually unread. Peers is raised either way.
        var wasUnread = History.Summary(peer).Unread > 0;
        History.MarkReadByMe(peer);
        Changed?.Invoke(ChatChange.Peers, peer);
        if (newest is null || !wasUnread) return;
        if (peer > 0)
        {
            // In a direct chat, a single receipt up to the newest incoming message id is enough.
            await _connection.SendAsync(new JsonObject
            {
                ["t"] = "okundu", ["kime"] = peer, ["kadar"] = newest.Id,
            });
            return;
        }
        var group = Group(peer);
        if (group is null) return;
        var senders = new JsonArray();
        // Group receipts list the distinct senders among those messages, up to 100. A group
        // missing from the directory gets no receipt, but the local mark still happens.
        foreach (var from in messages.Where(m => m.From != Me.Id).Select(m => m.From).Distinct().Take(100))
            senders.Add(from);
        await _connection.SendAsync(new JsonObject
        {
            ["t"] = "okundu", ["grup"] = group.Id, ["grup_bilet"] = group.Ticket,
            ["kadar"] = newest.Id, ["gonderenler"] = senders,
        });
    }

    /// <summary>Grup mesajını okuyan ve okumayan üyeler.</summary>
    public (List<string> Read, List<string> Unread) ReadBy(ChatMessage message)
    {
        // If the group is unknown, both lists are empty. You are excluded from both lists.
        var group = Group(message.Peer);
        var readers = History.Readers(message.Id).ToHashSet();
        var others = (group?.Members ?? [])
            .Where(m => m.Id != Me.Id).ToList();
        return (others.Where(m => readers.Contains(m.Id)).Select(m => m.Name).ToList(),
            others.Where(m => !readers.Contains(m.Id)).Select(m => m.Name).ToList());
    }

    public async Task DeleteMessageAsync(ChatMessage message, bool everyone)
    {
        // "For everyone" is allowed only for your own messages. For anyone else's message it is
        // quietly turned into a local delete.
        everyone &= message.From == Me.Id;
        if (everyone)
        {
            // The local copy of an attachment is removed for your own deletions. An IOException is
            // ignored so the message delete still goes ahead.
            if (message.Attachment is { } attachment && History.FilePath(attachment.Id) is { } path)
            {
                try { File.Delete(path); }
                catch (IOException) { }
            }
            History.MarkDeleted(message.Id, Me.Id);
        }
        else History.DeleteMessage(message.Id);
        Changed?.Invoke(ChatChange.Messages, message.Peer);
        var json = new JsonObject
        {
            ["t"] = "sil", ["id"] = message.Id, ["herkes"] = everyone,
        };
        // When AddTarget declines an unknown group, the local delete is kept but nothing is sent.
        if (!AddTarget(json, message.Peer)) return;
        await _connection.SendAsync(json);
    }

    /// <summary>Konuşmayı kendi cihazından siler.</summary>
    public async Task DeleteConversationAsync(long peer)
    {
        // The local delete happens before the send. The frame carries "kime" for direct chats and
        // the positive group id for groups.
        History.DeleteConversation(peer);
        Changed?.Invoke(ChatChange.Messages, peer);
        await _connection.SendAsync(peer >= 0
            ? new JsonObject { ["t"] = "sohbet-sil", ["kime"] = peer }
            : new JsonObject { ["t"] = "sohbet-sil", ["grup"] = -peer });
    }

    /// <summary>
    /// Fills in the target of a frame and reports whether it should be sent. People and known
    /// groups always pass.
    /// </summary>
    private bool AddTarget(JsonObject json, long key)
    {
        if (key > 0)
        {
            json["kime"] = key;
            return true;
        }
        if (Group(key) is { } group)
        {
            json["grup"] = group.Id;
            json["grup_bilet"] = group.Ticket;
            return true;
        }
        // For a group not in the directory, only the group id without a ticket is set. The frame
        // passes only when "herkes" is explicitly false, so typing frames, which have no "herkes",
        // are not sent.
        json["grup"] = -key;
        return json["herkes"]?.GetValue<bool>() == false;
    }

    /// <summary>Görüntülü toplantı açar, davetini sohbete gönderir ve toplantıya katılır.</summary>
    public async Task StartMeetingAsync(long peer)
    {
        // Throws when the conversation cannot be resolved, and for groups also when the group is
        // not in the directory.
        var chat = FindConversation(peer) ?? throw new InvalidOperationException("Kişi bulunamadı.");
        List<Attendee> invited;
        if (peer >= 0) invited = [new Attendee { Email = chat.Email, Name = chat.Name }];
        else invited = (Group(peer) ?? throw new InvalidOperationException("Bu grubun üyesi değilsiniz."))
            .Members.Where(m => m.Id != Me.Id)
            .Select(m => new Attendee { Email = m.Email, Name = m.Name }).ToList();
        // Starts one minute in the past and lasts an hour. Group meetings invite every member
        // except you.
        var meeting = new CalendarEvent
        {
            Title = peer < 0 ? "Grup: " + chat.Name : "Sohbet: " + Me.Name + " – " + chat.Name,
            Start = DateTimeOffset.Now.AddMinutes(-1),
            End = DateTimeOffset.Now.AddHours(1),
            OrganizerEmail = Me.Email,
            OrganizerName = Me.Name,
            IsOrganizer = true,
            VideoMeeting = true,
            Attendees = invited,
        };
        // Sync must finish first, so the invite text can include the MeetingUrl it produced before
        // joining.
        await MeetingClient.SyncAsync(meeting);
        await SendAsync(peer, MeetingInviteTitle + "\n" + meeting.MeetingUrl);
        await MeetingLinks.JoinAsync(meeting);
    }

    /// <summary>Arama durumu mesaja bağlı, mesajlardan ayrı tutulur.</summary>
    public string? CallState(string messageId) => History.Setting("arama:" + messageId);

    /// <summary>
    /// Stored as a setting keyed by message id, so call state survives restarts and is kept apart
    /// from message rows.
    /// </summary>
    public void SetCallState(long peer, string messageId, string state)
    {
        History.SetSetting("arama:" + messageId, state);
        Changed?.Invoke(ChatChange.Messages, peer);
    }

    public async Task DeclineCallAsync(long peer, string messageId)
    {
        SetCallState(peer, messageId, "reddedildi");
        // The declined-call message is sent only in direct chats. Groups just get the local state.
        if (peer > 0) await SendAsync(peer, CallDeclinedText);
    }

    /// <summary>Toplantı davetinin ikinci satırındaki adres; davet olmayan mesajlardan adres çıkarmıyor.</summary>
    public static string? MeetingUrlIn(string text)
    {
        // Only text that starts exactly with the invite title is read, and only its second line is
        // used. For example, the title, a newline and then an address give that address when
        // MeetingLinks.Parse accepts it.
        if (!text.StartsWith(MeetingInviteTitle, StringComparison.Ordinal)) return null;
        var lines = text.Split('\n');
        return lines.Length >= 2 && MeetingLinks.Parse(lines[1].Trim()) is not null ? lines[1].Trim() : null;
    }

    public Task JoinMeetingAsync(ChatMessage message, string url)
    {
        // Rebuilds a calendar event from an invite message. The sender counts as organizer, and
        // their email is taken from the peer or group member, falling back to an empty string.
        var fromMe = message.From == Me.Id;
        var peer = FindConversation(message.Peer);
        var myName = fromMe ? Me.Name : MemberName(message.Peer, message.From);
        var organizer = fromMe ? Me.Email
            : (message.Peer >= 0 ? peer?.Email : Group(message.Peer)?.Members
                .FirstOrDefault(m => m.Id == message.From)?.Email) ?? "";
        return MeetingLinks.JoinAsync(new CalendarEvent
        {
            Title = message.Peer < 0 ? "Grup: " + peer?.Name
                : "Sohbet: " + (fromMe ? Me.Name : peer?.Name) + " – "
                  + (fromMe ? peer?.Name : Me.Name),
            Start = message.Time,
            End = message.Time.AddHours(1),
            MeetingUrl = url,
            VideoMeeting = true,
            IsOrganizer = fromMe,
            OrganizerEmail = organizer,
            OrganizerName = myName,
        });
    }

    public async Task TypingAsync(long peer)
    {
        // One timestamp covers all conversations, so at most one typing frame goes out every 3
        // seconds in total. Invisible status sends none.
        if (Status == ChatStatus.Invisible || DateTime.UtcNow - _lastTyping < TimeSpan.FromSeconds(3)) return;
        _lastTyping = DateTime.UtcNow;
        var json = new JsonObject { ["t"] = "yaziyor" };
        // Typing frames for groups missing from the directory are dropped by AddTarget.
        if (AddTarget(json, peer)) await _connection.SendAsync(json);
    }
    private DateTime _lastTyping;

    /// <summary>Sunucudaki takım yapısını çeker.</summary>
    public async Task RefreshDirectoryAsync()
    {
        // A second caller returns at once instead of waiting, so it may carry on with the
        // directory as it was.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        // Only AccountException is swallowed. The flag is cleared in finally so a failed refresh
        // does not block later ones.
        try { ApplyDirectory(await _account.DirectoryAsync()); }
        catch (AccountException) { }
        finally { Interlocked.Exchange(ref _refreshing, 0); }
    }

    private void ApplyDirectory(ChatDirectory directory)
    {
        // The reference is swapped first. Then the cache, the group names and the peers are saved
        // so the next start and group previews can use them.
        lock (_gate) _directory = directory;
        History.SetSetting("dizin", JsonSerializer.Serialize(directory));
        foreach (var group in directory.Groups)
            History.SetSetting($"grup-ad:{group.Id}", group.Name);
        // Every member of every workspace and group other than you is saved as a peer once,
        // deduplicated by id.
        foreach (var person in directory.Workspaces.SelectMany(w => w.Members)
                     .Concat(directory.Groups.SelectMany(g => g.Members))
                     .Where(m => m.Id != Me.Id).DistinctBy(m => m.Id))
            History.UpsertPeer(person.Id, person.Name, person.Email, picture: person.Picture);
        Changed?.Invoke(ChatChange.Peers, 0);
        // Rebuilds the watch list from the new peers. The send is not awaited.
        _ = WatchAsync();
    }

    /// <summary>Sunucunun verdiği değişikliği uygular ve etkilenen kişilere
    /// yenilemeleri için iletir.</summary>
    private async Task<DirectoryChange> ChangedAsync(Task<DirectoryChange> request, long group = 0)
    {
        // The server request is awaited here, so its exception propagates before anything is
        // applied or announced.
        var change = await request;
        ApplyDirectory(change.Directory);
        // Sends a "yenile" frame to each affected account, which makes their clients refresh the
        // directory.
        var json = new JsonObject
        {
            ["t"] = "yenile",
            ["kime"] = new JsonArray(change.Affected.Select(a => (JsonNode)a).ToArray()),
        };
        // A group ticket is attached only for group operations where the server returned one.
        if (group > 0 && change.GroupTicket is { } ticket) { json["grup"] = group; json["grup_bilet"] = ticket; }
        await _connection.SendAsync(json);
        return change;
    }

    public async Task<long> CreateGroupAsync(string name, IEnumerable<long> members, long? workspace)
    {
        // Ids are saved before the change, so the new group can be found as the one id that was
        // not there before.
        var before = Directory.Groups.Select(g => g.Id).ToHashSet();
        var change = await ChangedAsync(_account.CreateGroupAsync(name, members, workspace));
        // Yeni grup önceki listede olmayandır; bulunamazsa sonuncusu alınır.
        return -(change.Directory.Groups.FirstOrDefault(g => !before.Contains(g.Id))
            ?? change.Directory.Groups.Last()).Id;
    }

    /// <summary>
    /// These group calls take a negative conversation key and pass its positive group id to the
    /// server. For example, key -5 becomes group 5.
    /// </summary>
    public Task RenameGroupAsync(long key, string name) =>
        ChangedAsync(_account.RenameGroupAsync(-key, name), -key);

    public Task AddGroupMembersAsync(long key, IEnumerable<long> members) =>
        ChangedAsync(_account.AddGroupMembersAsync(-key, members), -key);

    public Task RemoveGroupMemberAsync(long key, long account) =>
        ChangedAsync(_account.RemoveGroupMemberAsync(-key, account), -key);

    /// <summary>Gruptan ayrılmak — kişinin kendi üyeliğini kaldırmak.</summary>
    public Task LeaveGroupAsync(long key) =>
        ChangedAsync(_account.RemoveGroupMemberAsync(-key, Me.Id), -key);

    public Task SetGroupAdminAsync(long key, long account, bool admin) =>
        ChangedAsync(_account.SetGroupAdminAsync(-key, account, admin), -key);

    public Task SetGroupPictureAsync(long key, string path) =>
        ChangedAsync(_account.UploadGroupPictureAsync(-key, path), -key);

    public Task RemoveGroupPictureAsync(long key) =>
        ChangedAsync(_account.DeleteGroupPictureAsync(-key), -key);

    public async Task<long> CreateWorkspaceAsync(string name)
    {
        // Same approach as for groups, but workspace ids are used as they stand, not negated.
        var before = Directory.Workspaces.Select(w => w.Id).ToHashSet();
        var change = await ChangedAsync(_account.CreateWorkspaceAsync(name));
        return (change.Directory.Workspaces.FirstOrDefault(w => !before.Contains(w.Id))
            ?? change.Directory.Workspaces.Last()).Id;
    }

    public Task RenameWorkspaceAsync(long id, string name) =>
        ChangedAsync(_account.RenameWorkspaceAsync(id, name));

    public async Task<bool> InviteAsync(long workspace, string email)
    {
        // Returns whether the server reports that the invite was emailed.
        var change = await ChangedAsync(_account.InviteAsync(workspace, email));
        return change.Mailed;
    }

    public Task CancelInviteAsync(long workspace, long invite) =>
        ChangedAsync(_account.CancelInviteAsync(workspace, invite));

    public Task RemoveWorkspaceMemberAsync(long workspace, long account) =>
        ChangedAsync(_account.RemoveWorkspaceMemberAsync(workspace, account));

    public Task LeaveWorkspaceAsync(long workspace) =>
        ChangedAsync(_account.RemoveWorkspaceMemberAsync(workspace, Me.Id));

    public Task SetWorkspaceAdminAsync(long workspace, long account, bool admin) =>
        ChangedAsync(_account.SetWorkspaceAdminAsync(workspace, account, admin));

    public Task AcceptInviteAsync(long invite) => ChangedAsync(_account.AcceptInviteAsync(invite));
    public Task DeclineInviteAsync(long invite) => ChangedAsync(_account.DeclineInviteAsync(invite));

    public bool IsGroupMember(long key, long account) =>
        Group(key) is { } group && group.Members.Any(m => m.Id == account);

    private void OnReceived(JsonObject m)
    {
        // Frames are dispatched by their "t" field, and unknown types are ignored.
        switch (m["t"]?.GetValue<string>())
        {
            case "hazir":
                _ = OnReadyAsync();
                break;
            case "olay":
                // Each event is applied and then acknowledged by its sequence number, with 0 when
                // the number is missing.
                if (m["veri"] is JsonObject e) Apply(e);
                _ = _connection.AckAsync(m["sira"]?.GetValue<long>() ?? 0);
                break;
            case "durumlar":
                lock (_gate)
                {
                    // The online set is replaced in full. Keys that are not numbers, or that carry
                    // a false value, are skipped.
                    _online.Clear();
                    foreach (var kisi in m["kisiler"]?.AsObject() ?? new JsonObject())
                        if ((kisi.Value?.GetValue<bool>() ?? false) && long.TryParse(kisi.Key, out var id)) _online.Add(id);
                }
                Changed?.Invoke(ChatChange.Presence, 0);
                break;
            case "durum":
                var who = m["hesap"]?.GetValue<long>() ?? 0;
                lock (_gate)
                {
                    if (m["cevrimici"]?.GetValue<bool>() ?? false) _online.Add(who);
                    else _online.Remove(who);
                }
                Changed?.Invoke(ChatChange.Presence, who);
                break;
            case "dosya-iste":
                // The returned task is not awaited, so the receive handler goes on at once.
                Files.ServeAsync(
                    m["isteyen"]?.GetValue<long>() ?? 0,
                    m["dosya"]?.GetValue<string>() ?? "",
                    m["istek"]?.GetValue<string>() ?? "");
                break;
            case "dosya-hata":
                Files.Failed(m["istek"]?.GetValue<string>() ?? "", m["ileti"]?.GetValue<string>()
                    ?? "Dosya alınamadı.");
                break;
            case "yenile":
                _ = RefreshDirectoryAsync();
                break;
            // Error frames that carry a group are answered by refreshing the directory and then
            // resending pending messages, which lets group tickets be renewed.
            case "hata" when m["grup"] is not null:
                _ = RefreshAndResendAsync();
                break;
            case "yaziyor":
                var from = m["kimden"]?.GetValue<long>() ?? 0;
                var group = m["grup"]?.GetValue<long>() ?? 0;
                lock (_gate)
                {
                    // A group typing frame is stored under the negative key, with a new table made
                    // for that group if needed.
                    if (group > 0)
                    {
                        if (!_groupTyping.TryGetValue(-group, out var people))
                            _groupTyping[-group] = people = [];
                        people[from] = DateTime.UtcNow;
                    }
                    else _typing[from] = DateTime.UtcNow;
                }
                // The notified key is the negative group key for groups and the sender's id for
                // direct chats.
                Changed?.Invoke(ChatChange.Typing, group > 0 ? -group : from);
                break;
        }
    }

    /// <summary>
    /// The refresh must come first, so Outgoing sees current groups and tickets when the resend
    /// runs.
    /// </summary>
    private async Task RefreshAndResendAsync()
    {
        await RefreshDirectoryAsync();
        await ResendPendingAsync();
    }

    /// <summary>Bağlantı kuruldu; takım yapısı yenilenir, kişilerin durumu istenir,
    /// sonra elde kalmış mesajlar gönderilir.</summary>
    private async Task OnReadyAsync()
    {
        // Order matters here: refresh the directory, then send the watch list, then resend pending
        // messages.
        await RefreshDirectoryAsync();
        await WatchAsync();
        await ResendPendingAsync();
    }

    private async Task ResendPendingAsync()
    {
        // Each pending message is rebuilt through Outgoing, so messages to groups that are now
        // missing are skipped and stay pending.
        foreach (var message in History.PendingOutgoing(Me.Id))
        {
            var json = Outgoing(message);
            if (json is not null) await _connection.SendAsync(json);
        }
    }

    private Task WatchAsync()
    {
        var watched = new JsonArray();
        // Watches the union of history peers and known people, capped at 2000 ids.
        foreach (var p in History.Peers().Select(p => p.Id).Union(KnownPeople().Select(p => p.Id)).Take(2000))
            watched.Add(p);
        return _connection.SendAsync(new JsonObject { ["t"] = "izle", ["kisiler"] = watched });
    }

    private void Apply(JsonObject e)
    {
        var person = e["kimden"] as JsonObject;
        var from = person?["id"]?.GetValue<long>() ?? 0;
        var peer = e["kime"]?.GetValue<long>() ?? 0;
        var group = e["grup"]?.GetValue<long>() ?? 0;
        var mine = from == Me.Id;
        // Works out the conversation key. For example, group 7 gives -7, your own message to 42
        // gives 42, and a message from 42 to you also gives 42.
        var key = group > 0 ? -group : mine ? peer : from;
        switch (e["tur"]?.GetValue<string>())
        {
            case "mesaj":
                // The sender is saved as a peer when the message is from someone else, so unknown
                // senders show up in the list.
                if (!mine && person is not null)
                    History.UpsertPeer(from, person["ad"]?.GetValue<string>() ?? "",
                        person["eposta"]?.GetValue<string>() ?? "");
                // A missing or unparseable time falls back to now, and a missing id gets a new
                // one.
                var created = DateTimeOffset.TryParse(e["zaman"]?.GetValue<string>(), out var time)
                    ? time : DateTimeOffset.UtcNow;
                var text = e["metin"]?.GetValue<string>() ?? "";
                var id = e["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
                var message = new ChatMessage(id, key, from, text, created,
                    ChatMessageState.Sent, ChatAttachment.From(e["ek"]));
                // Only messages from others raise the unread count. The returned flag decides
                // whether a notification is shown.
                var fresh = History.AddMessage(message, countUnread: !mine);
                // Bilinmeyen bir gruptan geldiyse takım yapısı yenilenir.
                if (group > 0 && Group(key) is null) _ = RefreshDirectoryAsync();
                if (fresh && !mine)
                {
                    // A new message clears the sender's typing stamp in both tables.
                    lock (_gate) { _typing.Remove(from); _groupTyping.GetValueOrDefault(key)?.Remove(from); }
                    var sender = person?["ad"]?.GetValue<string>() ?? "";
                    // The message counts as mentioning you only when the "anilan" array contains
                    // your id.
                    var mentioned = e["anilan"] is JsonNode mentions
                        && mentions.AsArray().Any(a => a?.GetValue<long>() == Me.Id);
                    // Group notification titles join the sender and the group name with the same
                    // name fallbacks as Conversations.
                    var title = group > 0
                        ? sender + " · " + (Group(key)?.Name ?? History.Setting($"grup-ad:{group}") ?? "Grup")
                        : sender;
                    IncomingMessage?.Invoke(new IncomingChatMessage(
                        key, title, text.Length > 0 ? text
                        : message.Attachment?.IsImage == true ? "📷 Resim" : "📎 " + message.Attachment?.Name,
                        mentioned, message.Id, from, created));
                }
                Changed?.Invoke(ChatChange.Messages, key);
                break;
            case "sil":
                var messageId = e["id"]?.GetValue<string>() ?? "";
                // A delete for everyone marks the message deleted whoever sent it. A local-only
                // delete is applied only when it comes from your own other devices.
                if (e["herkes"]?.GetValue<bool>() == true) History.MarkDeleted(messageId, from);
                else if (mine) History.DeleteMessage(messageId);
                Changed?.Invoke(ChatChange.Messages, key);
                break;
            case "sohbet-sil":
                var conversation = group > 0 ? -group : peer;
                // Only your own deletes, echoed back, remove stored messages. Others just trigger
                // a refresh of that conversation.
                if (mine) History.DeleteConversation(conversation);
                Changed?.Invoke(ChatChange.Messages, conversation);
                break;
            case "okundu":
                var until = e["kadar"]?.GetValue<string>() ?? "";
                // Your own receipts mark your reading up to that id. Group receipts pass the
                // member count minus you, which is 1 when the group is unknown. Direct receipts
                // mark the peer's reading.
                if (mine) History.MarkReadByMe(key, until);
                else if (group > 0)
                    History.MarkReadByGroupMember(key, Me.Id, from, until,
                        (Group(key)?.Members.Count ?? 2) - 1);
                else History.MarkReadByPeer(key, Me.Id, until);
                Changed?.Invoke(ChatChange.Messages, key);
                break;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The timer is stopped first so no refresh starts during teardown. History is disposed
        // last, after the connection that feeds it has closed.
        await _directoryTimer.DisposeAsync();
        await _connection.DisposeAsync();
        History.Dispose();
    }
}
