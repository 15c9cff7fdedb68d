// Stand-in for the Microsoft and Google OAuth 2.0 sign-in services (a sign-in service can't be had
// here). It serves the providers' own paths on 127.0.0.1: authorize (no login page: it signs in the
// login_hint address at once and redirects to the loopback redirect_uri), token (authorization
// code with PKCE, refresh token) and an introspection endpoint through which the local IMAP server
// (Dovecot's oauth2 passdb) checks the access tokens it gets by XOAUTH2.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Zenmetix.Stubs.OAuthProvider;

public sealed class OAuthProviderStub : IDisposable
{
    private sealed record Grant(string Email, string ClientId, string RedirectUri, string Challenge, bool Google);

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Grant> _codes = new();
    private readonly ConcurrentDictionary<string, (string Email, DateTimeOffset Expires)> _access = new();
    private readonly ConcurrentDictionary<string, (string Email, string ClientId)> _refresh = new();

    /// <summary>Lifetime of issued access tokens in seconds.</summary>
    public int ExpiresIn { get; set; } = 3600;

    public string BaseUrl { get; }

    public OAuthProviderStub(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{port}";
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            var form = request.HttpMethod == "POST"
                ? HttpUtility.ParseQueryString(await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync())
                : HttpUtility.ParseQueryString(request.Url!.Query);
            switch (request.HttpMethod, request.Url!.AbsolutePath)
            {
                case ("GET", "/common/oauth2/v2.0/authorize"): Authorize(context, form, google: false); break;
                case ("GET", "/o/oauth2/v2/auth"): Authorize(context, form, google: true); break;
                case ("POST", "/common/oauth2/v2.0/token"): await TokenAsync(context, form, google: false); break;
                case ("POST", "/token"): await TokenAsync(context, form, google: true); break;
                case (_, "/introspect"): await IntrospectAsync(context, form); break;
                default: await JsonAsync(context, 404, new { error = "not_found" }); break;
            }
        }
        catch (Exception ex)
        {
            try { await JsonAsync(context, 500, new { error = "server_error", error_description = ex.Message }); } catch (Exception) { }
        }
    }

    private static string Token(int bytes)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private void Authorize(HttpListenerContext context, System.Collections.Specialized.NameValueCollection q, bool google)
    {
        // No scope parameter is read or required here, and the address in login_hint is signed in
        // as given; Microsoft's and Google's authorize endpoints require a scope and sign in an
        // actual account.
        var redirect = q["redirect_uri"] ?? "";
        // Only a loopback redirect is taken: that is what a desktop app registers.
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || !uri.IsLoopback || uri.Scheme != "http"
            || string.IsNullOrEmpty(q["client_id"]) || q["response_type"] != "code"
            || string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256"
            || string.IsNullOrEmpty(q["login_hint"]) || !q["login_hint"]!.Contains('@'))
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }
        var code = Token(24);
        // Codes stay valid here until they are redeemed, with no expiry, while both providers'
        // authorization codes expire after a short time.
        _codes[code] = new Grant(q["login_hint"]!, q["client_id"]!, redirect, q["code_challenge"]!, google);
        context.Response.StatusCode = 302;
        // When the request carries no state, an empty state= is still appended here; the providers
        // send state back only when it was given.
        context.Response.RedirectLocation = redirect + (redirect.Contains('?') ? "&" : "?")
            + "code=" + code + "&state=" + Uri.EscapeDataString(q["state"] ?? "");
        context.Response.Close();
    }

    private async Task TokenAsync(HttpListenerContext context, System.Collections.Specialized.NameValueCollection form, bool google)
    {
        // Google's token endpoint needs the client secret as well.
        if (google && string.IsNullOrEmpty(form["client_secret"])) { await JsonAsync(context, 401, new { error = "invalid_client" }); return; }
        string email;
        switch (form["grant_type"])
        {
            case "authorization_code":
                if (form["code"] is not { } code || !_codes.TryRemove(code, out var grant) || grant.Google != google
                    || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"]
                    || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))) != grant.Challenge)
                {
                    await JsonAsync(context, 400, new { error = "invalid_grant", error_description = "Kod veya doğrulayıcı geçersiz." });
                    return;
                }
                email = grant.Email;
                break;
            case "refresh_token":
                if (form["refresh_token"] is not { } old || !_refresh.TryGetValue(old, out var known) || known.ClientId != form["client_id"])
                {
                    await JsonAsync(context, 400, new { error = "invalid_grant", error_description = "Oturum anahtarı geçersiz." });
                    return;
                }
                email = known.Email;
                var access = Token(32);
                _access[access] = (email, DateTimeOffset.UtcNow.AddSeconds(ExpiresIn));
                if (google)
                {
                    // Google keeps the refresh token; Microsoft hands out a new one each time.
                    await JsonAsync(context, 200, new { access_token = access, expires_in = ExpiresIn, token_type = "Bearer" });
                    return;
                }
                _refresh.TryRemove(old, out _);
                var rotated = Token(32);
                _refresh[rotated] = (email, known.ClientId);
                await JsonAsync(context, 200, new { access_token = access, refresh_token = rotated, expires_in = ExpiresIn, token_type = "Bearer" });
                return;
            default:
                await JsonAsync(context, 400, new { error = "unsupported_grant_type" });
                return;
        }
        var accessToken = Token(32);
        var refreshToken = Token(32);
        _access[accessToken] = (email, DateTimeOffset.UtcNow.AddSeconds(ExpiresIn));
        _refresh[refreshToken] = (email, form["client_id"]!);
        await JsonAsync(context, 200, new
        {
            access_token = accessToken,
            refresh_token = refreshToken,
            expires_in = ExpiresIn,
            token_type = "Bearer",
            id_token = IdToken(email, form["client_id"]!, google),
        });
    }

    /// <summary>An unsigned JWT: the client reads only its payload.</summary>
    private string IdToken(string email, string clientId, bool google)
    {
        object payload = google
            ? new { iss = BaseUrl, aud = clientId, sub = Token(9), email, email_verified = true }
            : new { iss = BaseUrl, aud = clientId, sub = Token(9), preferred_username = email };
        return Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" })) + "."
            + Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload)) + ".";
    }

    private async Task IntrospectAsync(HttpListenerContext context, System.Collections.Specialized.NameValueCollection form)
    {
        var token = form["token"] ?? HttpUtility.ParseQueryString(context.Request.Url!.Query)["token"]
            ?? context.Request.Headers["Authorization"]?.Replace("Bearer ", "");
        if (token is not null && _access.TryGetValue(token, out var entry) && entry.Expires > DateTimeOffset.UtcNow)
            await JsonAsync(context, 200, new { active = true, email = entry.Email, exp = entry.Expires.ToUnixTimeSeconds() });
        else
            await JsonAsync(context, 200, new { active = false });
    }

    private static async Task JsonAsync(HttpListenerContext context, int status, object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
    }
}
