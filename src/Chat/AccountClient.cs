/*
 * Wraps the account service's HTTP JSON API for one signed-in user on this machine. It covers
 * sign-up, code verification, login, profile edits, devices, contacts and the chat directory.
 * Every call goes through SendAsync, which attaches the bearer token, turns any failure into
 * AccountException and returns the parsed body for the caller to read and dispose. The sign-in
 * flows store the returned token in a file encrypted with Windows DPAPI, and ClearSession removes
 * it. Changes to the session or the cached Account raise SessionChanged. Directory edits go
 * through ChangeAsync, which unpacks the refreshed directory summary the server sends back.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Path = System.IO.Path;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Chat;

/// <summary>Sunucunun red nedenini belli bir kod değeriyle taşıyan hata.</summary>
public sealed class AccountException : Exception
{
    /// <summary>
    /// Status is 0 when the server could not be reached at all, and State carries the server's
    /// "durum" field when the error body has one.
    /// </summary>
    public AccountException(string message, HttpStatusCode status, string? state = null)
        : base(message)
    {
        Status = status;
        State = state;
    }

    public HttpStatusCode Status { get; }

    public string? State { get; }
}

/// <summary>
/// Zenmetix hesabını sunucu üzerinden yönetir: kaydolma, e-posta doğrulaması,
/// giriş, oturum bileti ve çıkış. Oturum bileti DPAPI ile şifreli bir dosyada tutulur.
/// </summary>
public sealed class AccountClient
{
    /// <summary>
    /// Extra entropy passed to DPAPI on both protect and unprotect, so a token file only decrypts
    /// with these same bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zenmetix.Hesap");

    private readonly HttpClient _http;
    private readonly string _sessionFile;
    /// <summary>
    /// Bearer token for the current session, or null when signed out. HasSession is derived from
    /// it, and SendAsync adds it to every request when set.
    /// </summary>
    private string? _token;

    public AccountClient(string? baseUrl = null, string? root = null)
    {
        // Each setting is taken from the argument first, then the environment variable if it is
        // non-empty, then a built-in default.
        baseUrl ??= Environment.GetEnvironmentVariable("ZENMETIX_ACCOUNT_URL") is { Length: > 0 } configured
            ? configured
            : "https://hesap.example/";
        root ??= Environment.GetEnvironmentVariable("ZENMETIX_ACCOUNT_ROOT") is { Length: > 0 } defined
            ? defined
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Hesap");
        // Creates the folder up front so SaveToken can write the session file without creating
        // folders.
        Directory.CreateDirectory(root);
        _sessionFile = Path.Combine(root, "oturum.dat");

        // Because "/api/hesap/" starts with a slash, it replaces any path in the base URL. Its
        // trailing slash lets relative paths such as "kayit" append beneath it instead of
        // replacing its last segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(new Uri(baseUrl), "/api/hesap/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Restores a saved session at startup. Account stays null until RefreshAsync or a sign-in
        // fills it.
        _token = LoadToken();
    }

    /// <summary>Oturum açmış bir hesap bulunur.</summary>
    public bool HasSession => _token is not null;

    /// <summary>
    /// Cached profile from the last response that carried a "hesap" object, cleared by
    /// ClearSession.
    /// </summary>
    public AccountInfo? Account { get; private set; }

    /// <summary>Oturum ya da hesap bilgisi değiştiğinde.</summary>
    public event EventHandler? SessionChanged;

    // --- Kimlik doğrulama akışları ------------------------------------------------------------

    public Task RegisterAsync(string name, string email, string password) =>
        SendAsync(HttpMethod.Post, "kayit", new { ad = name, eposta = email, sifre = password });

    /// <summary>E-posta doğrulaması: kodu doğrular ve oturumu açar.</summary>
    public Task<AccountInfo?> VerifyAsync(string email, string code) => SignInAsync(
        "dogrula",
        new Dictionary<string, object?> { ["eposta"] = email, ["kod"] = code });

    /// <summary>
    /// Login, VerifyAsync and ResetPasswordAsync all go through SignInAsync, so each success
    /// replaces the stored token and raises SessionChanged.
    /// </summary>
    public Task<AccountInfo?> LoginAsync(string email, string password) => SignInAsync(
        "giris",
        new Dictionary<string, object?> { ["eposta"] = email, ["sifre"] = password });

    /// <summary>
    /// Only asks the server to send a code; nothing local changes.
    /// </summary>
    public Task SendCodeAsync(string email, string purpose) =>
        SendAsync(HttpMethod.Post, "kod", new { eposta = email, amac = purpose });

    public Task<AccountInfo?> ResetPasswordAsync(string email, string code, string newPassword) => SignInAsync(
        "sifre-sifirla",
        new Dictionary<string, object?> { ["eposta"] = email, ["kod"] = code, ["sifre"] = newPassword });

    /// <summary>
    /// Oturumu sürdürülür mü diye sınar. Oturum gerçekten düştüyse oturum dosyası silinir
    /// ve <see cref="AccountException"/> atılır; bağlantı hatasında oturum korunur.
    /// </summary>
    public async Task<AccountInfo?> RefreshAsync()
    {
        // With no token, no request is sent and null is returned.
        if (_token is null) return null;
        try
        {
            using var answer = await SendAsync(HttpMethod.Get, "ben");
            return Account = JsonSerializer.Deserialize<AccountInfo>(answer.RootElement.GetProperty("hesap"));
        }
        catch (AccountException error) when (error.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Only 401 and 403 end the session. Other failures, including the status-0 unreachable
            // case, propagate with the token and its file kept.
            ClearSession();
            throw;
        }
    }

    // --- Hesap, cihazlar, kişiler ------------------------------------------------------------

    public async Task<IReadOnlyList<AccountDevice>> DevicesAsync()
    {
        using var answer = await SendAsync(HttpMethod.Get, "cihazlar");
        return JsonSerializer.Deserialize<List<AccountDevice>>(answer.RootElement.GetProperty("cihazlar")) ?? [];
    }

    /// <summary>Cihazı hesabın cihaz listesinden çıkarır.</summary>
    public Task RevokeDeviceAsync(long id) => SendAsync(HttpMethod.Delete, $"cihazlar/{id}");

    // --- Hesap bilgisi düzenleme --------------------------------------------------------------

    public async Task<AccountInfo> RenameAsync(string name)
    {
        // The three profile edits below each replace Account with the server's copy, then raise
        // SessionChanged so listeners see the new data.
        using var answer = await SendAsync(HttpMethod.Patch, "ben", new { ad = name });
        Account = JsonSerializer.Deserialize<AccountInfo>(answer.RootElement.GetProperty("hesap"));
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return Account!;
    }

    /// <summary>Profil resmi. Yol, JPEG ya da PNG biçimli yerel bir dosya.</summary>
    public async Task<AccountInfo> UploadPictureAsync(string path)
    {
        // File read errors from PictureContentAsync surface as IO exceptions, not
        // AccountException.
        using var content = await PictureContentAsync(path);
        using var answer = await SendAsync(HttpMethod.Post, "resim", content);
        Account = JsonSerializer.Deserialize<AccountInfo>(answer.RootElement.GetProperty("hesap"));
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return Account!;
    }

    /// <summary>Profil resmini siler.</summary>
    public async Task<AccountInfo> DeletePictureAsync()
    {
        using var answer = await SendAsync(HttpMethod.Delete, "resim");
        Account = JsonSerializer.Deserialize<AccountInfo>(answer.RootElement.GetProperty("hesap"));
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return Account!;
    }

    public Task ChangePasswordAsync(string oldPassword, string newPassword) =>
        SendAsync(HttpMethod.Post, "sifre-degistir", new { eski = oldPassword, yeni = newPassword });

    /// <summary>
    /// Both fields are read as non-null strings. A missing property throws KeyNotFoundException
    /// from GetProperty.
    /// </summary>
    public async Task<(string Ticket, string Host)> ChatTicketAsync()
    {
        using var answer = await SendAsync(HttpMethod.Post, "sohbet-bileti");
        return (
            answer.RootElement.GetProperty("bilet").GetString()!,
            answer.RootElement.GetProperty("sunucu").GetString()!);
    }

    public async Task<IReadOnlyList<AccountInfo>> ContactsAsync()
    {
        using var answer = await SendAsync(HttpMethod.Get, "kisiler");
        // A JSON null list becomes an empty list rather than null.
        return JsonSerializer.Deserialize<List<AccountInfo>>(answer.RootElement.GetProperty("kisiler")) ?? [];
    }

    public async Task<AccountInfo> AddContactAsync(string email)
    {
        using var answer = await SendAsync(HttpMethod.Post, "kisiler", new { eposta = email });
        // Returns the added contact but does not touch Account or raise SessionChanged.
        return JsonSerializer.Deserialize<AccountInfo>(answer.RootElement.GetProperty("kisi"))!;
    }

    public Task RemoveContactAsync(long id) => SendAsync(HttpMethod.Delete, $"kisiler/{id}");

    /// <summary>
    /// Oturumu kapatır ve bu cihazdaki oturum dosyasını siler. Sunucu kapalıysa bile yerelde çıkılır.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            // The server is told to end the session only when a token exists, and the response
            // body is discarded.
            if (_token is not null) (await SendAsync(HttpMethod.Post, "cikis")).Dispose();
        }
        catch (Exception error) when (error is AccountException or HttpRequestException or TaskCanceledException)
        {
            // Yerelde temizleme daima tamamlanır.
        }
        // Runs after the listed network and server errors are swallowed, so local sign-out still
        // happens. Exception types outside that list skip it.
        ClearSession();
    }

    private async Task<AccountInfo?> SignInAsync(string path, Dictionary<string, object?> body)
    {
        // Adds device name, platform and app version to the caller's dictionary before sending, so
        // the server can list this device under DevicesAsync.
        body["cihaz"] = Environment.MachineName;
        body["platform"] = "windows";
        body["surum"] = AppUpdater.CurrentVersion;
        using var answer = await SendAsync(HttpMethod.Post, path, body);
        // The token is taken before the account is parsed. A JSON null token leaves _token null,
        // and SaveToken(null) then deletes the file.
        _token = answer.RootElement.GetProperty("token").GetString();
        Account = JsonSerializer.Deserialize<AccountInfo>(answer.RootElement.GetProperty("hesap"));
        // Saving happens before the event so handlers that check the file or HasSession see the
        // new session.
        SaveToken(_token);
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return Account!;
    }

    // --- Sohbet dizini: gruplar, şirketler, davetler ------------------------------------------

    public async Task<ChatDirectory> DirectoryAsync()
    {
        using var answer = await SendAsync(HttpMethod.Get, "sohbet/ozet");
        // The whole response root is the directory summary. A JSON null falls back to
        // ChatDirectory.Empty.
        return JsonSerializer.Deserialize<ChatDirectory>(answer.RootElement) ?? ChatDirectory.Empty;
    }

    /// <summary>Grubu ve üyelerini tek bir istekle kurar.</summary>
    public Task<DirectoryChange> CreateGroupAsync(string name, IEnumerable<long> members, long? workspace) =>
        ChangeAsync(HttpMethod.Post, "gruplar", new
        {
            ad = name,
            uyeler = members.ToArray(),
            sirket = workspace
        });

    public Task<DirectoryChange> RenameGroupAsync(long group, string name) =>
        ChangeAsync(HttpMethod.Patch, $"gruplar/{group}", new { ad = name });

    public Task<DirectoryChange> AddGroupMembersAsync(long group, IEnumerable<long> members) =>
        ChangeAsync(HttpMethod.Post, $"gruplar/{group}/uyeler", new { uyeler = members.ToArray() });

    public Task<DirectoryChange> RemoveGroupMemberAsync(long group, long account) =>
        ChangeAsync(HttpMethod.Delete, $"gruplar/{group}/uyeler/{account}");

    public Task<DirectoryChange> SetGroupAdminAsync(long group, long account, bool admin) =>
        ChangeAsync(HttpMethod.Post, $"gruplar/{group}/rol/{account}", new { yonetici = admin });

    /// <summary>Yol, JPEG ya da PNG biçimli yerel bir dosya.</summary>
    public async Task<DirectoryChange> UploadGroupPictureAsync(long group, string path)
    {
        using var content = await PictureContentAsync(path);
        // Goes through ChangeAsync, so the reply must carry the "ozet" summary like the other
        // group edits.
        return await ChangeAsync(HttpMethod.Post, $"gruplar/{group}/resim", content);
    }

    public Task<DirectoryChange> DeleteGroupPictureAsync(long group) =>
        ChangeAsync(HttpMethod.Delete, $"gruplar/{group}/resim");

    public Task<DirectoryChange> CreateWorkspaceAsync(string name) =>
        ChangeAsync(HttpMethod.Post, "sirketler", new { ad = name });

    public Task<DirectoryChange> RenameWorkspaceAsync(long workspace, string name) =>
        ChangeAsync(HttpMethod.Patch, $"sirketler/{workspace}", new { ad = name });

    public Task<DirectoryChange> InviteAsync(long workspace, string email) =>
        ChangeAsync(HttpMethod.Post, $"sirketler/{workspace}/davet", new { eposta = email });

    public Task<DirectoryChange> CancelInviteAsync(long workspace, long invite) =>
        ChangeAsync(HttpMethod.Delete, $"sirketler/{workspace}/davet/{invite}");

    public Task<DirectoryChange> RemoveWorkspaceMemberAsync(long workspace, long account) =>
        ChangeAsync(HttpMethod.Delete, $"sirketler/{workspace}/uyeler/{account}");

    public Task<DirectoryChange> SetWorkspaceAdminAsync(long workspace, long account, bool admin) =>
        ChangeAsync(HttpMethod.Post, $"sirketler/{workspace}/rol/{account}", new { yonetici = admin });

    public Task<DirectoryChange> AcceptInviteAsync(long invite) =>
        ChangeAsync(HttpMethod.Post, $"davetler/{invite}/kabul");

    public Task<DirectoryChange> DeclineInviteAsync(long invite) =>
        ChangeAsync(HttpMethod.Post, $"davetler/{invite}/ret");

    private async Task<DirectoryChange> ChangeAsync(HttpMethod method, string path, object? body = null)
    {
        // Every directory mutation returns the full refreshed summary plus details about what the
        // change affected.
        using var answer = await SendAsync(method, path, body);
        var root = answer.RootElement;
        var dict = JsonSerializer.Deserialize<ChatDirectory>(root.GetProperty("ozet")) ?? ChatDirectory.Empty;
        // "etkilenen" holds affected ids as integers. When it is absent the list is empty rather
        // than null.
        var touched = root.TryGetProperty("etkilenen", out var t)
            ? t.EnumerateArray().Select(e => e.GetInt64()).ToList()
            : new List<long>();
        // A group ticket is returned only when "grup_bilet" is a JSON string. A missing field or
        // JSON null gives null.
        var ticket = root.TryGetProperty("grup_bilet", out var gb) && gb.ValueKind == JsonValueKind.String
            ? gb.GetString() : null;
        // Counts as sent unless the field is present and literally false. Missing gives true,
        // false gives false, and a string or null gives true.
        var emailSent = !root.TryGetProperty("eposta_gitti", out var sent) || sent.ValueKind != JsonValueKind.False;
        return new DirectoryChange(dict, touched, ticket, emailSent);
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // Multipart picture uploads pass through unchanged. Any other non-null object is
        // serialized as a JSON body.
        if (body is HttpContent content) request.Content = content;
        else if (body is not null) request.Content = JsonContent.Create(body);
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Connection failures and timeouts (HttpClient reports timeouts as
            // TaskCanceledException) become AccountException with status 0, so callers handle a
            // single exception type.
            throw new AccountException("Zenmetix sunucusuna ulaşılamadı. İnternet bağlantınızı denetleyip yeniden deneyin.", 0);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            JsonDocument? document = null;
            try
            {
                // An empty success body is parsed as "{}" so callers that only await completion
                // still get a document.
                document = text.Length > 0 ? JsonDocument.Parse(text) : JsonDocument.Parse("{}");
            }
            catch (JsonException)
            {
                // Gövde JSON değilse (ağ geçidi, yönlendirici vb.) aşağıdaki genel ileti gösterilir.
            }

            // On success the caller owns the returned document and must dispose it. A success
            // status whose body is not JSON falls through to the throw below.
            if (response.IsSuccessStatusCode && document is not null) return document;

            // A fallback message is chosen by status code and may be overridden by the body below.
            var message = response.StatusCode is HttpStatusCode.Unauthorized
                ? "Oturumunuz kapanmış. Lütfen yeniden giriş yapın."
                : response.StatusCode is HttpStatusCode.TooManyRequests
                    ? "Çok fazla deneme yapıldı. Lütfen bir dakika sonra yeniden deneyin."
                    : "Sunucu isteği tamamlayamadı. Lütfen biraz sonra yeniden deneyin.";
            string? state = null;
            if (document is not null)
            {
                var root = document.RootElement;
                // Validation errors arrive as an object mapping each field to an array of
                // messages. All messages are flattened, duplicates dropped, and joined one per
                // line. For example, {"eposta":["A","B"],"sifre":["A"]} gives "A\nB".
                if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
                {
                    // Her alanın hataları ayrı ayrı döner; hepsi birleştirilir.
                    message = string.Join(
                        "\n",
                        errors.EnumerateObject().SelectMany(e => e.Value.EnumerateArray().Select(v => v.GetString()))
                            .Distinct());
                }
                else if (root.TryGetProperty("message", out var m))
                {
                    var value = m.GetString();
                    // For 429 the fixed wait message is kept even when the server sends its own
                    // text.
                    if (!string.IsNullOrEmpty(value)
                        && response.StatusCode is not HttpStatusCode.TooManyRequests)
                        message = value == "Unauthenticated." ? "Oturumunuz kapanmış. Lütfen yeniden giriş yapın." : value;
                }
                // The state code is read even when the message came from "errors", so callers can
                // branch on it.
                if (root.TryGetProperty("durum", out var d)) state = d.GetString();
                // The parsed error document is disposed here because it is never returned.
                document.Dispose();
            }
            throw new AccountException(message, response.StatusCode, state);
        }
    }

    /// <summary>Resim yüklemesi için çok biçimli gövde üretir; uzantısından içerik türü belirlenir.</summary>
    private static async Task<MultipartFormDataContent> PictureContentAsync(string path)
    {
        var form = new MultipartFormDataContent();
        // The whole file is loaded into memory.
        var part = new ByteArrayContent(await File.ReadAllBytesAsync(path));
        // Unrecognized or missing extensions, including .jpg and .jpeg, are sent as image/jpeg.
        part.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "image/jpeg",
            });
        // The server reads the file from the "resim" form field. The original file name goes with
        // it.
        form.Add(part, "resim", Path.GetFileName(path));
        return form;
    }

    private string? LoadToken()
    {
        try
        {
            if (!File.Exists(_sessionFile)) return null;
            // CurrentUser scope means only the same Windows user account can decrypt the file.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_sessionFile), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is IOException or CryptographicException or UnauthorizedAccessException)
        {
            // An unreadable or undecryptable file is treated as signed out instead of failing
            // construction.
            return null;
        }
    }

    private void SaveToken(string? token)
    {
        try
        {
            // A null token deletes the file, which is how sign-out removes the stored session.
            if (token is null) File.Delete(_sessionFile);
            else File.WriteAllBytes(_sessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is IOException or CryptographicException or UnauthorizedAccessException)
        {
            // Oturum dosyası yazılamazsa uygulama düşmez.
        }
    }

    private void ClearSession()
    {
        // State is cleared before the event fires, so handlers already see HasSession false and
        // Account null.
        _token = null;
        Account = null;
        SaveToken(null);
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
}
