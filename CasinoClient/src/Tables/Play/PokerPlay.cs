/*
 * Drives the player's poker board. BuildBoard places CHECK/CALL and FOLD as the basic moves and a
 * raise row of RAISE, chips, half pot, pot and all-in. Play shows these only on this seat's turn
 * and hides the raise row when no raise is possible. The raise target resets to the minimum once
 * per turn and otherwise follows the sizing buttons through SetRaise's clamp. Every move is sent
 * with the turn number on which it was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Casino.Client.Api;
using Casino.Client.UI;
using Casino.Client.World.Controls;
using Casino.Common.Tables;
using Casino.Games.Poker;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace Casino.Client.Tables.Play
{
    public sealed class PokerPlay : TablePlay<PokerTable>
    {
        private static readonly long[] ChipValues = new long[] { 10, 50, 100, 500 };
        private WorldButton raise, call;
        private TextMeshPro credits;
        private readonly List<WorldButton> moves = new(), raises = new();
        private Transform chair;
        /// <summary>
        /// The turn whose raise target has been initialised; it is set to -1 on each rebuild so
        /// that the next acting turn resets the target.
        /// </summary>
        private int raiseTurn;
        private long raiseTo;

        public PokerPlay(VisualElement worldScreen, ApiClient api)
            : base(worldScreen, api)
        {
            PokerTable.Notice += OnNotice;
            PokerTable.BalanceChanged += OnBalance;
        }

        protected override IReadOnlyList<PokerTable> Tables => PokerTable.Spawned;
        protected override float SitDistance => PokerTable.SitDistance;
        public override void Dispose()
        {
            PokerTable.Notice -= OnNotice;
            PokerTable.BalanceChanged -= OnBalance;
            base.Dispose();
        }

        protected override bool IsSeated(PokerTable table, Guid userId) => table.IsSeated(userId);
        protected override void Sit(PokerTable table) => table.RequestSit();
        protected override void Leave(PokerTable table) => table.RequestLeave();
        protected override Pose View() => SeatView(chair);

        protected override ControlBoard BuildBoard(Guid me)
        {
            // The action board is in front of the seat's own chair.
            chair = Look.Seat(Table.State.SeatOf(me).Seat);
            var board = SeatBoard(chair, 0.68f, 0.15f);
            raiseTurn = -1;
            var small = new Vector2(0.18f, 0.07f);
            raise = board.Button("RAISE", new(0.2f, -0.02f), small, ControlBoard.Gold, () => Act(PokerMove.Raise));
            call = board.Button("CHECK", new(0, -0.02f), small, ControlBoard.Green,
                () => Act(Table.State.ToCall > 0 ? PokerMove.Call : PokerMove.Check));
            moves.Clear();
            moves.Add(call);
            moves.Add(board.Button("FOLD", new(-0.2f, -0.02f), small, ControlBoard.Red, () => Act(PokerMove.Fold)));
            raises.Clear();
            raises.Add(raise);
            for (int i = 0; i < ChipValues.Length; i++)
            {
                var value = ChipValues[i];
                // Each chip adds its value to the current target through one callback and
                // subtracts it through the other.
                raises.Add(board.Chip(value, new(-0.30f + i * 0.085f, 0.075f), 1, () => SetRaise(raiseTo + value), () => SetRaise(raiseTo - value)));
            }
            var half = new Vector2(0.095f, 0.05f);
            raises.Add(board.Button("½ POT", new(0.075f, 0.075f), half, ControlBoard.Purple, () => SetRaise(PotRaise(Table.State, 1, 2))));
            raises.Add(board.Button("POT", new(0.18f, 0.075f), half, ControlBoard.Purple, () => SetRaise(PotRaise(Table.State, 1, 1))));
            raises.Add(board.Button("ALL-IN", new(0.285f, 0.075f), half, ControlBoard.Purple, () => SetRaise(Table.State.MaxRaiseTo)));
            credits = board.Label(new(0, -0.09f), new(0.5f, 0.04f), 0.032f);
            return board;
        }

        protected override void Play(Guid me)
        {
            var state = Table.State;
            var seat = state.SeatOf(me);
            credits.text = BalanceText;
            bool acting = state.ActingSeat == seat.Seat && !seat.Waiting;
            foreach (var b in moves) b.gameObject.SetActive(acting);
            // A MaxRaiseTo of 0 hides the raise row even on this seat's turn.
            foreach (var b in raises) b.gameObject.SetActive(acting && state.MaxRaiseTo > 0);
            if (!acting) return;
            // A new turn starts at its minimum raise; pressing chips keeps the value after that.
            if (raiseTurn != state.Turn)
            {
                raiseTurn = state.Turn;
                SetRaise(state.MinRaiseTo);
            }
            call.Text = state.ToCall == 0 ? "CHECK" : "CALL " + ClientText.Credits(state.ToCall);
            // The label switches to ALL-IN when the target equals the cap.
            raise.Text = (raiseTo == state.MaxRaiseTo ? "ALL-IN " : "RAISE TO ") + ClientText.Credits(raiseTo);
        }

        /// <summary>What the acting seat raises to when it puts <c>numerator</c>/<c>denominator</c>
        /// of the pot in: the amount to call, then that share of the pot that results.</summary>
        public static long PotRaise(PokerTableState state, long numerator, long denominator)
        {
            // This requires a seat matching ActingSeat, because First throws when none exists;
            // Play uses it only on this seat's turn.
            var acting = state.Seats.First(s => s.Seat == state.ActingSeat);
            // With an acting Bet of 20, ToCall of 40 and Pot of 100, a pot raise is 20 + 40 + 140
            // = 200 and a half-pot raise is 20 + 40 + 70 = 130. Integer division rounds the share
            // down.
            return acting.Bet + state.ToCall + (state.Pot + state.ToCall) * numerator / denominator;
        }

        private void SetRaise(long value)
            => raiseTo = Math.Max(Table.State.MinRaiseTo, Math.Min(value / 10 * 10, Table.State.MaxRaiseTo));

        /// <summary>
        /// The current turn number goes with every move; only a raise carries an amount, and other
        /// moves send 0.
        /// </summary>
        private void Act(PokerMove move) => Table.RequestAction(Table.State.Turn, (int)move, move == PokerMove.Raise ? raiseTo : 0);
        private void OnNotice(PokerTable table, string text) { ShowNotice(text); RefreshBalance(); }
        private void OnBalance(long value) => Balance = value;
    }
}
