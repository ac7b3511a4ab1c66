/*
 * Runs one hold 'em hand as a state machine driven by Act. The constructor validates the seats,
 * deals the hole cards and all five board cards up front, posts the blinds and calls MoveOn to
 * find the first player to act. Each Act prices the move through Cost and Options, applies it,
 * logs it and calls MoveOn again. MoveOn advances the streets until someone must act or the hand
 * is decided, and then Finish scores the hands and pays every pot that PotCalculator carves out.
 * Replay rebuilds a hand by feeding logged moves through the same Act checks.
 */
using Casino.Games.Cards;

namespace Casino.Games.Poker;

/// <summary>
/// One hand of Texas hold 'em, dealt from a shuffled deck and played move by move.
///
/// Every move is logged, so the hand can be rebuilt from the same seed and its log
/// (<see cref="Replay"/>).
/// </summary>
public sealed class PokerHand
{
	/// <summary>
	/// Kept sorted by seat number, because After walks the table in that order starting from a
	/// given seat.
	/// </summary>
	readonly List<PokerPlayer> _players;
	/// <summary>
	/// Holds all five community cards from the deal onward; Board exposes only the prefix for the
	/// current street, while Finish always scores with all five.
	/// </summary>
	readonly Card[] _board = new Card[5];
	/// <summary>
	/// Holds only moves that passed Act's checks, in play order, so ToLog can hand them to Replay.
	/// </summary>
	readonly List<Shared.Contracts.PokerMoveLog> _moves = [];
	/// <summary>
	/// The highest Bet any player has in on the current street; MoveOn resets it to 0 when a new
	/// street starts.
	/// </summary>
	long _currentBet;
	/// <summary>
	/// The largest raise increment made this street, never below the big blind; it sets the minimum
	/// raise-to and decides whether a player facing a bet may re-raise.
	/// </summary>
	long _lastRaise;

	/// <summary>
	/// Draws from a source built from the seed, so the same seed and seats deal the same cards,
	/// which Replay depends on.
	/// </summary>
	public PokerHand(PokerRules rules, byte[] seed, int buttonSeat,
		IEnumerable<(int Seat, Guid UserId, long Stack)> seats) : this(rules, Shuffle(seed), buttonSeat, seats) { }

	public PokerHand(PokerRules rules, Cards.ICardSource cards, int buttonSeat,
		IEnumerable<(int Seat, Guid UserId, long Stack)> seats)
	{
		Rules = rules ?? throw new ArgumentNullException(nameof(rules));
		_players = seats.OrderBy(s => s.Seat).Select(s => new PokerPlayer(s.Seat, s.UserId, s.Stack)).ToList();
		Require(_players.Count >= 2, "A hand needs at least two players.");
		Require(_players.Select(p => p.Seat).Distinct().Count() == _players.Count
			&& _players.All(p => p.Seat >= 0 && p.Seat < rules.SeatCount), "Seats must be different and at the table.");
		Require(_players.Select(p => p.UserId).Distinct().Count() == _players.Count, "A player can only have one seat.");
		// Every stack covers the big blind, so posting the blinds below never leaves a player
		// short.
		Require(_players.All(p => p.StartStack >= rules.BigBlind && p.StartStack <= rules.MaxStack
			&& p.StartStack % rules.BetUnit == 0), "A stack is outside the table's limits.");
		Require(_players.Any(p => p.Seat == buttonSeat), "The button must be at a player.");
		ButtonSeat = buttonSeat;

		// After starts above the button and wraps around, e.g. seats 1, 3 and 6 with the button on
		// 3 give 6, 1, 3.
		var order = After(buttonSeat).ToList();        // seated left of the button first; the button holds last
		for (var round = 0; round < 2; round++)
			foreach (var player in order)
			{
				var card = cards.Draw();
				// The first pass gives each player one card and the second appends the other, so
				// cards alternate around the table.
				player.HoleCards = round == 0 ? [card] : [player.HoleCards[0], card];
			}
		// The board is drawn right after the hole cards, so the cards dealt never depend on how
		// the betting goes.
		for (var i = 0; i < _board.Length; i++) _board[i] = cards.Draw();

		// Heads up the button posts the small blind and acts first; otherwise it's left of the button.
		BlindSeats(order.Select(p => p.Seat).ToList(), out var small, out var big);
		SmallBlindSeat = small;
		BigBlindSeat = big;
		Put(Player(small)!, rules.SmallBlind);
		Put(Player(big)!, rules.BigBlind);
		_currentBet = rules.BigBlind;
		_lastRaise = rules.BigBlind;
		// Passing the big blind seat makes the next seat after it the first asked; heads up, that
		// is the button.
		MoveOn(big);
	}

