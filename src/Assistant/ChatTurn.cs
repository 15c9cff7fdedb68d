namespace Zenmetix.App.Modules.Assistant;

/// <summary>Ekranda bir balon ya da sunucuya giden bir ileti.</summary>
public sealed class ChatTurn
{
    /// <summary>
    /// Role and content are sent to the server as is; Time is not sent.
    /// </summary>
    public string Role { get; set; } = "user";
    public string Content { get; set; } = "";
    public DateTimeOffset Time { get; set; } = DateTimeOffset.Now;
}
