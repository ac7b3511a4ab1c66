/*
 * What the four table-server logics share: who a client is, whether they stand close enough, the
 * game service round calls (open on the first wager, one bet per wager, settle, void), and the
 * readable notice for a refused call. Service calls are awaited, so their results are applied on
 * the main thread that ticks the table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Casino.Common.Http;
using Casino.Shared;
using Casino.Shared.Contracts;
using UnityEngine;

namespace Casino.Common.Tables
{
    public abstract class TableServer
    {
        /// <summary>How long a finished round's results stay up before the next one.</summary>
        public const double ResultsSeconds = 6;

        protected readonly GameServiceClient Service;
        private readonly Func<ulong, PlayerIdentity?> identify;
        private readonly string gameType;

        /// <summary>The server time of the last tick.</summary>
        protected double Now { get; private set; }

        /// <summary>The round open at the service, if any, and the seed its game must use.</summary>
        protected Guid? RoundId { get; private set; }
        protected byte[] Seed { get; private set; }
        private Task<bool> opening;
        private int betIndex;

        protected TableServer(GameServiceClient service, Func<ulong, PlayerIdentity?> identify, string gameType)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
            this.identify = identify ?? throw new ArgumentNullException(nameof(identify));
            this.gameType = gameType;
        }

        public void Tick(double now)
        {
            Now = now;
            OnTick();
        }

        protected abstract void OnTick();
        protected abstract string TableId { get; }
        protected abstract void Notice(ulong clientId, string message);

        protected PlayerIdentity? Identify(ulong clientId) => identify(clientId);

        /// <summary>The distance across the floor from the table to the player, or null when they are gone.</summary>
        protected static float? Distance(Vector3? player, Transform table)
        {
            if (player is not Vector3 at) return null;
            var offset = at - table.position;
            offset.y = 0;
            return offset.magnitude;
        }

        /// <summary>The lowest free seat, counting up to the table's chairs and the rules' seats.</summary>
        protected static int? FreeSeat(Component table, int ruleSeats, ICollection<int> taken)
        {
            var chairs = Math.Min(ruleSeats, table.GetComponentInChildren<TableLook>()?.Seats.Length ?? ruleSeats);
            for (var seat = 0; seat < chairs; seat++)
                if (!taken.Contains(seat)) return seat;
            return null;
        }

        /// <summary>Opens the round on the first wager; every later caller shares that opening.</summary>
        protected Task<bool> EnsureRoundAsync(Guid? continueShoeOf = null)
        {
            if (RoundId != null) return Task.FromResult(true);
            return opening ??= OpenAsync(continueShoeOf);
        }

        private async Task<bool> OpenAsync(Guid? continueShoeOf)
        {
            try
            {
                var opened = await Service.OpenRoundAsync(new OpenRoundRequest
                {
                    TableId = TableId, GameType = gameType, RoundId = Uuid7.New(), ContinueShoeOf = continueShoeOf,
                });
                RoundId = opened.RoundId;
                Seed = Convert.FromHexString(opened.RngSeed);
                betIndex = 0;
                return true;
            }
            catch (ApiException error)
            {
                Debug.LogWarning("[Casino] " + TableId + " could not open a round: " + error.Message);
                return false;
            }
            finally
            {
                opening = null;
            }
        }

        /// <summary>Charges one wager; the balance after it, or null with a notice sent.</summary>
        protected async Task<long?> BetAsync(ulong clientId, Guid userId, long amount, Guid? continueShoeOf = null)
        {
            if (!await EnsureRoundAsync(continueShoeOf))
            {
                Notice(clientId, "The casino can't take bets right now. Please try again.");
                return null;
            }
            try
            {
                var placed = await Service.PlaceBetAsync(RoundId!.Value, new PlaceBetRequest { UserId = userId, BetIndex = betIndex++, Amount = amount });
                return placed.Balance;
            }
            catch (ApiException error)
            {
                Notice(clientId, Refusal(error));
                return null;
            }
        }

        /// <summary>Settles the open round; null when the service refused it, and the round is voided then.</summary>
        protected async Task<SettleRoundResponse> SettleAsync(SettleRoundRequest request)
        {
            var round = RoundId!.Value;
            ForgetRound();
            try
            {
                return await Service.SettleRoundAsync(round, request);
            }
            catch (ApiException error)
            {
                Debug.LogError("[Casino] " + TableId + " round " + round + " was not settled: " + error.Code + " " + error.Message);
                await VoidAsync(round, "settlement failed: " + error.Code);
                return null;
            }
        }

        /// <summary>Refunds the open round's wagers, if a round is open.</summary>
        public Task VoidOpenRoundAsync(string reason)
        {
            if (RoundId is not Guid round) return Task.CompletedTask;
            ForgetRound();
            return VoidAsync(round, reason);
        }

        private async Task VoidAsync(Guid round, string reason)
        {
            try { await Service.VoidRoundAsync(round, reason); }
            catch (ApiException error) { Debug.LogError("[Casino] Round " + round + " was not voided: " + error.Message); }
        }

        protected void ForgetRound()
        {
            RoundId = null;
            Seed = null;
        }

        protected static string Refusal(ApiException error) => error.Code == ErrorCodes.InsufficientFunds
            ? "You don't have enough credits for that."
            : error.IsNetworkError ? "The casino's bank can't be reached. Please try again." : error.Message;
    }
}
