/*
 * Plain data for one HTTP exchange: ApiRequest describes what to send and ApiResponse what came
 * back, while ApiResponseReader decides what a response means.
 */
using System.Collections.Generic;

namespace Casino.Common.Http
{
    /// <summary>
    /// A single HTTP request against the API. The authorization token travels as plain data so the
    /// transport below this type stays free of anything Unity-specific.
    /// </summary>
    public sealed class ApiRequest
    {
        public ApiRequest(
            string method,
            string path,
            string jsonBody = null,
            string bearerToken = null,
            IReadOnlyDictionary<string, string> headers = null)
        {
            Method = method;
            Path = path;
            JsonBody = jsonBody;
            BearerToken = bearerToken;
            Headers = headers;
        }

        public string Method { get; }
        public string Path { get; }
        public string JsonBody { get; }
        public string BearerToken { get; }
        public IReadOnlyDictionary<string, string> Headers { get; }
    }

    /// <summary>The raw outcome of a request. Status 0 means the server was never reached.</summary>
    public sealed class ApiResponse
    {
        public ApiResponse(int status, string body)
        {
            Status = status;
            // Body is never null, so readers can pass it to string methods directly.
            Body = body ?? "";
        }

        /// <summary>
        /// Status 0 and an empty body, with the message in NetworkError, which only this factory
        /// sets.
        /// </summary>
        public static ApiResponse NetworkFailure(string message) => new(0, "") { NetworkError = message };

        public int Status { get; }
        public string Body { get; }
        public string NetworkError { get; private set; }
        /// <summary>
        /// A reply counts as a success only with no network error and a 2xx status: 204 counts,
        /// while 304 and 0 do not.
        /// </summary>
        public bool IsSuccess => NetworkError == null && Status is >= 200 and < 300;
    }
}
