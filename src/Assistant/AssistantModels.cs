using System.Collections.Generic;

namespace Zenmetix.App.Modules.Assistant;

/// <summary>
/// A model the assistant can use, with its identifier and display name.
/// </summary>
public sealed record AssistantModelInfo(string Id, string Ad);

/// <summary>Üye başı Claude özeti — kimin ölçümle aktif olduğu, kapalıysa neden kapalı olduğu.</summary>
public sealed record AssistantClaudeInfo(
    string Id, string Ad, bool Acik, int Gunluk, int Kalan, string Neden);

/// <summary>Asistanın güncel durumu: modeller, bugünkü Claude sayacımız ve istek sınırı.</summary>
public sealed record AssistantStatus(
    bool Acik, List<AssistantModelInfo> Modeller, int Gunluk, int Kalan, int EnUzunMesaj,
    AssistantClaudeInfo? Claude = null);

/// <summary>Akış olayı: tür, metin parçası ve sayı.</summary>
public sealed record AssistantEvent(string Type, string Text = "", int Number = 0)
{
    /// <summary>"metin" yanıt parçası, "arac" araç satırı, "bitti" yanıtın sonu.</summary>
    public AssistantEventKind Kind => Type switch { "arac" => AssistantEventKind.Tool, "bitti" => AssistantEventKind.End, _ => AssistantEventKind.Text };

    /// <summary>Araç olayında aracın adı ("ad").</summary>
    public string Tool { get; init; } = "";

    /// <summary>Yanıtın tamamını taşıyan olay; parçalardan kurulan yanıtın yerine geçmez.</summary>
    public ChatTurn? AssistantMessage { get; init; }
}

public enum AssistantEventKind { Text, Tool, End }

/// <summary>Sunucunun ret nedeni ("kod"): kota doldu, yetki yok ya da başka bir hata.</summary>
public enum AssistantError { Other, Quota, Unauthorized }
