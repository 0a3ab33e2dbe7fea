// Stand-in for the engine's physics: each collider's world shape is an axis-aligned box (rotation ignored), and
// every query runs against those boxes. Nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component { public bool isKinematic; }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        bool enabledValue = true;
        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool isTrigger;
        protected Collider() { All.Add(this); }
        internal override void DestroyNow() { All.Remove(this); base.DestroyNow(); }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>The world box when the collider's transform stands at the given position.</summary>
        internal abstract Bounds BoxAt(Vector3 position);
        public Bounds bounds => BoxAt(transform.position);
        public Vector3 ClosestPoint(Vector3 point) { Bounds b = bounds; return Vector3.Min(Vector3.Max(point, b.min), b.max); }
        protected Vector3 Scaled(Vector3 v) => Vector3.Scale(v, transform.lossyScale);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds BoxAt(Vector3 position)
        {
            Vector3 s = Scaled(size);
            return new Bounds(position + Scaled(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = .5f, height = 2f;
        internal override Bounds BoxAt(Vector3 position) => Capsule(position + Scaled(center), radius, height, transform.lossyScale);
        internal static Bounds Capsule(Vector3 centre, float radius, float height, Vector3 scale)
        {
            float r = radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z)), h = Math.Max(height * Math.Abs(scale.y), 2f * r);
            return new Bounds(centre, new Vector3(2f * r, h, 2f * r));
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center; public float radius = .5f, height = 2f;
        internal override Bounds BoxAt(Vector3 position) => CapsuleCollider.Capsule(position + Scaled(center), radius, height, transform.lossyScale);
    }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            Collider.All.Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>Entry distance of a ray into a box and the face normal; a ray starting inside reports no entry.</summary>
        static bool Enter(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1; normal = Vector3.zero; t = 0f;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-9f) { if (oo[i] < lo[i] || oo[i] > hi[i]) return false; continue; }
                float a = (lo[i] - oo[i]) / dd[i], c = (hi[i] - oo[i]) / dd[i];
                if (a > c) { float s = a; a = c; c = s; }
                if (a > near) { near = a; axis = i; }
                far = Math.Min(far, c);
            }
            if (near > far || axis < 0 || near < 0f) return false;
            t = near;
            float[] n = new float[3]; n[axis] = dd[axis] > 0 ? -1f : 1f; normal = new Vector3(n[0], n[1], n[2]);
            return true;
        }
        static bool Inside(Vector3 p, Bounds b) => p.x > b.min.x && p.x < b.max.x && p.y > b.min.y && p.y < b.max.y && p.z > b.min.z && p.z < b.max.z;
        static bool Overlap(Bounds a, Bounds b) => a.min.x < b.max.x && b.min.x < a.max.x && a.min.y < b.max.y && b.min.y < a.max.y && a.min.z < b.max.z && b.min.z < a.max.z;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized; var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                Bounds b = c.bounds;
                if (!Inside(origin, b) && Enter(origin, d, b, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            }
            return hits.ToArray();
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(start, end - start, (end - start).magnitude, layerMask, triggers).Length > 0;

        /// <summary>Moves the shape's box along the direction against each box; a shape that starts overlapping reports distance 0.</summary>
        static RaycastHit[] Sweep(Bounds shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 d = direction.normalized, o = shape.center; var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                Bounds b = c.bounds, grown = new Bounds(b.center, b.size + shape.size);
                // A shape that starts inside a box reports that box's closest point to the shape's
                // centre here, unlike Unity, which gives the zero vector as the point of such a
                // hit.
                if (Inside(o, grown)) { hits.Add(new RaycastHit { point = c.ClosestPoint(o), normal = -d, distance = 0f, collider = c }); continue; }
                if (Enter(o, d, grown, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = c.ClosestPoint(o + d * t), normal = n, distance = t, collider = c });
            }
            return hits.ToArray();
        }
        static Bounds CapsuleBox(Vector3 p1, Vector3 p2, float r) { var b = new Bounds(p1, Vector3.one * 2f * r); b.Encapsulate(new Bounds(p2, Vector3.one * 2f * r)); return b; }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Sweep(new Bounds(origin, Vector3.one * 2f * radius), direction, maxDistance, layerMask, triggers);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Sweep(CapsuleBox(point1, point2, radius), direction, maxDistance, layerMask, triggers);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, triggers).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, triggers).Where(c => Overlap(CapsuleBox(point0, point1, radius), c.bounds)).ToArray();
        /// <summary>Whether the two boxes overlap when placed at the given positions, and the shortest way out for the first.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // rotationA and rotationB are ignored here, unlike Unity, which poses each collider
            // with its rotation before testing and can return a push along any direction rather
            // than one of six axes.
            Bounds a = colliderA.BoxAt(positionA), b = colliderB.BoxAt(positionB); direction = Vector3.zero; distance = 0f;
            if (!Overlap(a, b)) return false;
            float[] push = { b.max.x - a.min.x, a.max.x - b.min.x, b.max.y - a.min.y, a.max.y - b.min.y, b.max.z - a.min.z, a.max.z - b.min.z };
            int best = Array.IndexOf(push, push.Min()); distance = push[best];
            Vector3[] ways = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            direction = ways[best];
            return true;
        }
        /// <summary>
        /// Empty here, unlike Unity, where it pushes pending Transform changes into the physics
        /// scene; these queries read each transform when called, so nothing waits to be synced.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
