// Stand-in for UnityEngine's colliders (not Unity's code): shapes that rays and sphere overlaps test against.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The collider's box in its own space (center, size), for the shapes tested as boxes.
        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBox();
                Bounds w = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                Vector3 e = lb.extents;
                for (int i = 0; i < 8; i++)
                {
                    w.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return w;
            }
        }

        // Ray against the local box: slab test in the collider's space, hit reported in world space.
        internal virtual bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Bounds lb = LocalBox();
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin);
            Vector3 d = t.InverseTransformVector(ray.direction);
            Vector3 mn = lb.min;
            Vector3 mx = lb.max;
            float tmin = float.NegativeInfinity;
            float tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (mn[i] - o[i]) / d[i];
                float t2 = (mx[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    s = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                tmax = Math.Min(tmax, t2);
            }
            if (tmax < tmin || tmax < 0f || axis < 0)
            {
                return false;
            }
            if (tmin < 0f)
            {
                return false;
            }
            Vector3 localPoint = o + d * tmin;
            Vector3 wp = t.TransformPoint(localPoint);
            float dist = Vector3.Distance(ray.origin, wp);
            if (dist > maxDistance)
            {
                return false;
            }
            Vector3 ln = Vector3.zero;
            ln[axis] = sign;
            hit = new RaycastHit { point = wp, normal = t.TransformDirection(ln).normalized, distance = dist, collider = this };
            return true;
        }

        internal virtual bool SphereOverlaps(Vector3 center, float radius)
        {
            Bounds b = bounds;
            Vector3 c = Vector3.Max(b.min, Vector3.Min(center, b.max));
            return (c - center).sqrMagnitude <= radius * radius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * radius * 2f);

        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center);
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float cc = oc.sqrMagnitude - r * r;
            float disc = b * b - cc;
            if (disc < 0f)
            {
                return false;
            }
            float tHit = -b - (float)Math.Sqrt(disc);
            if (tHit < 0f || tHit > maxDistance)
            {
                return false;
            }
            Vector3 p = ray.GetPoint(tHit);
            hit = new RaycastHit { point = p, normal = (p - c).normalized, distance = tHit, collider = this };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[Math.Max(0, Math.Min(2, direction))] = Math.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : base.LocalBox();

        // Ray against the mesh's triangles (both faces); the hit carries the interpolated uv.
        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Mesh m = sharedMesh;
            if (m == null)
            {
                return false;
            }
            Transform t = transform;
            Vector3[] v = m.vertices;
            Vector2[] uv = m.uv;
            int[] tris = m.triangles;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = t.TransformPoint(v[tris[i]]);
                Vector3 b = t.TransformPoint(v[tris[i + 1]]);
                Vector3 c = t.TransformPoint(v[tris[i + 2]]);
                Vector3 e1 = b - a;
                Vector3 e2 = c - a;
                Vector3 pv = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-9f)
                {
                    continue;
                }
                float inv = 1f / det;
                Vector3 tv = ray.origin - a;
                float bu = Vector3.Dot(tv, pv) * inv;
                if (bu < 0f || bu > 1f)
                {
                    continue;
                }
                Vector3 qv = Vector3.Cross(tv, e1);
                float bv = Vector3.Dot(ray.direction, qv) * inv;
                if (bv < 0f || bu + bv > 1f)
                {
                    continue;
                }
                float d = Vector3.Dot(e2, qv) * inv;
                if (d < 0f || d > maxDistance || d >= best)
                {
                    continue;
                }
                best = d;
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(n, ray.direction) > 0f)
                {
                    n = -n;
                }
                Vector2 tc = Vector2.zero;
                if (uv.Length == v.Length)
                {
                    tc = uv[tris[i]] * (1f - bu - bv) + uv[tris[i + 1]] * bu + uv[tris[i + 2]] * bv;
                }
                hit = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = this, textureCoord = tc };
            }
            return best < float.PositiveInfinity;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
    }

    // A flat terrain patch: its height is the terrain object's y, over the data's size from its position.
    public class TerrainCollider : Collider
    {
        internal override Bounds LocalBox()
        {
            Terrain t = GetComponent<Terrain>();
            Vector3 size = t != null && t.terrainData != null ? t.terrainData.size : Vector3.zero;
            return new Bounds(new Vector3(size.x / 2f, 0f, size.z / 2f), new Vector3(size.x, 0f, size.z));
        }

        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float y = transform.position.y;
            if (ray.origin.y < y || ray.direction.y >= -1e-6f)
            {
                return false;
            }
            float d = (y - ray.origin.y) / ray.direction.y;
            Vector3 p = ray.GetPoint(d);
            Bounds b = bounds;
            if (d > maxDistance || p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z)
            {
                return false;
            }
            hit = new RaycastHit { point = p, normal = Vector3.up, distance = d, collider = this };
            return true;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 velocity { get; private set; }

        internal override Bounds LocalBox() => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));

        // Moves by the motion and keeps the capsule's bottom on or above the ground.
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 before = transform.position;
            Vector3 p = before + motion;
            float bottom = p.y + center.y - height / 2f;
            CollisionFlags flags = CollisionFlags.None;
            if (bottom < 0f)
            {
                p.y -= bottom;
                flags = CollisionFlags.Below;
            }
            transform.position = p;
            velocity = Time.deltaTime > 0f ? (p - before) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    // The flat ground: everything below y = 0 is solid.
    internal sealed class GroundCollider : Collider
    {
        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (ray.origin.y < 0f || ray.direction.y >= -1e-6f)
            {
                return false;
            }
            float t = -ray.origin.y / ray.direction.y;
            if (t > maxDistance)
            {
                return false;
            }
            hit = new RaycastHit { point = ray.GetPoint(t), normal = Vector3.up, distance = t, collider = this };
            return true;
        }

        internal override bool SphereOverlaps(Vector3 center, float radius) => center.y - radius <= 0f;
    }
}
