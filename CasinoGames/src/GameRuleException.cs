/*
 * Signals a move the game's rules refuse, such as a bad bet or a spin out of order, as distinct
 * from a server fault.
 */
using System;

namespace Casino.Games;

/// <summary>
/// A game played badly — not a server fault. The engine is what remote clients drive, so a bet that
/// isn't a bet is theirs to make, not ours to assert.
/// </summary>
public sealed class GameRuleException : InvalidOperationException
{
    public GameRuleException(string message) : base(message) { }
}
