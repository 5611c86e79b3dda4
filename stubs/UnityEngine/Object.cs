// Stand-in for UnityEngine.Object and ScriptableObject: object lifetime (destroyed objects test
// false and == null), Instantiate as a deep copy of a hierarchy, and finding loaded objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public partial class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;
        protected Object() { if (!(this is Component) && !(this is GameObject)) Resources.Loaded.Add(this); }
        internal bool destroyed;
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().Name})";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && destroyed);

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(b, null)) return !Alive(a);
            if (ReferenceEquals(a, null)) return !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; Resources.Loaded.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// The sort mode is ignored, so results always come in GameObject.All order, even for
        /// InstanceID, which in Unity sorts by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            FindAll(typeof(T), false).Cast<T>().ToArray();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactiveAndAssets)
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || (!includeInactiveAndAssets && (go.isAsset || !go.activeInHierarchy))) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                foreach (Component c in go.components.ToArray())
                    if (c && type.IsInstanceOfType(c) && (includeInactiveAndAssets || !(c is Behaviour b) || b.enabled))
                        yield return c;
            }
            if (includeInactiveAndAssets)
                foreach (Object o in Resources.Loaded.ToArray())
                    if (o && type.IsInstanceOfType(o)) yield return o;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, position, rotation);

        // The plug-in instantiates GameObjects and ScriptableObjects.
        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject) return Cloner.CloneAsset(original);
            // Unity also accepts a Component and returns the matching component of the copied
            // object, but here anything other than a GameObject or ScriptableObject throws an
            // InvalidCastException at this cast.
            var source = (GameObject)original;
            GameObject clone = Cloner.CloneHierarchy(source, parent, position, rotation);
            clone.name = source.name + "(Clone)";
            clone.ActivateTree();
            return clone;
        }
    }

    // The deep copy that Instantiate makes.
    internal static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject root = CopyNode(source, map, pairs);
            Transform t = root.transform;
            if (parent != null) t.SetParent(parent, false);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return root;
        }

        private static GameObject CopyNode(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, activeSelfField = src.activeSelfField };
            map[src] = go;
            Transform st = src.transform, dt = go.transform;
            dt.localPositionField = st.localPositionField; dt.localRotationField = st.localRotationField; dt.localScaleField = st.localScaleField;
            map[st] = dt;
            foreach (Component c in src.components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
                copy.Attach(go);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in st.children.ToArray())
            {
                GameObject cgo = CopyNode(child.gameObject, map, pairs);
                cgo.transform.AttachTo(dt);
            }
            return go;
        }

        internal static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, null);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Every instance field that is neither readonly nor [NonSerialized] is collected, public
        /// or private, and with or without [SerializeField]. Unity's Instantiate copies only
        /// serialized fields, so a private field without [SerializeField] carries its value into
        /// the clone here but not in Unity.
        /// </summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && !f.IsNotSerialized));
            return FieldCache[type] = list.ToArray();
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(from.GetType()))
            {
                if (!Copyable(f.FieldType)) continue;
                f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        private static bool Copyable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t) || t.IsArray) return true;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable && t.Namespace?.StartsWith("System") != true && !typeof(Events.UnityEventBase).IsAssignableFrom(t);
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
                }
            }
            Type t = value.GetType();
            if (t.IsValueType) return value;
            var clone = Activator.CreateInstance(t, true);
            CopyFields(value, clone, map);
            return clone;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }
}
