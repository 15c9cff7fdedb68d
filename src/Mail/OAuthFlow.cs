/*
 * Signs a user in to Microsoft or Google mail with the OAuth 2.0 authorization-code flow and PKCE,
 * and renews access tokens. SignInAsync makes a verifier, a challenge and a state value. It opens
 * the browser at the provider's authorize address and waits on a localhost HttpListener for the
 * redirect that carries the same state. It then trades the code for tokens. Both SignInAsync and
 * RefreshAsync post a form to TokenAsync, which turns the JSON reply into a TokenResult and takes
 * the e-mail address from the id_token. The two Provider factories use Endpoint, so one
 * environment variable moves both endpoints of a provider.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenmetix.App.Modules.Mail;

/// <summary>
/// Microsoft ve Google için OAuth 2.0 oturumu: tarayıcıda giriş, yerel (localhost) yönlendirme
/// ve PKCE ile kodun anahtara çevrilmesi, anahtar yenileme. Sağlayıcı adresleri gerçek
/// adreslerdir; ZENMETIX_OAUTH_MICROSOFT ve ZENMETIX_OAUTH_GOOGLE ortam değişkenleri bunların
/// kök adresini (şema, sunucu, port) başka bir sunucuyla değiştirir.
/// </summary>
public static class OAuthFlow
{
    /// <summary>
    /// One client is shared by every token request. The 30-second timeout applies to each post.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Oturum sonucu. RefreshToken yenilemede sağlayıcı yenisini vermezse null olur.</summary>
    public sealed record TokenResult(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt, string? Email);

    /// <summary>Bir sağlayıcının uç noktaları ve uygulama kimliği.</summary>
    public sealed record Provider(string Name, string AuthorizeUrl, string TokenUrl, string ClientId,
        string? ClientSecret, string Scopes, string ExtraParameters);

    /// <summary>Tarayıcıyı açan işlem (testler kendi tarayıcısını verir).</summary>
    internal static Action<string> OpenBrowser { get; set; }
        = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// No client secret is set, so client_secret is never sent for Microsoft. A null clientId
    /// becomes an empty string and is sent as it is.
    /// </summary>
    public static Provider Microsoft(string? clientId) => new("Microsoft",
        Endpoint("ZENMETIX_OAUTH_MICROSOFT", "https://login.microsoftonline.com/common/oauth2/v2.0/authorize"),
        Endpoint("ZENMETIX_OAUTH_MICROSOFT", "https://login.microsoftonline.com/common/oauth2/v2.0/token"),
        clientId ?? "", null,
        "https://outlook.office.com/IMAP.AccessAsUser.All https://outlook.office.com/SMTP.Send offline_access openid email",
        "&prompt=select_account");

    public static Provider Google(string? clientId, string clientSecret) => new("Google",
        Endpoint("ZENMETIX_OAUTH_GOOGLE", "https://accounts.google.com/o/oauth2/v2/auth"),
        Endpoint("ZENMETIX_OAUTH_GOOGLE", "https://oauth2.googleapis.com/token"),
        clientId ?? "", clientSecret,
        "https://mail.google.com/ openid email",
        // Google gives a refresh token only with offline access and a fresh consent.
        "&access_type=offline&prompt=consent");

    /// <summary>The real address, or the same path on the server named by the variable.</summary>
    private static string Endpoint(string variable, string real)
        => Environment.GetEnvironmentVariable(variable) is { Length: > 0 } root
            ? root.TrimEnd('/') + new Uri(real).AbsolutePath
            : real;

    /// <summary>Tarayıcıda oturum açtırır, dönen kodu anahtara çevirir.</summary>
    public static async Task<TokenResult> SignInAsync(Provider provider, string loginHint, CancellationToken cancellation)
    {
        // The 32 random bytes give a 43-character verifier. The challenge is the base64url SHA-256
        // of that verifier, which is also 43 characters. The 16-byte state gives 22 characters.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // A free loopback port: reserve one with a socket, then listen on it over HTTP.
        int port;
        // Binding to port 0 lets the OS choose a free port. The probe is stopped so that
        // HttpListener can bind the same port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        // "localhost" is what both providers take for a desktop app, and the only host Windows lets
        // an ordinary user listen on without a URL reservation.
        var redirect = $"http://localhost:{port}/";
        // The listener is disposed when the method ends, which includes after the token exchange.
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();

        // State and challenge are added unescaped because base64url characters need no escaping.
        // The login hint is added only when it is non-empty. ExtraParameters already begins with
        // '&' and is appended verbatim.
        OpenBrowser(provider.AuthorizeUrl
            + "?client_id=" + Uri.EscapeDataString(provider.ClientId)
            + "&response_type=code"
            + "&redirect_uri=" + Uri.EscapeDataString(redirect)
            + "&scope=" + Uri.EscapeDataString(provider.Scopes)
            + "&state=" + state
            + "&code_challenge=" + challenge + "&code_challenge_method=S256"
            + (loginHint.Length > 0 ? "&login_hint=" + Uri.EscapeDataString(loginHint) : "")
            + provider.ExtraParameters);

        // The browser may ask for other paths (favicon) first; only the answer with our state counts.
        string code;
        // When cancellation fires, stopping the listener makes GetContextAsync throw. That error
        // becomes OperationCanceledException only if cancellation was requested; other listener
        // errors propagate unchanged.
        using (cancellation.Register(listener.Stop))
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
                // A request with no URL is treated as having an empty query.
                var query = System.Web.HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
                // A request without our state gets a 404 and the loop keeps waiting, so stray
                // requests never end the sign-in.
                if (query["state"] != state)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                var ok = query["code"] is { Length: > 0 };
                // The browser is sent a result page before any exception is thrown, so the user
                // sees the outcome. The error text uses error_description, then error, then a
                // fixed fallback.
                await Reply(context, ok
                    ? "Oturum açıldı. Bu pencereyi kapatıp Zenmetix'e dönebilirsiniz."
                    : "Oturum açılamadı: " + (query["error_description"] ?? query["error"] ?? "bilinmeyen hata"));
                if (!ok)
                    throw new InvalidOperationException("Oturum açılamadı: " + (query["error_description"] ?? query["error"] ?? "bilinmeyen hata"));
                code = query["code"]!;
                break;
            }
        }

        // The same redirect address and the verifier are sent back, so the provider can check the
        // verifier against the challenge it received earlier.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["client_id"] = provider.ClientId,
            ["code_verifier"] = verifier,
        };
        // A client secret is sent only when one is set, which happens only for Google.
        if (!string.IsNullOrEmpty(provider.ClientSecret)) form["client_secret"] = provider.ClientSecret;
        return await TokenAsync(provider, form, cancellation);
    }

    /// <summary>Kalıcı oturum anahtarıyla yeni erişim anahtarı alır.</summary>
    public static Task<TokenResult> RefreshAsync(Provider provider, string refreshToken, CancellationToken cancellation)
    {
        // The scopes are sent again on refresh. If the reply has no refresh_token, the result's
        // RefreshToken is null.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = provider.ClientId,
            ["scope"] = provider.Scopes,
        };
        if (!string.IsNullOrEmpty(provider.ClientSecret)) form["client_secret"] = provider.ClientSecret;
        return TokenAsync(provider, form, cancellation);
    }

    private static async Task<TokenResult> TokenAsync(Provider provider, Dictionary<string, string> form, CancellationToken cancellation)
    {
        // The body is read whatever the status is. A body that is not JSON becomes
        // InvalidOperationException with the numeric status.
        using var response = await Http.PostAsync(provider.TokenUrl, new FormUrlEncodedContent(form), cancellation);
        var text = await response.Content.ReadAsStringAsync(cancellation);
        JsonElement root;
        try { root = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { throw new InvalidOperationException($"{provider.Name} oturum sunucusu geçersiz yanıt verdi ({(int)response.StatusCode})."); }
        // A reply fails when the status is not a success code or when access_token is missing. The
        // reason is error_description, then error, then the status number.
        if (!response.IsSuccessStatusCode || !root.TryGetProperty("access_token", out var access))
        {
            var reason = root.TryGetProperty("error_description", out var d) ? d.GetString()
                : root.TryGetProperty("error", out var e) ? e.GetString() : null;
            throw new InvalidOperationException($"{provider.Name} oturumu reddetti: {reason ?? ((int)response.StatusCode).ToString()}");
        }
        // expires_in is accepted as a number or as a numeric string, for example "3599" gives
        // 3599. When it is absent or unreadable, 3600 seconds is used. ExpiresAt is the current
        // UTC time plus that many seconds.
        var seconds = root.TryGetProperty("expires_in", out var exp) && exp.ValueKind == JsonValueKind.Number ? exp.GetInt32()
            : exp.ValueKind == JsonValueKind.String && int.TryParse(exp.GetString(), out var s) ? s : 3600;
        // Email stays null unless the reply contains an id_token.
        return new TokenResult(access.GetString()!,
            root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null,
            DateTimeOffset.UtcNow.AddSeconds(seconds),
            root.TryGetProperty("id_token", out var id) ? EmailOf(id.GetString()) : null);
    }

    /// <summary>The e-mail in the id_token's payload ("email", for Microsoft also "preferred_username").</summary>
    private static string? EmailOf(string? idToken)
    {
        // The payload is the second dot-separated part of the token. A token with fewer than two
        // parts gives null.
        var parts = idToken?.Split('.');
        if (parts is not { Length: >= 2 }) return null;
        try
        {
            // Converts base64url to base64 and pads the length to a multiple of 4. A length of 10
            // gets (4 − 2) % 4 = 2 '=' characters, and a length of 12 gets none. The first of
            // email or preferred_username that contains '@' is returned. Bad base64 or bad JSON
            // gives null.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            foreach (var name in new[] { "email", "preferred_username" })
                if (doc.RootElement.TryGetProperty(name, out var value) && value.GetString() is { } email && email.Contains('@'))
                    return email;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { }
        return null;
    }

    private static async Task Reply(HttpListenerContext context, string text)
    {
        // The message is HTML-encoded and sent as a UTF-8 page. The content length is set from the
        // encoded bytes before writing, and Close ends the response.
        var bytes = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>Zenmetix</title>"
            + "<p style=\"font-family:Segoe UI,sans-serif;margin:40px\">" + WebUtility.HtmlEncode(text) + "</p>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
