/*
 * Rebuilds a round from seed, rules and log: it builds the shoe, discards ShoeOffset cards, places
 * the logged bets, deals, applies leading insurance moves, then every other move, and finally
 * plays the dealer. A log that breaks the rules, stops early or runs on past the players' turns
 * raises GameRuleException. ToResult turns the settled round into wire objects, matching seats to
 * users through the log. Apply and MoveName share the move strings, so recorded and replayed logs
 * agree.
 */
using Casino.Games.Cards;
using Casino.Games.Random;
using Casino.Shared.Contracts;

namespace Casino.Games.Blackjack;

/// <summary>
/// A hand log is the seed, the rules and one line per player action. Replaying those three
/// reproduces every card of the round — no record holds a dealt card.
/// </summary>
public static class BlackjackReplay
{
    /// <summary>The same seed and rules always produce the same shoe.</summary>
    public static Shoe NewShoe(BlackjackRules rules, byte[] seed)
    {
        if (rules is null) throw new ArgumentNullException(nameof(rules));
        // The random source is disposed when this method returns; the Shoe constructor has already
        // used it for its shuffle.
        using var random = new SeededRandom(seed);
        return new Shoe(rules.DeckCount, random, rules.ShoePenetrationPercent);
    }

    /// <summary>
    /// Replays a logged round — every seat bet, the deal, all actions, and the dealer's play.
    /// Throws <see cref="GameRuleException"/> if the log is not one the rules would have produced.
    /// </summary>
    public static BlackjackRound Replay(
        BlackjackRules rules,
        byte[] seed, BlackjackRoundLog log)
    {
        if (log is null) throw new GameRuleException("The round log is missing.");
        if (log.Seats is null || log.Seats.Count == 0) throw new GameRuleException("The round has no seats.");

        Shoe shoe = NewShoe(rules, seed);
        // Valid offsets run from 0 to Count - 1; for example, a 312-card shoe accepts 0 through
        // 311. An offset equal to the shoe size is rejected even before any dealing.
        if (log.ShoeOffset is < 0 || log.ShoeOffset >= shoe.Count)
            throw new GameRuleException($"Shoe offset {log.ShoeOffset} is outside the shoe (0–{shoe.Count - 1}).");

        // Drops the cards earlier rounds took from this shoe, so this round starts at the same
        // card the live table did.
        for (var skipped = 0; skipped < log.ShoeOffset; skipped++) shoe.Draw();

        // The guard turns an exhausted shoe into a GameRuleException, so a log that would overdraw
        // reads as an invalid log.
        var round = new BlackjackRound(rules, new GuardedCards(shoe));
        // Log order does not matter for play, because the round keeps seats sorted by number;
        // duplicate seats and bad amounts are rejected by PlaceBet.
        foreach (BlackjackSeatLog seat in log.Seats) round.PlaceBet(seat.Seat, seat.Bet);
        // Deal can leave the round in Insurance, PlayerTurns, or already in DealerTurn when every
        // hand finished on the deal.
        round.Deal();

        IReadOnlyList<BlackjackMoveLog> moves = log.Moves ?? [];
        var cursor = 0;

        // insurance decisions come before any other move
        if (round.Phase == BlackjackPhase.Insurance)
        {
            // Only a leading run of insurance moves is consumed here. A later insurance move fails
            // inside Apply, because Insure is no longer legal once the phase has moved on.
            for (; cursor < moves.Count && moves[cursor].Move == "insurance"; cursor++)
                Apply(round, moves[cursor]);
            // Called even when nobody insured, because the dealer's peek and the first turn happen
            // only here.
            round.FinishInsurance();
        }

        for (var index = cursor; index < moves.Count; index++)
        {
            BlackjackMoveLog move = moves[index];
            // Moves left over after every hand is done are rejected rather than ignored.
            if (round.Phase != BlackjackPhase.PlayerTurns)
                throw new GameRuleException($"Move {index} ({move.Move}, seat {move.Seat}) comes after the players' turns ended.");
            Apply(round, move);
        }

        // Reached when the moves ran out while some hand still awaited a decision.
        if (round.Phase != BlackjackPhase.DealerTurn)
            throw new GameRuleException("The log ends before every hand is finished.");

        round.PlayDealer();

        return round;
    }

