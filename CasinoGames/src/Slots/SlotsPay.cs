/*
 * Holds one paytable entry, a symbol and a run length paired with a multiplier of the line bet,
 * and rejects zero or negative lengths and multipliers at construction.
 */
using System;

namespace Casino.Games.Slots;

/// <summary>One entry in the paytable: <see cref="Count"/> of <see cref="Symbol"/> in a row.</summary>
public sealed class SlotsPay
{
    public SlotsPay(SlotSymbol symbol, int count, long multiplier)
    {
        // A run is counted from the first reel, so one symbol is the shortest run there can be.
        if (count < 1)
            throw new ArgumentOutOfRangeException(nameof(count), "Must be at least 1.");
        if (multiplier <= 0)
            throw new ArgumentOutOfRangeException(nameof(multiplier), "Must be positive.");

        Symbol = symbol;
        Count = count;
        Multiplier = multiplier;
    }

    public SlotSymbol Symbol { get; }
    public int Count { get; }

    /// <summary>Paid as <c>bet ÷ lines × Multiplier</c>, so only win *lines* pay and unwon ones cost nothing.</summary>
    public long Multiplier { get; }
}
