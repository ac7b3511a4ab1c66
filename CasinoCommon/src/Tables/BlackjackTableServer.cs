/*
 * The blackjack table's server logic: seats, betting against a deadline, insurance, the players'
 * turns with a turn clock, the dealer, settlement through the game service and the results, on
 * BlackjackRound. The shoe is dealt on across rounds (the service's ContinueShoeOf and the log's
 * ShoeOffset replay it) until it needs a shuffle, and a new shoe comes with a new seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Casino.Common.Http;
using Casino.Games;
using Casino.Games.Blackjack;
using Casino.Games.Cards;
using Casino.Shared.Contracts;

namespace Casino.Common.Tables
{
    /// <summary>
    /// Driven by the table's calls (OnSit, OnLeave, OnBet, OnAction) and by OnTick for the
    /// deadlines. State changes end in Publish, which rebuilds the whole BlackjackTableState from
    /// the seats, the phase and the round.
    /// </summary>
    public sealed class BlackjackTableServer : TableServer, IBlackjackTableServer
    {
        /// <summary>
        /// Each is added to Now to set the deadline when its phase begins: betting, the insurance
        /// offer, and a player's turn.
        /// </summary>
        public const double BettingSeconds = 15, InsuranceSeconds = 10, TurnSeconds = 20;

        /// <summary>
        /// The table's record of a seated player. Busy marks a service call in flight, which blocks
        /// that seat's actions and the whole tick. Left keeps a departed player's seat until the
        /// next round starts.
        /// </summary>
        private sealed class Seat
        {
            public int Number;
            public ulong ClientId;
            public PlayerIdentity Player;
            public long Bet, Net;
            public bool Busy, InsuranceDecided, Left;
        }

        /// <summary>Counts what the round takes from the shoe, so the next round's log knows where to start.</summary>
        private sealed class Dealt : ICardSource
        {
            public Shoe Shoe;
            public int Count;
            /// <summary>
            /// Count rises with every draw and is reset only when a new shoe is made, so it is the
            /// total taken from the current shoe across rounds. Deal copies it into ShoeOffset.
            /// </summary>
            public Card Draw() { Count++; return Shoe.Draw(); }
        }

        private readonly BlackjackTable table;
        private readonly BlackjackRules rules = BlackjackRules.Default;
        /// <summary>
        /// Sorted by seat number, so seats are iterated, dealt and published in seat order.
        /// </summary>
        private readonly SortedDictionary<int, Seat> seats = new SortedDictionary<int, Seat>();
        private readonly Dealt shoe = new Dealt();
        private string phase = BlackjackTablePhases.Waiting;
        /// <summary>
        /// Zero means no clock is running; OnTick ignores the phase until a nonzero deadline has
        /// passed.
        /// </summary>
        private double deadline;
        private BlackjackRound round;
        private BlackjackRoundLog log;
        /// <summary>The round whose seed the current shoe came from; null means the next round starts a shoe.</summary>
        private Guid? shoeRound;
        private byte[] shoeSeed;
        /// <summary>
        /// True while SettleAsync is awaited; OnTick does nothing meanwhile, and Publish holds back
        /// the results.
        /// </summary>
        private bool settling;

        public BlackjackTableServer(BlackjackTable table, GameServiceClient service, Func<ulong, PlayerIdentity?> identify)
            : base(service, identify, GameTypes.Blackjack)
        {
            this.table = table;
            Publish();
        }

        protected override string TableId => table.TableId;
        protected override void Notice(ulong clientId, string message) => table.SendNotice(clientId, message);

        /// <summary>
        /// A seat marked Left no longer belongs to its client, so a player who walked away
        /// mid-round is treated as unseated and may take another free seat.
        /// </summary>
        private Seat SeatOf(ulong clientId) => seats.Values.FirstOrDefault(s => s.ClientId == clientId && !s.Left);

        public void OnSit(ulong clientId)
        {
            // Sitting twice does nothing, and a client without a redeemed identity is ignored
            // without a notice.
            if (SeatOf(clientId) != null) return;
            if (Identify(clientId) is not PlayerIdentity player) return;
            if (Distance(table.PlayerPosition(clientId), table.transform) > BlackjackTable.SitDistance)
            {
                Notice(clientId, "Walk up to the table to sit down.");
                return;
            }
            if (FreeSeat(table, rules.SeatCount, seats.Keys) is not int number)
            {
                Notice(clientId, "This table is full.");
                return;
            }
            seats[number] = new Seat { Number = number, ClientId = clientId, Player = player };
            // The first player to sit at an idle table opens betting; later arrivals join
            // whichever phase is running.
            if (phase == BlackjackTablePhases.Waiting) StartBetting();
            Publish();
        }

        public void OnLeave(ulong clientId)
        {
            var seat = SeatOf(clientId);
            if (seat == null) return;
            // A seat with money down plays on by itself (its turns stand) until the results.
            if (seat.Bet > 0 || seat.Busy) seat.Left = true;
            else seats.Remove(seat.Number);
            // An empty table drops back to Waiting instead of leaving its betting clock running;
            // other phases play their round out with the Left seats.
            if (seats.Count == 0 && phase == BlackjackTablePhases.Betting) { phase = BlackjackTablePhases.Waiting; deadline = 0; }
            Publish();
        }

        public async void OnBet(ulong clientId, long amount)
        {
            var seat = SeatOf(clientId);
            if (seat == null) return;
            // Busy covers a stake still being charged, so a second OnBet made during the await is
            // refused.
            if (phase != BlackjackTablePhases.Betting || seat.Bet > 0 || seat.Busy)
            {
                Notice(clientId, "Bets are closed for this hand.");
                return;
            }
            if (!rules.IsValidBet(amount))
            {
                Notice(clientId, $"Bets are {rules.MinBet}–{rules.MaxBet} in steps of {rules.BetUnit}.");
                return;
            }
            // Busy is set and published before the await, so this seat's other calls are refused
            // and OnTick won't deal while the service charges the stake.
            seat.Busy = true;
            Publish();
            // BetAsync also gets shoeRound, the round whose seed made the current shoe, or null. A
            // non-null long is the balance after the charge; anything else leaves the bet at zero,
            // so the seat is not dealt in.
            var balance = await BetAsync(clientId, seat.Player.UserId, amount, shoeRound);
            seat.Busy = false;
            if (balance is long left)
            {
                seat.Bet = amount;
                table.SendBalance(clientId, left);
            }
            Publish();
        }

        public async void OnAction(ulong clientId, BlackjackActions action)
        {
            var seat = SeatOf(clientId);
            if (seat == null || seat.Busy) return;
            if (phase == BlackjackTablePhases.Insurance)
            {
                // Seats not dealt into this round, and seats that have already answered, are
                // ignored.
                if (seat.InsuranceDecided || round.GetSeat(seat.Number) == null) return;
                if (action == BlackjackActions.Insurance && (round.LegalActions(seat.Number) & action) != 0)
                {
                    seat.Busy = true;
                    Publish();
                    // The insurance stake is charged before Apply records it in the round and the
                    // log. If the charge fails, the seat still ends up counted as having declined.
                    var balance = await BetAsync(clientId, seat.Player.UserId, round.ActionCost(seat.Number, action));
                    seat.Busy = false;
                    if (balance is long left && phase == BlackjackTablePhases.Insurance)
                    {
                        Apply(seat.Number, action);
                        table.SendBalance(clientId, left);
                    }
                }
                // Anything else, Stand above all, is "no thanks".
                seat.InsuranceDecided = true;
                // The round moves on as soon as every dealt seat has decided, without waiting for
                // the clock; Deal marked the Left seats as decided.
                if (seats.Values.Where(s => round.GetSeat(s.Number) != null).All(s => s.InsuranceDecided)) FinishInsurance();
                else Publish();
                return;
            }

            if (phase != BlackjackTablePhases.Playing || round.ActiveSeat != seat.Number) return;
            if ((round.LegalActions(seat.Number) & action) == 0)
            {
                Notice(clientId, "You can't " + action.ToString().ToLowerInvariant() + " now.");
                return;
            }
            if (action is BlackjackActions.Double or BlackjackActions.Split)
            {
                // Doubling and splitting cost a second stake, charged before the cards move.
                seat.Busy = true;
                Publish();
                var balance = await BetAsync(clientId, seat.Player.UserId, round.ActionCost(seat.Number, action));
                seat.Busy = false;
                // A failed charge drops the move and leaves the turn with this player; if the
                // active seat changed during the await, the move is not applied either.
                if (balance is not long left || round.ActiveSeat != seat.Number) { Publish(); return; }
                table.SendBalance(clientId, left);
            }
            Apply(seat.Number, action);
            AfterMove();
        }

        private void Apply(int seat, BlackjackActions action)
        {
            // Each move is applied to the live round and added to the round log in the same step,
            // so the log sent at settlement holds the moves this table applied.
            var move = new BlackjackMoveLog { Seat = seat, Move = BlackjackReplay.MoveName(action) };
            BlackjackReplay.Apply(round, move);
            log.Moves.Add(move);
        }

        protected override void OnTick()
        {
            // Whoever walked away or dropped out leaves.
            foreach (var seat in seats.Values.Where(s => !s.Left).ToList())
                if (!(Distance(table.PlayerPosition(seat.ClientId), table.transform) <= BlackjackTable.LeaveDistance))
                    OnLeave(seat.ClientId);

            // Nothing advances while settling or while any seat awaits a service call, so a phase
            // never changes under an in-flight charge.
            if (deadline == 0 || Now < deadline || settling || seats.Values.Any(s => s.Busy)) return;
            switch (phase)
            {
                case BlackjackTablePhases.Betting:
                    // At the betting deadline, a table with at least one stake deals. Seats
                    // without stakes just restart betting, and a table with no seats stays as it
                    // is.
                    if (seats.Values.Any(s => s.Bet > 0)) Deal();
                    else if (seats.Count > 0) { StartBetting(); Publish(); }
                    break;
                case BlackjackTablePhases.Insurance:
                    FinishInsurance();
                    break;
                case BlackjackTablePhases.Playing:
                    // A turn that runs out stands.
                    Apply(round.ActiveSeat!.Value, BlackjackActions.Stand);
                    AfterMove();
                    break;
                case BlackjackTablePhases.Results:
                    NextRound();
                    break;
            }
        }

        private void StartBetting()
        {
            phase = BlackjackTablePhases.Betting;
            deadline = Now + BettingSeconds;
        }

        private void Deal()
        {
            // The round deals on from the shoe when the service gave it the shoe's seed; otherwise
            // the new seed brings a new shoe.
            if (shoe.Shoe == null || shoeSeed == null || !shoeSeed.SequenceEqual(Seed))
            {
                shoe.Shoe = BlackjackReplay.NewShoe(rules, Seed);
                shoe.Count = 0;
                shoeRound = RoundId;
                shoeSeed = Seed;
            }
            // ShoeOffset is the number of cards taken from this shoe before the round: 0 for a
            // fresh shoe, or 47 if earlier rounds drew 47.
            log = new BlackjackRoundLog { ShoeOffset = shoe.Count };
            round = new BlackjackRound(rules, shoe);
            // Only seats with a stake are dealt in; seats that sat without betting sit this round
            // out.
            foreach (var seat in seats.Values.Where(s => s.Bet > 0))
            {
                round.PlaceBet(seat.Number, seat.Bet);
                log.Seats.Add(new BlackjackSeatLog { Seat = seat.Number, UserId = seat.Player.UserId, Bet = seat.Bet });
            }
            round.Deal();
            if (round.Phase == BlackjackPhase.Insurance)
            {
                phase = BlackjackTablePhases.Insurance;
                deadline = Now + InsuranceSeconds;
                // Seats whose player left count as having declined, so the all-decided check in
                // OnAction can end insurance early.
                foreach (var seat in seats.Values.Where(s => s.Left)) seat.InsuranceDecided = true;
                Publish();
            }
            else AfterMove();
        }

        private void FinishInsurance()
        {
            round.FinishInsurance();
            AfterMove();
        }

        /// <summary>After the deal or a move: the next turn, or the dealer and the results.</summary>
        private void AfterMove()
        {
            if (round.Phase == BlackjackPhase.PlayerTurns)
            {
                phase = BlackjackTablePhases.Playing;
                // A seat whose player left stands at once.
                var active = seats.GetValueOrDefault(round.ActiveSeat!.Value);
                deadline = active == null || active.Left ? Now : Now + TurnSeconds;
                Publish();
                return;
            }
            // When no player turns are left, the dealer plays out at once and settlement starts in
            // the same call.
            round.PlayDealer();
            Settle();
        }

        private async void Settle()
        {
            settling = true;
            phase = BlackjackTablePhases.Results;
            deadline = 0;
            // A seat's payout and stake each add its hand results to its insurance line. Example:
            // hands paying 20 and 0 on stakes of 10 and 10, plus insurance of 5 paying 15, give a
            // payout of 35, a stake of 25 and a Net of 10.
            var payouts = round.Results.Select(r => (r.Seat, r.Payout)).Concat(round.Seats.Select(s => (Seat: s.Number, Payout: s.InsurancePayout)))
                .GroupBy(p => p.Seat).ToDictionary(g => g.Key, g => g.Sum(p => p.Payout));
            var stakes = round.Results.Select(r => (r.Seat, r.Stake)).Concat(round.Seats.Select(s => (Seat: s.Number, Stake: s.Insurance)))
                .GroupBy(p => p.Seat).ToDictionary(g => g.Key, g => g.Sum(p => p.Stake));
            // Only seats whose total payout is positive go into Payouts; losing seats appear only
            // in the log.
            var request = new SettleRoundRequest
            {
                Blackjack = log,
                Payouts = log.Seats.Where(s => payouts[s.Seat] > 0).Select(s => new PlayerPayout { UserId = s.UserId, Amount = payouts[s.Seat] }).ToList(),
            };
            var settled = await SettleAsync(request);
            foreach (var seat in seats.Values.Where(s => round.GetSeat(s.Number) != null))
            {
                // When settlement fails, Net shows zero, which matches the notice those players
                // get.
                seat.Net = settled == null ? 0 : payouts[seat.Number] - stakes[seat.Number];
                var player = settled?.Players.FirstOrDefault(p => p.UserId == seat.Player.UserId);
                if (player != null) table.SendBalance(seat.ClientId, player.Balance);
                else if (settled == null) Notice(seat.ClientId, "This hand couldn't be settled, so its stakes were refunded.");
            }
            // After a failed settlement, shoeRound is cleared, so the next round's bets pass null
            // to BetAsync.
            if (settled == null) shoeRound = null;
            settling = false;
            deadline = Now + ResultsSeconds;
            Publish();
        }

        private void NextRound()
        {
            // Left seats are dropped only here, after the results have been shown, and the
            // remaining seats start the next round with no stake.
            foreach (var seat in seats.Values.Where(s => s.Left).ToList()) seats.Remove(seat.Number);
            foreach (var seat in seats.Values) { seat.Bet = seat.Net = 0; seat.InsuranceDecided = false; }
            round = null;
            log = null;
            // The next round deals on from this shoe unless it is due for a shuffle.
            if (shoe.Shoe?.NeedsShuffle != false) shoeRound = null;
            if (seats.Count > 0) StartBetting();
            else { phase = BlackjackTablePhases.Waiting; deadline = 0; }
            Publish();
        }

        private void Publish()
        {
            // Outside Playing, the round may be null, so ActiveSeat, ActiveHand and ActiveActions
            // are published as -1, -1 and 0.
            var state = new BlackjackTableState
            {
                Phase = phase,
                Deadline = deadline,
                MinBet = rules.MinBet,
                MaxBet = rules.MaxBet,
                BetUnit = rules.BetUnit,
                ActiveSeat = phase == BlackjackTablePhases.Playing ? round.ActiveSeat ?? -1 : -1,
                ActiveHand = phase == BlackjackTablePhases.Playing ? round.ActiveHandIndex : -1,
                ActiveActions = phase == BlackjackTablePhases.Playing && round.ActiveSeat is int active ? (int)round.LegalActions(active) : 0,
            };
            if (round != null)
            {
                // Only the dealer's visible cards and their total go out.
                var dealer = round.Dealer.VisibleCards;
                state.DealerCards = dealer.Select(c => c.ToString()).ToList();
                state.DealerTotal = BlackjackScoring.Evaluate(dealer).Total;
            }
            foreach (var seat in seats.Values)
            {
                var played = round?.GetSeat(seat.Number);
                // Outcomes are attached only once settling is over. The seat's i-th result is
                // paired with its i-th hand, and any hand without one shows an empty outcome and
                // zero payout.
                var results = phase == BlackjackTablePhases.Results && !settling ? round.Results.Where(r => r.Seat == seat.Number).ToList() : null;
                state.Seats.Add(new BlackjackSeatState
                {
                    Seat = seat.Number, UserId = seat.Player.UserId.ToString("N"), Username = seat.Player.Username,
                    Bet = seat.Bet, Insurance = played?.Insurance ?? 0, InsuranceDecided = seat.InsuranceDecided,
                    Waiting = seat.Busy, Net = seat.Net,
                    Hands = played?.Hands.Select((h, i) => new BlackjackHandState
                    {
                        Cards = h.Cards.Select(c => c.ToString()).ToList(),
                        Total = h.Value.Total, Soft = h.Value.IsSoft, Stake = h.Stake, Doubled = h.IsDoubled, Natural = h.IsNatural,
                        Outcome = results?.ElementAtOrDefault(i)?.Outcome.ToString() ?? "",
                        Payout = results?.ElementAtOrDefault(i)?.Payout ?? 0,
                    }).ToList() ?? new List<BlackjackHandState>(),
                });
            }
            table.Publish(state);
        }
    }
}
