/*
 * Immutable record holding what a client needs to join a meeting, with its time and participant
 * limits.
 */
namespace Zenmetix.App.Modules.Meeting;

public sealed record JoinInfo(string Url, string Token, string Identity, string Name,
    bool Organizer, string Title, long RemainingSeconds, int MaxParticipants);
