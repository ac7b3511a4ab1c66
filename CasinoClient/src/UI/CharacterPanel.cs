/*
 * Runs the character screen. Open builds an off-screen stage whose camera renders into a texture
 * used as the preview's background. The arrow rows step one slot at a time, and Close tears the
 * stage down and raises Closed with the edited style. Each change is sent to the player's own
 * avatar and then shown through Refresh, which rebuilds the model only on a body change and
 * otherwise calls Wear. Update spins the preview.
 */
using System;
using Casino.Client.World;
using Casino.Common;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Casino.Client.UI;

/// Pick a style. The preview is one avatar that changes its own style in place (``Wear``);
/// only a change of body rebuilds it, because the body decides which slots exist.
public sealed class CharacterPanel
{
    /// The preview is rendered off-screen into a texture of this size.
    private const int PreviewWidth = 480, PreviewHeight = 800;
    private const float DegreesPerSecond = 25;
    private static readonly Vector3 Stage = new(0, -200, 0); // out of frame, below the world

    public bool IsOpen { get; private set; }
    public event Action<PlayerStyle> Closed;

    private readonly VisualElement panel, preview, rows;
    private PlayerStyle style;
    private GameObject stage;
    private RenderTexture picture;
    private AvatarModel model;
    private int shownBody;

    public CharacterPanel(VisualElement root)
    {
        panel = Add(root, new VisualElement(), "character-panel");
        panel.AddToClassList("card");
        preview = Add(panel, new VisualElement(), "character-preview");
        var side = Add(panel, new VisualElement(), "character-side");
        Add(side, new Label("YOUR CHARACTER"), "table-title");
        rows = Add(side, new VisualElement(), "character-rows");
        Add(side, new Button(Surprise) { text = "Surprise me" }, "secondary");
        Add(side, new Button(Close) { text = "Done" }, "primary");
    }

    public void Open(PlayerStyle current)
    {
        // The panel edits a style parsed from current's text, not current itself.
        style = PlayerStyle.Parse(current.ToString());
        // The stage must exist before Refresh, which parents the model under it.
        BuildStage();
        IsOpen = true;
        panel.style.display = DisplayStyle.Flex;
        Refresh();
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        panel.style.display = DisplayStyle.None;
        // This also removes the camera and model under stage.
        Object.Destroy(stage);
        // Destroying the camera does NOT release what it rendered into; the RenderTexture is
        // its own 4x-MSAA allocation and would live until the process did.
        picture.Release();
        Object.Destroy(picture);
        model = null;
        Closed?.Invoke(style);
    }

    public void Update()
    {
        if (IsOpen && model != null) model.transform.Rotate(0, DegreesPerSecond * Time.unscaledDeltaTime, 0);
    }

    private void BuildStage()
    {
        stage = new GameObject("Character Preview");
        stage.transform.position = Stage;
        picture = new RenderTexture(PreviewWidth, PreviewHeight, 24) { antiAliasing = 4 };
        preview.style.backgroundImage = Background.FromRenderTexture(picture);
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.transform.SetParent(stage.transform, false);
        // The camera sits 4.2 behind and 1.1 above the stage origin, tilted 2 degrees down.
        camera.transform.localPosition = new(0, 1.1f, -4.2f);
        camera.transform.localRotation = Quaternion.Euler(2, 0, 0);
        camera.fieldOfView = 32;
        camera.farClipPlane = 20;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new(0.17f, 0.14f, 0.36f);
        camera.targetTexture = picture;
        // The preview needs no post-processing.
        camera.GetUniversalAdditionalCameraData().renderPostProcessing = false;
        model = null;
    }

    private void Change(StyleSlot slot, int step)
    {
        var count = model != null ? model.ChoicesIn(slot) : 1;
        if (slot == StyleSlot.Body) count = CasinoLook.Current.Avatars.Length;
        // The stored value is reduced first because Surprise can store up to 25. With count 4,
        // stored 13 and step -1 gives 0, and stored 0 and step -1 gives 3.
        style[slot] = (style[slot] % count + step + count) % count; // negatives wrap the right way
        ShowAndRefresh();
    }

    private void Surprise()
    {
        // Integer Range excludes 26, so each slot gets a value from 0 to 25.
        foreach (var (slot, _) in Choices) style[slot] = UnityEngine.Random.Range(0, PlayerStyle.MaxChoices); // each reduced % its own count
        ShowAndRefresh();
    }

    private void ShowAndRefresh()
    {
        // The player's own avatar takes the new style as well.
        PlayerAvatar.SetMyStyle(PlayerStyle.Parse(style.ToString()));
        Refresh();
    }

    private void Refresh()
    {
        // Only the body rebuilds the model; every other slot is worn in place.
        if (model == null || shownBody != style[StyleSlot.Body])
        {
            // A rebuilt model keeps the previous one's turn; the first model starts at 160
            // degrees.
            var turned = model != null ? model.transform.localRotation : Quaternion.Euler(0, 160, 0);
            if (model != null) Object.Destroy(model.gameObject);
            model = PlayerAvatar.Create(style, stage.transform);
            shownBody = style[StyleSlot.Body];
            // shownBody is already set, but model stays null, so the next call retries, and the
            // old rows stay as they were.
            if (model == null) return;                  // the style named a body that is not there
            model.transform.localRotation = turned;     // keeps the turn it had
        }
        else model.Wear(style);

        rows.Clear();
        foreach (var (slot, name) in Choices)
        {
            var count = slot == StyleSlot.Body ? CasinoLook.Current.Avatars.Length : model.ChoicesIn(slot);
            // Body counts the look's avatars and other slots ask the model; a slot with fewer than
            // two choices gets no row.
            if (count < 2) continue;                    // nothing to choose from
            if (slot == StyleSlot.HatColor && model.Find(StyleSlot.Hat) == null) continue; // no hat to recolour
            var row = Add(rows, new VisualElement(), "character-row");
            Add(row, new Label(name), "character-name");
            Add(row, new Button(() => Change(slot, -1)) { text = "<" }, "character-arrow");
            // Shown 1-based after reducing, so stored 13 with 4 choices reads 2 / 4.
            Add(row, new Label(style[slot] % count + 1 + " / " + count), "character-value");
            Add(row, new Button(() => Change(slot, 1)) { text = ">" }, "character-arrow");
        }
    }

    /// <summary>
    /// Rows appear in this order.
    /// </summary>
    private static readonly (StyleSlot, string)[] Choices =
    {
        (StyleSlot.Body, "Body"), (StyleSlot.Skin, "Skin"), (StyleSlot.Face, "Face"),
        (StyleSlot.Hair, "Hair"), (StyleSlot.HairColor, "Hair color"),
        (StyleSlot.Hat, "Hat"), (StyleSlot.HatColor, "Hat color"), (StyleSlot.Extra, "Extra"),
        (StyleSlot.Top, "Top"), (StyleSlot.TopColor, "Top color"),
        (StyleSlot.Bottom, "Pants"), (StyleSlot.BottomColor, "Pants color"), (StyleSlot.Shoes, "Shoes"),
    };

    private static T Add<T>(VisualElement parent, T element, string className) where T : VisualElement
    {
        element.AddToClassList(className);
        parent.Add(element);
        return element;
    }
}
