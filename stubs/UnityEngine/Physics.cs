// Stand-in for UnityEngine's physics queries (PhysicsModule: Collider, BoxCollider, RaycastHit, Physics) used by the
// chair-exit repair and the navigation projection checks. Colliders are axis-aligned boxes (rotation ignored); a
// sphere or capsule query tests those boxes grown by its radius.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial class Collider : Component
    {
        public Collider() { }
        public Collider(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public partial class BoxCollider : Collider
    {
        public BoxCollider() { }
        public BoxCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale, abs = new(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z));
                return new Bounds(transform.position + Vector3.Scale(scale, center), Vector3.Scale(abs, size));
            }
        }
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public static partial class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                (!c.isTrigger || triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        // Entry distance of the ray into the box grown by radius, if within maxDistance.
        internal static bool Enter(Bounds box, float radius, Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            Vector3 lo = box.min - Vector3.one * radius, hi = box.max + Vector3.one * radius;
            float near = 0f, far = maxDistance;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis];
                if (Math.Abs(d) < 1e-8f) { if (o < lo[axis] || o > hi[axis]) return false; continue; }
                float t1 = (lo[axis] - o) / d, t2 = (hi[axis] - o) / d;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
                if (Enter(collider.bounds, radius, origin, direction.normalized, maxDistance, out float distance) && (!any || distance < hitInfo.distance))
                { any = true; hitInfo = new RaycastHit { collider = collider, distance = distance, point = origin + direction.normalized * distance }; }
            return any;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 axis = point1 - point0;
            int count = 0;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                if (Enter(collider.bounds, radius, point0, axis.normalized, axis.magnitude, out _)) results[count++] = collider;
            }
            return count;
        }

        // The capsule's segment is swept from five points along it; colliders it already overlaps are not reported.
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 axis = point2 - point1, dir = direction.normalized;
            int count = 0;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                if (Enter(collider.bounds, radius, point1, axis.normalized, axis.magnitude, out _)) continue;
                float best = float.PositiveInfinity;
                for (int i = 0; i <= 4; i++)
                    if (Enter(collider.bounds, radius, point1 + axis * (i / 4f), dir, maxDistance, out float distance)) best = Math.Min(best, distance);
                if (!float.IsPositiveInfinity(best)) results[count++] = new RaycastHit { collider = collider, distance = best, point = point1 + dir * best };
            }
            return count;
        }
    }
}
