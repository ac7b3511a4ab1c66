/*
 * Holds the dealer's cards in deal order, so index 0 is the up card and index 1 the hole card. Its
 * value and natural check use the same scoring as player hands, with isFromSplit always false.
 */
using Casino.Games.Cards;

namespace Casino.Games.Blackjack;

/// <summary>The dealer's hand. Individual seats have no say in how it plays out.</summary>
public sealed class BlackjackDealerHand
{
    private readonly List<Card> _cards = [];

    public IReadOnlyList<Card> Cards => _cards;

    /// <summary>False until every player has finished; the hole card is face down before then.</summary>
    public bool IsHoleCardRevealed { get; internal set; }

    public Card? UpCard => _cards.Count > 0 ? _cards[0] : null;

    /// <summary>What the table may see — just the up card until the deal ends.</summary>
    public IReadOnlyList<Card> VisibleCards => IsHoleCardRevealed || _cards.Count < 2 ? _cards : [_cards[0]];

    public HandValue Value => BlackjackScoring.Evaluate(_cards);

    /// <summary>The dealer's two cards already make twenty-one before it draws anything.</summary>
    public bool IsNatural => BlackjackScoring.IsNatural(_cards, isFromSplit: false);

    internal void Add(Card card) => _cards.Add(card);
}
