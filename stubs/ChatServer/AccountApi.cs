// Stand-in for the account REST API (/api/hesap/...): accounts with verification codes, tokens,
// devices, contacts, pictures and the chat directory (groups, workspaces, invites).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenmetix.Stubs.ChatServer;

public sealed partial class ChatServer
{
    private sealed class Account
    {
        public long Id;
        public string Name = "";
        public string Email = "";
        public string Password = "";
        public bool Verified;
        public string? Picture;
        public readonly HashSet<long> Contacts = [];
    }

    private sealed class Device
    {
        public long Id;
        public long Account;
        public string Name = "";
        public string Platform = "";
        public string Version = "";
        public DateTimeOffset? LastUsed;
        public string Token = "";
        public long NextSeq;
        public readonly List<(long Seq, JsonObject Data)> Queue = [];
    }

    private sealed class Group
    {
        public long Id;
        public string Name = "";
        public string? Picture;
        public long? Workspace;
        public int Version;
        public readonly List<(long Account, string Role)> Members = [];
        public string? RoleOf(long account) => Members.FirstOrDefault(m => m.Account == account).Role;
    }

    private sealed class Workspace
    {
        public long Id;
        public string Name = "";
        public readonly List<(long Account, string Role)> Members = [];
        public readonly List<(long Id, string Email, long By)> Invites = [];
        public string? RoleOf(long account) => Members.FirstOrDefault(m => m.Account == account).Role;
    }

    private sealed class ApiError(int status, string message, string? field = null, string? state = null) : Exception(message)
    {
        public int Status { get; } = status;
        public string? Field { get; } = field;
        public string? State { get; } = state;
    }

    private readonly Dictionary<long, Account> _accounts = [];
    private readonly Dictionary<long, Device> _devices = [];
    private readonly Dictionary<(string Email, string Purpose), string> _codes = [];
    private readonly Dictionary<string, (long Device, DateTime Expires)> _tickets = [];
    private readonly Dictionary<long, Group> _groups = [];
    private readonly Dictionary<long, Workspace> _workspaces = [];
    private readonly Dictionary<string, (byte[] Data, string Type)> _pictures = [];

    private async Task ApiAsync(HttpListenerContext context, string path)
    {
        var request = context.Request;
        byte[] raw;
        using (var buffer = new MemoryStream())
        {
            await request.InputStream.CopyToAsync(buffer);
            raw = buffer.ToArray();
        }
        JsonObject body = [];
        if (request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true && raw.Length > 0)
        {
            try { body = JsonNode.Parse(raw) as JsonObject ?? []; }
            catch (System.Text.Json.JsonException) { Reply(context, 400, new JsonObject { ["message"] = "Geçersiz istek." }); return; }
        }
        var token = request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : null;
        try
        {
            JsonObject answer;
            lock (_gate) answer = Route(request.HttpMethod, path.Split('/'), body, token, request, raw);
            Reply(context, 200, answer);
        }
        catch (ApiError e)
        {
            var error = new JsonObject { ["message"] = e.Message };
            if (e.Field is not null) error["errors"] = new JsonObject { [e.Field] = new JsonArray(e.Message) };
            if (e.State is not null) error["durum"] = e.State;
            Reply(context, e.Status, error);
        }
    }

