/*
 * Drives the owning client's character in first person. On spawn it builds its own keyboard, mouse
 * and gamepad actions. Each frame turns them into yaw, a clamped Pitch, and movement with gravity
 * through the CharacterController. Every frame it first asks Seating which chair the player holds.
 * On a change it teleports the body onto that chair or away from the one just left, and while
 * seated it leaves the body alone. Teleport is also the public way to place the character, and it
 * goes through NetworkTransform when that component may write the transform.
 */
using Casino.Common;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Casino.Client.World;

/// <summary>First-person movement for the local player's own casino character. Runs only on the owning client.</summary>
[RequireComponent(typeof(CharacterController))]
public sealed class LocalPlayerController : NetworkBehaviour
{
    /// <summary>
    /// Limits for Pitch in degrees; Pitch is only stored here, while this transform itself only
    /// yaws.
    /// </summary>
    public const float MinPitch = -70f;
    public const float MaxPitch = 75f;

    [SerializeField] private float walkSpeed = 3.5f;
    [SerializeField] private float runSpeed = 6f;
    [SerializeField] private float mouseSensitivity = 0.12f;
    /// <summary>
    /// Degrees per second at full stick tilt, scaled by frame time, whereas mouse delta is used per
    /// frame unscaled.
    /// </summary>
    [SerializeField] private float stickSensitivity = 140f;
    [SerializeField] private float gravity = -20f;

    private CharacterController body = null!;
    private InputAction? move;
    private InputAction? look;
    private InputAction? lookStick;
    private InputAction? run;
    private float verticalSpeed;
    private CasinoPlayer player = null!;
    private Transform? seat;
    private const float SeatedPitch = 22f;
    private const float StandUpDistance = 0.7f;

    public float Pitch { get; private set; }

    /// <summary>False while a game surface owns the keyboard.</summary>
    public static bool InputEnabled { get; set; } = true;

    public override void OnNetworkSpawn()
    {
        body = GetComponent<CharacterController>();
        player = GetComponent<CasinoPlayer>();
        // A host skips input as well, so only a non-server owner builds actions; with move left
        // null, Update returns at once.
        if (!IsOwner || IsServer)
        {
            enabled = false; // Remote casino avatars are moved by their owners' NetworkTransform.
            return;
        }

        move = new InputAction("Move");
        move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
        move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow").With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
        move.AddBinding("<Gamepad>/leftStick");
        look = new InputAction("Look", binding: "<Mouse>/delta");
        lookStick = new InputAction("LookStick", binding: "<Gamepad>/rightStick");
        run = new InputAction("Run", type: InputActionType.Button, binding: "<Keyboard>/leftShift");
        run.AddBinding("<Gamepad>/leftStickPress");
        move.Enable();
        look.Enable();
        lookStick.Enable();
        run.Enable();
    }

    public override void OnNetworkDespawn() => DisposeInput();

    /// <summary>
    /// Places the body facing <paramref name="yaw"/>, resetting its fall speed and pitch.
    /// </summary>
    public void Teleport(Vector3 position, float yaw)
    {
        if (body == null || !IsOwner)
        {
            return; // Remote avatars are moved by their owner's NetworkTransform.
        }

        var rotation = Quaternion.Euler(0, yaw, 0);
        // The CharacterController is switched off around the move, since an enabled one can keep
        // its old position over a direct transform write.
        body.enabled = false;

        var networkTransform = GetComponent<NetworkTransform>();
        // CanCommitToTransform holds only where this instance may write the synchronised
        // transform; elsewhere the transform is set directly.
        if (networkTransform != null && networkTransform.CanCommitToTransform)
        {
            networkTransform.Teleport(position, rotation, transform.localScale);
        }
        else
        {
            transform.SetPositionAndRotation(position, rotation);
        }

        body.enabled = true;
        verticalSpeed = 0;
        Pitch = 0;
    }

    public override void OnDestroy()
    {
        DisposeInput();
        base.OnDestroy();
    }

    private void Update()
    {
        if (move == null)
        {
            return;
        }

        FollowSeat();
        if (seat != null)
        {
            return; // Seated: the chair owns the body.
        }

        var direction = InputEnabled ? move.ReadValue<Vector2>() : Vector2.zero;

        if (InputEnabled)
        {
            // Mouse delta is already per frame, so only the stick part is multiplied by deltaTime;
            // at 60 fps a full right tilt turns 140/60 ≈ 2.3 degrees that frame.
            var lookDelta = look!.ReadValue<Vector2>() * mouseSensitivity + lookStick!.ReadValue<Vector2>() * (stickSensitivity * Time.deltaTime);
            transform.Rotate(0, lookDelta.x, 0, Space.World);
            // Upward look lowers Pitch, clamped to the limits; from -65 an upward delta of 10
            // gives -75, clamped to -70.
            Pitch = Mathf.Clamp(Pitch - lookDelta.y, MinPitch, MaxPitch);
        }

        // A small constant downward speed while grounded keeps the controller pressed onto the
        // floor; in the air the fall speed grows by gravity each frame.
        verticalSpeed = body.isGrounded ? -1f : verticalSpeed + gravity * Time.deltaTime;
        var speed = InputEnabled && run!.IsPressed() ? runSpeed : walkSpeed;
        var velocity = transform.forward * direction.y + transform.right * direction.x;
        // Diagonal input (1,1) has length √2, so it is normalised to 1; partial stick tilt with
        // length under 1 is kept as is.
        if (velocity.sqrMagnitude > 1f)
        {
            velocity.Normalize();
        }

        body.Move((velocity * speed + Vector3.up * verticalSpeed) * Time.deltaTime);
    }

    /// <summary>Moves the body onto a newly held chair, or in front of the chair it just left.</summary>
    private void FollowSeat()
    {
        // Polled every frame, because seat ownership comes from the tables' replicated state and
        // not from any event here.
        var chair = Seating.SeatOf(player.UserId);
        if (chair == seat)
        {
            return;
        }

        if (chair != null)
        {
            Teleport(chair.position, chair.eulerAngles.y);
            // Set after Teleport, which resets Pitch to zero.
            Pitch = SeatedPitch;
        }
        else
        {
            // seat is non-null here because chair is null and differs from it; the body goes
            // StandUpDistance against the chair's facing, through CasinoWorld.OnFloor, and keeps
            // the chair's yaw.
            Teleport(CasinoWorld.OnFloor(seat!.position - seat.forward * StandUpDistance), seat.eulerAngles.y);
        }

        // Recorded last, so each change of chair is handled exactly once.
        seat = chair;
    }

    private void DisposeInput()
    {
        foreach (var action in new[] { move, look, lookStick, run })
        {
            action?.Dispose();
        }

        // Nulling them stops Update at its guard, and makes the second DisposeInput from OnDestroy
        // after despawn do nothing.
        move = look = lookStick = run = null;
    }
}
