/*
 * Best scores every five-card choice from the given cards and keeps the highest. It then scores
 * the winning choice once more to collect its cards in order for PokerHandValue.
 */
using System;
using System.Collections.Generic;
using Casino.Games.Cards;

namespace Casino.Games.Poker;

/// <summary>
/// Finds the best five cards out of five to seven, and scores the result as a
/// single number where "higher is stronger".
///
/// With at most seven cards it simply tries every five-card subset — twenty-one
/// of them at the most.
/// </summary>
public static partial class HandEvaluator
{
    public static PokerHandValue Best(IReadOnlyList<Card> cards)
    {
        if (cards == null || cards.Count < 5 || cards.Count > 7)
            throw new ArgumentException("A poker hand is made from five to seven cards.", nameof(cards));

        var five = new Card[5];
        var bestRank = -1;
        var bestMask = 0;

        // Every bit pattern over the cards is tried, and Fill discards those without exactly five
        // bits set. With seven cards that is 128 patterns, of which 21 are scored.
        for (var mask = 0; mask < 1 << cards.Count; mask++)
        {
            if (!Fill(cards, mask, five)) continue;
            // No list is passed during the search; only the final call below asks for the ordered
            // cards.
            var rank = Evaluate(five, null);
            // Strictly greater keeps the first of several equally scored choices, which changes
            // nothing since their ranks are equal.
            if (rank > bestRank)
            {
                bestRank = rank;
                bestMask = mask;
            }
        }

        // The buffer still holds the last pattern tried, so the winning cards are put back before
        // the final scoring.
        Fill(cards, bestMask, five);
        var ordered = new List<Card>(5);
        return new PokerHandValue(Evaluate(five, ordered), ordered);
    }

    private static bool Fill(IReadOnlyList<Card> cards, int mask, Card[] five)
    {
        var n = 0;
        for (var i = 0; i < cards.Count; i++)
            if ((mask & (1 << i)) != 0)
            {
                // A sixth set bit ends the pattern early. The partly overwritten buffer is never
                // used because false is returned.
                if (n == 5) return false;
                five[n++] = cards[i];
            }
        return n == 5;
    }
}
