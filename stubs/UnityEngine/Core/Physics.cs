// Stand-in for UnityEngine's physics queries and colliders (the real engine can't be had here).
// The world is one flat ground at height 0 on the world layer; nothing is simulated.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        // RoR2's "World" layer.
        public static int groundLayer = 11;
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Only the flat ground at y 0 can be hit, by a downward ray from at or above it with
        /// groundLayer in the mask. Unity tests every collider in the scene.
        /// queryTriggerInteraction is ignored, and hitInfo.collider stays null.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var d = direction.normalized;
            if ((layerMask & (1 << groundLayer)) == 0 || origin.y < 0f || d.y >= 0f) return false;
            float t = origin.y / -d.y;
            if (t > maxDistance) return false;
            var p = origin + d * t; p.y = 0f;
            hitInfo = new RaycastHit { point = p, normal = Vector3.up, distance = t };
            return true;
        }

        /// <summary>
        /// True only when the sphere reaches the y 0 plane, unlike Unity, which tests every
        /// collider.
        /// </summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            (layerMask & (1 << groundLayer)) != 0 && Math.Abs(position.y) <= radius;

        /// <summary>
        /// Always returns an empty array, unlike Unity, which returns the colliders overlapping the
        /// box.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => new Collider[0];
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // World box around a local box placed by this collider's transform.
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            var m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => WorldBox(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public override Bounds bounds => WorldBox(center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public override Bounds bounds { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? WorldBox(f.sharedMesh.bounds.center, f.sharedMesh.bounds.size) : base.bounds; } }
    }
}

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }
}
