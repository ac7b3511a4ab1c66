/*
 * Holds a payout multiplier as an exact fraction of non-negative numerator over positive
 * denominator and turns a stake into whole-credit winnings. Arithmetic is checked, so a product
 * too large for a long throws OverflowException rather than wrapping.
 */
using System;

namespace Casino.Games;

/// <summary>
/// A multiplier of the stake, kept as a fraction rather than a number: doubling a 10‑credit stake is
/// <c>(2, 1)</c> and stays whole, but a fractional ratio will not be a whole number of credits for every
/// stake. <see cref="Winnings"/> refuses the fractions that can't be paid.
/// </summary>
public readonly struct PayoutRatio : IEquatable<PayoutRatio>
{
    public PayoutRatio(long numerator, long denominator)
    {
        // Zero is allowed as the numerator, so a ratio may pay nothing at all.
        if (numerator < 0)
            throw new ArgumentOutOfRangeException(nameof(numerator), "Must not be negative.");
        // A positive denominator keeps every division and remainder below well defined and keeps
        // the sign of the ratio with the numerator.
        if (denominator <= 0)
            throw new ArgumentOutOfRangeException(nameof(denominator), "Must be positive.");

        Numerator = numerator;
        Denominator = denominator;
    }

    /// <summary>One to one.</summary>
    public static PayoutRatio EvenMoney => new(1, 1);

    public long Numerator { get; }
    public long Denominator { get; }

    /// <summary>True when a stake comes back whole rather than having to be rounded.</summary>
    public bool IsWholeFor(long unit) => unit * Numerator % Denominator == 0;

    /// <summary>The profit on a stake, in credits.</summary>
    /// <exception cref="InvalidOperationException">The stake doesn't come back in whole credits.</exception>
    public long Winnings(long stake)
    {
        if (stake < 0)
            throw new ArgumentOutOfRangeException(nameof(stake), "Must not be negative.");

        // At 3:2, a stake of 10 gives 30, and 30 / 2 pays 15; a stake of 15 gives 45, which leaves
        // a remainder of 1 and is refused below.
        var paid = checked(stake * Numerator);
        if (paid % Denominator != 0)
            throw new InvalidOperationException($"A stake of {stake} at {this} does not pay whole credits.");

        return paid / Denominator;
    }

    /// <summary>
    /// Cross-multiplying compares the fractions without dividing: 3:2 against 5:4 compares 3×4=12
    /// with 5×2=10, so the result is true.
    /// </summary>
    public bool IsGreaterThan(PayoutRatio other) =>
        checked(Numerator * other.Denominator > other.Numerator * Denominator);

    public override string ToString() => $"{Numerator}:{Denominator}";

    /// <summary>
    /// Fields are compared as stored and not reduced, so 2:2 and 1:1 count as different values.
    /// </summary>
    public bool Equals(PayoutRatio other) => Numerator == other.Numerator && Denominator == other.Denominator;
    public override bool Equals(object? obj) => obj is PayoutRatio other && Equals(other);
    public override int GetHashCode() => Numerator.GetHashCode() * 397 ^ Denominator.GetHashCode();
}
