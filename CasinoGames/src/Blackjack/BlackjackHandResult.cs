/*
 * Freezes a settled hand's figures at settlement time: cards, total, stake, flags, outcome, the
 * payout ratio used, and the credits returned. Payout includes the stake, so Net is the hand's
 * profit or loss; for example, stake 10 and a push give payout 10 and net 0, a loss gives payout 0
 * and net -10, and a surrender gives payout 5 and net -5.
 */
using Casino.Games.Cards;

namespace Casino.Games.Blackjack;

/// <summary>The settled result of one hand.</summary>
public sealed class BlackjackHandResult
{
    internal BlackjackHandResult(
        int seat, int handIndex, BlackjackHand hand, BlackjackOutcome outcome, PayoutRatio? pays, long payout)
    {
        Seat = seat;
        HandIndex = handIndex;
        // Holds the hand's own card list rather than a copy; the hand takes no more cards once the
        // round is complete.
        Cards = hand.Cards;
        Stake = hand.Stake;
        IsDoubled = hand.IsDoubled;
        IsFromSplit = hand.IsFromSplit;
        IsNatural = hand.IsNatural;
        IsBust = hand.IsBust;
        // Read once here, so Total reflects the cards at settlement.
        Total = hand.Value.Total;
        Outcome = outcome;
        // Null for losses, pushes and surrenders; set for wins and naturals.
        Pays = pays;
        Payout = payout;
    }

    public int Seat { get; }
    public int HandIndex { get; }
    public IReadOnlyList<Card> Cards { get; }
    public int Total { get; }
    public long Stake { get; }
    public bool IsDoubled { get; }
    public bool IsFromSplit { get; }
    public bool IsNatural { get; }
    public bool IsBust { get; }
    public BlackjackOutcome Outcome { get; }

    /// <summary>How the hand won, so a verifying client can name an odds-schedule bonus.</summary>
    public PayoutRatio? Pays { get; }

    /// <summary>
    /// True for a win that paid more than even money on its own stake — an odds-schedule bonus.
    /// </summary>
    public bool IsCardCountBonus => Outcome == BlackjackOutcome.Win && Pays is { } p && p.IsGreaterThan(PayoutRatio.EvenMoney);

    /// <summary>Credits returned to the player, including the stake itself.</summary>
    public long Payout { get; }

    /// <summary>Profit or loss for the hand.</summary>
    public long Net => Payout - Stake;
}
