/*
 * Holds the fixed floor layout shared by client and server: the spawn area, the floor bounds, and
 * the id, name, position and heading of every table and slot machine. VisitSpot places one avatar
 * next to another, facing the table the other sits at, and passes every result through OnFloor so
 * it stays inside the walls at spawn height. SpawnPoint draws random positions in the spawn circle
 * from a random source the caller supplies.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Casino.Common
{
    /// Shared client/server constants for the casino lobby: where players spawn,
    /// where the tables stand and how far the floor reaches.
    public static class CasinoWorld
    {
        /// <summary>
        /// An immutable placement record: a stable id, a display name, a floor position and a yaw
        /// in degrees around the vertical axis.
        /// </summary>
        public readonly struct TableSpot
        {
            public TableSpot(string id, string name, Vector3 position, float yaw)
            {
                Id = id;
                Name = name;
                Position = position;
                Yaw = yaw;
            }

            public string Id { get; }
            public string Name { get; }
            public Vector3 Position { get; }
            public float Yaw { get; }
        }

        public static readonly Vector3 SpawnCenter = new Vector3(0f, 0.05f, -10f);
        public const float SpawnRadius = 2.5f;
        public const float FloorHalfSize = 15f;
        public const float WallMargin = 1f;

        public static readonly TableSpot[] BlackjackTables =
        {
            new TableSpot("blackjack-1", "Blackjack 1", new Vector3(-6f, 0f, -2f), 0f),
            new TableSpot("blackjack-2", "Blackjack 2", new Vector3(6f, 0f, -2f), 0f)
        };

        // Two rows of four machines, one on each side of the floor. Stable order
        // gives every machine a predictable id.
        public static readonly TableSpot[] SlotMachines =
            SlotRow(1, -14f, -90f).Concat(SlotRow(5, 14f, 90f)).ToArray();

        public static readonly TableSpot[] RouletteTables =
        {
            new TableSpot("roulette-1", "Roulette", new Vector3(-6f, 0f, 6f), 0f)
        };

        public static readonly TableSpot[] PokerTables =
        {
            new TableSpot("poker-1", "Poker", new Vector3(6f, 0f, 6f), 0f)
        };

        /// Where the visitor stands to watch, `VisitDistance` from what is before
        /// them: a table when they have one, otherwise straight out from the
        /// avatar's facing. `yaw` is where they should be looking.
        public const float VisitDistance = 1.3f;

        public static Vector3 VisitSpot(
            Vector3 friendPosition,
            float friendYaw,
            Vector3? tablePosition,
            out float yaw)
        {
            Vector3 inward;
            // inward points from the table through the friend on the flat floor, and the visitor
            // stands a further VisitDistance beyond the friend. Example: friend (-6, 0, -0.5) and
            // table (-6, 0, -2) give inward (0, 0, 1), yaw atan2(0, -1) = 180° and spot (-6, 0.05,
            // 0.8), looking back past the friend at the table.
            if (tablePosition is Vector3 table)
            {
                inward = friendPosition - table;
                inward.y = 0f;
                // A friend closer than 0.1 to the table centre gives no usable direction, so
                // Vector3.back is used instead before normalizing.
                if (inward.sqrMagnitude < 0.01f) inward = Vector3.back;
                inward.Normalize();
                yaw = Mathf.Atan2(-inward.x, -inward.z) * Mathf.Rad2Deg;
            }
            else
            {
                // Without a table, the visitor goes VisitDistance behind the friend and faces the
                // same way. At yaw 0 that means 1.3 units toward -z.
                inward = -(Quaternion.Euler(0f, friendYaw, 0f) * Vector3.forward);
                yaw = friendYaw;
            }
            return OnFloor(friendPosition + inward * VisitDistance);
        }

        /// Keeps a position on the floor, inside the walls, at spawn height.
        public static Vector3 OnFloor(Vector3 position)
        {
            // The usable half-width is 15 − 1 = 14, so x and z are clamped to [-14, 14]. The slot
            // rows at x = ±14 sit exactly on that limit.
            var limit = FloorHalfSize - WallMargin;
            return new Vector3(
                Mathf.Clamp(position.x, -limit, limit),
                SpawnCenter.y,
                Mathf.Clamp(position.z, -limit, limit));
        }

        static IEnumerable<TableSpot> SlotRow(int firstNumber, float x, float yaw)
        {
            // Machines are spaced SpawnRadius apart along z, at -7, -4.5, -2 and 0.5. Rows
            // starting at 1 and 5 give slots-1 to slots-4 at x = -14 facing -90°, and slots-5 to
            // slots-8 at x = 14 facing 90°.
            for (var i = 0; i < 4; i++)
            {
                var number = firstNumber + i;
                yield return new TableSpot(
                    "slots-" + number,
                    "Slots " + number,
                    new Vector3(x, 0f, -7f + i * SpawnRadius),
                    yaw);
            }
        }

        /// A random point within SpawnRadius of the spawn center.
        public static Vector3 SpawnPoint(System.Func<float> random01)
        {
            // random01 is called twice, angle first, and should return values in [0, 1]. Taking
            // the square root of the second value spreads points evenly over the disc's area
            // instead of bunching them at the centre.
            var angle = random01() * Mathf.PI * 2f;
            var distance = Mathf.Sqrt(random01()) * SpawnRadius;
            return SpawnCenter + new Vector3(
                Mathf.Cos(angle) * distance,
                0f,
                Mathf.Sin(angle) * distance);
        }
    }
}
