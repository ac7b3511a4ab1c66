/*
 * Stand-in for the game's scene and prefabs, which Unity would load from assets: a NetworkManager
 * with UnityTransport and the prefab list, the main camera, the floor, the player and table
 * prefab templates with the TableLook anchors the views read, and a placeholder CasinoLook with
 * blank art (chips, cards by code, slot symbols, one avatar) and no sounds.
 */
using Casino.Client.Tables.Views;
using Casino.Client.World;
using Casino.Common;
using Casino.Common.Tables;
using Casino.Games.Cards;
using Casino.Games.Slots;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Casino.Player;

public static class Scene
{
    /// <summary>Prefab templates live under this inactive object, so they never run.</summary>
    static GameObject prefabs = null!;

    public static void Build()
    {
        prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.SetPositionAndRotation(new Vector3(0, 9, -24), Quaternion.Euler(20, 0, 0));

        var floor = new GameObject("Floor");
        var ground = floor.AddComponent<BoxCollider>();
        ground.center = new Vector3(0, -0.5f, 0);
        ground.size = new Vector3(CasinoWorld.FloorHalfSize * 2, 1, CasinoWorld.FloorHalfSize * 2);

        // Unity's Resources class has no Register method; its Load finds only assets built into
        // Resources folders, not objects made at run time.
        Resources.Register("CasinoLook", Look());

        var network = new GameObject("NetworkManager");
        var transport = network.AddComponent<UnityTransport>();
        var manager = network.AddComponent<NetworkManager>();
        manager.NetworkConfig.NetworkTransport = transport;
        manager.NetworkConfig.PlayerPrefab = PlayerPrefab();
        foreach (var prefab in new[] { manager.NetworkConfig.PlayerPrefab, Blackjack(), Slots(), Roulette(), Poker() })
            manager.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
    }

    static GameObject Template(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        go.AddComponent<NetworkObject>().PrefabName = name;
        return go;
    }

    static Transform Anchor(Transform parent, string name, Vector3 position, float yaw = 0)
    {
        var anchor = new GameObject(name).transform;
        anchor.SetParent(parent, false);
        anchor.SetLocalPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
        return anchor;
    }

    static GameObject PlayerPrefab()
    {
        var player = Template("Player");
        player.AddComponent<CasinoPlayer>();
        player.AddComponent<NetworkTransform>();
        player.AddComponent<LocalPlayerController>();
        player.AddComponent<PlayerAvatar>();
        return player;
    }

    /// <summary>A table's look: the surface at table height facing the dealer (+Z), and chairs
    /// in an arc on the players' side, each facing the table.</summary>
    static TableLook TableLook(GameObject table, int chairs, float radius = 1.4f)
    {
        var look = Anchor(table.transform, "TableLook", Vector3.zero).gameObject.AddComponent<TableLook>();
        look.Surface = Anchor(look.transform, "Surface", new Vector3(0, 0.8f, 0));
        look.Shoe = Anchor(look.transform, "Shoe", new Vector3(0.5f, 0.85f, 0.45f));
        look.Sign = Anchor(look.transform, "Sign", new Vector3(0, 1.9f, 0.7f), 180);
        look.Seats = Enumerable.Range(0, chairs).Select(i =>
        {
            var angle = chairs == 1 ? 0 : -60f + 120f * i / (chairs - 1);
            var at = Quaternion.Euler(0, angle, 0) * new Vector3(0, 0, -radius);
            return Anchor(look.transform, "Seat" + i, at, angle);
        }).ToArray();
        return look;
    }

    static GameObject Blackjack()
    {
        var table = Template("BlackjackTable");
        table.AddComponent<BlackjackTable>();
        TableLook(table, 5);
        table.AddComponent<BlackjackView>();
        return table;
    }

    static GameObject Poker()
    {
        var table = Template("PokerTable");
        table.AddComponent<PokerTable>();
        TableLook(table, 6);
        table.AddComponent<PokerView>();
        return table;
    }

    static GameObject Roulette()
    {
        var table = Template("RouletteTable");
        table.AddComponent<RouletteTable>();
        var look = TableLook(table, 0);
        look.Wheel = Anchor(look.transform, "Wheel", new Vector3(-0.9f, 0.85f, 0));
        look.Ball = Anchor(look.Wheel, "Ball", new Vector3(0, 0.02f, look.TrackRadius));
        look.Layout = Anchor(look.transform, "Layout", new Vector3(0.3f, 0.81f, 0));
        table.AddComponent<RouletteView>();
        return table;
    }

    static GameObject Slots()
    {
        var machine = Template("SlotMachine");
        machine.AddComponent<SlotMachine>();
        var look = machine.AddComponent<TableLook>();
        look.Surface = Anchor(machine.transform, "Screen", new Vector3(0, 1.45f, -0.3f));
        look.ReelCells = Enumerable.Range(0, 9).Select(i =>
        {
            var cell = Anchor(look.Surface, "Cell" + i, new Vector3((i / 3 - 1) * look.ReelCellSize, (1 - i % 3) * look.ReelCellSize, 0));
            return (Renderer)cell.gameObject.AddComponent<MeshRenderer>();
        }).ToArray();
        look.Deck = Anchor(machine.transform, "Deck", new Vector3(0, 1.05f, -0.4f));
        look.Meters = Anchor(machine.transform, "Meters", new Vector3(0, 1.2f, -0.35f));
        look.Paytable = Anchor(machine.transform, "Paytable", new Vector3(0, 1.8f, -0.3f));
        look.Sign = Anchor(machine.transform, "Sign", new Vector3(0, 2.1f, -0.3f), 180);
        machine.AddComponent<SlotView>();
        return machine;
    }

    /// <summary>Blank art: what the game looks things up by is there, with nothing to see.</summary>
    static CasinoLook Look()
    {
        var look = ScriptableObject.CreateInstance<CasinoLook>();
        look.name = "CasinoLook";
        Texture2D Blank(string name) => new(4, 4) { name = name };
        look.Cards = Deck.Standard().Select(c => new CasinoLook.NamedTexture { Name = c.ToString(), Texture = Blank(c.ToString()) }).ToArray();
        look.CardBack = Blank("back");
        look.SlotSymbols = Enum.GetNames<SlotSymbol>().Select(s => new CasinoLook.NamedTexture { Name = s, Texture = Blank(s) }).ToArray();
        look.Palettes = [Blank("palette")];
        look.Chips = new long[] { 1000, 500, 100, 50, 10, 5, 1 }.Select(v =>
        {
            var chip = new GameObject("Chip" + v);
            chip.transform.SetParent(prefabs.transform, false);
            chip.AddComponent<MeshRenderer>();
            return new CasinoLook.Chip { Value = v, Prefab = chip };
        }).ToArray();
        look.CardMaterial = new Material { name = "Card" };
        look.ButtonMaterial = new Material { name = "Button" };
        look.HighlightMaterial = new Material { name = "Highlight" };

        var avatar = new GameObject("Avatar");
        avatar.transform.SetParent(prefabs.transform, false);
        var model = avatar.AddComponent<AvatarModel>();
        model.Skin = Anchor(avatar.transform, "Body", Vector3.zero).gameObject.AddComponent<MeshRenderer>();
        avatar.AddComponent<Animator>();
        look.Avatars = [model];
        return look;
    }
}
