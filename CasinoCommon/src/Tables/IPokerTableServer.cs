/*
 * Declares the poker table contract: a per-frame tick plus sit, leave and action commands keyed by
 * client id. An action carries a turn number, a move code and a raise target.
 */
namespace Casino.Common.Tables
{
    /// <summary>
    /// The poker table's headless core, driven by ticks and commands with no NetworkBehaviour
    /// underneath — testable in isolation.
    /// </summary>
    public interface IPokerTableServer
    {
        /// <summary>Drive the table's clock. Called once per server frame.</summary>
        void Tick(double now);

        void OnSit(ulong clientId);

        void OnLeave(ulong clientId);

        /// <summary>A player's action; <c>turn</c> is the turn the client acted on.</summary>
        void OnAction(ulong clientId, int turn, int move, long raiseTo);
    }
}
