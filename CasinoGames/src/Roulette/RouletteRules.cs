/*
 * Sets the per-spot stake limits, the bet unit and the spot count for a roulette round, and checks
 * whether adding to a player's existing stake stays inside them.
 */
namespace Casino.Games.Roulette;

/// <summary>
/// The fixed limits of a round of roulette.
/// </summary>
public sealed class RouletteRules
{
    /// <summary>Bets are multiples of this.</summary>
    public long BetUnit { get; init; } = 10;

    /// <summary>The most one player can have out on an outside spot.</summary>
    public long MaxOutsideBet { get; init; } = 5000;

    /// <summary>The most one player can have out on an inside spot.</summary>
    public long MaxInsideBet { get; init; } = 500;

    /// <summary>How many separate bets one player can have on the felt at once.</summary>
    public int MaxSpots { get; init; } = 30;

    /// <summary>
    /// Inside spots take the lower cap; with the defaults that is 500 against 5000.
    /// </summary>
    public long MaxBet(RouletteSpot spot) => spot.IsInside ? MaxInsideBet : MaxOutsideBet;

    /// <summary>
    /// Whether a player who already has <paramref name="already"/> out on <paramref name="spot"/> may
    /// add <paramref name="amount"/>.
    /// </summary>
    public bool CanAdd(RouletteSpot spot, long already, long amount) =>
        amount > 0 && amount % BetUnit == 0 && amount <= MaxBet(spot) - already;

    /// <summary>
    /// Check the limits before any of them settles rounds: a non-positive bet unit, a limit below one
    /// bet, or a spot count below one could not accept a single legal bet.
    /// </summary>
    public void Validate()
    {
        // Each limit must be able to hold at least one bet of BetUnit, or no legal bet could ever
        // be placed.
        if (!(BetUnit > 0 && MaxInsideBet >= BetUnit && MaxOutsideBet >= BetUnit) || MaxSpots < 1)
        {
            throw new System.ArgumentException(
                "Invalid roulette rules: limits must allow at least one bet of BetUnit.");
        }
    }

    /// <summary>
    /// One shared instance with the default limits; nothing here validates it.
    /// </summary>
    public static RouletteRules Default { get; } = new();
}
