/*
 * Keeps one UI Toolkit label for each spawned remote casino player, on a layer inserted beneath
 * the rest of the world screen. Each Update adds labels for newly named players and hides those
 * behind or too far from the main camera. It projects the rest to a point above the head and drops
 * the labels of players who have despawned. Clear removes them all at once.
 */
using System.Collections.Generic;
using Casino.Client.Friends;
using Casino.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace Casino.Client.World;

/// <summary>Billboard usernames above remote casino characters, wearing a star for friends.</summary>
public sealed class NameTags
{
    private const float HeadHeight = 2.15f;
    private const float MaxDistance = 30f;

    private readonly VisualElement layer;
    private readonly FriendsDirectory friends;
    private readonly Dictionary<CasinoPlayer, Label> tags = new();
    /// <summary>
    /// Scratch list reused on every Update, because the dictionary cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private readonly List<CasinoPlayer> gone = new();

    public NameTags(VisualElement worldScreen, FriendsDirectory friends)
    {
        this.friends = friends;
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.AddToClassList("name-tags");
        worldScreen.Insert(0, layer); // The rest of the screen stays above tags.
    }

    /// <summary>Shows, hides, and repositions one tag per remote casino character.</summary>
    public void Update()
    {
        var viewer = Camera.main;
        foreach (var player in CasinoPlayer.Spawned)
        {
            if (player == null || player == CasinoPlayer.Local || string.IsNullOrEmpty(player.Username))
            {
                continue; // Still spawning, or the owner hasn't published a name yet.
            }

            if (!tags.TryGetValue(player, out var tag))
            {
                tag = new Label { pickingMode = PickingMode.Ignore };
                tag.AddToClassList("name-tag");
                tag.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-100f)); // Centred above the anchor.
                layer.Add(tag);
                tags.Add(player, tag);
            }

            Place(tag, player, viewer);
        }

        foreach (var pair in tags)
        {
            // A destroyed Unity object compares equal to null, so this catches both destroyed and
            // despawned characters.
            if (pair.Key == null || !pair.Key.IsSpawned)
            {
                gone.Add(pair.Key); // The character left while its tag is still up.
            }
        }

        foreach (var player in gone)
        {
            tags[player].RemoveFromHierarchy();
            tags.Remove(player);
        }

        gone.Clear();
    }

    /// <summary>Removes every tag.</summary>
    public void Clear()
    {
        // Clearing the layer takes the labels off the panel, and clearing the dictionary lets the
        // next Update build fresh ones.
        layer.Clear();
        tags.Clear();
    }

    private void Place(Label tag, CasinoPlayer player, Camera camera)
    {
        var above = player.transform.position + Vector3.up * HeadHeight;
        // Without a main camera or an attached panel there is nothing to project into, so the tag
        // is hidden.
        var visible = camera != null && layer.panel != null;
        if (visible)
        {
            var toHead = above - camera.transform.position;
            // The 0.1 dot threshold hides heads level with or behind the camera; a head 31 units
            // away is hidden even straight ahead.
            visible = Vector3.Dot(toHead, camera.transform.forward) > 0.1f && toHead.magnitude <= MaxDistance;
        }

        tag.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None; // Behind the viewer the point still projects, mirrored.
        if (!visible)
        {
            return;
        }

        // Friend status and name are refreshed on each visible frame, so a new friendship shows
        // its star without rebuilding the label.
        var star = friends.IsFriend(player.UserId);
        tag.text = star ? $"★ {player.Username}" : player.Username;
        tag.EnableInClassList("name-tag--friend", star);
        // Gives panel coordinates of the head point; the translate set at creation then shifts the
        // label left by half its width and up by its full height.
        var point = RuntimePanelUtils.CameraTransformWorldToPanel(layer.panel, above, camera);
        tag.style.left = point.x;
        tag.style.top = point.y;
    }
}
