/*
 * Declares the blackjack table contract: a per-frame clock tick plus sit, leave, bet and action
 * commands, each keyed by the ulong client id of the player who sent it.
 */
using Casino.Games.Blackjack;

namespace Casino.Common.Tables
{
    /// <summary>
    /// A blackjack table driven by clock ticks and commands, with no <c>NetworkBehaviour</c>
    /// underneath — testable in isolation.
    /// </summary>
    public interface IBlackjackTableServer
    {
        /// <summary>Drive the table's clock. Called once per server frame.</summary>
        void Tick(double now);

        void OnSit(ulong clientId);

        void OnLeave(ulong clientId);

        /// <summary>Set this client's bet.</summary>
        void OnBet(ulong clientId, long amount);

        void OnAction(ulong clientId, BlackjackActions action);
    }
}
