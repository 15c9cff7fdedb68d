namespace Zenmetix.App.Modules.Mail;

/// <summary>Global mail settings.</summary>
public sealed class MailSettings
{
    /// <summary>New messages notification (toast) is on.</summary>
    public bool NotificationsEnabled { get; set; }
    /// <summary>How often new mail is checked on the server (minutes).</summary>
    public int CheckIntervalMinutes { get; set; } = 5;
    /// <summary>The user has updated the check interval at least once.</summary>
    public bool IntervalUpdated { get; set; }
    /// <summary>Remembered from the last accepted/declined invite email; the calendar defaults to this account on first open.</summary>
    public string? LastMeetingAccountId { get; set; }
    /// <summary>Mail account whose calendar is currently selected; used across sessions.</summary>
    public string? SelectedCalendarAccountId { get; set; }
    /// <summary>Load remote images in the reading panel. Off by default (tracking pixels).</summary>
    public bool LoadRemoteImages { get; set; }
    /// <summary>Canned reply/forward templates (<see cref="MailTemplate"/>).</summary>
    public System.Collections.Generic.List<MailTemplate> Templates { get; set; } = new();
    /// <summary>OAuth client id used for Microsoft sign-in.</summary>
    public string? MicrosoftClientId { get; set; }
    /// <summary>OAuth client id used for Google sign-in.</summary>
    public string? GoogleClientId { get; set; }
    /// <summary>Protected Google client secret (as stored).</summary>
    public string? ProtectedGoogleClientSecret { get; set; }

    /// <summary>Plain-text Google client secret (decrypted from <see cref="ProtectedGoogleClientSecret"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? GoogleClientSecret
    {
        // Reuses the account entropy and CurrentUser scope, so this secret follows the same rules
        // as account passwords: it reads as null when decryption fails.
        get => MailAccount.Unprotect(ProtectedGoogleClientSecret);
        // Assigning null or "" removes the stored secret.
        set => ProtectedGoogleClientSecret = MailAccount.Protect(value);
    }
}
