/*
 * Suggests IMAP and SMTP host, port and security settings from the domain of an email address. For
 * takes the text after the first '@' and looks it up in a case-insensitive table, where the Gmail
 * and Microsoft presets are shared by several domains. An unknown domain gets a guessed "mail." +
 * domain server pair and is returned with Known set to false, so callers can tell a guess from a
 * match.
 */
using System;
using System.Collections.Generic;

namespace Zenmetix.App.Modules.Mail;

/// <summary>Automatic connection settings by mail address domain.</summary>
public static class MailPresets
{
    /// <summary>IMAP/SMTP connection set.</summary>
    public sealed record Servers(
        string ImapHost, int ImapPort, SecurityMode ImapSecurity,
        string SmtpHost, int SmtpPort, SecurityMode SmtpSecurity);

    public static readonly Servers Gmail = new(
        "imap.gmail.com", 993, SecurityMode.SslOnConnect,
        "smtp.gmail.com", 465, SecurityMode.SslOnConnect);

    public static readonly Servers Microsoft = new(
        "outlook.office365.com", 993, SecurityMode.SslOnConnect,
        "smtp.office365.com", 587, SecurityMode.StartTls);

    /// <summary>
    /// Only exact domain keys match, so a subdomain or any domain not listed falls through to the
    /// guessed settings.
    /// </summary>
    private static readonly Dictionary<string, Servers> ByDomain = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gmail.com"] = Gmail,
        ["googlemail.com"] = Gmail,
        ["outlook.com"] = Microsoft,
        ["hotmail.com"] = Microsoft,
        ["live.com"] = Microsoft,
        ["msn.com"] = Microsoft,
        ["yandex.com"] = new("imap.yandex.com", 993, SecurityMode.SslOnConnect, "smtp.yandex.com", 465, SecurityMode.SslOnConnect),
        ["yandex.com.tr"] = new("imap.yandex.com", 993, SecurityMode.SslOnConnect, "smtp.yandex.com", 465, SecurityMode.SslOnConnect),
        ["yandex.ru"] = new("imap.yandex.com", 993, SecurityMode.SslOnConnect, "smtp.yandex.com", 465, SecurityMode.SslOnConnect),
        ["yahoo.com"] = new("imap.mail.yahoo.com", 993, SecurityMode.SslOnConnect, "smtp.mail.yahoo.com", 465, SecurityMode.SslOnConnect),
        ["icloud.com"] = new("imap.mail.me.com", 993, SecurityMode.SslOnConnect, "smtp.mail.me.com", 587, SecurityMode.StartTls),
        ["me.com"] = new("imap.mail.me.com", 993, SecurityMode.SslOnConnect, "smtp.mail.me.com", 587, SecurityMode.StartTls),
        ["mail.ru"] = new("imap.mail.ru", 993, SecurityMode.SslOnConnect, "smtp.mail.ru", 465, SecurityMode.SslOnConnect),
        ["yaani.com"] = new("imap.yaani.com", 993, SecurityMode.SslOnConnect, "smtp.yaani.com", 465, SecurityMode.SslOnConnect),
    };

    /// <summary>Suggests connection settings for the given mail address domain (returns whether it matched a known domain).</summary>
    public static (Servers Servers, bool Known) For(string email)
    {
        string domain = email.Contains('@') ? email[(email.IndexOf('@') + 1)..].Trim() : "";
        return ByDomain.TryGetValue(domain, out var s)
            ? (s, true)
            : (new Servers("mail." + domain, 993, SecurityMode.SslOnConnect,
                           "mail." + domain, 587, SecurityMode.StartTls), false);
    }
}
