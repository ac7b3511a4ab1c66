/*
 * Groups a seat's number, base bet, insurance and hands. The constructor always creates the first
 * hand, staked at the bet; the round inserts split hands into HandList, which Hands exposes
 * read-only.
 */
namespace Casino.Games.Blackjack;

/// <summary>One seat at the table: its own base bet and one or more hands.</summary>
public sealed class BlackjackSeat
{
    internal List<BlackjackHand> HandList { get; } = [];

    internal BlackjackSeat(int number, long bet)
    {
        Number = number;
        Bet = bet;
        // The first hand is never from a split, so only it can be a natural.
        HandList.Add(new BlackjackHand(bet, isFromSplit: false, isSplitAces: false));
    }

    public int Number { get; }

    /// <summary>The original stake for this seat. Doubling affects its hands' stakes, not this.</summary>
    public long Bet { get; }

    /// <summary>The insurance side bet; half the original bet. Lost if the dealer has no blackjack.</summary>
    public long Insurance { get; internal set; }

    /// <summary>Payout on the insurance side bet (zero unless the dealer has blackjack).</summary>
    public long InsurancePayout { get; internal set; }
    public IReadOnlyList<BlackjackHand> Hands => HandList;
}
