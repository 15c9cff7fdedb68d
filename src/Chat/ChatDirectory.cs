using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Chat;

/// <summary>
/// Describes the chat groups, workspaces and pending invites of the current user.
/// </summary>
public sealed record ChatDirectory(
    [property: JsonPropertyName("gruplar")] List<ChatGroupInfo> Groups,
    [property: JsonPropertyName("sirketler")] List<WorkspaceInfo> Workspaces,
    [property: JsonPropertyName("davetler")] List<PendingInvite> Invites)
{
    /// <summary>
    /// Gets an empty directory.
    /// </summary>
    public static ChatDirectory Empty { get; } = new([], [], []);
}

/// <summary>
/// Describes a change to the chat directory.
/// </summary>
public sealed record DirectoryChange(
    ChatDirectory Directory,
    IReadOnlyList<long> Affected,
    string? GroupTicket,
    bool Mailed);
