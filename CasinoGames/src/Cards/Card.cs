/*
 * Defines an immutable card value that reads and writes two-character codes, and builds the
 * standard deck in a fixed order; PokerHand uses these codes when it writes cards into its
 * results.
 */
namespace Casino.Games.Cards;

/// <summary>An immutable playing card.</summary>
public readonly struct Card : IEquatable<Card>
{
	const string RankChars = "23456789TJQKA";
	const string SuitChars = "cdhs";

	public Card(Rank rank, Suit suit)
	{
		if (rank is < Rank.Two or > Rank.Ace) throw new ArgumentOutOfRangeException(nameof(rank));
		if (suit is < Suit.Clubs or > Suit.Spades) throw new ArgumentOutOfRangeException(nameof(suit));
		Rank = rank;
		Suit = suit;
	}

	public Rank Rank { get; }
	public Suit Suit { get; }

	/// <summary>Parses an English code such as <c>"As"</c> (ace of spades) or <c>"Td"</c> (ten of diamonds).</summary>
	public static Card Parse(string text)
	{
		if (!TryParse(text, out var card))
			throw new FormatException($"'{text}' is not a card (expected e.g. 'As', 'Td', '7h').");
		return card;
	}

	public static bool TryParse(string? text, out Card card)
	{
		card = default;
		if (text is null || text.Length != 2) return false;
		// Case is ignored, so "td" and "TD" both parse; T sits at index 8, which becomes rank 10
		// below.
		var rank = RankChars.IndexOf(char.ToUpperInvariant(text[0]));
		var suit = SuitChars.IndexOf(char.ToLowerInvariant(text[1]));
		if (rank < 0 || suit < 0) return false;
		// The +2 is needed because RankChars begins with the two.
		card = new((Rank)(rank + 2), (Suit)suit);
		return true;
	}

	/// <summary>
	/// ToString reverses TryParse, so parsing a card's code gives back an equal card.
	/// </summary>
	public override string ToString() => $"{RankChars[(int)Rank - 2]}{SuitChars[(int)Suit]}";

	public bool Equals(Card other) => Rank == other.Rank && Suit == other.Suit;
	public override bool Equals(object? obj) => obj is Card other && Equals(other);
	/// <summary>
	/// Parsed suits come from indexes 0 to 3, so rank times 4 plus suit gives each card a different
	/// hash.
	/// </summary>
	public override int GetHashCode() => (int)Rank * 4 + (int)Suit;
	public static bool operator ==(Card left, Card right) => left.Equals(right);
	public static bool operator !=(Card left, Card right) => !left.Equals(right);
}

/// <summary>The standard 52-card French deck, ordered club, diamond, heart, spade.</summary>
public static class Deck
{
	public static IReadOnlyList<Card> Standard()
	{
		var cards = new List<Card>(52);
		// Suits in the outer loop and ranks in the inner one give the clubs two through ace first
		// and the spades last.
		for (var suit = Suit.Clubs; suit <= Suit.Spades; suit++)
			for (var rank = Rank.Two; rank <= Rank.Ace; rank++)
				cards.Add(new(rank, suit));
		return cards;
	}
}
