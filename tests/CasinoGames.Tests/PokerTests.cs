/*
 * Tests the poker engine. A PokerHand is built from rules, a card source or seed, a button seat
 * and (seat, user, stack) players, then driven with Act until it completes, and its log is
 * replayed through PokerHand.Replay. HandEvaluator.Best is checked for category names, card order
 * and tie-breaking by rank.
 */
using Casino.Games;
using Casino.Games.Cards;
using Casino.Games.Poker;
using Xunit;

namespace Casino.Games.Tests;

public class PokerTests
{
    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();

    sealed class Stack(params string[] codes) : ICardSource
    {
        readonly Queue<Card> _cards = new(codes.Select(Card.Parse));
        public Card Draw() => _cards.Dequeue();
    }

    static PokerHandValue Best(string cards) => HandEvaluator.Best(cards.Split(' ').Select(Card.Parse).ToList());

    [Fact]
    public void All_in_hand_splits_side_pots_and_replays_from_its_log()
    {
        var seed = new byte[32];
        // With the button at seat 0, seats 3 and 5 post the blinds, and seat 0 acts first facing
        // 20.
        var hand = new PokerHand(PokerRules.Default, seed, 0, [(0, A, 100), (3, B, 300), (5, C, 300)]);
        Assert.Equal((3, 5), (hand.SmallBlindSeat, hand.BigBlindSeat));
        Assert.Equal(0, hand.ActingSeat);
        Assert.Equal(20, hand.Options().ToCall);

        // Raising to 100 puts all of seat 0's stack in, and seat 5 cannot act before seat 3.
        hand.Act(0, PokerMove.Raise, 100);             // all in
        Assert.Throws<GameRuleException>(() => hand.Act(5, PokerMove.Call));
        hand.Act(3, PokerMove.Raise, 300);
        hand.Act(5, PokerMove.Call);

        // With everyone all in, the board runs out to the river: 100 from each of three players
        // makes a 300 main pot, and 200 each from seats 3 and 5 makes a 400 side pot.
        Assert.True(hand.IsComplete);
        Assert.Equal(PokerStreet.River, hand.Street);
        Assert.Equal(700, hand.TotalPot);
        Assert.Equal([300L, 400L], hand.Pots.Select(p => p.Pot.Amount));
        Assert.Equal(700, hand.Players.Sum(p => p.Payout));

        // A replay from the same seed and log must give back the moves, a five-card board and the
        // same payouts, with each player's hand shown.
        var replayed = PokerHand.Replay(PokerRules.Default, seed, hand.ToLog());
        var result = replayed.ToResult();
        Assert.Equal(["raise", "raise", "call"], result.Log.Moves.Select(m => m.Move));
        Assert.Equal(5, result.Board.Count);
        Assert.Equal(hand.Players.Select(p => p.Payout), result.Players.Select(p => p.TotalPayout));
        Assert.All(result.Players, p => Assert.NotNull(p.Hand));
    }

