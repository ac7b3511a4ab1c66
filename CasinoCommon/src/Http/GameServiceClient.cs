/*
 * The dedicated server's client of the game service: ticket redemption, balances, presence and
 * the round calls, each sent with the service key in the X-Service-Key header and read through
 * ApiResponseReader, so failures arrive as ApiExceptions with the service's codes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Casino.Shared;
using Casino.Shared.Contracts;

namespace Casino.Common.Http
{
    /// <summary>
    /// Each public method differs only in its path, body type and result type: the body goes
    /// through ApiJson.Serialize as a POST, and the reply comes back through
    /// ApiResponseReader.Read.
    /// </summary>
    public sealed class GameServiceClient
    {
        private readonly IApiTransport transport;
        /// <summary>
        /// Built once in the constructor and sent with every request; a null service key becomes an
        /// empty header value rather than an exception.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> headers;

        public GameServiceClient(IApiTransport transport, string serviceKey)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            headers = new Dictionary<string, string> { [InternalApi.ServiceKeyHeader] = serviceKey ?? "" };
        }

        public Task<RedeemTicketResponse> RedeemTicketAsync(string ticket)
            => SendAsync<RedeemTicketResponse>("/v1/games/tickets/redeem", new RedeemTicketRequest { Ticket = ticket });

        /// <summary>
        /// Sends an anonymous object with a single UserId property and returns only the Balance
        /// field of the reply.
        /// </summary>
        public async Task<long> GetBalanceAsync(Guid userId)
            => (await SendAsync<PlayerBalanceResponse>("/v1/games/balance", new { UserId = userId })).Balance;

        public Task<PresenceReportResponse> ReportPresenceAsync(PresenceReport report)
            => SendAsync<PresenceReportResponse>("/v1/games/presence", report);

        public Task<OpenRoundResponse> OpenRoundAsync(OpenRoundRequest request)
            => SendAsync<OpenRoundResponse>("/v1/games/rounds/open", request);

        /// <summary>
        /// The round id is formatted into the path with Guid's default ToString, the hyphenated
        /// form, for example /v1/games/rounds/&lt;guid&gt;/bets.
        /// </summary>
        public Task<PlaceBetResponse> PlaceBetAsync(Guid roundId, PlaceBetRequest request)
            => SendAsync<PlaceBetResponse>("/v1/games/rounds/" + roundId + "/bets", request);

        public Task<SettleRoundResponse> SettleRoundAsync(Guid roundId, SettleRoundRequest request)
            => SendAsync<SettleRoundResponse>("/v1/games/rounds/" + roundId + "/settle", request);

        public Task<VoidRoundResponse> VoidRoundAsync(Guid roundId, string reason)
            => SendAsync<VoidRoundResponse>("/v1/games/rounds/" + roundId + "/void", new VoidRoundRequest { Reason = reason });

        private async Task<T> SendAsync<T>(string path, object body)
        {
            // With CancellationToken.None nothing here can cancel a call; it ends only when the
            // transport completes or throws.
            var response = await transport.SendAsync(new ApiRequest("POST", path, ApiJson.Serialize(body), headers: headers), CancellationToken.None);
            return ApiResponseReader.Read<T>(response);
        }
    }
}
