// Stand-in for UnityEngine physics: colliders as oriented boxes, ray, box and line queries over the live scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        protected abstract void LocalBox(out Vector3 center, out Vector3 size);

        // One walk up the hierarchy gives the centre (as TransformPoint would), the rotation and the lossy scale.
        internal void WorldBox(out Vector3 c, out Quaternion r, out Vector3 h)
        {
            LocalBox(out c, out var size);
            float x = c.x, y = c.y, z = c.z, sx = size.x * 0.5f, sy = size.y * 0.5f, sz = size.z * 0.5f;
            r = Quaternion.identity;
            for (var t = transform; t is not null; t = t.parent)
            {
                Quaternion q = t.localRotation;
                Vector3 ls = t.localScale, lp = t.localPosition;
                x *= ls.x; y *= ls.y; z *= ls.z;
                sx *= ls.x; sy *= ls.y; sz *= ls.z;
                Physics.Rotate(q, ref x, ref y, ref z);
                x += lp.x; y += lp.y; z += lp.z;
                r = q * r;
            }
            c = new Vector3(x, y, z);
            h = new Vector3(Math.Abs(sx), Math.Abs(sy), Math.Abs(sz));
        }

        public Bounds bounds
        {
            get { WorldBox(out var c, out var r, out var h); return new Bounds(c, Physics.Extents(r, h) * 2f); }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        protected override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;

        /// <summary>
        /// The capsule is modelled as a box: its side is the diameter across, and the larger of
        /// height and diameter along direction. Queries therefore hit the box corners, which
        /// Unity's rounded capsule would miss.
        /// </summary>
        protected override void LocalBox(out Vector3 c, out Vector3 s)
        {
            float d = radius * 2f, l = Mathf.Max(height, d);
            c = center;
            s = new Vector3(direction == 0 ? l : d, direction == 1 ? l : d, direction == 2 ? l : d);
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position => transform.position;
        /// <summary>
        /// The transform moves at once here. Unity applies MovePosition on the next physics step.
        /// Nothing is simulated here, so isKinematic and useGravity have no effect.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
    }

    public class ConfigurableJoint : Component
    {
        public Vector3 anchor;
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
        internal static Vector3 Extents(Quaternion r, Vector3 h)
        {
            Vector3 a = r * new Vector3(h.x, 0, 0), b = r * new Vector3(0, h.y, 0), c = r * new Vector3(0, 0, h.z);
            return new Vector3(Mathf.Abs(a.x) + Mathf.Abs(b.x) + Mathf.Abs(c.x),
                Mathf.Abs(a.y) + Mathf.Abs(b.y) + Mathf.Abs(c.y), Mathf.Abs(a.z) + Mathf.Abs(b.z) + Mathf.Abs(c.z));
        }

        static bool Usable(Collider c, int mask, QueryTriggerInteraction q) =>
            c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        internal static void Rotate(Quaternion q, ref float x, ref float y, ref float z)
        {
            float tx = 2 * (q.y * z - q.z * y), ty = 2 * (q.z * x - q.x * z), tz = 2 * (q.x * y - q.y * x);
            float nx = x + q.w * tx + q.y * tz - q.z * ty, ny = y + q.w * ty + q.z * tx - q.x * tz;
            z += q.w * tz + q.x * ty - q.y * tx;
            x = nx;
            y = ny;
        }

        static bool Slab(float o, float d, float h, int axis, ref float near, ref float far, ref int face)
        {
            if (Math.Abs(d) < 1e-12f) return o >= -h && o <= h;
            float a = (-h - o) / d, b = (h - o) / d;
            if (a > b) (a, b) = (b, a);
            if (a > near) { near = a; face = d > 0 ? -1 - axis : 1 + axis; }
            if (b < far) far = b;
            return near <= far;
        }

        // Slab test in the box's own space, after a bounding-sphere check; a ray that starts inside the box does not hit it.
        static bool Cast(Collider col, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            col.WorldBox(out var c, out var r, out var h);
            float ox = origin.x - c.x, oy = origin.y - c.y, oz = origin.z - c.z, dx = dir.x, dy = dir.y, dz = dir.z;
            float along = -(ox * dx + oy * dy + oz * dz), reach = h.x * h.x + h.y * h.y + h.z * h.z;
            if (ox * ox + oy * oy + oz * oz - along * along > reach || along < 0 && along * along > reach || along > max + MathF.Sqrt(reach)) return false;
            var inv = new Quaternion(-r.x, -r.y, -r.z, r.w);
            Rotate(inv, ref ox, ref oy, ref oz);
            Rotate(inv, ref dx, ref dy, ref dz);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int face = 0;
            if (!Slab(ox, dx, h.x, 0, ref near, ref far, ref face) || !Slab(oy, dy, h.y, 1, ref near, ref far, ref face)
                || !Slab(oz, dz, h.z, 2, ref near, ref far, ref face) || near < 0 || near > max) return false;
            float sign = Math.Sign(face);
            face = Math.Abs(face) - 1;
            var n = new Vector3(face == 0 ? sign : 0, face == 1 ? sign : 0, face == 2 ? sign : 0);
            hit = new RaycastHit { point = origin + dir * near, normal = r * n, distance = near, collider = col };
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            foreach (var c in World.Find<Collider>(false))
                if (Usable(c, layerMask, queryTriggerInteraction) && Cast(c, origin, dir, maxDistance, out var hit)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            float length = d.magnitude;
            if (length <= 0) return false;
            d /= length;
            foreach (var c in World.Find<Collider>(false))
                if (Usable(c, layerMask, queryTriggerInteraction) && Cast(c, start, d, length, out _)) return true;
            return false;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var e = Extents(orientation, halfExtents);
            var found = new List<Collider>();
            foreach (var col in World.Find<Collider>(false))
            {
                if (!Usable(col, layerMask, queryTriggerInteraction)) continue;
                col.WorldBox(out var c, out var r, out var h);
                float gx = Math.Abs(c.x - center.x), gy = Math.Abs(c.y - center.y), gz = Math.Abs(c.z - center.z), reach = h.magnitude;
                if (gx > e.x + reach || gy > e.y + reach || gz > e.z + reach) continue;
                var boxExtents = Extents(r, h);
                // This compares the world-axis-aligned extents of both boxes, not their oriented
                // shapes. Rotated boxes can therefore count as overlapping where Unity's exact
                // test finds a gap.
                if (gx <= boxExtents.x + e.x && gy <= boxExtents.y + e.y && gz <= boxExtents.z + e.z) found.Add(col);
            }
            return found.ToArray();
        }

        /// <summary>
        /// The body is empty because every query in this stub reads the live transforms through
        /// WorldBox. Unity, by contrast, pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
