// Stand-in for UnityEngine.Physics, Ray, RaycastHit, LayerMask, QueryTriggerInteraction, ForceMode,
// PhysicsMaterial and the colliders (Box, Sphere, Capsule): colliders are simple world shapes
// placed by their Transform; the queries test every enabled collider of an active object and honour
// the layer mask (GameObject.layer) and QueryTriggerInteraction. A ray that starts inside a
// collider does not hit it, as in Unity.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        /// <summary>
        /// This is always the collider's Transform. Unity gives the Transform of the hit Rigidbody
        /// when the collider has one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    // Layer names: Unity's built-in ones and the game's that the code asks for.
    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
            Names[8] = "Player"; Names[9] = "PhysGrabObject"; Names[10] = "Wall"; Names[11] = "Enemy";
        }

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { name = ""; }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // Every collider that is enabled on an object active in the scene.
        internal static readonly List<Collider> Live = new List<Collider>();
        private static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();

        /// <summary>
        /// UseGlobal acts like Collide here, so triggers are always hit. Unity decides UseGlobal by
        /// Physics.queriesHitTriggers, so the two agree only while that setting keeps its default
        /// of true.
        /// </summary>
        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
            Live.ToArray().Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                                      && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var ray = new Ray(origin, direction);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return d.sqrMagnitude > 1e-12f && Raycast(start, d, out _, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Pair(collider1, collider2);
            if (ignore) IgnoredPairs.Add(key); else IgnoredPairs.Remove(key);
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => IgnoredPairs.Contains(Pair(collider1, collider2));
        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // Ray against an axis-aligned box: entry and exit distances and the entry face's normal.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter, out float exit, out Vector3 normal)
        {
            enter = float.NegativeInfinity; exit = float.PositiveInfinity; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; normal = Vector3.zero; normal[i] = d[i] > 0 ? -1f : 1f; }
                exit = Mathf.Min(exit, t2);
            }
            return enter <= exit && exit >= 0f;
        }
    }

    public partial class Collider : Component
    {
        private bool enabledField = true;
        public bool enabled { get => enabledField; set => enabledField = value; }
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;

        public Rigidbody attachedRigidbody => gameObject ? gameObject.GetComponentInParent<Rigidbody>() : null;
        public Bounds bounds => WorldBounds();

        internal override void OnEnabled() { if (!Physics.Live.Contains(this)) Physics.Live.Add(this); }
        internal override void OnDisabled() => Physics.Live.Remove(this);

        // The point of the collider nearest to position (position itself when inside).
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Cast(ray.origin, ray.direction.normalized, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction.normalized * t, normal = n, distance = t, collider = this };
            return true;
        }

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual Vector3 Closest(Vector3 p) => transform.position;
        // Distance along the unit direction d to the surface, and the surface normal there.
        internal virtual bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds WorldBounds()
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            return transform.TransformPoint(Vector3.Min(Vector3.Max(local, center - size * 0.5f), center + size * 0.5f));
        }

        // The ray is taken into the box's own space, where an affine map keeps the distance parameter.
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformPoint(o + d) - lo;
            bool hit = Physics.Slab(lo, ld, center - size * 0.5f, center + size * 0.5f, out t, out _, out Vector3 ln) && t >= 0f;
            Vector3 s = transform.lossyScale;
            n = (transform.rotation * new Vector3(ln.x * Mathf.Sign(s.x), ln.y * Mathf.Sign(s.y), ln.z * Mathf.Sign(s.z))).normalized;
            return hit;
        }
    }

    public partial class SphereCollider : RoundCollider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            a = b = transform.TransformPoint(center);
            r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }
    }

    public partial class CapsuleCollider : RoundCollider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = Vector3.zero;
            axis[direction] = 1f;
            r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float half = Mathf.Max(0f, height * Mathf.Abs(s[direction]) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), up = (transform.rotation * axis) * half;
            a = c - up; b = c + up;
        }
    }

    // A sphere is a capsule whose segment has no length; both are a segment swept by a radius.
    public abstract class RoundCollider : Collider
    {
        internal abstract void Segment(out Vector3 a, out Vector3 b, out float r);

        private static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            return len2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bounds;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = OnSegment(p, a, b), off = p - q;
            return off.sqrMagnitude <= r * r ? p : q + off.normalized * r;
        }

        // Nearest of the two end spheres and the cylinder between them.
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((o - OnSegment(o, a, b)).sqrMagnitude < r * r) return false;
            foreach (Vector3 c in new[] { a, b })
            {
                Vector3 m = o - c;
                float bb = Vector3.Dot(m, d), disc = bb * bb - (m.sqrMagnitude - r * r);
                if (disc >= 0f) { float s = -bb - Mathf.Sqrt(disc); if (s >= 0f && s < t) t = s; }
            }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 axis = ab / len, w = o - a;
                Vector3 dd = d - axis * Vector3.Dot(d, axis), ww = w - axis * Vector3.Dot(w, axis);
                float A = dd.sqrMagnitude, B = Vector3.Dot(dd, ww), C = ww.sqrMagnitude - r * r, disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float s = (-B - Mathf.Sqrt(disc)) / A, along = Vector3.Dot(w + d * s, axis);
                    if (s >= 0f && s < t && along >= 0f && along <= len) t = s;
                }
            }
            if (float.IsPositiveInfinity(t)) return false;
            Vector3 p = o + d * t;
            n = (p - OnSegment(p, a, b)).normalized;
            return true;
        }
    }
}
