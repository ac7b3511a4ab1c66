/*
 * Exercises the blackjack engine directly with scripted decks. Stack deals fixed card codes in
 * order, so each test knows which card each seat, the dealer and each later draw will get. The
 * tests walk BlackjackRound through bets, Deal, the insurance step, player actions and PlayDealer,
 * then check outcomes and payouts. They also cover scoring rules, replay of a logged round from a
 * seed, and the GameRuleException or ArgumentException raised for out-of-order calls and bad
 * settings.
 */
using Casino.Games;
using Casino.Games.Blackjack;
using Casino.Games.Cards;
using Casino.Shared.Contracts;
using Xunit;

namespace Casino.Games.Tests;

public class BlackjackTests
{
    /// <summary>Deals the given codes in order.</summary>
    sealed class Stack(params string[] codes) : ICardSource
    {
        readonly Queue<Card> _cards = new(codes.Select(Card.Parse));
        /// <summary>
        /// Queue.Dequeue throws once the codes run out, so a test that draws more cards than it
        /// scripted fails.
        /// </summary>
        public Card Draw() => _cards.Dequeue();
    }

    static List<Card> Hand(params string[] codes) => codes.Select(Card.Parse).ToList();

    [Fact]
    public void Round_with_insurance_split_double_and_surrender_settles_every_hand()
    {
        // seat 0: 8 8, seat 1: T 6, dealer: A (up) 7 (hole); then cards for the split and the dealer
        var round = new BlackjackRound(BlackjackRules.Default,
            new Stack("8c", "Th", "As", "8d", "6h", "7s", "3c", "Kd", "2h", "9c"));
        round.PlaceBet(1, 20);
        round.PlaceBet(0, 10);
        round.Deal();

        Assert.Equal(BlackjackPhase.Insurance, round.Phase);
        Assert.Equal(BlackjackActions.Insurance, round.LegalActions(0));
        // Insurance costs half of seat 0's 10 bet.
        Assert.Equal(5, round.ActionCost(0, BlackjackActions.Insurance));
        round.Insure(0);
        round.FinishInsurance();

        Assert.Equal(0, round.ActiveSeat);
        Assert.Equal(BlackjackActions.Hit | BlackjackActions.Stand | BlackjackActions.Double | BlackjackActions.Split | BlackjackActions.Surrender,
            round.LegalActions(0));
        round.Split(0);                       // 8c 3c, then 8d
        // Each split hand carries the original 10 stake.
        Assert.Equal(10, round.ActiveHand!.Stake);
        round.Double(0);                      // 8c 3c Kd = 21, stake 20
        round.Stand(0);                       // 8d 2h = 10
        Assert.Equal(1, round.ActiveSeat);
        // Surrender gives back half of the 20 bet.
        round.Surrender(1);
        Assert.Equal(BlackjackPhase.DealerTurn, round.Phase);
        // The 9c is never drawn.
        round.PlayDealer();                   // A 7 is a soft 18: the dealer stands

        Assert.Equal(BlackjackPhase.Complete, round.Phase);
        Assert.Equal(18, round.Dealer.Value.Total);
        Assert.Equal(0, round.Seats[0].InsurancePayout);
        // The doubled 21 beats 18 and pays its 20 stake back twice; the 10 loses its 10; the
        // surrender returns 10 of 20.
        var results = round.Results.Select(r => (r.Seat, r.HandIndex, r.Outcome, r.Payout, r.Net)).ToList();
        Assert.Equal([
            (0, 0, BlackjackOutcome.Win, 40L, 20L),
            (0, 1, BlackjackOutcome.Loss, 0L, -10L),
            (1, 0, BlackjackOutcome.Surrender, 10L, -10L)], results);
    }

