/*
 * Keeps chat conversations as one JSON file per id in a "Konusmalar" subfolder under a root taken
 * from the constructor, the ZENMETIX_ASSISTANT_ROOT variable, or local application data. An
 * in-memory index of ConversationInfo entries (id, title, updated time) is filled lazily by All
 * and kept in step by Create, Save, Rename and Delete. `_recent` holds the last conversation
 * fetched or created, so Get can return that same object. Create only registers a conversation in
 * memory, and it reaches disk when Save is called. The root also holds a device id file and a
 * consent marker file.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Assistant;

/// <summary>
/// AppData'daki Asistan klasörünü yönetir. Kök klasör ZENMETIX_ASSISTANT_ROOT ile değiştirilebilir;
/// böylece sınamalar her çalıştırmada yeni bir kök seçebilir.
/// </summary>
public sealed class AssistantStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are left out
    /// when writing, and the same options are used to read the files back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _folder;
    /// <summary>
    /// Index keyed by conversation id. Get and Save copy its title onto the conversation object, so
    /// a rename stored here wins over whatever title a caller holds.
    /// </summary>
    private readonly Dictionary<string, ConversationInfo> _list = new();
    /// <summary>
    /// Get returns this same instance while its id is asked for, so changes one caller makes to it
    /// are seen by later callers until another id is fetched or it is deleted.
    /// </summary>
    private Conversation? _recent;

    public AssistantStore(string? root = null)
    {
        if (root is null)
        {
            var over = Environment.GetEnvironmentVariable("ZENMETIX_ASSISTANT_ROOT");
            // An empty variable counts as unset; only a non-empty value replaces the default path.
            root = over is { Length: > 0 }
                ? over
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Zenmetix", "Asistan");
        }

        Root = root;
        _folder = Path.Combine(root, "Konusmalar");
        // Creating the subfolder also creates Root itself, which DeviceId and ClaudeConsent write
        // into.
        Directory.CreateDirectory(_folder);
    }

    public string Root { get; }

    /// <summary>
    /// Sunucuya gönderilen cihaz kimliğini döndürür; yoksa üretip cihaz.txt dosyasına yazar.
    /// </summary>
    public string DeviceId()
    {
        var path = Path.Combine(Root, "cihaz.txt");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A stored id shorter than 16 characters after trimming is replaced. A generated
                // id is 32 characters long.
                if (existing is { Length: >= 16 }) return existing;
            }
        }
        catch (IOException)
        {
            // Dosya okunamazsa yeni kimlik üretip yazmayı sürdürür.
        }

        // 16 random bytes become 32 lowercase hex characters.
        var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        try
        {
            File.WriteAllText(path, fresh);
        }
        catch (IOException)
        {
            // Yazılamayan diskte kimlik yine de döndürülür.
        }

        return fresh;
    }

    /// <summary>Claude'a metin gönderip Anthropic'ten yanıt alma onayı; onay dosyasının varlığıyla tutulur.</summary>
    public bool ClaudeConsent
    {
        // Consent is only the presence of the file; its text is never read back.
        get => File.Exists(Path.Combine(Root, "claude-onay.txt"));
        set
        {
            var file = Path.Combine(Root, "claude-onay.txt");
            try
            {
                // On an IO or access error nothing changes, so reading the property afterwards can
                // still return the old value.
                if (value) File.WriteAllText(file, "Claude (Anthropic, ABD) ile yanıtlama onaylandı: " +
                                                   DateTimeOffset.Now.ToString("o"));
                else File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public List<ConversationInfo> All()
    {
        // Only files not already in the index are parsed, so each file is read once across calls.
        // Entries set by Create, Save or Rename are not overwritten from disk.
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (_list.ContainsKey(id)) continue;
            var conversation = Read(file);
            // Files that fail to read are skipped and tried again on the next call.
            if (conversation is not null) _list[id] = Info(conversation);
        }

        // Newest first by Updated.
        return _list.Values.OrderByDescending(c => c.Updated).ToList();
    }

    public Conversation? Get(string id)
    {
        // The cached instance is returned without reading the disk, so unsaved changes on it are
        // kept.
        if (_recent?.Id == id) return _recent;
        // An unknown id triggers a folder scan in case its file appeared since the last scan.
        if (!_list.ContainsKey(id)) All();
        if (!_list.TryGetValue(id, out var info)) return null;
        // A conversation that was created but never saved has no file. The missing file raises
        // FileNotFoundException, an IOException, and Read turns that into null.
        var conversation = Read(Path.Combine(_folder, id + ".json"));
        if (conversation is null) return null;
        conversation.Title = info.Title;
        _recent = conversation;
        return conversation;
    }

    public Conversation Create(string firstMessage)
    {
        // The id is the local time to the second, a dash, and 6 hex characters from 3 random
        // bytes.
        var bytes = RandomNumberGenerator.GetBytes(3);
        var conversation = new Conversation
        {
            Id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Convert.ToHexString(bytes).ToLowerInvariant(),
            Title = TitleFrom(firstMessage)
        };

        // Only the index and the cache are updated here; the file is first written by Save.
        _list[conversation.Id] = Info(conversation);
        _recent = conversation;
        return conversation;
    }

    public void Save(Conversation conversation)
    {
        // The indexed title replaces the object's title, so a rename done in the meantime is not
        // lost.
        if (_list.TryGetValue(conversation.Id, out var info)) conversation.Title = info.Title;
        conversation.Updated = DateTimeOffset.Now;
        var path = Path.Combine(_folder, conversation.Id + ".json");
        var tmp = path + ".tmp";
        // The full text goes to a .tmp file first and is then moved over the target. A write that
        // stops partway leaves the previous file in place.
        File.WriteAllText(tmp, JsonSerializer.Serialize(conversation, Json));
        File.Move(tmp, path, true);
        _list[conversation.Id] = Info(conversation);
    }

    /// <summary>Başlığı elle değiştirir; boş veya tamamen boşluk gelirse kabul edilmez.</summary>
    public void Rename(string id, string title)
    {
        var conversation = Get(id);
        if (conversation is null) return;
        // A whitespace-only title trims to empty and is rejected below.
        var value = title.Trim();
        if (value is null or { Length: 0 }) return;

        // Titles longer than 80 characters keep their first 80.
        conversation.Title = value.Length > 80 ? value[..80] : value;
        // The index keeps its previous Updated time, so a rename does not move the conversation to
        // the top of All.
        _list[id] = Info(conversation) with
        {
            Updated = _list.TryGetValue(id, out var info) ? info.Updated : conversation.Updated
        };
        // Written without changing Updated, so the file keeps its previous time too.
        File.WriteAllText(Path.Combine(_folder, conversation.Id + ".json"), JsonSerializer.Serialize(conversation, Json));
    }

    private static ConversationInfo Info(Conversation c) => new(c.Id, c.Title, c.Updated);

    public void Delete(string id)
    {
        // The index and cache entries are dropped first. A file that is already gone is not
        // treated as an error.
        _list.Remove(id);
        if (_recent?.Id == id) _recent = null;
        var path = Path.Combine(_folder, id + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>İlk kullanıcı iletisinden kısa başlık çıkarır (48 karakter civarı, kelime bölünmez).</summary>
    public static string TitleFrom(string message)
    {
        // Only the first line of the trimmed message is used, and runs of spaces collapse to one,
        // e.g. "  Hi   there\nmore" gives "Hi there".
        var line = message.Trim().Split('\n')[0].Trim();
        line = string.Join(' ', line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (line.Length == 0) return "Yeni konuşma";
        if (line.Length <= 48) return line;
        // Searches backward from index 48. For a 60-character line with its last space at 30, the
        // title is 30 characters plus "…". A space at 20 or earlier, or none (-1), cuts at exactly
        // 48.
        var cut = line.LastIndexOf(' ', 48);
        return line[..(cut > 20 ? cut : 48)] + "…";
    }

    private static Conversation? Read(string file)
    {
        try
        {
            var conversation = JsonSerializer.Deserialize<Conversation>(File.ReadAllText(file), Json);
            // A file whose Id is missing or empty counts as unreadable.
            return conversation is { Id.Length: > 0 } ? conversation : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
