/*
 * Maps one ApiResponse to a typed value or an ApiException, checking in order: transport failure,
 * success, a problem document with a code, then a fallback chosen by status.
 */
using Casino.Shared;
using Newtonsoft.Json;

namespace Casino.Common.Http
{
    /// <summary>
    /// Turns a transport-level <see cref="ApiResponse"/> into either a typed result or an
    /// <see cref="ApiException"/> carrying the server's ProblemDetails code.
    /// </summary>
    public static class ApiResponseReader
    {
        public static T Read<T>(ApiResponse response)
        {
            if (response.NetworkError != null)
            {
                throw new ApiException(0, ClientErrorCodes.Network, response.NetworkError);
            }

            if (response.IsSuccess)
            {
                if (string.IsNullOrWhiteSpace(response.Body))
                {
                    // An empty success body, such as a 204 reply, yields default(T): null for
                    // reference types and zero for numbers.
                    return default;
                }

                try
                {
                    return ApiJson.Deserialize<T>(response.Body);
                }
                catch (JsonException error)
                {
                    throw new ApiException(
                        response.Status,
                        ClientErrorCodes.Unexpected,
                        $"Unreadable response: {error.Message}");
                }
            }

            if (ApiJson.TryReadProblem(response.Body, out string code, out string detail) && code != null)
            {
                throw new ApiException(response.Status, code, detail ?? code);
            }

            // Reached when the body had no code; any detail found in the body is still used as the
            // message. A 404 with {"title":"Not Found"} throws code unexpected_response with the
            // message Not Found.
            string fallback = response.Status switch
            {
                401 => ErrorCodes.Unauthorized,
                429 => ErrorCodes.RateLimited,
                400 => ErrorCodes.InvalidRequest,
                _ => ClientErrorCodes.Unexpected,
            };

            throw new ApiException(response.Status, fallback, detail ?? $"The server answered {response.Status}.");
        }
    }
}
