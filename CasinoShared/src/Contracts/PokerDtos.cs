/*
 * Defines the poker side of round settlement. The table sends a PokerHandLog holding the seats,
 * starting stacks, button and ordered betting moves. The result returned holds the board, each
 * player's stake, payout and shown hand, and each pot with its winners. PokerStatsDto keeps a
 * player's best shown hand and two lifetime counters. Move strings must match PokerMoves exactly.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

/// <summary>The move codes a poker table sends to the game service, per betting turn.</summary>
public static class PokerMoves
{
    public const string Fold = "fold";
    public const string Check = "check";
    public const string Call = "call";
    /// <summary>
    /// Only a raise uses PokerMoveLog.RaiseTo, and other moves leave it at 0.
    /// </summary>
    public const string Raise = "raise";
}

/// <summary>The full replayable log of a settled poker hand.</summary>
public class PokerHandLog
{
    public List<PokerSeatLog> Seats { get; set; } = new();   // every seated player with their starting stack
    public int ButtonSeat { get; set; }                      // the seat with the dealer button
    public List<PokerMoveLog> Moves { get; set; } = new();   // the betting actions, in order
}

public class PokerSeatLog
{
    public int Seat { get; set; }
    public Guid UserId { get; set; }
    public long Stack { get; set; }  // starting stack, in credits
}

public class PokerMoveLog
{
    public int Seat { get; set; }           // the acting player
    public string Move { get; set; } = "";  // fold / check / call / raise
    /// <summary>
    /// A street total, not an increment. Raising a 20 bet to 60 sends 60, not 40.
    /// </summary>
    public long RaiseTo { get; set; }       // total bet for the street (raise only)
}

/// <summary>
/// What a settled poker hand produced: whether the board ran out, the replayed log, the dealt
/// board, and the per-player and per-pot resolution.
/// </summary>
public class PokerHandResult
{
    public bool Showdown { get; set; }
    public PokerHandLog Log { get; set; } = new();               // the log that was replayed
    public List<string> Board { get; set; } = new();            // the dealt board cards
    /// <summary>
    /// One entry per seated player, matched to the log by Seat and UserId.
    /// </summary>
    public List<PokerPlayerResult> Players { get; set; } = new();
    public List<PokerPotResult> Pots { get; set; } = new();
}

public class PokerPlayerResult
{
    public int Seat { get; set; }
    public Guid UserId { get; set; }
    public bool Folded { get; set; }      // surrendered before the showdown
    public long TotalBet { get; set; }    // this player's whole-hand stake
    public long TotalPayout { get; set; }
    public PokerBestHand? Hand { get; set; }   // null when no hand is shown
}

/// <summary>
/// One player's best five-card hand at showdown — the hole card(s) it uses plus the
/// <see cref="Cards"/> that form it.
/// </summary>
public class PokerBestHand
{
    public List<string> HoleCards { get; set; } = new();   // the hole card(s) used
    public List<string> Cards { get; set; } = new();       // the five cards that form the hand
    /// <summary>
    /// PokerStatsDto.BestHandRank stores this same value, keeping 0 for "no hand shown yet".
    /// </summary>
    public int Rank { get; set; }
    public string Name { get; set; } = "";
}

public class PokerPotResult
{
    public long Amount { get; set; }
    public bool Contested { get; set; }
    /// <summary>
    /// Reuses PlayerPayout, so each winner carries the credits taken from this one pot.
    /// </summary>
    public List<PlayerPayout> Winners { get; set; } = new();
}

/// <summary>One player's poker progress.</summary>
public class PokerStatsDto
{
    // 0 means no hand has been shown down yet. BestHandCards is the cards of that hand,
    // space-joined into one string (for example "KS 6D 8D JS QS").
    public int BestHandRank { get; set; }
    /// <summary>
    /// The round whose showdown produced the best hand. It is nullable for a player who has none
    /// yet.
    /// </summary>
    public Guid? BestHandRoundId { get; set; }
    public string BestHandName { get; set; } = "";
    public string BestHandCards { get; set; } = "";
    // Lifetime counters.
    public long ShowdownsReached { get; set; }
    /// <summary>
    /// Counted per hand won, whether at showdown or because the others folded.
    /// </summary>
    public long HandsWon { get; set; }
}
