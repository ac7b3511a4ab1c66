/*
 * Drives the player's roulette controls, which lie flat on the table's layout. A clickable area
 * turns the pointer position into a bet spot, a chip row picks the stake, and REPEAT BETS resends
 * the previous round's bets. Play watches for phase changes to record when the result arrived and
 * which bets to repeat. It lights the hovered spot's numbers or the winning number with highlight
 * quads and fills the result sign and the info line. View keeps the camera over the wheel while it
 * spins and briefly after the result, and over the layout otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Casino.Client.Api;
using Casino.Client.UI;
using Casino.Client.World;
using Casino.Client.World.Controls;
using Casino.Common.Tables;
using Casino.Games.Roulette;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace Casino.Client.Tables.Play
{
    /// <summary>A bet is placed by clicking its spot on the layout; chips, repeat and
    /// the balance sit in a row below it.</summary>
    public sealed class RoulettePlay : TablePlay<RouletteTable>
    {
        /// <summary>
        /// How long after the result arrives the camera stays on the wheel.
        /// </summary>
        private const float WheelSeconds = 2.5f;
        private const string Help = "Pick a chip, then click a number, a line, a corner or an outside bet";
        private static readonly long[] ChipValues = new long[] { 10, 50, 100, 500, 1000 };
        private WorldButton layout, repeat;
        private TextMeshPro credits, info;
        private WorldSign landed;
        private readonly WorldButton[] chips = new WorldButton[ChipValues.Length];
        /// <summary>
        /// One highlight per number from 0 to 36, indexed by the number itself.
        /// </summary>
        private readonly GameObject[] marks = new GameObject[RouletteWheel.NumberCount];
        private long chip = ChipValues[0];
        /// <summary>
        /// Both times start far in the past, so the repeat delay and the wheel hold are already
        /// over at first.
        /// </summary>
        private float repeatedAt = -100, landedAt = -100;
        private RouletteSpot hovered;
        /// <summary>
        /// The last phase seen; Play compares it on each call to catch transitions.
        /// </summary>
        private string phase = "";
        /// <summary>
        /// Flat pairs of spot index and amount, which is how Repeat reads them.
        /// </summary>
        private List<long> lastBets = new();

        public RoulettePlay(VisualElement worldScreen, ApiClient api)
            : base(worldScreen, api)
        {
            RouletteTable.Notice += OnNotice;
            RouletteTable.BalanceChanged += OnBalance;
        }

        protected override IReadOnlyList<RouletteTable> Tables => RouletteTable.Spawned;
        protected override float SitDistance => RouletteTable.SitDistance;
        public override void Dispose()
        {
            RouletteTable.Notice -= OnNotice;
            RouletteTable.BalanceChanged -= OnBalance;
            base.Dispose();
        }

        public override void Deactivate()
        {
            base.Deactivate();
            // Deactivating forgets the remembered bets, so REPEAT has nothing to resend
            // afterwards.
            lastBets = new();
        }

        protected override bool IsSeated(RouletteTable table, Guid userId) => table.IsSeated(userId);
        protected override void Sit(RouletteTable table) => table.RequestSit();
        protected override void Leave(RouletteTable table) => table.RequestLeave();
        protected override Pose View()
        {
            var tableTransform = Table.transform;
            // The wheel shot holds while spinning and for WheelSeconds into results, so the
            // landing is seen before the camera returns to the layout.
            bool spinning = phase == RouletteTablePhases.Spinning
                || (phase == RouletteTablePhases.Results && Time.unscaledTime < landedAt + WheelSeconds);
            // The layout shot aims 0.35 against the table's right axis and 0.12 against its
            // forward axis from the layout centre, and it stands further back and higher than the
            // wheel shot.
            var target = spinning ? Look.Wheel.position : Look.Layout.position - tableTransform.right * 0.35f - tableTransform.forward * 0.12f;
            var position = target - tableTransform.forward * (spinning ? 0.7f : 1.1f) + Vector3.up * (spinning ? 0.95f : 1.45f);
            return new(position, Quaternion.LookRotation(target - position));
        }

        protected override ControlBoard BuildBoard(Guid me)
        {
            // The board is lifted 6 mm above the layout and tipped 90 degrees about X so it lies
            // flat on the layout.
            var board = new ControlBoard(Look.transform, Look.Layout.position + Vector3.up * 0.006f,
                Look.Layout.rotation * Quaternion.Euler(90, 0, 0));
            layout = board.Area("Layout", Look.LayoutSize, Bet);
            float row = -Look.LayoutSize.y / 2 - 0.14f;
            for (int i = 0; i < ChipValues.Length; i++)
            {
                var value = ChipValues[i];
                chips[i] = board.Chip(value, new(-0.6f + i * 0.14f, row), 1.35f, () => chip = value);
            }
            repeat = board.Button("REPEAT BETS", new(0.28f, row), new(0.32f, 0.09f), ControlBoard.Purple, Repeat);
            credits = board.Label(new(0.78f, row), new(0.6f, 0.08f), 0.055f);
            info = board.Label(new(0, Look.LayoutSize.y / 2 + 0.08f), new(2.2f, 0.1f), 0.075f);
            for (int i = 0; i < marks.Length; i++)
                marks[i] = NewMark(board.Root, RouletteLayout.CellOf(i));
            // Off the top of the cloth: the result is everyone's to glance at, not just
            // whoever can tip to look straight down.
            landed = WorldSign.Create(board.Root, 0.05f);
            // The sign sits 0.3 above the wheel and 0.32 along the table's forward axis.
            landed.transform.position = Look.Wheel.position + Vector3.up * 0.3f + Table.transform.forward * 0.32f;
            hovered = null;
            // Starting from the current phase means a board built mid-round does not treat that
            // phase as a new transition.
            phase = Table.State.Phase;
            return board;
        }

        /// <summary>A highlight quad over one number's cell, hidden until needed.</summary>
        private GameObject NewMark(Transform parent, Rect cell)
        {
            var mark = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad's collider is removed, so the mark is only visual.
            UnityEngine.Object.Destroy(mark.GetComponent<Collider>());
            mark.name = "Mark";
            var at = RouletteLayout.ToTable(cell.center, Look.LayoutSize, 0);
            mark.transform.SetParent(parent, false);
            mark.transform.localPosition = new(at.x, at.z, 0.003f);
            // The board lies flat: its X and Y axes are the table's x and z.
            mark.transform.localScale = new(cell.width / RouletteLayout.Size.x * Look.LayoutSize.x,
                cell.height / RouletteLayout.Size.y * Look.LayoutSize.y, 1);
            mark.GetComponent<Renderer>().sharedMaterial = CasinoLook.Current != null ? CasinoLook.Current.HighlightMaterial : null;
            mark.SetActive(false);
            return mark;
        }

        protected override void Play(Guid me)
        {
            var state = Table.State;
            var seat = state.Player(me);
            if (phase != state.Phase)
            {
                phase = state.Phase;
                if (phase == RouletteTablePhases.Results) landedAt = Time.unscaledTime;
                else if (phase == RouletteTablePhases.Spinning && seat.Bets.Count > 0) lastBets = seat.Bets;
            }
            bool betting = phase == RouletteTablePhases.Betting;
            // The pointer's world position is brought into layout space and then into layout
            // coordinates to find the spot under it; outside betting nothing is hovered.
            hovered = betting && layout.Hovered
                ? RouletteLayout.SpotAt(RouletteLayout.FromTable(Look.Layout.InverseTransformPoint(layout.PointerPosition), Look.LayoutSize))
                : null;
            // -1 matches no mark, so outside results only the hover highlights can show.
            int result = phase == RouletteTablePhases.Results ? state.Number : -1;
            for (int i = 0; i < marks.Length; i++)
                marks[i].SetActive(i == result || (hovered != null && hovered.Numbers.Contains(i)));
            credits.text = BalanceText;
            for (int i = 0; i < chips.Length; i++)
                chips[i].transform.localScale = Vector3.one * (ChipValues[i] == chip ? 1.25f : 0.9f);
            // Repeat needs remembered bets, no bets yet from this seat this round, a seat that is
            // not waiting, and two seconds since the last repeat, so a quick second press cannot
            // resend the same bets.
            repeat.Usable = betting && lastBets.Count > 0 && seat.Bets.Count == 0
                && !seat.Waiting && Time.unscaledTime > repeatedAt + 2;
            landed.Text = phase == RouletteTablePhases.Results ? ClientText.RouletteResult(state.Number, seat) : "";
            info.text = phase == RouletteTablePhases.Results ? ClientText.RouletteResult(state.Number, seat)
                : hovered != null ? ClientText.RouletteSpotInfo(hovered, RouletteRules.Default)
                : betting ? Help : "";
        }

        private void Bet() => BetOn(hovered);

        private void BetOn(RouletteSpot spot)
        {
            if (spot != null) Table.RequestBet(spot.Index, chip);
        }

        private void Repeat()
        {
            repeatedAt = Time.unscaledTime;
            // Entries are read two at a time, and a trailing odd entry is ignored.
            for (int i = 0; i + 1 < lastBets.Count; i += 2)
                Table.RequestBet((int)lastBets[i], lastBets[i + 1]);
        }

        /// <summary>
        /// The balance is not fetched again while the wheel is spinning.
        /// </summary>
        private void OnNotice(RouletteTable table, string text) { ShowNotice(text); if (phase != RouletteTablePhases.Spinning) RefreshBalance(); }
        private void OnBalance(long value) => Balance = value;
    }
}
