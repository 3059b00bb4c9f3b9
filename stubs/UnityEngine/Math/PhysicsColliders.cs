// Stand-in for UnityEngine.Collider and BoxCollider: boxes in the scene that Physics queries test against.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger;

        /// <summary>World-space axis-aligned box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // The colliders on the scene's active objects (the engine stand-in's scene list).
        internal static IEnumerable<Collider> Live()
        {
            foreach (GameObject go in Engine.gameObjects)
                if (go != null && go.activeInHierarchy)
                    foreach (Collider c in go.GetComponents<Collider>()) yield return c;
        }

        // Ray segment from origin to end (world) against the shape, t in [0, 1] along it; a bare Collider has no shape.
        internal virtual bool Segment(Vector3 origin, Vector3 end, out float t) { t = 0f; return false; }
        // Distance from a world point to the shape (0 inside).
        internal virtual float Distance(Vector3 p) => float.PositiveInfinity;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return b;
            }
        }

        // The local box, with sizes made positive (a negated size mirrors the same box).
        void Box(out Vector3 lo, out Vector3 hi)
        {
            Vector3 e = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f;
            lo = center - e; hi = center + e;
        }

        // Slab test in the box's local space; the transform is affine, so t carries over to world space.
        internal override bool Segment(Vector3 origin, Vector3 end, out float t)
        {
            Box(out Vector3 lo, out Vector3 hi);
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformPoint(end) - o;
            float t0 = 0f, t1 = 1f;
            t = 0f;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float la = a == 0 ? lo.x : a == 1 ? lo.y : lo.z, ha = a == 0 ? hi.x : a == 1 ? hi.y : hi.z;
                if (Mathf.Abs(da) < 1e-12f) { if (oa < la || oa > ha) return false; continue; }
                float u = (la - oa) / da, v = (ha - oa) / da;
                if (u > v) { float s = u; u = v; v = s; }
                t0 = Mathf.Max(t0, u); t1 = Mathf.Min(t1, v);
                if (t0 > t1) return false;
            }
            // Like Unity, a ray starting inside the box does not hit it.
            if (t0 <= 0f) return false;
            t = t0;
            return true;
        }

        internal override float Distance(Vector3 p)
        {
            Box(out Vector3 lo, out Vector3 hi);
            Vector3 q = Vector3.Min(Vector3.Max(transform.InverseTransformPoint(p), lo), hi);
            return (transform.TransformPoint(q) - p).magnitude;
        }
    }
}