    [Fact]
    public void Natural_pays_three_to_two_and_dealer_natural_pays_insurance()
    {
        // The deal gives seat 0 As Kc and seat 1 Kd Ts, and the dealer gets Ah up with Qh in the
        // hole.
        var round = new BlackjackRound(BlackjackRules.Default, new Stack("As", "Kd", "Ah", "Kc", "Ts", "Qh"));
        round.PlaceBet(0, 10);
        round.PlaceBet(1, 20);
        round.Deal();
        round.Insure(1);
        round.FinishInsurance();              // dealer A K: every hand ends at once
        round.PlayDealer();
        // Seat 0's natural pushes against the dealer's, and seat 1's 20 loses, but its 10 of
        // insurance pays 2 to 1 for 30 back.
        Assert.Equal(BlackjackOutcome.Push, round.Results[0].Outcome);
        Assert.Equal(BlackjackOutcome.Loss, round.Results[1].Outcome);
        Assert.Equal(30, round.Seats[1].InsurancePayout);

        // Seat 0 gets As Kc, and the dealer gets 9d up with 7c in the hole; the Ts stays in the
        // deck.
        round = new BlackjackRound(BlackjackRules.Default, new Stack("As", "9d", "Kc", "7c", "Ts"));
        round.PlaceBet(0, 10);
        round.Deal();                         // 9 up: no insurance, seat 0 has a natural and is done
        round.PlayDealer();
        // A natural pays 3 to 2, so the 10 stake comes back with 15.
        Assert.Equal((BlackjackOutcome.Blackjack, 25L), (round.Results[0].Outcome, round.Results[0].Payout));
        Assert.Equal(16, round.Dealer.Value.Total);   // nobody left to play against: no draw
    }

    [Fact]
    public void Scoring_counts_soft_aces_and_keeps_a_bust_total()
    {
        // An ace counts 11 while that keeps the hand at or under 21, which marks the hand soft;
        // two aces and a king fall back to 12 hard.
        Assert.Equal(new HandValue(17, true), BlackjackScoring.Evaluate(Hand("Ac", "6d")));
        Assert.Equal(new HandValue(12, false), BlackjackScoring.Evaluate(Hand("Ac", "Ad", "Kh")));
        // A bust keeps its real total rather than a capped one.
        Assert.True(BlackjackScoring.Evaluate(Hand("Kc", "Qd", "5h")) is { Total: 25, IsBust: true });
        Assert.True(BlackjackScoring.IsNatural(Hand("Ac", "Jd"), isFromSplit: false));
        Assert.False(BlackjackScoring.IsNatural(Hand("Ac", "Jd"), isFromSplit: true));
        // Three sevens make 21 but not a natural, which needs two cards; a two-card 21 after a
        // split is not one either.
        Assert.False(BlackjackScoring.IsNatural(Hand("7c", "7d", "7h"), isFromSplit: false));
        Assert.Equal(new PayoutRatio(2, 1), BlackjackRules.Default.WinPays(6));
    }

