/*
 * Keeps a local SQLite cache of mail folders and message summaries for every account, with
 * downloaded bodies stored as .eml files in per-account directories. One shared write connection
 * does all changes under a single lock. Every read opens its own short-lived read-only connection,
 * so reads do not wait on that lock. Sync code first saves folders, checks UIDVALIDITY, then saves
 * summaries and removes missing UIDs. Search uses a normalized search_text column that is filled
 * at insert time, when a body is cached, or later in batches.
 */
namespace Zenmetix.App.Modules.Mail;

using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using MimeKit;

/// <summary>
/// E-postaların yerel önbelleği. Her hesabın kendi klasörü var; veritabanı tüm hesapları
/// tek yerde topluyor.
/// </summary>
public sealed class MailCache : IDisposable
{
    /// <summary>
    /// The single read-write connection for the whole cache. Every use must hold _gate, because one
    /// SQLite connection must not run commands from several threads at once.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Connection string for read-only connections to the same file. With WAL mode, these can read
    /// while _db is writing.
    /// </summary>
    private readonly string _readConnection;
    /// <summary>
    /// The same column concatenation that MarkBodyCached and IndexMissingSearchText store in
    /// search_text. GetMessages uses it to compute that text at query time for rows where
    /// search_text is still NULL, so all three must keep the same fields in the same order.
    /// </summary>
    private const string SearchSource = "subject||' '||from_name||' '||from_addr||' '||to_addrs||' '||cc_addrs||' '||preview||' '||coalesce(body_text,'')";
    /// <summary>
    /// Serializes all use of _db. C# lock is reentrant on the same thread, so locked methods can
    /// call Execute or GetFlags without deadlocking.
    /// </summary>
    private readonly object _gate = new();

    public MailCache()
    {
        Directory.CreateDirectory(MailStore.Root);
        var file = Path.Combine(MailStore.Root, "mail.db");
        // OpenChecked may move a damaged file aside and return a fresh empty database, so the
        // schema statements below must always run.
        _db = OpenChecked(file);
        _readConnection = new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString();

        // WAL journaling is what lets OpenReader's read-only connections run alongside the writer.
        // The CREATE statements are no-ops on an existing database.
        Execute(@"PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS folders(
    account TEXT, path TEXT, name TEXT, kind TEXT, uidvalidity INTEGER, sort INTEGER,
    PRIMARY KEY(account, path));
CREATE TABLE IF NOT EXISTS messages(
    account TEXT, folder TEXT, uid INTEGER, subject TEXT, from_name TEXT, from_addr TEXT,
    to_addrs TEXT, cc_addrs TEXT, date INTEGER, seen INTEGER, flagged INTEGER, attach INTEGER,
    preview TEXT, body INTEGER DEFAULT 0, message_id TEXT,
    PRIMARY KEY(account, folder, uid));
CREATE INDEX IF NOT EXISTS ix_messages_date ON messages(account, folder, date DESC);");
        // Databases created before these columns existed get them added here. A fresh database
        // gets them too, because neither is in the CREATE TABLE above.
        foreach (var column in new[] { "body_text", "search_text" })
        {
            using var check = _db.CreateCommand();
            // The column name is spliced into the SQL, which works only because it comes from the
            // fixed two-item array.
            check.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('messages') WHERE name = '{column}'";
            if (Convert.ToInt32(check.ExecuteScalar()) == 0)
                Execute($"ALTER TABLE messages ADD COLUMN {column} TEXT");
        }
        Execute("CREATE INDEX IF NOT EXISTS ix_messages_seen ON messages(account, folder, seen)");
        // SQLite functions are registered per connection. This registers norm on the writer, and
        // the INSERT in SaveSummaries and the search_text updates depend on it. OpenReader
        // registers it again for each reader.
        _db.CreateFunction("norm", (string? text) => Normalize(text ?? ""), isDeterministic: true);
    }

