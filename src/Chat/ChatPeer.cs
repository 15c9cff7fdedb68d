namespace Zenmetix.App.Modules.Chat;

/// <summary>
/// Sohbet listesindeki bir satır: kişi (Id &gt; 0) ya da grup (Id = −grup kimliği).
/// Left: grup artık dizinde yok, yani üyesi değilsiniz.
/// </summary>
public sealed record ChatPeer(
    long Id,
    string Name,
    string Email,
    bool IsContact,
    string? Preview,
    DateTimeOffset? LastTime,
    int Unread,
    string? Picture = null,
    bool Left = false)
{
    public bool IsGroup => Id < 0;
}

/// <summary>Mesajın durumu; değerler geçmişteki "durum" sütunudur.</summary>
public enum ChatMessageState
{
    Pending = 0,
    Sent = 1,
    Read = 2,
}

/// <summary>Görünürlük; ayarda adıyla saklanır.</summary>
public enum ChatStatus
{
    Available,
    Invisible,
}

/// <summary>ChatService.Changed ile bildirilen değişikliğin türü.</summary>
public enum ChatChange
{
    Connection,
    Peers,
    Messages,
    Presence,
    Typing,
}
