namespace Zenmetix.App.Modules.Assistant;

/// <summary>
/// Yerelde saklanan bir konuşma — diğer yerel modüllerle aynı ilkede: sohbetin içeriği bilgisayardan asla çıkmaz.
/// </summary>
public sealed class Conversation
{
    /// <summary>
    /// Updated is separate from Created so the history list can be ordered by last activity.
    /// </summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset Updated { get; set; } = DateTimeOffset.Now;
    public List<ChatTurn> Messages { get; set; } = new();
}

/// <summary>Geçmiş listesindeki tek satırlık özet — içerik dosyadan ayrıca okunur.</summary>
public sealed record ConversationInfo(string Id, string Title, DateTimeOffset Updated);
