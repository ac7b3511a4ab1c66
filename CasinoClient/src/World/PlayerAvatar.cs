/*
 * Builds and animates the visible body of each casino player on clients, and disables itself on
 * the server. Each frame it waits until the player is spawned and has an identity. It publishes
 * the local client's saved style if none has been sent, and re-dresses whenever the published
 * style string changes. It feeds the animator a smoothed ground speed and a sitting flag from
 * Seating. Win and lose reactions from table views fire animations for the matching user. The
 * static members hold and publish this client's chosen style and build a body from the current
 * CasinoLook.
 */
using System;
using Casino.Client.Tables.Views;
using Casino.Common;
using Unity.Netcode;
using UnityEngine;

namespace Casino.Client.World;

/// <summary>Gives a casino character its 3D body, following whoever owns it once they publish a style.</summary>
[RequireComponent(typeof(CasinoPlayer))]
public sealed class PlayerAvatar : MonoBehaviour
{
    /// <summary>This client's style, kept for whenever its own casino character spawns. Local only.</summary>
    public static PlayerStyle? MyStyle
    {
        get;
        private set;
    }

    /// <summary>Chooses this client's body and publishes it, or clears the choice to fall back on identity.</summary>
    public static void SetMyStyle(PlayerStyle? style)
    {
        MyStyle = style;
        if (style != null && CasinoPlayer.Local != null)
        {
            CasinoPlayer.Local.SetStyle(style.ToString());
        }
    }

    /// <summary>One body in <paramref name="style"/>'s colours, resting with its feet on the mount.</summary>
    public static AvatarModel? Create(PlayerStyle style, Transform parent)
    {
        var look = CasinoLook.Current;
        if (look == null || look.Avatars.Length == 0)
        {
            return null;
        }

        // The body slot picks a prefab by modulo, so any value maps into the list; body 7 with 3
        // avatars uses index 1.
        var model = Instantiate(look.Avatars[style[StyleSlot.Body] % look.Avatars.Length], parent, false);
        model.Wear(style);
        // Raised by StandingHeight so the feet rest on the parent; Update lowers it toward zero
        // while seated.
        model.transform.localPosition = Vector3.up * model.StandingHeight;
        return model;
    }

    private static readonly int Speed = Animator.StringToHash("Speed");
    private static readonly int Sitting = Animator.StringToHash("Sitting");
    private static readonly int Win = Animator.StringToHash("Win");
    private static readonly int Lose = Animator.StringToHash("Lose");

    private CasinoPlayer player = null!;
    private AvatarModel? model;
    private Animator? animator;
    /// <summary>
    /// Last style string dressed; it starts null, so the first eligible Update always dresses.
    /// </summary>
    private string worn = null!;
    /// <summary>
    /// Body index of the current model, -1 before any, so a style change that keeps the same body
    /// only re-wears it.
    /// </summary>
    private int body = -1;
    private Vector3 lastPosition;
    private float speed;

    private void Awake()
    {
        player = GetComponent<CasinoPlayer>();
        enabled = !NetworkRole.IsServer; // Character meshes are cosmetic.
    }

    /// <summary>
    /// Awake disables the component on the server before OnEnable can run, so server copies never
    /// subscribe.
    /// </summary>
    private void OnEnable() => TableView.Reacted += OnReacted;

    private void OnDisable() => TableView.Reacted -= OnReacted;

    /// <summary>
    /// Seeds the speed measurement so the first frame doesn't read the spawn position as a step.
    /// </summary>
    private void Start() => lastPosition = transform.position;

    private void Update()
    {
        if (!player.IsSpawned || player.UserId == Guid.Empty)
        {
            return; // The player object spawns before its identity, on every client.
        }

        if (player == CasinoPlayer.Local && player.Style.Length == 0 && MyStyle != null)
        {
            player.SetStyle(MyStyle.ToString()); // The style may be chosen before the local character spawns.
        }

        if (worn != player.Style || model == null)
        {
            Dress();
        }

        if (animator == null)
        {
            return;
        }

        var step = transform.position - lastPosition;
        // Only horizontal motion counts, so falling or being lowered onto a chair doesn't show as
        // walking.
        step.y = 0;
        lastPosition = transform.position;
        var measured = step.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
        // Readings above 12 units per second count as a jump and zero the speed; otherwise
        // smoothing at rate 12 moves about 18% of the way toward the reading at 60 fps, since 1 -
        // e^-0.2 ≈ 0.18.
        speed = measured > 12f ? 0f : Mathf.Lerp(speed, measured, 1f - Mathf.Exp(-12f * Time.deltaTime));
        animator.SetFloat(Speed, speed);
        var seated = Seating.SeatOf(player.UserId) != null;
        animator.SetBool(Sitting, seated);

        // Sitting lowers the model onto the chair gradually rather than snapping it there.
        model!.transform.localPosition = Vector3.up * Mathf.MoveTowards(model.transform.localPosition.y, seated ? 0f : model.StandingHeight, Time.deltaTime * .5f);
    }

    private void Dress()
    {
        worn = player.Style;
        // An empty published style falls back to one derived from the user id, so every player has
        // a body before choosing one.
        var style = worn.Length > 0 ? PlayerStyle.Parse(worn) : PlayerStyle.For(player.UserId);
        // Same body index: repaint the existing model instead of replacing it.
        if (model != null && body == style[StyleSlot.Body])
        {
            model.Wear(style);
            return;
        }

        if (model != null)
        {
            Destroy(model.gameObject);
        }

        body = style[StyleSlot.Body];
        model = Create(style, transform);
        animator = model != null ? model.GetComponentInChildren<Animator>() : null;
        if (player == CasinoPlayer.Local)
        {
            // A newly built local body takes on CameraRig.HidesBody at once.
            ShowOnlyShadow(CameraRig.HidesBody);
        }
    }

    /// <summary>Hides a body's meshes while keeping their shadow, for the one who must not see them.</summary>
    public void ShowOnlyShadow(bool shadowOnly)
    {
        if (model == null)
        {
            return;
        }

        foreach (var part in model.GetComponentsInChildren<Renderer>(true))
        {
            // ShadowsOnly hides the mesh but keeps its shadow, and On restores both; inactive
            // children are included so parts shown later match.
            part.shadowCastingMode = shadowOnly ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }

    private void OnReacted(Guid userId, bool won)
    {
        if (animator != null && userId == player.UserId)
        {
            // Reactions are broadcast for every user, so only the one matching this body's owner
            // fires a trigger.
            animator.SetTrigger(won ? Win : Lose);
        }
    }
}