	public PokerRules Rules { get; }
	public int ButtonSeat { get; }
	public int SmallBlindSeat { get; }
	public int BigBlindSeat { get; }
	public IReadOnlyList<PokerPlayer> Players => _players;
	public PokerStreet Street { get; private set; }
	public IReadOnlyList<Card> Board => _board.Take(BoardCount(Street)).ToList();
	/// <summary>Every pot the finished hand settled, with its winners.</summary>
	public IReadOnlyList<PokerPotPayout> Pots { get; private set; } = [];

	/// <summary>The seat whose move is needed, if the hand isn't over.</summary>
	public int? ActingSeat { get; private set; }
	public bool IsComplete => ActingSeat == null;
	/// <summary>True when the hand was decided by cards (more than one player reached the river's end).</summary>
	public bool IsShowdown => IsComplete && _players.Count(p => !p.Folded) > 1;
	/// <summary>Board cards showing when the last action concluded — what each player had seen, for the log.</summary>
	public int BoardCountAtLastBet { get; private set; }
	public long TotalPot => _players.Sum(p => p.TotalBet);

	/// <summary>The player holding a seat, or null if no one sits there.</summary>
	public PokerPlayer? Player(int seat) => _players.FirstOrDefault(p => p.Seat == seat);

	/// <summary>Who posts the blinds: the two players left of the button, unless it's heads up — then the button posts the small one.</summary>
	public static void BlindSeats(IReadOnlyList<int> order, out int small, out int big)
		=> (small, big) = order.Count == 2 ? (order[1], order[0]) : (order[0], order[1]);

	/// <summary>Everything the player to act may choose. <see cref="PokerOptions.MaxRaiseTo"/> is their whole
	/// stack.</summary>
	public PokerOptions Options()
	{
		var p = Acting();
		// The most this player can have in on this street, which is also their all-in raise-to.
		var max = p.Bet + p.Stack;
		// A player who has already acted may re-raise only if the bet they now face is at least
		// one full raise, and only if someone else could still respond and their stack reaches
		// past the current bet.
		var canRaise = (!p.HasActed || _currentBet - p.Bet >= _lastRaise)
			&& _players.Any(o => o != p && o.CanStillBet) && max > _currentBet;
		// The call is capped at the stack, so a short player calls all-in, and the minimum
		// raise-to is capped at max. E.g. with a bet of 20, a last raise of 20 and a stack of 30,
		// ToCall is 20 and both raise limits are 30.
		return new(Math.Min(_currentBet - p.Bet, p.Stack),
			canRaise ? Math.Min(_currentBet + _lastRaise, max) : 0,
			canRaise ? max : 0);
	}

	/// <summary>How much a move costs the player to act (0 for fold/check). Throws if the move isn't allowed now.</summary>
	public long Cost(PokerMove move, long raiseTo = 0)
	{
		// Options goes through Acting, so pricing any move on a finished hand throws.
		var options = Options();
		switch (move)
		{
			case PokerMove.Fold: return 0;
			case PokerMove.Check:
				Require(options.ToCall == 0, "There is a bet to call.");
				return 0;
			case PokerMove.Call:
				Require(options.ToCall > 0, "There is nothing to call.");
				return options.ToCall;
			case PokerMove.Raise:
				Require(options.CanRaise, "Raising isn't allowed now.");
				Require(raiseTo >= options.MinRaiseTo && raiseTo <= options.MaxRaiseTo && raiseTo % Rules.BetUnit == 0,
					$"Raise to {options.MinRaiseTo}–{options.MaxRaiseTo} in steps of {Rules.BetUnit}.");
				// Only the extra chips are charged: raising to 60 with 20 already in costs 40.
				return raiseTo - Acting().Bet;
		}
		throw new GameRuleException("Unknown move.");
	}

