/*
 * Decides who may join the dedicated server. A connection is approved only when its join payload
 * decodes and the game service redeems the ticket inside it; the answer stays Pending while the
 * service is asked. The redeemed identity is kept per client id for CasinoPlayer until the client
 * disconnects.
 */
using System;
using System.Collections.Generic;
using Casino.Common.Http;
using Unity.Netcode;
using UnityEngine;

namespace Casino.Common
{
    /// <summary>
    /// Approve adds to the identity map and Forget removes from it, each keyed by client id. Lookup
    /// is the only read, so a client has an identity only between a successful redemption and its
    /// disconnect.
    /// </summary>
    public sealed class JoinGate
    {
        public const string MalformedReason = "The casino couldn't read your join request.";
        public const string OutdatedReason = "Your game is out of date. Please update it to enter the casino.";
        public const string RefusedReason = "Your game ticket wasn't accepted. Please try entering again.";
        public const string UnavailableReason = "The casino couldn't check your ticket. Please try again later.";

        private readonly GameServiceClient service;
        private readonly Func<float> random01;
        /// <summary>
        /// Keyed by the Netcode client id; a second successful approval for the same id overwrites
        /// the earlier identity.
        /// </summary>
        private readonly Dictionary<ulong, PlayerIdentity> identities = new Dictionary<ulong, PlayerIdentity>();

        public JoinGate(GameServiceClient service, Func<float> random01)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
            this.random01 = random01;
        }

        /// <summary>For CasinoPlayer.ServerIdentityLookup.</summary>
        public PlayerIdentity? Lookup(ulong clientId) => identities.TryGetValue(clientId, out var identity) ? identity : null;

        public void Forget(ulong clientId) => identities.Remove(clientId);

        /// <summary>The NetworkManager's ConnectionApprovalCallback.</summary>
        public async void Approve(ConnectionApprovalRequest request, ConnectionApprovalResponse response)
        {
            // Payload errors are answered at once, without contacting the service. Only
            // OutdatedClient gets its own reason; every other status that isn't Ok reads as
            // malformed.
            var payload = JoinPayload.Decode(request.Payload);
            if (payload.Status != JoinPayloadStatus.Ok)
            {
                response.Approved = false;
                response.Reason = payload.Status == JoinPayloadStatus.OutdatedClient ? OutdatedReason : MalformedReason;
                return;
            }

            // Pending makes Netcode wait for this response after the method returns at the await
            // below, instead of deciding the connection before the answer is filled in.
            response.Pending = true;
            try
            {
                var redeemed = await service.RedeemTicketAsync(payload.Ticket);
                // The identity is stored before Approved is set, so Lookup can already find it
                // when the player object is created.
                identities[request.ClientNetworkId] = new PlayerIdentity(redeemed.UserId, redeemed.Username);
                response.Approved = true;
                response.CreatePlayerObject = true;
                response.Position = CasinoWorld.SpawnPoint(random01);
                response.Rotation = Quaternion.identity;
            }
            catch (ApiException error)
            {
                Debug.LogWarning("[Casino] Client " + request.ClientNetworkId + " refused: " + error.Code);
                response.Approved = false;
                // Transport failures and 5xx statuses tell the player to retry later, and any
                // other status refuses the ticket: a 503 gives UnavailableReason, a 400 gives
                // RefusedReason.
                response.Reason = error.IsNetworkError || error.Status >= 500 ? UnavailableReason : RefusedReason;
            }
            finally
            {
                // Cleared in finally, so the pending approval is released even when an exception
                // other than ApiException escapes; Approved is then left as it was.
                response.Pending = false;
            }
        }
    }
}
