/*
 * Names the round's phases, the actions a seat may take and how a hand settled, and scores a
 * hand: aces count eleven while that doesn't bust the hand, face cards count ten.
 */
using Casino.Games.Cards;

namespace Casino.Games.Blackjack;

/// <summary>The steps of a round, in the order they come.</summary>
public enum BlackjackPhase
{
    Betting,
    Insurance,
    PlayerTurns,
    DealerTurn,
    Complete
}

/// <summary>What a seat may do; the round ORs together the legal ones.</summary>
[Flags]
public enum BlackjackActions
{
    None = 0,
    Hit = 1,
    Stand = 2,
    Double = 4,
    Split = 8,
    Surrender = 16,
    Insurance = 32
}

/// <summary>How a hand settled. The names travel as strings in results.</summary>
public enum BlackjackOutcome
{
    Win,
    Loss,
    Push,
    Blackjack,
    Surrender
}

/// <summary>A hand's total; a bust keeps its real total.</summary>
public readonly record struct HandValue(int Total, bool IsSoft)
{
    public bool IsBust => Total > 21;
}

public static class BlackjackScoring
{
    public static HandValue Evaluate(IReadOnlyList<Card> cards)
    {
        var total = 0;
        var hasAce = false;
        foreach (Card card in cards)
        {
            total += card.Rank switch { Rank.Ace => 1, >= Rank.Ten => 10, var r => (int)r };
            hasAce |= card.Rank == Rank.Ace;
        }
        // Only one ace can ever count eleven: two would make 22.
        return hasAce && total + 10 <= 21 ? new HandValue(total + 10, true) : new HandValue(total, false);
    }

    /// <summary>Twenty-one on the first two cards; a split hand never counts.</summary>
    public static bool IsNatural(IReadOnlyList<Card> cards, bool isFromSplit) =>
        !isFromSplit && cards.Count == 2 && Evaluate(cards).Total == 21;
}
