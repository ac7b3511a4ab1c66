/*
 * Turns each player's total contribution into pots ordered from the shallowest live level upward,
 * each with its amount, whether it was contested and the unfolded seats that can win it;
 * PokerHand.Finish pays each pot to the best hand among those seats.
 */
namespace Casino.Games.Poker;

/// <summary>One chip pool.</summary>
public sealed class PokerPot
{
	internal PokerPot(long amount, bool contested, IReadOnlyList<int> seats)
	{
		Amount = amount;
		Contested = contested;
		Seats = seats;
	}

	public long Amount { get; }
	/// <summary>Whether more than one player paid into it.</summary>
	public bool Contested { get; }
	/// <summary>The seats that can win it.</summary>
	public IReadOnlyList<int> Seats { get; }
}

/// <summary>
/// Carves up the side pots a hand's betting makes when someone goes all-in short.
///
/// <para>Each level collects from its contributors <b>capped at that level's depth</b>, folded or not — a fold
/// only takes a player out of a level's *eligibility*, never its chips. An all-in player is eligible only for
/// the levels at their depth, so chips a short stack couldn't cover (the uncalled overbet) fall out as their
/// own pot nobody else contests.</para>
/// </summary>
public static class PotCalculator
{
	public static IReadOnlyList<PokerPot> Split(IReadOnlyCollection<(int Seat, long Contributed, bool Folded)> players)
	{
		// Levels come only from players still in the hand, because a folded player's total never
		// limits what others can win.
		var levels = players.Where(p => !p.Folded).Select(p => p.Contributed).Distinct().OrderBy(b => b).ToList();
		var pots = new List<PokerPot>();
		long floor = 0;
		for (var i = 0; i < levels.Count; i++)
		{
			// Every chip a contributor put in counts; the contribution is capped at this level's depth.
			var level = i == levels.Count - 1 ? players.Max(p => p.Contributed) : levels[i];
			var eligible = players.Where(p => p.Contributed > floor).ToList();
			// E.g. A all-in for 100, B in for 300 and C folded after 200 give pots of 300 for A
			// and B and 300 for B alone, which add up to the 600 paid in.
			if (eligible.Count > 0)
				pots.Add(new(eligible.Sum(p => (p.Contributed < level ? p.Contributed : level) - floor), eligible.Count > 1,
					players.Where(p => !p.Folded && p.Contributed >= levels[i]).Select(p => p.Seat).ToList()));
			floor = level;
		}
		return pots;
	}
}
