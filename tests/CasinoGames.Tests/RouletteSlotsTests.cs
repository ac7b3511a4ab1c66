/*
 * Exercises the roulette and slots engines end to end: bets are placed, a round is spun from a
 * fixed seed, and payouts and per-player nets are checked. Each outcome is written to a log and
 * replayed against the same seed. Tampered logs must be rejected with GameRuleException, and so
 * must bets or inputs that break the rules. The Fixed source lets the slots test pick exact reel
 * stops instead of seeded ones.
 */
using Casino.Games;
using Casino.Games.Random;
using Casino.Games.Roulette;
using Casino.Games.Slots;
using Casino.Shared.Contracts;
using Xunit;

namespace Casino.Games.Tests;

public class RouletteSlotsTests
{
    static readonly Guid Ana = Guid.NewGuid(), Ben = Guid.NewGuid();
    /// <summary>
    /// A fixed 32-byte seed, so the wheel and reels land the same way on every run and replays can
    /// be compared.
    /// </summary>
    static readonly byte[] Seed = Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>Hands out the given numbers in turn.</summary>
    sealed class Fixed(params int[] values) : IRandomSource
    {
        /// <summary>
        /// Index of the next value to hand out; calling Next more times than values were given
        /// throws.
        /// </summary>
        int _next;
        /// <summary>
        /// The modulo keeps each value inside the requested range, and a stop index already below
        /// the reel length passes through unchanged.
        /// </summary>
        public int Next(int maxExclusive) => values[_next++] % maxExclusive;
    }

    [Fact]
    public void Roulette_round_pays_logs_and_replays()
    {
        var round = new RouletteRound(RouletteRules.Default, Seed);
        // Spinning the wheel from the seed alone predicts the round's number, so the test can bet
        // straight on the winner.
        var number = RouletteWheel.Spin(Seed);
        var straight = RouletteSpot.Get(number.ToString());
        var red = RouletteSpot.Get("red");
        round.PlaceBet(Ana, straight, 10);
        round.PlaceBet(Ana, straight, 20);             // accumulates on the spot
        round.PlaceBet(Ben, red, 100);
        // A round cannot be logged before it has been spun.
        Assert.Throws<GameRuleException>(() => round.ToLog());

        Assert.Equal(number, round.Spin());
        // The two stakes combine into one bet of 30; at 35 to 1 it returns 30 × 35 = 1050 in
        // winnings plus the 30 stake, so 1080 in all.
        Assert.Equal(1080, round.PayoutOf(round.Bets[0]));
        // Net leaves out the stake: 1080 paid minus 30 staked.
        Assert.Equal(1050, round.Net(Ana));
        var redWins = RouletteWheel.ColorOf(number) == RouletteColor.Red;
        Assert.Equal(redWins ? 100 : -100, round.Net(Ben));

        var result = round.ToResult();
        Assert.Equal(RouletteWheel.ColorOf(number).ToString().ToLowerInvariant(), result.Color);
        var log = round.ToLog();
        Assert.Equal(round.Payouts().Sum(p => p.Amount), RouletteRound.Replay(RouletteRules.Default, Seed, log).Payouts().Sum(p => p.Amount));

        // Adding one modulo 37 keeps the number on the wheel (0 to 36) but makes it differ from
        // the seeded result.
        log.Number = (number + 1) % 37;
        Assert.Throws<GameRuleException>(() => RouletteRound.Replay(RouletteRules.Default, Seed, log));
        Assert.Throws<GameRuleException>(() => RouletteRound.Replay(RouletteRules.Default, Seed, null));
    }

