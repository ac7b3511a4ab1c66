using System.Threading;
using System.Threading.Tasks;

namespace Casino.Common.Http
{
    /// <summary>
    /// The seam between the API client and the HTTP pipe it uses.
    /// </summary>
    public interface IApiTransport
    {
        /// <summary>
        /// Sends the request and returns what came back. Throws only on cancellation;
        /// connection failures, aborts and timeouts surface as a network-failure response.
        /// </summary>
        Task<ApiResponse> SendAsync(ApiRequest request, CancellationToken ct);
    }

}
