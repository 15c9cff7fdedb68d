namespace Zenmetix.App.Modules.Mail;

/// <summary>A saved reply/forward body; <see cref="Name"/> is its display text; see <see cref="MailSettings.Templates"/>.</summary>
public sealed record MailTemplate(string Name, string Body)
{
    /// <summary>
    /// Lists show only the name; Body is not part of the displayed text.
    /// </summary>
    public override string ToString() => Name;
}