	/// <summary>Apply a move by the player to act.</summary>
	public void Act(int seat, PokerMove move, long raiseTo = 0)
	{
		Require(ActingSeat == seat, "It's not this seat's turn.");
		var p = Acting();
		// Cost runs and throws before Put, so an illegal move changes no state and is never
		// logged.
		Put(p, Cost(move, raiseTo));
		// A fold keeps the player's chips in TotalBet; they still go into the pots the others win.
		p.Folded = move == PokerMove.Fold;
		p.LastMove = move;
		if (move == PokerMove.Raise)
		{
			// E.g. with a bet of 20 and a last raise of 20, raising to 60 makes the last raise 40
			// and the bet 60, so the next minimum raise-to is 100. Max stops a short all-in raise
			// from shrinking it.
			_lastRaise = Math.Max(_lastRaise, raiseTo - _currentBet);
			_currentBet = raiseTo;
		}
		// The lowercase name is exactly what ParseMove accepts on replay.
		_moves.Add(new() { Seat = seat, Move = move.ToString().ToLowerInvariant(), RaiseTo = move == PokerMove.Raise ? raiseTo : 0 });
		MoveOn(seat);
	}

	/// <summary>Winnings per player.</summary>
	public IEnumerable<Shared.Contracts.PlayerPayout> Payouts() => _players.Where(p => p.Payout > 0)
		.Select(p => new Shared.Contracts.PlayerPayout { UserId = p.UserId, Amount = p.Payout });

	PokerPlayer Acting() => ActingSeat is { } seat ? Player(seat)! : throw new GameRuleException("The hand is over.");

	IEnumerable<PokerPlayer> After(int seat) => _players.Where(p => p.Seat > seat).Concat(_players.Where(p => p.Seat <= seat));

	/// <summary>
	/// Bet counts only this street and is cleared by MoveOn, while TotalBet covers the whole hand
	/// and drives the pot split.
	/// </summary>
	static void Put(PokerPlayer player, long amount) { player.Bet += amount; player.TotalBet += amount; }

	/// <summary>The seat of whoever acted or the first to act — everyone after it gets asked.</summary>
	void MoveOn(int seat)
	{
		// ActingSeat stays null unless a player is found below, and null is what marks the hand
		// complete.
		ActingSeat = null;
		BoardCountAtLastBet = BoardCount(Street);
		while (_players.Count(p => !p.Folded) > 1)
		{
			// With fewer than two players able to bet, no one who is level with the bet is asked
			// again; only a player still owing chips is asked.
			var bettingOpen = _players.Count(p => p.CanStillBet) > 1;     // with one all-in, no one can respond
			// The next player asked is the first one after the seat who can still bet and either
			// owes chips or hasn't acted while betting is open.
			var next = After(seat).FirstOrDefault(p => p.CanStillBet && (p.Bet < _currentBet || (bettingOpen && !p.HasActed)));
			if (next != null) { ActingSeat = next.Seat; BoardCountAtLastBet = BoardCount(Street); return; }

			// After the river there is no later street, so the hand ends and Finish settles it.
			if (Street == PokerStreet.River) break;
			Street++;
			_currentBet = 0;
			_lastRaise = Rules.BigBlind;
			// Searching from the button seat makes the first seat after the button the first asked
			// on every street after the deal.
			seat = ButtonSeat;                  // later streets are bet starting left of the button
			foreach (var p in _players) { p.Bet = 0; p.LastMove = null; }
		}
		Finish();
	}

	void Finish()
	{
		// Hands are scored only when the river is reached; if everyone else folded earlier, Hand
		// stays null and ranks as 0 below.
		if (Street == PokerStreet.River)
			foreach (var p in _players.Where(p => !p.Folded))
				p.Hand = HandEvaluator.Best(p.HoleCards.Concat(_board).ToList());

		var pots = new List<PokerPotPayout>();
		// Pots are split into levels; each level goes to the best hand among the players still in it.
		foreach (var pot in PotCalculator.Split(_players.Select(p => (p.Seat, p.TotalBet, p.Folded)).ToList()))
		{
			// The contenders are listed starting left of the button, and this order decides who
			// receives the odd chips.
			var contenders = After(ButtonSeat).Where(p => pot.Seats.Contains(p.Seat)).ToList();
			var best = contenders.Max(p => p.Hand?.Rank ?? 0);
			var winners = contenders.Where(p => (p.Hand?.Rank ?? 0) == best).ToList();
			// E.g. 50 chips split among three winners gives 16 each with 2 left over, so the first
			// two winners in seat order get 17.
			var each = Math.DivRem(pot.Amount, winners.Count, out var odd);   // chips that don't split go left of the button
			var shares = winners.Select((p, i) => (Player: p, Amount: each + (i < odd ? 1 : 0))).ToList();
			foreach (var s in shares) s.Player.Payout += s.Amount;
			pots.Add(new(pot, shares));
		}
		Pots = pots;
	}

