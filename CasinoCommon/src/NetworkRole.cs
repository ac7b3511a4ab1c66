/*
 * Decides once per launch whether this process is the dedicated server, and defines the identity
 * and look data attached to each player. IsServer caches the command-line check, and a play-mode
 * hook clears that cache. PlayerStyle packs one choice per StyleSlot into a short letter string.
 * For users who have not chosen, it derives a deterministic look from the user id.
 */
using System;
using UnityEngine;

namespace Casino.Common
{
    /// Whether this program is the server or the client, once per program.
    /// `-server` on the command line is the only switch.
    public static class NetworkRole
    {
        /// Tag of the dedicated server's GameObject.
        public const string ServerTag = "Server";

        /// Settings key for whether the editor runs the server itself.
        public const string MainEditorRunsServerKey = "Casino.MainEditorRunsServer";

        /// The role, decided once per launch.
        static bool? isServer;
        /// <summary>
        /// The first read runs Detect and stores the answer. Later reads return the cached value
        /// until ResetForPlayMode clears it.
        /// </summary>
        public static bool IsServer => isServer ?? (isServer = Detect()).Value;

        static bool Detect()
        {
            // A dedicated server announces itself; everything else is a client.
            if (CommandLine.Has("-server"))
                return true;
            return false;
        }

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so an editor play session without a
        /// domain reload detects the role again instead of keeping the last session's value.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlayMode() => isServer = null;
    }

    /// The signed-in user behind one connection.
    public readonly struct PlayerIdentity
    {
        public Guid UserId { get; }
        public string Username { get; }

        public PlayerIdentity(Guid userId, string username)
        {
            UserId = userId;
            // A null username becomes empty, so identities built with this constructor never carry
            // a null Username into ToString.
            Username = username ?? "";
        }

        public override string ToString() => Username + " (" + UserId + ")";
    }

    /// A chosen look: one letter per slot, `a` through `z`, in slot order.
    /// A letter that cannot be read parses as the first choice.
    public sealed class PlayerStyle
    {
        public const int MaxChoices = 26;
        /// <summary>
        /// This is thirteen, one per StyleSlot, and it sizes both the choices array and the string
        /// form.
        /// </summary>
        public static readonly int SlotCount = Enum.GetValues(typeof(StyleSlot)).Length;

        readonly int[] choices = new int[SlotCount];

        public int this[StyleSlot slot]
        {
            get => choices[(int)slot];
            // Wraps any integer into 0–25, negatives included: -1 becomes 25 and 27 becomes 1.
            set => choices[(int)slot] = ((value % MaxChoices) + MaxChoices) % MaxChoices;
        }

        public override string ToString()
        {
            var text = new System.Text.StringBuilder(SlotCount);
            foreach (var choice in choices)
                text.Append((char)('a' + choice));
            return text.ToString();
        }

        public static PlayerStyle Parse(string text)
        {
            var style = new PlayerStyle();
            var value = text ?? "";
            var i = 0;
            // Extra letters are ignored and missing ones leave choice 0, so "" parses as all "a". An
            // uppercase or non-letter character also reads as 0.
            while (i < SlotCount && i < value.Length)
            {
                var letter = value[i] - 'a';
                style.choices[i] = letter >= 0 && letter < MaxChoices ? letter : 0;
                i++;
            }
            return style;
        }

        /// The look of a user who has not chosen one, the same on every machine.
        public static PlayerStyle For(Guid userId)
        {
            var style = new PlayerStyle();
            var bytes = userId.ToByteArray();
            for (var slot = 0; slot < SlotCount; slot++)
                style.choices[slot] = (bytes[15 - slot] + bytes[(slot * 7) % 16]) % MaxChoices;
            return style;
        }
    }
}
