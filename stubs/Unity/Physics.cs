// Stand-in for the Unity engine's physics queries (Collider, BoxCollider, Rigidbody, Physics.Raycast,
// Linecast, OverlapSphere, RaycastHit): rays and spheres are tested against the world-space boxes of the
// enabled colliders on active objects. There is no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 w = m.MultiplyPoint(c); lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool isKinematic;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> All() => Object.FindObjectsOfType<Collider>().Where(c => c.enabled);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            bool any = false;
            foreach (Collider c in All())
            {
                // Each collider is tested by its world-space axis-aligned bounds, so a rotated box
                // is hit wherever its enclosing box is, whereas Unity tests the collider's own
                // shape.
                if (!Intersect(c.bounds, origin, d, out float t, out Vector3 n) || t > best) continue;
                best = t; any = true;
                hit = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
            }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit) => Raycast(start, end - start, out hit, (end - start).magnitude);

        public static Collider[] OverlapSphere(Vector3 p, float r) => All().Where(c =>
        {
            Bounds b = c.bounds;
            // The sphere meets a collider when the point of the collider's bounds nearest p lies
            // within r, so rotated boxes count by their axis-aligned bounds here, not by their
            // shape as in Unity.
            Vector3 q = Vector3.Max(b.min, Vector3.Min(b.max, p));
            return (q - p).sqrMagnitude <= r * r;
        }).ToArray();

        // Slab test; a ray that starts inside a box does not hit it, as in Unity.
        private static bool Intersect(Bounds b, Vector3 o, Vector3 d, out float tHit, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0;
            tHit = 0; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float lo = b.min[i], hi = b.max[i];
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo || o[i] > hi) return false; continue; }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            tHit = tmin;
            normal = Vector3.zero; normal[axis] = sign;
            return true;
        }
    }
}
