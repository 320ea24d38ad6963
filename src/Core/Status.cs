/*
 * Immutable records of live server counts, with the open rooms and the snapshot's update time.
 */
namespace PrideBex.Launcher.Core;

/// <summary>Live server numbers and the open rooms.</summary>
public sealed record LiveSnapshot(
    int PlayersOnline,
    int PlayersInRooms,
    int MatchesRunning,
    IReadOnlyList<LiveRoom> Rooms,
    DateTimeOffset UpdatedAt);

/// <summary>
/// One entry in a snapshot's Rooms list.
/// </summary>
public sealed record LiveRoom(
    int Id,
    string Name,
    string Host,
    string Mode,
    string Map,
    int Players,
    int Capacity,
    bool Playing,
    bool Locked);
