/*
 * Holds the slots spin log sent at settlement: reel stops, the spinning player and the stake. The
 * spin result returns the visible symbols per reel, the total payout, a jackpot flag and the
 * per-line wins, and echoes the log it replayed.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

/// <summary>The replayable log of a slots spin: part of POST /v1/games/rounds/settle's request.</summary>
public class SlotsSpinLog
{
    /// <summary>
    /// One stop index per reel, and SlotsSpinResult.Reels shows the symbols each stop reveals.
    /// </summary>
    public List<int> Stops { get; set; } = new();  // the reel stop indices
    public Guid UserId { get; set; }               // the spinning player
    public long Bet { get; set; }                  // the spin's stake
}

/// <summary>What a settled slots spin produced.</summary>
public class SlotsSpinResult
{
    public List<List<string>> Reels { get; set; } = new();   // the visible symbols per reel
    /// <summary>
    /// Sums the Payout of every entry in Wins.
    /// </summary>
    public long Payout { get; set; }                         // the spin's total payout
    public bool Jackpot { get; set; }
    public List<SlotsLineWinDto> Wins { get; set; } = new();
    /// <summary>
    /// A copy of the log sent in SettleRoundRequest.Slots.
    /// </summary>
    public SlotsSpinLog Log { get; set; } = new();           // the log that was replayed
}

public class SlotsLineWinDto
{
    public int Line { get; set; }       // the payout-line index
    public string Symbol { get; set; } = ""; // the line's payout symbol code
    public int Count { get; set; }      // the payout run length
    public long Multiplier { get; set; }
    public long Payout { get; set; }
}
