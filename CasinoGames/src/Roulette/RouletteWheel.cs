/*
 * Describes the single-zero wheel: the colour of each of its 37 pockets and the order of the
 * numbers around it. It also turns a seed into one winning number.
 */
using System;
using System.Collections.Generic;
using Casino.Games.Random;

namespace Casino.Games.Roulette;

/// <summary>
/// The wheel itself: which pockets are red and which are black, and a single spin.
/// </summary>
public static class RouletteWheel
{
    public const int NumberCount = 37;

    /// <summary>
    /// Any pocket not listed here is black, except 0, which ColorOf reports as green.
    /// </summary>
    private static readonly HashSet<int> Reds = new() { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 };

    /// <summary>The numbers laid out around the edge of a single-zero wheel, starting at zero.</summary>
    public static IReadOnlyList<int> Order { get; } = new[]
    {
        0, 32, 15, 19, 4, 21, 2, 25, 17, 34, 6, 27, 13, 36, 11, 30, 8, 23, 10,
        5, 24, 16, 33, 1, 20, 14, 31, 9, 22, 18, 29, 7, 28, 12, 35, 3, 26,
    };

    public static RouletteColor ColorOf(int number)
    {
        // Rejects anything outside 0 to 36, so callers such as RouletteSpot.Build must pass only
        // wheel numbers.
        if (number < 0 || number >= NumberCount)
            throw new ArgumentOutOfRangeException(nameof(number), "The wheel has the numbers 0–36.");
        return number == 0 ? RouletteColor.Green : Reds.Contains(number) ? RouletteColor.Red : RouletteColor.Black;
    }

    /// <summary>Where the ball finally drops. Any of the 37 numbers can be the result.</summary>
    public static int Spin(byte[] seed)
    {
        // A fresh generator is made for each spin, so the result depends on the seed alone: the
        // same seed always lands on the same number.
        using var rng = new SeededRandom(seed);
        return rng.Next(NumberCount);
    }
}
