using System;
using System.Security.Cryptography;
using System.Text;

namespace Zenmetix.App.Modules.Mail;

/// <summary>Security used for the outgoing SMTP connection.</summary>
public enum SecurityMode
{
    // The first three follow AccountDialog's list (SSL/TLS, STARTTLS, Yok), which casts the list
    // index to this enum.
    SslOnConnect,
    StartTls,
    None,
    /// <summary>
    /// Auto is the default for ImapSecurity; SmtpSecurity starts at StartTls instead.
    /// </summary>
    Auto,
}

/// <summary>Account authentication method.</summary>
public enum AuthMethod
{
    /// <summary>Password / application password (Basic SMTP/IMAP auth).</summary>
    Password,
    /// <summary>OAuth 2.0 with Google.</summary>
    OAuthGoogle,
    /// <summary>OAuth 2.0 with Microsoft.</summary>
    OAuthMicrosoft,
}

/// <summary>Which provider the account belongs to.</summary>
public enum MailProvider
{
    /// <summary>
    /// Other is the default provider; only Other accounts get AppendSentCopy.
    /// </summary>
    Other,
    Microsoft,
    Gmail,
}

/// <summary>A configured mail account. The password or OAuth refresh token is stored DPAPI-protected.</summary>
public sealed class MailAccount
{
    /// <summary>
    /// Changing these bytes makes every stored password, refresh token and Google client secret
    /// undecryptable; Unprotect would then return null for all of them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zenmetix.Mail.v1");

    /// <summary>Local identifier.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Provider (Microsoft/Google use OAuth 2.0).</summary>
    public MailProvider Provider { get; set; } = MailProvider.Other;
    /// <summary>Authentication method.</summary>
    public AuthMethod Auth { get; set; } = AuthMethod.Password;
    /// <summary>Display name.</summary>
    public string DisplayName { get; set; } = "";
    /// <summary>Mail address (also the sender address).</summary>
    public string Email { get; set; } = "";
    /// <summary>Login username (defaults to the address if empty).</summary>
    public string UserName { get; set; } = "";
    /// <summary>IMAP server (reading).</summary>
    public string ImapHost { get; set; } = "";
    /// <summary>IMAP port.</summary>
    public int ImapPort { get; set; } = 993;
    /// <summary>IMAP security mode. Microsoft/Google use SslOnConnect (993).</summary>
    public SecurityMode ImapSecurity { get; set; } = SecurityMode.Auto;
    /// <summary>SMTP server (sending).</summary>
    public string SmtpHost { get; set; } = "";
    /// <summary>SMTP port.</summary>
    public int SmtpPort { get; set; } = 587;
    /// <summary>SMTP security mode.</summary>
    public SecurityMode SmtpSecurity { get; set; } = SecurityMode.StartTls;
    /// <summary>Mail signature (appended to new messages).</summary>
    public string Signature { get; set; } = "";
    /// <summary>Append a sent-copy to the IMAP Sent folder (non-Gmail only; SMTP does not do it automatically).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AppendSentCopy => Provider == MailProvider.Other;

    /// <summary>Protected password text (as stored).</summary>
    public string? ProtectedPassword { get; set; }

    /// <summary>Protected OAuth refresh token (as stored: access token is short-lived, refresh token is long-lived).</summary>
    public string? ProtectedRefreshToken { get; set; }

    /// <summary>Plain-text password (not stored; always encrypts/decrypts from <see cref="ProtectedPassword"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Password
    {
        // Decrypts on every read, so callers should hold the value rather than read the property
        // repeatedly in a loop.
        get => Unprotect(ProtectedPassword);
        // Setting null or an empty string clears the stored secret instead of encrypting an empty
        // value.
        set => ProtectedPassword = Protect(value);
    }

    /// <summary>Plain-text OAuth refresh token (decrypted from <see cref="ProtectedRefreshToken"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? RefreshToken
    {
        get => Unprotect(ProtectedRefreshToken);
        set => ProtectedRefreshToken = Protect(value);
    }

    /// <summary>
    /// Returns null for null or empty input, so an empty secret never reaches disk. CurrentUser
    /// scope ties the blob to this Windows account; another user or machine cannot decrypt it.
    /// </summary>
    internal static string? Protect(string? plain)
        => string.IsNullOrEmpty(plain) ? null
         : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Never throws for a DPAPI failure: a missing, foreign or corrupt blob reads as null, the same
    /// as no secret.
    /// </summary>
    internal static string? Unprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return null;
        try
        {
            // Invalid Base64 throws FormatException, which the catch below does not handle.
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch (CryptographicException) { return null; }   // encrypted on another machine / corrupt file
    }

    public override string ToString()
        => string.IsNullOrWhiteSpace(DisplayName) ? Email : $"{DisplayName} <{Email}>";
}
