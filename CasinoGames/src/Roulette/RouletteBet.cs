/*
 * Runs one roulette round. RouletteBet holds one player's accumulated stake on one spot.
 * RouletteRound collects bets through PlaceBet and spins exactly once from the seed it was opened
 * with, then answers payouts, nets, logs and results. The order of calls matters: bets first, then
 * one Spin, then the settlement methods, which throw through FinalNumber before the wheel has
 * spun. Replay rebuilds a round by placing the logged bets again and checks that the seed gives
 * the logged number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Casino.Shared.Contracts;

namespace Casino.Games.Roulette;

/// <summary>A player's stake on one spot.</summary>
public sealed class RouletteBet
{
    /// <summary>
    /// The constructor and the Amount setter are internal, so only RouletteRound creates bets and
    /// changes their amounts.
    /// </summary>
    internal RouletteBet(Guid userId, RouletteSpot spot)
    {
        UserId = userId;
        Spot = spot;
    }

    public Guid UserId { get; }
    public RouletteSpot Spot { get; }
    public long Amount { get; internal set; }
}

/// <summary>
/// A round of roulette: bets go out, the wheel is spun off the round's seed, and the round can be
/// rebuilt from its log and that seed.
/// </summary>
public sealed class RouletteRound
{
    /// <summary>
    /// Kept until Spin, the only reader of this seed.
    /// </summary>
    private readonly byte[] _seed;
    /// <summary>
    /// Bets stay in the order first placed, and ToLog and ToResult list them in that order.
    /// </summary>
    private readonly List<RouletteBet> _bets = new();

    /// <param name="seed">This round's seed; see <see cref="RouletteWheel.Spin"/>.</param>
    public RouletteRound(RouletteRules rules, byte[] seed)
    {
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _seed = seed ?? throw new ArgumentNullException(nameof(seed));
    }

    public RouletteRules Rules { get; }
    public IReadOnlyList<RouletteBet> Bets => _bets;

    /// <summary>The winning number, once the wheel has been spun.</summary>
    public int? Number { get; private set; }

    /// <summary>
    /// Puts more on a spot — stakes on one spot accumulate into one bet, as on a real felt, rather
    /// than overwriting. Validates the whole bet before changing anything: limits are per spot, so
    /// adding to an existing bet can break a cap the new part alone wouldn't.
    /// </summary>
    public void PlaceBet(Guid userId, RouletteSpot spot, long amount)
    {
        // Betting closes as soon as a number exists.
        if (Number is not null)
            throw new GameRuleException("The wheel has already spun.");

        var bet = _bets.FirstOrDefault(b => b.UserId == userId && b.Spot == spot);
        // Limits apply to the whole accumulated bet: with an inside cap of 500 and 450 already
        // out, adding 100 is refused, since 100 > 500 − 450.
        if (!Rules.CanAdd(spot, bet?.Amount ?? 0, amount))
            throw new GameRuleException($"Bets on {spot} are {Rules.BetUnit}–{Rules.MaxBet(spot)} " +
                                        $"in steps of {Rules.BetUnit}.");

        if (bet is null)
        {
            // The spot limit is checked only when a new spot is opened; adding to an existing spot
            // never counts against it.
            if (_bets.Count(b => b.UserId == userId) >= Rules.MaxSpots)
                throw new GameRuleException($"At most {Rules.MaxSpots} different bets per player.");

            bet = new RouletteBet(userId, spot);
            _bets.Add(bet);
        }

        // Nothing changes until every check has passed, so a refused bet leaves the round as it
        // was.
        bet.Amount += amount;
    }

    /// <summary>
    /// Spins the wheel — one draw off the seed the round was opened with, so the seed saved with the
    /// round is enough to prove the number.
    /// </summary>
    public int Spin()
    {
        if (Number is not null)
            throw new GameRuleException("The wheel has already spun.");
        // An empty round can't spin, so Replay of a log with no bets fails here.
        if (_bets.Count == 0)
            throw new GameRuleException("Nobody has bet.");

        // Setting Number is what makes a second Spin, and any later PlaceBet, throw.
        Number = RouletteWheel.Spin(_seed);
        return Number.Value;
    }

    /// <summary>What a bet pays.</summary>
    public long PayoutOf(RouletteBet bet) => bet.Spot.Payout(FinalNumber, bet.Amount);

    /// <summary>A player's profit on the round — positive is the win.</summary>
    public long Net(Guid userId) =>
        _bets.Where(b => b.UserId == userId).Sum(b => PayoutOf(b) - b.Amount);

    /// <summary>Per-player totals, for the pool settlement; players paid nothing are omitted.</summary>
    public IEnumerable<PlayerPayout> Payouts() =>
        _bets.GroupBy(b => b.UserId)
            .Select(g => new PlayerPayout { UserId = g.Key, Amount = g.Sum(PayoutOf) })
            .Where(p => p.Amount > 0);

    /// <summary>
    /// Records the round exactly as played — the bets and the number, stakes accumulated, spots in
    /// the code <c>RouletteSpot</c> reads. The seed is not part of the log.
    /// </summary>
    public RouletteRoundLog ToLog() => new()
    {
        Number = FinalNumber,
        Bets = _bets
            .Select(b => new RouletteBetLog { UserId = b.UserId, Spot = b.Spot.Code, Amount = b.Amount })
            .ToList()
    };

    /// <summary>The round's result — the log's shape with results added.</summary>
    public RouletteRoundResult ToResult() => new()
    {
        Number = FinalNumber,
        Color = RouletteWheel.ColorOf(FinalNumber).ToString().ToLowerInvariant(),
        Bets = _bets.Select(b => new RouletteBetResultDto
        {
            UserId = b.UserId,
            Spot = b.Spot.Code,
            Amount = b.Amount,
            Payout = PayoutOf(b)
        }).ToList()
    };

    /// <summary>
    /// PayoutOf, ToLog and ToResult go through this, so they throw before the spin. Net for a
    /// player with no bets sums nothing and returns 0 without reaching it. Payouts is lazy and
    /// throws only once it is enumerated.
    /// </summary>
    private int FinalNumber => Number ?? throw new GameRuleException("The wheel hasn't spun yet.");

    /// <summary>
    /// Rebuilds a round from its log under the same rules and the round's seed, and checks the number
    /// the seed gives against the one the log records.
    /// </summary>
    public static RouletteRound Replay(RouletteRules rules, byte[] seed, RouletteRoundLog? log)
    {
        // Covers both a null log and a log with a null bet list.
        if (log?.Bets is null)
            throw new GameRuleException("The round log is missing.");

        var round = new RouletteRound(rules, seed);
        foreach (var bet in log.Bets)
        {
            if (bet is null)
                throw new GameRuleException("The round log has an empty bet.");

            // Going through PlaceBet applies the same limits once more and merges repeated spots,
            // so a log that broke a cap or the spot count fails to replay.
            round.PlaceBet(bet.UserId, RouletteSpot.Get(bet.Spot), bet.Amount);
        }

        var number = round.Spin();
        // The bets are placed before the spin, yet the number depends only on the seed; the check
        // ties the logged number to that seed.
        if (number != log.Number)
            throw new GameRuleException($"The log says {log.Number}, " +
                                        $"but this round's seed gives {number}.");

        return round;
    }
}
