// Stand-in for UnityEngine's rendering types (Renderer, MeshRenderer, SkinnedMeshRenderer,
// MeshFilter, Mesh, Material, Shader, MaterialPropertyBlock, Texture, Light, LineRenderer,
// Gradient, AnimationCurve, Animator, ParticleSystem, Camera, UnityEngine.Rendering enums).
// Nothing is drawn: these keep the state the plug-in reads and writes (materials as property
// bags, bounds from mesh vertices, animator parameters, the main camera).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public partial class Texture : Object { }
    public partial class Avatar : Object { }
    public partial class RuntimeAnimatorController : Object { }

    // A shader is its name and the property names it declares.
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        internal readonly HashSet<int> properties = new HashSet<int>();
        private Shader() { }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        public static Shader Find(string name)
        {
            // Only these three property names are declared, so HasProperty is false for other
            // properties of Unity's Standard shader, such as _Metallic or _Glossiness, until a
            // material sets them. Any other shader name is found only after Create has registered
            // it.
            if (name == "Standard" && !Known.ContainsKey(name)) Create(name, "_Color", "_MainTex", "_EmissionColor");
            return Known.TryGetValue(name, out Shader s) && s ? s : null;
        }
        // For the game's assets and the host: a shader with these property names, found by Find.
        public static Shader Create(string name, params string[] propertyNames)
        {
            var s = new Shader { name = name };
            foreach (string p in propertyNames) s.properties.Add(PropertyToID(p));
            return Known[name] = s;
        }
    }

    // Material: a property bag keyed by shader property id.
    public partial class Material : Object
    {
        private Shader shaderField;
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        private static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexOffset = Shader.PropertyToID("_MainTex_Offset");

        public Material(Shader shader) { shaderField = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shaderField = source.shaderField;
            values = new Dictionary<int, object>(source.values);
            name = source.name;
        }

        public Shader shader { get => shaderField; set => shaderField = value; }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Vector2 mainTextureOffset
        {
            get => values.TryGetValue(MainTexOffset, out object v) ? (Vector2)v : Vector2.zero;
            set => values[MainTexOffset] = value;
        }

        // Declared by the shader, or set on this material.
        public bool HasProperty(int id) => (shaderField && shaderField.properties.Contains(id)) || values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : id == ColorId ? Color.white : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        internal void CopyFrom(Dictionary<int, object> from)
        {
            values.Clear();
            if (from != null) foreach (var kv in from) values[kv.Key] = kv.Value;
        }
    }

    public partial class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        internal readonly List<Vector3[]> blendShapes = new List<Vector3[]>();
        public Mesh() { name = ""; }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        public Bounds bounds { get; set; }
        public int blendShapeCount => blendShapes.Count;
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        // One frame per shape, at full weight; normals and tangents are not kept.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) =>
            blendShapes.Add((Vector3[])deltaVertices.Clone());

        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();
        // Unity's built-in meshes, by their extent: cube 1, sphere diameter 1, capsule and
        // cylinder 1 wide and 2 tall, plane 10 x 10 on XZ, quad 1 x 1 on XY.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out Mesh m) && m) return m;
            var v = new List<Vector3>();
            // Only enough corner and ring points are made to span each shape's extent, with no
            // triangles, normals or UVs, unlike Unity's built-in meshes.
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                    break;
                case PrimitiveType.Plane: Quad(v, 10f, true); break;
                case PrimitiveType.Quad: Quad(v, 1f, false); break;
                default:
                    float h = type == PrimitiveType.Sphere ? 0f : type == PrimitiveType.Capsule ? 0.5f : 1f;
                    for (int i = 0; i < 16; i++)
                    {
                        float a = i * Mathf.PI / 8f;
                        foreach (float y in new[] { -h, h }) v.Add(new Vector3(0.5f * Mathf.Cos(a), y, 0.5f * Mathf.Sin(a)));
                    }
                    float cap = type == PrimitiveType.Cylinder ? 1f : h + 0.5f;
                    v.Add(new Vector3(0, cap, 0)); v.Add(new Vector3(0, -cap, 0));
                    break;
            }
            return Primitives[type] = new Mesh { name = type.ToString(), vertices = v.ToArray() };
        }
        private static void Quad(List<Vector3> v, float size, bool flat)
        {
            float s = size * 0.5f;
            foreach (var (a, b) in new[] { (-s, -s), (s, -s), (-s, s), (s, s) }) v.Add(flat ? new Vector3(a, 0, b) : new Vector3(a, b, 0));
        }

        // World-space box around local bounds b under matrix m.
        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            var r = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1))));
            return r;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class Renderer : Component
    {
        private bool enabledField = true;
        private Material[] mats = new Material[0];
        [NonSerialized] private HashSet<Material> instances = new HashSet<Material>();
        [NonSerialized] private Dictionary<int, object> block;
        [NonSerialized] private Dictionary<int, Dictionary<int, object>> slotBlocks = new Dictionary<int, Dictionary<int, object>>();
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public bool enabled { get => enabledField; set => enabledField = value; }
        /// <summary>
        /// True whenever the renderer is enabled and active, without Unity's test of whether any
        /// camera actually draws it.
        /// </summary>
        public bool isVisible => enabledField && gameObject.activeInHierarchy;

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        // The first read makes copies of the shared materials owned by this renderer and uses
        // them from then on.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++) mats[i] = Own(mats[i]);
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material
        {
            get
            {
                if (mats.Length == 0) mats = new Material[1];
                // A renderer without a material shows the default one, as a primitive does.
                return mats[0] = Own(mats[0] ?? new Material(Shader.Find("Standard")) { name = "Default-Material" });
            }
            set => sharedMaterial = value;
        }
        private Material Own(Material m)
        {
            if (m == null || instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            instances.Add(copy);
            return copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? null : new Dictionary<int, object>(properties.values);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(slotBlocks.TryGetValue(materialIndex, out var b) ? b : null);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) slotBlocks.Remove(materialIndex);
            else slotBlocks[materialIndex] = new Dictionary<int, object>(properties.values);
        }

        // World-space bounds; a renderer with no geometry is a point at its position.
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f && f.sharedMesh ? Mesh.Transformed(f.sharedMesh.bounds, transform.localToWorldMatrix) : base.WorldBounds();
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Mesh meshField;
        private Transform[] boneList = new Transform[0];
        private Dictionary<int, float> weights = new Dictionary<int, float>();
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;

        public Mesh sharedMesh
        {
            get => meshField;
            set { meshField = value; if (value) localBounds = value.bounds; }
        }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;

        // The mesh as it looks now: its vertices with the blend shapes at their weights (no
        // bone skinning, the stand-in has no bone weights).
        public void BakeMesh(Mesh mesh)
        {
            if (!meshField) { mesh.vertices = new Vector3[0]; return; }
            Vector3[] v = meshField.vertices;
            for (int s = 0; s < meshField.blendShapes.Count; s++)
            {
                float w = GetBlendShapeWeight(s) / 100f;
                Vector3[] d = meshField.blendShapes[s];
                if (w != 0f) for (int i = 0; i < v.Length && i < d.Length; i++) v[i] += d[i] * w;
            }
            mesh.vertices = v;
        }

        internal override Bounds WorldBounds() => Mesh.Transformed(localBounds, (rootBone ? rootBone : transform).localToWorldMatrix);
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];
        public bool useWorldSpace = true;
        public LineTextureMode textureMode;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();

        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];

        internal override Bounds WorldBounds()
        {
            // The box spans only the points, without the line width that Unity's line bounds also
            // cover.
            if (points.Length == 0) return base.WorldBounds();
            Func<Vector3, Vector3> world = p => useWorldSpace ? p : transform.TransformPoint(p);
            var b = new Bounds(world(points[0]), Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(world(p));
            return b;
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle = 21.8f, bounceIntensity = 1f;
        public Texture cookie;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
    }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly HashSet<string> triggers = new HashSet<string>();
        public Avatar avatar;
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion, fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public float speed = 1f;

        /// <summary>
        /// Any name is accepted, and an unset one reads as false, because no controller is
        /// consulted. Unity instead warns about and ignores a parameter its controller lacks. It
        /// also keeps a trigger until a transition uses it, rather than clearing every trigger in
        /// Update.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
        // Rebind forgets the parameters; an update consumes the triggers set since the last one.
        public void Rebind() { bools.Clear(); triggers.Clear(); }
        public void Update(float deltaTime) => triggers.Clear();
    }

    public partial class ParticleSystem : Component
    {
        [NonSerialized] private bool playing;
        public bool isPlaying => playing && gameObject.activeInHierarchy;
        /// <summary>
        /// Only a flag is kept: nothing is emitted and the system never stops on its own, unlike a
        /// non-looping Unity system, which stops after its duration.
        /// </summary>
        public void Play() => playing = true;
        public void Stop() => playing = false;
    }

    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> Enabled = new List<Camera>();
        // The first enabled camera tagged "MainCamera", as Unity finds it: the host tags the local
        // player's camera so.
        public static Camera main => Enabled.FirstOrDefault(c => c && c.CompareTag("MainCamera"));
        internal override void OnEnabled() => Enabled.Add(this);
        internal override void OnDisabled() => Enabled.Remove(this);
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    // A curve through its keys: Hermite between neighbours, clamped outside.
    [Serializable]
    public partial class AnimationCurve
    {
        private Keyframe[] keyList;
        public AnimationCurve() { keyList = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys
        {
            get => (Keyframe[])keyList.Clone();
            set => keyList = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray();
        }
        public int length => keyList.Length;
        public float Evaluate(float time)
        {
            if (keyList.Length == 0) return 0f;
            if (time <= keyList[0].time) return keyList[0].value;
            for (int i = 1; i < keyList.Length; i++)
            {
                Keyframe a = keyList[i - 1], b = keyList[i];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent
                       + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return keyList[keyList.Length - 1].value;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour and alpha keys, blended linearly.
    [Serializable]
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }
        public Color Evaluate(float time)
        {
            Color c = Blend(colorKeys.Select(k => (k.time, k.color)).ToArray(), time);
            c.a = Blend(alphaKeys.Select(k => (k.time, new Color(0, 0, 0, k.alpha))).ToArray(), time).a;
            return c;
        }
        private static Color Blend((float t, Color c)[] keys, float time)
        {
            if (keys.Length == 0) return Color.white;
            if (time <= keys[0].t) return keys[0].c;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].t)
                    return Color.Lerp(keys[i - 1].c, keys[i].c, keys[i].t > keys[i - 1].t ? (time - keys[i - 1].t) / (keys[i].t - keys[i - 1].t) : 1f);
            return keys[keys.Length - 1].c;
        }
    }
}
