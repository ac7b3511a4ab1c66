/*
 * Shapes the player stats reply. It has one GameStatsDto per game type played, giving rounds,
 * wins, credits wagered and paid out, and the biggest win. It also has blackjack, slots and poker
 * extras, each null when not present.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

/// <summary>
/// Player stats — GET /v1/games/players/{username}/stats. One row per game-type this user has
/// played, plus game-specific extras.
/// </summary>
public class PlayerStatsResponse
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public List<GameStatsDto> Games { get; set; } = new();
    public BlackjackStatsDto? Blackjack { get; set; }
    public SlotsStatsDto? Slots { get; set; }
    public PokerStatsDto? Poker { get; set; }
}

public class GameStatsDto
{
    public string GameType { get; set; } = "";
    public long RoundsPlayed { get; set; }
    /// <summary>
    /// RoundsWon over RoundsPlayed gives a win rate. For example, 12 of 40 is 30%.
    /// </summary>
    public long RoundsWon { get; set; }
    public long TotalWagered { get; set; }
    /// <summary>
    /// TotalPaidOut minus TotalWagered is the player's lifetime net for that game.
    /// </summary>
    public long TotalPaidOut { get; set; }
    /// <summary>
    /// A net figure, so a round with 100 bet and 300 paid counts as 200.
    /// </summary>
    public long BiggestWin { get; set; }      // largest single-round net payout
    public Guid? BiggestWinRoundId { get; set; }
    /// <summary>
    /// Null until the player has a winning round.
    /// </summary>
    public DateTimeOffset? BiggestWinAt { get; set; }
}

/// <summary>Blackjack's game-specific counters.</summary>
public class BlackjackStatsDto
{
    public long HandsPlayed { get; set; }
    public long NaturalBlackjacks { get; set; }
    public long Busts { get; set; }
    public Guid? LastNaturalRoundId { get; set; }    // the most recent natural's round, if any
}

/// <summary>Slots' game-specific counters.</summary>
public class SlotsStatsDto
{
    public long LinesWon { get; set; }
    /// <summary>
    /// Counts runs of exactly three, apart from LinesWon, which counts every winning line.
    /// </summary>
    public long ThreeOfAKinds { get; set; }
    public long Jackpots { get; set; }
    public Guid? LastJackpotRoundId { get; set; }    // the most recent jackpot's round, if any
}
