// Stand-in for the Unity engine's physics queries (Physics, colliders, rigidbody, ray hits): plain replacement, see README.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct Ray
    {
        Vector3 m_origin, m_direction;
        public Ray(Vector3 origin, Vector3 direction) { m_origin = origin; m_direction = direction.normalized; }
        public Vector3 origin { get { return m_origin; } set { m_origin = value; } }
        public Vector3 direction { get { return m_direction; } set { m_direction = value.normalized; } }
        public Vector3 GetPoint(float distance) { return m_origin + m_direction * distance; }
        public override string ToString() { return "Origin: " + m_origin + ", Dir: " + m_direction; }
    }

    public partial struct RaycastHit
    {
        internal Vector3 m_point, m_normal;
        internal float m_distance;
        internal Collider m_collider;
        public Vector3 point { get { return m_point; } set { m_point = value; } }
        public Vector3 normal { get { return m_normal; } set { m_normal = value; } }
        public float distance { get { return m_distance; } set { m_distance = value; } }
        public Collider collider { get { return m_collider; } }
        /// <summary>
        /// Always the collider's own transform in this stub, while Unity gives the attached
        /// Rigidbody's transform when there is one.
        /// </summary>
        public Transform transform { get { return m_collider is null ? null : m_collider.transform; } }
        public Rigidbody rigidbody { get { return m_collider is null ? null : m_collider.attachedRigidbody; } }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly bool[,] s_ignore = new bool[32, 32];

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("layer numbers must be between 0 and 31");
            s_ignore[layer1, layer2] = ignore;
            s_ignore[layer2, layer1] = ignore;
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("layer numbers must be between 0 and 31");
            return s_ignore[layer1, layer2];
        }

        /// <summary>Transforms are read live by every query, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        /// <summary>The nearest hit of the ray among enabled colliders on active GameObjects whose layer is in the mask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            float len = direction.magnitude;
            if (len == 0f) return false;
            Ray ray = new Ray(origin, direction);
            bool any = false;
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                if (c.Raycast(ray, out RaycastHit h, maxDistance) && (!any || h.m_distance < hitInfo.m_distance))
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> res = new List<RaycastHit>();
            if (direction.magnitude == 0f) return res.ToArray();
            Ray ray = new Ray(origin, direction);
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out RaycastHit h, maxDistance)) res.Add(h);
            return res.ToArray();
        }

        static List<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> res = new List<Collider>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component comp in go.m_components)
                    if (comp is Collider c && !c.m_destroyed && c.enabled && (triggers || !c.isTrigger)) res.Add(c);
            }
            return res;
        }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(true); } }

        /// <summary>Hit of the ray with this collider's surface within maxDistance (a ray starting inside does not hit).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!enabled || !RaycastShape(ray, maxDistance, out float dist, out Vector3 normal)) return false;
            hitInfo.m_distance = dist;
            hitInfo.m_point = ray.GetPoint(dist);
            hitInfo.m_normal = normal;
            hitInfo.m_collider = this;
            return true;
        }

        /// <summary>
        /// A collider type that does not override this is never hit in this stub, while Unity hits
        /// colliders of every shape.
        /// </summary>
        internal virtual bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default(Vector3);
            return false;
        }

        /// <summary>Ray against an axis-aligned box in this collider's local space; distance and normal in world space.</summary>
        internal bool RaycastLocalBox(Ray ray, float maxDistance, Vector3 center, Vector3 size, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default(Vector3);
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin) - center;
            Vector3 d = t.InverseTransformPoint(ray.origin + ray.direction) - t.InverseTransformPoint(ray.origin);
            float[] ov = { o.x, o.y, o.z }, dv = { d.x, d.y, d.z }, hv = { size.x * 0.5f, size.y * 0.5f, size.z * 0.5f };
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dv[i]) < 1e-12f)
                {
                    if (ov[i] < -hv[i] || ov[i] > hv[i]) return false;
                    continue;
                }
                float t1 = (-hv[i] - ov[i]) / dv[i], t2 = (hv[i] - ov[i]) / dv[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false; // starts inside or box behind
            Vector3 localHit = center + o + d * tmin;
            Vector3 worldHit = t.TransformPoint(localHit);
            distance = (worldHit - ray.origin).magnitude;
            if (distance > maxDistance) return false;
            Vector3 ln = axis == 0 ? new Vector3(sign, 0f, 0f) : (axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign));
            normal = t.TransformDirection(ln).normalized;
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        float WorldRadius()
        {
            Vector3 s = transform.lossyScale;
            return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
        internal override bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default(Vector3);
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius();
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc < 0f) return false; // starts inside
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float tHit = -b - (float)Math.Sqrt(disc);
            if (tHit < 0f || tHit > maxDistance) return false;
            distance = tHit;
            normal = (ray.GetPoint(tHit) - c).normalized;
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            return RaycastLocalBox(ray, maxDistance, center, size, out distance, out normal);
        }
    }

    /// <summary>A collider over a mesh's triangles (both faces hit).</summary>
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default(Vector3);
            Mesh m = sharedMesh;
            if (m is null) return false;
            Vector3[] v = m.rawVertices;
            int[] tri = m.rawTriangles;
            Transform t = transform;
            bool any = false;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = t.TransformPoint(v[tri[i]]), b = t.TransformPoint(v[tri[i + 1]]), c = t.TransformPoint(v[tri[i + 2]]);
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-9f) continue;
                float inv = 1f / det;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float d = Vector3.Dot(e2, q) * inv;
                if (d < 0f || d > maxDistance || d >= best) continue;
                best = d;
                any = true;
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                // Back faces count as hits here, with the normal turned to face the ray. Unity
                // skips back faces unless Physics.queriesHitBackfaces is on.
                normal = Vector3.Dot(n, ray.direction) > 0f ? n * -1f : n;
            }
            distance = best;
            return any;
        }
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// The velocity is only stored. Nothing in this stub moves the body by it, while Unity's
        /// physics step does.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }
}
