/*
 * Builds table controls in world space under one Root transform. Button, Chip and Area each make a
 * child with a trigger BoxCollider and a WorldButton for WorldPointer to hit. Plate and Text give
 * buttons, and also WorldSign, their rounded face and auto-sized label. Meshes come from
 * RoundedMesh, and the material and font come from CasinoLook.Current at the moment each piece is
 * built.
 */
using Casino.Common;
using TMPro;
using UnityEngine;

namespace Casino.Client.World.Controls;

/// A panel of buttons in the world. Positions are in metres across the board's face; the
/// board is placed under ``parent`` at the given position and rotation.
public sealed class ControlBoard
{
    private const float ButtonDepth = 0.018f;
    private const int ChipsInTrayStack = 3;

    public static readonly Color Gold = new(1.000f, 0.68f, 0.12f);
    public static readonly Color Purple = new(0.380f, 0.24f, 0.85f);
    public static readonly Color Green = new(0.10f, 0.620f, 0.32f);
    public static readonly Color Red = new(0.82f, 0.16f, 0.20f);
    public static readonly Color Dark = new(0.09f, 0.07f, 0.18f);

    public ControlBoard(Transform parent, Vector3 position, Quaternion rotation)
    {
        Root = new GameObject("Controls").transform;
        Root.SetParent(parent, false);
        // SetPositionAndRotation takes world coordinates, so position and rotation are world
        // values even though Root is a child of parent.
        Root.SetPositionAndRotation(position, rotation);
    }

    public Transform Root { get; }

    /// Safe to call more than once.
    public void Destroy()
    {
        // Destroying Root's object also removes every button, chip and label made under it.
        if (Root != null) Object.Destroy(Root.gameObject);
    }

    /// A raised, coloured button with its label on its face; the text is dark on light colours.
    public WorldButton Button(string name, Vector2 at, Vector2 size, Color color, System.Action pressed, string text = null)
    {
        var root = Child(Root, name, at);
        // The body sits ButtonDepth toward -z, so the plate, which runs from z 0 to ButtonDepth,
        // ends flush with the board. WorldButton moves this body rather than root, so the collider
        // stays still while the button lifts and sinks.
        var body = Child(root, "Body", Vector3.back * ButtonDepth);
        var plate = Plate(body, size, ButtonDepth);
        // The label box is 88% by 80% of the button, and its largest letter is half the button's
        // height. A 0.2 by 0.1 button gets a 0.176 by 0.08 box.
        var label = Text(body, size * new Vector2(0.88f, 0.8f), size.y * 0.5f, text ?? name);
        var button = Clickable(root, new(size.x, size.y, 0.036f), Vector3.back * ButtonDepth);
        // Hover lifts the body 0.006 toward the viewer, and a press sinks it 0.0126 (70% of
        // ButtonDepth) back toward the board.
        button.SetUp(body, plate, label, 0.006f, ButtonDepth * 0.7f);
        button.Color = color;
        // Colours with grayscale above 0.55 get dark text and all others get white. This is
        // decided once, so a later change to button.Color leaves the text colour as it is.
        label.color = color.grayscale > 0.55f ? new Color(0.2f, 0.1f, 0.02f) : Color.white;
        button.Pressed = pressed;
        return button;
    }

    /// A small stack of the look's chip of this value, pressed by clicking it. Null when the
    /// look has no such chip.
    public WorldButton Chip(long value, Vector2 at, float scale, System.Action pressed, System.Action takenBack = null)
    {
        var look = CasinoLook.Current;
        var prefab = look != null ? System.Array.Find(look.Chips, chip => chip.Value == value).Prefab : null;
        if (prefab == null) return null;
        var root = Child(Root, "Chip " + value, at);
        var body = Child(root, "Body", Vector3.zero);
        body.localScale = Vector3.one * scale;
        // Three copies step 0.014 apart toward the viewer and scale with body, so the stack keeps
        // its proportions.
        for (var i = 0; i < ChipsInTrayStack; i++)
        {
            var chip = Object.Instantiate(prefab, body).transform;
            chip.localPosition = Vector3.back * (i * CasinoLook.ChipHeight);
            chip.localRotation = Quaternion.Euler(-90, 0, 0);
        }
        var size = CasinoLook.ChipWidth * scale;
        var button = Clickable(root, new(size * 1.1f, size * 1.1f, size), Vector3.back * size * 0.3f);
        // With no plate or label, a chip shows no colour or dimming. Its sink of -0.03 is
        // negative, so a press pushes the stack further out than hover's 0.02.
        button.SetUp(body, null, null, 0.02f, -0.03f);
        button.Pressed = pressed;
        button.TakenBack = takenBack;
        return button;
    }

    /// A press target with no look of its own.
    public WorldButton Area(string name, Vector2 size, System.Action pressed)
    {
        // With no SetUp, nothing moves or is tinted; only the 0.010-deep trigger exists.
        var button = Clickable(Child(Root, name, Vector3.zero), new(size.x, size.y, 0.010f), Vector3.zero);
        button.Pressed = pressed;
        return button;
    }

    /// A line of text on the board.
    public TextMeshPro Label(Vector2 at, Vector2 size, float letterHeight, string text = "")
        => Text(Child(Root, "Label", at), size, letterHeight, text);

    private static WorldButton Clickable(Transform root, Vector3 size, Vector3 center)
    {
        // WorldPointer still hits trigger colliders because it raycasts with
        // QueryTriggerInteraction.Collide.
        var collider = root.gameObject.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = size;
        collider.center = center;
        return root.gameObject.AddComponent<WorldButton>();
    }

    internal static Transform Child(Transform parent, string name, Vector3 at)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = at;
        return child;
    }

    internal static Renderer Plate(Transform parent, Vector2 size, float depth)
    {
        var plate = Child(parent, "Plate", Vector3.zero).gameObject;
        plate.AddComponent<MeshFilter>().sharedMesh = RoundedMesh.Get(size.x, size.y, depth);
        var renderer = plate.AddComponent<MeshRenderer>();
        // All plates share one material; WorldButton tints each through a property block.
        renderer.sharedMaterial = CasinoLook.Current != null ? CasinoLook.Current.ButtonMaterial : null;
        return renderer;
    }

    internal static TextMeshPro Text(Transform parent, Vector2 size, float letterHeight, string text)
    {
        var label = Child(parent, "Text", Vector3.back * 0.001f).gameObject.AddComponent<TextMeshPro>();
        if (CasinoLook.Current != null && CasinoLook.Current.Font != null) label.font = CasinoLook.Current.Font;
        label.rectTransform.sizeDelta = size;
        label.alignment = TextAlignmentOptions.Center;
        label.enableAutoSizing = true;
        label.fontSizeMax = letterHeight * 10;
        label.fontSizeMin = 0.05f;
        label.text = text;
        return label;
    }
}
