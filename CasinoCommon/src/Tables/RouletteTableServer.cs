/*
 * The roulette table's server logic: players stand at the table, bets are taken against a
 * deadline (each spot index checked against RouletteSpot.All and the limits checked before the
 * charge), the wheel spins for RouletteTable.SpinSeconds, and the round is settled and shown. Bets
 * are charged one at a time, so a run of repeated bets is checked against what came before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Casino.Common.Http;
using Casino.Games;
using Casino.Games.Roulette;
using Casino.Shared.Contracts;

namespace Casino.Common.Tables
{
    /// <summary>
    /// Phases run Waiting, Betting, Spinning, Results, then back to Betting, or to Waiting when
    /// nobody is left. OnTick moves them on once the deadline passes. The RouletteRound is created
    /// on the first accepted bet and cleared after the results.
    /// </summary>
    public sealed class RouletteTableServer : TableServer, IRouletteTableServer
    {
        public const double BettingSeconds = 20;
        /// <summary>
        /// Settle puts each new number at the front and drops the oldest once there are more than
        /// twelve.
        /// </summary>
        private const int HistoryLength = 12;

        /// <summary>
        /// Away marks a player who left with bets down or still being charged, and Results removes
        /// them. Pending counts bets queued but not yet charged. Net is the round's result, shown
        /// until the next round begins.
        /// </summary>
        private sealed class Player
        {
            public ulong ClientId;
            public PlayerIdentity Identity;
            public bool Away;
            public int Pending;
            public long Net;
        }

        private readonly RouletteTable table;
        private readonly RouletteRules rules = RouletteRules.Default;
        private readonly List<Player> players = new List<Player>();
        private readonly List<int> history = new List<int>();
        private readonly Queue<(Player Player, RouletteSpot Spot, long Amount)> bets = new Queue<(Player, RouletteSpot, long)>();
        private string phase = RouletteTablePhases.Waiting;
        /// <summary>
        /// Zero means no timer is running, and OnTick leaves the phase alone while it is zero.
        /// </summary>
        private double deadline;
        private RouletteRound round;
        /// <summary>
        /// OnTick freezes the phase while either flag is set, so a spin can't start mid-charge and
        /// the results can't be replaced mid-settlement.
        /// </summary>
        private bool charging, settling;

        public RouletteTableServer(RouletteTable table, GameServiceClient service, Func<ulong, PlayerIdentity?> identify)
            : base(service, identify, GameTypes.Roulette)
        {
            this.table = table;
            // Sends the initial Waiting state so clients see the table before anyone sits.
            Publish();
        }

        protected override string TableId => table.TableId;
        protected override void Notice(ulong clientId, string message) => table.SendNotice(clientId, message);

        /// <summary>
        /// Away entries are skipped, so a player who left with bets down and comes back is treated
        /// as new.
        /// </summary>
        private Player Find(ulong clientId) => players.FirstOrDefault(p => p.ClientId == clientId && !p.Away);

        public void OnSit(ulong clientId)
        {
            // Does nothing if the client is already seated or can't be identified.
            if (Find(clientId) != null || Identify(clientId) is not PlayerIdentity who) return;
            if (Distance(table.PlayerPosition(clientId), table.transform) > RouletteTable.SitDistance)
            {
                Notice(clientId, "Walk up to the table to play.");
                return;
            }
            // Drops any Away entry for this client. Bets are matched by UserId, so bets already
            // down carry over to the new entry.
            players.RemoveAll(p => p.ClientId == clientId);
            players.Add(new Player { ClientId = clientId, Identity = who });
            // The first player to sit starts the betting timer, and later arrivals join the window
            // already running.
            if (phase == RouletteTablePhases.Waiting) StartBetting();
            Publish();
        }

        public void OnLeave(ulong clientId)
        {
            var player = Find(clientId);
            if (player == null) return;
            // Bets already down stay in the spin; the player is away until the results.
            if (BetsOf(player).Any() || player.Pending > 0) player.Away = true;
            else players.Remove(player);
            // The count only reaches zero when nobody has bets down, because bettors stay on as
            // Away entries, so closing the window loses no bets.
            if (players.Count == 0 && phase == RouletteTablePhases.Betting) { phase = RouletteTablePhases.Waiting; deadline = 0; }
            Publish();
        }

        /// <summary>
        /// Only the spot index is checked here. The amount and limits are checked in ChargeOne when
        /// the bet reaches the front of the queue.
        /// </summary>
        public void OnBet(ulong clientId, int spot, long amount)
        {
            var player = Find(clientId);
            if (player == null) return;
            if (phase != RouletteTablePhases.Betting) { Notice(clientId, "No more bets."); return; }
            if (spot < 0 || spot >= RouletteSpot.All.Count) { Notice(clientId, "That isn't a bet on this table."); return; }
            // Raised before publishing so the player shows as waiting until the charge finishes.
            player.Pending++;
            bets.Enqueue((player, RouletteSpot.All[spot], amount));
            Publish();
            // A loop that is already running picks this bet up from the queue, so a second loop is
            // never started.
            if (!charging) Charge();
        }

        /// <summary>Charges the queued bets in order, each checked against the player's bets so far.</summary>
        private async void Charge()
        {
            // Set before the first await so that OnBet calls during a charge don't start another
            // loop and OnTick won't spin mid-charge.
            charging = true;
            while (bets.Count > 0)
            {
                var (player, spot, amount) = bets.Dequeue();
                // Each charge is awaited in turn, so the next bet's checks already see this one in
                // the round.
                await ChargeOne(player, spot, amount);
                // Decremented whether the bet was accepted or refused.
                player.Pending--;
                Publish();
            }
            charging = false;
        }

        private async Task ChargeOne(Player player, RouletteSpot spot, long amount)
        {
            var id = player.Identity.UserId;
            var mine = BetsOf(player).ToList();
            // For example, 50 already on this spot plus a new 25 gives already = 50, and CanAdd
            // judges the added 25 against that.
            var already = mine.Where(b => b.Spot == spot).Sum(b => b.Amount);
            if (!rules.CanAdd(spot, already, amount))
            {
                Notice(player.ClientId, $"Bets on {spot.Code} are {rules.BetUnit}–{rules.MaxBet(spot)} in steps of {rules.BetUnit}.");
                return;
            }
            // The cap on distinct spots applies only to a new spot, so raising an existing spot is
            // allowed even at the cap.
            if (already == 0 && mine.Select(b => b.Spot).Distinct().Count() >= rules.MaxSpots)
            {
                Notice(player.ClientId, $"At most {rules.MaxSpots} different bets.");
                return;
            }
            // On refusal BetAsync has already sent a notice and returned null, so returning is
            // enough.
            var balance = await BetAsync(player.ClientId, id, amount);
            if (balance is not long left) return;
            // BetAsync succeeded, so a service round is open and its Seed is set.
            round ??= new RouletteRound(rules, Seed);
            round.PlaceBet(id, spot, amount);
            table.SendBalance(player.ClientId, left);
        }


        /// <summary>
        /// Matches by UserId, so an Away entry and a re-seated entry see the same bets. It is empty
        /// until the first bet is accepted.
        /// </summary>
        private IEnumerable<RouletteBet> BetsOf(Player player) =>
            round?.Bets.Where(b => b.UserId == player.Identity.UserId) ?? Enumerable.Empty<RouletteBet>();

        protected override void OnTick()
        {
            // Iterates over a copy because OnLeave can remove entries. The negated <= also counts
            // a null distance, meaning the client is gone, as out of range.
            foreach (var player in players.Where(p => !p.Away).ToList())
                if (!(Distance(table.PlayerPosition(player.ClientId), table.transform) <= RouletteTable.LeaveDistance))
                    OnLeave(player.ClientId);

            // Nothing advances while the timer is off or not yet expired, or while a charge or
            // settlement still awaits the service.
            if (deadline == 0 || Now < deadline || settling || charging) return;
            switch (phase)
            {
                case RouletteTablePhases.Betting:
                    // A betting window with no accepted bets starts over instead of spinning an
                    // empty round.
                    if (round != null && round.Bets.Count > 0) Spin();
                    else if (players.Count > 0) { StartBetting(); Publish(); }
                    break;
                case RouletteTablePhases.Spinning:
                    Settle();
                    break;
                case RouletteTablePhases.Results:
                    // Away players are removed only now, after their bets have been settled and
                    // shown.
                    foreach (var p in players.Where(p => p.Away).ToList()) players.Remove(p);
                    foreach (var p in players) p.Net = 0;
                    // Clearing the round makes the next accepted bet create a fresh one.
                    round = null;
                    if (players.Count > 0) StartBetting();
                    else { phase = RouletteTablePhases.Waiting; deadline = 0; }
                    Publish();
                    break;
            }
        }

        private void StartBetting()
        {
            phase = RouletteTablePhases.Betting;
            deadline = Now + BettingSeconds;
        }

        private void Spin()
        {
            round.Spin();
            phase = RouletteTablePhases.Spinning;
            deadline = Now + RouletteTable.SpinSeconds;
            Publish();
        }

        private async void Settle()
        {
            settling = true;
            // SettleAsync forgets the service round before awaiting. On failure it voids the round
            // and returns null.
            var settled = await SettleAsync(new SettleRoundRequest { Roulette = round.ToLog(), Payouts = round.Payouts().ToList() });
            history.Insert(0, round.Number!.Value);
            if (history.Count > HistoryLength) history.RemoveAt(history.Count - 1);
            foreach (var player in players.Where(p => BetsOf(p).Any()))
            {
                // A failed settlement refunds the bets, so Net shows zero instead of the round's
                // computed result.
                player.Net = settled == null ? 0 : round.Net(player.Identity.UserId);
                var result = settled?.Players.FirstOrDefault(p => p.UserId == player.Identity.UserId);
                if (result != null) table.SendBalance(player.ClientId, result.Balance);
                else if (settled == null) Notice(player.ClientId, "This spin couldn't be settled, so your bets were refunded.");
            }
            phase = RouletteTablePhases.Results;
            deadline = Now + ResultsSeconds;
            settling = false;
            Publish();
        }

        private void Publish()
        {
            var state = new RouletteTableState
            {
                Phase = phase,
                Deadline = deadline,
                Number = phase is RouletteTablePhases.Spinning or RouletteTablePhases.Results ? round.Number ?? -1 : -1,
                History = history.ToList(),
            };
            foreach (var player in players)
            {
                var pairs = new List<long>();
                // Flattened as index, amount pairs: 10 on spot index 3 and 20 on index 7 becomes
                // [3, 10, 7, 20].
                foreach (var bet in BetsOf(player)) { pairs.Add(bet.Spot.Index); pairs.Add(bet.Amount); }
                state.Players.Add(new RoulettePlayerState
                {
                    UserId = player.Identity.UserId.ToString("N"), Username = player.Identity.Username,
                    Bets = pairs, Away = player.Away, Waiting = player.Pending > 0, Net = player.Net,
                });
            }
            table.Publish(state);
        }
    }
}
