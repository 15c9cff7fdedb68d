using System;
using System.Text.Json.Nodes;

namespace Zenmetix.App.Modules.Chat;

/// <summary>A chat message with a peer or a group, optionally carrying a file.</summary>
public sealed record ChatMessage(
    string Id,
    long Peer,
    long From,
    string Text,
    DateTimeOffset Time,
    ChatMessageState State,
    ChatAttachment? Attachment = null,
    bool Deleted = false);

/// <summary>A file being carried by a message. The file itself travels on request.</summary>
public sealed record ChatAttachment(
    string Type,
    string Id,
    string Name,
    long Size,
    string? Preview,
    int Width,
    int Height)
{
    /// <summary>Tam boy dosyanın bu bilgisayardaki yolu (panel doldurur; mesajla gitmez).</summary>
    public string? LocalFull { get; init; }

    /// <summary>
    /// Any type other than "resim" is treated as a plain file.
    /// </summary>
    public bool IsImage => Type == "resim";

    public JsonObject ToJson()
    {
        var node = new JsonObject { ["tur"] = Type, ["id"] = Id, ["ad"] = Name, ["boyut"] = Size };
        // An empty preview and a zero width or height are left out of the JSON, and From reads
        // missing values back as null and 0.
        if (Preview is { Length: > 0 }) node["onizleme"] = Preview;
        if (Width > 0 && Height > 0) { node["en"] = Width; node["boy"] = Height; }
        return node;
    }

    public static ChatAttachment? From(JsonNode? node)
    {
        // An attachment without an id is dropped as a whole; missing type and name default to
        // "dosya", a missing size to 0, which turns off the size check and progress on download.
        if (node is not JsonObject obj || obj["id"] is null) return null;
        return new ChatAttachment(
            obj["tur"]?.GetValue<string>() ?? "dosya",
            obj["id"]!.GetValue<string>(),
            obj["ad"]?.GetValue<string>() ?? "dosya",
            obj["boyut"]?.GetValue<long>() ?? 0,
            obj["onizleme"]?.GetValue<string>(),
            obj["en"]?.GetValue<int>() ?? 0,
            obj["boy"]?.GetValue<int>() ?? 0);
    }
}