    [Fact]
    public void Roulette_spots_and_limits()
    {
        Assert.Equal(157, RouletteSpot.All.Count);
        Assert.Equal(35, RouletteSpot.Get("17").PaysToOne);
        Assert.Equal(8, RouletteSpot.Get("0-1-2-3").PaysToOne);
        Assert.True(RouletteSpot.Get("31-32-33-34-35-36").IsInside);
        Assert.False(RouletteSpot.Get("column2").IsInside);
        Assert.Equal(Enumerable.Range(13, 12), RouletteSpot.Get("dozen2").Numbers);
        Assert.Throws<GameRuleException>(() => RouletteSpot.Get("purple"));
        Assert.Equal(RouletteColor.Green, RouletteWheel.ColorOf(0));

        var round = new RouletteRound(RouletteRules.Default, Seed);
        round.PlaceBet(Ana, RouletteSpot.Get("5"), 450);
        // Adding 100 to the 450 already on spot 5 is expected to break a limit; on red, 15 is
        // refused and 5000 is accepted.
        Assert.Throws<GameRuleException>(() => round.PlaceBet(Ana, RouletteSpot.Get("5"), 100));
        Assert.Throws<GameRuleException>(() => round.PlaceBet(Ana, RouletteSpot.Get("red"), 15));
        round.PlaceBet(Ana, RouletteSpot.Get("red"), 5000);
        var rules = new RouletteRules { MaxSpots = 1 };
        var limited = new RouletteRound(rules, Seed);
        limited.PlaceBet(Ana, RouletteSpot.Get("1"), 10);
        Assert.Throws<GameRuleException>(() => limited.PlaceBet(Ana, RouletteSpot.Get("2"), 10));
        // A round with no bets cannot be spun.
        Assert.Throws<GameRuleException>(() => new RouletteRound(RouletteRules.Default, Seed).Spin());
        round.Spin();
        // Betting closes once the wheel has spun.
        Assert.Throws<GameRuleException>(() => round.PlaceBet(Ben, RouletteSpot.Get("1"), 10));
        Assert.Throws<ArgumentException>(() => new RouletteRules { MaxSpots = 0 }.Validate());
    }

    [Fact]
    public void Slots_spin_reads_the_lines_and_replays()
    {
        var rules = SlotsRules.Default;
        // stops that put three sevens across the centre: find each reel's seven
        var stops = rules.Reels.Select(r => r.ToList().IndexOf(SlotSymbol.Seven)).ToArray();
        // Fixed hands out each reel's seven index, in reel order.
        var jackpot = SlotsSpin.Spin(rules, new Fixed(stops), 50);
        Assert.True(jackpot.IsJackpot);
        Assert.Contains(jackpot.Wins, w => w is { Line: 0, Symbol: SlotSymbol.Seven, Count: 3, Payout: 10_000 });
        Assert.Equal(jackpot.Wins.Sum(w => w.Payout), jackpot.Payout);

        var spin = SlotsSpin.Spin(rules, Seed, 100);
        var log = spin.ToLog(Ana);
        var result = spin.ToResult(log);
        Assert.Equal(3, result.Reels.Count);
        Assert.All(result.Reels, reel => Assert.Equal(3, reel.Count));
        Assert.Equal(spin.Symbol(1, 0).ToString(), result.Reels[1][0]);
        Assert.Equal(spin.Payout, SlotsSpin.Replay(rules, Seed, log).Payout);

        // Moving one stop by one, wrapping at the reel's length, keeps it a valid index but no
        // longer matches the seed.
        log.Stops[0] = (log.Stops[0] + 1) % rules.Reels[0].Count;
        Assert.Throws<GameRuleException>(() => SlotsSpin.Replay(rules, Seed, log));
        Assert.Throws<GameRuleException>(() => SlotsSpin.Spin(rules, Seed, 15));
        // Evaluate needs one stop per reel, and each stop must fall inside its reel.
        Assert.Throws<GameRuleException>(() => SlotsSpin.Evaluate(rules, [0, 0], 10));
        Assert.Throws<GameRuleException>(() => SlotsSpin.Evaluate(rules, [0, 0, 99], 10));
        // Only the two leading cherries count toward the win, which pays 5.
        Assert.Equal(5, rules.LinePays([SlotSymbol.Cherry, SlotSymbol.Cherry, SlotSymbol.Lemon], out _, out var count));
        Assert.Equal(2, count);
        Assert.Throws<ArgumentException>(() => new SlotsRules { BetUnit = 7 }.Validate());
    }
}
