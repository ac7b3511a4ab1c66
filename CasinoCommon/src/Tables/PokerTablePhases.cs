/*
 * Lists the seven hold'em phase strings, declared as closed, waiting, starting, dealing, playing,
 * runout and results; runout has no counterpart in the other tables.
 */
namespace Casino.Common.Tables
{
    /// <summary>
    /// Stable wire strings for Texas hold'em table phases.
    /// </summary>
    public static class PokerTablePhases
    {
        public const string Closed = "closed";
        public const string Waiting = "waiting";
        public const string Starting = "starting";
        public const string Dealing = "dealing";
        public const string Playing = "playing";
        public const string Runout = "runout";
        public const string Results = "results";
    }
}
