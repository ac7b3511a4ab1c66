/*
 * Enumerates the three possible verdicts when a client's join payload is checked.
 */
namespace Casino.Common
{
    /// <summary>Outcome of validating a client's join payload.</summary>
    public enum JoinPayloadStatus
    {
        Ok,
        Malformed,
        OutdatedClient
    }
}
