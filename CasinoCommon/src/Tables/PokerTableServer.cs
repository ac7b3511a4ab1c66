/*
 * The hold'em table's server logic: seats, a short pause before each hand, stacks from the
 * players' balances (PokerRules.StackFor), the deal with each player's hole cards sent to them
 * alone, the betting turns with a turn clock and turn numbers, the run-out of an all-in, and the
 * results settled at the game service from PokerHand's log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Casino.Common.Http;
using Casino.Games;
using Casino.Games.Poker;
using Casino.Shared.Contracts;

namespace Casino.Common.Tables
{
    /// <summary>
    /// The phases run Waiting, then Starting once two players are seated, then Deal, Dealing, the
    /// Playing turns, an optional Runout, Results, and back to Waiting through MaybeStart. OnTick
    /// moves each timed phase on once its deadline passes.
    /// </summary>
    public sealed class PokerTableServer : TableServer, IPokerTableServer
    {
        /// <summary>
        /// StartingSeconds is the pause before the deal, DealingSeconds the gap before the first
        /// turn, and RunoutSeconds how long an all-in's board is shown before settlement.
        /// </summary>
        public const double StartingSeconds = 5, DealingSeconds = 1, TurnSeconds = 20, RunoutSeconds = 3;

        private sealed class Seat
        {
            public int Number;
            public ulong ClientId;
            public PlayerIdentity Player;
            /// <summary>
            /// Left marks a player who got up during a hand; the seat stays for the hand and is
            /// removed when the results end.
            /// </summary>
            public bool Left;
            public long Net;
        }

        private readonly PokerTable table;
        private readonly PokerRules rules = PokerRules.Default;
        private readonly SortedDictionary<int, Seat> seats = new SortedDictionary<int, Seat>();
        private string phase = PokerTablePhases.Waiting;
        private double deadline;
        private PokerHand hand;
        /// <summary>
        /// turn rises with each turn so OnAction can refuse a stale action. button starts at -1, so
        /// the first hand's button goes to the lowest dealt seat.
        /// </summary>
        private int handNumber, turn, button = -1;
        /// <summary>
        /// Holds OnTick back while Deal or Settle awaits the service.
        /// </summary>
        private bool busy;

        public PokerTableServer(PokerTable table, GameServiceClient service, Func<ulong, PlayerIdentity?> identify)
            : base(service, identify, GameTypes.Poker)
        {
            this.table = table;
            Publish();
        }

        protected override string TableId => table.TableId;
        protected override void Notice(ulong clientId, string message) => table.SendNotice(clientId, message);

        private Seat SeatOf(ulong clientId) => seats.Values.FirstOrDefault(s => s.ClientId == clientId && !s.Left);
        private bool InHand(Seat seat) => hand != null && hand.Player(seat.Number) != null;

        public void OnSit(ulong clientId)
        {
            if (SeatOf(clientId) != null || Identify(clientId) is not PlayerIdentity player) return;
            if (Distance(table.PlayerPosition(clientId), table.transform) > PokerTable.SitDistance)
            {
                Notice(clientId, "Walk up to the table to sit down.");
                return;
            }
            if (FreeSeat(table, rules.SeatCount, seats.Keys) is not int number) { Notice(clientId, "This table is full."); return; }
            seats[number] = new Seat { Number = number, ClientId = clientId, Player = player };
            if (phase == PokerTablePhases.Waiting) MaybeStart();
            Publish();
        }

        public void OnLeave(ulong clientId)
        {
            var seat = SeatOf(clientId);
            if (seat == null) return;
            if (InHand(seat) && !hand.IsComplete)
            {
                // A player who leaves mid-hand folds on their turn; the seat goes after the hand.
                seat.Left = true;
                // If it is that seat's turn, it folds now instead of waiting for the clock.
                if (hand.ActingSeat == seat.Number) Timeout();
            }
            else seats.Remove(seat.Number);
            // Starting needs two players, so one leaving cancels the countdown.
            if (phase == PokerTablePhases.Starting && seats.Count < 2) { phase = PokerTablePhases.Waiting; deadline = 0; }
            Publish();
        }

        public void OnAction(ulong clientId, int turn, int move, long raiseTo)
        {
            var seat = SeatOf(clientId);
            if (seat == null || phase != PokerTablePhases.Playing || hand.ActingSeat != seat.Number) return;
            // A client still showing turn 7 while the server is on turn 8 is turned away, so an
            // old click can't act on a new turn.
            if (turn != this.turn) { Notice(clientId, "That was for an earlier turn."); return; }
            // The move arrives as an int and is checked against PokerMove before the cast;
            // undefined values are dropped without a notice.
            if (!Enum.IsDefined(typeof(PokerMove), move)) return;
            // PokerHand enforces the betting rules; a GameRuleException leaves the turn unchanged
            // and shows its message to the player.
            try { hand.Act(seat.Number, (PokerMove)move, raiseTo); }
            catch (GameRuleException error) { Notice(clientId, error.Message); return; }
            AfterMove();
        }

        protected override void OnTick()
        {
            foreach (var seat in seats.Values.Where(s => !s.Left).ToList())
                if (!(Distance(table.PlayerPosition(seat.ClientId), table.transform) <= PokerTable.LeaveDistance))
                    OnLeave(seat.ClientId);

            if (deadline == 0 || Now < deadline || busy) return;
            switch (phase)
            {
                // Dealing is a short pause after the hole cards go out; the first turn's clock
                // starts when it ends.
                case PokerTablePhases.Starting: Deal(); break;
                case PokerTablePhases.Dealing: phase = PokerTablePhases.Playing; AfterMove(); break;
                case PokerTablePhases.Playing: Timeout(); break;
                case PokerTablePhases.Runout: Settle(); break;
                case PokerTablePhases.Results:
                    // Seats left during the hand are removed, and nets cleared, only after the
                    // results have been shown.
                    foreach (var gone in seats.Values.Where(s => s.Left).ToList()) seats.Remove(gone.Number);
                    foreach (var seat in seats.Values) seat.Net = 0;
                    hand = null;
                    phase = PokerTablePhases.Waiting;
                    deadline = 0;
                    MaybeStart();
                    Publish();
                    break;
            }
        }

        private void MaybeStart()
        {
            // Seats marked Left don't count, so two players still present are needed.
            if (seats.Values.Count(s => !s.Left) < 2) return;
            phase = PokerTablePhases.Starting;
            deadline = Now + StartingSeconds;
        }

        /// <summary>A turn that runs out checks when it can, and folds otherwise.</summary>
        private void Timeout()
        {
            var seat = hand.ActingSeat!.Value;
            // Facing no bet (ToCall 0), a present player checks; facing a bet, or after the player
            // has left, the hand folds for them.
            hand.Act(seat, hand.Options().ToCall == 0 && !seats[seat].Left ? PokerMove.Check : PokerMove.Fold);
            AfterMove();
        }

        private async void Deal()
        {
            busy = true;
            // Stacks come from each balance through StackFor at deal time. A failed lookup, or a
            // stack below the big blind, sits that player out with a notice.
            var playing = new List<(int Seat, Guid UserId, long Stack)>();
            foreach (var seat in seats.Values.Where(s => !s.Left).ToList())
            {
                long stack;
                try { stack = rules.StackFor(await Service.GetBalanceAsync(seat.Player.UserId)); }
                catch (ApiException error) { Notice(seat.ClientId, Refusal(error)); continue; }
                if (stack >= rules.BigBlind) playing.Add((seat.Number, seat.Player.UserId, stack));
                else Notice(seat.ClientId, $"You need at least {rules.BigBlind} credits to play a hand.");
            }
            // The && skips EnsureRoundAsync unless at least two players can play.
            var opened = playing.Count >= 2 && await EnsureRoundAsync();
            // Whoever got up or dropped during the awaits is not dealt in.
            playing.RemoveAll(p => !seats.TryGetValue(p.Seat, out var s) || s.Left || s.Player.UserId != p.UserId);
            if (!opened || playing.Count < 2)
            {
                busy = false;
                phase = PokerTablePhases.Waiting;
                deadline = 0;
                MaybeStart();
                Publish();
                return;
            }
            // The button moves to the next player in seat order.
            button = playing.Select(p => p.Seat).Where(s => s > button).DefaultIfEmpty(playing[0].Seat).First();
            // With dealt seats 1, 3 and 5 and the button at 3, it moves to 5; from 5 no seat is
            // higher, so it wraps to 1, the lowest dealt seat.
            hand = new PokerHand(rules, Seed, button, playing);
            handNumber++;
            // Each dealt player gets their own hole cards along with the hand number, which ties
            // the cards to this hand.
            foreach (var player in hand.Players)
                table.SendHoleCards(seats[player.Seat].ClientId, handNumber, string.Join(" ", player.HoleCards));
            busy = false;
            phase = PokerTablePhases.Dealing;
            deadline = Now + DealingSeconds;
            Publish();
        }

        private void AfterMove()
        {
            // Each new turn bumps turn. A departed player's deadline is Now, so the next tick
            // folds for them.
            if (!hand.IsComplete)
            {
                turn++;
                phase = PokerTablePhases.Playing;
                var acting = seats[hand.ActingSeat!.Value];
                deadline = acting.Left ? Now : Now + TurnSeconds;
                Publish();
                return;
            }
            // An all-in before the river shows the rest of the board before the results.
            if (hand.IsShowdown && hand.BoardCountAtLastBet < 5)
            {
                phase = PokerTablePhases.Runout;
                deadline = Now + RunoutSeconds;
                Publish();
                return;
            }
            Settle();
        }

        private async void Settle()
        {
            busy = true;
            phase = PokerTablePhases.Results;
            deadline = 0;
            // The hand's log and payouts go to the service. If that fails, every Net is zero and
            // no balances are sent.
            var settled = await SettleAsync(new SettleRoundRequest { Poker = hand.ToLog(), Payouts = hand.Payouts().ToList() });
            foreach (var player in hand.Players)
            {
                // A player who got up after the hand was complete is no longer seated and gets
                // nothing sent.
                if (!seats.TryGetValue(player.Seat, out var seat)) continue;
                seat.Net = settled == null ? 0 : player.Payout - player.TotalBet;
                var result = settled?.Players.FirstOrDefault(p => p.UserId == player.UserId);
                if (result != null) table.SendBalance(seat.ClientId, result.Balance);
                else if (settled == null) Notice(seat.ClientId, "This hand couldn't be settled; no chips changed hands.");
            }
            busy = false;
            deadline = Now + ResultsSeconds;
            Publish();
        }

        private void Publish()
        {
            // The phase test binds before &&, so the hand is read only in these four phases and
            // only when one exists.
            var playing = phase is PokerTablePhases.Playing or PokerTablePhases.Dealing or PokerTablePhases.Runout or PokerTablePhases.Results && hand != null;
            var options = phase == PokerTablePhases.Playing && !hand.IsComplete ? hand.Options() : null;
            // Hole cards and hand names of players who did not fold are shown only at a showdown,
            // during Runout or Results.
            var shown = phase is PokerTablePhases.Runout or PokerTablePhases.Results && hand.IsShowdown;
            var state = new PokerTableState
            {
                Phase = phase,
                Deadline = deadline,
                Hand = handNumber,
                Button = button,
                Turn = turn,
                ActingSeat = options != null ? hand.ActingSeat ?? -1 : -1,
                Board = playing ? hand.Board.Select(c => c.ToString()).ToList() : new List<string>(),
                BigBlind = rules.BigBlind,
                MaxStack = rules.MaxStack,
                ToCall = options?.ToCall ?? 0,
                MinRaiseTo = options?.MinRaiseTo ?? 0,
                MaxRaiseTo = options?.MaxRaiseTo ?? 0,
                Pot = playing ? hand.TotalPot : 0,
            };
            foreach (var seat in seats.Values)
            {
                var player = playing ? hand.Player(seat.Number) : null;
                state.Seats.Add(new PokerSeatState
                {
                    Seat = seat.Number, UserId = seat.Player.UserId.ToString("N"), Username = seat.Player.Username,
                    Away = seat.Left, InHand = player != null, Folded = player?.Folded ?? false,
                    // At the results the stack is the settled one: what the seat brought, plus what it won or lost.
                    Stack = phase == PokerTablePhases.Results ? (player?.StartStack ?? 0) + seat.Net : player?.Stack ?? 0, Bet = phase == PokerTablePhases.Results ? 0 : player?.Bet ?? 0,
                    Net = seat.Net, LastMove = player?.LastMove?.ToString() ?? "",
                    Cards = shown && player is { Folded: false } ? player.HoleCards.Select(c => c.ToString()).ToList() : new List<string>(),
                    HandName = shown && player is { Folded: false, Hand: not null } ? player.Hand.Name : "",
                });
            }
            table.Publish(state);
        }
    }
}