    private JsonObject Route(string method, string[] p, JsonObject body, string? token, HttpListenerRequest request, byte[] raw)
    {
        switch (method, p[0])
        {
            case ("POST", "kayit"): return Register(body);
            case ("POST", "giris"): return Login(body);
            case ("POST", "dogrula"): return Verify(body);
            case ("POST", "kod"): return SendCode(body);
            case ("POST", "sifre-sifirla"): return ResetPassword(body);
        }
        var device = _devices.Values.FirstOrDefault(d => token is not null && d.Token == token)
            ?? throw new ApiError(401, "Unauthenticated.");
        device.LastUsed = DateTimeOffset.UtcNow;
        var me = _accounts[device.Account];
        long Id(int i) => p.Length > i && long.TryParse(p[i], out var id) ? id : throw new ApiError(404, "Bulunamadı.");
        switch (method, p[0], p.Length)
        {
            case ("GET", "ben", 1): return new JsonObject { ["hesap"] = Info(me) };
            case ("PATCH", "ben", 1):
                me.Name = Required(body, "ad", "Adınızı yazın.");
                return new JsonObject { ["hesap"] = Info(me) };
            case ("POST", "resim", 1):
                me.Picture = StorePicture("h" + me.Id, request, raw);
                return new JsonObject { ["hesap"] = Info(me) };
            case ("DELETE", "resim", 1):
                me.Picture = null;
                return new JsonObject { ["hesap"] = Info(me) };
            case ("POST", "sifre-degistir", 1):
                if (me.Password != Hash(Str(body, "eski"))) throw new ApiError(422, "Mevcut şifre yanlış.", "eski");
                me.Password = Hash(CheckPassword(Str(body, "yeni"), "yeni"));
                foreach (var other in _devices.Values.Where(d => d.Account == me.Id && d != device).ToList()) _devices.Remove(other.Id);
                return [];
            case ("GET", "cihazlar", 1):
                return new JsonObject
                {
                    ["cihazlar"] = new JsonArray(_devices.Values.Where(d => d.Account == me.Id).Select(d => (JsonNode)new JsonObject
                    {
                        ["id"] = d.Id, ["ad"] = d.Name, ["platform"] = d.Platform, ["surum"] = d.Version,
                        ["son_kullanim"] = d.LastUsed?.ToString("O"), ["bu_cihaz"] = d == device,
                    }).ToArray()),
                };
            case ("DELETE", "cihazlar", 2):
                if (_devices.TryGetValue(Id(1), out var revoked) && revoked.Account == me.Id) _devices.Remove(revoked.Id);
                return [];
            case ("POST", "sohbet-bileti", 1):
                var ticket = Random(24);
                _tickets[ticket] = (device.Id, DateTime.UtcNow.AddMinutes(2));
                return new JsonObject { ["bilet"] = ticket, ["sunucu"] = HubUrl };
            case ("GET", "kisiler", 1):
                return new JsonObject { ["kisiler"] = new JsonArray(me.Contacts.Select(c => (JsonNode)Info(_accounts[c])).ToArray()) };
            case ("POST", "kisiler", 1):
                var email = Normalize(Required(body, "eposta", "E-posta adresini yazın."));
                var contact = _accounts.Values.FirstOrDefault(a => a.Email == email && a.Verified)
                    ?? throw new ApiError(404, "Bu e-posta adresiyle kayıtlı bir Zenmetix hesabı yok.", "eposta");
                if (contact == me) throw new ApiError(422, "Kendinizi kişi olarak ekleyemezsiniz.", "eposta");
                me.Contacts.Add(contact.Id);
                return new JsonObject { ["kisi"] = Info(contact) };
            case ("DELETE", "kisiler", 2):
                me.Contacts.Remove(Id(1));
                return [];
            case ("POST", "cikis", 1):
                _devices.Remove(device.Id);
                return [];
            case ("GET", "sohbet", 2) when p[1] == "ozet":
                return DirectoryOf(me);
            case (_, "gruplar", _) or (_, "sirketler", _) or (_, "davetler", _):
                return DirectoryChange(method, p, body, me, request, raw);
        }
        throw new ApiError(404, "Bulunamadı.");
    }

    // -- hesap ----------------------------------------------------------------

    private JsonObject Register(JsonObject body)
    {
        var name = Required(body, "ad", "Adınızı yazın.");
        var email = Normalize(Required(body, "eposta", "E-posta adresini yazın."));
        if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
            throw new ApiError(422, "Geçerli bir e-posta adresi yazın.", "eposta");
        var password = CheckPassword(Str(body, "sifre"), "sifre");
        var existing = _accounts.Values.FirstOrDefault(a => a.Email == email);
        if (existing is { Verified: true }) throw new ApiError(422, "Bu e-posta adresiyle zaten bir hesap var.", "eposta");
        var account = existing ?? new Account { Id = _nextId++, Email = email };
        account.Name = name;
        account.Password = Hash(password);
        _accounts[account.Id] = account;
        NewCode(email, "verify");
        return [];
    }

    private JsonObject Login(JsonObject body)
    {
        var email = Normalize(Str(body, "eposta"));
        var account = _accounts.Values.FirstOrDefault(a => a.Email == email);
        if (account is null || account.Password != Hash(Str(body, "sifre")))
            throw new ApiError(422, "E-posta adresi ya da şifre yanlış.", "eposta");
        if (!account.Verified)
        {
            NewCode(email, "verify");
            throw new ApiError(403, "E-posta adresiniz henüz doğrulanmamış.", state: "dogrulama_gerekli");
        }
        return SignIn(account, body);
    }

