/*
 * Starts the dedicated server when the program runs with -server: reads ServerConfig, points the
 * UnityTransport at the listen address and port, installs JoinGate as the connection approval and
 * as CasinoPlayer's identity lookup, and starts the Netcode server.
 */
using System;
using Casino.Common.Http;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Casino.Common
{
    /// <summary>The dedicated server's root object; the client never creates it.</summary>
    public sealed class DedicatedServer : MonoBehaviour
    {
        private JoinGate gate;
        private GameServiceClient service;

        public GameServiceClient Service => service;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!NetworkRole.IsServer || FindAnyObjectByType<DedicatedServer>() != null) return;
            var go = new GameObject("CasinoServer") { tag = NetworkRole.ServerTag };
            DontDestroyOnLoad(go);
            go.AddComponent<DedicatedServer>();
        }

        void Start()
        {
            var config = ServerConfig.Load();
            var network = NetworkManager.Singleton;
            if (network == null)
            {
                Debug.LogError("[Casino] The scene has no NetworkManager; the server can't start.");
                return;
            }

            service = new GameServiceClient(new UnityWebRequestTransport(config.ApiBaseUrl), config.ServiceKey);
            gate = new JoinGate(service, () => UnityEngine.Random.value);
            CasinoPlayer.ServerIdentityLookup = gate.Lookup;
            network.ConnectionApprovalCallback = gate.Approve;
            network.OnClientDisconnectCallback += gate.Forget;

            ((UnityTransport)network.NetworkConfig.NetworkTransport).SetConnectionData(true, config.ListenAddress, config.Port, config.ListenAddress);
            if (!network.StartServer())
            {
                Debug.LogError("[Casino] The server could not start on " + config.ListenAddress + ":" + config.Port + ".");
                Application.Quit();
                return;
            }
            Debug.Log("[Casino] Server listening on " + config.ListenAddress + ":" + config.Port + ", game service " + config.ApiBaseUrl);
        }

        void OnDestroy()
        {
            if (gate != null && NetworkManager.Singleton != null)
                NetworkManager.Singleton.OnClientDisconnectCallback -= gate.Forget;
            CasinoPlayer.ServerIdentityLookup = null;
        }
    }
}
