/*
 * Builds the full list of roulette bets once, in a fixed order, and indexes them by code for
 * lookup. Each bet gets a position index, a code, a kind and the numbers it covers. An inside
 * bet's code is its numbers joined with hyphens, such as "0-1" or "17". An outside bet gets a name
 * such as "dozen2" or "red". The payout of any bet follows only from how many numbers it covers,
 * so no separate odds table is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Casino.Games.Roulette;

/// <summary>
/// Every bet that can be placed on the roulette table — all 157 of them. Each
/// bet has a <c>Code</c> that names it, the list of numbers it covers, and the
/// odds it pays at.
/// </summary>
public sealed class RouletteSpot
{
    /// <summary>
    /// Spots is declared first, so Build has already run when ByCode is made from it. ToDictionary
    /// would throw if two bets ever shared a code.
    /// </summary>
    private static readonly List<RouletteSpot> Spots = Build();
    private static readonly Dictionary<string, RouletteSpot> ByCode = Spots.ToDictionary(s => s.Code);

    private RouletteSpot(int index, string code, RouletteBetKind kind, int[] numbers)
    {
        Index = index;
        Code = code;
        Kind = kind;
        Numbers = numbers;
    }

    public static IReadOnlyList<RouletteSpot> All => Spots;

    /// <summary>
    /// Index is the bet's position in All, so reordering the Add calls in Build shifts every later
    /// index.
    /// </summary>
    public int Index { get; }
    public string Code { get; }
    public RouletteBetKind Kind { get; }
    public IReadOnlyList<int> Numbers { get; }

    /// <summary>True for every bet made on the numbers themselves — straight, split,
    /// street, corner and six line — as opposed to the bets made on the outside of the table.</summary>
    public bool IsInside => Kind <= RouletteBetKind.SixLine;

    /// <summary>
    /// Integer division of 36 by the count gives the odds: 1 number pays 35, 2 pay 17, 3 pay 11, 4
    /// pay 8, 6 pay 5, 12 pay 2 and 18 pay 1.
    /// </summary>
    public int PaysToOne => 36 / Numbers.Count - 1;

    /// <summary>
    /// The result includes the stake, so 10 on a split that hits returns 10 × 18 = 180, and a miss
    /// returns 0. The checked multiply throws OverflowException rather than wrapping.
    /// </summary>
    public long Payout(int number, long amount) =>
        Numbers.Contains(number) ? checked(amount * (PaysToOne + 1)) : 0;

    public static bool TryGet(string code, out RouletteSpot spot)
    {
        // A null code returns false here instead of reaching the dictionary, which throws on null
        // keys.
        spot = null;
        return code != null && ByCode.TryGetValue(code, out spot);
    }

    public static RouletteSpot Get(string code) =>
        TryGet(code, out var spot) ? spot : throw new GameRuleException($"There is no roulette bet '{code}'.");

    private static List<RouletteSpot> Build()
    {
        var list = new List<RouletteSpot>();
        void Add(RouletteBetKind kind, int[] numbers) =>
            list.Add(new RouletteSpot(list.Count, string.Join("-", numbers), kind, numbers));
        void AddNamed(string code, RouletteBetKind kind, Func<int, bool> wins) =>
            list.Add(new RouletteSpot(list.Count, code, kind, Enumerable.Range(1, 36).Where(wins).ToArray()));

        // The numbers themselves
        for (var n = 0; n <= 36; n++) Add(RouletteBetKind.Straight, new[] { n });

        // The bets that include zero, then the bets on numbers next to each other
        Add(RouletteBetKind.Split, new[] { 0, 1 });
        Add(RouletteBetKind.Split, new[] { 0, 2 });
        Add(RouletteBetKind.Split, new[] { 0, 3 });
        Add(RouletteBetKind.Street, new[] { 0, 1, 2 });
        Add(RouletteBetKind.Street, new[] { 0, 2, 3 });
        Add(RouletteBetKind.Corner, new[] { 0, 1, 2, 3 });

        for (var row = 1; row <= 34; row += 3)
        {
            Add(RouletteBetKind.Split, new[] { row, row + 1 });
            Add(RouletteBetKind.Split, new[] { row + 1, row + 2 });
            Add(RouletteBetKind.Street, new[] { row, row + 1, row + 2 });
            // Row 34 is the last row, so there is nothing above it to pair with for vertical
            // splits, corners or six lines.
            if (row == 34) break;

            for (var n = row; n < row + 3; n++) Add(RouletteBetKind.Split, new[] { n, n + 3 });
            Add(RouletteBetKind.Corner, new[] { row, row + 1, row + 3, row + 4 });
            Add(RouletteBetKind.Corner, new[] { row + 1, row + 2, row + 4, row + 5 });
            Add(RouletteBetKind.SixLine, new[] { row, row + 1, row + 2, row + 3, row + 4, row + 5 });
        }

        // The bets made on the outside of the table
        for (var third = 1; third <= 3; third++)
        {
            // Column 1 is 1, 4, 7 … 34 and dozen 2 is 13 to 24. Both, like every named bet, are
            // tested only against 1 to 36, so no outside bet covers zero.
            AddNamed($"column{third}", RouletteBetKind.Column, n => (n - 1) % 3 == third - 1);
            AddNamed($"dozen{third}", RouletteBetKind.Dozen, n => (n - 1) / 12 == third - 1);
        }
        AddNamed("low", RouletteBetKind.EvenMoney, n => n <= 18);
        AddNamed("even", RouletteBetKind.EvenMoney, n => n % 2 == 0);
        AddNamed("red", RouletteBetKind.EvenMoney, n => RouletteWheel.ColorOf(n) == RouletteColor.Red);
        AddNamed("black", RouletteBetKind.EvenMoney, n => RouletteWheel.ColorOf(n) == RouletteColor.Black);
        AddNamed("odd", RouletteBetKind.EvenMoney, n => n % 2 == 1);
        AddNamed("high", RouletteBetKind.EvenMoney, n => n >= 19);

        return list;
    }

    public override string ToString() => Code;
}
