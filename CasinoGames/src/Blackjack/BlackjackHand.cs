/*
 * Holds one player hand's cards and flags; its value, bust and natural status are recomputed from
 * the cards on every read, so they always match the current cards. Only the round changes it,
 * through internal members: dealing and hitting add cards, a split moves the second card into a
 * new hand, and doubling, surrender and IsDone set flags that turn order and settlement read.
 */
using Casino.Games.Cards;

namespace Casino.Games.Blackjack;

/// <summary>A single hand at the table. Seats may hold several (after splits).</summary>
public sealed class BlackjackHand
{
    private readonly List<Card> _cards = [];

    internal BlackjackHand(long stake, bool isFromSplit, bool isSplitAces)
    {
        Stake = stake;
        IsFromSplit = isFromSplit;
        IsSplitAces = isSplitAces;
    }

    public IReadOnlyList<Card> Cards => _cards;

    /// <summary>The amount riding on this hand. Doubling doubles it.</summary>
    public long Stake { get; internal set; }

    /// <summary>True once the hand has been doubled; it receives exactly one more card.</summary>
    public bool IsDoubled { get; internal set; }

    /// <summary>True if surrendered; it settles for half its stake.</summary>
    public bool IsSurrendered { get; internal set; }

    /// <summary>True if produced by a split. Keeps a 10-Ace from paying as a natural.</summary>
    public bool IsFromSplit { get; internal set; }

    /// <summary>True if this hand came from splitting aces; under house rules it takes one card only.</summary>
    public bool IsSplitAces { get; internal set; }

    /// <summary>True once the player has finished acting on this hand.</summary>
    public bool IsDone { get; internal set; }

    /// <summary>
    /// Evaluated afresh on each access rather than cached, so callers that read Value several times
    /// pay for several evaluations.
    /// </summary>
    public HandValue Value => BlackjackScoring.Evaluate(_cards);
    public bool IsBust => Value.IsBust;

    /// <summary>An ace and a ten on the deal. Never true for a split hand.</summary>
    public bool IsNatural => BlackjackScoring.IsNatural(_cards, IsFromSplit);

    internal void Add(Card card) => _cards.Add(card);
    /// <summary>
    /// Needs at least two cards, or the index throws. Split uses it to move the second card into
    /// the new hand; this hand is left with one card and gets its second card when the turn
    /// advances.
    /// </summary>
    internal Card RemoveSecondCard()
    {
        Card card = _cards[1];
        _cards.RemoveAt(1);
        return card;
    }
}
