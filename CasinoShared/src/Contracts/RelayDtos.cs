/*
 * Covers calls a relay makes to the game service: reading a player's balance, and reporting who
 * sits at its tables. Each presence report carries the relay's full list, and the reply gives the
 * number of players counted online.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

/// <summary>Player balance, in credits — POST /v1/games/balance.</summary>
public class PlayerBalanceResponse
{
    public long Balance { get; set; }
}

/// <summary>
/// A relay's report of who is at its tables, POST /v1/games/presence — the full list.
/// </summary>
public class PresenceReport
{
    // A player can be seated at several tables, so each is its own entry.
    public List<PresenceEntry> Players { get; set; } = new();
}

public class PresenceEntry
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Both texts are capped at PresenceRules.MaxTableTextLength characters.
    /// </summary>
    public string? TableId { get; set; }   // the table they're at
    public string? TableName { get; set; }
}

public class PresenceReportResponse
{
    public int Online { get; set; }   // players counted online
}

public static class PresenceRules
{
    public const int HeartbeatSeconds = 10;
    /// <summary>
    /// With a 10 s heartbeat and a 30 s expiry, an entry outlasts up to three heartbeat intervals.
    /// </summary>
    public const int ExpirySeconds = 30;
    public const int MaxTableTextLength = 64;
}
