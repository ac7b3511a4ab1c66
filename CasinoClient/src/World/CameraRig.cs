/*
 * Places the main camera every frame after movement, finding one tagged MainCamera or creating it,
 * and remembering its starting pose as the overview. It follows the local player that CasinoPlayer
 * reports on spawn and returns to the overview on despawn. LateUpdate eases toward PlayView when
 * that is set; otherwise it puts the camera at eye height in first person, or behind the right
 * shoulder in third person, pulled in by a sphere cast. Body visibility is pushed to PlayerAvatar
 * when the mode changes and whenever HidesBody differs from the last value applied.
 */
using Casino.Common;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Casino.Client.World
{
    /// <summary>
    /// Frames the casino: a low third-person view behind and over the local player's shoulder,
    /// turned to his heading, or his own eyes in first person. The view holds back at walls
    /// instead of clipping through them.
    /// </summary>
    public sealed class CameraRig : MonoBehaviour
    {
        /// <summary>
        /// Height above the player's transform origin, used as the eye in both modes.
        /// </summary>
        private const float EyeHeight = 1.62f;
        private const float ThirdPersonDistance = 3.2f;
        private const float ShoulderOffset = 0.45f;
        /// <summary>
        /// Radius of the sphere swept backward, so the camera stops short of a wall instead of
        /// reaching into it.
        /// </summary>
        private const float CameraRadius = 0.2f;

        /// <summary>How quickly the view settles on a game's pose.</summary>
        private const float PlayViewSharpness = 6f;

        /// <summary>Degrees the view turns per unit of mouse movement while looking around a game.</summary>
        private const float LookAroundDegrees = 0.15f;

        /// <summary>
        /// Static, so code that sits a player at a game can set it without a rig reference; Follow
        /// clears it.
        /// </summary>
        private static Pose? playView;

        /// <summary>
        /// Accumulated look-around in degrees, x for yaw and y for pitch; zeroed every frame spent
        /// following, so each game view starts straight on.
        /// </summary>
        private Vector2 lookAround;
        /// <summary>
        /// The HidesBody value last applied, compared every frame because setting PlayView raises
        /// no event.
        /// </summary>
        private bool hidden;
        private Camera view;
        private Vector3 overviewPosition;
        private Quaternion overviewRotation;
        private CasinoPlayer target;
        private LocalPlayerController controller;

        /// <summary>Where the camera stands while somebody plays a game; null returns to following the player.</summary>
        public static Pose? PlayView
        {
            get => playView;
            set => playView = value;
        }

        private void Awake()
        {
            view = Camera.main;
            if (view == null)
            {
                var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
                view = cameraObject.AddComponent<Camera>();
            }

            // Standing back, to look around the room until somebody spawns.
            overviewPosition = view.transform.position;
            // Restored by Release when the local player despawns.
            overviewRotation = view.transform.rotation;
        }

        private void OnEnable()
        {
            // Handlers are removed in OnDisable, so a disabled rig ignores spawns until it is
            // enabled again.
            CasinoPlayer.LocalPlayerSpawned += Follow;
            CasinoPlayer.LocalPlayerDespawned += Release;
            CameraSettings.Changed += OnModeChanged;

            // The local player may have spawned before this rig was enabled; follow him now.
            if (CasinoPlayer.Local != null)
            {
                Follow(CasinoPlayer.Local);
            }
        }

        private void OnDisable()
        {
            CasinoPlayer.LocalPlayerSpawned -= Follow;
            CasinoPlayer.LocalPlayerDespawned -= Release;
            CameraSettings.Changed -= OnModeChanged;
        }

        private void Follow(CasinoPlayer player)
        {
            target = player;
            // A fresh spawn always starts by following, never at a game's pose.
            playView = null;
            controller = player.GetComponent<LocalPlayerController>();
            ApplyBodyVisibility();
        }

        private void Release()
        {
            target = null;
            controller = null;
            // Puts the camera back where it stood in Awake, not where it last followed.
            view.transform.SetPositionAndRotation(overviewPosition, overviewRotation);
        }

        private void OnModeChanged(CameraMode mode) => ApplyBodyVisibility();

        /// <summary>While at a game, from any mode, or in first person: the body would stand in the view.</summary>
        public static bool HidesBody => playView != null ||
            CameraSettings.Mode == CameraMode.FirstPerson;

        /// <summary>Hides the local body: on his own screen, where the model stands in front of his eyes.</summary>
        private void ApplyBodyVisibility()
        {
            if (target == null)
            {
                return;
            }

            // The shadow stays, grounding the player wherever the body is.
            target.GetComponent<PlayerAvatar>().ShowOnlyShadow(HidesBody);
            // Recorded so LateUpdate reapplies visibility only when HidesBody changes.
            hidden = HidesBody;
        }

        private void LateUpdate()
        {
            if (target == null)
            {
                return;
            }

            if (hidden != HidesBody)
            {
                ApplyBodyVisibility();
            }

            if (playView != null)
            {
                LookAtGame(playView.Value);
                return;
            }

            lookAround = Vector2.zero;
            // Pitch comes from the controller, when there is one, and yaw from the body's heading;
            // roll is always zero.
            Quaternion orbit = Quaternion.Euler(
                controller != null ? controller.Pitch : 0f,
                target.transform.eulerAngles.y,
                0f);
            Vector3 eye = target.transform.position + Vector3.up * EyeHeight;
            if (CameraSettings.Mode == CameraMode.FirstPerson)
            {
                view.transform.SetPositionAndRotation(eye, orbit);
                return;
            }

            // Over the right shoulder, so the player doesn't block what's ahead.
            Vector3 shoulder = eye + orbit * new Vector3(ShoulderOffset, 0f, 0f);

            Vector3 backward = orbit * Vector3.back;
            float distance = ThirdPersonDistance;
            RaycastHit hit;
            // Sweeps from the shoulder toward the camera's place, ignoring triggers; a hit pulls
            // the camera in to the hit distance, but never closer than 0.3, so a wall 1.1 away
            // puts it 1.1 back and one at 0.1 still puts it 0.3 back.
            if (Physics.SphereCast(shoulder, CameraRadius, backward, out hit, ThirdPersonDistance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                distance = Mathf.Max(0.3f, hit.distance);
            }
            view.transform.SetPositionAndRotation(shoulder + backward * distance, orbit);
        }

        /// <summary>Eases onto the game's pose; holding the right mouse button looks around it.</summary>
        private void LookAtGame(Pose pose)
        {
            Mouse mouse = Mouse.current;
            // While the right button is held, mouse delta adds up at 0.15 degrees each, so 100
            // units of movement turn 15 degrees; once released it eases back to zero at the same
            // rate the view settles.
            lookAround = mouse != null && mouse.rightButton.isPressed
                ? lookAround + mouse.delta.ReadValue() * LookAroundDegrees
                : Vector2.Lerp(lookAround, Vector2.zero, 1f - Mathf.Exp(-PlayViewSharpness * Time.deltaTime));
            // Yaw stays within ±100 degrees and pitch within -45 to 50.
            lookAround = new Vector2(
                Mathf.Clamp(lookAround.x, -100f, 100f),
                Mathf.Clamp(lookAround.y, -45f, 50f));

            // Yaw turns about the world's up axis before the pose and pitch about the pose's own
            // right axis after it; pitch is negated so positive y tilts the view up.
            Quaternion rotation = Quaternion.Euler(0f, lookAround.x, 0f) * pose.rotation *
                Quaternion.Euler(-lookAround.y, 0f, 0f);
            // Frame-rate independent easing: at 60 frames per second each frame closes about 9.5%
            // of the gap, and after one second about 0.25% remains.
            float blend = 1f - Mathf.Exp(-PlayViewSharpness * Time.deltaTime);
            view.transform.SetPositionAndRotation(
                Vector3.Lerp(view.transform.position, pose.position, blend),
                Quaternion.Slerp(view.transform.rotation, rotation, blend));
        }
    }
}
