/*
 * Stand-in for Unity's physics and camera math: box colliders (trigger ones included) hit by
 * rays and sphere casts, a character controller that walks on a floor at y = 0, and a
 * perspective camera that turns screen points into rays and back.
 */
using System;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>The distance along the ray (in world units) where it enters the box, if it does.</summary>
        internal bool Intersect(Ray ray, float radius, out float distance, out Vector3 point)
        {
            distance = 0;
            point = default;
            var origin = transform.InverseTransformPoint(ray.origin) - center;
            var far = transform.InverseTransformPoint(ray.origin + ray.direction) - center;
            var dir = far - origin;                      // local length of one world unit
            var scale = transform.lossyScale;
            var half = size / 2 + new Vector3(radius / Mathf.Max(Mathf.Abs(scale.x), 1e-6f),
                radius / Mathf.Max(Mathf.Abs(scale.y), 1e-6f), radius / Mathf.Max(Mathf.Abs(scale.z), 1e-6f));
            float tMin = 0, tMax = float.MaxValue;
            for (var axis = 0; axis < 3; axis++)
            {
                var o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                var d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                var h = axis == 0 ? half.x : axis == 1 ? half.y : half.z;
                if (MathF.Abs(d) < 1e-9f) { if (o < -h || o > h) return false; continue; }
                var t1 = (-h - o) / d;
                var t2 = (h - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = MathF.Max(tMin, t1);
                tMax = MathF.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            distance = tMin;
            point = ray.GetPoint(tMin);
            return true;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        static RaycastHit[] Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0)
                .Where(c => !c.isTrigger || triggers != QueryTriggerInteraction.Ignore)
                .Select(c => c.Intersect(ray, radius, out var d, out var p) && d <= maxDistance
                    ? new RaycastHit { collider = c, distance = d, point = p } : (RaycastHit?)null)
                .Where(h => h.HasValue).Select(h => h.Value).OrderBy(h => h.distance).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(ray, 0, maxDistance, layerMask, queryTriggerInteraction);
            var n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(new Ray(origin, direction), radius, out hit, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(ray, radius, maxDistance, layerMask, queryTriggerInteraction);
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }
    }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>Walks on the floor at y = 0: gravity stops there and it is grounded.</summary>
    public class CharacterController : Collider
    {
        public float height { get; set; } = 2;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        public CollisionFlags Move(Vector3 motion)
        {
            var before = transform.position;
            var after = before + motion;
            isGrounded = after.y <= 0f;
            if (isGrounded) after.y = 0f;
            transform.position = after;
            velocity = Time.deltaTime > 0 ? (after - before) / Time.deltaTime : Vector3.zero;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>A perspective camera over a Screen-sized window; screen y grows upwards, as in Unity.</summary>
    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60;
        public float farClipPlane { get; set; } = 1000;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;

        float Focal => pixelHeight / 2f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        public Ray ScreenPointToRay(Vector3 position)
        {
            var local = new Vector3(position.x - pixelWidth / 2f, position.y - pixelHeight / 2f, Focal);
            return new Ray(transform.position, transform.rotation * local);
        }

        /// <summary>Pixels from the bottom left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (MathF.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            return new Vector3(pixelWidth / 2f + local.x / local.z * Focal, pixelHeight / 2f + local.y / local.z * Focal, local.z);
        }
    }
}
