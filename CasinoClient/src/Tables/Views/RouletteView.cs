/*
 * Drives a roulette table: it redraws bets and winnings whenever a new state object arrives, and
 * every frame turns the wheel prop, moves the ball and refreshes the phase sign with up to six
 * recent numbers. During Spinning the ball's place is computed from the time left to the deadline,
 * so every client puts it in the same spot without its motion being replicated. Chip stacks go
 * through the shared TablePieces, which slides them in and removes those no longer drawn.
 */
using System.Collections.Generic;
using System.Linq;
using Casino.Client.UI;
using Casino.Client.World;
using Casino.Common;
using Casino.Common.Tables;
using Casino.Games.Roulette;
using UnityEngine;

namespace Casino.Client.Tables.Views
{
    /// <summary>Spin cycle: Betting → Spinning → Payout, ball on the wheel.</summary>
    public sealed class RouletteView : TableView
    {
        private const float WheelDegreesPerSecond = 25f;
        /// <summary>The ball circles the wheel this many times over a spin, and winds in on its
        /// last quarter.</summary>
        private const float BallTurns = 7f;

        private RouletteTable table;
        private RouletteTableState shown;
        private string history = "";
        private float wheelAngle;

        protected override void Awake()
        {
            base.Awake();
            table = GetComponent<RouletteTable>();
        }

        private void Update()
        {
            if (!table.IsSpawned) return;

            if (!ReferenceEquals(table.State, shown)) Render(table.State);
            TurnWheel(table.State);
            ShowSign(ClientText.RoulettePhase(table.State.Phase) + history, table.State.Deadline);
        }

        /// <summary>The table's two decorated props are driven here: a disc child the wheel turns
        /// while it idles, and one the ball runs along its track to the winning pocket. Models
        /// without them leave these null.</summary>
        private void TurnWheel(RouletteTableState state)
        {
            if (Look.Wheel == null || Look.Ball == null) return;

            // Repeat keeps the angle within 0 to 360; at 25 degrees a second one idle turn takes
            // 14.4 seconds.
            wheelAngle = Mathf.Repeat(wheelAngle + WheelDegreesPerSecond * Time.deltaTime, 360);
            Look.Wheel.localRotation = Quaternion.Euler(0, wheelAngle, 0);

            // With no number drawn yet, the ball rests in the pocket of the last result,
            // History[0], or in pocket 0 when there is none.
            var number = state.Number >= 0 ? state.Number :
                         state.History.Count > 0 ? state.History[0] : 0;
            // How far into the spin the ball is: 1 released, 0 at rest (and through Betting).
            var rolling = state.Phase == RouletteTablePhases.Spinning ?
                          Mathf.Clamp01((float)SecondsUntil(state.Deadline) / RouletteTable.SpinSeconds) : 0;
            Look.Ball.localPosition = BallPosition(number, rolling);
        }

        /// <summary>Where the ball is: circling on the track until the last quarter, then winding
        /// in off the track and finally seating itself in its pocket, bouncing as it comes to rest.</summary>
        private Vector3 BallPosition(int number, float rolling)
        {
            // The extra turns shrink with the square of rolling, so the ball slows as it lands: at
            // rolling 1 it is 7 full turns (2520 degrees) from its pocket, at 0.5 a quarter of
            // that, and at 0 exactly on it.
            var angle = (PocketAngle(number) + rolling * rolling * BallTurns * 360) * Mathf.Deg2Rad;
            // SmoothStep stays 1 while rolling is at least 0.25 and falls to 0 over the last
            // quarter, blending the radius from TrackRadius to PocketRadius and the height from
            // 0.03 to 0.
            var inward = Mathf.SmoothStep(0, 1, Mathf.Clamp01(rolling * 4));
            // The bounce scales with rolling itself, so it dies away to zero as the ball seats.
            var bounce = rolling < 0.25f ?
                         Mathf.Abs(Mathf.Sin(rolling * 50)) * rolling * 0.12f : 0;

            var depth = Mathf.Lerp(Look.PocketRadius, Look.TrackRadius, inward);
            // Sine on x and cosine on z put angle 0 along the wheel's local forward axis.
            return new Vector3(Mathf.Sin(angle) * depth, inward * 0.03f + bounce, Mathf.Cos(angle) * depth);
        }

        /// <summary>A pocket's place around the laid-out wheel (flat, in the plane it turns in).</summary>
        public static float PocketAngle(int number)
        {
            // The result is the number's index in RouletteWheel.Order times 360/37, so index 2
            // lands at about 19.46 degrees.
            var index = 0;
            while (RouletteWheel.Order[index] != number) index++;
            return index * 360f / RouletteWheel.NumberCount;
        }

        private void Render(RouletteTableState state)
        {
            var first = shown == null;

            var look = CasinoLook.Current;
            // The ball sound plays once, on the transition into spinning, and never on the first
            // render.
            if (!first && look != null && state.Phase == RouletteTablePhases.Spinning && shown.Phase != RouletteTablePhases.Spinning)
                CasinoAudio.PlayAt(look.BallSounds, transform.position);

            var results = state.Phase == RouletteTablePhases.Results;
            var result = !first && results && shown.Phase != RouletteTablePhases.Results;
            shown = state;
            // The newest six numbers, padded with spaces, become a suffix for the table sign.
            history = state.History.Count == 0 ? "" :
                      "   " + string.Join(" ", state.History.Take(6).Select(ClientText.RouletteNumber)) + "  ";

            Pieces.Begin(Shoe);

            // Counts the stacks already placed on each spot, so each further player's stack on
            // that spot is pushed 0.03 along the table's right.
            var drawn = new Dictionary<long, int>();
            foreach (var player in state.Players)
            {
                CasinoPlayer account = null;
                if (System.Guid.TryParse(player.UserId, out var id)) account = CasinoPlayer.Find(id);

                var above = account != null ? account.transform.position + Vector3.up : Shoe;
                // Bets is a flat list of spot and amount pairs; the i + 1 bound skips a trailing
                // unpaired entry.
                for (var i = 0; i + 1 < player.Bets.Count; i += 2)
                {
                    var spot = player.Bets[i];
                    drawn.TryGetValue(spot, out var onSpot);
                    drawn[spot] = onSpot + 1;

                    var at = SpotPosition((int)spot) + transform.right * (onSpot * 0.03f);
                    var payout = results ? RouletteSpot.All[(int)spot].Payout(state.Number, player.Bets[i + 1]) : 0;
                    // At results a stake that won nothing is no longer listed, so TablePieces
                    // removes it, while a winning stake stays.
                    if (!results || payout > 0)
                        Pieces.Chips(player.UserId + spot, player.Bets[i + 1], at, above);
                    // The winnings pile is dealt from the shoe 0.08 to the right and holds payout
                    // minus stake: a stake of 10 paid 360 shows 350, and zero or less draws
                    // nothing.
                    if (results) Pieces.Chips(player.UserId + spot + "won", payout - player.Bets[i + 1], at + transform.right * 0.08f, Shoe);
                }

                // Each player reacts once, on the transition into results, with their net and
                // total bet.
                if (result) React(player.UserId, player.Net, player.TotalBet);
            }

            Pieces.End(first);
        }

        private Vector3 SpotPosition(int spot)
        {
            var area = RouletteLayout.AreaOf(RouletteSpot.All[spot]);
            return Look.Layout.TransformPoint(RouletteLayout.ToTable(area.center, Look.LayoutSize, .008f));
        }
    }
}
