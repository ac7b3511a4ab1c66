/*
 * Scores exactly five cards: the category from bit 20 up and, below it, the five ranks that break
 * ties, four bits each, most significant first. Cards are grouped by rank, larger groups first and
 * higher ranks first within a size, which is also the order the cards are listed in.
 */
using System.Collections.Generic;
using System.Linq;
using Casino.Games.Cards;

namespace Casino.Games.Poker;

public static partial class HandEvaluator
{
    /// <summary>Scores five cards; when <paramref name="ordered"/> is given it receives them in
    /// significance order.</summary>
    public static int Evaluate(Card[] five, List<Card>? ordered)
    {
        List<Card> cards = five.GroupBy(c => c.Rank)
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key)
            .SelectMany(g => g).ToList();
        var counts = five.GroupBy(c => c.Rank).Select(g => g.Count()).OrderByDescending(n => n).ToList();
        var flush = five.All(c => c.Suit == five[0].Suit);
        var straight = counts.Count == 5 && cards[0].Rank - cards[4].Rank == 4;

        // The wheel, A-2-3-4-5, is a five-high straight: the ace goes to the end.
        if (counts.Count == 5 && cards[0].Rank == Rank.Ace && cards[1].Rank == Rank.Five)
        {
            straight = true;
            cards.Add(cards[0]);
            cards.RemoveAt(0);
        }

        PokerCategory category = (straight, flush, counts[0], counts[1]) switch
        {
            (true, true, _, _) => PokerCategory.StraightFlush,
            (_, _, 4, _) => PokerCategory.FourOfAKind,
            (_, _, 3, 2) => PokerCategory.FullHouse,
            (_, true, _, _) => PokerCategory.Flush,
            (true, _, _, _) => PokerCategory.Straight,
            (_, _, 3, _) => PokerCategory.ThreeOfAKind,
            (_, _, 2, 2) => PokerCategory.TwoPair,
            (_, _, 2, _) => PokerCategory.Pair,
            _ => PokerCategory.HighCard,
        };

        var rank = (int)category;
        foreach (Card card in cards)
            rank = rank << 4 | (straight && card.Rank == Rank.Ace && cards[0].Rank == Rank.Five ? 1 : (int)card.Rank);
        ordered?.AddRange(cards);
        return rank;
    }
}
