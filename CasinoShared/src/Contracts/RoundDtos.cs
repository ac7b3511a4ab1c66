/*
 * Defines the round lifecycle shared by every game. A table opens a round under its own id and
 * gets back the start time and an RNG seed. Each wager then becomes a BET ledger entry. Finally
 * the round is either settled with payouts plus the log for its game type, or voided with refunds.
 * A status moves from OPEN to SETTLED or VOIDED, and RoundResponse reads a round back with
 * per-player totals and the game-specific result.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

public static class RoundOutcomes
{
    public const string Win = "WIN";
    public const string Loss = "LOSS";
    public const string Push = "PUSH";
    public const string Fold = "FOLD";
}

public static class RoundStatuses
{
    /// <summary>
    /// The only state in which wagers and settlement apply, as the round_not_open error implies.
    /// </summary>
    public const string Open = "OPEN";
    public const string Settled = "SETTLED";
    public const string Voided = "VOIDED";
}

/// <summary>Body of /v1/games/rounds/open — sent on a game round's first wager.</summary>
public class OpenRoundRequest
{
    public string TableId { get; set; } = "";   // the table the round runs at
    public string GameType { get; set; } = "";  // one of GameTypes
    public Guid? ContinueShoeOf { get; set; }   // round id of a predecessor round whose shoe the new round continues, else null
    /// <summary>
    /// The table picks this id, for example with Uuid7, and OpenRoundResponse.RoundId returns it.
    /// </summary>
    public Guid RoundId { get; set; }            // round id the table assigned
}

/// <summary>
/// Response of <c>POST /v1/games/rounds/open</c>: the new round's id, the server-stamped open time,
/// and the seed the caller's RNG must use.
/// </summary>
public class OpenRoundResponse
{
    public Guid RoundId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Kept as a string. The caller's RNG must use it so that the logged moves replay to the same
    /// cards, stops or pocket.
    /// </summary>
    public string RngSeed { get; set; } = "";
}

/// <summary>One wager placed in an open round.</summary>
public class PlaceBetRequest
{
    public Guid UserId { get; set; }       // the wagering player
    /// <summary>
    /// Together with the round and UserId, this picks out one wager of that player.
    /// </summary>
    public int BetIndex { get; set; }      // the player's per-round wager sequence
    public long Amount { get; set; }       // this wager only
}

/// <summary>Response of a placed wager.</summary>
public class PlaceBetResponse
{
    public Guid TransactionId { get; set; }  // the BET ledger entry
    public long Balance { get; set; }        // the player's balance now, in credits
}

/// <summary>
/// The settlement of a round: the payouts plus the replayable log of the game that was played.
/// </summary>
public class SettleRoundRequest
{
    /// <summary>
    /// Amounts are credits returned to each player. SettledPlayer.Net then subtracts that player's
    /// wagers, so 50 bet and 120 paid gives Net 70, while 100 bet and nothing paid gives -100.
    /// </summary>
    public List<PlayerPayout> Payouts { get; set; } = new();
    /// <summary>
    /// Only the log matching the round's GameType is filled; the others stay null.
    /// </summary>
    public BlackjackRoundLog? Blackjack { get; set; }               // present on a blackjack round's settle
    public SlotsSpinLog? Slots { get; set; }                        // present on a slots spin's settle
    public RouletteRoundLog? Roulette { get; set; }                 // present on a roulette round's settle
    public PokerHandLog? Poker { get; set; }                        // present on a poker hand's settle; null otherwise
}

public class PlayerPayout
{
    public Guid UserId { get; set; }
    public long Amount { get; set; }
}

/// <summary>Response of <c>POST /v1/games/rounds/{roundId}/settle</c>: the per-player result.</summary>
public class SettleRoundResponse
{
    public Guid RoundId { get; set; }
    public List<SettledPlayer> Players { get; set; } = new();
}

public class SettledPlayer
{
    public Guid UserId { get; set; }
    public long TotalBet { get; set; }
    public long TotalPayout { get; set; }
    public long Net { get; set; }        // payouts - bets
    /// <summary>
    /// Taken from RoundOutcomes, for example WIN when Net is above zero.
    /// </summary>
    public string Outcome { get; set; } = ""; // one of RoundOutcomes
    public long Balance { get; set; }    // the player's balance now, in credits
}

public class VoidRoundRequest
{
    /// <summary>
    /// Free text explaining why the round was voided.
    /// </summary>
    public string Reason { get; set; } = "";
}

public class VoidRoundResponse
{
    public Guid RoundId { get; set; }
    /// <summary>
    /// Number of refunds made, with RefundedTotal giving their combined credits.
    /// </summary>
    public int Refunds { get; set; }
    public long RefundedTotal { get; set; }
}

public class RecoverResponse
{
    /// <summary>
    /// Ids of rounds found unsettled and voided during recovery.
    /// </summary>
    public List<Guid> VoidedRoundIds { get; set; } = new();
}

public class RebuildStatsResponse
{
    /// <summary>
    /// Count of settled rounds whose logs were replayed, and of players whose stats were rebuilt.
    /// </summary>
    public int RoundsReplayed { get; set; }
    public int Players { get; set; }
}

/// <summary>Response of <c>GET /v1/games/rounds/{id}</c>.</summary>
public class RoundResponse
{
    public Guid RoundId { get; set; }
    public string Status { get; set; } = ""; // one of RoundStatuses
    public string TableId { get; set; } = "";
    public string GameType { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Nullable because a round still OPEN has no end time.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }
    public List<RoundParticipantDto> Participants { get; set; } = new();

    // The game-specific result of the round, one game per reply; null where not filled.
    public BlackjackRoundResult? Blackjack { get; set; }
    /// <summary>
    /// Only the field for the round's GameType is filled.
    /// </summary>
    public SlotsSpinResult? Slots { get; set; }
    public RouletteRoundResult? Roulette { get; set; }
    public PokerHandResult? Poker { get; set; }
}

public class RoundParticipantDto
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public long TotalBet { get; set; }
    public long TotalPayout { get; set; }
    public long Net { get; set; }
    public string Outcome { get; set; } = ""; // one of RoundOutcomes
}
