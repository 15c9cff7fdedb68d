/*
 * Represents one message in a list. Header fields are fixed when the item is created, while IsRead
 * and IsFlagged go through the base class's Set so that bound views can update. The other
 * properties turn the raw fields into the text that is shown.
 */
using System;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Mail;

public sealed class MailItem : ObservableObject
{
    public string AccountId { get; init; } = "";
    public string Folder { get; init; } = "";
    public uint Uid { get; init; }
    public string Subject { get; init; } = "";
    public string FromName { get; init; } = "";
    public string FromAddress { get; init; } = "";
    public string To { get; init; } = "";
    public string Cc { get; init; } = "";
    public string Preview { get; init; } = "";
    public DateTimeOffset Date { get; init; }
    public bool HasAttachments { get; init; }
    public bool BodyCached { get; set; }

    private bool _isRead;
    /// <summary>Read (IMAP \Seen).</summary>
    public bool IsRead { get => _isRead; set => Set(ref _isRead, value); }

    private bool _isFlagged;
    /// <summary>Star/label (IMAP \Flagged).</summary>
    public bool IsFlagged { get => _isFlagged; set => Set(ref _isFlagged, value); }

    /// <summary>Set for the search-across-folder view; shown in the list.</summary>
    public string? FolderLabel { get; set; }
    public bool ShowFolderLabel => !string.IsNullOrEmpty(FolderLabel);

    public string Sender => string.IsNullOrWhiteSpace(FromName) ? FromAddress : FromName;
    /// <summary>
    /// A blank or whitespace-only subject is shown as the fixed placeholder rather than an empty
    /// row.
    /// </summary>
    public string DisplaySubject => string.IsNullOrWhiteSpace(Subject) ? "(konu yok)" : Subject;
    public string DateText
    {
        get
        {
            // The date is converted to local time first, so "today" is the user's day. For
            // example, a message from 14:05 today shows "14:05", one from earlier this year shows
            // the day and the abbreviated Turkish month name, and an older one shows "05.11.2021".
            var d = Date.ToLocalTime();
            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            if (d.Date == DateTime.Today) return d.ToString("HH:mm", tr);
            if (d.Year == DateTime.Today.Year) return d.ToString("d MMM", tr);
            return d.ToString("dd.MM.yyyy", tr);
        }
    }
}
