/*
 * The random numbers a game draws on; SeededRandom gives them from a seed so a round replays.
 */
namespace Casino.Games.Random;

/// <summary>A source of uniform whole numbers.</summary>
public interface IRandomSource
{
    /// <summary>A number from 0 up to, but not including, <paramref name="maxExclusive"/>.</summary>
    int Next(int maxExclusive);
}
