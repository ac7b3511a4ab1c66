/*
 * Holds the five winning cards and their score as HandEvaluator hands them over. Category and Name
 * are read back from the score, except that telling a royal flush from a straight flush also looks
 * at the cards.
 */
using System.Collections.Generic;
using Casino.Games.Cards;

namespace Casino.Games.Poker;

/// <summary>
/// The best five-card hand a player can make out of their cards and the board,
/// together with a number that says exactly where it stands — higher wins.
/// </summary>
public sealed class PokerHandValue
{
    internal PokerHandValue(int rank, IReadOnlyList<Card> cards)
    {
        Rank = rank;
        Cards = cards;
    }

    /// <summary>The hand as one comparable number: the category from bit 20 up,
    /// with the tiebreakers below it. Higher is stronger, so two hands are
    /// settled by comparing their ranks and nothing else.</summary>
    public int Rank { get; }

    /// <summary>The five cards themselves — the best five of those given.</summary>
    public IReadOnlyList<Card> Cards { get; }

    /// <summary>
    /// Shifting right by 20 drops the tiebreaker bits and leaves the category number to cast to
    /// PokerCategory.
    /// </summary>
    public PokerCategory Category => (PokerCategory)(Rank >> 20);

    public string Name => Category switch
    {
        PokerCategory.StraightFlush => Cards[0].Rank == Casino.Games.Cards.Rank.Ace ? "Royal flush" : "Straight flush",
        PokerCategory.FourOfAKind => "Four of a kind",
        PokerCategory.FullHouse => "Full house",
        PokerCategory.Flush => "Flush",
        PokerCategory.Straight => "Straight",
        PokerCategory.ThreeOfAKind => "Three of a kind",
        PokerCategory.TwoPair => "Two pair",
        PokerCategory.Pair => "Pair",
        _ => "High card",
    };
}