    /// <summary>Builds the wire result for a finished round.</summary>
    /// <param name="round">The replayed round.</param>
    /// <param name="log">
    /// The log the round was replayed from. Per-hand user assignment comes from the log's seats.
    /// </param>
    public static BlackjackRoundResult ToResult(
        BlackjackRound round,
        BlackjackRoundLog log)
    {
        if (round.Phase != BlackjackPhase.Complete)
            throw new InvalidOperationException("The round is not complete.");

        // The round's seats were placed from these same log entries, so every seat number in the
        // results has a user here.
        Dictionary<int, Guid> users = log.Seats.ToDictionary(s => s.Seat, s => s.UserId);

        // Hands come out in PlayDealer's settlement order: ascending seat, then hand index within
        // the seat.
        return new BlackjackRoundResult
        {
            Log = log,
            DealerCards = round.Dealer.Cards.Select(c => c.ToString()).ToList(),
            DealerTotal = round.Dealer.Value.Total,
            DealerNatural = round.Dealer.IsNatural,
            Hands = round.Results.Select(r => new BlackjackHandResultDto
            {
                Seat = r.Seat,
                HandIndex = r.HandIndex,
                UserId = users[r.Seat],
                Cards = r.Cards.Select(c => c.ToString()).ToList(),
                Total = r.Total,
                Stake = r.Stake,
                IsDoubled = r.IsDoubled,
                IsFromSplit = r.IsFromSplit,
                IsNatural = r.IsNatural,
                IsBust = r.IsBust,
                Outcome = r.Outcome.ToString(),
                Payout = r.Payout
            }).ToList(),
            Insurance = round.Seats.Where(s => s.Insurance > 0).Select(s => new BlackjackInsuranceDto
            {
                Seat = s.Number,
                UserId = users[s.Number],
                Bet = s.Insurance,
                Payout = s.InsurancePayout
            }).ToList()
        };
    }

    /// <summary>Applies one logged move. Used in replay and by the verifying client.</summary>
    public static void Apply(BlackjackRound round, BlackjackMoveLog move)
    {
        // Move names are matched exactly and case-sensitively. Each round method checks legality
        // itself and throws GameRuleException on an illegal move.
        switch (move.Move)
        {
            case "hit": round.Hit(move.Seat); break;
            case "stand": round.Stand(move.Seat); break;
            case "double": round.Double(move.Seat); break;
            case "split": round.Split(move.Seat); break;
            case "surrender": round.Surrender(move.Seat); break;
            case "insurance": round.Insure(move.Seat); break;
            default: throw new GameRuleException($"Unknown move '{move.Move}'.");
        }
    }

    /// <summary>The log's name for a single action, so recording and verifying agree.</summary>
    public static string MoveName(BlackjackActions action) => action switch
    {
        BlackjackActions.Hit => "hit",
        BlackjackActions.Stand => "stand",
        BlackjackActions.Double => "double",
        BlackjackActions.Split => "split",
        BlackjackActions.Surrender => "surrender",
        BlackjackActions.Insurance => "insurance",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Not a single move.")
    };

    /// <summary>Refuses to draw past the end of the shoe.</summary>
    private sealed class GuardedCards(Shoe shoe) : ICardSource
    {
        /// <summary>
        /// Checks Remaining first, so the shoe's own InvalidOperationException for an empty shoe is
        /// never reached through this wrapper.
        /// </summary>
        public Card Draw() =>
            shoe.Remaining == 0 ? throw new GameRuleException("The shoe ran out of cards.") : shoe.Draw();
    }
}
