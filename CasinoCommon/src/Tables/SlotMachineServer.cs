/*
 * The slot machine's server logic: one player at a time, standing close; each spin is its own
 * round at the game service (open, bet, settle), drawn with SlotsSpin from the round's seed, and
 * published with its reels and winning lines.
 */
using System;
using System.Linq;
using Casino.Common.Http;
using Casino.Games.Slots;
using Casino.Shared.Contracts;

namespace Casino.Common.Tables
{
    /// <summary>
    /// player and identity hold the single current player. last holds the most recently published
    /// state, and its Phase also blocks a second spin while one is in progress.
    /// </summary>
    public sealed class SlotMachineServer : TableServer, ISlotMachineServer
    {
        private readonly SlotMachine machine;
        private readonly SlotsRules rules = SlotsRules.Default;
        private ulong? player;
        private PlayerIdentity identity;
        /// <summary>
        /// Starts empty, so the first Publish carries zero spin facts.
        /// </summary>
        private SlotMachineState last = new SlotMachineState();

        public SlotMachineServer(SlotMachine machine, GameServiceClient service, Func<ulong, PlayerIdentity?> identify)
            : base(service, identify, GameTypes.Slots)
        {
            this.machine = machine;
            Publish(SlotMachinePhases.Ready);
        }

        protected override string TableId => machine.TableId;
        protected override void Notice(ulong clientId, string message) => machine.SendNotice(clientId, message);

        public void OnSit(ulong clientId)
        {
            // Sitting again is ignored, and so is a client that can't be identified.
            if (player == clientId || Identify(clientId) is not PlayerIdentity who) return;
            if (player != null) { Notice(clientId, "Someone is already playing this machine."); return; }
            if (Distance(machine.PlayerPosition(clientId), machine.transform) > SlotMachine.SitDistance)
            {
                Notice(clientId, "Step up to the machine to play it.");
                return;
            }
            player = clientId;
            identity = who;
            // Republishes with the same phase so the player's name appears without touching the
            // last spin's results.
            Publish(last.Phase);
        }

        public void OnLeave(ulong clientId)
        {
            if (player != clientId) return;
            // Leaving mid-spin only frees the seat. The running OnSpin finishes and publishes
            // using the identity it captured.
            player = null;
            Publish(last.Phase);
        }

        public async void OnSpin(ulong clientId, long bet)
        {
            if (player != clientId) return;
            // OnSpin publishes Spinning before its first await, so a request arriving during the
            // service calls is refused here.
            if (last.Phase != SlotMachinePhases.Ready) { Notice(clientId, "The reels are still turning."); return; }
            if (!rules.IsValidBet(bet)) { Notice(clientId, $"Spins are {rules.MinBet}–{rules.MaxBet} in steps of {rules.BetUnit}."); return; }

            // Captured before the awaits because identity changes if the player leaves and someone
            // else sits.
            var who = identity;
            Publish(SlotMachinePhases.Spinning);
            var balance = await BetAsync(clientId, who.UserId, bet);
            if (balance == null)
            {
                // BetAsync may have opened a service round before the bet was refused. Voiding it
                // clears that round so the next spin opens a new one.
                await VoidOpenRoundAsync("the bet was refused");
                Publish(SlotMachinePhases.Ready);
                return;
            }
            // Seed comes from the round that BetAsync opened.
            var spin = SlotsSpin.Spin(rules, Seed, bet);
            var log = spin.ToLog(who.UserId);
            var settled = await SettleAsync(new SettleRoundRequest
            {
                Slots = log,
                Payouts = spin.Payout > 0 ? new() { new PlayerPayout { UserId = who.UserId, Amount = spin.Payout } } : new(),
            });
            if (settled == null)
            {
                Notice(clientId, "This spin couldn't be settled, so your bet was refunded.");
                Publish(SlotMachinePhases.Ready);
                return;
            }
            machine.SendBalance(clientId, settled.Players.First(p => p.UserId == who.UserId).Balance);
            var result = spin.ToResult(log);
            Publish(SlotMachinePhases.Ready, state =>
            {
                // SpinCount rises by one for each settled spin. Refused or unsettled spins keep
                // the previous count and reels.
                state.SpinCount = last.SpinCount + 1;
                state.SpinUserId = who.UserId.ToString("N");
                state.Bet = bet;
                state.Payout = spin.Payout;
                state.Jackpot = spin.IsJackpot;
                state.Reels = result.Reels;
                state.Wins = result.Wins.Select(w => new SlotLineState { Line = w.Line, Symbol = w.Symbol, Count = w.Count, Multiplier = w.Multiplier, Payout = w.Payout }).ToList();
            });
        }

        protected override void OnTick()
        {
            // The negated <= treats a null distance, meaning the client is gone, as walking away.
            if (player is ulong clientId && !(Distance(machine.PlayerPosition(clientId), machine.transform) <= SlotMachine.LeaveDistance))
                OnLeave(clientId);
        }

        /// <summary>A new state: the last spin's facts carried over unless the change sets new ones.</summary>
        private void Publish(string phase, Action<SlotMachineState> change = null)
        {
            var state = new SlotMachineState
            {
                Phase = phase,
                UserId = player != null ? identity.UserId.ToString("N") : "",
                Username = player != null ? identity.Username : "",
                MinBet = rules.MinBet, MaxBet = rules.MaxBet, BetUnit = rules.BetUnit, LineCount = rules.Lines.Count,
                SpinCount = last.SpinCount, SpinUserId = last.SpinUserId, Bet = last.Bet, Payout = last.Payout,
                Jackpot = last.Jackpot, Reels = last.Reels, Wins = last.Wins,
            };
            // Runs after the carry-over, so it replaces only the fields it sets.
            change?.Invoke(state);
            // Kept so the next Publish can carry these facts forward and OnSpin can read the
            // phase.
            last = state;
            machine.Publish(state);
        }
    }
}
