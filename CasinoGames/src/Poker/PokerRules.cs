/*
 * Holds a table's seat count and chip sizes, turns a balance into a legal buy-in and rejects
 * settings that can't be played; PokerHand reads these values when it checks seats and prices
 * moves.
 */
namespace Casino.Games.Poker;

/// <summary>
/// The economics of a poker table — the blind sizes, the betting unit and how deep a
/// stack may be.
/// </summary>
/// <remarks>
/// <para>Blinds and stacks move in whole multiples of <see cref="BetUnit"/>, and raises are made in steps of it.</para>
/// <para>Raises may be any size from the last raise (at least one <see cref="BigBlind"/>) up to all-in.</para>
/// </remarks>
public sealed class PokerRules
{
	/// <summary>How many seats the table has.</summary>
	public int SeatCount { get; init; } = 8;
	public long SmallBlind { get; init; } = 10;
	public long BigBlind { get; init; } = 20;
	/// <summary>A player buys in with at most this many chips, however deep they are.</summary>
	public long MaxStack { get; init; } = 2000;
	/// <summary>The smallest chip worth handling: blinds, bets, raises and stacks all move in multiples of it.</summary>
	public long BetUnit { get; init; } = 10;

	/// <summary>How much a buy-in allows: the balance up to <see cref="MaxStack"/>, rounded down to whole units.</summary>
	public long StackFor(long balance) => Math.Max(0, Math.Min(balance, MaxStack)) / BetUnit * BetUnit;

	/// <summary>Throws if the rules can't be played with — a bug in configuration, not in play.</summary>
	public void Validate()
	{
		// BetUnit is tested before any modulo, so the short-circuiting || never divides by zero.
		if (SeatCount is < 2 or > 10 || BetUnit <= 0
			|| SmallBlind <= 0 || BigBlind < SmallBlind || MaxStack < BigBlind
			|| SmallBlind % BetUnit != 0 || BigBlind % BetUnit != 0 || MaxStack % BetUnit != 0)
			throw new ArgumentException("Invalid poker rules: blinds and stacks must be multiples of BetUnit that fit together.");
	}

	/// <summary>What every table here plays with.</summary>
	public static PokerRules Default { get; } = new();
}
