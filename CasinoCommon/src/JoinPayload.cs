/*
 * Builds and checks the connect payload. Encode validates a ticket and prefixes it, and Decode
 * turns received bytes into a JoinPayloadResult that is Ok with the ticket, Malformed or
 * OutdatedClient. Both directions share IsWellFormedTicket, so any payload Encode produces decodes
 * back to the same ticket. Results other than Ok are shared instances with no ticket.
 */
using System;
using System.Text;

namespace Casino.Common
{
    /// The bytes the game client puts in the NGO connect payload, and the funnel
    /// that reads them on the server.
    ///
    /// The payload identifies the wire protocol, `casino2:` rather than the bare
    /// product name, so that a client whose build is too old can still be told so.
    ///
    /// It is `UTF8.GetBytes(Prefix + ticket)` plus nothing else; the ticket
    /// starts at offset `Prefix.Length`.
    public static class JoinPayload
    {
        public const string Prefix = "casino2:";

        /// A ticket longer than this is rejected before it is decoded.
        public const int MaxTicketLength = 128;

        public static byte[] Encode(string ticket)
        {
            // Rejecting here means a bad ticket fails on the client with ArgumentException instead
            // of being sent and refused by the server.
            if (!IsWellFormedTicket(ticket))
                throw new ArgumentException("Not a game ticket.", nameof(ticket));
            return Encoding.UTF8.GetBytes(Prefix + ticket);
        }

        /// Strict decoding with one exception: a payload behind `casino` but not
        /// `casino2:` is Outdated, because that is the only thing a client built
        /// before the name change can be. Anything else, or a ticket that is
        /// missing, longer than <see cref="MaxTicketLength"/>, or holds anything
        /// but letters, digits, '-' and '_', is Malformed.
        ///
        /// Ticket content is validated here so that it can never be a path.
        public static JoinPayloadResult Decode(byte[] payload)
        {
            // The raw length is checked before decoding: at most 8 prefix bytes plus 128, so 136.
            // A valid ticket is ASCII, one byte per character, so this bound matches
            // MaxTicketLength exactly.
            if (payload == null
                || payload.Length == 0
                || payload.Length > Prefix.Length + MaxTicketLength)
            {
                return JoinPayloadResult.Malformed;
            }

            string text;
            try
            {
                // The second argument makes the decoder throw on invalid byte sequences instead of
                // substituting characters. That exception is an ArgumentException, so it ends as
                // Malformed.
                text = new UTF8Encoding(false, true).GetString(payload);
            }
            catch (ArgumentException)
            {
                return JoinPayloadResult.Malformed;
            }

            if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // Examples: "casino:abc" and "casino2abc" are OutdatedClient, while "lobby:abc" is
                // Malformed.
                return text.StartsWith("casino", StringComparison.Ordinal)
                    ? JoinPayloadResult.OutdatedClient
                    : JoinPayloadResult.Malformed;
            }

            // Example: "casino2:Ab_9-x" yields the ticket "Ab_9-x". "casino2:" alone leaves an
            // empty ticket, which is Malformed.
            var ticket = text.Substring(Prefix.Length);
            return IsWellFormedTicket(ticket)
                ? JoinPayloadResult.Ok(ticket)
                : JoinPayloadResult.Malformed;
        }

        static bool IsWellFormedTicket(string ticket)
        {
            if (string.IsNullOrEmpty(ticket) || ticket.Length > MaxTicketLength)
                return false;
            // Only ASCII letters and digits pass, along with '-' and '_'. A non-ASCII letter such
            // as 'é', or any '.', '/' or space, rejects the whole ticket.
            foreach (var c in ticket)
                if (!(c >= 'a' && c <= 'z'
                      || c >= 'A' && c <= 'Z'
                      || c >= '0' && c <= '9'
                      || c == '-' || c == '_'))
                    return false;
            return true;
        }
    }

    public sealed class JoinPayloadResult
    {
        public JoinPayloadStatus Status { get; }

        /// Only meaningful when <see cref="Status"/> is Ok.
        public string Ticket { get; }

        JoinPayloadResult(JoinPayloadStatus status, string ticket)
        {
            Status = status;
            Ticket = ticket;
        }

        public static JoinPayloadResult Ok(string ticket) =>
            new JoinPayloadResult(JoinPayloadStatus.Ok, ticket);

        /// <summary>
        /// These are shared singletons, so callers compare Status rather than relying on each
        /// result being new. Their Ticket is null.
        /// </summary>
        public static readonly JoinPayloadResult Malformed =
            new JoinPayloadResult(JoinPayloadStatus.Malformed, null);

        public static readonly JoinPayloadResult OutdatedClient =
            new JoinPayloadResult(JoinPayloadStatus.OutdatedClient, null);
    }
}
