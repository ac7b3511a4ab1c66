/*
 * Defines blackjack's move codes and the two halves of a round. The first half is the replayable
 * log sent at settlement: the shoe offset, each seat's user and bet, and the moves in order. The
 * second is the result returned afterwards: dealer cards and total, one entry per played hand, and
 * one per insurance bet. A seat is tied to a user id, and a split seat produces several hand
 * results told apart by HandIndex. Move strings must match BlackjackMoves exactly.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

/// <summary>The move codes a blackjack table sends to the game service.</summary>
public static class BlackjackMoves
{
    public const string Hit = "hit";
    public const string Stand = "stand";
    public const string Double = "double";
    public const string Split = "split";
    public const string Surrender = "surrender";
    public const string Insurance = "insurance";
}

/// <summary>The replayable log of a settled blackjack round.</summary>
public class BlackjackRoundLog
{
    /// <summary>
    /// Position in the shoe from which this round's cards are dealt.
    /// </summary>
    public int ShoeOffset { get; set; }
    public List<BlackjackSeatLog> Seats { get; set; } = new();
    public List<BlackjackMoveLog> Moves { get; set; } = new();   // the player actions, in order
}

public class BlackjackSeatLog
{
    public int Seat { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// The seat's opening stake. Doubles, splits and insurance show up only as entries in Moves.
    /// </summary>
    public long Bet { get; set; }
}

public class BlackjackMoveLog
{
    /// <summary>
    /// A move names only the seat, not the hand, so the actions of a split seat are told apart by
    /// their order in Moves.
    /// </summary>
    public int Seat { get; set; }
    public string Move { get; set; } = "";  // one of BlackjackMoves
}

/// <summary>What a settled blackjack round produced.</summary>
public class BlackjackRoundResult
{
    public BlackjackRoundLog Log { get; set; } = new();
    public List<string> DealerCards { get; set; } = new();
    public int DealerTotal { get; set; }
    public bool DealerNatural { get; set; }
    public List<BlackjackHandResultDto> Hands { get; set; } = new();
    public List<BlackjackInsuranceDto> Insurance { get; set; } = new();
}

public class BlackjackInsuranceDto
{
    public int Seat { get; set; }
    public Guid UserId { get; set; }
    public long Bet { get; set; }
    public long Payout { get; set; }
}

public class BlackjackHandResultDto
{
    public int Seat { get; set; }
    public int HandIndex { get; set; }
    public Guid UserId { get; set; }
    public List<string> Cards { get; set; } = new();
    public int Total { get; set; }
    /// <summary>
    /// The stake on this single hand, which IsDoubled and IsFromSplit explain when it differs from
    /// the seat's Bet.
    /// </summary>
    public long Stake { get; set; }
    public bool IsDoubled { get; set; }
    public bool IsFromSplit { get; set; }
    public bool IsNatural { get; set; }
    public bool IsBust { get; set; }
    public string Outcome { get; set; } = "";  // one of RoundOutcomes
    /// <summary>
    /// Credits paid back for this hand. Insurance payouts are listed separately in
    /// BlackjackRoundResult.Insurance.
    /// </summary>
    public long Payout { get; set; }
}
