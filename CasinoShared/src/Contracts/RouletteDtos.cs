/*
 * Holds the roulette round log sent at settlement, made of every wager with its player, spot and
 * amount plus the landed pocket. The result returned gives the number, colour and each bet's
 * payout.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

/// <summary>
/// The full replayable log of a settled roulette round: part of POST /v1/games/rounds/settle's
/// request. Arrays, not dictionaries — JSON object key order is unspecified.
/// </summary>
public class RouletteRoundLog
{
    /// <summary>
    /// One entry per wager, so a player betting on two spots appears twice with the same UserId.
    /// </summary>
    public List<RouletteBetLog> Bets { get; set; } = new(); // every wager, across all players
    public int Number { get; set; }                         // the landed pocket, 0-36
}

public class RouletteBetLog
{
    public Guid UserId { get; set; }
    public string Spot { get; set; } = "";  // pocket or outside-bet code
    public long Amount { get; set; }
}

/// <summary>What a settled roulette round produced.</summary>
public class RouletteRoundResult
{
    public int Number { get; set; }                    // the landed pocket, 0-36 (0 = green)
    public string Color { get; set; } = "";            // "red" | "black" | "green"
    public List<RouletteBetResultDto> Bets { get; set; } = new();
}

public class RouletteBetResultDto
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Spot and Amount echo the matching RouletteBetLog entry, and Payout adds what it returned.
    /// </summary>
    public string Spot { get; set; } = "";
    public long Amount { get; set; }
    public long Payout { get; set; }
}