    /// <summary>
    /// Returns an open connection and rebuilds the file if a marker from an earlier check exists or
    /// opening fails. Example: the background check finds corruption and writes mail.db.onar. On
    /// the next start the database files are renamed aside and an empty database is opened.
    /// </summary>
    private static SqliteConnection OpenChecked(string path)
    {
        var marker = path + ".onar";
        // With no marker, the cheap path runs: open the file, touch sqlite_master to force a
        // header read, and leave the full integrity check to a background task.
        if (!File.Exists(marker))
        {
            SqliteConnection? db = null;
            try
            {
                db = new SqliteConnection("Data Source=" + path);
                db.Open();
                using (var meta = db.CreateCommand())
                {
                    meta.CommandText = "SELECT count(*) FROM sqlite_master";
                    meta.ExecuteScalar();
                }
                // The check runs on its own read-only connection and never blocks startup. Its
                // verdict only takes effect on the next call to this method.
                Task.Run(() => CheckInBackground(path, marker));
                return db;
            }
            catch (SqliteException)
            {
                // Opening failed, so control falls through to the rebuild path below.
                db?.Dispose();
                // hemen aşağıda onarılır
            }
        }
        // The marker is removed first, so the rebuild happens only once per detected fault.
        File.Delete(marker);
        // Pooled connections could still hold the old files open, which would make the moves below
        // fail.
        SqliteConnection.ClearAllPools();
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The main file and its WAL and shared-memory companions move together under one
        // timestamp. For example, mail.db-wal becomes mail.db.bozuk-<stamp>-wal.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            try
            {
                if (File.Exists(path + suffix)) File.Move(path + suffix, path + ".bozuk-" + stamp + suffix, true);
            }
            catch (IOException)
            {
                // If a file cannot be moved, it is deleted, so the new database never starts on
                // top of old WAL contents.
                File.Delete(path + suffix);
            }
        }
        var fresh = new SqliteConnection("Data Source=" + path);
        fresh.Open();
        return fresh;
    }

    private static void CheckInBackground(string path, string marker)
    {
        try
        {
            using var db = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly");
            db.Open();
            using var check = db.CreateCommand();
            check.CommandText = "PRAGMA quick_check";
            if (check.ExecuteScalar() as string != "ok")
                File.WriteAllText(marker, DateTime.Now.ToString("O"));
        }
        catch (SqliteException)
        {
            File.WriteAllText(marker, DateTime.Now.ToString("O"));
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Each read gets a fresh read-only connection with norm registered, because GetMessages calls
    /// norm in its search fallback. Callers dispose it with using.
    /// </summary>
    private SqliteConnection OpenReader()
    {
        var db = new SqliteConnection(_readConnection);
        db.Open();
        db.CreateFunction("norm", (string? text) => Normalize(text ?? ""), isDeterministic: true);
        return db;
    }

    /// <summary>
    /// Turns text into the form stored in search_text and used for search tokens. After Repair, it
    /// lowercases with Turkish rules and folds dotless ı into i. Example: "Istanbul" becomes
    /// "ıstanbul" and then "istanbul", and "İstanbul" becomes "istanbul", so both spellings match.
    /// </summary>
    public static string Normalize(string text)
        => TurkishCharset.Repair(text).ToLower(CultureInfo.GetCultureInfo("tr-TR")).Replace('ı', 'i');

    /// <summary>
    /// Runs one write statement under _gate. Null parameter values are sent as DBNull, because
    /// AddWithValue does not accept plain null.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Makes the cached folder list for an account match the given list in one transaction. Each
    /// row's sort becomes its index in the list. Folders missing from the list are deleted along
    /// with their message rows. An empty list removes every folder of the account.
    /// </summary>
    public void SaveFolders(string account, IReadOnlyList<(string Path, string Name, string Kind)> folders)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            // Starts as every cached path for the account. Each saved path is removed from it, so
            // what remains at the end has disappeared from the server.
            var known = new HashSet<string>();
            using (var command = _db.CreateCommand())
            {
                command.CommandText = "SELECT path FROM folders WHERE account=$a";
                command.Parameters.AddWithValue("$a", account);
                using var reader = command.ExecuteReader();
                while (reader.Read()) known.Add(reader.GetString(0));
            }
            for (var i = 0; i < folders.Count; i++)
            {
                using var command = _db.CreateCommand();
                // The upsert leaves uidvalidity alone on existing rows. Only new folders start at
                // 0, which CheckUidValidity treats as never recorded.
                command.CommandText = "INSERT INTO folders(account, path, name, kind, uidvalidity, sort) VALUES($a,$p,$n,$k,0,$s)\nON CONFLICT(account, path) DO UPDATE SET name=$n, kind=$k, sort=$s";
                command.Parameters.AddWithValue("$a", account);
                command.Parameters.AddWithValue("$p", folders[i].Path);
                command.Parameters.AddWithValue("$n", folders[i].Name);
                command.Parameters.AddWithValue("$k", folders[i].Kind);
                command.Parameters.AddWithValue("$s", i);
                command.ExecuteNonQuery();
                known.Remove(folders[i].Path);
            }
            foreach (var gone in known)
            {
                foreach (var sql in new[] { "DELETE FROM folders WHERE account=$a AND path=$p", "DELETE FROM messages WHERE account=$a AND folder=$p" })
                {
                    using var command = _db.CreateCommand();
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("$a", account);
                    command.Parameters.AddWithValue("$p", gone);
                    command.ExecuteNonQuery();
                }
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Returns the account's folders in saved order, each with an unread count (seen=0) and a total
    /// message count from correlated subqueries.
    /// </summary>
    public List<MailFolderInfo> GetFolders(string account)
    {
        using var db = OpenReader();
        using var command = db.CreateCommand();
        command.CommandText = @"SELECT f.path, f.name, f.kind,
       (SELECT COUNT(*) FROM messages m WHERE m.account=f.account AND m.folder=f.path AND m.seen=0),
       (SELECT COUNT(*) FROM messages m WHERE m.account=f.account AND m.folder=f.path)
FROM folders f WHERE f.account=$a ORDER BY f.sort";
        command.Parameters.AddWithValue("$a", account);
        using var reader = command.ExecuteReader();
        var list = new List<MailFolderInfo>();
        while (reader.Read()) list.Add(new MailFolderInfo(account, reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetInt32(4)));
        return list;
    }

    /// <summary>
    /// Returns the first folder of the given kind by sort order, or null when none exists, because
    /// ExecuteScalar then yields no string.
    /// </summary>
    public string? FolderPathOfKind(string account, string kind)
    {
        using var db = OpenReader();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT path FROM folders WHERE account=$a AND kind=$k ORDER BY sort LIMIT 1";
        command.Parameters.AddWithValue("$a", account);
        command.Parameters.AddWithValue("$k", kind);
        return command.ExecuteScalar() as string;
    }

    /// <summary>UIDVALIDITY değiştiyse bu klasörün eski UID'leri artık geçersizdir:
    /// önbellekteki iletiler ve gövdeleri silinir.</summary>
    public bool CheckUidValidity(string account, string folder, uint uidValidity)
    {
        // A missing folder row reads as 0, the same value as one that was never recorded.
        long stored;
        var changed = false;
        lock (_gate)
        {
            using (var command = _db.CreateCommand())
            {
                command.CommandText = "SELECT uidvalidity FROM folders WHERE account=$a AND path=$p";
                command.Parameters.AddWithValue("$a", account);
                command.Parameters.AddWithValue("$p", folder);
                stored = command.ExecuteScalar() is long number ? number : 0;
            }
            // Cached UIDs are dropped only when a real earlier value differs. Example: stored 0
            // and new 5 means nothing is removed, 5 is saved, and the method returns false. Stored
            // 5 and new 7 means the rows and body files are removed and the method returns true.
            if (stored != 0 && stored != uidValidity)
            {
                RemoveFolderMessages(account, folder);
                changed = true;
            }
        }
        // This runs after the lock is released, and Execute takes the lock again on its own. Any
        // difference, including the first value after 0, is saved.
        if (stored != uidValidity)
            Execute("UPDATE folders SET uidvalidity=$v WHERE account=$a AND path=$p", ("$v", (long)uidValidity), ("$a", account), ("$p", folder));
        return changed;
    }

    private void RemoveFolderMessages(string account, string folder)
    {
        Execute("DELETE FROM messages WHERE account=$a AND folder=$f", ("$a", account), ("$f", folder));
        // Removes the folder's .eml directory as well as its rows, so no stale body files stay
        // under the reused UIDs.
        var directory = FolderDirectory(account, folder);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>Bu klasörde önbellekte olan iletilerin bayrakları — değişmişse yeniden
    /// indirmeden yalnız okunduğu/yıldızlandığı güncellenir.</summary>
    public Dictionary<uint, (bool Seen, bool Flagged)> GetFlags(string account, string folder)
    {
        lock (_gate)
        using (var command = _db.CreateCommand())
        {
            // UIDs are stored as INTEGER (long) and cast back to uint. Seen and flagged are stored
            // as 1 or 0.
            command.CommandText = "SELECT uid, seen, flagged FROM messages WHERE account=$a AND folder=$f";
            command.Parameters.AddWithValue("$a", account);
            command.Parameters.AddWithValue("$f", folder);
            using var reader = command.ExecuteReader();
            var map = new Dictionary<uint, (bool, bool)>();
            while (reader.Read()) map[(uint)reader.GetInt64(0)] = (reader.GetInt32(1) == 1, reader.GetInt32(2) == 1);
            return map;
        }
    }

    /// <summary>
    /// Writes only summaries whose flags differ from the cache, or that are not cached yet. Known
    /// rows get a flags-only UPDATE, and new rows get a full INSERT. It returns only the newly
    /// inserted UIDs. changed tells whether anything was written at all.
    /// </summary>
    public List<uint> SaveSummaries(string account, string folder, IEnumerable<MailKit.IMessageSummary> summaries, out bool changed)
    {
        var newUids = new List<uint>();
        changed = false;
        lock (_gate)
        {
            // GetFlags locks _gate again on this thread, which works because the lock is
            // reentrant.
            var known = GetFlags(account, folder);
            var needed = new List<MailKit.IMessageSummary>();
            foreach (var summary in summaries)
            {
                var id = summary.UniqueId;
                if (!id.IsValid) continue;
                // A missing Flags value counts as neither seen nor flagged, which matches how the
                // flags are written below.
                if (known.TryGetValue(id.Id, out var was) && was.Seen == (summary.Flags?.HasFlag(MailKit.MessageFlags.Seen) ?? false) && was.Flagged == (summary.Flags?.HasFlag(MailKit.MessageFlags.Flagged) ?? false)) continue;
                needed.Add(summary);
            }
            // With nothing to write, the method returns early with changed still false and never
            // opens a transaction.
            if (needed.Count == 0) return newUids;
            changed = true;
            using var transaction = _db.BeginTransaction();
            foreach (var summary in needed)
            {
                var uid = summary.UniqueId.Id;
                var existing = known.ContainsKey(uid);
                using var command = _db.CreateCommand();
                if (existing)
                {
                    command.CommandText = "UPDATE messages SET seen=$seen, flagged=$flag WHERE account=$a AND folder=$f AND uid=$u";
                }
                else
                {
                    // New rows get search_text straight away from the header fields and preview
                    // only. The body text is added later by MarkBodyCached.
                    command.CommandText = "INSERT INTO messages(account, folder, uid, subject, from_name, from_addr, to_addrs, cc_addrs, date, seen, flagged, attach, preview, message_id, search_text)\nVALUES($a,$f,$u,$subject,$fromName,$fromAddr,$to,$cc,$date,$seen,$flag,$attach,$preview,$mid,\n       norm($subject||' '||$fromName||' '||$fromAddr||' '||$to||' '||$cc||' '||$preview))";
                    var envelope = summary.Envelope;
                    var from = envelope?.From.Mailboxes.FirstOrDefault();
                    command.Parameters.AddWithValue("$subject", TurkishCharset.Repair(envelope?.Subject));
                    command.Parameters.AddWithValue("$fromName", TurkishCharset.Repair(from?.Name));
                    command.Parameters.AddWithValue("$fromAddr", from?.Address ?? "");
                    command.Parameters.AddWithValue("$to", envelope?.To.ToString() ?? "");
                    command.Parameters.AddWithValue("$cc", envelope?.Cc.ToString() ?? "");
                    // The date comes from the envelope, then the server's internal date, then the
                    // current time, and is stored as Unix seconds.
                    command.Parameters.AddWithValue("$date", (envelope?.Date ?? summary.InternalDate ?? DateTimeOffset.Now).ToUnixTimeSeconds());
                    command.Parameters.AddWithValue("$attach", HasAttachments(summary) ? 1 : 0);
                    // The preview has its whitespace collapsed and is cut to 200 characters before
                    // storing.
                    command.Parameters.AddWithValue("$preview", TurkishCharset.Repair(Clip(summary.PreviewText, 200)));
                    command.Parameters.AddWithValue("$mid", envelope?.MessageId ?? "");
                    newUids.Add(uid);
                }
                // These parameters are shared by both statements. The header fields above are
                // bound only for INSERT.
                command.Parameters.AddWithValue("$a", account);
                command.Parameters.AddWithValue("$f", folder);
                command.Parameters.AddWithValue("$u", (long)uid);
                command.Parameters.AddWithValue("$seen", summary.Flags?.HasFlag(MailKit.MessageFlags.Seen) == true ? 1 : 0);
                command.Parameters.AddWithValue("$flag", summary.Flags?.HasFlag(MailKit.MessageFlags.Flagged) == true ? 1 : 0);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        return newUids;
    }

    private static bool HasAttachments(MailKit.IMessageSummary s)
    {
        // A message counts as having attachments if MailKit lists any, if any body part has a file
        // name, or if the top body is multipart/mixed.
        if (s.Attachments?.Any() == true) return true;
        if (s.BodyParts?.Any(p => !string.IsNullOrEmpty(p.FileName)) == true) return true;
        return s.Body is MailKit.BodyPartMultipart && s.Body.ContentType.IsMimeType("multipart", "mixed");
    }

    /// <summary>
    /// Deletes cached messages with UID at or above minUid that are not in present, along with
    /// their body files, and returns whether any were removed. Example: minUid 100, cached 100, 101
    /// and 105, present {100, 105} gives gone = [101]. UIDs below minUid are never touched.
    /// </summary>
    public bool RemoveMissing(string account, string folder, uint minUid, IReadOnlySet<uint> present)
    {
        var gone = new List<uint>();
        lock (_gate)
        using (var command = _db.CreateCommand())
        {
            command.CommandText = "SELECT uid FROM messages WHERE account=$a AND folder=$f AND uid>=$min";
            command.Parameters.AddWithValue("$a", account);
            command.Parameters.AddWithValue("$f", folder);
            command.Parameters.AddWithValue("$min", (long)minUid);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var uid = (uint)reader.GetInt64(0);
                if (!present.Contains(uid)) gone.Add(uid);
            }
        }
        // The lock is released between the read and the delete phases. The delete phase only
        // removes the UIDs collected here.
        if (gone.Count == 0) return false;
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using (var command = _db.CreateCommand())
            {
                command.CommandText = "DELETE FROM messages WHERE account=$a AND folder=$f AND uid=$u";
                command.Parameters.AddWithValue("$a", account);
                command.Parameters.AddWithValue("$f", folder);
                // One prepared DELETE is reused for every UID by rebinding $u, and all of it runs
                // in a single transaction.
                var param = command.Parameters.Add("$u", SqliteType.Integer);
                foreach (var uid in gone) { param.Value = (long)uid; command.ExecuteNonQuery(); }
            }
            transaction.Commit();
        }
        // Files are deleted after commit and outside the lock.
        foreach (var uid in gone)
        {
            var file = BodyPath(account, folder, uid);
            if (File.Exists(file)) File.Delete(file);
        }
        return true;
    }

    /// <summary>
    /// Deletes one cached row and its .eml file, if one exists.
    /// </summary>
    public void RemoveMessage(string account, string folder, uint uid)
    {
        Execute("DELETE FROM messages WHERE account=$a AND folder=$f AND uid=$u", ("$a", account), ("$f", folder), ("$u", (long)uid));
        var file = BodyPath(account, folder, uid);
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>
    /// Changes only the local seen flag, stored as 1 or 0.
    /// </summary>
    public void SetSeen(string account, string folder, uint uid, bool seen)
        => Execute("UPDATE messages SET seen=$s WHERE account=$a AND folder=$f AND uid=$u", ("$s", seen ? 1 : 0), ("$a", account), ("$f", folder), ("$u", (long)uid));

    /// <summary>
    /// Changes only the local flagged flag, stored as 1 or 0.
    /// </summary>
    public void SetFlagged(string account, string folder, uint uid, bool flagged)
        => Execute("UPDATE messages SET flagged=$s WHERE account=$a AND folder=$f AND uid=$u", ("$s", flagged ? 1 : 0), ("$a", account), ("$f", folder), ("$u", (long)uid));

    /// <summary>
    /// Lists cached messages, newest first, up to limit. A null account or folder means no filter
    /// on it. The search text is split on whitespace, and every token must appear in the normalized
    /// search text. Example: "Fatura Ahmet" adds two instr conditions joined by AND.
    /// </summary>
    public List<MailItem> GetMessages(string? account, string? folder, string? search, int limit = 2000)
    {
        using var db = OpenReader();
        using var command = db.CreateCommand();
        // "1=1" lets every filter below start with AND, whether or not an earlier one was added.
        var where = new StringBuilder("1=1");
        if (account != null) { where.Append(" AND account=$a"); command.Parameters.AddWithValue("$a", account); }
        if (folder != null) { where.Append(" AND folder=$f"); command.Parameters.AddWithValue("$f", folder); }
        var tokens = (search ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokens.Length; i++)
        {
            // search_text boş kalmış satırlarda aynı ifade sorgu anında hesaplanır
            where.Append($" AND instr(coalesce(search_text, norm({SearchSource})), $q{i}) > 0");
            // Tokens get the same Normalize as the stored text, so case and dotted or dotless i do
            // not affect matches.
            command.Parameters.AddWithValue($"$q{i}", Normalize(tokens[i]));
        }
        command.CommandText = $@"SELECT account, folder, uid, subject, from_name, from_addr, to_addrs, cc_addrs, date, seen, flagged, attach, preview, body
FROM messages WHERE {where} ORDER BY date DESC LIMIT {limit}";
        using var reader = command.ExecuteReader();
        var list = new List<MailItem>();
        while (reader.Read())
        {
            list.Add(new MailItem
            {
                AccountId = reader.GetString(0),
                Folder = reader.GetString(1),
                Uid = (uint)reader.GetInt64(2),
                Subject = TurkishCharset.Repair(reader.GetString(3)),
                FromName = TurkishCharset.Repair(reader.GetString(4)),
                FromAddress = reader.GetString(5),
                To = reader.GetString(6),
                Cc = reader.GetString(7),
                Date = DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(8)),
                IsRead = reader.GetInt32(9) == 1,
                IsFlagged = reader.GetInt32(10) == 1,
                HasAttachments = reader.GetInt32(11) == 1,
                Preview = TurkishCharset.Repair(reader.GetString(12)),
                BodyCached = reader.GetInt32(13) == 1,
            });
        }
        // Repair runs again on the stored text before the item is returned.
        return list;
    }

    /// <summary>
    /// The folder path is hashed with SHA-1 over UTF-8, and the first 16 hex characters become the
    /// directory name. This keeps separators and other characters in IMAP paths out of the file
    /// system.
    /// </summary>
    private static string FolderDirectory(string account, string folder)
        => Path.Combine(MailStore.Root, account, Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(folder))).Substring(0, 16));

    /// <summary>
    /// Bodies live at &lt;account&gt;/&lt;folder hash&gt;/&lt;uid&gt;.eml under MailStore.Root.
    /// </summary>
    public string BodyPath(string account, string folder, uint uid)
        => Path.Combine(FolderDirectory(account, folder), uid + ".eml");

    /// <summary>
    /// Marks the body as cached, stores its text cut to the first 50,000 characters, and rebuilds
    /// search_text with that text appended. Example: an 80,000-character body stores characters 0
    /// to 49,999.
    /// </summary>
    public void MarkBodyCached(string account, string folder, uint uid, string text)
        => Execute("UPDATE messages SET body=1, body_text=$t, search_text=norm(subject||' '||from_name||' '||from_addr||' '||to_addrs||' '||cc_addrs||' '||preview||' '||$t) WHERE account=$a AND folder=$f AND uid=$u", ("$t", text.Length > 50000 ? text[..50000] : text), ("$a", account), ("$f", folder), ("$u", (long)uid));

    /// <summary>search_text'i boş kalmış satırlar 300'lük partilerle doldurulur.</summary>
    private void IndexMissingSearchText()
    {
        while (true)
        {
            // Each batch of up to 300 rows is one UPDATE under the lock.
            lock (_gate)
            using (var command = _db.CreateCommand())
            {
                command.CommandText = "UPDATE messages SET search_text=norm(subject||' '||from_name||' '||from_addr||' '||to_addrs||' '||cc_addrs||' '||preview||' '||coalesce(body_text,'')) " +
                    "WHERE rowid IN (SELECT rowid FROM messages WHERE search_text IS NULL LIMIT 300)";
                // The loop ends when a batch changes no rows.
                if (command.ExecuteNonQuery() == 0) break;
            }
            // The lock is free during this pause, so other writers can run between batches.
            Thread.Sleep(20);
        }
    }

    /// <summary>İndirilmiş gövdelerin metni bir kez aranabilir hale getirilir;
    /// tamamlandığında PRAGMA user_version 1 olur.</summary>
    public void IndexMissingBodies()
    {
        // user_version 1 records that the one-time body indexing has finished, so later calls
        // return here.
        lock (_gate)
        using (var check = _db.CreateCommand())
        {
            check.CommandText = "PRAGMA user_version";
            if (Convert.ToInt64(check.ExecuteScalar()) >= 1) return;
        }
        // Missing search_text is filled first. The body pass below then rebuilds search_text for
        // each row it touches.
        IndexMissingSearchText();
        var missing = new List<(string Account, string Folder, uint Uid)>();
        lock (_gate)
        using (var command = _db.CreateCommand())
        {
            // These rows have a cached body but no extracted text.
            command.CommandText = "SELECT account, folder, uid FROM messages WHERE body=1 AND body_text IS NULL";
            using var reader = command.ExecuteReader();
            while (reader.Read()) missing.Add((reader.GetString(0), reader.GetString(1), (uint)reader.GetInt64(2)));
        }
        foreach (var (account, folder, uid) in missing)
        {
            try
            {
                var path = BodyPath(account, folder, uid);
                // A missing .eml file gives empty text, so the row still gets body_text and is not
                // picked up again.
                var text = File.Exists(path) ? MailHtml.TextOf(MimeMessage.Load(path)) : "";
                MarkBodyCached(account, folder, uid, text);
            }
            catch (Exception)
            {
            }
        }
        // Set only after the loop, so an interrupted pass runs again on the next call.
        Execute("PRAGMA user_version = 1");
    }

    /// <summary>
    /// Deletes all rows of the account and its whole body directory. Each statement runs
    /// separately, without a shared transaction.
    /// </summary>
    public void RemoveAccount(string account)
    {
        Execute("DELETE FROM messages WHERE account=$a", ("$a", account));
        Execute("DELETE FROM folders WHERE account=$a", ("$a", account));
        var directory = Path.Combine(MailStore.Root, account);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    private static string Clip(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Collapses every run of whitespace into one space before cutting, and null or empty input
        // gives "". Example: "  Hello\n\n world " becomes "Hello world".
        text = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= max ? text : text[..max];
    }

    /// <summary>
    /// Only the shared writer is disposed here, because reader connections are disposed by the
    /// method that opened them.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