    private JsonObject Verify(JsonObject body)
    {
        var email = Normalize(Str(body, "eposta"));
        var account = _accounts.Values.FirstOrDefault(a => a.Email == email);
        if (account is null || !TakeCode(email, "verify", Str(body, "kod")))
            throw new ApiError(422, "Kod yanlış ya da süresi dolmuş.", "kod");
        account.Verified = true;
        return SignIn(account, body);
    }

    private JsonObject SendCode(JsonObject body)
    {
        var email = Normalize(Required(body, "eposta", "E-posta adresini yazın."));
        var purpose = Str(body, "amac") is "reset" ? "reset" : "verify";
        // Kayıtlı olmayan adrese de aynı yanıt verilir; kod yalnızca hesap varsa üretilir.
        if (_accounts.Values.Any(a => a.Email == email)) NewCode(email, purpose);
        return [];
    }

    private JsonObject ResetPassword(JsonObject body)
    {
        var email = Normalize(Str(body, "eposta"));
        var account = _accounts.Values.FirstOrDefault(a => a.Email == email);
        if (account is null || !TakeCode(email, "reset", Str(body, "kod")))
            throw new ApiError(422, "Kod yanlış ya da süresi dolmuş.", "kod");
        account.Password = Hash(CheckPassword(Str(body, "sifre"), "sifre"));
        account.Verified = true;
        foreach (var old in _devices.Values.Where(d => d.Account == account.Id).ToList()) _devices.Remove(old.Id);
        return SignIn(account, body);
    }

    private JsonObject SignIn(Account account, JsonObject body)
    {
        var device = new Device
        {
            Id = _nextId++, Account = account.Id, Name = Str(body, "cihaz"), Platform = Str(body, "platform"),
            Version = Str(body, "surum"), LastUsed = DateTimeOffset.UtcNow, Token = Random(32),
        };
        _devices[device.Id] = device;
        return new JsonObject { ["token"] = device.Token, ["hesap"] = Info(account) };
    }

    private void NewCode(string email, string purpose)
    {
        // The stub sends no mail: it only writes the six-digit code to its log. The code then
        // stays valid, with no time limit, until TakeCode uses it or a newer code for the same
        // address and purpose replaces it.
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _codes[(email, purpose)] = code;
        _log($"{email} için {(purpose == "reset" ? "şifre sıfırlama" : "doğrulama")} kodu: {code}");
    }

    private bool TakeCode(string email, string purpose, string code) =>
        _codes.TryGetValue((email, purpose), out var expected) && expected == code.Trim() && _codes.Remove((email, purpose));

    private static string CheckPassword(string password, string field) =>
        password.Length >= 8 && password.Any(char.IsLetter) && password.Any(char.IsDigit)
            ? password : throw new ApiError(422, "Şifre en az 8 karakter olmalı; harf ve rakam içermeli.", field);

