/*
 * Drives the player's blackjack board. When the player is seated, BuildBoard lays out chips, CLEAR
 * and BET, five hand actions and the insurance pair in front of the chair. Play runs on each
 * refresh and shows whichever group fits the table's phase and this seat. The chosen stake lives
 * in amount: chip presses change it, it is clamped to the table limits and the balance, and it is
 * drawn as chips on the seat's bet spot until it is sent. Notices and balance changes arrive
 * through static table events, subscribed in the constructor and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Casino.Client.Api;
using Casino.Client.Tables.Views;
using Casino.Client.UI;
using Casino.Client.World.Controls;
using Casino.Common.Tables;
using Casino.Games.Blackjack;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace Casino.Client.Tables.Play
{
    /// <summary>Blackjack controls on a board at the player's chair: chips and bet while
    /// betting, the hand's actions on its turn, the insurance answer when it is offered.</summary>
    public sealed class BlackjackPlay : TablePlay<BlackjackTable>
    {
        private static readonly long[] ChipValues = new long[] { 10, 50, 100, 500, 1000 };
        private static readonly Vector2 ActionSize = new(0.135f, 0.07f);
        private WorldButton bet, clear, insure, decline;
        private readonly List<WorldButton> betting = new();
        private readonly List<(WorldButton Button, BlackjackActions Action)> actions = new();
        private Transform chair;
        /// <summary>
        /// The stake being built before BET. It is kept across board rebuilds and set to the table
        /// minimum only when it is zero.
        /// </summary>
        private long amount;
        private TablePieces pending;
        private TextMeshPro credits;
        /// <summary>
        /// The last value drawn on the bet spot, so the chips are redrawn only when it changes;
        /// reset to 0 whenever a board is built.
        /// </summary>
        private long shownAmount;

        public BlackjackPlay(VisualElement worldScreen, ApiClient api)
            : base(worldScreen, api)
        {
            BlackjackTable.Notice += OnNotice;
            BlackjackTable.BalanceChanged += OnBalance;
        }

        protected override IReadOnlyList<BlackjackTable> Tables => BlackjackTable.Spawned;
        protected override float SitDistance => BlackjackTable.SitDistance;
        public override void Dispose()
        {
            BlackjackTable.Notice -= OnNotice;
            BlackjackTable.BalanceChanged -= OnBalance;
            base.Dispose();
        }

        protected override bool IsSeated(BlackjackTable table, Guid userId) => SeatOf(table, userId) != null;
        protected override void Sit(BlackjackTable table) => table.RequestSit();
        protected override void Leave(BlackjackTable table) => table.RequestLeave();
        protected override Pose View() => SeatView(chair);

        private static BlackjackSeatState SeatOf(BlackjackTable table, Guid userId)
        {
            // The id is compared in Guid "N" form, 32 digits without hyphens, which is the form
            // this lookup expects in the seat state.
            var id = userId.ToString("N");
            return table.State.Seats.FirstOrDefault(s => s.UserId == id);
        }

        protected override ControlBoard BuildBoard(Guid me)
        {
            // The user must already hold a seat at this table, since the seat is used here without
            // a null check.
            chair = Look.Seat(SeatOf(Table, me).Seat);
            var board = SeatBoard(chair, 0.68f, 0.06f);
            betting.Clear();
            for (int i = 0; i < ChipValues.Length; i++)
            {
                var value = ChipValues[i];
                // Each chip adds its value through one callback and subtracts it through the
                // other, and both go through Change's clamping.
                betting.Add(board.Chip(value, new(-0.31f + i * 0.09f, 0), 1.1f, () => Change(value), () => Change(-value)));
            }
            clear = board.Button("CLEAR", new(0.155f, 0), new(0.1f, 0.06f), ControlBoard.Purple, () => amount = 0);
            bet = board.Button("BET", new(0.30f, 0), new(0.17f, 0.075f), ControlBoard.Gold,
                () => Table.RequestBet(amount));
            betting.Add(clear);
            betting.Add(bet);
            actions.Clear();
            AddAction(board, "HIT", ControlBoard.Green, BlackjackActions.Hit);
            AddAction(board, "STAND", ControlBoard.Red, BlackjackActions.Stand);
            AddAction(board, "DOUBLE", ControlBoard.Gold, BlackjackActions.Double);
            AddAction(board, "SPLIT", ControlBoard.Purple, BlackjackActions.Split);
            AddAction(board, "SURRENDER", ControlBoard.Purple, BlackjackActions.Surrender);
            insure = board.Button("INSURANCE", new(-0.13f, 0), new(0.24f, 0.07f), ControlBoard.Gold,
                () => Table.RequestAction(BlackjackActions.Insurance));
            decline = board.Button("NO THANKS", new(0.13f, 0), new(0.24f, 0.07f), ControlBoard.Purple,
                () => Table.RequestAction(BlackjackActions.Stand));
            credits = board.Label(new(0, -0.075f), new(0.5f, 0.04f), 0.032f);
            pending = board.Root.gameObject.AddComponent<TablePieces>();
            shownAmount = 0;
            // A stake kept from a previous board survives; a fresh one starts at the table
            // minimum.
            if (amount == 0) amount = Table.State.MinBet;
            return board;
        }

        private void AddAction(ControlBoard board, string name, Color color, BlackjackActions action)
            => actions.Add((board.Button(name, new((actions.Count - 2) * 0.145f, 0), ActionSize, color, () => Table.RequestAction(action)), action));

        private void Change(long difference)
        {
            var state = Table.State;
            // The ceiling is the smaller of MaxBet and the known balance, rounded down to a whole
            // BetUnit, and the floor is 0. With MaxBet 1000, a balance of 437 and a unit of 10,
            // the ceiling is 430, so 400 + 50 becomes 430. An unknown balance falls back to
            // MaxBet.
            amount = Math.Max(0, Math.Min(amount + difference, Math.Min(state.MaxBet, Balance ?? state.MaxBet) / state.BetUnit * state.BetUnit));
        }

        protected override void Play(Guid me)
        {
            var state = Table.State;
            var seat = SeatOf(Table, me);
            credits.text = BalanceText;
            // Betting controls show only in the betting phase, before this seat has a bet down and
            // while the seat is not waiting.
            bool bettingOpen = state.Phase == BlackjackTablePhases.Betting && seat.Bet == 0 && !seat.Waiting;
            foreach (var b in betting) b.gameObject.SetActive(bettingOpen);
            clear.Usable = amount > 0;
            // An unknown balance does not block the bet.
            bet.Usable = amount >= state.MinBet && amount <= state.MaxBet && amount <= (Balance ?? amount);
            bet.Text = amount > 0 ? "BET " + ClientText.Credits(amount) : "BET";
            // Outside betting, drawing 0 clears the pending chips from the spot.
            ShowPending(bettingOpen ? amount : 0);
            bool acting = state.Phase == BlackjackTablePhases.Playing && state.ActiveSeat == seat.Seat && !seat.Waiting;
            foreach (var (button, action) in actions)
            {
                button.gameObject.SetActive(acting);
                // Actions missing from the server's ActiveActions bitmask stay visible but are not
                // usable.
                button.Usable = (state.ActiveActions & (int)action) != 0;
            }
            bool insuring = state.Phase == BlackjackTablePhases.Insurance && seat.Bet > 0 && !seat.InsuranceDecided && !seat.Waiting;
            insure.gameObject.SetActive(insuring);
            decline.gameObject.SetActive(insuring);
            // The insurance price shown is half the seat's bet, rounded down by integer division.
            insure.Text = "INSURANCE " + ClientText.Credits(seat.Bet / 2);
        }

        /// <summary>The staked amount on the seat's own betting spot, visible before the deal.</summary>
        private void ShowPending(long value)
        {
            // Returning early when the value is unchanged avoids rebuilding the chips on every
            // refresh.
            if (value == shownAmount) return;
            shownAmount = value;
            pending.Begin(chair.position);
            // The chips rest on bet spot 0 for this chair.
            pending.Chips("pending", value,
                BlackjackView.BetSpot(Look, chair, 0), chair.position + Vector3.up);
            pending.End(false);
        }

        /// <summary>
        /// A notice from any blackjack table is shown, and then the balance is fetched again.
        /// </summary>
        private void OnNotice(BlackjackTable table, string text) { ShowNotice(text); RefreshBalance(); }
        private void OnBalance(long value) => Balance = value;
    }
}
