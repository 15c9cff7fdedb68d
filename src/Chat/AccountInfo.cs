/*
 * A record for the JSON keys id, ad, eposta and resim. When resim is absent, Picture is null.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Chat;

public sealed record AccountInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("ad")] string Name,
    [property: JsonPropertyName("eposta")] string Email,
    [property: JsonPropertyName("resim")] string Picture = null);
