/*
 * Stand-in for the game service's settlement: it replays a round's log with the game rules of
 * 001, checks the recorded wagers and the claimed payouts against the replay, pays, and keeps the
 * result for the round and the players' stats.
 */
using Casino.Games;
using Casino.Games.Blackjack;
using Casino.Games.Poker;
using Casino.Games.Roulette;
using Casino.Games.Slots;
using Casino.Shared;
using Casino.Shared.Contracts;
using Casino.Shared.Ledger;

namespace Casino.GameService;

public static class Settlement
{
    /// <summary>What the replay says each player staked and got back, plus the result to keep.</summary>
    sealed record Replayed(Dictionary<Guid, long> Stakes, Dictionary<Guid, long> Payouts, object Result);

    public static SettleRoundResponse Settle(Store store, Round round, SettleRoundRequest request)
    {
        if (round.Status != RoundStatuses.Open) throw Store.Error(409, ErrorCodes.RoundNotOpen, "The round is not open.");
        Replayed replayed;
        try { replayed = Replay(round, request); }
        catch (Exception e) when (e is GameRuleException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            throw Store.Error(422, ErrorCodes.InvalidRoundResult, "The round's log does not replay: " + e.Message);
        }

        var poker = round.GameType == GameTypes.Poker;
        var wagered = poker ? replayed.Stakes : round.Bets.GroupBy(b => b.Key.User).ToDictionary(g => g.Key, g => g.Sum(b => b.Value));
        if (!Same(wagered, replayed.Stakes)) throw Store.Error(422, ErrorCodes.RoundBetsMismatch, "The wagers do not match the log.");
        var claimed = request.Payouts.GroupBy(p => p.UserId).ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));
        if (!Same(claimed, replayed.Payouts)) throw Store.Error(422, ErrorCodes.RoundPayoutMismatch, "The payouts do not match the log.");

        var players = wagered.Keys.Union(claimed.Keys).Select(store.Get).ToList();
        if (poker)
        {
            // Poker stakes leave the wallets only now, so every player must still cover theirs.
            if (players.Any(p => p.Balance < wagered.GetValueOrDefault(p.Id)))
                throw Store.Error(409, ErrorCodes.InsufficientFunds, "A player can no longer cover their stake.");
            foreach (var p in players.Where(p => wagered.GetValueOrDefault(p.Id) > 0))
                store.Post(p, TransactionTypes.PokerBet, -wagered[p.Id], round.Id);
        }
        foreach (var p in players.Where(p => claimed.GetValueOrDefault(p.Id) > 0))
            store.Post(p, poker ? TransactionTypes.PokerWin : TransactionTypes.Payout, claimed[p.Id], round.Id);

        round.Status = RoundStatuses.Settled;
        round.EndedAt = DateTimeOffset.UtcNow;
        round.Result = replayed.Result;
        foreach (var (user, amount) in claimed) round.Payouts[user] = amount;
        var response = new SettleRoundResponse { RoundId = round.Id };
        foreach (var p in players)
        {
            var bet = wagered.GetValueOrDefault(p.Id);
            var paid = claimed.GetValueOrDefault(p.Id);
            response.Players.Add(new SettledPlayer
            {
                UserId = p.Id, TotalBet = bet, TotalPayout = paid, Net = paid - bet, Balance = p.Balance,
                Outcome = Outcome(round, p.Id, paid - bet),
            });
            Record(p, round, bet, paid);
        }
        return response;
    }

    static bool Same(Dictionary<Guid, long> a, Dictionary<Guid, long> b) =>
        a.Where(x => x.Value != 0).OrderBy(x => x.Key).SequenceEqual(b.Where(x => x.Value != 0).OrderBy(x => x.Key));

    static Dictionary<Guid, long> Sum(IEnumerable<(Guid User, long Amount)> items) =>
        items.GroupBy(i => i.User).ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));

    static Replayed Replay(Round round, SettleRoundRequest request)
    {
        switch (round.GameType)
        {
            case GameTypes.Blackjack:
            {
                var log = request.Blackjack ?? throw new GameRuleException("The blackjack log is missing.");
                var game = BlackjackReplay.Replay(BlackjackRules.Default, round.Seed, log);
                var result = BlackjackReplay.ToResult(game, log);
                var stakes = Sum(result.Hands.Select(h => (h.UserId, h.Stake)).Concat(result.Insurance.Select(i => (i.UserId, i.Bet))));
                var payouts = Sum(result.Hands.Select(h => (h.UserId, h.Payout)).Concat(result.Insurance.Select(i => (i.UserId, i.Payout))));
                return new(stakes, payouts, result);
            }
            case GameTypes.Roulette:
            {
                var game = RouletteRound.Replay(RouletteRules.Default, round.Seed, request.Roulette);
                return new(Sum(game.Bets.Select(b => (b.UserId, b.Amount))), Sum(game.Payouts().Select(p => (p.UserId, p.Amount))), game.ToResult());
            }
            case GameTypes.Slots:
            {
                var spin = SlotsSpin.Replay(SlotsRules.Default, round.Seed, request.Slots);
                return new(new() { [request.Slots!.UserId] = spin.Bet }, new() { [request.Slots.UserId] = spin.Payout }, spin.ToResult(request.Slots));
            }
            case GameTypes.Poker:
            {
                var hand = PokerHand.Replay(PokerRules.Default, round.Seed, request.Poker ?? throw new GameRuleException("The poker log is missing."));
                return new(hand.Players.ToDictionary(p => p.UserId, p => p.TotalBet), Sum(hand.Payouts().Select(p => (p.UserId, p.Amount))), hand.ToResult());
            }
            default: throw new GameRuleException("Unknown game type " + round.GameType + ".");
        }
    }

    static string Outcome(Round round, Guid user, long net) =>
        round.Result is PokerHandResult poker && poker.Players.Any(p => p.UserId == user && p.Folded) ? RoundOutcomes.Fold
        : net > 0 ? RoundOutcomes.Win : net < 0 ? RoundOutcomes.Loss : RoundOutcomes.Push;

    /// <summary>Adds a settled round to a player's stats, the game's extras included.</summary>
    static void Record(User user, Round round, long bet, long paid)
    {
        if (!user.Games.TryGetValue(round.GameType, out var game))
            user.Games[round.GameType] = game = new GameStatsDto { GameType = round.GameType };
        game.RoundsPlayed++;
        game.TotalWagered += bet;
        game.TotalPaidOut += paid;
        if (paid > bet)
        {
            game.RoundsWon++;
            if (paid - bet > game.BiggestWin) (game.BiggestWin, game.BiggestWinRoundId, game.BiggestWinAt) = (paid - bet, round.Id, round.EndedAt);
        }

        switch (round.Result)
        {
            case BlackjackRoundResult bj:
                var stats = user.Blackjack ??= new BlackjackStatsDto();
                foreach (var hand in bj.Hands.Where(h => h.UserId == user.Id))
                {
                    stats.HandsPlayed++;
                    if (hand.IsBust) stats.Busts++;
                    if (hand.IsNatural) { stats.NaturalBlackjacks++; stats.LastNaturalRoundId = round.Id; }
                }
                break;
            case SlotsSpinResult spin:
                var slots = user.Slots ??= new SlotsStatsDto();
                slots.LinesWon += spin.Wins.Count;
                slots.ThreeOfAKinds += spin.Wins.Count(w => w.Count == 3);
                if (spin.Jackpot) { slots.Jackpots++; slots.LastJackpotRoundId = round.Id; }
                break;
            case PokerHandResult poker:
                var mine = poker.Players.First(p => p.UserId == user.Id);
                var ps = user.Poker ??= new PokerStatsDto();
                if (mine.TotalPayout > 0) ps.HandsWon++;
                if (poker.Showdown && !mine.Folded) ps.ShowdownsReached++;
                if (mine.Hand is { } best && poker.Showdown && best.Rank > ps.BestHandRank)
                    (ps.BestHandRank, ps.BestHandName, ps.BestHandCards, ps.BestHandRoundId) = (best.Rank, best.Name, string.Join(" ", best.Cards), round.Id);
                break;
        }
    }

    /// <summary>Refunds every wager of an open round.</summary>
    public static VoidRoundResponse Void(Store store, Round round)
    {
        if (round.Status != RoundStatuses.Open) throw Store.Error(409, ErrorCodes.RoundNotOpen, "The round is not open.");
        var response = new VoidRoundResponse { RoundId = round.Id };
        foreach (var (user, amount) in round.Bets.GroupBy(b => b.Key.User).Select(g => (g.Key, g.Sum(b => b.Value))))
        {
            store.Post(store.Get(user), TransactionTypes.Refund, amount, round.Id);
            response.Refunds++;
            response.RefundedTotal += amount;
        }
        round.Status = RoundStatuses.Voided;
        round.EndedAt = DateTimeOffset.UtcNow;
        return response;
    }
}
