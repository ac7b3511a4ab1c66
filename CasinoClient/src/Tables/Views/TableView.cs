/*
 * Base for the client-side view of a table. On Awake it finds the table's look among its children
 * and switches itself off on the server or when no look exists; otherwise it adds a pieces
 * component for subclasses to use. Subclasses place things with InFrontOf and OnSurface, both just
 * above the slab. They show a single shared announcement through ShowSign and report results
 * through React, which plays win sounds and effects and raises the static Reacted event.
 */
using System;
using Casino.Client.UI;
using Casino.Client.World;
using Casino.Client.World.Controls;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace Casino.Client.Tables.Views
{
    /// <summary>The local presentation of a spawned table: disabled on the server and
    /// on tables without a <see cref="Casino.Common.Tables.TableLook"/>.</summary>
    public abstract class TableView : MonoBehaviour
    {
        /// <summary>
        /// A win counts as big when the net reaches ten times the stake, so a 100 bet netting 1000
        /// or more plays the big-win sounds, the win effects and the cheer.
        /// </summary>
        private const long BigWinFactor = 10;

        /// <summary>The user and whether the result was a win.</summary>
        public static event Action<Guid, bool> Reacted;

        protected Casino.Common.Tables.TableLook Look { get; private set; }
        protected TablePieces Pieces { get; private set; }
        private WorldSign announcement;

        /// <summary>
        /// Where dealt pieces start: the shoe when the look has one, otherwise the table surface.
        /// </summary>
        protected Vector3 Shoe => Look.Shoe != null ? Look.Shoe.position : Look.Surface.position;

        /// <summary>
        /// Seconds from now until a server time; 0 when there is no network manager, so a countdown
        /// shows no time left.
        /// </summary>
        protected static double SecondsUntil(double serverTime) =>
            NetworkManager.Singleton != null ? serverTime - NetworkManager.Singleton.ServerTime.Time : 0;

        protected virtual void Awake()
        {
            Look = GetComponentInChildren<Casino.Common.Tables.TableLook>();
            if (Casino.Common.NetworkRole.IsServer || Look == null)
                enabled = false;
            else
                Pieces = gameObject.AddComponent<TablePieces>();
        }

        /// <summary>A point on the slab a player manipulates from this seat: read in
        /// local axes so it holds at any angle; slightly above the slab itself so the
        /// piece is never coplanar with what it lands on.</summary>
        protected Vector3 InFrontOf(Transform seat, float reach, float right = 0, float lift = 0) =>
            InFrontOf(Look, seat, reach, right, lift);

        protected static Vector3 InFrontOf(Casino.Common.Tables.TableLook look, Transform seat, float reach, float right = 0, float lift = 0)
        {
            var c = seat.position + seat.forward * reach + seat.right * right;
            // The height comes from the surface, not the seat, so the point sits 4 mm above the
            // slab plus any lift, whatever the seat's height.
            c.y = look.Surface.position.y + 0.004f + lift;
            return c;
        }

        /// <summary>The announcement at the table's sign point, with the seconds left
        /// when a deadline is given.</summary>
        protected void ShowSign(string text, double deadline)
        {
            if (Look.Sign == null) return;
            // The sign is created on first use and reused afterwards, visible within 9 units;
            // without a sign point nothing is shown.
            if (announcement == null) { announcement = WorldSign.Create(Look.Sign, 0.065f); announcement.VisibleDistance = 9; }
            // A deadline of 0 or less means the text is shown without a countdown.
            announcement.Text = deadline > 0
                ? text + "  <color=#ffc846>" + ClientText.SecondsLeft(SecondsUntil(deadline)) + "</color>"
                : text;
        }

        /// <summary>A point on the slab, local to this table.</summary>
        protected Vector3 OnSurface(float x, float z) => Look.Surface.TransformPoint(new(x, 0.004f, z));

        /// <summary>The result, said by whatever decorates the game: speaker, effect, cheer.</summary>
        protected void React(string userId, long net, long bet)
        {
            var world = CasinoLook.Current;
            if (net > 0 && world != null)
            {
                // A zero or negative bet never counts as big, even when the net is positive.
                bool big = bet > 0 && net >= bet * BigWinFactor;
                CasinoAudio.PlayAt(big ? world.BigWinSounds : world.WinSounds, transform.position, 0.6f);
                if (big)
                {
                    foreach (var particles in Look.WinEffects) particles.Play();
                    CasinoAudio.PlayAt(world.CheerSounds, transform.position, 0.7f);
                }
            }
            // Only nonzero results are reported, and only when the user id parses as a Guid; a
            // push or an unparsable id raises nothing.
            if (net != 0 && Guid.TryParse(userId, out var player)) Reacted?.Invoke(player, net > 0);
        }
    }
}