    private string Hash(string password) => Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(password)));

    private static string Str(JsonObject body, string name) =>
        body[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private static string Required(JsonObject body, string name, string message) =>
        Str(body, name).Trim() is { Length: > 0 } value ? value : throw new ApiError(422, message, name);

    private static JsonObject Info(Account a) => new() { ["id"] = a.Id, ["ad"] = a.Name, ["eposta"] = a.Email, ["resim"] = a.Picture };

    private JsonObject Member(long account, string role)
    {
        var a = _accounts[account];
        return new JsonObject { ["id"] = a.Id, ["ad"] = a.Name, ["eposta"] = a.Email, ["resim"] = a.Picture, ["rol"] = role };
    }

    /// <summary>Saves the "resim" part of a multipart upload and returns its absolute address.</summary>
    private string StorePicture(string owner, HttpListenerRequest request, byte[] raw)
    {
        var type = request.ContentType ?? "";
        var marker = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) throw new ApiError(422, "Resim gönderilmedi.", "resim");
        var boundary = Encoding.ASCII.GetBytes("--" + type[(marker + 9)..].Trim('"'));
        var start = raw.AsSpan().IndexOf(boundary);
        while (start >= 0)
        {
            var rest = raw.AsSpan(start + boundary.Length);
            var headerEnd = rest.IndexOf("\r\n\r\n"u8);
            var next = rest.IndexOf(boundary);
            if (headerEnd < 0 || next < 0) break;
            var headers = Encoding.UTF8.GetString(rest[..headerEnd]);
            if (headers.Contains("name=resim") || headers.Contains("name=\"resim\""))
            {
                var data = rest[(headerEnd + 4)..(next - 2)].ToArray();
                var contentType = headers.Split("\r\n").FirstOrDefault(h => h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))?[13..].Trim() ?? "image/jpeg";
                if (data.Length == 0 || !contentType.StartsWith("image/")) break;
                var key = owner + "-" + Random(6);
                _pictures[key] = (data, contentType);
                return $"{BaseUrl}resim/{key}";
            }
            start += boundary.Length + next;
        }
        throw new ApiError(422, "Resim gönderilmedi.", "resim");
    }

    // -- sohbet dizini ----------------------------------------------------------

    private string GroupTicket(Group g, long account) =>
        Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes($"grup:{g.Id}:{account}:{g.Version}")))[..32].ToLowerInvariant();

    private bool ValidTicket(long group, long account, string? ticket) =>
        _groups.TryGetValue(group, out var g) && g.RoleOf(account) is not null && ticket == GroupTicket(g, account);

    private JsonObject DirectoryOf(Account me) => new()
    {
        ["gruplar"] = new JsonArray(_groups.Values.Where(g => g.RoleOf(me.Id) is not null).Select(g => (JsonNode)new JsonObject
        {
            ["id"] = g.Id, ["ad"] = g.Name, ["resim"] = g.Picture, ["sirket"] = g.Workspace, ["rolum"] = g.RoleOf(me.Id),
            ["uyeler"] = new JsonArray(g.Members.Select(m => (JsonNode)Member(m.Account, m.Role)).ToArray()),
            ["bilet"] = GroupTicket(g, me.Id),
        }).ToArray()),
        ["sirketler"] = new JsonArray(_workspaces.Values.Where(w => w.RoleOf(me.Id) is not null).Select(w => (JsonNode)new JsonObject
        {
            ["id"] = w.Id, ["ad"] = w.Name, ["rolum"] = w.RoleOf(me.Id),
            ["uyeler"] = new JsonArray(w.Members.Select(m => (JsonNode)Member(m.Account, m.Role)).ToArray()),
            ["davetler"] = new JsonArray((w.RoleOf(me.Id) is "owner" or "admin" ? w.Invites : [])
                .Select(i => (JsonNode)new JsonObject { ["id"] = i.Id, ["eposta"] = i.Email }).ToArray()),
        }).ToArray()),
        ["davetler"] = new JsonArray(_workspaces.Values.SelectMany(w => w.Invites.Where(i => i.Email == me.Email).Select(i => (JsonNode)new JsonObject
        {
            ["id"] = i.Id, ["sirket_id"] = w.Id, ["sirket"] = w.Name, ["davet_eden"] = _accounts[i.By].Name,
        })).ToArray()),
    };

    private JsonObject DirectoryChange(string method, string[] p, JsonObject body, Account me, HttpListenerRequest request, byte[] raw)
    {
        var affected = new HashSet<long>();
        Group? ticketFor = null;
        bool? mailed = null;
        long Id(int i) => p.Length > i && long.TryParse(p[i], out var id) ? id : throw new ApiError(404, "Bulunamadı.");
        Group GroupAt(int i) => _groups.TryGetValue(Id(i), out var g) && g.RoleOf(me.Id) is not null ? g : throw new ApiError(404, "Grup bulunamadı.");
        Workspace WorkspaceAt(int i) => _workspaces.TryGetValue(Id(i), out var w) && w.RoleOf(me.Id) is not null ? w : throw new ApiError(404, "Şirket bulunamadı.");
        void Admin(string? role, string what) { if (role is not ("owner" or "admin")) throw new ApiError(403, $"Bu işlem için {what} yöneticisi olmalısınız."); }
        List<long> Ids(string name) => (body[name] as JsonArray ?? []).Select(n => n?.GetValue<long>() ?? 0).Distinct().ToList();

        switch (method, p[0], p.Length > 2 ? p[2] : "")
        {
            case ("POST", "gruplar", "") when p.Length == 1:
            {
                var name = Required(body, "ad", "Grup adını yazın.");
                long? workspace = body["sirket"] is JsonValue sv && sv.TryGetValue(out long ws) && ws > 0 ? ws : null;
                var members = Ids("uyeler").Where(id => id != me.Id).ToList();
                if (members.Count > 99) throw new ApiError(422, "Bir grupta en fazla 100 kişi olabilir.", "uyeler");
                if (members.Any(id => !_accounts.ContainsKey(id))) throw new ApiError(422, "Seçilen kişilerden biri bulunamadı.", "uyeler");
                if (workspace is { } wid)
                {
                    var w = _workspaces.TryGetValue(wid, out var found) && found.RoleOf(me.Id) is not null ? found : throw new ApiError(404, "Şirket bulunamadı.");
                    if (members.Any(id => w.RoleOf(id) is null)) throw new ApiError(422, "Şirket grubuna yalnızca şirketin çalışanları eklenebilir.", "uyeler");
                }
                var group = new Group { Id = _nextId++, Name = name, Workspace = workspace };
                group.Members.Add((me.Id, "owner"));
                group.Members.AddRange(members.Select(id => (id, "member")));
                _groups[group.Id] = group;
                affected.UnionWith(members);
                ticketFor = group;
                break;
            }
            case ("PATCH", "gruplar", "") when p.Length == 2:
            {
                var g = GroupAt(1);
                Admin(g.RoleOf(me.Id), "grup");
                g.Name = Required(body, "ad", "Grup adını yazın.");
                affected.UnionWith(g.Members.Select(m => m.Account));
                ticketFor = g;
                break;
            }
            case ("POST", "gruplar", "uyeler"):
            {
                var g = GroupAt(1);
                Admin(g.RoleOf(me.Id), "grup");
                var added = Ids("uyeler").Where(id => g.RoleOf(id) is null && _accounts.ContainsKey(id)).ToList();
                if (g.Workspace is { } wid && added.Any(id => _workspaces[wid].RoleOf(id) is null))
                    throw new ApiError(422, "Şirket grubuna yalnızca şirketin çalışanları eklenebilir.", "uyeler");
                if (g.Members.Count + added.Count > 100) throw new ApiError(422, "Bir grupta en fazla 100 kişi olabilir.", "uyeler");
                g.Members.AddRange(added.Select(id => (id, "member")));
                g.Version++;
                affected.UnionWith(g.Members.Select(m => m.Account));
                ticketFor = g;
                break;
            }
            case ("DELETE", "gruplar", "uyeler"):
            {
                var g = GroupAt(1);
                var target = Id(3);
                if (target != me.Id) Admin(g.RoleOf(me.Id), "grup");
                if (target != me.Id && g.RoleOf(target) == "owner") throw new ApiError(403, "Grubun kurucusu çıkarılamaz.");
                affected.UnionWith(g.Members.Select(m => m.Account));
                RemoveFromGroup(g, target);
                ticketFor = g;
                break;
            }
            case ("POST", "gruplar", "rol"):
            {
                var g = GroupAt(1);
                Admin(g.RoleOf(me.Id), "grup");
                var target = Id(3);
                var index = g.Members.FindIndex(m => m.Account == target);
                if (index < 0) throw new ApiError(404, "Üye bulunamadı.");
                if (g.Members[index].Role == "owner") throw new ApiError(403, "Kurucunun rolü değiştirilemez.");
                g.Members[index] = (target, body["yonetici"]?.GetValue<bool>() == true ? "admin" : "member");
                affected.UnionWith(g.Members.Select(m => m.Account));
                ticketFor = g;
                break;
            }
            case ("POST" or "DELETE", "gruplar", "resim"):
            {
                var g = GroupAt(1);
                Admin(g.RoleOf(me.Id), "grup");
                g.Picture = method == "POST" ? StorePicture("g" + g.Id, request, raw) : null;
                affected.UnionWith(g.Members.Select(m => m.Account));
                ticketFor = g;
                break;
            }
            case ("POST", "sirketler", "") when p.Length == 1:
            {
                var name = Str(body, "ad").Trim();
                if (name.Length < 2) throw new ApiError(422, "Şirket adını yazın.", "ad");
                var w = new Workspace { Id = _nextId++, Name = name };
                w.Members.Add((me.Id, "owner"));
                _workspaces[w.Id] = w;
                break;
            }
            case ("PATCH", "sirketler", "") when p.Length == 2:
            {
                var w = WorkspaceAt(1);
                Admin(w.RoleOf(me.Id), "şirket");
                var name = Str(body, "ad").Trim();
                if (name.Length < 2) throw new ApiError(422, "Şirket adını yazın.", "ad");
                w.Name = name;
                affected.UnionWith(w.Members.Select(m => m.Account));
                break;
            }
            case ("POST", "sirketler", "davet"):
            {
                var w = WorkspaceAt(1);
                Admin(w.RoleOf(me.Id), "şirket");
                var email = Normalize(Required(body, "eposta", "E-posta adresini yazın."));
                if (!email.Contains('@')) throw new ApiError(422, "Geçerli bir e-posta adresi yazın.", "eposta");
                var invited = _accounts.Values.FirstOrDefault(a => a.Email == email);
                if (invited is not null && w.RoleOf(invited.Id) is not null) throw new ApiError(422, "Bu kişi zaten şirkette.", "eposta");
                if (w.Invites.Any(i => i.Email == email)) throw new ApiError(422, "Bu adrese zaten davet gönderildi.", "eposta");
                w.Invites.Add((_nextId++, email, me.Id));
                if (invited is not null) affected.Add(invited.Id);
                // Bu sunucu e-posta göndermez: hesabı olmayan davetliye posta gitmedi.
                else mailed = false;
                affected.UnionWith(w.Members.Select(m => m.Account));
                break;
            }
            case ("DELETE", "sirketler", "davet"):
            {
                var w = WorkspaceAt(1);
                Admin(w.RoleOf(me.Id), "şirket");
                var invite = Id(3);
                if (w.Invites.FirstOrDefault(i => i.Id == invite) is { Email: not null } cancelled
                    && _accounts.Values.FirstOrDefault(a => a.Email == cancelled.Email) is { } invited) affected.Add(invited.Id);
                w.Invites.RemoveAll(i => i.Id == invite);
                affected.UnionWith(w.Members.Select(m => m.Account));
                break;
            }
            case ("DELETE", "sirketler", "uyeler"):
            {
                var w = WorkspaceAt(1);
                var target = Id(3);
                if (target != me.Id) Admin(w.RoleOf(me.Id), "şirket");
                if (w.RoleOf(target) == "owner") throw new ApiError(403, "Şirketin kurucusu şirketten ayrılamaz.");
                affected.UnionWith(w.Members.Select(m => m.Account));
                w.Members.RemoveAll(m => m.Account == target);
                foreach (var g in _groups.Values.Where(g => g.Workspace == w.Id && g.RoleOf(target) is not null).ToList())
                {
                    affected.UnionWith(g.Members.Select(m => m.Account));
                    RemoveFromGroup(g, target);
                }
                break;
            }
            case ("POST", "sirketler", "rol"):
            {
                var w = WorkspaceAt(1);
                Admin(w.RoleOf(me.Id), "şirket");
                var target = Id(3);
                var index = w.Members.FindIndex(m => m.Account == target);
                if (index < 0) throw new ApiError(404, "Çalışan bulunamadı.");
                if (w.Members[index].Role == "owner") throw new ApiError(403, "Kurucunun rolü değiştirilemez.");
                w.Members[index] = (target, body["yonetici"]?.GetValue<bool>() == true ? "admin" : "member");
                affected.UnionWith(w.Members.Select(m => m.Account));
                break;
            }
            case ("POST", "davetler", "kabul" or "ret"):
            {
                var invite = Id(1);
                var w = _workspaces.Values.FirstOrDefault(x => x.Invites.Any(i => i.Id == invite && i.Email == me.Email))
                    ?? throw new ApiError(404, "Davet bulunamadı.");
                w.Invites.RemoveAll(i => i.Id == invite);
                if (p[2] == "kabul" && w.RoleOf(me.Id) is null) w.Members.Add((me.Id, "member"));
                affected.UnionWith(w.Members.Select(m => m.Account));
                break;
            }
            default:
                throw new ApiError(404, "Bulunamadı.");
        }
        affected.Remove(me.Id);
        var answer = new JsonObject
        {
            ["ozet"] = DirectoryOf(me),
            ["etkilenen"] = new JsonArray(affected.Select(a => (JsonNode)a).ToArray()),
        };
        if (ticketFor is not null && ticketFor.RoleOf(me.Id) is not null) answer["grup_bilet"] = GroupTicket(ticketFor, me.Id);
        if (mailed is { } sent) answer["eposta_gitti"] = sent;
        return answer;
    }

    /// <summary>Üyeyi gruptan çıkarır; kurucu ayrılırsa kuruculuk sıradakine geçer, boş grup silinir.</summary>
    private void RemoveFromGroup(Group g, long account)
    {
        var wasOwner = g.RoleOf(account) == "owner";
        g.Members.RemoveAll(m => m.Account == account);
        g.Version++;
        if (g.Members.Count == 0) { _groups.Remove(g.Id); return; }
        if (wasOwner)
        {
            var next = g.Members.FindIndex(m => m.Role == "admin") is var admin and >= 0 ? admin : 0;
            g.Members[next] = (g.Members[next].Account, "owner");
        }
    }
}
