using System;

namespace Zenmetix.App.Modules.Chat;

/// <summary>
/// Payload for an incoming chat message.
/// </summary>
public sealed record IncomingChatMessage(
    long Conversation,
    string Title,
    string Text,
    bool Mentioned,
    // Server message id; empty when none is known.
    string Id = "",
    // Sender user id; 0 when the message has no sender.
    long From = 0,
    // Optional timestamp; default when none is given.
    DateTimeOffset Time = default);
