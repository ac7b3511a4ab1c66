/*
 * Holds one slot variant's reel strips, payline shapes, paytable and bet limits, which SlotsSpin
 * reads when it settles a spin. Validate checks that these settings agree with one another.
 * LineBet refuses a bet outside the limits and splits an accepted one evenly over the lines.
 * LinePays scores one line's symbols against the paytable. The init-only properties let a variant
 * override any default, and then Validate should be run on it before spins are settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Casino.Games.Slots;

/// <summary>
/// The fixed settings of one variant of the game: reels, paylines, paytable and bet limits. Every
/// number the game's settlement depends on lives here.
/// </summary>
public sealed class SlotsRules
{
    /// <summary>The playing field's height in symbols — always three, the window the player watches.</summary>
    public const int RowCount = 3;

    /// <summary>How many reels the game has.</summary>
    public int ReelCount => Reels.Count;

    /// <summary>
    /// The reel tables, one per reel. A reel must be at least <see cref="RowCount"/> symbols, because
    /// the window is that tall: a short reel would show its own symbols twice over on one spin.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<SlotSymbol>> Reels { get; init; } =
    [
        [
            SlotSymbol.Orange, SlotSymbol.Bell, SlotSymbol.Lemon, SlotSymbol.Bell, SlotSymbol.Orange,
            SlotSymbol.Lemon, SlotSymbol.Bar, SlotSymbol.Orange, SlotSymbol.Bell, SlotSymbol.Orange,
            SlotSymbol.Plum, SlotSymbol.Orange, SlotSymbol.Lemon, SlotSymbol.Cherry, SlotSymbol.Plum,
            SlotSymbol.Orange, SlotSymbol.Lemon, SlotSymbol.Cherry, SlotSymbol.Lemon, SlotSymbol.Plum,
            SlotSymbol.Cherry, SlotSymbol.Seven, SlotSymbol.Lemon, SlotSymbol.Bell, SlotSymbol.Bar,
            SlotSymbol.Plum, SlotSymbol.Orange, SlotSymbol.Lemon
        ],
        [
            SlotSymbol.Plum, SlotSymbol.Lemon, SlotSymbol.Cherry, SlotSymbol.Orange, SlotSymbol.Cherry,
            SlotSymbol.Bar, SlotSymbol.Bell, SlotSymbol.Orange, SlotSymbol.Cherry, SlotSymbol.Orange,
            SlotSymbol.Plum, SlotSymbol.Lemon, SlotSymbol.Orange, SlotSymbol.Plum, SlotSymbol.Cherry,
            SlotSymbol.Lemon, SlotSymbol.Bell, SlotSymbol.Cherry, SlotSymbol.Orange, SlotSymbol.Cherry,
            SlotSymbol.Lemon, SlotSymbol.Bell, SlotSymbol.Cherry, SlotSymbol.Seven, SlotSymbol.Bell,
            SlotSymbol.Lemon, SlotSymbol.Bar, SlotSymbol.Orange
        ],
        [
            SlotSymbol.Bell, SlotSymbol.Cherry, SlotSymbol.Lemon, SlotSymbol.Cherry, SlotSymbol.Lemon,
            SlotSymbol.Orange, SlotSymbol.Cherry, SlotSymbol.Plum, SlotSymbol.Cherry, SlotSymbol.Plum,
            SlotSymbol.Cherry, SlotSymbol.Lemon, SlotSymbol.Cherry, SlotSymbol.Orange, SlotSymbol.Bar,
            SlotSymbol.Cherry, SlotSymbol.Plum, SlotSymbol.Cherry, SlotSymbol.Lemon, SlotSymbol.Plum,
            SlotSymbol.Orange, SlotSymbol.Cherry, SlotSymbol.Seven, SlotSymbol.Plum, SlotSymbol.Bar,
            SlotSymbol.Bell, SlotSymbol.Lemon, SlotSymbol.Cherry
        ]
    ];

    /// <summary>
    /// The payline shapes: each line is one row per reel, in reel order, 0 being the top row.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<int>> Lines { get; init; } =
    [
        [1, 1, 1], // Centre.
        [0, 0, 0], // Top.
        [2, 2, 2], // Bottom.
        [0, 1, 2], // Diagonal, top to bottom.
        [2, 1, 0]  // Diagonal, bottom to top.
    ];

    /// <summary>The matching symbols in a run, and what they pay per credit of line bet.</summary>
    public IReadOnlyList<SlotsPay> Pays { get; init; } =
    [
        new(SlotSymbol.Seven, 3, 1000),
        new(SlotSymbol.Bar, 3, 200),
        new(SlotSymbol.Bell, 3, 80),
        new(SlotSymbol.Plum, 3, 40),
        new(SlotSymbol.Orange, 3, 25),
        new(SlotSymbol.Lemon, 3, 15),
        new(SlotSymbol.Cherry, 3, 10),
        new(SlotSymbol.Cherry, 2, 5),
        new(SlotSymbol.Cherry, 1, 2)
    ];

    /// <summary>The symbol that, run across every reel, makes the jackpot.</summary>
    public SlotSymbol JackpotSymbol { get; init; } = SlotSymbol.Seven;

    /// <summary>
    /// The bet's smallest unit: bets are multiples of this, as <see cref="IsValidBet"/> checks.
    /// </summary>
    public long BetUnit { get; init; } = 10;

    /// <summary>The smallest bet a spin accepts.</summary>
    public long MinBet { get; init; } = 10;

    /// <summary>The largest bet a spin accepts.</summary>
    public long MaxBet { get; init; } = 1000;

    /// <summary>
    /// This is one shared instance built from the initializers above; nothing in this class calls
    /// Validate on it.
    /// </summary>
    public static SlotsRules Default { get; } = new();

    /// <summary>
    /// Check what <see cref="Reels"/>, <see cref="Lines"/>, and <see cref="Pays"/> jointly promise before
    /// any of it is trusted: a line reaching past the last reel, a pay that needs more reels than there
    /// are, or a limit that cuts across the bet unit must fail fast rather than index out of range while
    /// settling a spin.
    /// </summary>
    public void Validate()
    {
        // Without a reel there is no first symbol for LinePays to read.
        Require(Reels.Count >= 1, "There must be at least one reel.");
        // The window shows three consecutive symbols per reel, so a shorter strip would repeat a
        // symbol inside one column.
        Require(Reels.All(r => r.Count >= RowCount), $"Every reel needs at least {RowCount} symbols.");
        Require(Lines.Count >= 1, "There must be at least one line.");
        // Each line is used as a row index for every reel in turn, so its length must equal the
        // reel count and every entry must fall in 0–2.
        Require(Lines.All(l => l.Count == Reels.Count && l.All(row => row is >= 0 and < RowCount)),
            $"Every line needs one row (0–{RowCount - 1}) per reel.");
        // A run can never be longer than the reel count, so an entry needing more reels could
        // never pay.
        Require(Pays.Count >= 1 && Pays.All(p => p.Count <= Reels.Count),
            "Pays must not be empty and can't need more symbols than there are reels.");
        // Entries are keyed by (Symbol, Count) only, so two entries differing just in multiplier
        // are refused here rather than leaving LinePays to keep the first one it meets.
        Require(Pays.Select(p => (p.Symbol, p.Count)).Distinct().Count() == Pays.Count, "Pays must not repeat.");
        Require(BetUnit > 0, "BetUnit must be positive.");
        // Any multiple of BetUnit then divides exactly by the line count; with the defaults 10 % 5
        // = 0, so a bet of 10 gives 2 per line.
        Require(BetUnit % Lines.Count == 0,
            "BetUnit must split evenly over the lines.");
        // Every legal bet is a multiple of BetUnit, so the limits must be as well, or the bound
        // itself could not be bet.
        Require(MinBet > 0 && MinBet % BetUnit == 0,
            "MinBet must be a positive multiple of BetUnit.");
        // The same rule keeps MaxBet reachable, and MaxBet ≥ MinBet keeps the range of legal bets
        // from being empty.
        Require(MaxBet >= MinBet && MaxBet % BetUnit == 0,
            "MaxBet must be >= MinBet and a multiple of BetUnit.");
    }

    /// <summary>
    /// Throws ArgumentException rather than GameRuleException, because bad settings are the
    /// server's fault and not a player's.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new ArgumentException($"Invalid slots rules: {message}");
    }

    /// <summary>The bet on each line, once the bet is checked to be one a spin accepts.</summary>
    public long LineBet(long bet)
    {
        // An invalid bet from a client becomes a GameRuleException, so callers can tell it apart
        // from a server fault.
        if (!IsValidBet(bet))
            throw new GameRuleException($"Bets are {MinBet}–{MaxBet} in steps of {BetUnit}; {bet} isn't one.");

        // The division is exact here, because IsValidBet has required the bet to be a multiple of
        // the line count; 100 over 5 lines gives 20.
        return bet / Lines.Count;
    }

    /// <summary>Whether a bet is one a spin accepts — within the limits and a whole number of lines' bet.</summary>
    public bool IsValidBet(long amount) =>
        amount >= MinBet && amount <= MaxBet && amount % BetUnit == 0 && amount % Lines.Count == 0;

    /// <summary>
    /// The multiplier a line pays, and the symbol and length it paid for. The symbols are the line read
    /// from its start, so the first breaks the run; the longest entry in <see cref="Pays"/> the run
    /// reaches is the one that pays.
    /// </summary>
    public long LinePays(IReadOnlyList<SlotSymbol> symbols, out SlotSymbol symbol, out int count)
    {
        // The first symbol sets the run's symbol, and it is reported even when nothing pays.
        symbol = symbols[0];
        var run = 1;
        // Counts the matches from the first reel on: Cherry, Cherry, Lemon stops the count at 2.
        while (run < symbols.Count && symbols[run] == symbol)
            run++;

        SlotsPay? best = null;
        foreach (var pay in Pays)
        {
            // Keeps the longest entry the run reaches; for a Cherry run of 2 the defaults offer 3
            // (too long), 2 and 1, so the entry of length 2 pays 5.
            if (pay.Symbol == symbol && pay.Count <= run && (best is null || pay.Count > best.Count))
                best = pay;
        }

        // When no entry matches, both the count and the multiplier are 0, and the caller records
        // no win for the line.
        count = best?.Count ?? 0;
        return best?.Multiplier ?? 0;
    }
}
