/*
 * Sends one ApiRequest through UnityWebRequest and returns an ApiResponse. Each call builds a
 * fresh request with the headers and an optional JSON body. It then awaits the completion callback
 * through a TaskCompletionSource, and the caller's token is wired to Abort. Caller cancellation
 * throws; connection and data-processing errors become network failures; every other result
 * returns its status code and body text.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace Casino.Common.Http
{
    /// <summary>
    /// The client's <see cref="IApiTransport"/>: UnityWebRequest, bridged to async/await.
    /// </summary>
    public sealed class UnityWebRequestTransport : IApiTransport
    {
        private readonly string baseUrl;
        private readonly int timeoutSeconds;

        public UnityWebRequestTransport(string baseUrl, int timeoutSeconds = 15)
        {
            // Trailing slashes are dropped so that a Path starting with '/' joins cleanly: a base
            // ending in "api/" becomes "api", and the Path "/login" then yields "api/login".
            this.baseUrl = baseUrl.TrimEnd('/');
            this.timeoutSeconds = timeoutSeconds;
        }

        public async Task<ApiResponse> SendAsync(ApiRequest request, CancellationToken ct)
        {
            // UnityWebRequest lives in UnityEngine.Networking, not just UnityEngine.
            using var web = new UnityWebRequest(baseUrl + request.Path, request.Method);
            // Buffer the response body in memory: reading it is a one-liner below.
            web.downloadHandler = new DownloadHandlerBuffer();
            // When this many seconds pass, the request aborts and the awaited task completes;
            // without a caller cancellation, it ends as a network failure below.
            web.timeout = timeoutSeconds;
            web.SetRequestHeader("Accept", "application/json");

            // The JSON request body.
            if (request.JsonBody != null)
            {
                // Without UploadHandlerRaw, the body is empty.
                web.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(request.JsonBody));
                web.SetRequestHeader("Content-Type", "application/json");
            }
            if (request.BearerToken != null)
            {
                web.SetRequestHeader("Authorization", "Bearer " + request.BearerToken);
            }

            // Any other per-request headers.
            if (request.Headers != null)
            {
                foreach (var header in request.Headers)
                {
                    web.SetRequestHeader(header.Key, header.Value);
                }
            }

            try
            {
                // UnityWebRequest has no awaiter of its own, so its completion callback is
                // bridged to a Task here.
                var done = new TaskCompletionSource<bool>();
                // TrySetResult tolerates a second completion signal without throwing.
                web.SendWebRequest().completed += _ => done.TrySetResult(true);

                // Cancelling the token aborts the request, which completes the operation.
                using (ct.Register(() => web.Abort()))
                {
                    await done.Task;
                }
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is turned into a result here; any other exception
                // propagates to the caller.
                return ApiResponse.NetworkFailure(ex.Message);
            }

            // A caller's cancellation surfaces as cancellation; an abort from our own timeout
            // falls through and is reported as a network failure.
            ct.ThrowIfCancellationRequested();

            // ProtocolError is not a network failure: the status code and body go through to
            // the caller.
            if (web.result == UnityWebRequest.Result.ConnectionError
                || web.result == UnityWebRequest.Result.DataProcessingError)
            {
                // web.error can be null, so a fixed message keeps the failure text non-null.
                return ApiResponse.NetworkFailure(web.error ?? "Could not reach the server.");
            }

            // Reached for both Success and ProtocolError, so a 404 arrives as status 404 with its
            // body; the long responseCode is narrowed to int.
            return new ApiResponse((int)web.responseCode, web.downloadHandler.text);
        }
    }
}
