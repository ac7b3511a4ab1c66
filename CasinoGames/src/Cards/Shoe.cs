/*
 * Builds a shoe from deckCount copies of the standard deck, shuffles it with one swap pass driven
 * by the injected random source, and deals from an index that only moves forward. The penetration
 * percent sets a cut index; NeedsShuffle turns true once dealing reaches it, but Draw still works
 * until the array is exhausted. Shuffle reorders the whole array and resets dealing to the top.
 */
using Casino.Games.Random;

namespace Casino.Games.Cards;

/// <summary>A shuffled shoe of one or more standard decks, dealt card by card.</summary>
public sealed class Shoe : ICardSource
{
    private readonly IRandomSource _random;
    private readonly Card[] _cards;
    private readonly int _cutIndex;
    private int _next;

    /// <summary>Shoes are shuffled on construction, so a seed alone reproduces the entire shoe.</summary>
    public Shoe(int deckCount, IRandomSource random, int penetrationPercent = 75)
    {
        if (deckCount < 1) throw new ArgumentOutOfRangeException(nameof(deckCount), "Need at least one deck.");
        if (penetrationPercent is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(penetrationPercent), "Must be 1–100.");
        _random = random ?? throw new ArgumentNullException(nameof(random));

        IReadOnlyList<Card> standard = Deck.Standard();
        _cards = new Card[deckCount * standard.Count];
        // Copies repeat the standard order deck after deck, so the array is fully ordered until
        // the shuffle below.
        for (var i = 0; i < _cards.Length; i++) _cards[i] = standard[i % standard.Count];

        DeckCount = deckCount;
        // Integer division rounds down; for example, 312 cards at 75 percent gives 312 * 75 / 100
        // = 234, so NeedsShuffle turns true after 234 draws.
        _cutIndex = _cards.Length * penetrationPercent / 100;
        Shuffle();
    }

    public int DeckCount { get; }
    public int Count => _cards.Length;
    public int Remaining => _cards.Length - _next;
    public bool NeedsShuffle => _next >= _cutIndex;

    public void Shuffle()
    {
        for (var i = _cards.Length - 1; i > 0; i--)
        {
            // The final order depends only on the sequence of values Next returns, so replaying
            // the same random sequence reproduces the same shoe.
            var j = _random.Next(i + 1);
            (_cards[i], _cards[j]) = (_cards[j], _cards[i]);
        }
        _next = 0;
    }

    public Card Draw()
    {
        if (_next >= _cards.Length) throw new InvalidOperationException("The shoe is empty.");
        return _cards[_next++];
    }

    /// <summary>
    /// Returns a view over the live array, not a copy, so a later Shuffle changes what it shows.
    /// </summary>
    public IReadOnlyList<Card> PeekRemaining() => new ArraySegment<Card>(_cards, _next, Remaining);
}
