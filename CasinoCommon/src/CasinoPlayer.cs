/*
 * Keeps one networked avatar per connected client and a static registry of the avatars spawned on
 * this machine. On spawn, the server asks ServerIdentityLookup for the owner's identity and writes
 * it into replicated variables. Every peer then registers the avatar, subscribes to identity
 * changes and renames the GameObject. Despawn undoes the registration and the subscriptions, and
 * the owning client also sets Local and raises its spawn and despawn events.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Casino.Common
{
    /// The avatar every connecting client gets: a netcode player object, owned by
    /// that client. Its identity is filled in by the server at spawn, looked up
    /// by the owner's client id.
    public sealed class CasinoPlayer : NetworkBehaviour
    {
        /// This client's own avatar, once it has spawned here.
        public static CasinoPlayer Local { get; private set; }

        /// Fire when this client's own avatar spawns and despawns.
        public static event Action<CasinoPlayer> LocalPlayerSpawned;
        public static event Action LocalPlayerDespawned;

        /// Server only: the identity behind a client id, asked when that
        /// client's player object spawns.
        public static Func<ulong, PlayerIdentity?> ServerIdentityLookup;

        /// <summary>
        /// Filled in OnNetworkSpawn and emptied in OnNetworkDespawn, so it holds only the avatars
        /// currently spawned on this peer, in spawn order.
        /// </summary>
        static readonly List<CasinoPlayer> SpawnedPlayers = new List<CasinoPlayer>();
        public static IReadOnlyList<CasinoPlayer> Spawned => SpawnedPlayers;

        /// The spawned avatar of a user, or null when there is none.
        public static CasinoPlayer Find(Guid userId)
        {
            // A linear scan that returns the first match. An avatar whose identity was never
            // written reports Guid.Empty as its UserId.
            foreach (var player in SpawnedPlayers)
                if (player.UserId == userId)
                    return player;
            return null;
        }

        /// Identity, written by the server on spawn and readable from every client.
        readonly NetworkVariable<FixedString64Bytes> userId = new NetworkVariable<FixedString64Bytes>();
        readonly NetworkVariable<FixedString64Bytes> username = new NetworkVariable<FixedString64Bytes>();

        /// The look, writable by the owner only. Starts empty, which means the
        /// deterministic look.
        readonly NetworkVariable<FixedString64Bytes> style = new NetworkVariable<FixedString64Bytes>(
            default,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Owner);

        /// <summary>
        /// The id is stored in the hyphenless "N" form written at spawn. An empty or unparsable
        /// value gives Guid.Empty rather than throwing.
        /// </summary>
        public Guid UserId => Guid.TryParse(userId.Value.ToString(), out var guid) ? guid : Guid.Empty;
        public string Username => username.Value.ToString();

        /// The style string as written down, empty until the owner has picked.
        public string Style => style.Value.ToString();

        /// Owner only: record the chosen look so every client, this one included,
        /// dresses the same avatar.
        public void SetStyle(string value) => style.Value = value;

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                // With no lookup installed, or no identity for this client, the result is null and
                // the identity stays empty, so the object name falls back to the client id.
                var identity = ServerIdentityLookup?.Invoke(OwnerClientId);
                if (identity != null)
                {
                    userId.Value = new FixedString64Bytes(identity.Value.UserId.ToString("N"));
                    username.Value = new FixedString64Bytes(identity.Value.Username);
                }
                else
                {
                    Debug.LogWarning("[Casino] Player object for client " + OwnerClientId + " has no identity.");
                }
            }

            // The identity may already hold values here, written just above on the server or
            // arriving with the spawn on a client, so ApplyIdentity runs once now and the handlers
            // catch later changes.
            SpawnedPlayers.Add(this);
            userId.OnValueChanged += OnIdentityChanged;
            username.OnValueChanged += OnIdentityChanged;
            ApplyIdentity();

            // Only a client that is not also the server records Local, so on a host Local stays
            // null and LocalPlayerSpawned does not fire.
            if (IsOwner && !IsServer)
            {
                Local = this;
                LocalPlayerSpawned?.Invoke(this);
            }
        }

        public override void OnNetworkDespawn()
        {
            // Unsubscribing mirrors the spawn step, so a despawned avatar no longer renames
            // itself.
            SpawnedPlayers.Remove(this);
            userId.OnValueChanged -= OnIdentityChanged;
            username.OnValueChanged -= OnIdentityChanged;
            if (Local == this)
            {
                Local = null;
                LocalPlayerDespawned?.Invoke();
            }
        }

        void OnIdentityChanged(
            FixedString64Bytes previous,
            FixedString64Bytes current) => ApplyIdentity();

        void ApplyIdentity()
        {
            var name = Username;
            // Example: username "ana" gives "Player ana", and an empty name on client 3 gives
            // "Player 3".
            gameObject.name = string.IsNullOrEmpty(name) ? "Player " + OwnerClientId : "Player " + name;
        }
    }
}
