/*
 * Shows one line of text on a dark rounded plate that turns with the main camera. Setting Text
 * swaps in a RoundedMesh of rounded-up size, and LateUpdate hides the sign when it is empty or
 * beyond VisibleDistance.
 */
using TMPro;
using UnityEngine;

namespace Casino.Client.World.Controls;

/// A line of text on a dark plate standing in the world, turned by itself to face the main
/// camera.
public sealed class WorldSign : MonoBehaviour
{
    private const float Padding = 0.5f;
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private TextMeshPro label;
    private MeshFilter plate;
    private float letterHeight;

    /// Beyond this distance from the camera the sign is hidden.
    public float VisibleDistance { get; set; } = 6;

    public static WorldSign Create(Transform parent, float letterHeight)
    {
        var sign = ControlBoard.Child(parent, "Sign", Vector3.zero).gameObject.AddComponent<WorldSign>();
        sign.letterHeight = letterHeight;
        var backing = ControlBoard.Plate(sign.transform, Vector2.one * letterHeight, 0.004f);
        var properties = new MaterialPropertyBlock();
        properties.SetColor(BaseColor, ControlBoard.Dark);
        backing.SetPropertyBlock(properties);
        sign.plate = backing.GetComponent<MeshFilter>();
        sign.label = ControlBoard.Text(sign.transform, Vector2.one, letterHeight, "");
        // Fixed size and no wrapping keep the letters at letterHeight on one line, whose measured
        // width sets the plate.
        sign.label.enableAutoSizing = false;
        sign.label.fontSize = letterHeight * 10;
        sign.label.textWrappingMode = TextWrappingModes.NoWrap;
        return sign;
    }

    public string Text
    {
        get => label.text;
        set
        {
            value ??= "";
            if (label.text == value) return;
            label.text = value;
            var wanted = label.GetPreferredValues(value);
            // Width rounds up to whole letter heights and height to halves, which limits how many
            // meshes get cached. With letterHeight 0.1 and text 0.73 by 0.12, the plate comes out
            // 0.9 by 0.2.
            plate.sharedMesh = RoundedMesh.Get(
                Mathf.Ceil((wanted.x + letterHeight * Padding * 2) / letterHeight) * letterHeight,
                Mathf.Ceil((wanted.y + letterHeight * Padding) / (letterHeight / 2)) * letterHeight / 2, 0.004f);
        }
    }

    private void LateUpdate()
    {
        var main = Camera.main;
        var near = main != null && label.text.Length > 0
            && (main.transform.position - transform.position).sqrMagnitude < VisibleDistance * VisibleDistance;
        plate.gameObject.SetActive(near); // no point drawing a title that says nothing yet
        label.gameObject.SetActive(near);
        // Copying the camera's rotation keeps the sign parallel to the screen.
        if (near) transform.rotation = main.transform.rotation;
    }
}
