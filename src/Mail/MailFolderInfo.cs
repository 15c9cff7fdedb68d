using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Mail;

/// <summary>A folder within an account.</summary>
/// <param name="AccountId">Account it belongs to.</param>
/// <param name="Path">Full IMAP path.</param>
/// <param name="Name">Display name (just the last segment).</param>
/// <param name="Kind">Inbox / Sent / Draft / Trash / Junk / Archive / Custom / Root.</param>
/// <param name="Unread">Unread count.</param>
/// <param name="Total">Total message count.</param>
public sealed record MailFolderInfo(
    string AccountId, string Path, string Name, string Kind, int Unread, int Total);
