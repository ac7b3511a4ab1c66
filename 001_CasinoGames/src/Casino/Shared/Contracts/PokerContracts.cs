/*
 * Plain data objects for passing a poker hand across the shared boundary: PokerHandLog, with its
 * seat and move entries, is what PokerHand.ToLog writes and Replay reads back, and
 * PokerHandResult, with its player, best-hand and pot entries, is what ToResult fills in for
 * display.
 */
namespace Casino.Shared.Contracts;

/// <summary>The seats and move list a poker hand is rebuilt from. Cards are not here: replaying the moves
/// on the same seed reproduces every card that was dealt and every chip that was won.</summary>
public sealed class PokerHandLog
{
	public int ButtonSeat { get; set; }
	public List<PokerSeatLog> Seats { get; set; } = [];
	public List<PokerMoveLog> Moves { get; set; } = [];
}

public sealed class PokerSeatLog
{
	public int Seat { get; set; }
	public Guid UserId { get; set; }
	/// <summary>What the player sat down with.</summary>
	public long Stack { get; set; }
}

/// <summary>One action, replayed in order. A raise remembers the total it raised to, so replaying
/// re-prices it from the blinds and any smaller raises before it instead of trusting the client.</summary>
public sealed class PokerMoveLog
{
	public int Seat { get; set; }
	/// <summary>fold, check, call or raise.</summary>
	public string Move { get; set; } = "";
	/// <summary>
	/// The street total the player raised to, not the extra chips; it is 0 for any other move.
	/// </summary>
	public long RaiseTo { get; set; }
}

/// <summary>The public result of a poker hand: the board, how everyone bet and what they won.</summary>
public sealed class PokerHandResult
{
	public PokerHandLog Log { get; set; } = new();
	public List<PokerPlayerResult> Players { get; set; } = [];
	/// <summary>The board cards that were shown, so the table can be displayed without the game's code.</summary>
	public List<string> Board { get; set; } = [];
	public bool Showdown { get; set; }
	/// <summary>Every pot the hand settled, with who shares it.</summary>
	public List<PokerPotResult> Pots { get; set; } = [];
}

public sealed class PokerPlayerResult
{
	public int Seat { get; set; }
	public Guid UserId { get; set; }
	public bool Folded { get; set; }
	public long TotalBet { get; set; }
	/// <summary>
	/// The sum of this player's shares across all pots.
	/// </summary>
	public long TotalPayout { get; set; }
	/// <summary>
	/// Null for a player who folded, and for everyone when the hand ended before the river.
	/// </summary>
	public PokerBestHand? Hand { get; set; }
}

public sealed class PokerBestHand
{
	public List<string> HoleCards { get; set; } = [];
	public List<string> Cards { get; set; } = [];
	/// <summary>
	/// Compared across players when pots are paid: the highest rank wins, and equal ranks split the
	/// pot.
	/// </summary>
	public int Rank { get; set; }
	public string Name { get; set; } = "";
}

public sealed class PokerPotResult
{
	public long Amount { get; set; }
	/// <summary>Whether more than one player paid into it.</summary>
	public bool Contested { get; set; }
	public List<PlayerPayout> Winners { get; set; } = [];
}
