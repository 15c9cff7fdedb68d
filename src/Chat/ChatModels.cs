/*
 * Immutable records that System.Text.Json reads and writes under the wire keys given by
 * JsonPropertyName on each positional parameter; the property: target puts the attribute on the
 * generated property. Groups and workspaces nest lists of ChatMember, and the admin checks compare
 * role strings rather than an enum.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Chat;

public sealed record ChatMember(
    [property: JsonPropertyName("id")]      long   Id,
    [property: JsonPropertyName("ad")]      string Name,
    [property: JsonPropertyName("eposta")]  string Email,
    [property: JsonPropertyName("resim")]   string Picture,
    [property: JsonPropertyName("rol")]     string Role)
{
    /// <summary>
    /// True only for the exact, case-sensitive strings "owner" or "admin"; "Admin", null or any
    /// other role yields false.
    /// </summary>
    public bool IsAdmin => Role is "owner" or "admin";
}

public sealed record ChatGroupInfo(
    [property: JsonPropertyName("id")]       long   Id,
    [property: JsonPropertyName("ad")]       string Name,
    [property: JsonPropertyName("resim")]    string Picture,
    [property: JsonPropertyName("sirket")]   long?  Workspace,
    [property: JsonPropertyName("rolum")]    string MyRole,
    [property: JsonPropertyName("uyeler")]   List<ChatMember> Members,
    [property: JsonPropertyName("bilet")]    string Ticket)
{
    /// <summary>
    /// Same owner/admin string test as ChatMember.IsAdmin, applied to the caller's own role in this
    /// group.
    /// </summary>
    public bool IAmAdmin => MyRole is "owner" or "admin";
}

/// <summary>سازمان‌هایی که کاربر عضو یا مدیر آنهاست.</summary>
public sealed record WorkspaceInfo(
    [property: JsonPropertyName("id")]      long   Id,
    [property: JsonPropertyName("ad")]      string Name,
    [property: JsonPropertyName("rolum")]   string MyRole,
    [property: JsonPropertyName("uyeler")]  List<ChatMember> Members,
    [property: JsonPropertyName("davetler")] List<WorkspaceInviteInfo> Invites)
{
    /// <summary>
    /// Same owner/admin test, applied to the caller's own role in this workspace.
    /// </summary>
    public bool IAmAdmin => MyRole is "owner" or "admin";
}

public sealed record WorkspaceInviteInfo(
    [property: JsonPropertyName("id")]      long   Id,
    [property: JsonPropertyName("eposta")]  string Email);

/// <summary>
/// Carries both the workspace id and its display name, unlike WorkspaceInviteInfo, which holds only
/// an id and an email.
/// </summary>
public sealed record PendingInvite(
    [property: JsonPropertyName("id")]           long   Id,
    [property: JsonPropertyName("sirket_id")]    long   WorkspaceId,
    [property: JsonPropertyName("sirket")]       string WorkspaceName,
    [property: JsonPropertyName("davet_eden")]   string InvitedBy);
