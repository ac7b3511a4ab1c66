/*
 * Settles one slot spin from reel stops. Spin draws one stop per reel, either from an
 * IRandomSource or from a SeededRandom built from a seed. Evaluate turns those stops into a
 * three-row window, reads every payline across it and collects the lines that pay. The private
 * constructor then totals the payout and marks the jackpot. ToLog keeps only the user, the bet and
 * the stops. Replay spins the seed again and demands that the logged stops match, and ToResult
 * renders the window and the wins as strings and DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Casino.Games.Random;
using Casino.Shared.Contracts;

namespace Casino.Games.Slots;

/// <summary>
/// Money paid back for one line of one spin: <see cref="Symbol"/> in <see cref="Count"/> reels in a row
/// along <see cref="Line"/>, worth <see cref="Payout"/> on the line bet.
/// </summary>
public sealed class SlotsLineWin
{
    /// <summary>
    /// Internal, so only Evaluate creates wins, and each win's payout is always multiplier × line
    /// bet.
    /// </summary>
    internal SlotsLineWin(int line, SlotSymbol symbol, int count, long multiplier, long payout)
    {
        Line = line;
        Symbol = symbol;
        Count = count;
        Multiplier = multiplier;
        Payout = payout;
    }

    /// <summary>An index into the rules' <see cref="SlotsRules.Lines"/>.</summary>
    public int Line { get; }
    public SlotSymbol Symbol { get; }
    public int Count { get; }
    public long Multiplier { get; }
    public long Payout { get; }
}

/// <summary>
/// One spin of the reels: the stops, the three symbols each reel shows, every line that paid, and
/// what that comes to. Nothing here consults a wallet or a clock.
/// </summary>
public sealed class SlotsSpin
{
    private readonly SlotSymbol[][] _window;

    private SlotsSpin(SlotsRules rules, long bet, int[] stops, SlotSymbol[][] window, List<SlotsLineWin> wins)
    {
        Rules = rules;
        Bet = bet;
        // This is the same division LineBet performs; Evaluate has already validated the bet
        // before this constructor runs.
        LineBet = bet / rules.Lines.Count;
        Stops = stops;
        _window = window;
        Wins = wins;
        Payout = wins.Sum(w => w.Payout);
        // The jackpot needs a paying entry whose length equals the reel count, because the win
        // records the length of the paytable entry and not the raw run.
        IsJackpot = wins.Any(w => w.Symbol == rules.JackpotSymbol && w.Count == rules.ReelCount);
    }

    public SlotsRules Rules { get; }
    public long Bet { get; }

    /// <summary>Per line; every pay is <c>LineBet × its multiplier</c>.</summary>
    public long LineBet { get; }

    public IReadOnlyList<int> Stops { get; }
    public IReadOnlyList<SlotsLineWin> Wins { get; }
    public long Payout { get; }

    /// <summary>What the player is up — positive is the win; a spin that paid nothing is negative.</summary>
    public long Net => Payout - Bet;

    /// <summary>The jackpot symbol down every reel.</summary>
    public bool IsJackpot { get; }

    /// <summary>The symbol on <paramref name="reel"/> in <paramref name="row"/> of the window.</summary>
    public SlotSymbol Symbol(int reel, int row) => _window[reel][row];

    /// <summary>A spin the machine has yet to make: one stop drawn per reel off the RNG, then settled.</summary>
    /// <remarks>The bet is in credits, checked here as it is in <see cref="SlotsRules.LineBet"/>.</remarks>
    public static SlotsSpin Spin(SlotsRules rules, IRandomSource random, long bet)
    {
        if (rules is null) throw new ArgumentNullException(nameof(rules));
        if (random is null) throw new ArgumentNullException(nameof(random));

        // Validates the bet before any draw, so a refused bet consumes nothing from the random
        // source; the line bet it returns is not needed here.
        rules.LineBet(bet);
        var stops = new int[rules.ReelCount];
        for (var reel = 0; reel < stops.Length; reel++)
            stops[reel] = random.Next(rules.Reels[reel].Count);

        return Evaluate(rules, stops, bet);
    }

    /// <summary>
    /// The same spin, reconstructed from a seed — what an auditor runs against the log and its stored seed.
    /// </summary>
    public static SlotsSpin Spin(SlotsRules rules, byte[] seed, long bet)
    {
        // Each call builds a fresh source from the seed, so the draws always start from the seed's
        // beginning, and the source is disposed when the spin returns.
        using var random = new SeededRandom(seed);
        return Spin(rules, random, bet);
    }

    /// <summary>
    /// The far half of <see cref="Spin(SlotsRules, Casino.Games.Random.IRandomSource, long)"/>: given the
    /// stops, what shows in the window and what it pays.
    /// </summary>
    public static SlotsSpin Evaluate(SlotsRules rules, IReadOnlyList<int> stops, long bet)
    {
        if (rules is null) throw new ArgumentNullException(nameof(rules));

        // The bet is checked before the stops, so a spin with both a bad bet and bad stops reports
        // the bet.
        var lineBet = rules.LineBet(bet);
        if (stops is null || stops.Count != rules.ReelCount)
            throw new GameRuleException($"A spin needs {rules.ReelCount} reel stops.");

        var window = new SlotSymbol[rules.ReelCount][];
        for (var reel = 0; reel < window.Length; reel++)
        {
            var table = rules.Reels[reel];
            // Stops from an outside caller are range-checked here, because those from Spin are not
            // the only input this method takes.
            if (stops[reel] < 0 || stops[reel] >= table.Count)
                throw new GameRuleException($"Reel {reel + 1} has no stop {stops[reel]} (0–{table.Count - 1}).");

            window[reel] = new SlotSymbol[SlotsRules.RowCount];
            for (var row = 0; row < SlotsRules.RowCount; row++)
                window[reel][row] = table[(stops[reel] + row - 1 + table.Count) % table.Count];
        }

        var wins = new List<SlotsLineWin>();
        // One buffer is reused for every line; LinePays reads it at once and SlotsLineWin keeps
        // only scalars, so one line's symbols never carry over into another's win.
        var line = new SlotSymbol[rules.ReelCount];
        for (var l = 0; l < rules.Lines.Count; l++)
        {
            for (var reel = 0; reel < line.Length; reel++)
                line[reel] = window[reel][rules.Lines[l][reel]];

            var multiplier = rules.LinePays(line, out var symbol, out var count);
            if (multiplier > 0)
                wins.Add(new SlotsLineWin(l, symbol, count, multiplier, checked(multiplier * lineBet)));
        }

        // Copying the stops means later changes to the caller's list cannot alter the settled
        // spin.
        return new SlotsSpin(rules, bet, stops.ToArray(), window, wins);
    }

    // ------------------------------------------------------------------
    // Persistence.

    /// <summary>Records the spin.</summary>
    public SlotsSpinLog ToLog(Guid userId) => new()
    {
        UserId = userId,
        Bet = Bet,
        Stops = Stops.ToList()
    };

    /// <summary>The spin's result, sent when it settles.</summary>
    public SlotsSpinResult ToResult(SlotsSpinLog log) => new()
    {
        Log = log,
        Reels = Enumerable.Range(0, Rules.ReelCount)
            .Select(reel => Enumerable.Range(0, SlotsRules.RowCount)
                .Select(row => Symbol(reel, row).ToString())
                .ToList())
            .ToList(),
        Wins = Wins.Select(w => new SlotsLineWinDto
        {
            Line = w.Line,
            Symbol = w.Symbol.ToString(),
            Count = w.Count,
            Multiplier = w.Multiplier,
            Payout = w.Payout
        }).ToList(),
        Payout = Payout,
        Jackpot = IsJackpot
    };

    /// <summary>
    /// Rebuild the spin recorded for a (seed, log) pair, refusing a log whose stops say the reels landed
    /// somewhere other than where the seed stops them.
    /// </summary>
    public static SlotsSpin Replay(SlotsRules rules, byte[] seed, SlotsSpinLog? log)
    {
        // A missing log is reported as a rule failure rather than a null reference.
        if (log is null)
            throw new GameRuleException("The spin log is missing.");

        // Reuses the logged bet, so a log with an invalid bet fails in LineBet with a
        // GameRuleException.
        var spin = Spin(rules, seed, log.Bet);
        // A log without stops fails this check too, and Describe prints it as "nothing".
        if (log.Stops is null || !log.Stops.SequenceEqual(spin.Stops))
            throw new GameRuleException(
                $"The reels stopped at {Describe(log.Stops)}, but this round's seed stops them at " +
                $"{Describe(spin.Stops)}.");

        return spin;
    }

    private static string Describe(IEnumerable<int>? stops) => stops is null ? "nothing" : string.Join(",", stops);
}
