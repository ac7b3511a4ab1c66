/*
 * Declares the roulette table contract: a per-frame tick, sit and leave by client id, and bets
 * that name a spot index and a long amount.
 */
namespace Casino.Common.Tables
{
    /// <summary>
    /// The roulette table's headless core, driven by ticks and commands with no
    /// NetworkBehaviour underneath — testable in isolation.
    /// </summary>
    public interface IRouletteTableServer
    {
        /// <summary>Drive the table's clock. Called once per server frame.</summary>
        void Tick(double now);

        void OnSit(ulong clientId);

        void OnLeave(ulong clientId);

        /// <summary>Place a bet on a spot.</summary>
        void OnBet(ulong clientId, int spot, long amount);
    }
}
