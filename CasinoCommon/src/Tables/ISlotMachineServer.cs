/*
 * Defines the slot machine's server contract, which is ticked every frame and takes sit, leave and
 * spin-with-bet commands keyed by client id. It also defines the three phase strings that describe
 * the machine over the wire.
 */
namespace Casino.Common.Tables
{
    /// <summary>
    /// The slot machine's headless core, driven by ticks and commands with no
    /// <c>NetworkBehaviour</c> underneath — testable in isolation.
    /// </summary>
    public interface ISlotMachineServer
    {
        /// <summary>Drive the round's clock. Called once per server frame.</summary>
        void Tick(double now);

        void OnSit(ulong clientId);

        void OnLeave(ulong clientId);

        /// <summary>A player spins with the given bet.</summary>
        void OnSpin(ulong clientId, long bet);
    }

    /// <summary>Wire strings for the slot machine's phases.</summary>
    public static class SlotMachinePhases
    {
        public const string Closed = "closed";
        public const string Ready = "ready";
        public const string Spinning = "spinning";
    }
}
