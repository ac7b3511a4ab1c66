/*
 * Starts the dedicated server when the program runs with -server: reads ServerConfig, points the
 * UnityTransport at the listen address and port, installs JoinGate as the connection approval and
 * as CasinoPlayer's identity lookup, gives the four table kinds their server logic, starts the
 * Netcode server and spawns every table of CasinoWorld. While it runs it reports who sits where
 * every PresenceRules.HeartbeatSeconds; when it stops it voids the rounds still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Casino.Common.Http;
using Casino.Common.Tables;
using Casino.Shared.Contracts;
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
        private readonly List<TableServer> tables = new List<TableServer>();
        private float nextPresence;
        private bool stopping;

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

            // The logic is in place before any table spawns, since a table asks for it at spawn.
            BlackjackTable.ServerFactory = t => Track(new BlackjackTableServer(t, service, gate.Lookup));
            SlotMachine.ServerFactory = t => Track(new SlotMachineServer(t, service, gate.Lookup));
            RouletteTable.ServerFactory = t => Track(new RouletteTableServer(t, service, gate.Lookup));
            PokerTable.ServerFactory = t => Track(new PokerTableServer(t, service, gate.Lookup));
            Application.wantsToQuit += VoidRoundsFirst;

            ((UnityTransport)network.NetworkConfig.NetworkTransport).SetConnectionData(true, config.ListenAddress, config.Port, config.ListenAddress);
            if (!network.StartServer())
            {
                Debug.LogError("[Casino] The server could not start on " + config.ListenAddress + ":" + config.Port + ".");
                Application.Quit();
                return;
            }
            Debug.Log("[Casino] Server listening on " + config.ListenAddress + ":" + config.Port + ", game service " + config.ApiBaseUrl);

            SpawnTables<BlackjackTable>(network, CasinoWorld.BlackjackTables, (t, spot) => t.ServerSetup(spot.Id, spot.Name));
            SpawnTables<SlotMachine>(network, CasinoWorld.SlotMachines, (t, spot) => t.ServerSetup(spot.Id, spot.Name));
            SpawnTables<RouletteTable>(network, CasinoWorld.RouletteTables, (t, spot) => t.ServerSetup(spot.Id, spot.Name));
            SpawnTables<PokerTable>(network, CasinoWorld.PokerTables, (t, spot) => t.ServerSetup(spot.Id, spot.Name));
        }

        private T Track<T>(T table) where T : TableServer
        {
            tables.Add(table);
            return table;
        }

        /// <summary>One table per spot, from the registered prefab that carries the table component.</summary>
        private static void SpawnTables<T>(NetworkManager network, CasinoWorld.TableSpot[] spots, Action<T, CasinoWorld.TableSpot> setup) where T : Component
        {
            var prefab = network.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).FirstOrDefault(p => p != null && p.GetComponent<T>() != null);
            if (prefab == null)
            {
                Debug.LogError("[Casino] No prefab has a " + typeof(T).Name + "; those tables are missing.");
                return;
            }
            foreach (var spot in spots)
            {
                var table = Instantiate(prefab, spot.Position, Quaternion.Euler(0f, spot.Yaw, 0f));
                setup(table.GetComponent<T>(), spot);
                table.GetComponent<NetworkObject>().Spawn();
            }
        }

        void Update()
        {
            if (service == null || !NetworkManager.Singleton.IsServer || Time.unscaledTime < nextPresence) return;
            nextPresence = Time.unscaledTime + PresenceRules.HeartbeatSeconds;
            ReportPresence();
        }

        /// <summary>Everyone in the casino, with the table each one sits at.</summary>
        private async void ReportPresence()
        {
            var report = new PresenceReport();
            foreach (var player in CasinoPlayer.Spawned.Where(p => p.UserId != Guid.Empty))
            {
                var id = player.UserId;
                var at = BlackjackTable.Spawned.FirstOrDefault(t => t.State.Seats.Any(s => s.UserId == id.ToString("N"))) as ICasinoTable
                    ?? SlotMachine.Spawned.FirstOrDefault(m => m.IsSeated(id)) as ICasinoTable
                    ?? RouletteTable.Spawned.FirstOrDefault(t => t.IsSeated(id)) as ICasinoTable
                    ?? PokerTable.Spawned.FirstOrDefault(t => t.IsSeated(id));
                report.Players.Add(new PresenceEntry { UserId = id, TableId = at?.TableId, TableName = at?.DisplayName });
            }
            try { await service.ReportPresenceAsync(report); }
            catch (ApiException error) { Debug.LogWarning("[Casino] Presence report failed: " + error.Message); }
        }

        /// <summary>Holds the quit until the open rounds are voided, so no stake is left hanging.</summary>
        private bool VoidRoundsFirst()
        {
            if (stopping) return true;
            stopping = true;
            var voiding = Task.WhenAll(tables.Select(t => t.VoidOpenRoundAsync("the server stopped")));
            Task.WhenAny(voiding, Task.Delay(5000)).ContinueWith(_ => Application.Quit(), TaskScheduler.FromCurrentSynchronizationContext());
            return false;
        }

        void OnDestroy()
        {
            Application.wantsToQuit -= VoidRoundsFirst;
            if (gate != null && NetworkManager.Singleton != null)
                NetworkManager.Singleton.OnClientDisconnectCallback -= gate.Forget;
            CasinoPlayer.ServerIdentityLookup = null;
        }
    }
}
