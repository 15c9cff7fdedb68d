/*
 * Keeps one account's chat state in a local SQLite file: peers, messages with delivery state and
 * unread flags, group read receipts, settings and paths of downloaded attachments. The constructor
 * opens the connection and creates or extends the schema, and the query methods then serialize
 * access through the _gate lock around the single shared connection. AddMessage and the Mark*
 * methods write message state, while Peers, Messages, Summary and GroupKeys read it back. Group
 * conversations use negative sohbet keys. Times are stored as UTC round-trip strings, so the SQL
 * ordering and <= comparisons on zaman follow chronological order.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Zenmetix.App.Modules.Chat;

/// <summary>
/// Mesajlaşmanın yerel tarafı: hesap başına tek SQLite dosyası,
/// bütün erişim tek kilitten geçer.
/// </summary>
public sealed class ChatHistory : IDisposable
{
    /// <summary>
    /// Kişi listesindekiler ile mesajlaşılmış herkes.
    /// Son mesaja göre (yeniden eskiye), sonra ada göre sıralıdır.
    /// </summary>
    public List<ChatPeer> Peers()
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Three correlated subqueries take, per peer, a preview of the newest message, its
            // time and the unread count. The preview uses a placeholder for deleted messages.
            // Attachment-only messages get an image label when the stored JSON contains
            // "tur":"resim", and a file label otherwise. Only flagged contacts and peers with at
            // least one message are returned.
            cmd.CommandText = """
                SELECT k.id, k.ad, k.eposta, k.kisi,
                       (SELECT CASE WHEN silindi = 1 THEN '🚫 Bu mesaj silindi' WHEN metin = '' AND ek IS NOT NULL THEN (CASE WHEN ek LIKE '%"tur":"resim"%' THEN '📷 Resim' ELSE '📎 Dosya' END) ELSE metin END FROM mesajlar m WHERE m.sohbet = k.id ORDER BY zaman DESC LIMIT 1),
                       (SELECT zaman FROM mesajlar m WHERE m.sohbet = k.id ORDER BY zaman DESC LIMIT 1),
                       (SELECT COUNT(*) FROM mesajlar m WHERE m.sohbet = k.id AND m.okunmadi = 1), k.resim
                FROM kisiler k
                WHERE k.kisi = 1 OR EXISTS (SELECT 1 FROM mesajlar m WHERE m.sohbet = k.id)
                """;
            using var reader = cmd.ExecuteReader();
            List<ChatPeer> peers = [];
            while (reader.Read())
                peers.Add(new ChatPeer(
                    reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3) == 1,
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : DateTimeOffset.Parse(reader.GetString(5)),
                    reader.GetInt32(6), reader.IsDBNull(7) ? null : reader.GetString(7)));
            // Sorting happens in memory after parsing. Peers without messages map to MinValue, so
            // they fall to the end, alphabetically among themselves.
            return peers
                .OrderByDescending(p => p.LastTime ?? DateTimeOffset.MinValue)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Mesaj ekler ya da durum günceller (onay geri dönünce). true = yeni mesajdı.</summary>
    public bool AddMessage(ChatMessage message, bool countUnread = false)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // On conflict, durum only ever rises through MAX, so a late echo with a lower state
            // cannot downgrade a message. zaman is evaluated against the stored row and is
            // replaced only while the stored state is still 0, meaning a pending message takes the
            // time from its first acknowledgement. Text, attachment and the unread flag of an
            // existing row are left untouched.
            cmd.CommandText = """
                INSERT INTO mesajlar(id, sohbet, kimden, metin, zaman, durum, okunmadi, ek, ek_id) VALUES ($i, $s, $k, $m, $z, $d, $o, $e, $ei)
                ON CONFLICT(id) DO UPDATE SET durum = MAX(durum, $d), zaman = CASE WHEN durum = 0 THEN $z ELSE zaman END
                """;
            cmd.Parameters.AddWithValue("$i", message.Id);
            cmd.Parameters.AddWithValue("$s", message.Peer);
            cmd.Parameters.AddWithValue("$k", message.From);
            cmd.Parameters.AddWithValue("$m", message.Text);
            // Serializing with "O" from the UTC value gives fixed-width strings ending in Z, which
            // is what keeps string comparison on zaman chronological.
            cmd.Parameters.AddWithValue("$z", message.Time.UtcDateTime.ToString("O"));
            cmd.Parameters.AddWithValue("$d", (int)message.State);
            cmd.Parameters.AddWithValue("$o", countUnread ? 1 : 0);
            cmd.Parameters.AddWithValue("$e", (object?)message.Attachment?.ToJson().ToJsonString() ?? DBNull.Value);
            // The attachment id is stored in its own column so that AttachmentOwner and the
            // mesajlar_ek index can find it without parsing the JSON.
            cmd.Parameters.AddWithValue("$ei", (object?)message.Attachment?.Id ?? DBNull.Value);
            // The upsert does not report whether it inserted or updated, so existence is checked
            // first. Both commands run under the same lock, so the answer still holds when the
            // upsert runs.
            using var check = _db.CreateCommand();
            check.CommandText = "SELECT 1 FROM mesajlar WHERE id = $i";
            check.Parameters.AddWithValue("$i", message.Id);
            var existed = check.ExecuteScalar() is not null;
            cmd.ExecuteNonQuery();
            return !existed;
        }
    }

    public List<ChatMessage> Messages(long peer, int limit = 500)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // The inner query keeps the newest limit rows and the outer query puts them back in
            // ascending order. For example, with 600 messages and limit 500, the 500 newest come
            // back oldest first. Export passes int.MaxValue to get everything.
            cmd.CommandText = "SELECT id, sohbet, kimden, metin, zaman, durum, ek, silindi FROM (SELECT * FROM mesajlar WHERE sohbet = $s ORDER BY zaman DESC LIMIT $l) ORDER BY zaman";
            cmd.Parameters.AddWithValue("$s", peer);
            cmd.Parameters.AddWithValue("$l", limit);
            return Read(cmd);
        }
    }

    /// <summary>Bizden (from) çıkıp henüz onaylanmamış mesajlar (yeniden bağlanınca tekrar gönderilir).</summary>
    public List<ChatMessage> PendingOutgoing(long me)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Returns state-0 messages sent by me that are not deleted, oldest first, so they can
            // be resent in their original order.
            cmd.CommandText = "SELECT id, sohbet, kimden, metin, zaman, durum, ek, silindi FROM mesajlar WHERE kimden = $k AND durum = 0 AND silindi = 0 ORDER BY zaman";
            cmd.Parameters.AddWithValue("$k", me);
            return Read(cmd);
        }
    }

    /// <summary>Karşı taraf okudu: o mesaja kadar (dahil) giden mesajlar okundu sayılır.</summary>
    public void MarkReadByPeer(long peer, long me, string upToId)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // My messages at state 1 or higher, up to and including the time of upToId, become
            // state 2. Pending messages stay at 0. If the id is not found, COALESCE falls back to
            // '9999', which sorts after the stored time strings, so every qualifying message in
            // the conversation is marked.
            cmd.CommandText = """
                UPDATE mesajlar SET durum = 2
                WHERE sohbet = $s AND kimden = $k AND durum >= 1 AND zaman <= COALESCE((SELECT zaman FROM mesajlar WHERE id = $i), '9999')
                """;
            cmd.Parameters.AddWithValue("$s", peer);
            cmd.Parameters.AddWithValue("$k", me);
            cmd.Parameters.AddWithValue("$i", upToId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Biz o konuşmaya girip okuduk: "okunmadı" sayacı sıfırlanır.</summary>
    public void MarkReadByMe(long peer, string? upToId = null)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // This uses the same time cutoff as MarkReadByPeer. When the lookup finds no message,
            // the '9999' fallback clears every unread flag in the conversation.
            cmd.CommandText = "UPDATE mesajlar SET okunmadi = 0 WHERE sohbet = $s AND okunmadi = 1 AND zaman <= COALESCE((SELECT zaman FROM mesajlar WHERE id = $i), '9999')";
            cmd.Parameters.AddWithValue("$s", peer);
            cmd.Parameters.AddWithValue("$i", upToId ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    public string? Setting(string key)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT deger FROM ayar WHERE anahtar = $k";
            cmd.Parameters.AddWithValue("$k", key);
            // Returns null when the key has no row. deger is NOT NULL, so a stored key always
            // yields a string.
            return cmd.ExecuteScalar() as string;
        }
    }

    public void SetSetting(string key, string value)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "INSERT INTO ayar(anahtar, deger) VALUES ($k, $d) ON CONFLICT(anahtar) DO UPDATE SET deger = $d";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$d", value);
            cmd.ExecuteNonQuery();
        }
    }

    public int TotalUnread()
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM mesajlar WHERE okunmadi = 1";
            // Counts across all conversations, groups included.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    /// <summary>Konuşmayı metin olarak dışa aktar.</summary>
    public string Export(long peer, Func<long, string> nameOf)
    {
        // Sender names come from the nameOf callback, called once per message. Times are shown in
        // local time. Deleted messages print a marker instead of their emptied text.
        IEnumerable<string> lines = Messages(peer, int.MaxValue)
            .Select(m => $"[{m.Time.LocalDateTime:dd.MM.yyyy HH:mm}] {nameOf(m.From)}: {(m.Deleted ? "(silindi)" : m.Text)}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// This helper takes no lock, so callers run it inside their own lock. Every SELECT passed here
    /// must list id, sohbet, kimden, metin, zaman, durum, ek, silindi in exactly that order,
    /// because columns are read by position.
    /// </summary>
    private static List<ChatMessage> Read(SqliteCommand cmd)
    {
        using var reader = cmd.ExecuteReader();
        List<ChatMessage> messages = [];
        while (reader.Read())
            messages.Add(new ChatMessage(
                reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4)), (ChatMessageState)reader.GetInt32(5),
                reader.IsDBNull(6) ? null : ChatAttachment.From(JsonNode.Parse(reader.GetString(6))!),
                reader.GetInt64(7) == 1));
        return messages;
    }


    // ----- MESSENGER-GRUP-3 -----
    /// <summary>Yerel tabandaki grup konuşmaları (negatif anahtarlar).</summary>
    public List<long> GroupKeys()
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Only groups with at least one stored message appear, because the keys come from
            // mesajlar alone.
            cmd.CommandText = "SELECT DISTINCT sohbet FROM mesajlar WHERE sohbet < 0";
            using var reader = cmd.ExecuteReader();
            List<long> result = [];
            while (reader.Read())
                result.Add(reader.GetInt64(0));
            return result;
        }
    }

    public (ChatMessage? Last, int Unread) Summary(long key)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Last is null when the conversation has no messages. It reuses Read, so the column
            // list must keep the shared order.
            cmd.CommandText = "SELECT id, sohbet, kimden, metin, zaman, durum, ek, silindi FROM mesajlar WHERE sohbet = $s ORDER BY zaman DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$s", key);
            var last = Read(cmd).FirstOrDefault();
            using var unreadCmd = _db.CreateCommand();
            unreadCmd.CommandText = "SELECT COUNT(*) FROM mesajlar WHERE sohbet = $s AND okunmadi = 1";
            unreadCmd.Parameters.AddWithValue("$s", key);
            return (last, Convert.ToInt32(unreadCmd.ExecuteScalar()));
        }
    }

    /// <summary>Grupta bir üyenin okuduğunu atar; herkes okuyunca mesaj tam onaylanır.</summary>
    public void MarkReadByGroupMember(long key, long me, long member, string upToId, int needed)
    {
        lock (_gate)
        {
            // Okuyan kaydı ve durum yükseltmesi tek işlemde yapılır.
            using var tx = _db.BeginTransaction();
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                // Each of my sent messages up to upToId's time gets a reader row for member. The
                // (mesaj, kisi) primary key together with OR IGNORE means a repeated report from
                // the same member counts only once.
                cmd.CommandText = """
                    INSERT OR IGNORE INTO okuyanlar(mesaj, kisi)
                    SELECT id, $u FROM mesajlar
                    WHERE sohbet = $s AND kimden = $k AND durum >= 1 AND zaman <= COALESCE((SELECT zaman FROM mesajlar WHERE id = $i), '9999')
                    """;
                cmd.Parameters.AddWithValue("$s", key);
                cmd.Parameters.AddWithValue("$k", me);
                cmd.Parameters.AddWithValue("$u", member);
                cmd.Parameters.AddWithValue("$i", upToId);
                cmd.ExecuteNonQuery();
            }
            using (var promote = _db.CreateCommand())
            {
                promote.Transaction = tx;
                // A message at state 1 becomes 2 once its distinct reader count reaches needed.
                // For example, with needed 3, two readers leave it at 1 and the third promotes it.
                // Math.Max makes a needed value of 0 or below still require one reader. Both
                // statements commit together, so reader rows and promotions never diverge.
                promote.CommandText = """
                    UPDATE mesajlar SET durum = 2
                    WHERE sohbet = $s AND kimden = $k AND durum = 1 AND (SELECT COUNT(*) FROM okuyanlar o WHERE o.mesaj = mesajlar.id) >= $n
                    """;
                promote.Parameters.AddWithValue("$s", key);
                promote.Parameters.AddWithValue("$k", me);
                promote.Parameters.AddWithValue("$n", Math.Max(1, needed));
                promote.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public List<long> Readers(string messageId)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Returns an empty list when nobody has been recorded for the message.
            cmd.CommandText = "SELECT kisi FROM okuyanlar WHERE mesaj = $m";
            cmd.Parameters.AddWithValue("$m", messageId);
            using var reader = cmd.ExecuteReader();
            List<long> result = [];
            while (reader.Read())
                result.Add(reader.GetInt64(0));
            return result;
        }
    }

    public ChatMessage? Message(string id)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT id, sohbet, kimden, metin, zaman, durum, ek, silindi FROM mesajlar WHERE id = $i";
            cmd.Parameters.AddWithValue("$i", id);
            // Returns null for an unknown id.
            return Read(cmd).FirstOrDefault();
        }
    }

    public void DeleteMessage(string id)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Unlike MarkDeleted, this removes the row entirely, so the message disappears from
            // lists and previews.
            cmd.CommandText = "DELETE FROM mesajlar WHERE id = $i";
            cmd.Parameters.AddWithValue("$i", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Silindi işareti: satır durur, metin ve ek temizlenir (yalnız gönderenin mesajında).</summary>
    public void MarkDeleted(string id, long from)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // The kimden condition means only the sender's own message is blanked; a mismatched
            // from changes nothing. Clearing ek_id makes AttachmentOwner stop finding it. silindi
            // = 1 drops it from PendingOutgoing and gives it the deleted placeholder in Peers and
            // Export.
            cmd.CommandText = "UPDATE mesajlar SET metin = '', ek = NULL, ek_id = NULL, silindi = 1, okunmadi = 0 WHERE id = $i AND kimden = $k";
            cmd.Parameters.AddWithValue("$i", id);
            cmd.Parameters.AddWithValue("$k", from);
            cmd.ExecuteNonQuery();
        }
    }

    public void DeleteConversation(long peer)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Only messages are removed. The kisiler row stays, so a flagged contact still shows
            // in Peers.
            cmd.CommandText = "DELETE FROM mesajlar WHERE sohbet = $s";
            cmd.Parameters.AddWithValue("$s", peer);
            cmd.ExecuteNonQuery();
        }
    }

    // ----- MESSENGER-RESIM-DOSYA-1 -----
    /// <summary>İndirilmiş dosyanın yolu (varsa ve dosya duruyorsa).</summary>
    public string? FilePath(string attachmentId)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT yol FROM dosyalar WHERE id = $i";
            cmd.Parameters.AddWithValue("$i", attachmentId);
            var path = cmd.ExecuteScalar() as string;
            // A recorded path whose file no longer exists is reported as null, while its row is
            // kept.
            return path is not null && File.Exists(path) ? path : null;
        }
    }

    public void SetFilePath(string attachmentId, string path)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "INSERT INTO dosyalar(id, yol) VALUES ($i, $y) ON CONFLICT(id) DO UPDATE SET yol = $y";
            cmd.Parameters.AddWithValue("$i", attachmentId);
            cmd.Parameters.AddWithValue("$y", path);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Ekin sahibi (gönderen) — indirme için hangi konuşmadan talep edileceğini bulmak.</summary>
    public (long Peer, long From)? AttachmentOwner(string attachmentId)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Without ORDER BY, if several messages share the attachment id, any one of them may
            // be returned. The nullable tuple is null when none match.
            cmd.CommandText = "SELECT sohbet, kimden FROM mesajlar WHERE ek_id = $i LIMIT 1";
            cmd.Parameters.AddWithValue("$i", attachmentId);
            using var reader = cmd.ExecuteReader();
            return !reader.Read() ? null : (reader.GetInt64(0), reader.GetInt64(1));
        }
    }

    private void AddColumn(string table, string column, string type)
    {
        using var check = _db.CreateCommand();
        check.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = '{column}'";
        if (Convert.ToInt32(check.ExecuteScalar()) == 0)
            Exec($"ALTER TABLE {table} ADD COLUMN {column} {type}");
    }

    private void Exec(string sql, SqliteTransaction? tx = null)
    {
        // Takes no lock. The optional transaction lets SetContacts run its statements inside one
        // commit.
        using var cmd = _db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public ChatHistory(long account, string? root = null)
    {
        // An explicit root comes first, then a non-empty ZENMETIX_CHAT_ROOT, and then the local
        // app data folder. Each account gets its own <account>.db file.
        root ??= Environment.GetEnvironmentVariable("ZENMETIX_CHAT_ROOT")
             is { Length: > 0 } env ? env
             : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Sohbet");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(root);
        _db = new SqliteConnection($"Data Source={Path.Combine(root, $"{account}.db")}");
        _db.Open();
        // Write-ahead logging is set on every open before any schema work.
        Exec("PRAGMA journal_mode=WAL");
        Exec("CREATE TABLE IF NOT EXISTS kisiler(id INTEGER PRIMARY KEY, ad TEXT NOT NULL, eposta TEXT NOT NULL, kisi INTEGER NOT NULL DEFAULT 0)");
        Exec("""
            CREATE TABLE IF NOT EXISTS mesajlar(id TEXT PRIMARY KEY, sohbet INTEGER NOT NULL, kimden INTEGER NOT NULL, metin TEXT NOT NULL,
                zaman TEXT NOT NULL, durum INTEGER NOT NULL, okunmadi INTEGER NOT NULL DEFAULT 0)
            """);
        Exec("CREATE INDEX IF NOT EXISTS mesajlar_sohbet ON mesajlar(sohbet, zaman)");
        Exec("CREATE TABLE IF NOT EXISTS ayar(anahtar TEXT PRIMARY KEY, deger TEXT NOT NULL)");
        Exec("CREATE TABLE IF NOT EXISTS dosyalar(id TEXT PRIMARY KEY, yol TEXT NOT NULL)");
        // These columns are added after table creation so that files created before they existed
        // get them too. They must exist before the partial indexes below, which reference silindi
        // and ek_id.
        AddColumn("kisiler", "resim", "TEXT");
        AddColumn("mesajlar", "ek", "TEXT");
        AddColumn("mesajlar", "ek_id", "TEXT");
        AddColumn("mesajlar", "silindi", "INTEGER NOT NULL DEFAULT 0");
        Exec("CREATE TABLE IF NOT EXISTS okuyanlar(mesaj TEXT NOT NULL, kisi INTEGER NOT NULL, PRIMARY KEY(mesaj, kisi))");
        // Okunmamış, bekleyen ve ekli mesaj sorguları için kısmi indeksler.
        Exec("CREATE INDEX IF NOT EXISTS mesajlar_okunmamis ON mesajlar(sohbet) WHERE okunmadi = 1");
        // Matches the PendingOutgoing filter, so that query can use this index.
        Exec("CREATE INDEX IF NOT EXISTS mesajlar_bekleyen ON mesajlar(kimden, zaman) WHERE durum = 0 AND silindi = 0");
        Exec("CREATE INDEX IF NOT EXISTS mesajlar_ek ON mesajlar(ek_id) WHERE ek_id IS NOT NULL");
    }

    /// <summary>Sunucudan gelen kişi listesi yereli değiştirir (çıkarılanlar konuşmasıyla kalır).</summary>
    public void SetContacts(IEnumerable<AccountInfo> contacts)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            // Every contact flag is cleared and then re-set only for the incoming list, all in one
            // transaction. Removed people keep their row and messages, so they still appear in
            // Peers if they have messages. The nested lock in UpsertPeer is fine because C# locks
            // are reentrant on the same thread.
            Exec("UPDATE kisiler SET kisi = 0", tx);
            foreach (var contact in contacts)
                UpsertPeer(contact.Id, contact.Name, contact.Email, true, tx, contact.Picture);
            tx.Commit();
        }
    }

    public void UpsertPeer(long id, string name, string email, bool? isContact = null, SqliteTransaction? tx = null, string? picture = null)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.Transaction = tx;
            // $kset records whether isContact was given. When it is null, the existing flag is
            // kept and the picture is replaced only by a non-null value. When it is given, both
            // flag and picture are overwritten, even with a null picture. A new row inserted with
            // isContact null gets flag 0.
            cmd.CommandText = """
                INSERT INTO kisiler(id, ad, eposta, kisi, resim) VALUES ($i, $a, $e, $k, $r)
                ON CONFLICT(id) DO UPDATE SET ad = $a, eposta = $e, kisi = CASE WHEN $kset THEN $k ELSE kisi END,
                    resim = CASE WHEN $kset THEN $r ELSE COALESCE($r, resim) END
                """;
            cmd.Parameters.AddWithValue("$i", id);
            cmd.Parameters.AddWithValue("$a", name);
            cmd.Parameters.AddWithValue("$e", email);
            cmd.Parameters.AddWithValue("$k", isContact == true ? 1 : 0);
            cmd.Parameters.AddWithValue("$kset", isContact.HasValue ? 1 : 0);
            cmd.Parameters.AddWithValue("$r", (object?)picture ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Closes the shared connection without taking the lock.
    /// </summary>
    public void Dispose() => _db.Dispose();

    private readonly SqliteConnection _db;
    private readonly object _gate = new();
}
