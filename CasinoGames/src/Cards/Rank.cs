/*
 * The rank and suit of a card, and the source the games draw their cards from. Card casts and
 * steps Rank, and indexes Suit into "cdhs", so the numbers below are fixed.
 */
namespace Casino.Games.Cards;

/// <summary>Card ranks, numbered by their pip value; the ace ranks highest.</summary>
public enum Rank
{
	Two = 2, Three, Four, Five, Six, Seven, Eight, Nine, Ten, Jack, Queen, King, Ace
}

/// <summary>Card suits in the order of the "cdhs" codes.</summary>
public enum Suit
{
	Clubs = 0, Diamonds = 1, Hearts = 2, Spades = 3
}

/// <summary>Where a game takes its next card from: a shoe, a deck, or a replayed log.</summary>
public interface ICardSource
{
	Card Draw();
}