	/// <summary>0, 3, 4 or 5 cards for a street; the rest stay hidden until they're dealt.</summary>
	static int BoardCount(PokerStreet street) => street == PokerStreet.Preflop ? 0 : (int)street + 2;

	static Cards.ICardSource Shuffle(byte[] seed)
	{
		using var random = new Random.SeededRandom(seed);
		return new Cards.Shoe(1, random, 100);
	}

	/// <summary>
	/// Every play and seating rule breaks with a GameRuleException, so callers catch one type for
	/// bad moves and bad seats.
	/// </summary>
	static void Require(bool condition, string message) { if (!condition) throw new GameRuleException(message); }

	/// <summary>The seats and moves the hand can be replayed from.</summary>
	public Shared.Contracts.PokerHandLog ToLog() => new()
	{
		ButtonSeat = ButtonSeat,
		Seats = _players.Select(p => new Shared.Contracts.PokerSeatLog { Seat = p.Seat, UserId = p.UserId, Stack = p.StartStack }).ToList(),
		Moves = _moves.ToList(),
	};

	/// <summary>The public result of the finished hand.</summary>
	public Shared.Contracts.PokerHandResult ToResult()
	{
		// The hand must be complete, so every hand and pot shown in the result is already settled.
		Require(IsComplete, "The hand isn't over.");
		return new()
		{
			Log = ToLog(),
			Board = Codes(Board),
			Showdown = IsShowdown,
			Players = _players.Select(p => new Shared.Contracts.PokerPlayerResult
			{
				Seat = p.Seat,
				UserId = p.UserId,
				Folded = p.Folded,
				TotalBet = p.TotalBet,
				TotalPayout = p.Payout,
				Hand = p.Hand == null ? null : new Shared.Contracts.PokerBestHand
				{
					HoleCards = Codes(p.HoleCards),
					Cards = Codes(p.Hand.Cards),
					Rank = p.Hand.Rank,
					Name = p.Hand.Name,
				},
			}).ToList(),
			Pots = Pots.Select(p => new Shared.Contracts.PokerPotResult
			{
				Amount = p.Pot.Amount,
				Contested = p.Pot.Contested,
				Winners = p.Winners.Select(w => new Shared.Contracts.PlayerPayout { UserId = w.Player.UserId, Amount = w.Amount }).ToList(),
			}).ToList(),
		};
	}

	static List<string> Codes(IEnumerable<Card> cards) => cards.Select(c => c.ToString()).ToList();

	/// <summary>Rebuilds a finished hand from its seed and move log. Throws if the log doesn't play out to the end.</summary>
	public static PokerHand Replay(PokerRules rules, byte[] seed, Shared.Contracts.PokerHandLog log)
	{
		// A malformed log is rejected before any cards are dealt.
		if (log?.Seats == null || log.Moves == null || log.Seats.Any(s => s == null) || log.Moves.Any(m => m == null))
			throw new GameRuleException("The hand log is incomplete.");
		// The constructor re-checks seats and stacks, and each Act re-checks turn and price, so a
		// log that breaks a rule throws rather than playing out.
		var hand = new PokerHand(rules, seed, log.ButtonSeat, log.Seats.Select(s => (s.Seat, s.UserId, s.Stack)));
		foreach (var move in log.Moves)
			hand.Act(move.Seat, ParseMove(move.Move), move.RaiseTo);
		// A log that stops partway through the hand is rejected.
		Require(hand.IsComplete, "The hand isn't over.");
		return hand;
	}

	static PokerMove ParseMove(string move) => move switch
	{
		"fold" => PokerMove.Fold,
		"check" => PokerMove.Check,
		"call" => PokerMove.Call,
		"raise" => PokerMove.Raise,
		_ => throw new GameRuleException("Unknown move '" + move + "'."),
	};
}
