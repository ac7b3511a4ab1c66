/*
 * Once a frame, casts a ray from the main camera through the mouse and hovers the nearest
 * WorldButton hit within 5 metres, passing clicks to it. current keeps the hovered button between
 * frames so the old one can be un-hovered.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Casino.Client.World.Controls;

/// Hovers and presses the world button under the mouse: a left click presses it, a right
/// click takes it back.
public static class WorldPointer
{
    private const float Reach = 5;
    private static readonly RaycastHit[] Hits = new RaycastHit[32];
    private static WorldButton current;

    /// Call once per frame while a table is open.
    public static void Update(bool active)
    {
        var mouse = Mouse.current;
        var main = Camera.main;
        var at = Vector3.zero;
        // With active false, no mouse or no main camera, target is null and hover clears.
        var target = active && mouse != null && main != null ? Find(main, mouse.position.ReadValue(), out at) : null;
        if (current != null && current != target) current.SetHovered(false, Vector3.zero);
        current = target;
        if (current == null) return;
        current.SetHovered(true, at);
        // A left click wins if both buttons go down in one frame.
        if (mouse.leftButton.wasPressedThisFrame) current.Press();
        else if (mouse.rightButton.wasPressedThisFrame) current.TakeBack();
    }

    private static WorldButton Find(Camera camera, Vector2 position, out Vector3 at)
    {
        at = Vector3.zero;
        WorldButton nearest = null;
        var distance = float.MaxValue;
        // All hits, not the first: the nearest button among them wins.
        var found = Physics.RaycastNonAlloc(camera.ScreenPointToRay(position), Hits, Reach,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
        for (var i = 0; i < found; i++)
        {
            // Hits come unordered. Colliders without a WorldButton don't block, and only the first
            // 32 hits count.
            var button = Hits[i].distance < distance ? Hits[i].collider.GetComponent<WorldButton>() : null;
            if (button == null) continue;
            nearest = button;
            distance = Hits[i].distance;
            at = Hits[i].point;
        }
        return nearest;
    }
}