    [Fact]
    public void Replay_rebuilds_a_logged_round_and_refuses_a_bad_log()
    {
        var seed = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        var shoe = BlackjackReplay.NewShoe(BlackjackRules.Default, seed);
        var round = new BlackjackRound(BlackjackRules.Default, shoe);
        var log = new BlackjackRoundLog
        {
            Seats = [new() { Seat = 2, UserId = Guid.NewGuid(), Bet = 30 }, new() { Seat = 5, UserId = Guid.NewGuid(), Bet = 10 }]
        };
        // The round is played live from the seeded shoe, and each move is logged and applied
        // through BlackjackReplay.Apply, so the log matches what happened exactly.
        foreach (var s in log.Seats) round.PlaceBet(s.Seat, s.Bet);
        round.Deal();
        if (round.Phase == BlackjackPhase.Insurance) round.FinishInsurance();
        while (round.ActiveSeat is { } seat)
        {
            // Each hand hits below 15 when Hit is legal and otherwise stands; the loop ends when
            // no seat is active.
            var action = round.ActiveHand!.Value.Total < 15 && (round.LegalActions(seat) & BlackjackActions.Hit) != 0
                ? BlackjackActions.Hit : BlackjackActions.Stand;
            log.Moves.Add(new() { Seat = seat, Move = BlackjackReplay.MoveName(action) });
            BlackjackReplay.Apply(round, log.Moves[^1]);
        }
        round.PlayDealer();

        // Replaying from the same seed and log must rebuild the same dealer cards and the same
        // outcomes, payouts and cards for each hand.
        var replayed = BlackjackReplay.Replay(BlackjackRules.Default, seed, log);
        var expected = BlackjackReplay.ToResult(round, log);
        var actual = BlackjackReplay.ToResult(replayed, log);
        Assert.Equal(expected.DealerCards, actual.DealerCards);
        Assert.Equal(expected.Hands.Select(h => (h.UserId, h.Outcome, h.Payout, string.Join(" ", h.Cards))),
            actual.Hands.Select(h => (h.UserId, h.Outcome, h.Payout, string.Join(" ", h.Cards))));

        // A move after the round is over and an unknown move name are each refused, and so is the
        // same log with its shoe offset set to the shoe's length.
        log.Moves.Add(new() { Seat = 2, Move = "hit" });
        Assert.Throws<GameRuleException>(() => BlackjackReplay.Replay(BlackjackRules.Default, seed, log));
        log.Moves.Clear();
        log.Moves.Add(new() { Seat = 2, Move = "dance" });
        Assert.Throws<GameRuleException>(() => BlackjackReplay.Replay(BlackjackRules.Default, seed, log));
        log.ShoeOffset = shoe.Count;
        Assert.Throws<GameRuleException>(() => BlackjackReplay.Replay(BlackjackRules.Default, seed, log));
    }

    [Fact]
    public void Rules_refuse_bad_bets_turns_and_settings()
    {
        var round = new BlackjackRound(BlackjackRules.Default, new Stack("9c", "Th", "8d", "7s", "6h", "5c"));
        // A 25 bet, off the default 10 unit, and a bet on seat 7 are refused, and Deal needs at
        // least one bet.
        Assert.Throws<GameRuleException>(() => round.PlaceBet(0, 25));
        Assert.Throws<GameRuleException>(() => round.PlaceBet(7, 10));
        Assert.Throws<GameRuleException>(() => round.Deal());
        round.PlaceBet(0, 10);
        // A seat can bet only once per round, and the dealer cannot play before the deal.
        Assert.Throws<GameRuleException>(() => round.PlaceBet(0, 10));
        round.PlaceBet(1, 10);
        Assert.Throws<GameRuleException>(() => round.PlayDealer());
        round.Deal();                         // 9 7 and T 6 against an 8 up: no insurance
        // Seat 0 acts first, so seat 1 hitting is refused, as is insurance outside the insurance
        // phase.
        var wrongTurn = Assert.Throws<GameRuleException>(() => round.Hit(1));
        Assert.Contains("not seat 1's turn", wrongTurn.Message);
        Assert.Throws<GameRuleException>(() => round.Insure(0));
        round.Stand(0);
        // After standing, seat 0 has no turn left, and seat 1's T 6 is not a pair, so it cannot
        // split.
        Assert.Throws<GameRuleException>(() => round.Stand(0));
        var illegal = Assert.Throws<GameRuleException>(() => round.Split(1));
        Assert.Contains("cannot Split", illegal.Message);

        // The settings checks refuse a 5 bet unit with a 5 minimum, nine decks, and two card-count
        // bonuses with the same count 5.
        Assert.Throws<ArgumentException>(() => new BlackjackRound(new BlackjackRules { BetUnit = 5, MinBet = 5 }, new Stack()));
        Assert.Throws<ArgumentException>(() => new BlackjackRules { DeckCount = 9 }.Validate());
        Assert.Throws<ArgumentException>(() => new BlackjackRules { CardCountBonuses = [new(5, new(3, 2)), new(5, new(2, 1))] }.Validate());
    }
}