    [Fact]
    public void Betting_rules_refuse_bad_moves_and_logs()
    {
        var hand = new PokerHand(PokerRules.Default, new Stack("2c", "3c", "4c", "5c", "9h", "Th", "Jh", "Qh", "Kh"),
            0, [(0, A, 200), (1, B, 200)]);
        Assert.Equal(0, hand.SmallBlindSeat);          // heads up the button posts the small blind
        // Seat 0 faces the big blind, so it cannot check, and raises to 30 and 45 are refused
        // because raises run from 40 in steps of 10.
        Assert.Throws<GameRuleException>(() => hand.Act(0, PokerMove.Check));
        Assert.Throws<GameRuleException>(() => hand.Act(0, PokerMove.Raise, 30));
        Assert.Throws<GameRuleException>(() => hand.Act(0, PokerMove.Raise, 45));
        hand.Act(0, PokerMove.Call);
        hand.Act(1, PokerMove.Check);
        Assert.Equal(PokerStreet.Flop, hand.Street);
        Assert.Equal(3, hand.Board.Count);
        // After the flop the big blind, seat 1, acts first and has nothing to call.
        Assert.Equal(1, hand.ActingSeat);
        Assert.Throws<GameRuleException>(() => hand.Act(1, PokerMove.Call));
        hand.Act(1, PokerMove.Raise, 40);
        hand.Act(0, PokerMove.Fold);
        // The fold ends the hand without a showdown, and seat 1 collects 80: the two 20 blinds
        // plus its 40 bet.
        Assert.False(hand.IsShowdown);
        Assert.Equal(80, hand.Players.Single(p => p.Seat == 1).Payout);
        Assert.Throws<GameRuleException>(() => hand.Act(0, PokerMove.Check));

        // A hand with one player, with the same user twice, or with the button on an empty seat is
        // refused.
        Assert.Throws<GameRuleException>(() => new PokerHand(PokerRules.Default, new byte[32], 0, [(0, A, 100)]));
        Assert.Throws<GameRuleException>(() => new PokerHand(PokerRules.Default, new byte[32], 0, [(0, A, 100), (1, A, 100)]));
        Assert.Throws<GameRuleException>(() => new PokerHand(PokerRules.Default, new byte[32], 2, [(0, A, 100), (1, B, 100)]));
        var log = hand.ToLog();
        // The log fails to replay with its last move dropped, and again with an unknown move name
        // as well.
        log.Moves.RemoveAt(log.Moves.Count - 1);
        Assert.Throws<GameRuleException>(() => PokerHand.Replay(PokerRules.Default, new byte[32], log));
        log.Moves[0].Move = "allin";
        Assert.Throws<GameRuleException>(() => PokerHand.Replay(PokerRules.Default, new byte[32], log));
    }

    [Fact]
    public void Evaluator_names_categories_and_breaks_ties()
    {
        var royal = Best("As Ks Qs Js Ts 2d 3c");
        Assert.Equal(("Royal flush", PokerCategory.StraightFlush), (royal.Name, royal.Category));
        // A-5 is the lowest straight, ordered from the 5 down with the ace last, and a six-high
        // straight beats it.
        var wheel = Best("Ah 2s 3d 4c 5h Kd Kc");
        Assert.Equal(PokerCategory.Straight, wheel.Category);
        Assert.Equal("5h 4c 3d 2s Ah", string.Join(" ", wheel.Cards));
        Assert.True(Best("6h 2s 3d 4c 5h").Rank > wheel.Rank);
        Assert.Equal("Straight flush", Best("5d 4d 3d 2d Ad").Name);
        Assert.Equal(PokerCategory.FourOfAKind, Best("9s 9h 9d 9c 2h").Category);
        var full = Best("3s 3h 3d Kc Kh");
        // A full house lists its three of a kind before the pair.
        Assert.Equal(("Full house", "3s 3h 3d Kc Kh"), (full.Name, string.Join(" ", full.Cards)));
        Assert.Equal(PokerCategory.Flush, Best("2h 7h 9h Jh Kh").Category);
        Assert.Equal(PokerCategory.ThreeOfAKind, Best("7s 7h 7d Kc 2h").Category);
        Assert.Equal(PokerCategory.TwoPair, Best("7s 7h 2d 2c Ah").Category);
        Assert.Equal(PokerCategory.Pair, Best("7s 7h 2d 3c Ah").Category);
        Assert.Equal(PokerCategory.HighCard, Best("7s 9h 2d 3c Ah").Category);

        // kickers decide within a category, and pairs before kickers
        Assert.True(Best("Ks Kh 9d 3c 2h").Rank > Best("Ks Kh 8d 7c 6h").Rank);
        Assert.True(Best("Ks Kh 2d 2c 3h").Rank > Best("Qs Qh Jd Jc Ah").Rank);
        Assert.Equal(Best("Ks Kh 9d 3c 2h").Rank, Best("Kd Kc 9s 3h 2c").Rank);
        Assert.Throws<ArgumentException>(() => Best("Ks Kh 9d 3c"));
    }
}
