/*
 * Animates and dispatches one world button. ControlBoard hands it the moving body, plate and label
 * through SetUp, and WorldPointer reports hover through SetHovered and calls Press or TakeBack.
 * Update eases the body every frame but repaints only when dirty.
 */
using System;
using TMPro;
using UnityEngine;

namespace Casino.Client.World.Controls;

/// A button in the world: it lifts while hovered, sinks for a moment when pressed and dims
/// while not usable. A left click presses it, a right click takes the press back.
public sealed class WorldButton : MonoBehaviour
{
    private const float PressSeconds = 0.12f;
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    private Transform body;
    private Renderer plate;
    private TextMeshPro label;
    private Vector3 rest;
    private Color color;
    private float lift, sink;
    private float pressedAt = -1;
    private bool hovered;
    private bool usable = true;
    /// <summary>
    /// dirty starts true so the first Update paints the plate; the setters raise it only on a real
    /// change.
    /// </summary>
    private bool dirty = true;

    public System.Action Pressed { get; set; }
    public System.Action TakenBack { get; set; }
    public Vector3 PointerPosition { get; private set; }
    public bool Hovered => hovered;

    public string Text
    {
        get => label != null ? label.text : "";
        set { if (label != null && label.text != value) label.text = value; }
    }

    public Color Color
    {
        get => color;
        set { dirty |= color != value; color = value; }
    }

    public bool Usable
    {
        get => usable;
        set { dirty |= usable != value; usable = value; }
    }

    internal void SetUp(Transform movingBody, Renderer coloredPlate, TextMeshPro text, float lift, float sink)
    {
        body = movingBody;
        plate = coloredPlate;
        label = text;
        // Every lift and sink is measured from rest, the body's position at SetUp.
        rest = movingBody != null ? movingBody.localPosition : Vector3.zero;
        this.lift = lift;
        this.sink = sink;
    }

    internal void SetHovered(bool value, Vector3 at)
    {
        dirty |= hovered != value;
        hovered = value;
        PointerPosition = at;
    }

    /// Does nothing unless the button is usable, active and has something to call.
    public void Press()
    {
        if (!usable || !isActiveAndEnabled || Pressed == null) return;
        pressedAt = Time.unscaledTime;
        CasinoAudio.Click();
        Pressed();
    }

    public void TakeBack()
    {
        // Unlike Press, this does not check usable, so a dimmed button still answers a right
        // click.
        if (!isActiveAndEnabled || TakenBack == null) return;
        pressedAt = Time.unscaledTime;
        CasinoAudio.Click();
        TakenBack();
    }

    private void OnDisable() => SetHovered(false, PointerPosition);

    private void Update()
    {
        // The body eases toward its rest, sunk just after a press and lifted while hovered.
        if (body != null)
        {
            // A press outranks hover for 0.12 s of unscaled time, and a hovered button that is not
            // usable stays at rest.
            var pressed = Time.unscaledTime < pressedAt + PressSeconds ? sink : hovered && usable ? -lift : 0f;
            // The factor 1 - exp(-25·dt) makes the easing independent of frame rate; at 60 frames
            // a second it closes about a third of the gap each frame.
            body.localPosition = Vector3.Lerp(body.localPosition, rest + Vector3.forward * pressed,
                1F - Mathf.Exp(-25 * Time.unscaledDeltaTime));
        }
        if (!dirty || plate == null) return;
        dirty = false;
        var shown = !usable ? Color.Lerp(color, new Color(0.2f, 0.18f, 0.26f), 0.75f)
            : hovered ? Color.Lerp(color, Color.white, 0.25f) : color;
        var properties = new MaterialPropertyBlock();
        // A property block tints this renderer without changing the shared material.
        properties.SetColor(BaseColor, shown);
        plate.SetPropertyBlock(properties);
        if (label != null) label.alpha = usable ? 1 : 0.35f;
    }
}
