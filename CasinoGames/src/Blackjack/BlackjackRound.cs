/*
 * Runs one round as a phase machine: Betting, then optionally Insurance, then PlayerTurns,
 * DealerTurn and Complete, with RequirePhase or LegalActions guarding every public step. Deal
 * draws the cards; Peek and AdvanceTurn choose the next hand to act, scanning seats in ascending
 * number and each seat's hands in order. Each player action runs through RequireAction, changes
 * the active hand, and calls AdvanceTurn again. PlayDealer draws for the dealer, fills Results and
 * completes the round. All cards come from the injected source in one fixed order, so the same
 * cards give the same round.
 */
using Casino.Games.Cards;

namespace Casino.Games.Blackjack;

/// <summary>
/// One round of blackjack at a multi-seat table, always against the house.
/// Every method is deterministic given the same cards, so the client can replay it.
/// </summary>
public sealed class BlackjackRound
{
    private readonly ICardSource _cards;
    /// <summary>
    /// Sorted by seat number, so dealing, turn order and settlement always go in ascending seat
    /// order, whatever order the bets came in.
    /// </summary>
    private readonly SortedDictionary<int, BlackjackSeat> _seats = [];
    /// <summary>
    /// Empty until PlayDealer settles every hand.
    /// </summary>
    private readonly List<BlackjackHandResult> _results = [];

    /// <summary>
    /// Set only by AdvanceTurn; non-null exactly while the phase is PlayerTurns.
    /// </summary>
    private BlackjackSeat? _activeSeat;
    private int _activeHandIndex;

    public BlackjackRound(BlackjackRules rules, ICardSource cards)
    {
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _cards = cards ?? throw new ArgumentNullException(nameof(cards));
        // Throws ArgumentException for invalid rules before any bet is taken.
        rules.Validate();
    }

    public BlackjackRules Rules { get; }
    public BlackjackPhase Phase { get; private set; } = BlackjackPhase.Betting;
    public BlackjackDealerHand Dealer { get; } = new();
    /// <summary>
    /// Builds a new array on every read.
    /// </summary>
    public IReadOnlyList<BlackjackSeat> Seats => [.. _seats.Values];

    /// <summary>Null whenever no player may act.</summary>
    public int? ActiveSeat => _activeSeat?.Number;

    public int ActiveHandIndex => _activeSeat is null ? -1 : _activeHandIndex;
    public BlackjackHand? ActiveHand => _activeSeat?.HandList[_activeHandIndex];
    public IReadOnlyList<BlackjackHandResult> Results => _results;

    public BlackjackSeat? GetSeat(int seat) => _seats.TryGetValue(seat, out BlackjackSeat? s) ? s : null;

    // ---------------------------------------------------------------- betting

    public void PlaceBet(int seat, long amount)
    {
        RequirePhase(BlackjackPhase.Betting);
        // For example, with SeatCount 7 the valid seats are 0 through 6.
        if (seat < 0 || seat >= Rules.SeatCount)
            throw new GameRuleException($"Seat {seat} does not exist (0–{Rules.SeatCount - 1}).");
        if (_seats.ContainsKey(seat))
            throw new GameRuleException($"Seat {seat} already has a bet.");
        if (!Rules.IsValidBet(amount))
            throw new GameRuleException($"Bet must be {Rules.MinBet}–{Rules.MaxBet} in steps of {Rules.BetUnit}, got {amount}.");

        _seats.Add(seat, new BlackjackSeat(seat, amount));
    }

    /// <summary>Deals one card to each seat and the dealer, twice. The order is fixed.</summary>
    public void Deal()
    {
        RequirePhase(BlackjackPhase.Betting);
        if (_seats.Count == 0) throw new GameRuleException("Nobody has bet.");

        // Order per pass: every seat in ascending number, then the dealer. The dealer's first card
        // is therefore the up card and the second is the hole card.
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (BlackjackSeat seat in _seats.Values) seat.HandList[0].Add(_cards.Draw());
            Dealer.Add(_cards.Draw());
        }

