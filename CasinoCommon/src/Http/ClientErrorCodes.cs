/*
 * Holds two client-produced error codes that tell a request that failed in transit apart from a
 * response body that could not be used.
 */
namespace Casino.Common.Http
{
    /// <summary>
    /// Client-side error codes that the server never sends: used when the request never
    /// reached the server, or when the response body wasn't the expected error envelope.
    /// </summary>
    public static class ClientErrorCodes
    {
        public const string Network = "network_error";
        public const string Unexpected = "unexpected_response";
    }
}
