/*
 * The betting rounds of a hand, the moves a player makes, and the categories a scored hand falls
 * in. PokerHand counts board cards from the street's number, and a move's lower-case name is its
 * PokerMoves string.
 */
namespace Casino.Games.Poker;

public enum PokerStreet
{
    Preflop = 0,
    Flop = 1,
    Turn = 2,
    River = 3
}

public enum PokerMove
{
    Fold,
    Check,
    Call,
    Raise
}

/// <summary>Hand categories, weakest first; a score carries one from bit 20 up.</summary>
public enum PokerCategory
{
    HighCard = 0,
    Pair,
    TwoPair,
    ThreeOfAKind,
    Straight,
    Flush,
    FullHouse,
    FourOfAKind,
    StraightFlush = 8
}