        // UpCard is non-null here because the dealer has just received two cards.
        if (Rules.Insurance && Dealer.UpCard!.Value.Rank == Rank.Ace)
            Phase = BlackjackPhase.Insurance;
        else
            Peek();
    }

    public void Insure(int seat)
    {
        if ((LegalActions(seat) & BlackjackActions.Insurance) == 0)
            throw new GameRuleException($"Seat {seat} cannot take insurance now.");
        // Integer division; Validate requires an even BetUnit when insurance is offered, so every
        // accepted bet halves exactly, e.g. bet 10 insures 5.
        _seats[seat].Insurance = _seats[seat].Bet / 2;
    }

    /// <summary>Ends the insurance phase with the dealer checking for blackjack. Player actions only after.</summary>
    public void FinishInsurance()
    {
        RequirePhase(BlackjackPhase.Insurance);
        Peek();
    }

    private void Peek()
    {
        // A dealer natural ends every seat's only hand at once, so AdvanceTurn finds nothing to
        // play and moves straight to DealerTurn.
        if (Dealer.IsNatural)
            foreach (BlackjackSeat seat in _seats.Values) seat.HandList[0].IsDone = true;
        AdvanceTurn();
    }

    // ---------------------------------------------------------------- actions

    /// <summary>What the seat may do right now.</summary>
    public BlackjackActions LegalActions(int seat)
    {
        if (Phase == BlackjackPhase.Insurance)
            return GetSeat(seat)?.Insurance == 0 ? BlackjackActions.Insurance : BlackjackActions.None;

        // Only the single active seat may act, and only on its active hand.
        if (Phase != BlackjackPhase.PlayerTurns || _activeSeat is null || _activeSeat.Number != seat)
            return BlackjackActions.None;

        BlackjackHand hand = _activeSeat.HandList[_activeHandIndex];
        var actions = BlackjackActions.Stand;

        // Checked before the split-aces return below, so split aces can still be split again when
        // ResplitAces allows it.
        if (CanSplit(_activeSeat, hand)) actions |= BlackjackActions.Split;

        if (hand.IsSplitAces && Rules.SplitAcesOneCardOnly)
            return actions; // its one card is already out

        actions |= BlackjackActions.Hit;
        // Doubling needs exactly two cards; a split hand may double only under DoubleAfterSplit.
        if (hand.Cards.Count == 2 && (!hand.IsFromSplit || Rules.DoubleAfterSplit))
            actions |= BlackjackActions.Double;
        if (Rules.LateSurrender && hand.Cards.Count == 2 && !hand.IsFromSplit)
            actions |= BlackjackActions.Surrender;

        return actions;
    }

    /// <summary>The extra stake the chosen action commits.</summary>
    public long ActionCost(int seat, BlackjackActions action)
    {
        // Double and Split each commit the active hand's current stake again, e.g. 20 on a
        // 20-stake hand; insurance commits half the seat's base bet.
        if ((LegalActions(seat) & action) == 0 || action == BlackjackActions.None)
            throw new GameRuleException($"Seat {seat} cannot {action} now.");
        return action switch
        {
            BlackjackActions.Double => ActiveHand!.Stake,
            BlackjackActions.Split => ActiveHand!.Stake,
            BlackjackActions.Insurance => _seats[seat].Bet / 2,
            _ => 0
        };
    }

    public void Hit(int seat)
    {
        BlackjackHand hand = RequireAction(seat, BlackjackActions.Hit);
        // A total of 21 or more ends the hand at once, so the player is never asked to act on 21
        // or on a bust.
        hand.Add(_cards.Draw());

        // twenty-one or more ends the hand
        if (hand.Value.Total >= 21) { hand.IsDone = true; AdvanceTurn(); }
    }

    public void Stand(int seat)
    {
        BlackjackHand hand = RequireAction(seat, BlackjackActions.Stand);
        hand.IsDone = true;
        AdvanceTurn();
    }

    public void Surrender(int seat)
    {
        BlackjackHand hand = RequireAction(seat, BlackjackActions.Surrender);
        hand.IsSurrendered = true;
        hand.IsDone = true;
        AdvanceTurn();
    }

    /// <summary>Doubles the stake, draws exactly one card, and ends the hand.</summary>
    public void Double(int seat)
    {
        BlackjackHand hand = RequireAction(seat, BlackjackActions.Double);
        // Doubles this hand's stake only; the seat's Bet and its other hands are unchanged.
        hand.Stake *= 2;
        hand.IsDoubled = true;
        hand.Add(_cards.Draw());
        hand.IsDone = true;
        AdvanceTurn();
    }

    public void Split(int seat)
    {
        BlackjackHand hand = RequireAction(seat, BlackjackActions.Split);
        // Whether the pair is aces is read from the first card; CanSplit has already ensured both
        // cards count the same.
        var splittingAces = hand.Cards[0].Rank == Rank.Ace;
        // The new hand carries the same stake; ActionCost reports that amount as the extra
        // commitment.
        var second = new BlackjackHand(hand.Stake, isFromSplit: true, isSplitAces: splittingAces);
        second.Add(hand.RemoveSecondCard());
        hand.IsFromSplit = true;
        hand.IsSplitAces = splittingAces;

        // Inserted directly after the current hand, so the two halves are played in order before
        // any later hand of the seat.
        _activeSeat!.HandList.Insert(_activeHandIndex + 1, second);
        // AdvanceTurn finds the current hand, now holding one card, deals its second card, and
        // makes it active again unless it finishes at once.
        AdvanceTurn();
    }

    // ---------------------------------------------------------------- dealer

    /// <summary>Draws the dealer's hand and settles every hand. Only legal once players are done.</summary>
    public void PlayDealer()
    {
        RequirePhase(BlackjackPhase.DealerTurn);
        // Revealed first so VisibleCards shows the whole hand from here on, including when the
        // dealer does not draw.
        Dealer.IsHoleCardRevealed = true;

        // if nobody is still in the hand the dealer does not draw (standard rule)
        var anyoneLeft = _seats.Values.SelectMany(s => s.HandList).Any(h => !h.IsBust && !h.IsNatural && !h.IsSurrendered);
        // The dealer draws only if some hand is neither bust, natural nor surrendered, and only
        // when the dealer itself has no natural.
        if (anyoneLeft && !Dealer.IsNatural)
        {
            while (DealerMustHit(Dealer.Value)) Dealer.Add(_cards.Draw());
        }

        foreach (BlackjackSeat seat in _seats.Values)
        {
            // For example, insurance of 5 returns 15 on a dealer natural and 0 otherwise.
            seat.InsurancePayout = Dealer.IsNatural ? seat.Insurance * 3 : 0; // insurance pays 2:1, i.e. returns 3x its stake

            for (var i = 0; i < seat.HandList.Count; i++)
                _results.Add(Settle(seat.Number, i, seat.HandList[i]));
        }

        // From here the round accepts no further action; every public step checks its phase or
        // legal actions.
        Phase = BlackjackPhase.Complete;
    }

    /// <summary>
    /// Hard 17 always stands; soft 17, such as an ace and a six, draws only when DealerHitsSoft17
    /// is set.
    /// </summary>
    private bool DealerMustHit(HandValue value) =>
        value.Total < 17 || (value.Total == 17 && value.IsSoft && Rules.DealerHitsSoft17);

    private BlackjackHandResult Settle(int seat, int index, BlackjackHand hand)
    {
        HandValue dealer = Dealer.Value;

        // Surrender returns half the stake, e.g. 5 on a 10 stake; the dealer's hand does not
        // matter.
        if (hand.IsSurrendered)
            return new BlackjackHandResult(seat, index, hand, BlackjackOutcome.Surrender, null, hand.Stake / 2);

        // A bust loses before the dealer's result is looked at, even if the dealer also busts.
        if (hand.IsBust) return Lose(seat, index, hand);

        // A natural pushes against a dealer natural; otherwise it is paid at BlackjackPays and
        // never takes the card-count bonus.
        if (hand.IsNatural)
        {
            return Dealer.IsNatural
                ? Push(seat, index, hand)
                : new BlackjackHandResult(seat, index, hand, BlackjackOutcome.Blackjack,
                    Rules.BlackjackPays, hand.Stake + Rules.BlackjackPays.Winnings(hand.Stake));
        }

        // A dealer natural beats every non-natural hand, including a 21 made of three or more
        // cards.
        if (Dealer.IsNatural) return Lose(seat, index, hand);

        var total = hand.Value.Total;
        if (dealer.IsBust || total > dealer.Total)
        {
            // A win is paid by card count, e.g. under the default schedule a five-card win pays
            // 3:2 instead of even money.
            PayoutRatio pays = Rules.WinPays(hand.Cards.Count);
            return new BlackjackHandResult(seat, index, hand, BlackjackOutcome.Win,
                pays, hand.Stake + pays.Winnings(hand.Stake));
        }
        return total == dealer.Total ? Push(seat, index, hand) : Lose(seat, index, hand);
    }

    private bool CanSplit(BlackjackSeat seat, BlackjackHand hand)
    {
        // Compares the scored values of the single cards, not their ranks, so any two ten-valued
        // cards count as a pair.
        if (hand.Cards.Count != 2 || BlackjackScoring.Evaluate([hand.Cards[0]]).Total != BlackjackScoring.Evaluate([hand.Cards[1]]).Total)
            return false;
        // For example, with MaxHandsPerSeat 4, a seat already holding four hands cannot split
        // again.
        if (seat.HandList.Count >= Rules.MaxHandsPerSeat) return false;
        return !hand.IsSplitAces || Rules.ResplitAces;
    }

    // ---------------------------------------------------------------- engine

    /// <summary>
    /// Finds the next unfinished hand, skipping finished ones; when none is left the
    /// players' turns end.
    /// </summary>
    private void AdvanceTurn()
    {
        // Rescans from the first seat every time; finished hands are skipped, so the first
        // unfinished hand in seat and hand order becomes active.
        foreach (BlackjackSeat seat in _seats.Values)
        {
            for (var i = 0; i < seat.HandList.Count; i++)
            {
                BlackjackHand hand = seat.HandList[i];
                if (hand.IsDone) continue;

                // a split hand is dealt its mate before the player sees it
                if (hand.Cards.Count == 1) hand.Add(_cards.Draw());

                // Hands at 21 or more finish automatically; one-card split aces finish after their
                // second card unless they can be split again.
                if (hand.Value.Total >= 21 || (hand.IsSplitAces && Rules.SplitAcesOneCardOnly && !CanSplit(seat, hand)))
                {
                    hand.IsDone = true;
                    continue;
                }

                _activeSeat = seat;
                _activeHandIndex = i;
                Phase = BlackjackPhase.PlayerTurns;
                return;
            }
        }

        // No unfinished hand remains, so the players' turns end; Deal and FinishInsurance can also
        // reach this directly through Peek.
        _activeSeat = null;
        _activeHandIndex = 0;
        Phase = BlackjackPhase.DealerTurn;
    }

    private BlackjackHand RequireAction(int seat, BlackjackActions action)
    {
        // The message separates an illegal action by the active seat from an action by a seat
        // whose turn it is not.
        if ((LegalActions(seat) & action) == 0)
            throw new GameRuleException(Phase == BlackjackPhase.PlayerTurns && ActiveSeat == seat
                ? $"Seat {seat} cannot {action} now."
                : $"It is not seat {seat}'s turn.");
        // Non-null here because a legal player action implies PlayerTurns with an active seat.
        return ActiveHand!;
    }

    private void RequirePhase(BlackjackPhase phase)
    {
        if (Phase != phase) throw new GameRuleException($"Not allowed during {Phase} (needs {phase}).");
    }

    /// <summary>
    /// A loss returns nothing; the whole stake is lost.
    /// </summary>
    private static BlackjackHandResult Lose(int seat, int index, BlackjackHand hand) =>
        new(seat, index, hand, BlackjackOutcome.Loss, null, 0);

    /// <summary>
    /// A push returns exactly the stake.
    /// </summary>
    private static BlackjackHandResult Push(int seat, int index, BlackjackHand hand) =>
        new(seat, index, hand, BlackjackOutcome.Push, null, hand.Stake);
}
