using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Chat;

/// <summary>Hesaba bağlı bir cihaz.</summary>
public sealed record AccountDevice(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("ad")] string Name,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("surum")] string Version,
    [property: JsonPropertyName("son_kullanim")] DateTimeOffset? LastUsed,
    [property: JsonPropertyName("bu_cihaz")] bool IsThisDevice);
